// Stand-in for the host platform (an in-memory item model): FQN text helpers, the value bag,
// item event messages and the namespaces the plug-in imports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace TELVEVIO.InfoPlatform.Core.Namespace
{
    /// <summary>
    /// An FQN is a list of name parts joined by '.'; a part holding '.' is written in brackets,
    /// e.g. <c>FirmWares.[x.nvs]</c>. The root has the empty FQN.
    /// </summary>
    public static class FQN
    {
        public static string AppendNamePart(this string fqn, string namePart)
        {
            var part = Quote(namePart);
            return string.IsNullOrEmpty(fqn) ? part : fqn + "." + part;
        }

        public static string AppendNameParts(string fqn, string[] parts)
        {
            foreach (var part in parts)
            {
                fqn = AppendNamePart(fqn, part);
            }

            return fqn;
        }

        public static string RemoveLastNamePart(string fqn)
        {
            var inBracket = false;
            var last = -1;
            for (var i = 0; i < fqn.Length; i++)
            {
                if (fqn[i] == '[') inBracket = true;
                else if (fqn[i] == ']') inBracket = false;
                else if (fqn[i] == '.' && !inBracket) last = i;
            }

            return last < 0 ? string.Empty : fqn.Substring(0, last);
        }

        internal static string Quote(string part)
        {
            var quoted = part.StartsWith("[") && part.EndsWith("]");
            return part.IndexOf('.') >= 0 && !quoted ? "[" + part + "]" : part;
        }

        /// <summary>Splits an FQN into its name parts, brackets removed.</summary>
        internal static List<string> Split(string fqn)
        {
            var parts = new List<string>();
            if (string.IsNullOrEmpty(fqn)) return parts;

            var part = new StringBuilder();
            var inBracket = false;
            foreach (var c in fqn)
            {
                if (c == '[' && part.Length == 0 && !inBracket) inBracket = true;
                else if (c == ']' && inBracket) inBracket = false;
                else if (c == '.' && !inBracket)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else part.Append(c);
            }

            parts.Add(part.ToString());
            return parts;
        }
    }
}

namespace TELVEVIO.InfoPlatform.Core.Collections
{
    /// <summary>Named values (case-insensitive names), e.g. operation parameters or new item values.</summary>
    public class NamedValueBag : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, object value) => _values[name] = value;

        public bool ContainsKey(string name) => _values.ContainsKey(name);

        /// <summary>Null for a missing name.</summary>
        public object this[string name]
        {
            get => _values.TryGetValue(name, out var value) ? value : null;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace TELVEVIO.InfoPlatform.Core.Subscription
{
    public enum ItemEventType
    {
        Created,
        Changed
    }

    public interface IItemEventMessage
    {
        string ItemFqn { get; }
        ItemEventType EventType { get; }
    }

    internal sealed class ItemEventMessage : IItemEventMessage
    {
        public ItemEventMessage(string itemFqn, ItemEventType eventType)
        {
            ItemFqn = itemFqn;
            EventType = eventType;
        }

        public string ItemFqn { get; }
        public ItemEventType EventType { get; }
    }
}

namespace TELVEVIO.InfoPlatform.Core.Extensibility
{
    /// <summary>Implemented by every item type: raised before an item of the type is deleted.</summary>
    public interface IItemTypeSystemAccess
    {
        event EventHandler<BeforeItemDeletedEventArgs> BeforeItemDeleted;
    }

    public class BeforeItemDeletedEventArgs : EventArgs
    {
        public BeforeItemDeletedEventArgs(IItem deletedItem)
        {
            DeletedItem = deletedItem;
        }

        public IItem DeletedItem { get; }
    }
}

namespace TELVEVIO.InfoPlatform.Core.Security
{
    // The plug-in imports this namespace but uses nothing from it.
    internal static class SecurityNamespace
    {
    }
}

namespace TELVEVIO.InfoPlatform.Core.Utilities
{
    // The plug-in imports this namespace but uses nothing from it.
    internal static class UtilitiesNamespace
    {
    }
}

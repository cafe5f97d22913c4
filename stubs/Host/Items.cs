// Stand-in for the host platform (an in-memory item model): items, their properties, FQN
// lookup, events and the host's start/reset.
using System;
using System.Collections.Generic;
using System.Linq;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Plugin;
using TELVEVIO.InfoPlatform.Core.Subscription;
using TELVEVIO.InfoPlatform.Services.TaskManager;

namespace TELVEVIO.InfoPlatform.Core
{
    public interface IModelNode
    {
        /// <summary>The children held in all of the node's collection properties.</summary>
        IEnumerable<IItem> EnumerateItems();
    }

    public interface IItem : IModelNode, IPhysicalFqn
    {
        string Name { get; }
        string DisplayName { get; }
        string FullyQualifiedName { get; }
        IItemType ItemType { get; }
        IItem Parent { get; }
        DateTime ModifiedOn { get; }
        IPropertyCollection Properties { get; }

        /// <summary>The value of the named property (null for an unknown name); set adds an unknown name.</summary>
        object this[string propertyName] { get; set; }

        void Delete();
        IEnumerable<IItem> SearchForAll(string query);
    }

    public interface IPropertyCollection
    {
        /// <summary>Case-insensitive; null for an unknown name.</summary>
        IProperty this[string name] { get; }

        /// <summary>Index 0 is the Value property.</summary>
        IProperty this[int index] { get; }
    }

    public interface IProperty
    {
        string FullyQualifiedName { get; }

        /// <summary>The owning item (null for the root).</summary>
        IItem Item { get; }

        /// <summary>Null for the Value property, added properties and a folder's children.</summary>
        IPropertyType PropertyType { get; }

        object Value { get; set; }
        IItem CreateItem(IItemType itemType, string name, string displayName, string description, NamedValueBag values, object a6 = null, object a7 = null);
    }

    public static class Item
    {
        public static IItem GetInstance(string fqn, bool resolve = true) => Model.Resolve(fqn) as ItemNode;

        /// <summary>The items found (missing ones are left out).</summary>
        public static IEnumerable<IItem> GetInstances(string[] fqns) =>
            fqns.Select(fqn => GetInstance(fqn)).Where(item => item != null).ToList();
    }

    public static class Property
    {
        /// <summary>
        /// "" is the root; a folder FQN gives the folder's children; another item's FQN gives its
        /// default collection (or its Value property when it has none); item.Prop gives that property.
        /// </summary>
        public static IProperty GetProperty(string fqn)
        {
            switch (Model.Resolve(fqn))
            {
                case PropertyNode property: return property;
                case ItemNode item: return item.DefaultCollection ?? item.Props[0];
                default: return null;
            }
        }

        public static object GetPropertyValue(string fqn) => GetProperty(fqn)?.Value;
    }

    public static class Persistence
    {
        /// <summary>Runs the action while holding the model lock.</summary>
        public static void ExecuteInTransaction(Action action)
        {
            lock (Model.Sync) action();
        }
    }

    public static class ItemExtensions
    {
        /// <summary>The item followed by the others.</summary>
        public static IEnumerable<IItem> Concat(this IItem first, IEnumerable<IItem> rest) =>
            new[] { first }.Concat(rest);
    }

    /// <summary>Starts and resets the host stand-in.</summary>
    public static class Host
    {
        /// <summary>
        /// Starts a fresh host (after Reset): the well-known types and the items System,
        /// System.Applications, System.Services, System.Services.FTSecurity (CurrentUser = the OS
        /// user), System.Tasks and MyEnterprise.
        /// </summary>
        public static void Start()
        {
            Reset();
            var package = WellKnownItemTypes.Package;
            ItemType.Create("Object", package);
            var folder = (ItemTypeNode)ItemType.Create("Folder", package);
            folder.HoldsChildren = true;
            ItemType.Create("String", package);
            ItemType.Create("Int16", package);
            ItemType.Create("Int32", package);
            ItemType.Create("Boolean", package);
            ItemType.Create("ApplicationsBase", package);
            var security = ItemType.Create("FTSecurity", package);
            security.CreatePropertyType<IStringPropertyType>("CurrentUser");
            TaskManager.CreateTaskType();

            var system = folder.CreateItem(Property.GetProperty(""), "System");
            folder.CreateItem(system, "Applications");
            var services = folder.CreateItem(system, "Services");
            security.CreateItem(services, "FTSecurity", info: new NamedValueBag { { "CurrentUser", Environment.UserName } });
            folder.CreateItem(system, "Tasks");
            folder.CreateItem(Property.GetProperty(""), "MyEnterprise");
        }

        /// <summary>Removes all items, types, subscriptions, request handlers, tasks and the start event's handlers.</summary>
        public static void Reset()
        {
            lock (Model.Sync)
            {
                Model.Root.Items.Clear();
                Model.Types.Clear();
            }

            PluginGlobals.Provider.RequestHandlerRegistry.Clear();
            SystemLoader.Clear();
            TaskManager.Clear();
        }
    }

    /// <summary>The item tree and the type registry.</summary>
    internal static class Model
    {
        internal static readonly object Sync = new object();
        internal static readonly PropertyNode Root = new PropertyNode(null, string.Empty, null, true);
        internal static readonly Dictionary<string, ItemTypeNode> Types = new Dictionary<string, ItemTypeNode>(StringComparer.OrdinalIgnoreCase);

        internal static ItemTypeNode FindType(string physicalFqn)
        {
            lock (Sync) return Types.TryGetValue(physicalFqn, out var type) ? type : null;
        }

        /// <summary>
        /// Walks the FQN from the root: a collection is followed by a child name; a folder by a
        /// child name (or one of its properties); another item by a property name.
        /// </summary>
        internal static object Resolve(string fqn)
        {
            lock (Sync)
            {
                object current = Root;
                foreach (var part in FQN.Split(fqn))
                {
                    switch (current)
                    {
                        case PropertyNode property when property.IsCollection:
                            current = property.Find(part);
                            break;
                        case ItemNode item when item.Children != null:
                            current = (object)item.Children.Find(part) ?? item.GetProperty(part);
                            break;
                        case ItemNode item:
                            current = item.GetProperty(part);
                            break;
                        default:
                            return null;
                    }

                    if (current == null) return null;
                }

                return current;
            }
        }

        internal static ItemNode CreateItem(PropertyNode parent, ItemTypeNode type, string name, string displayName, string description, NamedValueBag values)
        {
            if (parent == null || !parent.IsCollection)
            {
                throw new InvalidOperationException($"Cannot create item '{name}': the parent holds no items");
            }

            ItemNode item;
            lock (Sync)
            {
                if (parent.Find(name) != null)
                {
                    throw new InvalidOperationException($"Item '{FQN.AppendNamePart(parent.FullyQualifiedName, name)}' exists already");
                }

                item = new ItemNode(type, name, displayName ?? name, description ?? string.Empty, parent);
                if (values != null)
                {
                    foreach (var pair in values) item.GetProperty(pair.Key, true).StoredValue = pair.Value;
                }

                parent.Items.Add(item);
            }

            Notify(item, ItemEventType.Created);
            return item;
        }

        internal static void SetValue(PropertyNode property, object value)
        {
            if (property.IsCollection) throw new InvalidOperationException($"'{property.FullyQualifiedName}' is a collection");

            lock (Sync)
            {
                property.StoredValue = value;
                property.Owner.ModifiedOn = DateTime.Now;
            }

            Notify(property.Owner, ItemEventType.Changed);
        }

        internal static void Delete(ItemNode item)
        {
            if (item.Deleted) return;

            var subtree = new List<ItemNode>();
            Collect(item, subtree);
            foreach (var node in subtree)
                foreach (var type in node.Type.Chain())
                    type.RaiseBeforeItemDeleted(node);

            lock (Sync)
            {
                item.Owner.Items.Remove(item);
                foreach (var node in subtree) node.Deleted = true;
            }
        }

        internal static void Collect(ItemNode item, List<ItemNode> into)
        {
            into.Add(item);
            foreach (ItemNode child in item.EnumerateItems()) Collect(child, into);
        }

        private static void Notify(ItemNode item, ItemEventType eventType)
        {
            if (item.Deleted) return;

            var message = new ItemEventMessage(item.FullyQualifiedName, eventType);
            List<Func<IItemEventMessage, System.Threading.Tasks.Task<bool>>> handlers;
            lock (Sync) handlers = item.Type.Chain().SelectMany(t => t.Handlers).ToList();
            foreach (var handler in handlers) handler(message);
        }
    }

    internal sealed class ItemNode : IItem
    {
        internal readonly ItemTypeNode Type;
        internal readonly PropertyNode Owner;
        internal readonly List<PropertyNode> Props = new List<PropertyNode>();
        internal readonly PropertyNode Children; // a folder's children (null for other items)
        internal bool Deleted;

        internal ItemNode(ItemTypeNode type, string name, string displayName, string description, PropertyNode owner)
        {
            Type = type;
            Name = name;
            DisplayName = displayName;
            Description = description;
            Owner = owner;
            ModifiedOn = DateTime.Now;

            // Every item has a Value property first; its default is "" unless the type declares one.
            var valueType = type.FindPropertyType("Value");
            Props.Add(new PropertyNode(this, "Value", valueType, false) { StoredValue = valueType?.DefaultValue ?? string.Empty });
            foreach (var propertyType in type.AllPropertyTypes()) GetProperty(propertyType.Name);
            if (type.IsFolder) Children = new PropertyNode(this, string.Empty, null, true);
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public DateTime ModifiedOn { get; internal set; }
        public IItemType ItemType => Type;
        public IItem Parent => Owner.Owner;
        public string FullyQualifiedName => FQN.AppendNamePart(Owner.FullyQualifiedName, Name);
        public string PhysicalFqn => FullyQualifiedName;
        public IPropertyCollection Properties => new PropertyCollection(this);

        public object this[string propertyName]
        {
            get => GetProperty(propertyName)?.Value;
            set => Model.SetValue(GetProperty(propertyName, true), value);
        }

        /// <summary>A folder's children, else the type's default collection property.</summary>
        internal PropertyNode DefaultCollection =>
            Children ?? (Type.DefaultName == null ? null : GetProperty(Type.DefaultName));

        /// <summary>
        /// The named property (case-insensitive). A property the type declares later is added on
        /// first use; with add set, an unknown name is added as a plain value property.
        /// </summary>
        internal PropertyNode GetProperty(string name, bool add = false)
        {
            lock (Model.Sync)
            {
                var property = Props.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (property != null) return property;

                var propertyType = Type.FindPropertyType(name);
                if (propertyType == null && !add) return null;

                property = new PropertyNode(this, propertyType?.Name ?? name, propertyType, propertyType is ICollectionPropertyType)
                {
                    StoredValue = propertyType?.DefaultValue
                };
                Props.Add(property);
                return property;
            }
        }

        public IEnumerable<IItem> EnumerateItems()
        {
            lock (Model.Sync)
            {
                var result = new List<IItem>();
                if (Children != null) result.AddRange(Children.Items);
                foreach (var property in Props.Where(p => p.IsCollection)) result.AddRange(property.Items);
                return result;
            }
        }

        public void Delete() => Model.Delete(this);

        /// <summary>
        /// The descendants for which every "&amp;&amp;" clause holds. DATA_SOURCE stands for the
        /// descendant's FQN. Clauses: "X is not null" (the value at FQN X is not null) and
        /// "X is not REFERENCED BY [fqn]" (no property of the item at fqn holds X's value). Other
        /// clauses are ignored.
        /// </summary>
        public IEnumerable<IItem> SearchForAll(string query)
        {
            const string notNull = " is not null";
            const string notReferenced = " is not REFERENCED BY ";
            var clauses = query.Split(new[] { "&&" }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToList();
            var descendants = new List<ItemNode>();
            Model.Collect(this, descendants);

            object ValueOf(ItemNode item, string path)
            {
                path = path.Trim();
                if (path.StartsWith("DATA_SOURCE", StringComparison.OrdinalIgnoreCase))
                {
                    path = item.FullyQualifiedName + path.Substring("DATA_SOURCE".Length);
                }

                return Property.GetPropertyValue(path);
            }

            bool Holds(ItemNode item, string clause)
            {
                var at = clause.IndexOf(notReferenced, StringComparison.OrdinalIgnoreCase);
                if (at >= 0)
                {
                    var value = ValueOf(item, clause.Substring(0, at))?.ToString();
                    var referrer = Item.GetInstance(clause.Substring(at + notReferenced.Length).Trim()) as ItemNode;
                    return referrer == null || referrer.Props.All(p => p.Value?.ToString() != value);
                }

                if (clause.EndsWith(notNull, StringComparison.OrdinalIgnoreCase))
                {
                    return ValueOf(item, clause.Substring(0, clause.Length - notNull.Length)) != null;
                }

                return true;
            }

            return descendants.Skip(1).Where(item => clauses.All(clause => Holds(item, clause))).ToList();
        }

        public override string ToString() => FullyQualifiedName;
    }

    internal sealed class PropertyNode : IProperty
    {
        internal readonly ItemNode Owner; // null for the root
        internal readonly List<ItemNode> Items = new List<ItemNode>();
        internal readonly bool HoldsChildrenDirectly; // the root and a folder's children
        private object _storedValue;

        /// <summary>The value as the property's type holds it (see PropertyTypeNode.Coerce).</summary>
        internal object StoredValue
        {
            get => _storedValue;
            set => _storedValue = PropertyType is PropertyTypeNode type ? type.Coerce(value) : value;
        }

        internal PropertyNode(ItemNode owner, string name, IPropertyType propertyType, bool isCollection)
        {
            Owner = owner;
            Name = name;
            PropertyType = propertyType;
            IsCollection = isCollection;
            HoldsChildrenDirectly = isCollection && propertyType == null;
        }

        public string Name { get; }
        public IPropertyType PropertyType { get; }
        public bool IsCollection { get; }
        public IItem Item => Owner;

        public string FullyQualifiedName =>
            HoldsChildrenDirectly ? Owner?.FullyQualifiedName ?? string.Empty : FQN.AppendNamePart(Owner.FullyQualifiedName, Name);

        /// <summary>Null for a collection.</summary>
        public object Value
        {
            get => StoredValue;
            set => Model.SetValue(this, value);
        }

        internal ItemNode Find(string name)
        {
            lock (Model.Sync) return Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IItem CreateItem(IItemType itemType, string name, string displayName, string description, NamedValueBag values, object a6 = null, object a7 = null) =>
            Model.CreateItem(this, (ItemTypeNode)itemType, name, displayName, description, values);

        /// <summary>The value text ("" for null).</summary>
        public override string ToString() => StoredValue?.ToString() ?? string.Empty;
    }

    internal sealed class PropertyCollection : IPropertyCollection
    {
        private readonly ItemNode _item;

        internal PropertyCollection(ItemNode item)
        {
            _item = item;
        }

        public IProperty this[string name] => _item.GetProperty(name);

        public IProperty this[int index]
        {
            get { lock (Model.Sync) return _item.Props[index]; }
        }
    }
}

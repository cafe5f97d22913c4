// The host's part: starts the host platform stand-in, loads the plug-in as the host platform
// does, then reads one command a line from standard input and prints each result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Plugin;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.Connector;
using TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt;
using TELVEVIO.InfoPlatform.Services.TaskManager;

namespace Example
{
    /// <summary>
    /// Start builds and loads the plug-in once, then Execute turns each input line into one printed
    /// text result.
    /// </summary>
    public static class Program
    {
        private const string PlugInItemFqn = "System.Applications.ControlFLASH Plus";

        /// <summary>
        /// Returns 0 even when commands failed, because failures come back from Execute as printed
        /// text rather than exceptions.
        /// </summary>
        public static int Main(string[] args)
        {
            var plugIn = Start(args);
            string line;
            // Reading stops at end of input, when ReadLine returns null; lines that are empty or
            // only whitespace are skipped.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(Execute(line));
                }
            }

            plugIn.Dispose();
            return 0;
        }

        /// <summary>
        /// Starts a fresh host and runs the load sequence: [--network FILE] [--catalog FILE]
        /// [name=value ...], the pairs being the plug-in's runtime parameters.
        /// </summary>
        public static PlugIn Start(params string[] args)
        {
            Host.Start();
            string network = null, catalog = null;
            var parameters = new NamedValueBag();
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--network") { network = args[++i]; }
                else if (args[i] == "--catalog") { catalog = args[++i]; }
                else
                {
                    // A count of 2 keeps later '=' signs in the value, so "path=a=b" gives name
                    // "path" and value "a=b"; a word without '=' gets an empty value.
                    var pair = args[i].Split(new[] { '=' }, 2);
                    parameters.Add(pair[0], pair.Length > 1 ? pair[1] : string.Empty);
                }
            }

            var plugIn = new PlugIn();
            // These steps run in this order, and the network and catalog are set before the
            // system-started signal is raised.
            plugIn.LoadParameters(parameters);
            plugIn.OnLoadTypeSystem();
            plugIn.OnLoadItems();
            if (network != null) { Network.Load(network); }
            if (catalog != null) { Request.CatalogFile = catalog; }
            SystemLoader.RaiseSystemStarted();

            // The plug-in loads the vendors, kit locations and drivers in the background.
            for (var i = 0; i < 100 && Item.GetInstance("Vendors.1") == null; i++) { Thread.Sleep(50); }
            // The loop polls for up to 100 × 50 ms = 5 s and does not fail on timeout; the extra
            // 200 ms is given in either case.
            Thread.Sleep(200);
            return plugIn;
        }

        /// <summary>
        /// Runs one command line and returns what it prints.
        /// </summary>
        public static string Execute(string line)
        {
            // A double-quoted run becomes one word without its quotes; otherwise words split on
            // whitespace, e.g. set A.B "x y" gives [set, A.B, x y].
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            try
            {
                // Too few words throw ArgumentOutOfRangeException, which the catch below reports
                // as an error line.
                switch (words[0])
                {
                    case "get":
                        // A property FQN is tried first, then the Value of an item with that FQN,
                        // then "(none)".
                        return Property.GetProperty(words[1])?.Value?.ToString() ?? Item.GetInstance(words[1])?["Value"]?.ToString() ?? "(none)";
                    case "set":
                        var target = Item.GetInstance(words[1]);
                        // For "A.B.Speed" with no such item, the property Speed is set on item
                        // "A.B".
                        if (target != null) { target["Value"] = words[2]; }
                        else { Item.GetInstance(FQN.RemoveLastNamePart(words[1]))[words[1].Split('.').Last()] = words[2]; }
                        return "ok";
                    case "delete":
                        Item.GetInstance(words[1]).Delete();
                        return "ok";
                    case "add":
                        return Add(words[1], words[2], words[3]);
                    case "wait":
                        return string.Join(Environment.NewLine,
                            TaskManager.WaitAll().Select(t => $"{t.Fqn} {t.Status} {t.Progress}% {t.ProgressInfo}"));
                    default:
                        // "@Some.Item op a=1" runs op on Some.Item; a plain first word is the
                        // operation on the plug-in item.
                        var onItem = words[0].StartsWith("@");
                        var item = Item.GetInstance(onItem ? words[0].Substring(1) : PlugInItemFqn);
                        return Invoke(item, words[onItem ? 1 : 0], words.Skip(onItem ? 2 : 1));
                }
            }
            catch (Exception e)
            {
                // Any exception becomes a single "error: message" result, so Main keeps reading
                // commands.
                return "error: " + e.Message;
            }
        }

        /// <summary>
        /// Arguments are parsed as name=value pairs like Start's; the return value is followed by
        /// one key=value line for each out parameter.
        /// </summary>
        private static string Invoke(IItem item, string operation, IEnumerable<string> arguments)
        {
            var parameters = new NamedValueBag();
            foreach (var pair in arguments.Select(a => a.Split(new[] { '=' }, 2)))
            {
                parameters.Add(pair[0], pair.Length > 1 ? pair[1] : string.Empty);
            }

            var result = PluginGlobals.Provider.RequestHandlerRegistry.Invoke(item, operation, parameters);
            // A null result gives "(no result)", while a null return value gives an empty first
            // line.
            if (result == null) { return "(no result)"; }
            var text = result.ReturnValue?.ToString() ?? string.Empty;
            if (result.OutParameterValues != null)
            {
                foreach (var pair in result.OutParameterValues)
                {
                    text += $"{Environment.NewLine}{pair.Key}={pair.Value}";
                }
            }

            return text;
        }

        /// <summary>
        /// Adds an item of the collection's target type: the property is an FQN, or a property
        /// name of the plug-in item.
        /// </summary>
        private static string Add(string propertyName, string name, string value)
        {
            // An exact property FQN is tried first, then the name is appended to the plug-in
            // item's FQN.
            var property = Property.GetProperty(propertyName)
                ?? Property.GetProperty(FQN.AppendNamePart(PlugInItemFqn, propertyName));
            // A missing property or one that is not a collection throws here; Execute reports it
            // as an error.
            var type = ((ICollectionPropertyType)property.PropertyType).CollectionDataType.TargetItemType;
            // The command's value becomes the new item's initial Value, and the new item's FQN is
            // returned.
            return type.CreateItem(property, name, name, null, new NamedValueBag { { "Value", value } }).FullyQualifiedName;
        }
    }
}

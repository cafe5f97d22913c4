using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the plug-in the way the example host does, on a clean state: no data files, no kit
    /// locations or download manager folder, no FUDS folder, standard mode.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static readonly string Network = Path.Combine(Data, "network.json");
        public static readonly string Catalog = Path.Combine(Data, "catalog.json");
        private const string FudsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\ControlFLASH.exe";
        public const string ProductKey = @"Software\Fenlevio\ControlFLASH Plus\Settings";

        public static PlugIn Start(bool engineeringMode = false, params string[] args)
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            foreach (var file in new[] { "cfplus.ipj", "cfplus.icp", "firmwares.icp", "firmwares.bac" })
            {
                File.Delete(file);
            }

            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ControlFLASH", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\NOS", false);
            // Closed at once: Mono keeps an open key's values cached and writes them back later,
            // over what the example host's own process wrote meanwhile.
            using (var key = Registry.CurrentUser.CreateSubKey(ProductKey))
            {
                key.SetValue("EngineeringMode", engineeringMode ? 1 : 0);
            }
            Registry.SetValue(FudsKey, "Path", string.Empty);
            TELVEVIO.InfoPlatform.PlugIn.PCDC.Connector.Request.CatalogFile = null;
            var plugIn = Example.Program.Start(args);
            ResetKitStatics();
            return plugIn;
        }

        /// <summary>
        /// The plug-in keeps its kit reader, kit caches and catalogue caches in statics that outlive a host: a fresh
        /// host gets them afresh, as a fresh process would (the caches refill from the empty model).
        /// </summary>
        private static void ResetKitStatics()
        {
            typeof(PlugIn).Assembly.GetType("TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler.FetchRevisions").GetField("_instance", Statics).SetValue(null, null);
            foreach (var cache in new[] { "Search", "FlashTo" })
            {
                typeof(PlugIn).Assembly.GetType("TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations." + cache)
                    .GetMethod("FillCache", Statics, null, Type.EmptyTypes, null).Invoke(null, null);
            }

            Cache("PcdcService", "ProductsCache").Clear();
            Cache("CrossCompatibility", "CompatibilityCache").Clear();
            Cache("DeviceLifecycle", "DeviceLifecycleCache").Clear();
        }

        private const BindingFlags Statics = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>One of the plug-in's static caches in its Operations namespace.</summary>
        public static IDictionary Cache(string type, string field) =>
            (IDictionary)typeof(PlugIn).Assembly.GetType("TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations." + type)
                .GetField(field, Statics).GetValue(null);

        /// <summary>The "detail" text of an operation's JSON result, parsed as JSON.</summary>
        public static JToken Detail(string line) => JToken.Parse((string)JObject.Parse(Run(line))["detail"]);

        public static string Run(string line) => Example.Program.Execute(line);

        /// <summary>
        /// Copies the sample kits into a new folder and returns it as a '/' path.
        /// </summary>
        public static string CopyKits()
        {
            var target = Path.Combine(Path.GetTempPath(), "kits-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(Data, "kits"), "*", SearchOption.AllDirectories))
            {
                var copy = target + file.Substring(Path.Combine(Data, "kits").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            return target.Replace('\\', '/');
        }

        /// <summary>
        /// Points the FUDS folder (the flash tool's install path) at a folder.
        /// </summary>
        public static void SetFuds(string folder) => Registry.SetValue(FudsKey, "Path", folder);
    }
}

/*
 * Seeds the plug-in's configuration folder with one item per setting and supplies the names and
 * full names that other code uses to read those items. Config calls Check once per setting. Check
 * joins the setting name onto PlugIn.ConfigFolderFqn and reuses an existing item, or asks Set to
 * create one from the default. It then repairs integer settings whose stored value is not
 * positive. Set picks the item type from the runtime type of the default, so the literal passed in
 * Config fixes each setting's type, and a failure is logged per setting so the remaining settings
 * are still processed.
 */
using System;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Security;
using TELVEVIO.CFPlus.CommonLibrary;
using static TELVEVIO.CFPlus.CommonLibrary.FlashHelper;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus
{
    public static class Configuration
    {
        public const string BrowseLevelsName = "BrowseLevels";
        private const string BrowseLevelsDescription = "Number of level to browse";

        public const string DelSourceFileName = "DeleteSourceFiles";
        private const string DelSourceFileDescription = "Delete source files?";

        public const string BrowsingFromPathName = "BrowsingFromPath";
        private const string BrowsingFromPathDescription = "Browsing From Path";

        public const string SelectRevisionsForAllName = "SelectRevisionsForAll";
        private const string SelectRevisionsForAllDescription = "Select Revisions For All";

        public const string PersistPcdcLoginName = "PersistPCDC";
        private const string PersistPcdcLoginDescription = "Persist PCDC login";

        public const string DownloadFolderName = "DownloadFolder";
        private const string DownloadFolderDescription = "Firmware Download Folder";

        public const string SelectedItemName = "SelectedItems";
        private const string SelectedItemDescription = "Selected Items";

        public const string SimulateFlashName = "SimulateFlashOperations";
        private const string SimulateFlashDescription = "All FLash operations will be just simulated";

        public const string AutoSaveReportsName = "AutoSaveReports";
        private const string AutoSaveReportsDescription = "Save a report for each flash operation automatically";

        public const string ReportsAutoSaveLocationName = "ReportsAutoSaveLocation";
        private const string ReportsAutoSaveLocationDescription = "Auto save location for Reports";

        public const string FirmwareFileLocationName = "FirmwareFileLocation";
        private const string FirmwareFileLocationDescription = "Last firmware file browse location";

        public const string EnableLogName = "EnableLog";
        private const string EnableLogDescription = "Application log swich";

        public const string MainWindowLocationName = "MainWindowLocation";
        private const string MainWindowLocationDescription = "Location of main window";
        /// <summary>
        /// Built with the same join that Check uses, so it names the item that Config creates; the
        /// item exists only once Config has created it.
        /// </summary>
        public static readonly string MainWindowLocationFqn =
            FQN.AppendNamePart(PlugIn.ConfigFolderFqn, MainWindowLocationName);

        public const string MainWindowMaximizedName = "MainWindowMaximized";
        private const string MainWindowMaximizedDescription = "Maximized status of main window";
        public static readonly string MainWindowMaximizedFqn =
            FQN.AppendNamePart(PlugIn.ConfigFolderFqn, MainWindowMaximizedName);

        public const string NetworkBrowserLocationName = "NetworkBrowserLocation";
        private const string NetworkBrowserLocationDescription = "Location of network browser";
        public static readonly string NetworkBrowserLocationFqn =
            FQN.AppendNamePart(PlugIn.ConfigFolderFqn, NetworkBrowserLocationName);

        public const string ConcurrentSingleResetName = "ConcurrentSingleReset";
        private const string ConcurrentSingleResetDescription = "Concurrently flash devices on Ethernet linear topology when possible";

        public const string ConcurrentSingleResetOptionName = "ConcurrentSingleResetOption";
        private const string ConcurrentSingleResetOptionDescription = "Option to determine the mechanism adopted by concurrent single reset alrogithm";

        public const string NetworkLatencyName = "NetworkLatency";
        private const string NetworkLatencyDescription = "Network Latency";
        /// <summary>
        /// Network latency is an integer setting, so Check's rule also applies to it: a stored
        /// value of zero or less is replaced by 10.
        /// </summary>
        public static readonly string NetworkLatencyFqn =
            FQN.AppendNamePart(PlugIn.ConfigFolderFqn, NetworkLatencyName);

        /// <summary>
        /// Defaults apply only to items that do not exist yet. Values already stored are left
        /// alone, except for the integer repair in Check.
        /// </summary>
        internal static void Config()
        {
            Check(DelSourceFileName,        DelSourceFileDescription,       true    );
            Check(SelectRevisionsForAllName,SelectRevisionsForAllDescription,false  );
            Check(BrowsingFromPathName,     BrowsingFromPathDescription,    ""      );
            Check(PersistPcdcLoginName,     PersistPcdcLoginDescription,    true    );
            // The default is Downloads\TELVEVIO under the user profile, built with Path.Combine so
            // the separators are inserted for it.
            Check(DownloadFolderName,       DownloadFolderDescription,      System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                                                                                                                                                    "Downloads", "TELVEVIO"));
            Check(SelectedItemName,         SelectedItemDescription,        ""      );
            Check(SimulateFlashName,        SimulateFlashDescription,       false   );
            Check(BrowseLevelsName,         BrowseLevelsDescription,        2       );
            Check(AutoSaveReportsName,      AutoSaveReportsDescription,     true    );
            // Unlike the download folder, this default is built by string concatenation, with
            // literal backslashes appended to the Personal folder path.
            Check(ReportsAutoSaveLocationName, ReportsAutoSaveLocationDescription,  System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\ControlFLASH Plus\\Reports");
            Check(FirmwareFileLocationName, FirmwareFileLocationDescription, AppContext.BaseDirectory);

            // The log switch takes its registry state only when the item is first created; after
            // that, the stored item wins.
            Check(EnableLogName, EnableLogDescription, RegistryHelper.IsLogEnabled());

            Check(MainWindowLocationName, MainWindowLocationDescription, "0:0:0:0");
            Check(MainWindowMaximizedName, MainWindowMaximizedDescription, false);

            Check(NetworkBrowserLocationName, NetworkBrowserLocationDescription, "0:0:0:0");
            Check(ConcurrentSingleResetName, ConcurrentSingleResetDescription, true);
            // The enum member is stored as its name text, so this setting becomes a String item
            // rather than an integer one.
            Check(ConcurrentSingleResetOptionName, ConcurrentSingleResetOptionDescription, ConcurrentSingleResetOption.RUNMODE.ToString());
            Check(NetworkLatencyName, NetworkLatencyDescription, 10);
        }

        /// <summary>
        /// Example: for NetworkLatency with default 10, the item is looked up under the config
        /// folder and created with value 10 if it is missing. If an existing item holds 0 or -3, 10
        /// is written back.
        /// </summary>
        private static void Check(string name, string description, object defaultValue)
        {
            try
            {
                var fqn = FQN.AppendNamePart(PlugIn.ConfigFolderFqn, name);
                var node = Item.GetInstance(fqn) ?? Set(name, description, defaultValue);

                // Set returns null for a default type it does not handle, so nothing is created
                // and there is nothing to repair.
                if (node == null) { return; }

                // Only integer defaults (here BrowseLevels and NetworkLatency) get the
                // positive-value rule; Boolean and String items return here unchanged.
                if (defaultValue.GetType().ToString() != "System.Int32") { return; }

                // A null stored value converts to 0 and is therefore reset. Text that is not a
                // number makes Convert throw, which lands in the catch below.
                int value = Convert.ToInt32(node["value"]);
                if (value <= 0) { node["value"] = defaultValue; }
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed so that Config goes on with the next
                // setting.
                string info = $"Fail to load configuration item \'{name}\'";
                LogHelper.OutputLog(info, LogEventLevel.Error, e, true);
            }
        }

        /// <summary>
        /// Creates the item in the config folder, using the name as both name and display name, and
        /// an initial value bag holding the default under the key value.
        /// </summary>
        private static IItem Set(string name, string description, object defaultValue)
        {
            var folder = Property.GetProperty(PlugIn.ConfigFolderFqn);
            var init = new NamedValueBag { { "value", defaultValue} };

            switch (defaultValue.GetType().ToString())
            {
                case "System.Int32":
                    return WellKnownItemTypes.Int16.CreateItem(folder, name, name, description, init);

                case "System.Boolean":
                    return WellKnownItemTypes.Boolean.CreateItem(folder, name, name, description, init);

                case "System.String":
                    return WellKnownItemTypes.String.CreateItem(folder, name, name, description, init);

                // Any other default type yields no item, and Check treats that null as a silent
                // skip.
                default:
                    return null;
            }
        }
    }
}

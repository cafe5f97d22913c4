/*
 * Wires a plug-in into the host's load and shutdown sequence and keeps its data in a per-user
 * folder. LoadParameters reads the test flag, OnLoadTypeSystem makes sure the package exists and
 * loads the saved project file, and OnLoadItems registers operation handlers, prepares the plug-in
 * item and its folders, and loads data. Vendor, kit-location and driver loading waits until the
 * system has started, then runs on a background task. Dispose saves the registry log switch and
 * the project data, then releases the shared connector. The static file paths are all built on the
 * folder that TargetFolder returns.
 */
namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using TELVEVIO.CFPlus.CommonLibrary;
    using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
    using TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations;
    using TELVEVIO.InfoPlatform.Core;
    using TELVEVIO.InfoPlatform.Core.Collections;
    using TELVEVIO.InfoPlatform.Core.Extensibility;
    using TELVEVIO.InfoPlatform.Core.Plugin;
    using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;
    using TELVEVIO.InfoPlatform.Core.Security;
    using TELVEVIO.InfoPlatform.Core.Subscription;
    using Microsoft.Win32;

    /// <summary>
    /// CF Plugin
    /// </summary>
    public sealed class PlugIn : IModelPlugin
    {
        internal const string FirmwaresFolderName = "FirmWares";
        private const string TemplatesFolderName = "Templates";
        private const string ConfigFolderName = "Configuration";
        internal const string BaseFolderName = "MyEnterprise";
        /// <summary>
        /// These initializers call TargetFolder once each; if it returns an empty string,
        /// Path.Combine yields a bare file name such as "cfplus.icp", which resolves against the
        /// current directory.
        /// </summary>
        internal static readonly string DataFile = Path.Combine(TargetFolder(), "cfplus.icp");
        internal static readonly string DataFileIpj = Path.Combine(TargetFolder(), "cfplus.ipj");
        private static readonly string VendorFileIpj = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vendor.ipj");
        internal static readonly string ConfigFolderFqn = Core.Namespace.FQN.AppendNamePart(BaseFolderName, ConfigFolderName);
        public static readonly string FirmwaresFile = Path.Combine(TargetFolder(), "firmwares.icp");
        public static readonly string FirmwaresBacFile = Path.Combine(TargetFolder(), "firmwares.bac");
        internal static bool IsTest = false;

        /// <summary>
        /// Loads the parameters.
        /// </summary>
        /// <param name="runtimeParameters">The runtime parameters.</param>
        public void LoadParameters(NamedValueBag runtimeParameters)
        {
            // A missing "test" key, or any value that does not equal "true", leaves IsTest false.
            IsTest = runtimeParameters.ContainsKey("test") && runtimeParameters["test"].Equals("true");
        }

        /// <summary>
        /// Called when [load type system].
        /// </summary>
        public void OnLoadTypeSystem()
        {
            PackageCreator.CreateIfNeeded();
            // Load Data
            FileHelper.LoadIpj(DataFileIpj, BaseFolderName);
        }

        /// <summary>
        /// Called when [load items].
        /// </summary>
        public void OnLoadItems()
        {
            // One shared PlugInOperations instance serves every request for the plug-in type,
            // while NVS requests get a new NvsOpHandler each time.
            PluginGlobals.Provider.RequestHandlerRegistry
                .Register<IOperationRequestHandler>(PackageContent.PlugInTypeFqn, typeof(PlugInOperations), RequestHandlerLifetime.SingleInstance);

            PluginGlobals.Provider.RequestHandlerRegistry
                .Register<IOperationRequestHandler>(PackageContent.NvsTypeFqn, typeof(NvsOpHandler), RequestHandlerLifetime.Transient);

            // Reuses the existing plug-in item, or creates it under System.Applications on first
            // load; GetApplicationRunningMode does the same lookup.
            var plugin = Item.GetInstance(PackageContent.PlugInItemFqn) ?? PackageCreator.PlugInItemType.CreateItem(Property.GetProperty("System.Applications"), "ControlFLASH Plus");

            // An assembly without a version gives an empty string.
            plugin["Version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            plugin.Properties["EngineeringMode"].Value = RegistryHelper.IsEngineeringMode();
            // The local firmware database counts as present when either the main file or its .bac
            // backup exists.
            plugin.Properties["LocalFWDBExist"].Value = File.Exists(FirmwaresFile) || File.Exists(FirmwaresBacFile);

            // Creates the templates and configuration folders only when they are missing, so
            // repeated loads don't add duplicates.
            if (Item.GetInstance(Core.Namespace.FQN.AppendNamePart(BaseFolderName, TemplatesFolderName)) == null)
            {
                PackageCreator.TemplatesDirItemType.CreateItem(Property.GetProperty(BaseFolderName), TemplatesFolderName);
            }

            if (Item.GetInstance(Core.Namespace.FQN.AppendNamePart(BaseFolderName, ConfigFolderName)) == null)
            {
                WellKnownItemTypes.Folder.CreateItem(Property.GetProperty(BaseFolderName), ConfigFolderName);
            }

            PackageCreator.KitLocItemType.Subscribe(KitLocations.Message);
            // The delete hook is attached only when the item type also implements
            // IItemTypeSystemAccess.
            if (PackageCreator.KitLocItemType is IItemTypeSystemAccess itemTypeSystemAccess)
            {
                itemTypeSystemAccess.BeforeItemDeleted += KitLocations.BeforeItemDeleted;
            }

            DataHandler.Load(DataFile);

            Configuration.Config();

            // The following settings can only take effect after system start
            SystemLoader.OnSystemStarted += SystemStarted;
        }

        private static void SystemStarted()
        {
            // The three loads run one after another on a single pool thread, so host startup is
            // not held up; drivers load only after vendors and kit locations.
            Task.Run(() =>
            {
                // Load Vendors
                FileHelper.LoadIpj(VendorFileIpj, "Vendors");

                // Load KitLocation Exist Files
                KitLocations.LoadExist();

                InstalledDrivers.LoadInstalledDrivers();
            });
        }

        public void Dispose()
        {
            // Copies the EnableLog setting to the registry before the data is saved.
            SetLogSwitchValue();
            // The older .icp file is deleted only when saving to the .ipj file succeeds, so a
            // failed save still leaves data on disk.
            if (FileHelper.SaveIpj(DataFileIpj, BaseFolderName))
            {
                File.Delete(DataFile);
            }

            CFConnector.Instance.Dispose();
        }

        private void SetLogSwitchValue()
        {
            var logFqn = Core.Namespace.FQN.AppendNamePart(ConfigFolderFqn, "EnableLog");
            var value = InfoPlatformHelper.GetItemPropertyValue(logFqn, string.Empty);
            // A missing or non-boolean EnableLog value leaves the registry switch unchanged.
            if (bool.TryParse(value, out var onOff))
            {
                RegistryHelper.SetLogSwitch(onOff);
            }
        }

        /// <summary>
        /// Gets the data folder from user.
        /// </summary>
        /// <returns></returns>
        public static string TargetFolder()
        {
            try
            {
                string folder;
                using (var environment = Registry.CurrentUser.OpenSubKey("Volatile Environment"))
                {
                    // If the key or the LOCALAPPDATA value is absent, the null-conditional calls
                    // leave folder null.
                    folder = environment?.GetValue("LOCALAPPDATA")?.ToString();
                }

                // An empty result means no usable per-user folder; callers get no exception.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    return "";
                }

                folder = Path.Combine(folder, "ControlFLASH Plus");
                // The subfolder is created the first time it is needed.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                return folder;
            }
            catch (Exception exception)
            {
                // Any registry or IO error is logged, and the method then falls through to return
                // an empty string.
                LogHelper.OutputLog("Cannot retrieve app folder", LogEventLevel.Error, exception, true);
            }

            return "";
        }

        public static string GetHelpFilesLocation()
        {
            string commonHelpDir = string.Empty;
            try
            {
                // Registry.GetValue returns null when the key is missing, so the IsNullOrEmpty
                // check below handles a missing key the same way as a missing value.
                commonHelpDir = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Fenlevio Software\\Setup\\Default\\Common", "RSICommonHelpDir", string.Empty)?.ToString();
            }
            catch (Exception exception)
            {
                LogHelper.OutputLog("Cannot get help folder path", LogEventLevel.Error, exception, true);
            }

            if (!string.IsNullOrEmpty(commonHelpDir))
            {
                return Path.Combine(commonHelpDir, "ControlFLASH Plus");
            }

            // Without a registered help directory, help is looked for under the application's base
            // directory.
            return Path.Combine(AppContext.BaseDirectory, "ControlFLASH Plus");
        }

        public static RunningMode GetApplicationRunningMode()
        {
            var pluginItem = Item.GetInstance(PackageContent.PlugInItemFqn) ?? PackageCreator.PlugInItemType.CreateItem(Property.GetProperty("System.Applications"), "ControlFLASH Plus");

            // If the property is missing or its text does not parse as a boolean, isEng stays
            // false and the mode is Standard.
            _ = bool.TryParse(pluginItem?.Properties["EngineeringMode"]?.ToString(), out var isEng);

            return isEng ? RunningMode.Engineering : RunningMode.Standard;
        }
    }
}

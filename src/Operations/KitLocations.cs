/*
 * Keeps the list of firmware kit folders, and mirrors the user-added ones between items under the
 * FwKitLocations property and named string values in a per-user registry key. Item create and
 * change events write an item's path into the registry under the item name, and deleting an item
 * removes that value. LoadDynamicKitlocations rebuilds the items from the registry. The fixed
 * folders come from registry entries and special folders, and GetAllMonitoredFolders merges them
 * with the registry-held ones, dropping blanks and case-insensitive duplicates.
 */
using Microsoft.Win32;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Extensibility;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Subscription;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    internal static class KitLocations
    {
        /// <summary>
        /// Both entries are read from their Path value; a missing key or value yields null, which
        /// the callers turn into an empty string or skip.
        /// </summary>
        private const string ControlFlashAppPathRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\ControlFLASH.exe";
        private const string DownloadManagerAppPathRegKey = @"HKEY_CURRENT_USER\SOFTWARE\NOS\{FFAD8DA9-ED41-494d-AC8E-63D861D0A733}";

        private const string PathPropName = "Path";

        /// <summary>
        /// Returns a completed task whose flag tells whether the registry was written; a null
        /// message, an item outside FwKitLocations, an item without a first property value, or an
        /// event other than Created and Changed all give false.
        /// </summary>
        public static Task<bool> Message(IItemEventMessage message)
        {
            if (message == null)
                return Task.FromResult(false);

            // Only items whose FQN, minus its last name part, equals the FwKitLocations FQN pass.
            if (FQN.RemoveLastNamePart(message.ItemFqn) != PackageContent.PlugInItemFqn + ".FwKitLocations")
                return Task.FromResult(false);

            bool handled = false;
            IItem item = Item.GetInstance(message.ItemFqn);
            // LoadExist creates each such item with a single "value" property holding the folder
            // path, which is read here as the first property; a missing item or value ends the
            // call unhandled.
            string value = item?.Properties[0]?.Value?.ToString();

            if (value == null)
            {
                return Task.FromResult(false);
            }

            // Created and Changed share one path because SetValue both creates and overwrites the
            // value named after the item; other event types leave handled false, and deletions are
            // handled through BeforeItemDeleted instead.
            switch (message.EventType)
            {
                case ItemEventType.Created:
                    {
                        handled = CreateOrChange(item.Name, value);
                        break;
                    }
                case ItemEventType.Changed:
                    {
                        handled = CreateOrChange(item.Name, value);
                        break;
                    }
            }
            return Task.FromResult(handled);
        }

        /// <summary>
        /// Creates an item under FwKitLocations for each registry value that has no item yet, named
        /// after the value and holding the path from FileHelper.GetFullPath with one trailing
        /// backslash removed. Existing items are left untouched, so their stored path is not
        /// refreshed from the registry. Example: value "0" resolving to D:\Kits\ becomes item "0"
        /// with value D:\Kits.
        /// </summary>
        internal static void LoadExist()
        {
            if (DynamicMonitoredFoldersKey == null)
            {
                return;
            }

            var valueNames = DynamicMonitoredFoldersKey.GetValueNames();
            foreach (var valueName in valueNames)
            {
                var kitLocationsFqn = FQN.AppendNamePart(PackageContent.PlugInItemFqn, "FwKitLocations");
                var kitLocation = Item.GetInstance(FQN.AppendNamePart(kitLocationsFqn, valueName));
                if (kitLocation == null)
                {
                    var result = FileHelper.GetFullPath(DynamicMonitoredFoldersKey.GetValue(valueName)?.ToString());

                    if (result.EndsWith(@"\"))
                    {
                        result = result.Remove(result.Length - 1);
                    }

                    ((IProperty)Property.GetProperty(kitLocationsFqn)).CreateItem(PackageCreator.KitLocItemType,
                        valueName,
                        valueName,
                        valueName,
                        new NamedValueBag()
                        {
                            { "value", result }
                        });
                }
            }
        }

        /// <summary>
        /// Attached to the kit-location item type's BeforeItemDeleted event; passing false to
        /// DeleteValue makes an absent value a no-op instead of an exception.
        /// </summary>
        internal static void BeforeItemDeleted(object sender, BeforeItemDeletedEventArgs e)
        {

            if (DynamicMonitoredFoldersKey == null)
            {
                return;
            }

            // The registry value is named after the item (see CreateOrChange).
            DynamicMonitoredFoldersKey.DeleteValue(e.DeletedItem.Name, false);
        }

        /// <summary>
        /// Returns true once the value name = path is written or overwritten, and false only when
        /// the registry key could not be opened or created; exceptions from SetValue itself are not
        /// caught here.
        /// </summary>
        internal static bool CreateOrChange(string name, string path)
        {
            if (DynamicMonitoredFoldersKey == null)
            {
                return false;
            }
            DynamicMonitoredFoldersKey.SetValue(name, path);

            return true;
        }

        /// <summary>
        /// Returns the install folder from the app-paths entry with one trailing backslash removed,
        /// an empty string when the entry or value is missing, and null when the registry read
        /// throws. Example: C:\Tools\ gives C:\Tools.
        /// </summary>
        public static string GetFudsFolder()
        {
            try
            {
                // Try getting FUDS fw folder from AppPaths
                string folder = Registry.GetValue(ControlFlashAppPathRegKey, PathPropName, null)?.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(folder) && folder.EndsWith(@"\"))
                {
                    folder = folder.Remove(folder.Length - 1);
                }

                return folder;
            }
            catch (Exception exc)
            {
                LogHelper.OutputLog("Fail to get FUDS folder", LogEventLevel.Warning, exc);
                return null;
            }
        }

        /// <summary>
        /// Builds the fixed list in a set order: install folder, a Downloads subfolder of the user
        /// profile, the download manager folder, then a firmware kit folder under shared documents.
        /// Each is skipped when blank or already present, ignoring case. Every call also re-reads
        /// the download manager folder and passes it to UpdateLastDownLoadFolder, so this method
        /// writes to the registry.
        /// </summary>
        public static List<string> GetStaticMonitoredFolders()
        {
            List<string> monitoredFolders = new List<string>();

            string fudsFolder = GetFudsFolder();
            if (!string.IsNullOrEmpty(fudsFolder))
            {
                if (fudsFolder.EndsWith(@"\"))
                {
                    fudsFolder = fudsFolder.Remove(fudsFolder.Length - 1);
                }
                monitoredFolders.Add(fudsFolder);
            }

            string userProfileFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Joins with exactly one separator whether or not the profile path ends in a
            // backslash: C:\Users\a and C:\Users\a\ both give C:\Users\a\Downloads\ followed by
            // the subfolder in the code.
            string searchFolder = string.IsNullOrEmpty(userProfileFolderPath)
                ? string.Empty
                : userProfileFolderPath.EndsWith(@"\")
                    ? userProfileFolderPath + @"Downloads\TELVEVIO"
                    : userProfileFolderPath + @"\Downloads\TELVEVIO";

            if (!string.IsNullOrEmpty(searchFolder) && !monitoredFolders.Contains(searchFolder, StringComparer.OrdinalIgnoreCase))
            {
                monitoredFolders.Add(searchFolder);
            }

            string downloadManagerFolder = Registry.GetValue(DownloadManagerAppPathRegKey, PathPropName, null)?.ToString();
            if (!string.IsNullOrEmpty(downloadManagerFolder))
            {
                if (downloadManagerFolder.EndsWith(@"\"))
                {
                    downloadManagerFolder = downloadManagerFolder.Remove(downloadManagerFolder.Length - 1);
                }
                if (!monitoredFolders.Contains(downloadManagerFolder, StringComparer.OrdinalIgnoreCase))
                {
                    monitoredFolders.Add(downloadManagerFolder);
                }

                // Runs even when the folder was already listed, so the last-download record is
                // kept current on each call.
                UpdateLastDownLoadFolder(downloadManagerFolder);
            }

            string commonDocumentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            // Empty when the shared documents folder is unavailable, in which case nothing is
            // added.
            string firmwareSearchFolder = string.IsNullOrEmpty(commonDocumentsFolder)
                ? string.Empty
                : commonDocumentsFolder.EndsWith(@"\")
                    ? commonDocumentsFolder + @"Fenlevio Automation\Firmware Kits"
                    : commonDocumentsFolder + @"\Rockwell Automation\Firmware Kits";

            if (!string.IsNullOrEmpty(firmwareSearchFolder) && !monitoredFolders.Contains(firmwareSearchFolder, StringComparer.OrdinalIgnoreCase))
            {
                monitoredFolders.Add(firmwareSearchFolder);
            }

            return monitoredFolders;
        }

        /// <summary>
        /// Opens the per-user application key under HKCU\Software and its "Monitored Folders"
        /// subkey, both writable, creating either one when absent, and returns the subkey. Any
        /// exception, such as denied access, is logged and yields null. Each read opens a new key
        /// object, so code that uses this property in a loop reopens the key on every pass.
        /// </summary>
        private static RegistryKey DynamicMonitoredFoldersKey
        {
            get
            {
                try
                {
                    var controlFlashKey = Registry.CurrentUser.OpenSubKey("Software", true)?.OpenSubKey("ControlFLASH", true);
                    if (controlFlashKey == null)
                    {
                        controlFlashKey = Registry.CurrentUser.OpenSubKey("Software", true)?.CreateSubKey("ControlFLASH", true);
                    }

                    var monitoredFolders = controlFlashKey?.OpenSubKey("Monitored Folders", true);
                    if (monitoredFolders == null)
                    {
                        monitoredFolders = controlFlashKey?.CreateSubKey("Monitored Folders", true);
                    }

                    return monitoredFolders;
                }
                catch (Exception exc)
                {
                    LogHelper.OutputLog("Fail to get or create dynamic monitored folder registry key", LogEventLevel.Warning, exc);
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads every value of the registry key as a path, strips one trailing backslash and keeps
        /// the first occurrence of each path, ignoring case; a missing key gives an empty list,
        /// never null.
        /// </summary>
        private static List<string> GetDynamicMonitoredFolders()
        {
            var dynamicMonitoredFolders = new List<string>();

            var dynamicMonitoredFolderRegKey = DynamicMonitoredFoldersKey;
            if (dynamicMonitoredFolderRegKey == null)
            {
                return dynamicMonitoredFolders;
            }

            foreach (var valueName in dynamicMonitoredFolderRegKey.GetValueNames())
            {
                var folder = dynamicMonitoredFolderRegKey.GetValue(valueName)?.ToString();
                if (folder?.EndsWith(@"\") == true)
                {
                    folder = folder.Remove(folder.Length - 1);
                }

                if (!string.IsNullOrEmpty(folder) && !dynamicMonitoredFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                {
                    dynamicMonitoredFolders.Add(folder);
                }
            }

            return dynamicMonitoredFolders;
        }

        /// <summary>
        /// Update LastDownLoadFolder and AllDownLoadFolders, record which download path is removed from already known directory
        /// DynamicMonitoredFolders(Definition)
        /// LastDownLoadFolder(Current) int number
        /// AllDownLoadFolders(History)
        /// </summary>
        private static void UpdateLastDownLoadFolder(string currentDownLoadFolder)
        {
            // When the download manager folder has changed, stores the new path as
            // LastDownloadManagerPath and saves the previous one as a new numbered value in the
            // monitored-folders key, so earlier download folders stay monitored.
            try
            {
                var controlFlashKey = Registry.CurrentUser.OpenSubKey("Software", true)?.OpenSubKey("ControlFLASH", true);
                if (controlFlashKey == null)
                {
                    controlFlashKey = Registry.CurrentUser.OpenSubKey("Software", true)?.CreateSubKey("ControlFLASH", true);
                }

                var settingsKey = controlFlashKey?.OpenSubKey("Settings", true);
                if (settingsKey == null)
                {
                    settingsKey = controlFlashKey?.CreateSubKey("Settings", true);
                }

                // A missing value becomes string.Empty through the default, so only a missing
                // settings key yields null and ends the call.
                var lastDownLoadFolder = settingsKey?.GetValue("LastDownloadManagerPath", string.Empty).ToString();
                if(lastDownLoadFolder == null)
                {
                    return;
                }

                // Ignores case and leading and trailing spaces.
                if(currentDownLoadFolder.Trim(' ').Equals(lastDownLoadFolder.Trim(' '), StringComparison.OrdinalIgnoreCase))
                {
                    //LastDownLoadFolder is still the same, not need update registry
                    return;
                }

                // Find a valid index for the record the last download folder
                int validIndexNum = 0;
                // Finds the smallest non-negative integer not yet used as a value name, comparing
                // trimmed names. Example: with names "0", "1" and "Kits" present, 0 and 1 are
                // taken and the loop stops at 2.
                while (true)
                {
                    string recordInfo = DynamicMonitoredFoldersKey.GetValueNames().FirstOrDefault(x => x.Trim().Equals(validIndexNum.ToString()));

                    if(string.IsNullOrWhiteSpace(recordInfo))
                    {
                        // It is a valid index for the record of last download folder
                        break;
                    }

                    validIndexNum++;
                }

                // On the first run the previous value is empty, so only the new path is stored and
                // no numbered entry is added.
                settingsKey.SetValue("LastDownloadManagerPath", currentDownLoadFolder);

                if(!string.IsNullOrWhiteSpace(lastDownLoadFolder))
                {
                    CreateOrChange(validIndexNum.ToString(), lastDownLoadFolder);
                }

            }
            catch (Exception exc)
            {
                LogHelper.OutputLog("Fail to get last download manager path registry key", LogEventLevel.Warning, exc);
                return; 
            }
        }

        /// <summary>
        /// Starts from the fixed list, including its registry write, and appends registry-held
        /// folders not already present, ignoring case; the fixed folders come first, then the rest
        /// in registry order.
        /// </summary>
        public static List<string> GetAllMonitoredFolders()
        {
            List<string> monitoredFolders = GetStaticMonitoredFolders();

            List<string> dynamicMonitoredFolders = GetDynamicMonitoredFolders();
            if (dynamicMonitoredFolders != null)
            {
                foreach (string folder in dynamicMonitoredFolders)
                {
                    if (!string.IsNullOrEmpty(folder) && !monitoredFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    {
                        monitoredFolders.Add(folder);
                    }
                }
            }

            return monitoredFolders;
        }

        /// <summary>
        /// Rebuilds the kit-location items from the registry: it deletes every child of
        /// FwKitLocations of the kit-location type in one transaction, then recreates them through
        /// LoadExist. Returns false when the item type gives no system access or the property is
        /// missing.
        /// </summary>
        internal static bool LoadDynamicKitlocations()
        {
            if (!(PackageCreator.KitLocItemType is IItemTypeSystemAccess itemTypeSystemAccess))
                return false;

            var firmwareLocationsFqn = FQN.AppendNamePart(PackageContent.PlugInItemFqn, "FwKitLocations");
            var firmwareLocations = Property.GetProperty(firmwareLocationsFqn);
            if (firmwareLocations == null)
                return false;

            // The deletion handler is detached during the bulk delete so that removing the items
            // keeps their registry values, which LoadExist needs to recreate them.
            itemTypeSystemAccess.BeforeItemDeleted -= KitLocations.BeforeItemDeleted;
            Persistence.ExecuteInTransaction(() =>
            {
                if (firmwareLocations.Item != null)
                {
                    foreach (var child in firmwareLocations.Item.EnumerateItems().Where(item => item.ItemType.PhysicalFqn == PackageContent.KitLocTypeFqn))
                    {
                        child.Delete();
                    }
                }
            });
            // The -= then += pair leaves a single subscription even if the handler was already
            // attached.
            itemTypeSystemAccess.BeforeItemDeleted += KitLocations.BeforeItemDeleted;

            LoadExist();

            return true;
        }
    }
}

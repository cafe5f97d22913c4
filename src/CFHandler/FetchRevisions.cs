/*
 * Keeps the "FirmWares" folder of the item model in step with firmware (NVS) script files, reading
 * them either from the ControlFlash ActiveX wrapper or from the monitored kit folders through a
 * FirmwareInventory. A full rescan first fills ItemDeleteCache with every existing item name, then
 * takes out each item that must stay, then deletes whatever names are left. Item building goes
 * through LoadNvs, which writes the script, its identities, pre-burn messages, related files and
 * relative scripts as child items. The public entry points run under the shared
 * FirmwaresReaderWriterLock, and several hand their work to a joined STA thread, so each call is
 * still synchronous. The instance fields _count, _result and _info carry results from those worker
 * threads back to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Utilities;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.BuildInventory;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    public partial class FetchRevisions
    {
        #region Instance

        /// <summary>
        /// Running count of firmware items for the current load. Each entry point resets it under
        /// the write lock, the worker fills it, and the entry point reads it back after Join.
        /// </summary>
        private int _count;
        /// <summary>
        /// Lazily created single instance; Instance is its only accessor here.
        /// </summary>
        private static FetchRevisions _instance;
        private static readonly object SLock = new object();
        /// <summary>
        /// Guards the FirmWares folder and the caches built from it. Each public method here that
        /// changes the folder holds the write lock. SearchRevisionForEngineeringMode,
        /// IsRevisionInstalled and the item read in DetectChanges hold only the read lock.
        /// </summary>
        public static readonly ReaderWriterLockSlim FirmwaresReaderWriterLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Pending-delete set, keyed by item name with case ignored, holding each item's FilePath.
        /// LoadAll seeds it with every existing item. DontDeleteItem removes the items that stay,
        /// and LoadAll deletes whatever remains.
        /// </summary>
        private static readonly Dictionary<string, string> ItemDeleteCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static FetchRevisions Instance
        {
            get
            {
                // The lock makes sure concurrent first callers share one instance instead of each
                // creating their own.
                lock (SLock)
                {
                    return _instance ?? (_instance = new FetchRevisions());
                }
            }
        }

        #endregion

        #region CFlash Instance

        /// <summary>
        /// Virtual so a derived class can supply another wrapper. ReadNvs calls destroyInstance on
        /// whatever this returns once it is done.
        /// </summary>
        protected virtual CCFActiveXWrapper GetCFActiveXWrapper()
        {
            return CFConnector.Instance.GetWrapper();
        }

        #endregion

        #region LoadAll

        /// <summary>
        /// Full rebuild of the firmware inventory from the monitored folders. It returns the
        /// outcome of LoadAllFirmwares and gives back, through count, the number of items that were
        /// kept or created.
        /// </summary>
        public bool LoadAll(out int count)
        {
            // The write lock covers seeding, scanning and deleting, so no reader sees the folder
            // between those steps.
            FirmwaresReaderWriterLock.EnterWriteLock();
            try
            {
                var startTime = DateTimeOffset.UtcNow;

                // The set is cleared first, so names left over from an earlier run cannot be
                // deleted by this one.
                ItemDeleteCache.Clear();
                var folderItem = Item.GetInstance("FirmWares");
                if (folderItem != null)
                {
                    foreach (var item in folderItem.EnumerateItems())
                    {
                        // Dictionary.Add throws if two items have names that differ only in case.
                        // The exception would then leave through the finally block.
                        ItemDeleteCache.Add(item.Name, item.Properties["FilePath"]?.Value?.ToString());
                    }
                }
                else
                {
                    var folderType = WellKnownItemTypes.Folder;
                    // When the folder is missing it is created under the root property, and the
                    // pending-delete set stays empty, so the cleanup below removes nothing.
                    folderType?.CreateItem(Property.GetProperty(""), "FirmWares");
                }

                LoadAllFirmwares();
                count = _count;
                // Any name still in the set was neither kept nor recreated by the scan, so it is
                // deleted in one transaction. It is also dropped from the FlashTo and Search
                // caches.
                Persistence.ExecuteInTransaction(() =>
                {
                    foreach (var item in ItemDeleteCache)
                    {
                        var itemInstance = Item.GetInstance(FQN.AppendNamePart("FirmWares", item.Key));
                        itemInstance?.Delete();
                        // If the item no longer exists, itemInstance is null, and the cache
                        // removals receive a null PhysicalFqn.
                        Operations.FlashTo.RemoveFromCache(itemInstance?.PhysicalFqn);
                        Search.RemoveFromCache(itemInstance?.PhysicalFqn);
                    }
                });
                var endTime = DateTimeOffset.UtcNow;
                var deltaTime = endTime - startTime;
                var msg = $"Total time of building whole firmware inventory is: '{deltaTime}'";
                LogHelper.OutputLog(msg);
                // _result is set by LoadAllFirmwares, which swallows its own exceptions. A failed
                // scan empties the pending-delete set, so the cleanup above deletes nothing then.
                return _result;
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Groups the FirmWares child names by their FilePath value. One file can have several
        /// items, because LoadNvs gives colliding names a '*' suffix. The dictionary uses the
        /// default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, List<string>> GetScriptItemsNameInIp()
        {
            var itemPathName = new Dictionary<string, List<string>>();
            // Creates the folder when it is absent, so the enumeration below always has a parent.
            var item = Item.GetInstance("FirmWares")
                       ?? WellKnownItemTypes.Folder.CreateItem(Property.GetProperty(""), "FirmWares");
            var scriptItems = item.EnumerateItems();
            foreach (var scriptItem in scriptItems)
            {
                var path = scriptItem.Properties["FilePath"].Value.ToString();
                if (itemPathName.ContainsKey(path))
                {
                    itemPathName[path].Add(scriptItem.Name);
                }
                else
                {
                    itemPathName.Add(path, new List<string> { scriptItem.Name });
                }
            }
            return itemPathName;
        }

        /// <summary>
        /// Appends '*' until the name is not in the list, which is checked case-sensitively. For
        /// example, "a.nvs" with the list {"a.nvs", "a.nvs*"} gives "a.nvs**".
        /// </summary>
        private static string GenerateName(List<string> existNameList, string name)
        {
            var newName = name;
            while (existNameList.Contains(newName))
            {
                newName += "*";
            }
            return newName;
        }

        /// <summary>
        /// Virtual factory for the inventory that LoadAllFirmwares scans; DetectChanges builds its
        /// own FirmwareInventory directly.
        /// </summary>
        protected virtual FirmwareInventory CreateFirmwareInventory()
        {
            return new FirmwareInventory();
        }

        /// <summary>
        /// Scans the monitored folders and reconciles the result with the items already present.
        /// Exceptions are caught here: the method sets _result and, on failure, empties the
        /// pending-delete set so LoadAll deletes nothing.
        /// </summary>
        private void LoadAllFirmwares()
        {
            try
            {                
                _count = 0;
                var inventory = CreateFirmwareInventory();
                var monitoredFolders = KitLocations.GetAllMonitoredFolders();
                var fudsFolder = KitLocations.GetFudsFolder();

                ConcurrentDictionary<string, bool> folders = new ConcurrentDictionary<string, bool>();
                // Maps each monitored folder to true when it is the FUDS folder, ignoring case,
                // and to false otherwise. TryAdd drops repeated folder paths.
                monitoredFolders.ForEach(x => folders.TryAdd(x, x.Equals(fudsFolder, StringComparison.OrdinalIgnoreCase)));
                inventory.Initialize(folders);

                var firmwareFromIp = new Dictionary<string, string>();
                var upgrade = true;
                // If the stored firmware data is current, the known files are passed as path →
                // last-write stamp. If an upgrade is needed, the dictionary is passed empty.
                if (!IsFwDataBaseRequireUpgrade())
                {
                    upgrade = false;
                    GetFirmwaresInIp(firmwareFromIp);
                }

                var dontDeletedList = new List<string>();
                var cancellationTokenSource = new CancellationTokenSource();
                // Result blocks until the asynchronous scan ends. A failure comes out as an
                // exception and is handled by the catch below. dontDeletedList is filled by the
                // inventory during the scan.
                var nvsScripts = inventory.LoadChangedFirmwareAsync(firmwareFromIp, dontDeletedList, cancellationTokenSource.Token).Result;

                if (nvsScripts != null)
                {
                    var itemPathName = GetScriptItemsNameInIp();

                    // During an upgrade, no existing item is kept here, so all of them stay in the
                    // pending-delete set.
                    if (!upgrade)
                    {
                        // Items whose file path is not in dontDeletedList (case ignored) are taken
                        // out of the pending-delete set and counted toward the result.
                        foreach (var deleteItem in itemPathName.Where(deleteItem => !dontDeletedList.Contains(deleteItem.Key, StringComparer.OrdinalIgnoreCase)))
                        {
                            deleteItem.Value.ForEach(DontDeleteItem);
                            _count += deleteItem.Value.Count;
                        }
                    }

                    // Collects every existing name so that LoadNvs, through GenerateName, can give
                    // new items names that do not collide with any of them.
                    var existName = new List<string>();
                    foreach (var itemName in itemPathName.Values)
                    {
                        existName.AddRange(itemName);
                    }
                    var newItems = new List<IItem>();
                    // All new items are created in a single transaction. Items that LoadNvs could
                    // not build come back null and are left out of the count and the caches.
                    Persistence.ExecuteInTransaction(() =>
                    {
                        foreach (var nvsScript in nvsScripts)
                        {
                            var item = LoadNvs(nvsScript, existName);
                            if (item == null) continue;
                            newItems.Add(item);
                            _count++;
                        }
                    });

                    // Only the newly created items are added to the search and flash caches; the
                    // kept items stay in them already.
                    Search.FillCache(newItems);
                    FlashTo.FillCache(newItems);
                }
                // Reached even when the scan returned null, so an empty scan still counts as
                // success.
                _result = true;
            }
            catch (Exception e)
            {
                _result = false;
                // Emptying the set makes LoadAll's delete pass do nothing after a failed scan, so
                // a partial scan cannot remove existing items.
                ItemDeleteCache.Clear();
                LogHelper.OutputLog("Fetching of nvs scripts failed", LogEventLevel.Error, e);
            }
        }

        #endregion

        #region LoadOne

        /// <summary>
        /// Loads the scripts for one device key. Each part must parse as a non-zero ushort,
        /// otherwise the method returns false at once with count 0.
        /// </summary>
        public bool LoadOne(string vendor, string productType, string productCode, out int count)
        {
            var vendorInt = ToUshortOrNull(vendor);
            var productTypeInt = ToUshortOrNull(productType);
            var productCodeInt = ToUshortOrNull(productCode);
            // ToUshortOrNull returns 0 for null, unparsable or zero input, so a zero product means
            // at least one key part was missing or invalid. The product is taken as a long, so
            // large parts such as 32768 cannot overflow it to zero.
            if ((long)vendorInt * productTypeInt * productCodeInt == 0)
            {
                count = 0;
                return false;
            }

            // The write lock is held while the STA worker runs, because Start joins the thread
            // before returning.
            FirmwaresReaderWriterLock.EnterWriteLock();
            try
            {
                _result = true;
                _count = 0;
                // _result and _count are reset first, and after Start returns they hold what
                // ReadNvs wrote.
                Start(vendorInt, productTypeInt, productCodeInt);
                count = _count;
                // The caches are fully rebuilt rather than updated with single items, because
                // ReadNvs does not return the items it created.
                FlashTo.FillCache();
                Search.FillCache();
                return _result;
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Runs ReadNvs on a single-threaded-apartment thread, the apartment the COM-based ActiveX
        /// wrapper is called from, and waits for it with Join. This makes the call synchronous for
        /// the caller.
        /// </summary>
        private void Start(ushort vendor, ushort productType, ushort productCode)
        {
            Thread th = new Thread(() =>
            {
                ReadNvs(vendor, productType, productCode);
            });
            th.SetApartmentState(ApartmentState.STA);
            th.Name = "ReadNvs";
            th.Start();
            th.Join();
        }

        /// <summary>
        /// Returns the parsed value, or 0 when the entry is null or its text is not a valid ushort.
        /// For example, "70000" and "-1" both become 0.
        /// </summary>
        private static ushort ToUshortOrNull(object entry)
        {
            if (entry == null)
            {
                return 0;
            }

            if (!ushort.TryParse(entry.ToString(), out var value))
            {
                return 0;
            }
            
            return value;
        }
        
        /// <summary>
        /// Worker body for LoadOne. It fetches scripts through the wrapper, builds one item per
        /// script, and sets _count and _result. Exceptions are logged and turn _result false; they
        /// are never thrown out of the method.
        /// </summary>
        private void ReadNvs(ushort vendor, ushort productType, ushort productCode)
        {
            CCFActiveXWrapper api = null;
            try
            {
                api = GetCFActiveXWrapper();
                // Execution continues after logging and the load counts as failed. api may be null
                // here, so the calls below use ?. and simply yield no scripts.
                if (api == null || !api.IsInitialized)
                {
                    // there is not any controlflash device connected and initialized.
                    string err = $"The underlying ControlFlash ActiveX was not initialized - the error is {api?.LastError ?? uint.MaxValue:X} - no actions through ControlFlash ActiveX can be done";
                    LogHelper.OutputLog(err, LogEventLevel.Error);
                    _result = false;
                }

                List<NVSScript> scripts;

                // A zero product selects every script the wrapper knows; otherwise the scripts are
                // filtered by vendor, product type and product code.
                if (((long)vendor * productCode * productType) == 0)
                {
                    scripts = api?.GetAllNVSScripts();
                }
                else
                {
                    scripts = api?.GetNVSScripts(vendor, productType, productCode);
                }

                if (scripts != null)
                {
                    foreach (var script in scripts)
                    {
                        // Each script is stored in its own transaction, so a failure on one script
                        // does not discard the ones before it. LoadNvs is called without a name
                        // list, so CheckName decides about existing items.
                        Persistence.ExecuteInTransaction(() =>
                        {
                            LoadNvs(script);
                        });
                        
                        // Frees the script's unmanaged data once its item is built. The script
                        // must not be used after this call.
                        script.FreeUnmanagedScript();
                    }
                    // Counts every script returned, including any that LoadNvs skipped or failed
                    // to build.
                    _count = scripts.Count;
                }
            }
            catch (Exception e)
            {
                _result = false;
                LogHelper.OutputLog("Fetching of nvs scripts failed", LogEventLevel.Error, e);
            }
            finally
            {
                // Releases the wrapper on every path, including when the load failed or no scripts
                // were returned.
                api?.destroyInstance();
            }
        }

        /// <summary>
        /// Builds one script item, with its children, under FirmWares. It returns null when the
        /// script is null, when CheckName says the item is unchanged, or when an exception occurs;
        /// exceptions are logged, not rethrown. With existName it names the item through
        /// GenerateName; without it, it names the item through CheckName.
        /// </summary>
        internal static IItem LoadNvs(NVSScript script, List<string>existName = null)
        {
            if (script == null) { return null; }

            try
            {
                // The folder is created if missing. The explicit null check turns a failed
                // creation into a logged error instead of a crash further down.
                var apNode = Item.GetInstance("FirmWares")
                          ?? WellKnownItemTypes.Folder.CreateItem(Property.GetProperty(""), "FirmWares");
                if (apNode == null) { throw new NullReferenceException("Error corrupted internal data model (cannot create firmware folder)"); }

                var path = FileHelper.GetFullPath(script.nvsScriptPath.Trim());
                // The "creation + last-write" UTC stamp string identifies one version of the file.
                // CheckName, AddNewRevisionsFromFile and GetFirmwaresInIp compare against this
                // exact format.
                var fileEigenValue = FileHelper.GetFileCreationTimeUtc(path) + @" + " + FileHelper.GetFileLastWriteTimeUtc(path);

                // Version takes dialogNewRevision when it is present and falls back to the trimmed
                // newRevision. FwDataVersion records the current schema version so that
                // IsFwDataBaseRequireUpgrade can detect stale items.
                var info = new NamedValueBag
                {
                    {"FilePath", path},
                    {"Family", string.IsNullOrEmpty(script.familyName) ? "" : script.familyName.Trim()},
                    {"NewRevision", script.newRevision.Trim()},
                    {"MajorRevision", script.majorRevision.ToString()},
                    {"MinorRevision", script.minorRevision.ToString()},
                    {"SubMinorRevision", script.subMinorRevision.ToString()},
                    {"Version", string.IsNullOrEmpty(script.dialogNewRevision) ? script.newRevision.Trim() : script.dialogNewRevision.Trim()},
                    {"ValidateMask", script.validateMask},
                    {"FileEigenvalue", fileEigenValue},
                    {"FwDataVersion", PackageContent.FwDataBaseVersion},
                    {"IsInBundle", script.isInBundle},
                    {"FileNameInBundle", script.fileNameInBundle },
                    {"HasSingleReset", script.hasSingleReset },
                    {"MaxPowerUpSeconds", script.maxPowerUpSeconds},
                    {"AboutInfo", script.aboutInfo },
                    {"MinConcurrentFlashRevision", script.minConcurrentFlashRevision}
                };

                var name = script.nvsFileName.Trim();
                if (existName == null)
                {
                    // CheckName may rename the item with '*' suffixes. A false result means an
                    // identical item already exists and has been kept, so nothing is created.
                    if (!CheckName(apNode, script, ref name))
                    {
                        return null;
                    }
                }
                else
                {
                    // Adding the chosen name to the list keeps later scripts in the same run from
                    // getting the same name.
                    name = GenerateName(existName, name);
                    existName.Add(name);
                }

                var nvsItem = PackageCreator.NvsItemType.CreateItem(apNode, name, info: info);
                if (nvsItem == null) { throw new NullReferenceException("Error corrupted internal data model (cannot create script)"); }

                // add identities
                foreach (var identity in script.identities)
                {
                    // Identities whose name already exists under the item are skipped, so repeated
                    // identity names create only one child.
                    if (!nvsItem.EnumerateItems().Any(item => item.Name == identity.Name))
                    {
                        var infoIden = new NamedValueBag
                        {
                            {"Vendor", identity.vendor},
                            {"VendorMask", identity.vendorMask},
                            {"ProductType", identity.productType},
                            {"ProductTypeMask", identity.productTypeMask},
                            {"ProductCode", identity.productCode},
                            {"ProductCodeMask", identity.productCodeMask},
                            {"Major", identity.forFirmwareMajor},
                            {"Minor", identity.forFirmwareMinor},
                            {"Catalog", identity.catalogName.Trim()},
                            {"HwMajor", identity.forHWMajor},
                            {"HwMinor", identity.forHWMinor}
                        };

                        // The trimmed name is used as the item name, and the raw name is passed as
                        // the second argument.
                        var item = PackageCreator.NvsIdentityItemType.CreateItem(nvsItem, identity.Name.Trim(), identity.Name, info: infoIden);
                        if (item == null) { throw new NullReferenceException("Error corrupted internal data model (cannot create identity)"); }
                    }
                }

                // try add preburnMessage, a dictionary
                if (script.preburnMessages != null)
                {
                    foreach (var message in script.preburnMessages)
                    {
                        // Messages are stored as String items under the item's PreBurnMessages
                        // property, one per key. A key that already exists there is skipped.
                        var property = Property.GetProperty(nvsItem.FullyQualifiedName.AppendNamePart("PreBurnMessages"));
                        if (Item.GetInstance(property.FullyQualifiedName.AppendNamePart(message.Key.ToString())) == null)
                        {
                            var infoMessage = new NamedValueBag
                            {
                                {"Value", message.Value.Trim() }
                            };
                            WellKnownItemTypes.String.CreateItem(property, message.Key.ToString().Trim(), info: infoMessage);
                        }
                    }
                }

                // try add relativeFile, a list
                if (script.relatedFiles != null)
                {
                    foreach (var file in script.relatedFiles)
                    {
                        // Related files are stored under the Files property, with the bare file
                        // name as the item name and the full entry as the Value.
                        var property = Property.GetProperty(nvsItem.FullyQualifiedName.AppendNamePart("Files"));
                        if (Item.GetInstance(property.FullyQualifiedName.AppendNamePart(file)) == null)
                        {
                            var infoMessage = new NamedValueBag
                            {
                                {"Value", file.Trim() }
                            };
                            WellKnownItemTypes.String.CreateItem(property, Path.GetFileName(file).Trim(), info: infoMessage);
                        }
                    }
                }

                // try add relativeNVSScripts, a object list(including relativeIdentities, also a list)
                if (script.relativeNVSScripts != null)
                {
                    for (var i = 0; i < script.relativeNVSScripts.Count; i++)
                    {
                        var nvsScript = script.relativeNVSScripts[i];
                        var infoNvsInfo = new NamedValueBag()
                        {
                            {"CIPPath", nvsScript.relativeNVSCIPPath },
                            {"Revision", nvsScript.relativeNVSRevision }
                        };

                        // Relative scripts are numbered from one in list order, for example
                        // relativeNvs1 and relativeNvs2. Each relative identity is numbered within
                        // its own script, for example relativeIdentity1.
                        var id = $"relativeNvs{i + 1}";
                        var property = Property.GetProperty(nvsItem.FullyQualifiedName.AppendNamePart("RelativeNVSs"));
                        var relativeScript = PackageCreator.RelativeNvsType.CreateItem(property, id, id, info: infoNvsInfo);
                        if (relativeScript == null) { throw new NullReferenceException("Error corrupted internal data model (cannot create relative nvs info item)"); }

                        for (var j = 0; j < nvsScript.relativeIdentities.Count; j++)
                        {
                            var relativeIdentity = nvsScript.relativeIdentities[j];
                            var infoRelativeIdentity = new NamedValueBag
                            {
                                {"Vendor", relativeIdentity.vendor},
                                {"VendorMask", relativeIdentity.vendorMask},
                                {"ProductType", relativeIdentity.productType},
                                {"ProductTypeMask", relativeIdentity.productTypeMask},
                                {"ProductCode", relativeIdentity.productCode},
                                {"ProductCodeMask", relativeIdentity.productCodeMask}
                            };

                            var relativeIdentityId = $"relativeIdentity{j + 1}";
                            var relativeProperty = Property.GetProperty(relativeScript.FullyQualifiedName.AppendNamePart("RelativeNVSIdentities"));
                            var relativeIdentityItem = PackageCreator.RelativeNvsIdentityItemType.CreateItem(relativeProperty, relativeIdentityId, relativeIdentityId,
                                info: infoRelativeIdentity);
                            if (relativeIdentityItem == null) { throw new NullReferenceException("Error corrupted internal data model (cannot create relative nvs identity item)"); }
                        }
                    }
                }

                return nvsItem;
            }
            catch (Exception e)
            {
                // Logs the path the script reported. The method then falls through and returns
                // null, so callers skip this script.
                string msg = @"Error occurs when loadNvs '" + script.nvsScriptPath + @"'";
                LogHelper.OutputLog(msg, LogEventLevel.Error, exception: e);
            }
            return null;
        }

        /// <summary>
        /// Decides whether a new item with this name should be created, and picks a free name
        /// through recursion. In Standard mode, a match with the same path and stamp, outside a
        /// bundle, and with a FwDataVersion not older than the current one, counts as unchanged.
        /// Such an item is kept and false is returned.
        /// </summary>
        private static bool CheckName(IItem parent, NVSScript script, ref string name)
        {
            if (parent == null || script == null) return false;
            var oldItem = parent.EnumerateItems();
            var runningMode = PlugIn.GetApplicationRunningMode();
            foreach (var item in oldItem)
            {
                // Names are compared ignoring case. Only a clashing child leads past this point.
                if (string.Compare(item.Name, name, StringComparison.OrdinalIgnoreCase) != 0) continue;
                var path = FileHelper.GetFullPath(script.nvsScriptPath.Trim());
                var fileEigenValue = FileHelper.GetFileCreationTimeUtc(path) + @" + " + FileHelper.GetFileLastWriteTimeUtc(path);
                var fwDataVersion = item.Properties["FwDataVersion"]?.Value?.ToString();
                // Outside Standard mode a clashing name is always renamed and never reused.
                if (runningMode == RunningMode.Standard)
                {
                    var scriptPath = item.Properties["FilePath"]?.Value?.ToString();
                    if (string.Compare(scriptPath, path, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var eigenvalue = item.Properties["FileEigenvalue"]?.Value?.ToString();
                        if (string.Compare(eigenvalue, fileEigenValue, StringComparison.OrdinalIgnoreCase) == 0 && !script.isInBundle &&
                            StringHelper.CompareVersion(fwDataVersion, PackageContent.FwDataBaseVersion) >= 0)
                        {
                            // The unchanged item is taken out of the pending-delete set, so
                            // LoadAll does not delete it.
                            DontDeleteItem(name);
                            return false;
                        }
                    }
                }

                // Adds a suffix and checks again from the start. For example, if "a.nvs" clashes
                // but "a.nvs*" does not, the method returns true with the name "a.nvs*".
                name += "*";
                return CheckName(parent, script, ref name);
            }
            return true;
        }

        /// <summary>
        /// Removes the name from the pending-delete set; a name that is not in the set is ignored.
        /// </summary>
        private static void DontDeleteItem(string name)
        {
            if (ItemDeleteCache.ContainsKey(name))
            {
                ItemDeleteCache.Remove(name);
            }
        }

        #endregion

        #region AddNewRevisionsFromFile

        /// <summary>
        /// Outcome and message of the latest load, written by worker threads and read by the entry
        /// points after Join.
        /// </summary>
        private bool _result = true;
        private string _info = string.Empty;

        /// <summary>
        /// Validates the inputs, then loads the file for one device on an STA worker under the
        /// write lock. It returns the worker's _result, with _info passed back as info.
        /// </summary>
        public bool GetRevisionFromFileForEngineeringMode(string filePath, string deviceFqn, string deviceKey, out string info)
        {
            info = string.Empty;
            if (string.IsNullOrEmpty(deviceFqn))
            {
                info = "Missing Device";
                return false;
            }

            if (!File.Exists(filePath))
            {
                info = "Selected firmware file '" + filePath + "' does not exist.";
                return false;
            }

            string ext = Path.GetExtension(filePath);
            if (string.Compare(ext, ".nvs", StringComparison.OrdinalIgnoreCase) != 0 &&
                string.Compare(ext, ".dmk", StringComparison.OrdinalIgnoreCase) != 0)
            {
                info = "Unsupported firmware file extension '" + ext + "' detected.";
                return false;
            }

            // Validation happens before the lock is taken, so invalid input never blocks readers.
            FirmwaresReaderWriterLock.EnterWriteLock();
            try
            {
                _result = true;
                _info = string.Empty;
                // The device-specific work happens in ReadNvsFromFile, which is defined elsewhere
                // in this partial class. Its outcome comes back only through _result and _info.
                Start(filePath, deviceFqn, deviceKey);
                info = _info;
                FlashTo.FillCache();
                Search.FillCache();
                return _result;
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Adds the scripts from one .nvs or .dmk file unless an item with the same path and time
        /// stamp already exists. When silentMode is off, the call succeeds, and _count is positive,
        /// info is replaced by the ManageFirmwares JSON for the file.
        /// </summary>
        public bool AddNewRevisionsFromFile(string filePath, bool silentMode, bool requirePcdcData, out string info)
        {
            info = string.Empty;
            if (!File.Exists(filePath))
            {
                info = "Selected firmware file '" + filePath + "' does not exist.";
                return false;
            }

            string ext = Path.GetExtension(filePath);
            if (string.Compare(ext, ".nvs", StringComparison.OrdinalIgnoreCase) != 0 && 
                string.Compare(ext, ".dmk", StringComparison.OrdinalIgnoreCase) != 0)
            {
                info = "Unsupported firmware file extension '" + ext + "' detected.";
                return false;
            }

            FirmwaresReaderWriterLock.EnterWriteLock();
            try
            {
                _count = 0;
                _info = string.Empty;
                // Same "creation + last-write" format as LoadNvs, so a file that has not changed
                // matches its stored FileEigenvalue exactly.
                var fileTimeString = FileHelper.GetFileCreationTimeUtc(filePath) + @" + " + FileHelper.GetFileLastWriteTimeUtc(filePath);
                var fileAlreadyExists = false;
                var inventory = Item.GetInstance("FirmWares");
                if (inventory != null)
                {
                    // Only items of the NVS script type are considered.
                    var scripts = inventory.EnumerateItems().Where(script => ((IPhysicalFqn)script.ItemType).PhysicalFqn == PackageContent.NvsTypeFqn);
                    foreach (var script in scripts)
                    {
                        var scriptFilePath = script.Properties["FilePath"]?.Value?.ToString();
                        var eigenValue = script.Properties["FileEigenvalue"]?.Value?.ToString();
                        if (string.Compare(scriptFilePath, filePath, StringComparison.OrdinalIgnoreCase) != 0 ||
                            string.Compare(eigenValue, fileTimeString, StringComparison.OrdinalIgnoreCase) != 0) continue;
                        fileAlreadyExists = true;
                        _count++;
                    }
                }
                // A file that is already loaded is not parsed again; the count of matching items
                // alone decides whether the JSON is produced.
                if (fileAlreadyExists)
                {
                    _result = true;
                }
                else
                {
                    Start(filePath);
                    info = _info;
                    FlashTo.FillCache();
                    Search.FillCache();
                }                
                if (!silentMode && _result && _count > 0)
                {
                    var manageFirmware = new ManageFirmwares(requirePcdcData, filePath, true);
                    info = manageFirmware.ToJson();
                }
                return _result;
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// STA worker for the file-based loads. The null defaults distinguish
        /// AddNewRevisionsFromFile from the engineering-mode call.
        /// </summary>
        private void Start(string filePath, string deviceFqn = null, string deviceKey = null)
        {
            Thread th = new Thread(() =>
            {
                ReadNvsFromFile(filePath, deviceFqn, deviceKey);
            });
            th.SetApartmentState(ApartmentState.STA);
            th.Name = "ReadNvsFromFile";
            th.Start();
            th.Join();
        }      

        /// <summary>
        /// Returns the PhysicalFqn of the item for this path with the latest ModifiedOn, or an
        /// empty string if no item matches.
        /// </summary>
        private string GetLatestFirmwareFqnFromFile(string filePath)
        {
            var fqn = string.Empty;
            var lastModifiedOn = DateTime.MinValue;
            var folder = Item.GetInstance("FirmWares")
                         ?? WellKnownItemTypes.Folder.CreateItem(Property.GetProperty(""), "FirmWares");

            if (folder == null) { throw new NullReferenceException("Error corrupted internal data model (cannot create firmware folder)"); }
            foreach (var script in folder.EnumerateItems())
            {
                var path = script.Properties["FilePath"]?.Value?.ToString();
                if (string.Compare(path, filePath, StringComparison.OrdinalIgnoreCase) != 0) continue;
                // The comparison is strictly greater, so among items with equal times the first
                // one enumerated wins.
                if (script.ModifiedOn.ToUniversalTime() <= lastModifiedOn.ToUniversalTime()) continue;
                lastModifiedOn = script.ModifiedOn;
                fqn = script.PhysicalFqn;
            }
            return fqn;
        }

        #endregion

        #region SearchRevisionForEngineeringMode


        /// <summary>
        /// Returns empty at once for a missing key or FQN. Otherwise the search runs on an STA
        /// worker while the read lock is held.
        /// </summary>
        public string SearchRevisionForEngineeringMode(string deviceKey, string deviceFqn)
        {
            if (string.IsNullOrEmpty(deviceKey) || string.IsNullOrEmpty(deviceFqn)) return string.Empty;
            FirmwaresReaderWriterLock.EnterReadLock();
            try
            {
                return StartSearchForEngineeringMode(deviceKey, deviceFqn);
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitReadLock();
            }

        }

        /// <summary>
        /// The lambda captures selectedFwInfo, so passing it by ref writes the captured variable.
        /// The value set by the worker is therefore visible after Join.
        /// </summary>
        private string StartSearchForEngineeringMode(string deviceKey, string deviceFqn)
        {
            var selectedFwInfo = string.Empty;
            Thread th = new Thread(() =>
            {
                SearchNvsForEngineeringMode(deviceKey, deviceFqn, ref selectedFwInfo);
            });
            th.SetApartmentState(ApartmentState.STA);
            th.Name = "SearchNVSForEngineeringMode";
            th.Start();
            th.Join();
            return selectedFwInfo;
        }

        /// <summary>
        /// Deletes every FirmWares child in one transaction and rebuilds both caches. The
        /// pending-delete set is left as it is.
        /// </summary>
        public void EmptyRevisionsForEngineeringMode()
        {
            FirmwaresReaderWriterLock.EnterWriteLock();
            try
            {
                Persistence.ExecuteInTransaction(() =>
                {
                    var folderItem = Item.GetInstance("FirmWares");
                    if (folderItem != null)
                    {
                        foreach (var item in folderItem.EnumerateItems())
                        {
                            item.Delete();
                        }
                    }
                });
                FlashTo.FillCache();
                Search.FillCache();
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitWriteLock();
            }
        }

        #endregion

        #region LoadRevisionsFromLocalDB

        /// <summary>
        /// Restores the inventory from the local database file. It returns false with count 0 when
        /// neither the main file nor the Bac file exists. It does not scan the folders.
        /// </summary>
        public bool LoadRevisionsFromLocalDb(out int count)
        {
            FirmwaresReaderWriterLock.EnterWriteLock();
            try
            {
                _result = true;
                var startTime = DateTimeOffset.UtcNow;
                count = 0;
                // _result is set before this early return but is not used by it; the method
                // returns false directly.
                if (!File.Exists(PlugIn.FirmwaresFile) && !File.Exists(PlugIn.FirmwaresBacFile))
                {
                    return false;
                }

                ItemDeleteCache.Clear();

                var endTime = DateTimeOffset.UtcNow;
                // The main file is loaded only when no Bac file exists. Otherwise the items
                // already in the model are counted as they are.
                if (!File.Exists(PlugIn.FirmwaresBacFile))
                {
                    DataHandler.Load(PlugIn.FirmwaresFile);
                    endTime = DateTimeOffset.UtcNow;

                    var tmpTimeSpan = endTime - startTime;
                    var msg = $"Loading firmwares from local database: time span is: '{tmpTimeSpan}'";
                    LogHelper.OutputLog(msg);
                }

                var item = Item.GetInstance("FirmWares");
                // count is the number of direct FirmWares children, or 0 when the folder is
                // absent.
                count = item?.EnumerateItems().Count() ?? 0;
                var fileLoadedTime = DateTimeOffset.UtcNow;
                var deltaTime = fileLoadedTime - endTime;
                var msg1 = $"Getting firmwares number: number of nvsscripts is: '{count}', time span is: '{deltaTime}'";
                LogHelper.OutputLog(msg1);

                FlashTo.FillCache();
                Search.FillCache();

                endTime = DateTimeOffset.UtcNow;
                deltaTime = endTime - startTime;
                var msg2 = $"Total time of loading firmware kits is: '{deltaTime}'";
                LogHelper.OutputLog(msg2);

                return _result;
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitWriteLock();
            }
        }

        #endregion

        #region DetectChanges

        /// <summary>
        /// Returns true when the firmware data needs an upgrade or when the inventory reports
        /// changes against the stored path → last-write map.
        /// </summary>
        public bool DetectChanges()
        {
            if (IsFwDataBaseRequireUpgrade())
            {
                return true;
            }

            var startTime = DateTimeOffset.UtcNow;
            // Paths are compared ignoring case, so the same file cannot be entered twice with
            // different casing.
            var firmwaresFromIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); //key: path, value: eigval of nvsfile
            FirmwaresReaderWriterLock.EnterReadLock();
            try
            {
                GetFirmwaresInIp(firmwaresFromIp);
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitReadLock();
            }

            // The read lock covers only the read of the stored items; the folder scan runs without
            // holding it.
            var inventory = new FirmwareInventory();            
            var monitoredFolders = KitLocations.GetAllMonitoredFolders();
            var fudsFolder = KitLocations.GetFudsFolder();
            ConcurrentDictionary<string, bool> folders = new ConcurrentDictionary<string, bool>();
            monitoredFolders.ForEach(x => folders.TryAdd(x, x.Equals(fudsFolder, StringComparison.OrdinalIgnoreCase)));
            inventory.Initialize(folders);

            var cancellationTokenSource = new CancellationTokenSource();
            // Blocks on the asynchronous check; the token is never cancelled here.
            var result = inventory.IsChangedAsync(firmwaresFromIp, cancellationTokenSource.Token).Result;

            var endTime = DateTimeOffset.UtcNow;
            var deltaTime = endTime - startTime;
            var msg = $"Detecting changes '{result}' with time span '{deltaTime}'";
            LogHelper.OutputLog(msg);
            return result;
        }

        /// <summary>
        /// True when any NVS script item has a FwDataVersion older than the current one. A missing
        /// version is compared as an empty string.
        /// </summary>
        private bool IsFwDataBaseRequireUpgrade()
        {
            var result = false;
            // FirstOrDefault stops at the first outdated script, so only that one is named in the
            // log.
            var firmwareScript =
                Item.GetInstance("FirmWares")
                    ?.EnumerateItems()
                    ?.FirstOrDefault(
                        script => ((IPhysicalFqn)script.ItemType).PhysicalFqn == PackageContent.NvsTypeFqn &&
                                  StringHelper.CompareVersion(script.Properties["FwDataVersion"]?.Value?.ToString() ?? "",
                                                              PackageContent.FwDataBaseVersion) < 0);
            if (firmwareScript != null)
            {
                result = true;
                string message = $"Firmware Database requires to upgrade. Current version is '1.4' and old version detected is '{firmwareScript.Properties["FwDataVersion"]?.Value}'";
                LogHelper.OutputLog(message);
            }
            return result;
        }

        /// <summary>
        /// Fills the given dictionary with path → last-write stamp for each NVS script item that
        /// has both values. For a path seen more than once, the first entry is kept.
        /// </summary>
        private void GetFirmwaresInIp(Dictionary<string, string> firmwaresFromIp)
        {
            if (firmwaresFromIp == null) firmwaresFromIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); //key: path, value: eigval of nvsfile
            // Firmwares IP
            var firmwares = Item.GetInstance("FirmWares");
            if (firmwares != null)
            {
                foreach (var nvs in firmwares.EnumerateItems().Where(script => ((IPhysicalFqn)script.ItemType).PhysicalFqn == PackageContent.NvsTypeFqn))
                {
                    var path = nvs.Properties["FilePath"]?.Value?.ToString();

                    // The stored value is "creation + last-write". Skipping one stamp length plus
                    // the three characters of " + " leaves the last-write stamp. If a stamp were
                    // 19 characters long, the slice would start at 22 and take 19 characters.
                    var eigenvalue = nvs.Properties["FileEigenvalue"]?.Value?.ToString().Substring(
                        FileHelper.TimeStampFormat.Length + 3, FileHelper.TimeStampFormat.Length);

                    if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(eigenvalue) && !firmwaresFromIp.ContainsKey(path))
                    {
                        firmwaresFromIp.Add(path, eigenvalue);
                    }
                }
            }
        }

        #endregion

        #region IsRevisionInstalled

        /// <summary>
        /// True when an item with the given major and minor revision is not older than the file's
        /// creation time and has an identity matching the device key under its masks.
        /// </summary>
        public bool IsRevisionInstalled(string filePath, DotNetElectronicKey deviceKey, string major, string minor)
        {
            FirmwaresReaderWriterLock.EnterReadLock();
            try
            {
                if (string.IsNullOrEmpty(filePath) || deviceKey == null || string.IsNullOrEmpty(major) || string.IsNullOrEmpty(minor))
                    return false;
                var folder = Item.GetInstance("FirmWares");
                if (folder == null) { return false; }
                // Reference time taken from the file, in the same string form that FileHelper
                // gives the items' times, which are compared with it as ordinal strings below.
                var fileTimeString = FileHelper.GetFileCreationTimeUtc(filePath);
                var nvsItems = folder.EnumerateItems().Where(item => ((IPhysicalFqn)item.ItemType).PhysicalFqn == PackageContent.NvsTypeFqn);
                foreach (var nvsItem in nvsItems)
                {
                    var nvsMajor = nvsItem.Properties["MajorRevision"]?.Value?.ToString();
                    if (string.Compare(nvsMajor, major, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    var nvsMinor = nvsItem.Properties["MinorRevision"]?.Value?.ToString();
                    if (string.Compare(nvsMinor, minor, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    var filePathNvs = nvsItem.Properties["FilePath"]?.Value?.ToString();
                    string createTime;
                    if (RegistryHelper.IsLastAccessUpdateDisabled())
                    {
                        //System has disabled to record the last access time of file, 
                        //if SW updates the last WRITE time, which requires the IP have to query the directory by the file path again,and compare
                        //if the quering file path of the directory is too long to deal with. we won't go with this way.
                        //, so we go for 'last access time' record first.
                        createTime = FileHelper.GetFileLastAccessTimeUtc(filePathNvs);
                        if (string.Compare(createTime, fileTimeString, StringComparison.Ordinal) < 0) continue;
                    }
                    else
                    {
                        // When last-access times are recorded, an item is kept if either its
                        // creation time or its last-write time is not earlier than the reference.
                        createTime = FileHelper.GetFileCreationTimeUtc(filePathNvs);
                        var writeTime = FileHelper.GetFileLastWriteTimeUtc(filePathNvs);
                        if (string.Compare(createTime, fileTimeString, StringComparison.Ordinal) < 0 &&
                            string.Compare(writeTime, fileTimeString, StringComparison.Ordinal) < 0) continue;
                    }

                    // Only children of the NVS identity type take part; the type FQN is compared
                    // ignoring case.
                    var identities = nvsItem.EnumerateItems().Where(item => ((IPhysicalFqn)item.ItemType).PhysicalFqn.Equals(PackageContent.NvsIdentityTypeFqn, StringComparison.InvariantCultureIgnoreCase));
                    foreach (var identity in identities)
                    {
                        var vendorStr = identity.Properties["Vendor"]?.Value?.ToString();
                        // TryParse sets the value to 0 when it fails, so a missing or unparsable
                        // field acts as 0.
                        ushort.TryParse(vendorStr, out var vendor);
                        var productTypeStr = identity.Properties["ProductType"]?.Value?.ToString();
                        ushort.TryParse(productTypeStr, out var productType);
                        var productCodeStr = identity.Properties["ProductCode"]?.Value?.ToString();
                        ushort.TryParse(productCodeStr, out var productCode);

                        var vendorMaskStr = identity.Properties["VendorMask"]?.Value?.ToString();
                        ushort.TryParse(vendorMaskStr, out var vendorMask);
                        var productTypeMaskStr = identity.Properties["ProductTypeMask"]?.Value?.ToString();
                        ushort.TryParse(productTypeMaskStr, out var productTypeMask);
                        var productCodeMaskStr = identity.Properties["ProductCodeMask"]?.Value?.ToString();
                        ushort.TryParse(productCodeMaskStr, out var productCodeMask);

                        // Each key part matches when the device value ANDed with the mask equals
                        // the stored value. For example, mask 0xFF00 and stored vendor 0x0100
                        // match device vendor 0x01AB, because 0x01AB & 0xFF00 = 0x0100. A mask of
                        // 0 with a value of 0 matches any device.
                        if ((deviceKey.vendorID & vendorMask) == vendor && (deviceKey.productType & productTypeMask) == productType &&
                            (deviceKey.productCode & productCodeMask) == productCode)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitReadLock();
            }
        }

        #endregion
    }
}

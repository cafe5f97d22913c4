/*
 * Builds a catalog of firmware revisions grouped by device identity from the "FirmWares" item tree
 * and serializes it to JSON. The constructor reads package items under the shared firmware read
 * lock, unless the caller says it already holds it, and files each revision under a key from
 * MakeKey. Then, if PCDC data is requested and the service is online, it merges PCDC data, prunes
 * revisions that cannot be downloaded and fills in missing lifecycle values. ToJson emits the
 * device values.
 */
using Newtonsoft.Json;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt;
using System;
using System.Linq;
using System.Collections.Generic;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    class ManageFirmwares
    {
        internal enum Vendor { Fenlevio = 1 }

        readonly Dictionary<string, Device> _devices;

        public ManageFirmwares(bool requirePcdcData, string firmwarePath = "", bool isLocked = false)
        {
            _devices = new Dictionary<string, Device>();
            // When isLocked is true the caller already holds FirmwaresReaderWriterLock, so the
            // lock is neither entered here nor released in the finally block.
            if (!isLocked)
            {
                FetchRevisions.FirmwaresReaderWriterLock.EnterReadLock();
            }

            try
            {
                // A missing "FirmWares" item gives null, and the early return leaves the catalog
                // empty; the finally block still releases the lock.
                var firmwares = Item.GetInstance("FirmWares")?.EnumerateItems()
                    ?.Where(item => item.ItemType.Equals(PackageCreator.NvsItemType));

                if (firmwares == null)
                    return;

                foreach (var firmware in firmwares)
                {
                    var revision = firmware.Properties["Version"]?.Value?.ToString();
                    var filePath = firmware.Properties["FilePath"]?.Value?.ToString();

                    if (string.IsNullOrEmpty(revision) || string.IsNullOrEmpty(filePath))
                    {
                        continue;
                    }

                    // An empty firmwarePath loads every package. Otherwise only the package whose
                    // FilePath matches it, ignoring case, is loaded.
                    if (!string.IsNullOrEmpty(firmwarePath) &&
                        string.Compare(firmwarePath, filePath, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }

                    var items = firmware.EnumerateItems()
                        .Where(item => item.ItemType.Equals(PackageCreator.NvsIdentityItemType));
                    foreach (var item in items)
                    {
                        var vendor = item.Properties["Vendor"];
                        var productType = item.Properties["ProductType"];
                        var productCode = item.Properties["ProductCode"];
                        var catalog = item.Properties["Catalog"]?.ToString();
                        var key = MakeKey(vendor, productType, productCode, catalog);
                        // The first identity seen for a key creates the Device, and later packages
                        // with the same key add their revisions to it.
                        if (!_devices.ContainsKey(key))
                        {
                            _devices.Add(key, new Device(item));
                        }

                        // A revision is skipped only when the same version from the same file path
                        // is already listed. The same version from another file is still added.
                        if (_devices[key][revision] != null && _devices[key].Revisions.Any(rev =>
                                rev.Version.Equals(revision) && rev.Filepath.Equals(filePath)))
                        {
                            continue;
                        }

                        _devices[key].Revisions.Add(new Revision(firmware));
                    }
                }
            }
            finally
            {
                if (!isLocked)
                {
                    FetchRevisions.FirmwaresReaderWriterLock.ExitReadLock();
                }
            }

            // PCDC enrichment runs after the read lock is released.
            if (!requirePcdcData)
            {
                return;
            }

            if (!PcdcService.PcdcOnline)
            {
                return;
            }
            // The dictionary is passed by ref, so the service can replace or change it, and the
            // two steps that follow work on whatever it holds afterwards.
            PcdcService.ManageFirmwareUpdate(ref _devices);
            UpdateDeviceDownloadableProp();

            var infoMessage = "Start to update device lifecycle";
            LogHelper.OutputLog(infoMessage, LogEventLevel.Information);
            UpdateDeviceLifecycle();
            infoMessage = "Finish to update device lifecycle";
            LogHelper.OutputLog(infoMessage, LogEventLevel.Information);
        }

        public string ToJson()
        {
            // Including nulls writes unset properties as explicit JSON nulls instead of leaving
            // them out.
            return JsonConvert.SerializeObject(_devices.Values, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include
            });
        }

        /// <summary>
        /// Update the IsDownloadable proper in the Device Searializable object
        /// If no signed firmware is found for the device, the device cannot be downloaded and should not appear in the Revision View
        /// </summary>
        private void UpdateDeviceDownloadableProp()
        {
            foreach (string key in _devices.Keys)
            {
                Device device = _devices[key];
                // Only a revision that is not on disk but has SRIDs sets this flag. On-disk
                // revisions stay in the list without setting it.
                bool firmwareFound = false;
                for (int i = 0; i < device.Revisions.Count; i++)
                {
                    Revision revision = device.Revisions[i];
                    if (!revision.OnDisk)
                    {
                        //in the case that the FW is not found in the dir files
                        //i.e. the firmware is not signed (msm file)
                        //---> downloading should not be allowed
                        if (revision.SRIDs != null && revision.SRIDs.Count > 0)
                        {
                            firmwareFound = true;
                        }
                        else
                        {
                            // Removing at i and stepping i back keeps the next revision from being
                            // skipped, since the list shifts down by one. Only revisions without
                            // SRIDs leave the list; signed ones stay as downloadable.
                            device.Revisions.RemoveAt(i);
                            i--;
                        }
                    }
                }
                // Downloadable is only ever set to false here, never back to true.
                if(firmwareFound==false)
                {
                    device.Downloadable = false;
                }
            }
        }
                
        private void UpdateDeviceLifecycle()
        {
            // Only devices whose lifecycle is invalid are looked up, and Distinct keeps a shared
            // name from being requested twice.
            var deviceNames = _devices.Values
                .Where(device => DeviceLifecycle.IsLifecycleInvalid(device.Lifecycle))
                .Select(device => device.Name).ToList();

            var lifecycleData = DeviceLifecycle.GetLifecycle(deviceNames.Distinct().ToList());

            // A device whose name is missing from the lookup result keeps its current lifecycle.
            var devices = _devices.Values
                .Where(device => DeviceLifecycle.IsLifecycleInvalid(device.Lifecycle) &&
                                 lifecycleData.ContainsKey(device.Name)).ToList();

            foreach (var device in devices)
            {
                device.Lifecycle = lifecycleData[device.Name];
            }
        }

        /// <summary>
        /// A family name takes precedence and drops the catalog and product fields: vendor 1 with
        /// family "X" gives "1:X". Without a family name, catalog "CAT", vendor 1, type 14 and code
        /// 92 give "CAT-1:14:92", and an empty catalog gives "1:14:92".
        /// </summary>
        internal static string MakeKey(object vendor, object productType, object productCode,
            string catalogNumber = "", string familyName = null)
        {
            if (string.IsNullOrEmpty(familyName))
            {
                if (!string.IsNullOrEmpty(catalogNumber))
                    return $"{catalogNumber}-{vendor}:{productType}:{productCode}";

                return
                    $"{vendor}:{productType}:{productCode}";
            }

            return $"{vendor}:{familyName}";
        }
    }
}

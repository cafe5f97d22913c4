/*
 * Searches firmware known to the platform by catalog number and CIP identity, and returns the
 * matching devices as JSON. A static cache holds one tuple per NVS identity entry, with its FQN,
 * catalog, vendor, product type and product code. FillCache, FillCache(scriptItems) and
 * RemoveFromCache maintain that cache under lock(Cache). The constructor matches cache entries
 * into _devices, grouping revisions by a key made with MakeKey. It can then merge results from
 * PCDC, prune revisions and, if aggregated, collapse devices that have the same name. ToJson
 * serializes what remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
using TELVEVIO.InfoPlatform.PlugIn.PCDC;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    internal class Search
    {
        /// <summary>
        /// The tuple items, in order, are: identity item FQN, catalog string, then the raw Vendor,
        /// ProductType and ProductCode property values.
        /// </summary>
        private static readonly List<Tuple<string, string, object, object, object>> Cache = new List<Tuple<string, string, object, object, object>>(); //fqn, catalog, vendor, productType, productCode 

        /// <summary>
        /// Keyed by MakeKey(catalog, vendor, productType, productCode). Each Device collects the
        /// revisions found for that identity.
        /// </summary>
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();

        /// <summary>
        /// Set from the result of PcdcService.SearchUpdate. It stays false when the PCDC step is
        /// skipped.
        /// </summary>
        public bool Limited;

        public Search(string catalog, int vendor = 0, int productType = 0, int productCode = 0, bool aggregated = true, bool requirePcdcData = false, bool requireLocalData = true)
        {
            // With local data not wanted and PCDC either not wanted or offline, there is no source
            // to search, so _devices stays empty.
            if (requireLocalData == false && (requirePcdcData == false || !PcdcService.PcdcOnline))
            {
                return;
            }

            CFHandler.FetchRevisions.FirmwaresReaderWriterLock.EnterReadLock();
            // A zero in vendor, productType or productCode makes the product 0, and the search
            // becomes a wildcard that matches on catalog only. For example, vendor 1, type 14 and
            // code 0 give a wildcard search.
            var wildcard = (long)vendor*productType*productCode == 0;
            try
            {
                foreach (var entry in Cache)
                {
                    if (wildcard)
                    {
                        // A case-insensitive substring match. An empty catalog gives IndexOf 0, so
                        // every cached entry passes.
                        if (entry.Item2.IndexOf(catalog, StringComparison.InvariantCultureIgnoreCase) == -1)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // The catalog must be equal, ignoring case, unless the catalog is empty.
                        // All three numbers must also match. int.CompareTo(object) returns 1 for a
                        // null stored value, so such entries are skipped.
                        if ((!entry.Item2.Equals(catalog, StringComparison.InvariantCultureIgnoreCase) &&
                             catalog.Length !=
                             0) ||
                            productCode.CompareTo(entry.Item5) != 0 ||
                            productType.CompareTo(entry.Item4) != 0 ||
                            vendor.CompareTo(entry.Item3) != 0)
                        {
                            continue;
                        }
                    }

                    // For example, catalog "ABC", vendor 1, type 14 and code 5 give the key
                    // "ABC-1:14:5". Entries with the same identity therefore share one Device.
                    var key = MakeKey(entry.Item2, entry.Item3, entry.Item4, entry.Item5);
                    var targetDevice = Item.GetInstance(entry.Item1);
                    if (targetDevice != null)
                    {
                        if (!_devices.ContainsKey(key))
                        {
                            _devices.Add(key, new Device(targetDevice));
                        }
                        // Adds a revision built from the identity entry's parent item, but only
                        // when the device has none yet for that parent's Version. Two firmware
                        // items with the same version thus count once.
                        if (_devices[key][targetDevice.Parent["Version"].ToString()].Any()==false)
                        {
                            _devices[key].Revisions.Add(new Revision(targetDevice.Parent));
                        }
                    }
                }
            }
            finally
            {
                CFHandler.FetchRevisions.FirmwaresReaderWriterLock.ExitReadLock();
            }

            // The PCDC merge runs only when PCDC data was asked for, PCDC is online, and the
            // vendor is 0 or Fenlevio.
            if (requirePcdcData == false || !PcdcService.PcdcOnline || vendor!=0 && vendor != (int)ManageFirmwares.Vendor.Fenlevio)
            {
                return;
            }

            // A wildcard search passes a null key to PCDC. Otherwise the type and code form the
            // CipKey.
            CipKey? productKey = null;
            if (wildcard == false)
            {
                productKey = new CipKey(productType, productCode);
            }

            // SearchUpdate receives _devices by reference and can add to it. Its return value is
            // stored in Limited and logged.
            var limited = Limited = PcdcService.SearchUpdate(ref _devices, catalog, productKey, requireLocalData);
            string message = $"Search PCDC with limit as '{limited}'";
            LogHelper.OutputLog(message, LogEventLevel.Information, null, true);

            // These prunes run only on the PCDC path. An early return above leaves local results
            // unpruned and unaggregated.
            RemoveUndownloadableRevisions();
            if (requireLocalData==false)
            {
                // Without a local requirement, on-disk revisions with VersionId 0 and duplicate
                // on-disk revisions are dropped.
                RemoveLocalOnlyRevisions();
                RemoveDuplicatedLocalRevisions();
            }

            if (!aggregated)
            {
                return;
            }

            while (RemoveDup()) ;
        }

        /// <summary>
        /// Removes one device that has the same Name as another and for which Common returns true,
        /// keeping the device being scanned. It returns right after the removal because changing
        /// _devices ends the running foreach, and returns false once no such pair is left.
        /// </summary>
        private bool RemoveDup()
        {
            foreach (var dev in _devices)
            {
                var duplicateKeys = (from other in _devices
                    where other.Key != dev.Key && other.Value.Name == dev.Value.Name && other.Value.Common(dev.Value)
                    select other.Key).ToList();
                foreach (var duplicateKey in duplicateKeys)
                {
                    _devices.Remove(duplicateKey);
                    return true;
                }
            }
            return false;
        }

        private void RemoveUndownloadableRevisions()
        {
            if (_devices.Count == 0)
            {
                return;
            }

            var removedDeviceKeys = new List<string>();
            foreach (var deviceKey in _devices.Keys)
            {
                var device = _devices[deviceKey];
                // A revision that is not on disk and has no SRIDs cannot be fetched, so it is
                // removed. The index is stepped back so that the element shifted into slot i is
                // also checked.
                for (var i = 0; i < device.Revisions.Count; i++)
                {
                    var rev = device.Revisions[i];
                    if (rev.OnDisk == false)
                    {
                        if (rev.SRIDs == null || rev.SRIDs.Count == 0)
                        {
                            device.Revisions.RemoveAt(i);
                            i--;
                        }
                    }
                }

                // Keys are only collected here, because removing from _devices while enumerating
                // its Keys would make the enumeration throw.
                if (device.Revisions == null || device.Revisions.Count == 0)
                {
                    removedDeviceKeys.Add(deviceKey);
                }
            }

            foreach (var key in removedDeviceKeys)
            {
                if (_devices.ContainsKey(key))
                {
                    _devices.Remove(key);
                }
            }
        }

        private void RemoveLocalOnlyRevisions()
        {
            if (_devices.Count == 0)
            {
                return;
            }

            var removedDeviceKeys = new List<string>();
            foreach (var deviceKey in _devices.Keys)
            {
                var device = _devices[deviceKey];
                // Removes on-disk revisions whose VersionId is 0. The i-- keeps the next element
                // from being skipped after RemoveAt.
                for (var i = 0; i < device.Revisions.Count; i++)
                {
                    var rev = device.Revisions[i];
                    if (rev.OnDisk && rev.VersionId==0)
                    {
                        device.Revisions.RemoveAt(i);
                        i--;
                    }
                }

                if (device.Revisions == null || device.Revisions.Count == 0)
                {
                    removedDeviceKeys.Add(deviceKey);
                }
            }

            foreach (var key in removedDeviceKeys)
            {
                if (_devices.ContainsKey(key))
                {
                    _devices.Remove(key);
                }
            }
        }

        private void RemoveDuplicatedLocalRevisions()
        {
            if (_devices.Count == 0)
            {
                return;
            }

            // Only the Revisions lists change here, not the dictionary, so enumerating the keys
            // stays valid.
            foreach (var deviceKey in _devices.Keys)
            {
                var device = _devices[deviceKey];
                for (var i = 0; i < device.Revisions.Count; i++)
                {
                    var revision = device.Revisions[i];
                    if (revision.OnDisk)
                    {
                        var foundDuplicate = false;
                        foreach (var rev in device.Revisions)
                        {
                            // An on-disk revision is removed when another on-disk revision has the
                            // same VersionId and the same Version (ignoring case) and Common
                            // returns false for the pair. The inner loop breaks before the list
                            // changes.
                            if (rev.OnDisk && revision.VersionId == rev.VersionId && string.Compare(revision.Version, rev.Version, StringComparison.OrdinalIgnoreCase)==0 && !revision.Common(rev))
                            {
                                foundDuplicate = true;
                                break;
                            }
                        }

                        if (foundDuplicate)
                        {
                            device.Revisions.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
        }

        public string ToJson()
        {
            // Only the Device values are serialized; the keys are not part of the output.
            return JsonConvert.SerializeObject(_devices.Values);
        }

        internal static string MakeKey(object catalog, object vendor, object productType, object productCode)
        {
            return string.Format("{0}-{1}:{2}:{3}", catalog, vendor, productType, productCode);
        }

        #region Cache
        internal static void FillCache()
        {
            lock(Cache)
            {
                // Rebuilds the cache from scratch. If the "FirmWares" item or its children are
                // missing, the cache is left empty.
                Cache.Clear();
                var revItem = Item.GetInstance("FirmWares", false);
                // Only children of the NVS type are firmware; inside each, only NVS identity
                // children produce cache entries.
                var firmwares = revItem?.EnumerateItems()?.Where(item =>
                    item.ItemType.PhysicalFqn.Equals(PackageContent.NvsTypeFqn,
                        StringComparison.InvariantCultureIgnoreCase));

                if (firmwares == null)
                    return;
                foreach (var firmware in firmwares)
                {
                    var keyItems = firmware.EnumerateItems().Where(item =>
                        item.ItemType.PhysicalFqn.Equals(PackageContent.NvsIdentityTypeFqn,
                            StringComparison.InvariantCultureIgnoreCase));

                    foreach (var entry in keyItems)
                    {
                        var productCodeKey = entry.Properties["ProductCode"]?.Value;
                        var productTypeKey = entry.Properties["ProductType"]?.Value;
                        var vendorKey = entry.Properties["Vendor"]?.Value;
                        // The catalog is taken from the property's ToString, while the other three
                        // keep the property's raw Value for the int CompareTo checks in the
                        // constructor.
                        var catalog = entry.Properties["Catalog"]?.ToString();

                        Cache.Add(new Tuple<string, string, object, object, object>(entry.PhysicalFqn, catalog, vendorKey,
                            productTypeKey, productCodeKey));
                    }
                }
            }
        }

        /// <summary>
        /// Appends without clearing first, so passing items that are already cached adds their
        /// entries a second time.
        /// </summary>
        internal static void FillCache(IEnumerable<IItem> scriptItems)
        {
            lock (Cache)
            {
                foreach (var scriptItem in scriptItems)
                {
                    var keyItems = scriptItem.EnumerateItems().Where(item =>
                        item.ItemType.PhysicalFqn.Equals(PackageContent.NvsIdentityTypeFqn,
                            StringComparison.InvariantCultureIgnoreCase));

                    foreach (var entry in keyItems)
                    {
                        var productCodeKey = entry.Properties["ProductCode"]?.Value;
                        var productTypeKey = entry.Properties["ProductType"]?.Value;
                        var vendorKey = entry.Properties["Vendor"]?.Value;
                        var catalog = entry.Properties["Catalog"]?.ToString();

                        Cache.Add(new Tuple<string, string, object, object, object>(entry.PhysicalFqn, catalog,
                            vendorKey,
                            productTypeKey, productCodeKey));


                    }
                }
            }
        }

        internal static void RemoveFromCache(string scriptFqn)
        {
            lock (Cache)
            {
                // An unknown script FQN leaves the cache unchanged.
                var scriptItem = Item.GetInstance(scriptFqn);
                if (scriptItem == null)
                {
                    return;
                }
                var keyItems = scriptItem.EnumerateItems().Where(item =>
                    item.ItemType.PhysicalFqn.Equals(PackageContent.NvsIdentityTypeFqn,
                        StringComparison.InvariantCultureIgnoreCase));
                foreach (var entry in keyItems)
                {
                    for (var i = 0; i < Cache.Count; i++)
                    {
                        var item = Cache[i];
                        // Every cached tuple whose FQN equals one of the script's identity FQNs,
                        // ignoring case, is removed, duplicates included; i-- rechecks the shifted
                        // slot.
                        if (String.Compare(entry.PhysicalFqn, item.Item1, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Cache.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
        }
        #endregion
    }
}

/*
 * Collects the firmware revisions compatible with one device's electronic key and serializes them
 * to JSON. A static cache maps each NVS script FQN to the electronic keys of its identity
 * children. FillCache rebuilds it from the "FirmWares" item or adds given scripts, RemoveFromCache
 * drops one, and all three lock the cache. The constructor checks each cached script against the
 * device under the FetchRevisions read lock. For the matching vendor, and when PCDC data is
 * requested and the service is online, it then merges PCDC revision data and drops revisions that
 * are neither on disk nor listed with SRIDs.
 */
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    internal class FlashTo
    {
        /// <summary>
        /// Revisions keyed by their Version property text. When several kits share a version, the
        /// first compatible one in cache order is kept.
        /// </summary>
        private readonly Dictionary<string, Revision> _revisions;

        public FlashTo(DotNetElectronicKey deviceKey, bool requirePcdcData)
        {
            _revisions = new Dictionary<string, Revision>();

            if (deviceKey == null)
            {
                return;
            }

            // If any of vendor, product code or product type is zero, the product is zero and the
            // device gets no revisions at all.
            if (deviceKey.vendorID * deviceKey.productCode * deviceKey.productType == 0)
            {
                return;
            }

            FetchRevisions.FirmwaresReaderWriterLock.EnterReadLock();

            foreach (var record in Cache)
            {
                try
                {
                    var revisionItem = Item.GetInstance(record.Key);
                    if (revisionItem == null)
                    {
                        continue;
                    }

                    // A kit without a parsable ValidateMask falls back to the default product
                    // validation mask.
                    if (!ushort.TryParse(revisionItem.Properties["ValidateMask"]?.Value?.ToString(), out var identityMask))
                    {
                        identityMask = Consts.FwKit.ProductValidateMask;
                    }

                    //Check cfactive and firmware kits compatibility with cf+ time out after 60 seconds
                    var task = Task.Run(() => CFConnector.Instance.VerifyNvsCompatibility(deviceKey, record.Value, identityMask));
                    // The timeout only stops the wait. The TimeoutException lands in the catch
                    // below, so that kit is logged and skipped and the loop moves on to the next
                    // record.
                    if (!task.Wait(TimeSpan.FromSeconds(60)))
                    {
                        throw new TimeoutException("Check out compatibility timed out");
                    }

                    if (!task.Result)
                    {
                        continue;
                    }

                    var version = revisionItem.Properties["Version"]?.Value?.ToString();
                    // Kits with no Version, or with a version already collected, are skipped.
                    if (version == null || _revisions.ContainsKey(version))
                    {
                        continue;
                    }

                    _revisions.Add(version, new Revision(revisionItem));
                }
                catch (Exception exception)
                {
                    LogHelper.OutputLog("Matching firmware kits failed", exception: exception);
                }
            }

            FetchRevisions.FirmwaresReaderWriterLock.ExitReadLock();

            // The PCDC step runs only when the caller asks for it and the device's vendor matches.
            if (!requirePcdcData)
            {
                return;
            }

            if (deviceKey.vendorID != (int)ManageFirmwares.Vendor.Fenlevio)
            {
                return;
            }

            try
            {
                if (PcdcService.PcdcOnline)
                {
                    var cipKey = new CipKey(deviceKey.productType.ToString(), deviceKey.productCode.ToString());
                    // PCDC data may change the revision dictionary through the ref argument, so
                    // undownloadable entries are pruned only after this call.
                    PcdcService.FlashToUpdate(cipKey, ref _revisions);
                    RemoveUndownloadableRevisions();
                }
            }
            catch (Exception exception)
            {
                string message = $"Fail to get PCDC info for FlashTo operation. Device cip key: '{deviceKey.vendorID}:{deviceKey.productType}:{deviceKey.productCode}'";
                LogHelper.OutputLog(message, exception: exception);
            }
        }
        /// <summary>
        /// Drops revisions that are not on disk and have no SRIDs. Keys are gathered first and
        /// removed in a second loop, since removing from a Dictionary while enumerating its Keys
        /// throws.
        /// </summary>
        private void RemoveUndownloadableRevisions()
        {
            if (_revisions == null || _revisions.Count == 0)
                return;

            List<string> revisionsToRemove = new List<string>();
            foreach (var revisionKey in _revisions.Keys)
            {
                var revision = _revisions[revisionKey];
                //If cannot find it on the disk, check if there is relatedRevisionList.
                //If there is no relatedRevisionList , just remove the revision.
                if (!revision.OnDisk)
                {
                    if (revision.SRIDs == null || revision.SRIDs.Count == 0)
                    {
                        revisionsToRemove.Add(revisionKey);
                    }
                }
            }

            foreach (var revisionKeyToRemove in revisionsToRemove)
            {
                if (_revisions.ContainsKey(revisionKeyToRemove))
                {
                    _revisions.Remove(revisionKeyToRemove);
                }
            }
        }
        /// <summary>
        /// Serializes only the Revision values, as a JSON array, without their version keys.
        /// </summary>
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(_revisions.Values);
        }

        /// <summary>
        /// Clears the cache before rebuilding it from the NVS-type children of the "FirmWares"
        /// item. If that item is missing, the cache stays empty.
        /// </summary>
        internal static void FillCache()
        {
            lock (Cache)
            {
                Cache.Clear();

                var scriptsRoot = Item.GetInstance("FirmWares");
                if (scriptsRoot == null)
                {
                    return;
                }

                foreach (var script in scriptsRoot.EnumerateItems().Where(item => item.ItemType.PhysicalFqn == PackageContent.NvsTypeFqn))
                {
                    Cache.Add(script.FullyQualifiedName, script
                        .EnumerateItems()
                        .Where(iden => iden.ItemType.PhysicalFqn == PackageContent.NvsIdentityTypeFqn)
                        .Select(ElectronicKey.CreateFromIdentity).ToList());
                }
            }
        }

        /// <summary>
        /// Adds scripts without clearing the cache. Dictionary.Add throws ArgumentException for an
        /// FQN that is already cached, which ends the rest of the batch.
        /// </summary>
        internal static void FillCache(IEnumerable<IItem> scriptItems)
        {
            lock (Cache)
            {
                foreach (var scriptItem in scriptItems)
                {
                    Cache.Add(scriptItem.FullyQualifiedName, scriptItem
                        .EnumerateItems()
                        .Where(iden => iden.ItemType.PhysicalFqn == PackageContent.NvsIdentityTypeFqn)
                        .Select(ElectronicKey.CreateFromIdentity).ToList());
                }
            }
        }

        internal static void RemoveFromCache(string scriptFqn)
        {
            lock (Cache)
            {
                if (Cache.ContainsKey(scriptFqn))
                {
                    Cache.Remove(scriptFqn);
                }
            }
        }

        /// <summary>
        /// Script FQN to the electronic keys of that script's identity items, read by every FlashTo
        /// constructor.
        /// </summary>
        private static readonly Dictionary<string, List<DotNetElectronicKey>> Cache = new Dictionary<string, List<DotNetElectronicKey>>();
    }
}

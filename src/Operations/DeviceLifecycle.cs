/*
 * Looks up product lifecycle statuses for devices, first by CIP key (product type and code) and
 * then by catalog number for devices that still lack a usable status.
 * CreateDeviceLifecycleDataList reads each device's vendor, type, code and catalog properties;
 * GetLifecycleEntities then runs FillLifecycleByCipKeys before FillLifecycleByCatalogNumbers, so
 * the catalog pass only touches entries the CIP pass left invalid. Catalog lookups go through
 * GetLifecycle, which serves what it can from the static DeviceLifecycleCache and queries PCDC
 * only for the rest. Results found through PCDC are added to that cache, so later calls can skip
 * the service.
 */
using TELVEVIO.CFPlus.CommonLibrary;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    public static class DeviceLifecycle
    {
        /// <summary>
        /// Process-wide cache of lifecycle status per catalog number, matched case-insensitively
        /// and shared by all callers and threads. GetLifecycle reads it by the series-stripped
        /// catalog number, writes entries under the catalog number PCDC returns, and only ever adds
        /// to it.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, string> DeviceLifecycleCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Values that count as "no usable lifecycle": null, empty, and the marker string for an
        /// ambiguous result. IsLifecycleInvalid compares against them case-insensitively.
        /// </summary>
        private static readonly List<string> InvalidLifecycleValueList = new List<string>
    {
        null,
        String.Empty,
        "Multiple lifecycle statuses found"
    };

        /// <summary>
        /// Returns a case-insensitive map from each distinct non-empty input catalog number, in the
        /// caller's spelling, to its lifecycle status. The status is an empty string when neither
        /// the cache nor PCDC supplies one.
        /// </summary>
        public static Dictionary<string, string> GetLifecycle(List<string> catalogNumbers)
        {
            Dictionary<string, string> deviceLifecycleDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (catalogNumbers == null || !catalogNumbers.Any())
            {
                return deviceLifecycleDict;
            }

            string message;
            List<string> catalogNumbersToQueryPcdc = new List<string>();
            // Where is evaluated lazily while the loop adds keys, so the ContainsKey test sees
            // earlier additions and drops later duplicates, including ones that differ only in
            // case.
            foreach (string catalogNumber in catalogNumbers.Where(catalogNumber => !string.IsNullOrEmpty(catalogNumber) && !deviceLifecycleDict.ContainsKey(catalogNumber)))
            {
                string catalogNumberWithoutSeries = StringHelper.GetCatalogNumberWithoutSeries(catalogNumber);

                // Seeding each key with an empty string makes every accepted catalog number appear
                // in the result, even when PCDC is offline or returns nothing for it.
                deviceLifecycleDict.Add(catalogNumber, String.Empty);

                // Cache and query use the series-stripped form, so catalog numbers that differ
                // only in series share one cache entry and one PCDC request.
                if (DeviceLifecycleCache.ContainsKey(catalogNumberWithoutSeries))
                {
                    deviceLifecycleDict[catalogNumber] = DeviceLifecycleCache[catalogNumberWithoutSeries];
                }
                else
                {
                    // Several input numbers can strip to the same form, so the query list is
                    // de-duplicated case-insensitively.
                    if (!catalogNumbersToQueryPcdc.Contains(catalogNumberWithoutSeries, StringComparer.OrdinalIgnoreCase))
                    {
                        catalogNumbersToQueryPcdc.Add(catalogNumberWithoutSeries);
                    }
                }
            }

            if (catalogNumbersToQueryPcdc.Count == 0)
            {
                message = "All device lifecycle data in cache";
                LogHelper.OutputLog(message);
                return deviceLifecycleDict;
            }

            // With PCDC offline, entries that were not in the cache keep their empty-string seed.
            if (!PcdcService.PcdcOnline)
            {
                return deviceLifecycleDict;
            }

            message = String.Format("Start to get product lifecycle from pcdc with '{0}' catalogNumbers", catalogNumbersToQueryPcdc.Count);
            LogHelper.OutputLog(message);

            PcdcService pcdcService = new PcdcService();

            List<LifeCycleResponse.LifeCycleProducts> lifeCycleProductsList = pcdcService.GetProductLifecycle(catalogNumbersToQueryPcdc).ToList();

            message = String.Format("Finish to get product lifecycle from pcdc with '{0}' catalogNumbers", catalogNumbersToQueryPcdc.Count);
            LogHelper.OutputLog(message);

            // Only catalog numbers not yet cached are added. TryAdd also leaves an entry alone if
            // another thread added it in the meantime, so the first stored status is kept.
            foreach (LifeCycleResponse.LifeCycleProducts lifeCycle in lifeCycleProductsList.Where(lifeCycle => !DeviceLifecycleCache.ContainsKey(lifeCycle.CatalogNumber)))
            {
                DeviceLifecycleCache.TryAdd(lifeCycle.CatalogNumber, lifeCycle.Lifecycle.Status);
            }

            // ElementAt starts a fresh enumeration of Keys on each pass, so the value writes below
            // never happen while an enumerator over the dictionary is open.
            for (int index = 0; index < deviceLifecycleDict.Keys.Count; index++)
            {
                string catalogNumber = deviceLifecycleDict.Keys.ElementAt(index);
                string catalogNumberWithoutSeries = StringHelper.GetCatalogNumberWithoutSeries(catalogNumber);

                // Every PCDC product whose catalog number matches the stripped form is applied in
                // turn, so if several match, the last one's status stays.
                foreach (LifeCycleResponse.LifeCycleProducts lifeCycle in lifeCycleProductsList.Where(lifeCycle => String.Compare(lifeCycle.CatalogNumber, catalogNumberWithoutSeries, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    deviceLifecycleDict[catalogNumber] = lifeCycle.Lifecycle.Status;
                }
            }

            return deviceLifecycleDict;
        }


        /// <summary>
        /// True for null, empty or the ambiguity marker, ignoring case. Any other text, including
        /// unknown statuses, counts as valid.
        /// </summary>
        public static bool IsLifecycleInvalid(string lifecycle)
        {
            return InvalidLifecycleValueList.Contains(lifecycle, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null input gives an empty list. Otherwise the entries are filled in place, first by CIP
        /// key and then by catalog number, and mapped one to one to entities carrying the device
        /// FQN and the lifecycle.
        /// </summary>
        public static List<DeviceLifecycleEntity> GetLifecycleEntities(List<DeviceLifecycleData> deviceLifecycleDataList)
        {
            List<DeviceLifecycleEntity> deviceLifecycleEntities = new List<DeviceLifecycleEntity>();

            if (deviceLifecycleDataList == null)
            {
                return deviceLifecycleEntities;
            }

            // The order matters: the catalog-number pass only looks up entries whose lifecycle is
            // still invalid after the CIP-key pass.
            deviceLifecycleDataList = FillLifecycleByCipKeys(deviceLifecycleDataList);

            deviceLifecycleDataList = FillLifecycleByCatalogNumbers(deviceLifecycleDataList);

            deviceLifecycleEntities.AddRange(deviceLifecycleDataList.Select(deviceLifecycleData => new DeviceLifecycleEntity { DeviceFqn = deviceLifecycleData.DeviceFqn, Lifecycle = deviceLifecycleData.Lifecycle }));

            return deviceLifecycleEntities;
        }

        /// <summary>
        /// Null or empty FQNs are skipped, so the result can be shorter than the input list.
        /// </summary>
        public static List<DeviceLifecycleData> CreateDeviceLifecycleDataList(List<string> deviceFqnList)
        {
            List<DeviceLifecycleData> deviceLifecycleDataList = new List<DeviceLifecycleData>();

            if (deviceFqnList == null)
            {
                return deviceLifecycleDataList;
            }

            deviceLifecycleDataList = deviceFqnList.Where(deviceFqn => !String.IsNullOrEmpty(deviceFqn)).Select(deviceFqn => CreateDeviceLifecycleData(deviceFqn)).ToList();

            return deviceLifecycleDataList;
        }

        /// <summary>
        /// Reads each property as text. VendorID, ProductType and ProductCode become 0 when they do
        /// not parse as a ushort, and a zero type or code keeps the device out of the CIP-key
        /// query.
        /// </summary>
        private static DeviceLifecycleData CreateDeviceLifecycleData(string deviceFqn)
        {
            DeviceLifecycleData deviceLifecycleData = new DeviceLifecycleData(deviceFqn);

            if (String.IsNullOrEmpty(deviceFqn))
            {
                return deviceLifecycleData;
            }

            try
            {
                if (!ushort.TryParse(InfoPlatformHelper.GetItemPropertyValue(deviceFqn, "VendorID"), out ushort vendorId))
                {
                    vendorId = 0;
                }

                // Only devices with this vendor id take part in the CIP-key lookup in
                // FillLifecycleByCipKeys.
                deviceLifecycleData.IsVendorRa = vendorId == (int)ManageFirmwares.Vendor.Fenlevio;

                if (!ushort.TryParse(InfoPlatformHelper.GetItemPropertyValue(deviceFqn, "ProductType"), out ushort productType))
                {
                    productType = 0;
                }

                if (!ushort.TryParse(InfoPlatformHelper.GetItemPropertyValue(deviceFqn, "ProductCode"), out ushort productCode))
                {
                    productCode = 0;
                }

                deviceLifecycleData.CipKey = new CipKey { CodeId = productCode, TypeId = productType };

                deviceLifecycleData.CatalogNumber = InfoPlatformHelper.GetItemPropertyValue(deviceFqn, "Catalog");
            }
            catch (Exception exception)
            {
                // When a property read throws, the partly filled entry is still returned, keeping
                // whatever fields were set before the failure.
                string failMessage = "Cannot create device lifecycle data for FQN: '" + deviceFqn + "'";
                LogHelper.OutputLog(failMessage, LogEventLevel.Error, exception: exception);
            }

            return deviceLifecycleData;
        }

        /// <summary>
        /// Asks PCDC for the distinct CIP keys of matching-vendor devices whose type and code are
        /// both non-zero. It then reads the results from PcdcService.ProductsCache rather than from
        /// the returned sequence.
        /// </summary>
        private static List<DeviceLifecycleData> FillLifecycleByCipKeys(List<DeviceLifecycleData> deviceLifecycleDataList)
        {
            if (deviceLifecycleDataList == null || !deviceLifecycleDataList.Any())
            {
                return deviceLifecycleDataList;
            }

            List<CipKey> cipKeyList = deviceLifecycleDataList.Where(deviceLifecycleData => deviceLifecycleData.IsVendorRa
                && deviceLifecycleData.CipKey.TypeId != 0
                && deviceLifecycleData.CipKey.CodeId != 0)
                .Select(deviceLifecycleData => deviceLifecycleData.CipKey)
                .Distinct()
                .ToList();

            DateTimeOffset getProductStartDateTime = DateTimeOffset.UtcNow;
            // The call is timed so that the log shows how long the product lookup took.
            IEnumerable<TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes.ProductsResponse.Product> products = PcdcService.GetProducts(cipKeyList);
            TimeSpan getProductsDuration = DateTimeOffset.UtcNow - getProductStartDateTime;

            string successMessage = "Fill in lifecycle by cip keys. Duration of getting products is: '" + getProductsDuration.ToString() + "'";
            LogHelper.OutputLog(successMessage);

            // A null response leaves every entry unchanged.
            if (products == null)
            {
                return deviceLifecycleDataList;
            }

            for (int index = 0; index < deviceLifecycleDataList.Count; index++)
            {
                DeviceLifecycleData deviceLifecycleData = deviceLifecycleDataList[index];

                if (!deviceLifecycleData.IsVendorRa)
                {
                    continue;
                }

                // ProductsCache is keyed as "type:code". For example, type 7 and code 42 give
                // "7:42".
                string productKey = $"{deviceLifecycleData.CipKey.TypeId}:{deviceLifecycleData.CipKey.CodeId}";

                if (!PcdcService.ProductsCache.ContainsKey(productKey))
                {
                    continue;
                }

                // The first cached product with a usable status wins, and the break stops at it.
                // If every product's status is invalid, the device keeps its current lifecycle.
                foreach (TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes.ProductsResponse.Product product in PcdcService.ProductsCache[productKey].Where(product => !IsLifecycleInvalid(product.Lifecycle.Status)))
                {
                    deviceLifecycleData.Lifecycle = product.Lifecycle.Status;
                    break;
                }
            }

            return deviceLifecycleDataList;
        }

        /// <summary>
        /// Handles only entries that have a catalog number and whose lifecycle is still invalid. An
        /// entry can get an empty string back from GetLifecycle, so it stays invalid.
        /// </summary>
        private static List<DeviceLifecycleData> FillLifecycleByCatalogNumbers(List<DeviceLifecycleData> deviceLifecycleDataList)
        {
            if (deviceLifecycleDataList == null || !deviceLifecycleDataList.Any())
            {
                return deviceLifecycleDataList;
            }

            List<string> catalogNumbers = deviceLifecycleDataList.Where(deviceLifecycleData => !String.IsNullOrEmpty(deviceLifecycleData.CatalogNumber) && IsLifecycleInvalid(deviceLifecycleData.Lifecycle))
                .Select(deviceLifecycleData => deviceLifecycleData.CatalogNumber)
                .Distinct()
                .ToList();

            Dictionary<string, string> lifecycleDictionary = GetLifecycle(catalogNumbers);

            if (lifecycleDictionary == null)
            {
                return deviceLifecycleDataList;
            }

            for (int index = 0; index < deviceLifecycleDataList.Count; index++)
            {
                DeviceLifecycleData deviceLifecycleData = deviceLifecycleDataList[index];

                // The dictionary is keyed by the catalog numbers as the devices hold them.
                if (!IsLifecycleInvalid(deviceLifecycleData.Lifecycle) || String.IsNullOrEmpty(deviceLifecycleData.CatalogNumber) || !lifecycleDictionary.ContainsKey(deviceLifecycleData.CatalogNumber))
                {
                    continue;
                }

                deviceLifecycleData.Lifecycle = lifecycleDictionary[deviceLifecycleData.CatalogNumber];
            }

            return deviceLifecycleDataList;
        }
    }
}

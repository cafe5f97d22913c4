/*
 * Looks up product, series and firmware version data in PCDC and merges it into local revision and
 * device dictionaries for three workflows: flash-to, firmware management and catalog search. Each
 * workflow first collects products, either by CIP key through the static GetProducts, which serves
 * hits from the shared ProductsCache and fetches only missing keys when PCDC is online, or by
 * keyword search. It then gathers version ids with GenerateRevisionsIDs, fetches those versions in
 * batches of at most 200, and attaches each result to the revisions it matches. Batched requests
 * run in parallel and their results are combined under a lock or in a concurrent collection.
 * Compatibility and lifecycle queries are separate batched lookups that wait for all of their
 * tasks before returning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.Connector;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

// ReSharper disable InconsistentlySynchronizedField
namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    internal class PcdcService
    {
        /// <summary>
        /// Guards only the PCDC availability property read in PcdcOnline; the products cache relies
        /// on ConcurrentDictionary instead.
        /// </summary>
        private static readonly object SLock = new object();
        /// <summary>
        /// Shared across every instance and thread. Keys are "TypeId:CodeId" strings, for example
        /// "7:12", and each value is the list of products seen for that CIP key. Lists are replaced
        /// by copies rather than mutated in FillInProductsResult.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, List<ProductsResponse.Product>> ProductsCache = new ConcurrentDictionary<string, List<ProductsResponse.Product>>();

        /// <summary>
        /// Set by the product-request overloads (from a single request's Limited flag, or true if
        /// any batched request is limited) and read back by SearchUpdate after a lookup on the same
        /// instance.
        /// </summary>
        private bool _limited;

        internal static bool PcdcOnline
        {
            get
            {
                lock (SLock)
                {
                    // The connector publishes availability as a system property; a missing
                    // property or a null value counts as offline.
                    var p = Property.GetProperty("System.Applications.[PCDC.connector].PCDCAvailable");
                    // Only the text "true", in any letter case, counts as online; any other value,
                    // such as "1", returns false.
                    return p != null && p.Value != null && p.Value.ToString().Equals("true", StringComparison.InvariantCultureIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Adds PCDC version info to the revisions dictionary, which is keyed by version name. Any
        /// exception is logged with the key's type and code and swallowed, so revisions may be left
        /// partly updated.
        /// </summary>
        public static void FlashToUpdate(CipKey key, ref Dictionary<string, Revision> revisions)
        {
            try
            {
                var pcdcService = new PcdcService();
                // Goes through the cache-aware static lookup, so no request is sent when this key
                // is already cached or PCDC is offline.
                var responses = GetProducts(new List<CipKey> {key});
                if (responses == null)
                {
                    return;
                }

                // Flattens product, series and version into the version ids of every version of
                // every matching product.
                var versionsToSearch = responses.SelectMany(product => product.Series, (product, serie) => new { product, serie })
                    .SelectMany(e => e.serie.Versions, (e, version) => version.VersionId);

                // An empty id sequence still produces one request with an empty id list, because
                // GetRevisions builds its batches in a do-while loop.
                var pcdcVersions = pcdcService.GetRevisions(versionsToSearch);
                if (pcdcVersions == null)
                {
                    return;
                }

                foreach (var version in pcdcVersions)
                {
                    // First tries an exact match between the trimmed PCDC version name and a
                    // dictionary key.
                    if (revisions.ContainsKey(version.Name.Trim()))
                    {
                        revisions[version.Name.Trim()].AddPcdcInfo(version);
                        continue;
                    }

                    var isExists = false;
                    // Otherwise every on-disk revision whose version matches by name or by
                    // major/minor number gets the info. The loop does not stop at the first hit,
                    // so several revisions can be updated from one PCDC version.
                    foreach (var rev in revisions.Values)
                    {
                        if (!rev.OnDisk || !VersionCompare(version.Name, rev.Version, rev.Major, rev.Minor))
                        {
                            continue;
                        }

                        rev.AddPcdcInfo(version);
                        isExists = true;
                    }

                    if (!isExists)
                    {
                        // Versions found only in PCDC are added under "name-VersionId", for
                        // example "2.011-57", which keeps two PCDC versions with the same name
                        // from colliding.
                        revisions.Add(version.Name.Trim() + "-" + version.VersionId, new Revision(version));
                        revisions[version.Name.Trim() + "-" + version.VersionId].AddPcdcInfo(version);
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Format("Error occurs when getting PCDC data for FlashTo '{0}:{1}'", key.TypeId, key.CodeId);
                LogHelper.OutputLog(message, LogEventLevel.Error, ex);
            }
        }

        /// <summary>
        /// For each Fenlevio device, finds its PCDC product by product-name key, then by
        /// product/series catalog key, and finally by a unique CIP key match. It records lifecycle
        /// and product id, collects version ids, then attaches the fetched version info to matching
        /// revisions. Errors are logged and swallowed.
        /// </summary>
        public static void ManageFirmwareUpdate(ref Dictionary<string, Device> devices)
        {
            try
            {
                // Devices with a zero product type or code are left out of the lookup. They can
                // still be visited in the loop below but will find no product from them.
                var cipKeys = devices.Where(dev => dev.Value.VendorId == (int)ManageFirmwares.Vendor.Fenlevio && dev.Value.ProductType != 0 && dev.Value.ProductCode != 0).Select(dev => new CipKey(dev.Value.ProductType, dev.Value.ProductCode));

                var pcdcService = new PcdcService();
                var responses = GetProducts(cipKeys.ToList());
                if (responses == null)
                {
                    return;
                }

                var revisionsIds = new List<int>();
                // Materializes the products once, because the nested loops below enumerate them
                // for every device.
                var products = responses as IList<ProductsResponse.Product> ?? responses.ToList();
                foreach (var devKey in devices.Keys)
                {
                    var device = devices[devKey];
                    if (device.VendorId != (int)ManageFirmwares.Vendor.Fenlevio)
                    {
                        continue;
                    }

                    var isFind = false;
                    foreach (var product in products)
                    {
                        if (product.CipKeys == null)
                        {
                            continue;
                        }

                        foreach (var cipKey in product.CipKeys)
                        {
                            if (device.ProductType != cipKey.TypeId || device.ProductCode != cipKey.CodeId)
                            {
                                continue;
                            }

                            // The first candidate key uses the bare product name as catalog; the
                            // comparison ignores case, so keys that differ only in letter case
                            // still match.
                            var key = ManageFirmwares.MakeKey((int)ManageFirmwares.Vendor.Fenlevio, cipKey.TypeId, cipKey.CodeId, product.Name);
                            if (string.Compare(key, devKey, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                isFind = true;
                                device.Lifecycle = product.Lifecycle.Status;
                                device.ProductId.Add(product.ProductId);
                                var versions = product.Series.SelectMany(series => series.Versions);
                                // A product-level match contributes the versions of all its
                                // series, not just one series.
                                GenerateRevisionsIDs(device, devices, versions, revisionsIds);
                                break;
                            }

                            // When the bare product name does not match, each series is tried as
                            // "product/series". A series with an empty name falls back to the
                            // product name alone.
                            foreach (var serie in product.Series)
                            {
                                var catalog = string.IsNullOrEmpty(serie.Name) ? product.Name : product.Name + "/" + serie.Name;
                                key = ManageFirmwares.MakeKey((int)ManageFirmwares.Vendor.Fenlevio, cipKey.TypeId, cipKey.CodeId, catalog);
                                if (string.Compare(key, devKey, StringComparison.OrdinalIgnoreCase) != 0)
                                {
                                    continue;
                                }
                                isFind = true;
                                devices[key].Lifecycle = product.Lifecycle.Status;
                                devices[key].ProductId.Add(product.ProductId);
                                var versions = serie.Versions;
                                GenerateRevisionsIDs(devices[key], devices, versions, revisionsIds);
                                break;
                            }

                            // The found flag has to be checked at each loop level, because break
                            // leaves only the innermost loop.
                            if (isFind)
                            {
                                break;
                            }
                        }

                        if (isFind)
                        {
                            break;
                        }
                    }

                    if (isFind)
                    {
                        continue;
                    }

                    // Fallback for device keys that match no catalog form: if exactly one product
                    // carries the device's type and code, it is used. Zero or several candidates
                    // leave the device without PCDC data.
                    var matches = products.Where(product => product.CipKeys != null && product.CipKeys.Any(cipKey => cipKey.TypeId == device.ProductType && cipKey.CodeId == device.ProductCode));
                    var matchingProducts = matches as IList<ProductsResponse.Product> ?? matches.ToList();

                    if (matchingProducts.Count != 1) continue;

                    device.Lifecycle = matchingProducts[0].Lifecycle.Status;
                    device.ProductId.Add(matchingProducts[0].ProductId);
                    var productVersions = matchingProducts[0].Series.SelectMany(series => series.Versions);
                    GenerateRevisionsIDs(device, devices, productVersions, revisionsIds);
                }

                // No version ids means nothing was matched, so no version request is sent.
                if (revisionsIds.Count < 1)
                {
                    return;
                }

                var pcdcVersions = pcdcService.GetRevisions(revisionsIds);

                if (pcdcVersions == null)
                {
                    return;
                }

                foreach (var version in pcdcVersions)
                {
                    // Links versions to devices through the product ids recorded above, not
                    // through the device keys.
                    var deviceKeys = (from dev in devices where dev.Value.ProductId.Contains(version.ProductId) select dev.Key).ToList();

                    foreach (var deviceKey in deviceKeys)
                    {
                        // Skips devices with no revision carrying this VersionId, including
                        // devices whose Revisions is null.
                        if (devices[deviceKey]?.Revisions?.FirstOrDefault(rev => rev.VersionId == version.VersionId) == null)
                        {
                            continue;
                        }

                        var revisions = devices[deviceKey].Revisions.Where(rev => rev.VersionId == version.VersionId);

                        foreach (var revision in revisions)
                        {
                            revision.AddPcdcInfo(version);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.OutputLog("Error occurs when getting PCDC data for ManageFirmware", LogEventLevel.Error, ex);
            }
        }

        /// <summary>
        /// Searches PCDC by catalog keyword, or by CIP key when one is given, and merges products,
        /// series devices and version info into the devices dictionary. Series devices that are
        /// missing are created. Returns the instance's limited flag, or false when an exception is
        /// logged.
        /// </summary>
        public static bool SearchUpdate(ref Dictionary<string, Device> devices, string catalog, CipKey? cipKey = null, bool requireLocalData = true)
        {
            try
            {
                // Both the full catalog and its series-stripped form are kept; comparing them
                // later shows whether the user's catalog named a series.
                var catalogWithoutSeries = StringHelper.GetCatalogNumberWithoutSeries(catalog);

                var pcdcService = new PcdcService();
                // A keyword search goes through Find, which may serve products from the cache; a
                // CIP key is sent as a single request, which bypasses the cache and sets the
                // limited flag from that request.
                var responses = !cipKey.HasValue
                                    ? pcdcService.Find(catalogWithoutSeries)
                                    : pcdcService.GetProducts(
                                                              new ProductsRequest(new[] { cipKey.Value })
                                                             );

                // Read right after the product lookup, because that call is what sets the flag on
                // this instance.
                var limited = pcdcService._limited;
                if (responses == null)
                {
                    return limited;
                }

                var products = responses as IList<ProductsResponse.Product> ?? responses.ToList();
                var revisionsIds = new List<int>();
                foreach (var product in products)
                {
                    if (product.CipKeys == null)
                    {
                        continue;
                    }

                    foreach (var productCipKey in product.CipKeys)
                    {
                        // Search.MakeKey takes the catalog first, unlike ManageFirmwares.MakeKey.
                        // A device already present under the product-name key is updated and its
                        // series are not expanded.
                        var key = Search.MakeKey(product.Name, (int)ManageFirmwares.Vendor.Fenlevio, productCipKey.TypeId, productCipKey.CodeId);
                        if (devices.ContainsKey(key))
                        {
                            devices[key].Lifecycle = product.Lifecycle.Status;
                            devices[key].ProductId.Add(product.ProductId);
                            var versions = product.Series.SelectMany(series => series.Versions);
                            GenerateRevisionsIDs(devices[key], devices, versions, revisionsIds);
                            continue;
                        }

                        foreach (var serie in product.Series)
                        {
                            var seriesCatalog = string.IsNullOrEmpty(serie.Name) ? product.Name : product.Name + "/" + serie.Name;
                            // Keeps a series when the catalog has no series part, when the catalog
                            // is null, or when the series catalog contains the catalog text. For
                            // example, a catalog carrying a series part equal to "A" keeps only
                            // series catalogs that include it, such as "product/A".
                            if (!(string.Compare(catalog, catalogWithoutSeries, StringComparison.OrdinalIgnoreCase) == 0
                                  || catalog == null
                                  || seriesCatalog.IndexOf(catalog, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                continue;
                            }

                            key = Search.MakeKey(seriesCatalog, (int)ManageFirmwares.Vendor.Fenlevio, productCipKey.TypeId, productCipKey.CodeId);
                            if (!devices.ContainsKey(key))
                            {
                                // New devices are created only for series that pass the filter, so
                                // a search for one series does not add its siblings.
                                devices.Add(key, new Device(seriesCatalog, productCipKey));
                            }

                            devices[key].Lifecycle = product.Lifecycle.Status;
                            devices[key].ProductId.Add(product.ProductId);
                            var versions = serie.Versions;
                            GenerateRevisionsIDs(devices[key], devices, versions, revisionsIds);
                        }
                    }
                }

                if (revisionsIds.Count < 1)
                {
                    return limited;
                }

                var pcdcVersions = pcdcService.GetRevisions(revisionsIds);
                limited = limited && pcdcService._limited;

                if (pcdcVersions == null)
                {
                    return limited;
                }

                foreach (var version in pcdcVersions)
                {
                    // Links versions to devices through recorded product ids. A version can update
                    // revisions on several devices that share a product.
                    var matchingDevices = devices.Where(dev => dev.Value.ProductId.Contains(version.ProductId));
                    var revisions = matchingDevices.SelectMany(dev => dev.Value.Revisions.Where(rev => rev.VersionId == version.VersionId));
                    foreach (var revision in revisions)
                    {
                        // The requireLocalData flag is passed through to AddPcdcInfo; the other
                        // workflows use that call's default.
                        revision.AddPcdcInfo(version, requireLocalData);
                    }
                }

                return limited;

            }
            catch (Exception ex)
            {
                var message = "Error occurs when getting PCDC data for Search '" + catalog + "'";
                LogHelper.OutputLog(message, LogEventLevel.Error, ex);

                return false;
            }
        }

        /// <summary>
        /// Merges PCDC versions into a device's revisions and adds each version id to the shared id
        /// list, without duplicates. Versions with no local match become new downloadable
        /// revisions.
        /// </summary>
        private static void GenerateRevisionsIDs(Device device, Dictionary<string, Device> devices, IEnumerable<ProductsResponse.Product.ProductSeries.Version> versions,
            List<int> revisionsIDs)
        {
            if (revisionsIDs == null)
            {
                revisionsIDs = new List<int>();
            }

            // Returns without changes when the device, the dictionary or the versions are missing.
            if (device == null || devices == null || versions == null)
            {
                return;
            }

            foreach (var version in versions)
            {
                // Only revisions with an Fqn take part in matching; a match is by exact name or by
                // equal major/minor numbers.
                var revisions = device.Revisions.Where(rev => rev.Fqn != null && VersionCompare(version.Name.Trim(), rev.Version, rev.Major, rev.Minor));
                // Materializes the matches before device.Revisions is changed below. The deferred
                // Where would otherwise run over the list while a revision is being added to it.
                var matchingRevisions = revisions as IList<Revision> ?? revisions.ToList();
                if (!matchingRevisions.Any())
                {
                    // A version with no local counterpart marks the whole device downloadable.
                    device.Downloadable = true;
                    device.Revisions.Add(new Revision(version));
                }
                // The id list is shared across calls for many devices, so the Contains check keeps
                // one entry per version id.
                if (!revisionsIDs.Contains(version.VersionId))
                {
                    revisionsIDs.Add(version.VersionId);
                }

                foreach (var rev in matchingRevisions)
                {
                    // Stamping the PCDC id on matching local revisions is what later lets the
                    // VersionId lookups find them.
                    rev.VersionId = version.VersionId;
                }
            }
        }

        /// <summary>
        /// Find products by keyword through PCDC
        /// </summary>
        /// <param name="keyword">Catalog number or description, can be null or empty</param>
        /// <returns>List of Products, null if not found</returns>
        private IEnumerable<ProductsResponse.Product> Find(string keyword)
        {
            // Empty or null keywords return null without a request, which callers treat as no
            // results.
            if (string.IsNullOrEmpty(keyword))
            {
                return null;
            }

            var products = SearchProduct(keyword);
            if (products == null)
            {
                return null;
            }
            // The search returns only product ids; the full records, including CIP keys and
            // series, come from the id-based lookup, which checks the cache first.
            var productIds = products.Select(product => product.ProductId).ToList();
            return GetProducts(productIds);
        }

        /// <summary>
        /// Search online products/modules with CIP codes with a catalog number
        /// </summary>
        /// <param name="catalog">catalog number</param>
        /// <returns>A list of products/modules, null if request is not successful</returns>
        private IEnumerable<ProductSearchResponse.SearchProduct> SearchProduct(string catalog)
        {
            if (String.IsNullOrEmpty(catalog))
            {
                return null;
            }

            // Limits matches to CIP-coded products and to catalog text, leaving descriptions out
            // of the search.
            var request = new ProductSearchRequest
            {
                Keyword = catalog,
                ExcludeDescriptionInSearch = true,
                LimitSearchToCipCodeProducts = true
            };
            var pcdcRequest = new Request(request);

            // The outcome is read from the Request object right after construction; an
            // unsuccessful request yields null rather than an exception.
            return !pcdcRequest.IsSuccesfull ? null : pcdcRequest.ToObject<ProductSearchResponse>().Products;
        }

        /// <summary>
        /// Get online products/modules relates to a CIP code from PCDC by a single request
        /// </summary>
        /// <param name="request">request</param>
        /// <returns>A list of products/modules, null if request is not successful</returns>
        private IEnumerable<ProductsResponse.Product> GetProducts(ProductsRequest request)
        {
            // Overwrites the instance flag, so only the latest product lookup on this instance is
            // reflected.
            _limited = request.Limited;
            var pcdcRequest = new Request(request);

            return !pcdcRequest.IsSuccesfull ? null : pcdcRequest.ToObject<ProductsResponse>().Products;
        }

        /// <summary>
        /// Sends the batched product requests in parallel and returns whatever arrives. Failed or
        /// empty batches are dropped, and the result is never null, though it may be empty.
        /// </summary>
        private IEnumerable<ProductsResponse.Product> GetProducts(IEnumerable<ProductsRequest> requests)
        {
            _limited = false;
            var response = new List<ProductsResponse.Product>();
            var multiThreadsLock = new object();

            if (requests == null)
            {
                return response;
            }

            var productsRequests = requests as IList<ProductsRequest> ?? requests.ToList();
            // The limited flag is true if any batch is limited; the first such batch ends the
            // scan.
            foreach (var request in productsRequests)
            {
                if (request.Limited == true)
                {
                    _limited = true;
                    break;
                }
            }

            try
            {
                // Batches run on the PLINQ thread pool, so the order of the combined products
                // depends on completion order.
                productsRequests.AsParallel().ForAll(request =>
                {
                    var pcdcRequest = new Request(request);

                    if (!pcdcRequest.IsSuccesfull)
                    {
                        return;
                    }

                    var products = pcdcRequest.ToObject<ProductsResponse>().Products;
                    if (products == null)
                    {
                        var message = "Error occurs when getting Products from PCDC. Response: '" + pcdcRequest.ToObject<ProductsResponse>() + "'";
                        LogHelper.OutputLog(message, LogEventLevel.Error);
                        return;
                    }

                    // List.AddRange is not thread-safe, so the parallel workers append under a
                    // per-call lock.
                    lock (multiThreadsLock)
                    {
                        response.AddRange(products);
                    }
                });
            }
            catch (Exception ex)
            {
                const string messageStr = "Error occurs when getting Products from PCDC";
                LogHelper.OutputLog(messageStr, LogEventLevel.Error, ex);
            }

            return response;
        }

        /// <summary>
        /// Splits ids into batches of at most 200, for example 450 ids into 200, 200 and 50. An
        /// empty input still yields one batch with no ids, because the body runs before the test.
        /// </summary>
        private IEnumerable<ProductsRequest> GenerateProductsRequests(IEnumerable<int> productsIds)
        {
            var requests = new List<ProductsRequest>();
            if (productsIds == null)
            {
                return requests;
            }

            var ids = productsIds.ToList();
            do
            {
                var count = ids.Count > 200 ? 200 : ids.Count;
                requests.Add(new ProductsRequest(ids.Take(count).ToList()));
                ids.RemoveRange(0, count);
            }
            while (ids.Count > 0);

            return requests;
        }

        /// <summary>
        /// Same 200-key batching as the id overload, applied to CIP keys.
        /// </summary>
        private IEnumerable<ProductsRequest> GenerateProductsRequests(IEnumerable<CipKey> cipkeys)
        {
            var requests = new List<ProductsRequest>();
            if (cipkeys == null)
            {
                return requests;
            }

            var ids = cipkeys.ToList();
            do
            {
                var count = ids.Count > 200 ? 200 : ids.Count;
                requests.Add(new ProductsRequest(ids.Take(count).ToList()));
                ids.RemoveRange(0, count);
            }
            while (ids.Count > 0);

            return requests;
        }

        /// <summary>
        /// Fetches version records in parallel batches of at most 200 ids and returns all that
        /// succeed. The result is never null, though it may be empty.
        /// </summary>
        private IEnumerable<VersionsResponse.Version> GetRevisions(IEnumerable<int> versions)
        {
            var response = new List<VersionsResponse.Version>();
            var requests = new List<VersionsRequest>();
            var multiThreadsLock = new object();

            if (versions == null)
            {
                return response;
            }

            var versionsIds = versions.ToList();
            do
            {
                requests.Add(new VersionsRequest(versionsIds.Take(200).ToList()));
                // Removes exactly the ids just taken, capped by what remains, so the loop ends
                // once the list is empty.
                versionsIds.RemoveRange(0, versionsIds.Count > 200 ? 200 : versionsIds.Count);
            }
            while (versionsIds.Count > 0);

            try
            {
                requests.AsParallel().ForAll(request =>
                {
                    var pcdcRequest = new Request(request);

                    if (!pcdcRequest.IsSuccesfull)
                    {
                        return;
                    }

                    var foundVersions = pcdcRequest.ToObject<VersionsResponse>().Versions;
                    if (foundVersions == null)
                    {
                        var message = "Error occurs when getting Versions from PCDC. Response: '" + pcdcRequest.ToObject<VersionsResponse>() + "'";
                        LogHelper.OutputLog(message, LogEventLevel.Error);
                        return;
                    }

                    // Parallel workers share the result list, so each appends under the per-call
                    // lock.
                    lock (multiThreadsLock)
                    {
                        response.AddRange(foundVersions);
                    }
                });
            }
            catch (Exception ex)
            {
                const string message = "Error occurs when getting Versions from PCDC";
                LogHelper.OutputLog(message, LogEventLevel.Error, ex);
            }

            return response;
        }

        /// <summary>
        /// Matches by name ignoring case, or else by the two numbers that
        /// StringHelper.GetDigitalVersion extracts from the name compared with major and minor.
        /// </summary>
        private static bool VersionCompare(string name, string version, int major, int minor)
        {
            if (string.Compare(name, version, StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                return true;
            }

            int ver1, ver2;
            StringHelper.GetDigitalVersion(name, out ver1, out ver2);
            return ver1 == major && ver2 == minor;
        }

        /// <summary>
        /// Get online products/modules relates to a CIP code with a catalog number
        /// </summary>
        /// <param name="cipKeys">CipKeys, can be null or empty</param>
        /// <returns>A list of products/modules, null if request is not successful</returns>
        public static IEnumerable<ProductsResponse.Product> GetProducts(IReadOnlyCollection<CipKey> cipKeys)
        {
            if (cipKeys == null || cipKeys.Count == 0)
            {
                return null;
            }

            var resultsFromCache = new List<ProductsResponse.Product>();
            var cipkeysListNotFromCache = new List<CipKey>();

            foreach (var cipKey in cipKeys)
            {
                // Same "TypeId:CodeId" key format that FillInProductsResult writes.
                var cachekey = $"{cipKey.TypeId}:{cipKey.CodeId}";

                if (!ProductsCache.ContainsKey(cachekey))
                {
                    // Duplicate input keys are requested once.
                    if (!cipkeysListNotFromCache.Contains(cipKey))
                    {
                        cipkeysListNotFromCache.Add(cipKey);
                    }
                    continue;
                }

                resultsFromCache.AddRange(ProductsCache[cachekey]);
            }

            // When PCDC is offline, cached results are returned and the missing keys stay
            // unfetched, so the result can be partial or empty.
            if (cipkeysListNotFromCache.Count == 0 || !PcdcOnline)
            {
                return resultsFromCache.Distinct();
            }

            var pcdcService = new PcdcService();
            // A fresh instance is used because this method is static; its limited flag is not seen
            // by any caller.
            var onlineProducts = pcdcService.GetProducts(pcdcService.GenerateProductsRequests(cipkeysListNotFromCache));

            // Adds new products to the result and caches them under each of their CIP keys.
            FillInProductsResult(resultsFromCache, onlineProducts?.ToList());
            return resultsFromCache.Distinct();
        }

        /// <summary>
        /// Get online products/modules relates to a product Id with a catalog number
        /// </summary>
        /// <param name="productIds">ProductIds, can be null or empty</param>
        /// <returns>A list of products/modules</returns>
        private IEnumerable<ProductsResponse.Product> GetProducts(IReadOnlyCollection<int> productIds)
        {
            if (productIds == null || productIds.Count == 0)
            {
                return null;
            }

            var resultsFromCache = new List<ProductsResponse.Product>();
            var productIdsNotFromCache = new List<int>();
            
            foreach (var productId in productIds)
            {
                var isFound = false;
                // Scans every cached list; only products that have CIP keys count as a cache hit.
                foreach (var cachedProducts in ProductsCache.Values)
                {
                    var cachedProduct = cachedProducts.FirstOrDefault(product => product.ProductId == productId && product.CipKeys != null && product.CipKeys.Count != 0);
                    // A ProductId of 0 is taken as the "no match" marker from FirstOrDefault, so
                    // cache lookups do not find a product whose id is 0.
                    if (cachedProduct.ProductId == 0)
                        continue;

                    isFound = true;
                    // Stops at the first cache hit either way; an id that is already in the result
                    // is not added twice.
                    if (IsProductIncluded(resultsFromCache, cachedProduct))
                    {
                        break;
                    }
                    resultsFromCache.Add(cachedProduct);
                    break;
                }

                if (isFound == false && !productIdsNotFromCache.Contains(productId))
                {
                    productIdsNotFromCache.Add(productId);
                }
            }

            if (productIdsNotFromCache.Count == 0)
            {
                return resultsFromCache;
            }

            // This instance sends the request, so the caller reads its limited flag.
            var onlineProducts = GetProducts(GenerateProductsRequests(productIdsNotFromCache));

            // Online products are merged and cached the same way as in the CIP-key lookup.
            FillInProductsResult(resultsFromCache, onlineProducts?.ToList());
            return resultsFromCache;
        }

        /// <summary>
        /// Fill in result with given new result from PCDC and update cache for products
        /// </summary>
        /// <param name="products">Products to be filled in process</param>
        /// <param name="onlineProducts">Online products retrieved from PCDC, it has to have Products.CipKeys not null or empty in PCDC order to update cache</param>
        private static void FillInProductsResult(List<ProductsResponse.Product> products, IReadOnlyCollection<ProductsResponse.Product> onlineProducts)
        {
            // If PCDC return nothing for those CipKeys, any reasons, just return as it is
            if (onlineProducts == null || onlineProducts.Count == 0)
            {
                return;
            }

            foreach (var onlineProduct in onlineProducts)
            {
                // Products without CIP keys are left out of both the result and the cache.
                if (onlineProduct.CipKeys == null || onlineProduct.CipKeys.Count == 0)
                    continue;

                if (IsProductIncluded(products, onlineProduct) == false)
                {
                    products?.Add(onlineProduct);
                }

                // A product with several CIP keys is cached under each one, for example under
                // "7:12" and "7:13".
                foreach (var cachekey in onlineProduct.CipKeys.Select(onlineCipKey => $"{onlineCipKey.TypeId}:{onlineCipKey.CodeId}"))
                {
                    if (ProductsCache.ContainsKey(cachekey))
                    {
                        if (IsProductIncluded(ProductsCache[cachekey], onlineProduct) == false)
                        {
                            // Copies the cached list and swaps in the copy, so readers enumerating
                            // the old list are unaffected. TryUpdate swaps only if the entry still
                            // holds the list that was copied; otherwise the entry keeps what the
                            // other writer stored.
                            var cached = ProductsCache[cachekey];
                            var updated = new List<ProductsResponse.Product>(cached) { onlineProduct };
                            ProductsCache.TryUpdate(cachekey, updated, cached);
                        }
                    }
                    else
                    {
                        // TryAdd does nothing if another thread added this key first, and that
                        // thread's list is kept.
                        ProductsCache.TryAdd(cachekey, new List<ProductsResponse.Product> { onlineProduct });
                    }
                }
            }
        }

        /// <summary>
        /// Check whether a product has already been included in a list of products
        /// </summary>
        /// <param name="products">List of products</param>
        /// <param name="product">The product to be check if it's already in the list of products</param>
        /// <returns>Check result</returns>
        private static bool IsProductIncluded(IReadOnlyCollection<ProductsResponse.Product> products, ProductsResponse.Product product)
        {
            if (products == null || products.Count == 0)
            {
                return false;
            }

            return products.Any(compareProduct => compareProduct.ProductId == product.ProductId);
        }

        /// <summary>
        /// Get compatibility info by version id
        /// </summary>
        public IEnumerable<CompatibilityResponse.CompatibilityVersion> GetCompatibility(IEnumerable<int> versionIds)
        {
            var response = new ConcurrentBag<CompatibilityResponse.CompatibilityVersion>();
            var requests = new List<CompatibilityRequest>();

            if (versionIds == null)
            {
                return response;
            }

            var idsList = versionIds.ToList();
            var versionIdGroups = new List<List<int>>();

            // Splits ids into groups of at most 140. An empty input still produces one empty
            // group, and so one request.
            do
            {
                versionIdGroups.Add(idsList.Take(140).ToList());
                idsList.RemoveRange(0, idsList.Count > 140 ? 140 : idsList.Count);

            } while (idsList.Count > 0);

            // One group is sent as it is. With more groups, each group is joined with every later
            // group. For example, 300 ids give groups of 140, 140 and 20 and the requests g0+g1,
            // g0+g2 and g1+g2, each holding at most 280 ids.
            if (versionIdGroups.Count == 1)
            {
                requests.Add(new CompatibilityRequest(versionIdGroups[0]));
            }

            else if (versionIdGroups.Count > 1)
            {
                do
                {
                    var firstGroup = versionIdGroups[0];
                    versionIdGroups.RemoveAt(0);

                    foreach (var otherGroup in versionIdGroups)
                    {
                        var newVids = new List<int>(firstGroup);
                        newVids.AddRange(otherGroup);
                        requests.Add(new CompatibilityRequest(newVids));
                    }

                } while (versionIdGroups.Count > 1);
            }

            var message = $"Compatibility calls number: '{requests.Count}'";
            LogHelper.OutputLog(message, LogEventLevel.Debug);

            var tasks = new List<Task>();
            foreach (var request in requests)
            {
                // Each request runs on its own pool task. Exceptions are caught inside the task,
                // so WaitAll below does not throw for them.
                var thisTask = Task.Run(() =>
                {
                    // Each task logs through its own message.
                    string message;
                    try
                    {
                        // The hash code only correlates the sent and returned log lines of one
                        // request; it is not sent to PCDC.
                        message = $"Request hash code: '{request.GetHashCode()}' compatibility call request sent";
                        LogHelper.OutputLog(message, LogEventLevel.Debug);

                        var pcdcRequest = new Request(request);

                        if (!pcdcRequest.IsSuccesfull)
                        {
                            message = "PCDC call fails to get compatibility";
                            LogHelper.OutputLog(message, LogEventLevel.Error);

                            return;
                        }

                        var compatibilityVersions = pcdcRequest.ToObject<CompatibilityResponse>().Versions;

                        message = $"Request hash code: '{request.GetHashCode()}' compatibility call response back";
                        LogHelper.OutputLog(message, LogEventLevel.Debug);

                        if (compatibilityVersions == null)
                        {
                            message = "Error occurs when getting Compatibility info from PCDC. Response: '" + pcdcRequest.ToObject<CompatibilityResponse>() + "'";
                            LogHelper.OutputLog(message, LogEventLevel.Error);

                            return;
                        }

                        foreach (var compatibilityVersion in compatibilityVersions)
                        {
                            // ConcurrentBag accepts adds from all tasks without a lock, and its
                            // order is not defined.
                            response.Add(compatibilityVersion);
                        }
                    }
                    catch (Exception ex)
                    {
                        const string messageStr = "Error occurs when getting Compatibility info from PCDC";
                        LogHelper.OutputLog(messageStr, LogEventLevel.Error, ex);
                    }
                });

                tasks.Add(thisTask);
            }
            // Blocks the calling thread until every compatibility request has finished or failed.
            Task.WaitAll(tasks.ToArray());

            return response.ToList();
        }

        /// <summary>
        /// Get product lifecycle by catalog number
        /// </summary>
        public IEnumerable<LifeCycleResponse.LifeCycleProducts> GetProductLifecycle(IEnumerable<string> catalogNumbers)
        {
            var response = new ConcurrentBag<LifeCycleResponse.LifeCycleProducts>();
            var requests = new List<LifeCycleRequest>();

            if (catalogNumbers == null)
            {
                return response;
            }

            var ids = catalogNumbers.ToList();
            do
            {
                // An empty input still sends one request with an empty list, because the do-while
                // body runs first.
                requests.Add(new LifeCycleRequest(ids.Take(200).ToList()));
                ids.RemoveRange(0, ids.Count > 200 ? 200 : ids.Count);
            }
            while (ids.Count > 0);

            var tasks = new List<Task>();
            foreach (var request in requests)
            {
                // Failures are logged inside each task and do not stop the other batches.
                var thisTask = Task.Run(() =>
                {
                    try
                    {
                        var pcdcRequest = new Request(request);

                        if (!pcdcRequest.IsSuccesfull)
                        {
                            const string message = "PCDC call fails to get product lifecycle";
                            LogHelper.OutputLog(message, LogEventLevel.Error);

                            return;
                        }

                        var products = pcdcRequest.ToObject<LifeCycleResponse>().Products;
                        if (products == null)
                        {
                            var message = "Error occurs when getting product lifecycle info from PCDC. Response: '" + pcdcRequest.ToObject<LifeCycleResponse>() + "'";
                            LogHelper.OutputLog(message, LogEventLevel.Error);
                            return;
                        }

                        foreach (var product in products)
                        {
                            response.Add(product);
                        }
                    }
                    catch (Exception ex)
                    {
                        const string messageStr = "Error occurs when getting product lifecycle info from PCDC";
                        LogHelper.OutputLog(messageStr, LogEventLevel.Error, ex);
                    }
                });

                tasks.Add(thisTask);
            }

            // Waits for every lifecycle batch before the bag is copied to a list.
            Task.WaitAll(tasks.ToArray());

            return response.ToList();
        }
    }

}

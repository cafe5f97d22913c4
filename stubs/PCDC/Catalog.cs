// Stands in for the online product catalogue (PCDC): the local catalogue file and the queries on it.
//
// The file is JSON (names match without regard to case):
// {
//   "limited": false,
//   "products": [ {
//     "productId": 1001, "name": "FX-C500", "description": "Controller",
//     "lifecycle": { "status": "Active" },
//     "cipKeys": [ { "typeId": 14, "codeId": 168 } ],
//     "series": [ { "name": "B", "versions": [ {
//       "versionId": 5001, "name": "33.011", "status": "Active - Mature",
//       "psaInfo": [ { "url": "..." } ], "releaseNotes": [ { "url": "..." } ],
//       "downloadOptions": [ { "sdrsId": "SRID-1", "type": "Firmware" } ] } ] } ] } ],
//   "compatibility": [ { "versionIds": [ 5001, 6002 ], "status": "Not Compatible" } ]
// }
// A product's name is its catalog number without series. A version's productId and series are
// taken from where it sits. A compatibility pair applies both ways.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

namespace TELVEVIO.InfoPlatform.PlugIn.PCDC.Connector
{
    internal class Catalog
    {
        /// <summary>Whether answers are cut down, as for a user who is not signed in; absent = false.</summary>
        public bool Limited { get; set; }
        public List<CatalogProduct> Products { get; set; } = new List<CatalogProduct>();
        [JsonProperty("compatibility")]
        public List<CompatibilityPair> Pairs { get; set; } = new List<CompatibilityPair>();

        /// <summary>The catalogue in the file, or null when the path is not set, the file is missing or it cannot be read.</summary>
        internal static Catalog Read(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(file));
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal List<ProductSearchResponse.SearchProduct> SearchProducts(ProductSearchRequest request)
        {
            var keyword = request.Keyword ?? string.Empty;
            return Products
                .Where(p => !request.LimitSearchToCipCodeProducts || p.CipKeys.Count > 0)
                .Where(p => Contains(p.Name, keyword) || !request.ExcludeDescriptionInSearch && Contains(p.Description, keyword))
                .Select(p => new ProductSearchResponse.SearchProduct { ProductId = p.ProductId })
                .ToList();
        }

        internal List<ProductsResponse.Product> GetProducts(ProductsRequest request)
        {
            return Products
                .Where(p => request.ProductIds.Contains(p.ProductId) || p.CipKeys.Any(request.CipKeys.Contains))
                .Select(p => new ProductsResponse.Product
                {
                    ProductId = p.ProductId,
                    Name = p.Name,
                    Lifecycle = p.Lifecycle,
                    CipKeys = p.CipKeys,
                    Series = p.Series.Select(s => new ProductsResponse.Product.ProductSeries
                    {
                        Name = s.Name,
                        Versions = s.Versions.Select(v => new ProductsResponse.Product.ProductSeries.Version { Name = v.Name, VersionId = v.VersionId }).ToList()
                    }).ToList()
                })
                .ToList();
        }

        internal List<VersionsResponse.Version> GetVersions(List<int> versionIds)
        {
            var result = new List<VersionsResponse.Version>();
            foreach (var product in Products)
            {
                foreach (var series in product.Series)
                {
                    foreach (var version in series.Versions.Where(v => versionIds.Contains(v.VersionId)))
                    {
                        version.ProductId = product.ProductId;
                        version.Series = series.Name;
                        result.Add(version);
                    }
                }
            }

            return result;
        }

        /// <summary>For each known requested version, the pairs it is in, each naming the other version.</summary>
        internal List<CompatibilityResponse.CompatibilityVersion> GetCompatibility(List<int> versionIds)
        {
            var known = Products.SelectMany(p => p.Series).SelectMany(s => s.Versions).Select(v => v.VersionId);
            return versionIds.Distinct().Where(known.Contains)
                .Select(id => new CompatibilityResponse.CompatibilityVersion
                {
                    VersionId = id,
                    Compatibility = Pairs.Where(pair => pair.VersionIds.Count == 2 && pair.VersionIds.Contains(id))
                        .Select(pair => new CompatibilityResponse.VersionCompatibility
                        {
                            VersionId = pair.VersionIds[0] == id ? pair.VersionIds[1] : pair.VersionIds[0],
                            Status = pair.Status
                        }).ToList()
                })
                .ToList();
        }

        internal List<LifeCycleResponse.LifeCycleProducts> GetLifecycle(List<string> catalogNumbers)
        {
            return Products
                .Where(p => catalogNumbers.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                .Select(p => new LifeCycleResponse.LifeCycleProducts { CatalogNumber = p.Name, Lifecycle = p.Lifecycle })
                .ToList();
        }

        private static bool Contains(string text, string keyword) =>
            text != null && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal class CatalogProduct
    {
        public int ProductId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ProductLifecycle Lifecycle { get; set; } = new ProductLifecycle();
        public List<CipKey> CipKeys { get; set; } = new List<CipKey>();
        public List<CatalogSeries> Series { get; set; } = new List<CatalogSeries>();
    }

    internal class CatalogSeries
    {
        public string Name { get; set; }
        public List<VersionsResponse.Version> Versions { get; set; } = new List<VersionsResponse.Version>();
    }

    internal class CompatibilityPair
    {
        public List<int> VersionIds { get; set; } = new List<int>();
        public string Status { get; set; }
    }
}

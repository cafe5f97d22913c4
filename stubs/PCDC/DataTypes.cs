// Stands in for the online product catalogue (PCDC): the request and response data types.
// The answers come from a local catalogue file, see Connector.Request.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes
{
    /// <summary>A CIP product type and product code; equal when both numbers are equal.</summary>
    public struct CipKey : IEquatable<CipKey>
    {
        public int TypeId { get; set; }
        public int CodeId { get; set; }

        public CipKey(int typeId, int codeId)
        {
            TypeId = typeId;
            CodeId = codeId;
        }

        public CipKey(string typeId, string codeId) : this(int.Parse(typeId), int.Parse(codeId))
        {
        }

        public bool Equals(CipKey other) => TypeId == other.TypeId && CodeId == other.CodeId;
        public override bool Equals(object obj) => obj is CipKey other && Equals(other);
        public override int GetHashCode() => TypeId * 65536 + CodeId;
    }

    /// <summary>Lifecycle of a product, e.g. "Active" or "Discontinued".</summary>
    public class ProductLifecycle
    {
        public string Status { get; set; }
    }

    /// <summary>Products asked for by product id or by CIP key.</summary>
    public class ProductsRequest
    {
        public List<int> ProductIds { get; } = new List<int>();
        public List<CipKey> CipKeys { get; } = new List<CipKey>();

        /// <summary>True when the catalogue file says its answers are cut down ("limited": true).</summary>
        public bool Limited => Connector.Catalog.Read(Connector.Request.CatalogFile)?.Limited ?? false;

        public ProductsRequest(IEnumerable<int> productIds)
        {
            ProductIds.AddRange(productIds);
        }

        public ProductsRequest(IEnumerable<CipKey> cipKeys)
        {
            CipKeys.AddRange(cipKeys);
        }
    }

    public class VersionsRequest
    {
        public List<int> VersionIds { get; }

        public VersionsRequest(IEnumerable<int> versionIds)
        {
            VersionIds = versionIds.ToList();
        }
    }

    public class CompatibilityRequest
    {
        public List<int> VersionIds { get; }

        public CompatibilityRequest(IEnumerable<int> versionIds)
        {
            VersionIds = versionIds.ToList();
        }
    }

    public class LifeCycleRequest
    {
        public List<string> CatalogNumbers { get; }

        public LifeCycleRequest(IEnumerable<string> catalogNumbers)
        {
            CatalogNumbers = catalogNumbers.ToList();
        }
    }

    /// <summary>Products whose catalog number (or, unless excluded, description) holds the keyword.</summary>
    public class ProductSearchRequest
    {
        public string Keyword { get; set; }
        public bool ExcludeDescriptionInSearch { get; set; }
        public bool LimitSearchToCipCodeProducts { get; set; }
    }

    public class ProductSearchResponse
    {
        public List<SearchProduct> Products { get; set; }

        public class SearchProduct
        {
            public int ProductId { get; set; }
        }
    }

    public class ProductsResponse
    {
        public List<Product> Products { get; set; }

        /// <summary>A struct: a missing product reads as ProductId 0.</summary>
        public struct Product
        {
            public int ProductId { get; set; }
            /// <summary>The catalog number without series.</summary>
            public string Name { get; set; }
            public ProductLifecycle Lifecycle { get; set; }
            public List<CipKey> CipKeys { get; set; }
            public List<ProductSeries> Series { get; set; }

            public class ProductSeries
            {
                public string Name { get; set; }
                public List<Version> Versions { get; set; }

                public class Version
                {
                    public string Name { get; set; }
                    public int VersionId { get; set; }
                }
            }
        }
    }

    public class VersionsResponse
    {
        public List<Version> Versions { get; set; }

        public class Version
        {
            public string Name { get; set; }
            public int VersionId { get; set; }
            public int ProductId { get; set; }
            public string Series { get; set; }
            /// <summary>Null or "Active - ..." (e.g. "Active - Mature").</summary>
            public string Status { get; set; }
            public List<Link> PsaInfo { get; set; } = new List<Link>();
            public List<Link> ReleaseNotes { get; set; } = new List<Link>();
            public List<DownloadOption> DownloadOptions { get; set; } = new List<DownloadOption>();
        }

        public class Link
        {
            public string Url { get; set; }
        }

        public class DownloadOption
        {
            /// <summary>The download id (SRID); null when the file cannot be downloaded.</summary>
            public string SdrsId { get; set; }
            /// <summary>e.g. "Firmware" or "Release Notes".</summary>
            public string Type { get; set; }
        }
    }

    public class CompatibilityResponse
    {
        public List<CompatibilityVersion> Versions { get; set; }

        public class CompatibilityVersion
        {
            public int VersionId { get; set; }
            public List<VersionCompatibility> Compatibility { get; set; }
        }

        /// <summary>How another version goes with this one, e.g. "Not Compatible" or "May Be Compatible".</summary>
        public class VersionCompatibility
        {
            public int VersionId { get; set; }
            public string Status { get; set; }
        }
    }

    public class LifeCycleResponse
    {
        public List<LifeCycleProducts> Products { get; set; }

        public class LifeCycleProducts
        {
            public string CatalogNumber { get; set; }
            public ProductLifecycle Lifecycle { get; set; }
        }
    }
}

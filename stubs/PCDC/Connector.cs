// Stands in for the online product catalogue (PCDC): Request answers each request from a local
// catalogue JSON file (see Catalog.cs for its shape) instead of the online service.
using Newtonsoft.Json.Linq;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

namespace TELVEVIO.InfoPlatform.PlugIn.PCDC.Connector
{
    public class Request
    {
        private const string ConnectorItemName = "PCDC.connector";
        private const string ConnectorItemFqn = "System.Applications.[PCDC.connector]";
        private const string AvailableProperty = "PCDCAvailable";
        private static string _catalogFile;
        private readonly object _response;

        /// <summary>
        /// Path of the catalogue JSON file. Setting a path marks the catalogue available: the item
        /// System.Applications.[PCDC.connector] is created when missing and its PCDCAvailable set
        /// to true; setting null or "" sets PCDCAvailable to false. The file is read on each request.
        /// </summary>
        public static string CatalogFile
        {
            get => _catalogFile;
            set
            {
                _catalogFile = value;
                var available = !string.IsNullOrEmpty(value);
                var item = Item.GetInstance(ConnectorItemFqn);
                if (item == null && available)
                {
                    var type = ItemType.Get("connector", "PCDC") ?? ItemType.Create("connector", "PCDC");
                    type.CreatePropertyType<IBooleanPropertyType>(AvailableProperty, false);
                    item = type.CreateItem(Property.GetProperty("System.Applications"), ConnectorItemName);
                }

                if (item != null)
                {
                    item[AvailableProperty] = available;
                }
            }
        }

        /// <summary>Answers a ProductSearchRequest, ProductsRequest, VersionsRequest, CompatibilityRequest or LifeCycleRequest.</summary>
        public Request(object request)
        {
            var catalog = Catalog.Read(_catalogFile);
            if (catalog == null)
            {
                return;
            }

            switch (request)
            {
                case ProductSearchRequest search:
                    _response = new ProductSearchResponse { Products = catalog.SearchProducts(search) };
                    break;
                case ProductsRequest products:
                    _response = new ProductsResponse { Products = catalog.GetProducts(products) };
                    break;
                case VersionsRequest versions:
                    _response = new VersionsResponse { Versions = catalog.GetVersions(versions.VersionIds) };
                    break;
                case CompatibilityRequest compatibility:
                    _response = new CompatibilityResponse { Versions = catalog.GetCompatibility(compatibility.VersionIds) };
                    break;
                case LifeCycleRequest lifeCycle:
                    _response = new LifeCycleResponse { Products = catalog.GetLifecycle(lifeCycle.CatalogNumbers) };
                    break;
            }
        }

        /// <summary>False when the catalogue file is not set, missing or unreadable, or the request is of an unknown type.</summary>
        public bool IsSuccesfull => _response != null;

        /// <summary>The response converted to T (a fresh copy on each call); default(T) when the request failed.</summary>
        public T ToObject<T>() => _response == null ? default(T) : JToken.FromObject(_response).ToObject<T>();
    }
}

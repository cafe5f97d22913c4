using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.CFPlus.CommonLibrary
{
    /// <summary>
    /// An empty property name means the item's own value, i.e. its "Value" property.
    /// </summary>
    public static class InfoPlatformHelper
    {
        private const string ValuePropertyName = "Value";

        /// <summary>
        /// Returns the property's value text, or an empty string when the item, the property or
        /// its value is missing.
        /// </summary>
        public static string GetItemPropertyValue(string itemFqn, string propertyName)
        {
            var item = Item.GetInstance(itemFqn);
            return item?.Properties[PropertyName(propertyName)]?.Value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Does nothing when the item or the property is missing.
        /// </summary>
        public static void SetItemPropertyValue(string itemFqn, string propertyName, object value)
        {
            var property = Item.GetInstance(itemFqn)?.Properties[PropertyName(propertyName)];
            if (property != null)
            {
                property.Value = value;
            }
        }

        private static string PropertyName(string propertyName)
        {
            return string.IsNullOrEmpty(propertyName) ? ValuePropertyName : propertyName;
        }
    }
}

/*
 * Wraps Json.NET with default settings; SelectRevisionForDevice uses ToJson to return the chosen
 * kit as JSON text.
 */
using Newtonsoft.Json;

namespace TELVEVIO.CFPlus.CommonLibrary
{
    public static class WebHelper
    {
        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}

/*
 * Wraps Newtonsoft.Json with default settings: ToJSONString serializes any object, and ParseObject
 * reads text into a given type.
 */
using Newtonsoft.Json;

namespace EvmeTor.Market.Common.Util
{
    public static class JSON
    {
        public static string ToJSONString(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T ParseObject<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}

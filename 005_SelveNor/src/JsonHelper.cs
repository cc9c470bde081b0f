/*
 * Serializes any value to a JSON string with Newtonsoft.Json default settings.
 */
using Newtonsoft.Json;

namespace SelveNor{
    public static class JsonHelper
    {
        public static string SerializeJson<T>(T value)
        {
           return JsonConvert.SerializeObject(value);
        }
    }
}

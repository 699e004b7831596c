using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvaRia.TradeAdapter.Helpers
{
    /// <summary>
    /// JSON reading for SDK replies: text that is empty or not valid JSON gives null, never an
    /// exception, so callers decide what a missing reply means.
    /// </summary>
    public static class AdapterJson
    {
        public static T? Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default;
            }
            try
            {
                return JsonSerializer.Deserialize<T>(json);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        public static JsonObject? ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                return JsonNode.Parse(json) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}

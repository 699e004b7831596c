/*
 * Holds one V2 protocol response as deserialized by System.Text.Json, mapping the JSON keys code,
 * funcid and items to properties that default to empty when a key is absent.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.QuoteResponse;

namespace GalvaRia.QuoteCenter.Protocols;

public class DataResponseV2 : IDataResponseV2
{
    [JsonPropertyName("code")]
    public string ResponseID { get; set; } = string.Empty;
    [JsonPropertyName("funcid")]
    public string ResponseType { get; set; } = string.Empty;
    [JsonPropertyName("items")]
    public List<Dictionary<string, string>> Data { get; set; } = [];
}

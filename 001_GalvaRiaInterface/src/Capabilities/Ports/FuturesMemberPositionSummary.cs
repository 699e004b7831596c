/*
 * Summarizes one futures member position result by trade date, exchange, contract, product name,
 * returned rank count and source URL.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// TradeDate stays a plain string and is not parsed.
/// </summary>
public sealed record FuturesMemberPositionSummary(
    [property: JsonPropertyName("tradeDate")] string TradeDate,
    [property: JsonPropertyName("exchange")] string Exchange,
    [property: JsonPropertyName("contract")] string Contract,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("returnedRankCount")] int ReturnedRankCount,
    [property: JsonPropertyName("sourceUrl")] string SourceUrl);

/*
 * Defines the JSON shapes for a futures-versus-spot basis timeline, with one record for each dated
 * point and one summary record. Both are immutable positional records whose `property:`-targeted
 * `JsonPropertyName` attributes give System.Text.Json fixed camelCase keys. The summary reuses the
 * point's price and basis keys unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// `Date` serializes under the key "tradeDate", the same key the summary uses for `TradeDate`.
/// Every price and basis value is a nullable decimal, so an absent figure is written as JSON null
/// rather than zero.
/// </summary>
public sealed record FuturesSpotBasisPoint([property: JsonPropertyName("tradeDate")] string Date,
    [property: JsonPropertyName("spotPrice")] decimal? SpotPrice,
    [property: JsonPropertyName("convertedSpotPrice")] decimal? ConvertedSpotPrice,
    [property: JsonPropertyName("futuresClose")] decimal? FuturesClose,
    [property: JsonPropertyName("futuresSettlement")] decimal? FuturesSettlement,
    [property: JsonPropertyName("closeBasis")] decimal? CloseBasis,
    [property: JsonPropertyName("settlementBasis")] decimal? SettlementBasis,
    [property: JsonPropertyName("closeBasisPercent")] decimal? CloseBasisPercent,
    [property: JsonPropertyName("settlementBasisPercent")] decimal? SettlementBasisPercent);

/// <summary>
/// Dates and timestamps stay plain strings and are never parsed here. Nothing in the record ties
/// `TotalPointCount` or `ReturnedPointCount` to a list of points.
/// </summary>
public sealed record FuturesSpotBasisSummary(
    [property: JsonPropertyName("contract")] string Contract,
    [property: JsonPropertyName("contractName")] string ContractName,
    [property: JsonPropertyName("varietyName")] string VarietyName,
    [property: JsonPropertyName("spotIndexId")] long SpotIndexId,
    [property: JsonPropertyName("spotIndexName")] string SpotIndexName,
    [property: JsonPropertyName("dataSource")] string DataSource,
    [property: JsonPropertyName("spotUpdatedAt")] string SpotUpdatedAt,
    [property: JsonPropertyName("tradeDate")] string TradeDate,
    [property: JsonPropertyName("spotPrice")] decimal? SpotPrice,
    [property: JsonPropertyName("convertedSpotPrice")] decimal? ConvertedSpotPrice,
    [property: JsonPropertyName("futuresClose")] decimal? FuturesClose,
    [property: JsonPropertyName("futuresSettlement")] decimal? FuturesSettlement,
    [property: JsonPropertyName("closeBasis")] decimal? CloseBasis,
    [property: JsonPropertyName("settlementBasis")] decimal? SettlementBasis,
    [property: JsonPropertyName("closeBasisPercent")] decimal? CloseBasisPercent,
    [property: JsonPropertyName("settlementBasisPercent")] decimal? SettlementBasisPercent,
    [property: JsonPropertyName("availableSources")] IReadOnlyList<FuturesBasisSourceSnapshot> AvailableSources,
    [property: JsonPropertyName("totalPointCount")] int TotalPointCount,
    [property: JsonPropertyName("returnedPointCount")] int ReturnedPointCount,
    [property: JsonPropertyName("sourceUrl")] string SourceUrl,
    [property: JsonPropertyName("historySourceUrl")] string HistorySourceUrl);

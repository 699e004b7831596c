/*
 * Record shapes for a market-collection overview result, each mapped to camelCase JSON keys
 * through JsonPropertyName attributes. MarketCollectionOverviewResult nests the three smaller
 * records beside the shared collection descriptor and coverage types from the capability ports
 * namespace. The records only carry values. They hold no logic, and nothing in them checks that
 * the counts agree with each other or with any total.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Four independent integer tallies. Nothing here enforces that they add up to the number of
/// collection members.
/// </summary>
public sealed record MarketCollectionBreadth(
    [property: System.Text.Json.Serialization.JsonPropertyName("risingCount")] int RisingCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("fallingCount")] int FallingCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("unchangedCount")] int UnchangedCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("missingCount")] int MissingCount);

/// <summary>
/// Same pattern as the breadth record, with a separate unknownCount. Members whose limit state
/// cannot be decided are counted apart from the three definite states.
/// </summary>
public sealed record MarketCollectionPriceLimitCounts(
    [property: System.Text.Json.Serialization.JsonPropertyName("limitUpCount")] int LimitUpCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("limitDownCount")] int LimitDownCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("notAtLimitCount")] int NotAtLimitCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("unknownCount")] int UnknownCount);

/// <summary>
/// Value is a nullable double, so an aggregate that could not be computed is expressed as null
/// rather than as zero. ObservedCount and MissingCount sit beside it, and Unit is optional free
/// text.
/// </summary>
public sealed record MarketCollectionAggregateValue(
    [property: System.Text.Json.Serialization.JsonPropertyName("value")] double? Value,
    [property: System.Text.Json.Serialization.JsonPropertyName("observedCount")] int ObservedCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("missingCount")] int MissingCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("unit")] string? Unit);

/// <summary>
/// TransactionVolume, TransactionAmount and EffectiveAt are nullable, so any of them may be absent.
/// Breadth and PriceLimits are required references, and Warnings is exposed as a read-only list.
/// </summary>
public sealed record MarketCollectionOverviewResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")] string Source,
    [property: System.Text.Json.Serialization.JsonPropertyName("collection")] MarketCollectionDescriptorSnapshot Collection,
    [property: System.Text.Json.Serialization.JsonPropertyName("quoteCoverage")] CapabilityCollectionCoverage QuoteCoverage,
    [property: System.Text.Json.Serialization.JsonPropertyName("breadth")] MarketCollectionBreadth Breadth,
    [property: System.Text.Json.Serialization.JsonPropertyName("priceLimits")] MarketCollectionPriceLimitCounts PriceLimits,
    [property: System.Text.Json.Serialization.JsonPropertyName("transactionVolume")] MarketCollectionAggregateValue? TransactionVolume,
    [property: System.Text.Json.Serialization.JsonPropertyName("transactionAmount")] MarketCollectionAggregateValue? TransactionAmount,
    [property: System.Text.Json.Serialization.JsonPropertyName("effectiveAt")] DateTimeOffset? EffectiveAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

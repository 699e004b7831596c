using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Catalog of fundamental datasets for the selected futures contract.
/// </summary>
public sealed record FuturesFundamentalCatalog(
    [property: JsonPropertyName("security")] QuoteSecurityContext Security,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("datasets")] IReadOnlyList<FuturesFundamentalDataset> Datasets,
    [property: JsonPropertyName("missingFields")] IReadOnlyList<string> MissingFields,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// Summary of one fundamental dataset.
/// </summary>
public sealed record FuturesFundamentalSeriesSummary(
    [property: JsonPropertyName("datasetId")] string DatasetId,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("frequency")] string Frequency,
    [property: JsonPropertyName("updatedAt")] string UpdatedAt,
    [property: JsonPropertyName("average")] decimal? Average,
    [property: JsonPropertyName("metrics")] IReadOnlyList<FuturesFundamentalMetric> Metrics,
    [property: JsonPropertyName("totalPointCount")] int TotalPointCount,
    [property: JsonPropertyName("returnedPointCount")] int ReturnedPointCount,
    [property: JsonPropertyName("sourceUrl")] string SourceUrl);

/// <summary>
/// One time-series point of a fundamental dataset.
/// </summary>
public sealed record FuturesFundamentalSeriesPoint(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("values")] IReadOnlyDictionary<string, decimal?> Values);

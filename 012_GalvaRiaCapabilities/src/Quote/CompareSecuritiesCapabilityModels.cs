/*
 * Carries the input and output of a multi-security comparison: a mutable request naming two to
 * four targets either as comma-separated keywords or as resolved code-and-market pairs, plus a bar
 * period and count, and an immutable result whose JSON property names are pinned by attributes, so
 * no serializer naming policy can change them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Quote;

public sealed class CompareSecuritiesCapabilityRequest
{
    [Description("旧入口。逗号分隔的品种名或合约代码，2 到 4 个。已知市场时优先使用 securities，两者择一")]
    public string? KeywordsCsv { get; set; }

    [Description("逗号分隔的品种名或合约代码，keywordsCsv 为空时使用")]
    public string? Keywords { get; set; }

    /// <summary>
    /// MinLength and MaxLength declare the two-to-four bound on the list; a null list passes both
    /// attributes, which leaves the keyword fields as the other way to name targets.
    /// </summary>
    [Description("优先使用。2 到 4 个证券，每个必须提供标的解析返回的 code 和 market。与关键词入口择一")]
    [MinLength(2)]
    [MaxLength(4)]
    public IReadOnlyList<CapabilityCollectionSecurityTarget>? Securities { get; set; }

    [Description("K 线周期，如 1d/5m，默认 1d")]
    public string Period { get; set; } = "1d";

    [Description("每个合约统计的 K 线根数，默认 100")]
    public int Count { get; set; } = 100;
}

public sealed record CompareSecuritiesCapabilityResult(
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("requestedObservationCount")] int RequestedObservationCount,
    [property: JsonPropertyName("sameObservationCount")] bool SameObservationCount,
    [property: JsonPropertyName("sameDataWindow")] bool SameDataWindow,
    [property: JsonPropertyName("items")] IReadOnlyList<CompareSecurityItem> Items,
    [property: JsonPropertyName("returnCorrelations")] IReadOnlyList<SecurityReturnCorrelation> ReturnCorrelations,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("itemFailures")] IReadOnlyList<CapabilityCollectionItemFailure> ItemFailures,
    [property: JsonPropertyName("alignmentBasis")] string AlignmentBasis);

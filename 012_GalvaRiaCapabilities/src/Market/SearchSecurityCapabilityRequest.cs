/*
 * Defines the keyword search request and its JSON result, in which every match is serialised under
 * the lower-case names matches, code, name and market.
 */
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Capabilities.Runtime;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// 根据关键词搜索合约，支持品种名称（如"螺纹"、"铜"）或合约代码前缀（如"rb"、"cu"）
/// </summary>
public sealed class SearchSecurityCapabilityRequest
{
    /// <summary>
    /// Keyword is marked Required but typed as nullable, so a missing value is rejected by
    /// data-annotation validation rather than by the compiler.
    /// </summary>
    [Required]
    [Description("搜索关键词，可以是品种名或合约代码前缀")]
    public string? Keyword { get; set; }

    [Description("最多返回条数，默认 10")]
    public int MaxCount { get; set; } = 10;
}

/// <summary>
/// 合约搜索结果
/// </summary>
public sealed record SearchSecurityCapabilityResult(
    [property: JsonPropertyName("matches")] IReadOnlyList<SearchSecurityMatch> Matches);

public sealed record SearchSecurityMatch(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("market")] string Market);

/*
 * Defines the request for a futures market-evidence lookup and the JSON records for its instrument
 * and quote, with property names fixed by attributes.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Futures;

public sealed class GetFuturesMarketEvidenceCapabilityRequest
{
    /// <summary>
    /// The property is nullable, but these attributes reject null, empty or over-80-character
    /// values when validation runs.
    /// </summary>
    [Required]
    [MinLength(1)]
    [MaxLength(80)]
    [Description("期货品种、主力或具体合约关键词，例如 螺纹、rebar、rb2610 或 RB2610.SHF；品种词解析为当前主力合约，具体合约须用合约代码，保持原合约；中文品种名加月份（如 螺纹钢2610）不受支持；不接受 URL、路径或登录材料")]
    public string? Keyword { get; set; }

    /// <summary>
    /// Accepts between 1 and 120 daily bars, enforced by the Range attribute.
    /// </summary>
    [DefaultValue(60)]
    [Range(1, 120)]
    [Description("所需日 K 数量，1 到 120，默认 60；样本不足时在 gaps 中披露")]
    public int DailyCount { get; set; } = 60;
}

public sealed record FuturesEvidenceInstrument(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("market")] string Market,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("securityId")] string SecurityId,
    [property: JsonPropertyName("isMainContract")] bool IsMainContract);

/// <summary>
/// EffectiveAt is carried as a plain string, so its format is whatever the producer writes.
/// </summary>
public sealed record FuturesEvidenceQuote(
    [property: JsonPropertyName("lastPrice")] decimal LastPrice,
    [property: JsonPropertyName("effectiveAt")] string EffectiveAt);

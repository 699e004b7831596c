/*
 * Carries the inputs for one indicator calculation: which contract to use (a keyword, or a code
 * with its market), the indicator name, the bar period and the window size. Each Description text
 * tells callers what to pass.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Quote;

public sealed class CalculateIndicatorCapabilityRequest
{
    /// <summary>
    /// Required rejects a null or empty Keyword during DataAnnotations validation, even though the
    /// property type allows null.
    /// </summary>
    [Required]
    [Description("品种名关键词（如 \"螺纹钢\"、\"沪深300\"），优先使用")]
    public string? Keyword { get; set; }

    [Description("合约代码，如 rb2510，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，如 DCE、SHFE、CFFEX、INF")]
    public string? Market { get; set; }

    [Description("指标名称：ma/ema/boll/macd/kdj/rsi/cci/dmi/atr/obv")]
    public string Indicator { get; set; } = "ma";

    [Description("K 线周期，如 1d/1h/5m，默认 1d")]
    public string Period { get; set; } = "1d";

    [Description("计算窗口，默认 20，指标至少 10 根 K 线才有意义")]
    public int Window { get; set; } = 20;
}

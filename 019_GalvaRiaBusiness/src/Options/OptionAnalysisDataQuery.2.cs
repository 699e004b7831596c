/*
 * Holds the filters for an option analysis query, where month, option type and moneyness default
 * to "all", and a helper that encodes a contract month for that month field. A month label passes
 * through unchanged unless it is a serial contract, which gets a fixed suffix appended.
 */
namespace GalvaRia.Business.Options;

/// <summary>
/// 期权综合分析页取值查询条件。
/// </summary>
public sealed class OptionAnalysisDataQuery
{
    /// <summary>市场代码。</summary>
    public string MarketCode { get; init; } = string.Empty;

    /// <summary>期货代码。</summary>
    public string FuturesCode { get; init; } = string.Empty;

    /// <summary>联动代码。</summary>
    public string LinkCode { get; init; } = string.Empty;

    /// <summary>展示名。</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>月份，默认 "all"。</summary>
    public string Month { get; init; } = "all";

    /// <summary>期权类型，默认 "all"。</summary>
    public string OptionType { get; init; } = "all";

    /// <summary>溢价状态，默认 "all"。</summary>
    public string Moneyness { get; init; } = "all";
}

public static class OptionAnalysisProtocol
{
    public const string SerialMonthSuffix = "__SERIAL";

    public static string GetMonthKey(OptionTargetMonthModel month)
    {
        ArgumentNullException.ThrowIfNull(month);

        // Forwards the model's display text and serial flag to the string overload, so both
        // overloads encode a month the same way.
        return GetMonthKey(month.DisplayText, month.IsSerial);
    }

    public static string GetMonthKey(string month, bool isSerial)
    {
        // A null month is treated as empty, so a serial call with a null month returns just
        // "__SERIAL".
        var normalizedMonth = month ?? string.Empty;
        return isSerial
            ? normalizedMonth + SerialMonthSuffix
            : normalizedMonth;
    }
}

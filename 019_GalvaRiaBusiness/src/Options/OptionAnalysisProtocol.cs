using GalvaRia.Business.Options;

namespace GalvaRia.Business.Options;

/// <summary>
/// option-analysis 前后端共享的固定协议值。
/// </summary>
public static class OptionAnalysisProtocol
{
    /// <summary>
    /// 协议化后缀：把期货序号合约塞到 month 字段里时追加这个后缀。
    /// 例如当月第 3 序号合约：month=2604，isSerial=true → "2604__SERIAL"。
    /// </summary>
    public const string SerialMonthSuffix = "__SERIAL";

    /// <summary>
    /// 把月标签 + 是否序号合同编码成线上 month 字段值。非序合同返回 month 原样。
    /// 调用方传 null model 时抛出 ArgumentNullException。
    /// </summary>
    /// <param name="month">月模型。</param>
    /// <returns>形如 "2604" 或 "2604__SERIAL"。</returns>
    public static string GetMonthKey(OptionTargetMonthModel month)
    {
        ArgumentNullException.ThrowIfNull(month);
        // Only DisplayText and IsSerial reach the wire value.
        return GetMonthKey(month.DisplayText, month.IsSerial);
    }

    /// <summary>
    /// 字符串版本（供不持有 model 的调用方使用）。
    /// </summary>
    /// <param name="month">合约月字符串。</param>
    /// <param name="isSerial">是否为序号合同。</param>
    /// <returns>协议化 month 值。</returns>
    public static string GetMonthKey(string month, bool isSerial)
    {
        // A null month becomes empty, so a null serial month encodes as the bare suffix "__SERIAL"
        // rather than throwing.
        string normalized = month ?? string.Empty;
        if (!isSerial)
        {
            return normalized;
        }
        // Example: ("2604", true) gives "2604__SERIAL"; the suffix is appended unchanged, so a
        // month already ending in it gets doubled.
        return normalized + SerialMonthSuffix;
    }
}

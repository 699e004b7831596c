namespace GalvaRia.Widgets.Component;

/// <summary>
/// 代码字段的格式。
/// </summary>
public enum CodeFieldFormat
{
    /// <summary>
    /// 数值。
    /// </summary>
    CodeDouble = 0,

    /// <summary>
    /// 字符串。
    /// </summary>
    CodeString = 1,

    /// <summary>
    /// 日期（yyyyMMdd）。
    /// </summary>
    CodeDataTimeyyyyMMdd = 2,

    /// <summary>
    /// 日期时间（yyyyMMddmm）。
    /// </summary>
    CodeDataTimeyyyyMMddmm = 3
}

namespace GalvaRia.Widgets.Component;

/// <summary>
/// 图表控件的属性列导出格式枚举
/// </summary>
public enum CodeFieldFormat : int
{
    /// <summary>
    /// 数字格式,保留默认小数位数
    /// </summary>
    CodeDouble = 0,
    /// <summary>
    /// 文本格式
    /// </summary>
    CodeString = 1,
    /// <summary>
    /// yyyy-MM-dd格式
    /// </summary>
    CodeDataTimeyyyyMMdd = 2,
    /// <summary>
    /// yyyy-MM-dd hh:mm格式
    /// </summary>
    CodeDataTimeyyyyMMddmm = 3
}

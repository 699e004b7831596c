/*
 * Holds one output series of an indicator together with its drawing attributes. ComputeRange
 * recalculates MinValue and MaxValue over a window of Values, skipping invalid points.
 */
namespace GalvaRia.Widgets.Chart;

using System;
using global::GalvaRia.Interface.Chart;

/// <summary>
/// 指标线数据
/// </summary>
public class IndicatorLine
{
    /// <summary>稳定图表字段标识，禁止使用显示名称或颜色推断业务含义。</summary>
    public int FieldId { get; set; }
    /// <summary>指标输出名称</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>脚本中的输出源序号。</summary>
    public int SourceIndex { get; set; } = -1;

    /// <summary>绘制类型：Line/Histogram/ColorKLine/BaseLine 等</summary>
    public IndicatorDrawType DrawType { get; set; } = IndicatorDrawType.Curve;

    /// <summary>
    /// 颜色表达式文本。
    /// </summary>
    public string ColorKey { get; set; } = string.Empty;

    /// <summary>线宽</summary>
    public int LineWidth { get; set; } = 1;

    /// <summary>是否在标题显示</summary>
    public bool ShowInTitle { get; set; } = true;

    /// <summary>数据值</summary>
    public double[] Values { get; set; } = Array.Empty<double>();

    /// <summary>透明度</summary>
    public double? Opacity { get; set; }

    /// <summary>最小值（不含 NaN 的缺口区）</summary>
    public double MinValue { get; set; } = double.MaxValue;

    /// <summary>最大值（不含 NaN 的缺口区）</summary>
    public double MaxValue { get; set; } = double.MinValue;

    /// <summary>判断值是否有效（非 NaN、非无穷、非超大哨兵值）</summary>
    public static bool IsValidValue(double v)
    {
        // The 1e18 bound rejects huge sentinel values as well as NaN and infinities.
        return !double.IsNaN(v) && !double.IsInfinity(v)
            && Math.Abs(v) < 1e18;
    }

    /// <summary>
    /// The window is clamped to [0, Values.Length). For example, with Values [NaN, 3, 1, 2],
    /// ComputeRange(1, 2) scans indices 1 and 2 and gives Min 1, Max 3. If no valid value is found,
    /// Min stays above Max.
    /// </summary>
    public void ComputeRange(int startIndex, int count)
    {
        MinValue = double.MaxValue;
        MaxValue = double.MinValue;
        int end = Math.Min(startIndex + count, Values.Length);
        int start = Math.Max(0, startIndex);
        for (int i = start; i < end; i++)
        {
            double v = Values[i];
            if (!IsValidValue(v)) continue;
            if (v < MinValue) MinValue = v;
            if (v > MaxValue) MaxValue = v;
        }
    }
}

/*
 * Interface that exposes both Y-axis ranges.
 */
namespace GalvaRia.Interface.Chart;

/// <summary>
/// 为分时图与走势图暴露左右双 Y 轴的动态量程获取方法
/// <para>避免恢复缓存时不含有相应刻度的对象使用强转措施出现崩溃</para>
/// </summary>
public interface IDualYAxisProvider
{
    /// <summary>
    /// Computes the left and right min and max over the visible window given by start index and
    /// count.
    /// </summary>
    void GetDualYAxisRanges(
        int visibleStart,
        int visibleCount,
        out double leftMin,
        out double leftMax,
        out double rightMin,
        out double rightMax);
}

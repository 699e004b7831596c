/*
 * Maps axis values to pixels and back to indices; index lookup may return null.
 */
namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 轴可见坐标系能力。
/// 这里的坐标值已经过明确坐标契约转换；容器中心坐标必须留在窗口层的变换内部。
/// </summary>
public interface IAxisCoordinateSystem
{
    double ValueToPixel(double value);
    double GetDataPointX(int index);
    int? FindIndexAtPixel(double pixel, int dataCount);
}

/*
 * Converts between values and pixels along one axis. ValueToPixel is inverted, so valueMax lands
 * on pixelMin, the top edge when the system is used for Y. GetDataPointX and FindIndexAtPixel run
 * in the non-inverted direction and undo each other.
 */
namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 线性坐标系统 — 值与像素坐标间的正反变换
/// </summary>
public sealed class LinearCoordinateSystem : IAxisCoordinateSystem
{
    private readonly double _pixelMin;
    private readonly double _pixelMax;
    private readonly double _valueMin;
    private readonly double _valueMax;

    /// <summary>
    /// 创建线性坐标系统
    /// </summary>
    /// <param name="valueMin">数据值最小值</param>
    /// <param name="valueMax">数据值最大值</param>
    /// <param name="pixelMin">像素坐标最小值（图表区域左边/顶部）</param>
    /// <param name="pixelMax">像素坐标最大值（图表区域右边/底部）</param>
    public LinearCoordinateSystem(double valueMin, double valueMax,
        double pixelMin, double pixelMax)
    {
        _valueMin = valueMin;
        _valueMax = valueMax;
        _pixelMin = pixelMin;
        _pixelMax = pixelMax;
    }

    public double ValueToPixel(double value)
    {
        if (_valueMax == _valueMin)
            return (_pixelMin + _pixelMax) / 2;

        double ratio = (value - _valueMin) / (_valueMax - _valueMin);
        // With values 0 to 100 and pixels 0 to 500, value 25 gives ratio 0.25 and pixel 500 - 125
        // = 375.
        return _pixelMax - ratio * (_pixelMax - _pixelMin);
    }

    public double GetDataPointX(int index)
    {
        if (_valueMax == _valueMin)
            return (_pixelMin + _pixelMax) / 2;

        // The same setup maps index 25 to pixel 125, and FindIndexAtPixel(125) returns 25 again.
        double ratio = (index - _valueMin) / (_valueMax - _valueMin);
        return _pixelMin + ratio * (_pixelMax - _pixelMin);
    }

    public int? FindIndexAtPixel(double pixel, int dataCount)
    {
        if (dataCount == 0 || _pixelMax == _pixelMin) return null;
        double ratio = (pixel - _pixelMin) / (_pixelMax - _pixelMin);
        double index = ratio * (_valueMax - _valueMin) + _valueMin;
        return Math.Clamp((int)Math.Round(index), 0, dataCount - 1);
    }
}

/*
 * Maps data X values linearly onto a horizontal pixel span, with xMin at the left edge and xMax at
 * the right, and maps pixels back to a clamped integer. GetDataPointX feeds its index through the
 * same value mapping.
 */
namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 连续 X 坐标系统 — 保留数据点的物理间距，使折线/面积/虚线按真实数学距离绘制
/// </summary>
public sealed class ContinuousXCoordinateSystem : IAxisCoordinateSystem
{
    private readonly double _xMin;
    private readonly double _xMax;
    private readonly double _pixelLeft;
    private readonly double _pixelRight;

    public ContinuousXCoordinateSystem(double xMin, double xMax,
        double pixelLeft, double pixelRight)
    {
        _xMin = xMin;
        _xMax = xMax;
        _pixelLeft = pixelLeft;
        _pixelRight = pixelRight;
    }

    public double ValueToPixel(double value)
    {
        // A zero-width value range would divide by zero, so every value is placed at the centre of
        // the span.
        if (_xMax == _xMin)
            return (_pixelLeft + _pixelRight) / 2;

        // With xMin 0, xMax 100 and pixels 0 to 500, value 20 gives ratio 0.2 and pixel 100.
        double ratio = (value - _xMin) / (_xMax - _xMin);
        return _pixelLeft + ratio * (_pixelRight - _pixelLeft);
    }

    public double GetDataPointX(int index)
    {
        // 这里的 index 传入的应当是真实的 OriginalIndex
        return ValueToPixel(index);
    }

    public int? FindIndexAtPixel(double pixel, int dataCount)
    {
        // Inverts ValueToPixel using xMin and xMax: pixels 0 to 500 with xMin 0 and xMax 100
        // map pixel 250 to index 50.
        if (dataCount == 0 || _pixelRight == _pixelLeft) return null;
        double ratio = (pixel - _pixelLeft) / (_pixelRight - _pixelLeft);
        double value = _xMin + ratio * (_xMax - _xMin);
        return Math.Clamp((int)Math.Round(value), 0, dataCount - 1);
    }
}

using Avalonia;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 环形图 hover 情况
    /// </summary>
    internal readonly record struct BigOrderDonutHoverState(
        BigOrderBucket Bucket,
        Point PointerPosition);
}

using Avalonia.Media;
using Avalonia.Media.Immutable;
using System.Collections.Concurrent;

namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 渲染资源缓存 — Pen/Geometry/DashStyle 复用
/// </summary>
public static class PlotRenderResources
{
    // 虚线样式：预定义 + 缓存
    public static readonly IDashStyle DashEven = new ImmutableDashStyle(new[] { 4d, 4d }, 0);
    public static readonly IDashStyle DashLong = new ImmutableDashStyle(new[] { 6d, 3d }, 0);

    // Pen 缓存：按 (颜色, 粗细, 是否虚线) 三元组缓存
    private static readonly ConcurrentDictionary<long, IPen> _penCache = new();

    /// <summary>
    /// 获取或创建缓存的 Pen
    /// </summary>
    public static IPen GetPen(IBrush brush, double thickness, bool dashed = false)
    {
        // 纯色画刷取 (ColorARGB, thickness, dashed) 作为 key — 坐标轴/网格/参考线高频复用
        if (brush is ISolidColorBrush scb)
        {
            var c = scb.Color;
            // Key layout: ARGB in bits 16 to 47, thickness in hundredths masked to 15 bits in bits
            // 1 to 15, dashed in bit 0. Thickness 1.5 dashed sets the low bits to (150 << 1) | 1 =
            // 301.
            long key = ((long)(uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B)) << 16
                     | (((uint)(thickness * 100.0)) & 0x7fff) << 1 | (dashed ? 1u : 0u);
            // 这些元素 Brush 极少改变，复用不可变 Pen 跳过每帧实例化。
            // 使用 GetOrAdd 配合静态只读 DashStyle 防止并发报错 (thread-safety)。
            return _penCache.GetOrAdd(key, _ =>
            {
                // The LineJoin initializer overrides the Miter passed to the constructor, so
                // cached pens use round joins. The cache has no eviction; each distinct key keeps
                // its pen.
                var p = new Pen(
                    new ImmutableSolidColorBrush(scb.Color),
                    thickness,
                    null,
                    PenLineCap.Flat,
                    PenLineJoin.Miter)
                {
                    LineJoin = PenLineJoin.Round // 坐标轴/网格/参考线/面积边界统一使用圆角转折
                };
                if (dashed) p.DashStyle = DashEven;
                // The immutable pen is shared by every caller with the same key.
                return p.ToImmutable();
            });
        }

        // 非纯色画刷 fallback — 创建新 Pen（热路径极少）
        var pen = new Pen(
            brush,
            thickness,
            null,
            PenLineCap.Flat,
            PenLineJoin.Miter)
        {
            LineJoin = PenLineJoin.Round
        };
        // Non-solid brushes get a new mutable pen on every call, with the same join and dash
        // rules.
        if (dashed) pen.DashStyle = DashEven;
        return pen;
    }
}

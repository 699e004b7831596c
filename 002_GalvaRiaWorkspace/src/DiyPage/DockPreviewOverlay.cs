/*
 * Draws drag-and-drop docking feedback over a layout. The feedback is a dashed receptor frame, a
 * highlighted half or whole target with a text pill, or a line-and-dot marker for inserting at a
 * splitter. While dragging, callers use UpdatePreview or UpdateSplitterPreview, then Clear when
 * the preview should go away, and SetReceptor to keep the frame shown. Each of these methods
 * stores state in the private fields, recomputes IsVisible and invalidates the control; Render
 * then draws purely from that state. The overlay ignores pointer input, so drops reach the
 * controls beneath it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 拖拽预览覆盖层
/// </summary>
public class DockPreviewOverlay : Control
{
    private static readonly string CenterPillFontKey = GalvaRia.UI.FontKeys.Smaller;
    private static readonly string DirectionPillFontKey = GalvaRia.UI.FontKeys.Smallest;
    /// <summary>接收态边框色透明度（十进制，约 20%）</summary>
    private const byte ReceptorFrameAlpha = 51;
    /// <summary>虚线边框粗细</summary>
    private const double ReceptorFrameThickness = 1d;
    /// <summary>虚线圆角半径</summary>
    private const double ReceptorFrameRadius = 4d;
    /// <summary>预览矩形填充色透明度（十进制，约 10%）</summary>
    private const byte PreviewFillAlpha = 24;
    /// <summary>预览矩形边框粗细</summary>
    private const double PreviewBorderThickness = 1d;
    /// <summary>预览矩形圆角半径</summary>
    private const double PreviewRadius = 4d;
    /// <summary>分割条预览粗细</summary>
    private const double SplitterPreviewThickness = 2d;
    /// <summary>分割条预览标记圆半径</summary>
    private const double SplitterMarkerRadius = 5d;
    /// <summary>药丸水平内边距</summary>
    private const double PillHorizontalPadding = 7d;
    /// <summary>药丸垂直内边距</summary>
    private const double PillVerticalPadding = 2d;
    /// <summary>药丸圆角半径</summary>
    private const double PillRadius = 4d;

    /// <summary>
    /// No preview is active when this is None and _isSplitterPreview is false.
    /// </summary>
    private DockPosition _dockPosition = DockPosition.None;
    /// <summary>
    /// Holds the dock target rectangle in dock mode, or the splitter's rectangle in splitter mode.
    /// </summary>
    private Rect _targetBounds;
    private bool _isSplitterPreview;
    private Point _splitterMarkerPoint;
    private bool _isBlockedCenterMerge;
    private bool _isEmptyTarget;
    /// <summary>
    /// Independent of the preview state: while it is set, Clear and SetReceptor keep the overlay
    /// visible.
    /// </summary>
    private bool _receptor;

    /// <summary>
    /// 初始化覆盖层
    /// </summary>
    public DockPreviewOverlay()
    {
        // Disabled hit testing lets pointer events fall through to the drop targets. ZIndex 999
        // draws the overlay above siblings in the same panel.
        IsHitTestVisible = false;
        ZIndex = 999;
        Opacity = 1.0;
    }

    /// <summary>
    /// 更新预览显示
    /// </summary>
    public void UpdatePreview(DockPosition position, Rect targetBounds,
        DockPreviewShape previewShape = DockPreviewShape.Default,
        bool isBlockedCenterMerge = false,
        bool isEmptyTarget = false)
    {
        _dockPosition = position;
        _targetBounds = targetBounds;
        // Render checks the splitter flag first, so it must be reset here or the old splitter line
        // would keep drawing.
        _isSplitterPreview = false;
        _isBlockedCenterMerge = isBlockedCenterMerge;
        _isEmptyTarget = isEmptyTarget;
        IsVisible = true;
        InvalidateVisual();
    }

    /// <summary>
    /// 显示分割条预览：插入位置用线高亮 + 标记点
    /// </summary>
    public void UpdateSplitterPreview(Rect splitterBounds, Point markerPoint)
    {
        // Position is reset to None so that Render and SetReceptor treat this purely as splitter
        // mode.
        _dockPosition = DockPosition.None;
        _targetBounds = splitterBounds;
        _isSplitterPreview = true;
        _splitterMarkerPoint = markerPoint;
        _isBlockedCenterMerge = false;
        _isEmptyTarget = false;
        IsVisible = true;
        InvalidateVisual();
    }

    /// <summary>
    /// 清除预览
    /// </summary>
    public void Clear()
    {
        // _targetBounds is kept, but with position None and the splitter flag off, Render draws
        // nothing from it.
        _dockPosition = DockPosition.None;
        _isSplitterPreview = false;
        _splitterMarkerPoint = default;
        _isBlockedCenterMerge = false;
        _isEmptyTarget = false;
        // 仅接收态才保留显示
        IsVisible = _receptor;
        InvalidateVisual();
    }

    /// <summary>
    /// 固定接收态：启用时常亮虚线边框引导，否则仅在有预览时显示
    /// </summary>
    public void SetReceptor(bool active)
    {
        _receptor = active;
        // Visibility is recomputed from all three sources, so turning the receptor off while a
        // preview is live keeps the overlay shown.
        IsVisible = active || _dockPosition != DockPosition.None || _isSplitterPreview;
        InvalidateVisual();
    }

    /// <summary>
    /// 绘制常亮虚线边框（品牌主题色半透明）
    /// </summary>
    private void DrawReceptorFrame(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var brand = (GalvaRia.UI.Themes.Brushes["Brush.SurfaceBrand"] as ISolidColorBrush)?.Color
                    ?? Color.FromArgb(255, 52, 120, 246);
        var frameBrush = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.FromArgb(ReceptorFrameAlpha, brand.R, brand.G, brand.B));
        var penShape = new Pen(frameBrush, ReceptorFrameThickness) { DashStyle = new DashStyle([5, 4], 0) };
        // 四周内缩 2，让描边完整落在控件范围内
        var inset = new Rect(2, 2, width - 4, height - 4);
        context.DrawRectangle(null, penShape, inset, ReceptorFrameRadius, ReceptorFrameRadius);
    }

    /// <summary>
    /// 绘制实底药丸文案：白字叠在指定画刷的圆角底色上
    /// </summary>
    private static void DrawPill(DrawingContext context, string text, Rect anchorRect, string fontKey, string brushKey)
    {
        var typeface = new Typeface(GalvaRia.UI.Themes.Fonts.DefaultFontFamily);
        var fmt = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, GalvaRia.UI.Themes.Fonts[fontKey], Brushes.White);
        // 以分区中心为基准绘制文字，再以文字+内边距为基准铺底（中心一致）
        var textX = anchorRect.X + (anchorRect.Width - fmt.Width) / 2d;
        var textY = anchorRect.Y + (anchorRect.Height - fmt.Height) / 2d;
        // Example: a 200×100 anchor at (0, 0) with 60×16 text puts the text at (70, 42) and the
        // pill at (63, 40), sized 74×20.
        var pillRect = new Rect(
            textX - PillHorizontalPadding,
            textY - PillVerticalPadding,
            fmt.Width + PillHorizontalPadding * 2d,
            fmt.Height + PillVerticalPadding * 2d);
        context.DrawRectangle(GalvaRia.UI.Themes.Brushes[brushKey], null, pillRect,
            PillRadius, PillRadius);
        // The text is drawn after the background so that it sits on top of the pill.
        context.DrawText(fmt, new Point(textX, textY));
    }

    /// <summary>
    /// 渲染
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // The receptor frame is drawn first, whatever the preview state, so it always lies beneath
        // the highlight or splitter line.
        if (_receptor)
        {
            DrawReceptorFrame(context);
        }

        if (_isSplitterPreview)
        {
            DrawSplitterPreview(context);
            // Splitter mode ends here, so dock-position rendering is skipped entirely.
            return;
        }

        // A zero-width or zero-height target is skipped, so a target that has not yet been laid
        // out draws nothing.
        if (_dockPosition == DockPosition.None || _targetBounds.Width == 0 || _targetBounds.Height == 0)
        {
            return;
        }
        // 目标区：半透明填充+描边，文字统一实底药丸
        // 禁止合并态（Center）：灰色禁用态，不显示文案
        var isMerge = _isBlockedCenterMerge && _dockPosition == DockPosition.Center;
        var fillBrush = isMerge ? GalvaRia.UI.Themes.Brushes["Brush.MaskDisable"] : GalvaRia.UI.Themes.Brushes["Brush.MaskActive"];
        var pen = new Pen(isMerge ? GalvaRia.UI.Themes.Brushes["Brush.Border12"] : GalvaRia.UI.Themes.Brushes["Brush.BorderActive"],
            PreviewBorderThickness);
        var geometry = CreatePreviewGeometry(_targetBounds, _dockPosition);
        var labelAnchor = ResolvePreviewLabelAnchor(_targetBounds, _dockPosition);
        // Both helpers return null or default for any position outside the five they handle, which
        // ends rendering here.
        if (geometry is null || labelAnchor == default)
        {
            return;
        }

        context.DrawGeometry(fillBrush, pen, geometry);
        if (_dockPosition == DockPosition.Center)
        {
            if (isMerge)
            {
                return;
            }

            // An empty target gets an "add component" prompt; otherwise the pill announces merging
            // into tabs.
            var centerText = _isEmptyTarget ? "+ 释放以添加组件" : "⊞ 合并为标签";
            DrawPill(context, centerText, labelAnchor, CenterPillFontKey, "Brush.SurfaceBrand");
        }
        else
        {
            // Each side position maps to a direction label; any other value gives an empty string
            // and no pill is drawn.
            var text = _dockPosition switch
            {
                DockPosition.Top => "上方插入",
                DockPosition.Bottom => "下方插入",
                DockPosition.Left => "左侧插入",
                DockPosition.Right => "右侧插入",
                _ => string.Empty
            };
            if (!string.IsNullOrEmpty(text))
            {
                DrawPill(context, text, labelAnchor, DirectionPillFontKey, "Brush.SurfaceBrand");
            }
        }
    }

    /// <summary>
    /// 绘制分割条预览：直线高亮 + 插入位置标记
    /// </summary>
    private void DrawSplitterPreview(DrawingContext context)
    {
        if (_targetBounds.Width <= 0 || _targetBounds.Height <= 0)
        {
            return;
        }

        var accentBrush = GalvaRia.UI.Themes.Brushes["Brush.SurfaceBrand"];
        // Orientation is inferred from the shape of the bounds: wider than tall, or square, is
        // treated as a horizontal line.
        var horizontal = _targetBounds.Width >= _targetBounds.Height;
        Rect lineBounds;
        Point markerPoint;
        if (horizontal)
        {
            // The 2 px line is centred on the splitter's midline. For example, bounds at Y 100
            // with height 6 give a line from Y 102 to 104.
            lineBounds = new Rect(_targetBounds.X, _targetBounds.Center.Y - SplitterPreviewThickness / 2, _targetBounds.Width, SplitterPreviewThickness);
            // The marker is clamped to the line's span, so a pointer past either end still places
            // the dot on the line. For example, a line from X 0 to 300 with the pointer at X 350
            // puts the dot at 300.
            markerPoint = new Point(Math.Clamp(_splitterMarkerPoint.X, lineBounds.X, lineBounds.Right), lineBounds.Center.Y);
        }
        else
        {
            lineBounds = new Rect(_targetBounds.Center.X - SplitterPreviewThickness / 2, _targetBounds.Y, SplitterPreviewThickness, _targetBounds.Height);
            markerPoint = new Point(lineBounds.Center.X, Math.Clamp(_splitterMarkerPoint.Y, lineBounds.Y, lineBounds.Bottom));
        }

        // A corner radius of 1 rounds the ends of the thin line.
        context.DrawRectangle(accentBrush, null, lineBounds, 1, 1);
        context.DrawEllipse(accentBrush, null, markerPoint, SplitterMarkerRadius, SplitterMarkerRadius);
    }

    /// <summary>
    /// 创建预览几何图形
    /// </summary>
    private static Geometry? CreatePreviewGeometry(Rect bounds, DockPosition position)
    {
        // Left/Right 取左右半区，Top/Bottom 取上下半区；Center 铺满整个目标区域
        var mainRect = position switch
        {
            DockPosition.Center => bounds,

            DockPosition.Left =>
                new Rect(bounds.X, bounds.Y, bounds.Width / 2, bounds.Height),

            DockPosition.Right =>
                new Rect(bounds.X + bounds.Width / 2, bounds.Y, bounds.Width / 2, bounds.Height),

            DockPosition.Top =>
                new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height / 2),

            DockPosition.Bottom =>
                new Rect(bounds.X, bounds.Y + bounds.Height / 2, bounds.Width, bounds.Height / 2),

            _ => default
        };

        // Unhandled positions produce the default rectangle, which becomes null here so that
        // Render stops. Example: bounds (0, 0, 400, 200) with Right give (200, 0, 200, 200).
        return mainRect != default ? new RectangleGeometry(mainRect, PreviewRadius, PreviewRadius) : null;
    }

    /// <summary>
    /// 提示药丸的锚定区域：与对应方向的预览区域一致，药丸居中绘制于其中
    /// </summary>
    private static Rect ResolvePreviewLabelAnchor(Rect bounds, DockPosition position)
    {
        // Returns the same rectangle that CreatePreviewGeometry highlights for each position, so
        // the pill is centred within the highlighted half or the whole target.
        return position switch
        {
            DockPosition.Center => bounds,

            DockPosition.Left =>
                new Rect(bounds.X, bounds.Y, bounds.Width / 2, bounds.Height),

            DockPosition.Right =>
                new Rect(bounds.X + bounds.Width / 2, bounds.Y, bounds.Width / 2, bounds.Height),

            DockPosition.Top =>
                new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height / 2),

            DockPosition.Bottom =>
                new Rect(bounds.X, bounds.Y + bounds.Height / 2, bounds.Width, bounds.Height / 2),

            _ => default
        };
    }
}

/// <summary>
/// 浮动窗口停靠预览信息（屏幕坐标）
/// </summary>
public readonly record struct FloatDockPreviewInfo(
    DockPosition Position,
    Avalonia.Rect ScreenBounds,
    DockPreviewShape PreviewShape,
    bool BlockedCenter,
    bool EmptyTarget,
    bool IsSplitter,
    Avalonia.Point MarkerScreenPoint);

/*
 * Computes where the mini panel's top-left corner goes, next to a menu bar anchor. One path works
 * in DIP Points: it centres the panel on an anchor rectangle and pulls it inside an optional
 * visible frame. The other path works in physical pixels: it converts DIP sizes by the screen
 * scale, takes an X from the anchor's centre fraction or from the right edge, and clamps that X to
 * the working area. A separate helper picks which screen index to use. All methods are pure and
 * keep no state.
 */
using Avalonia;
using System;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 极简应用面板的菜单栏锚定定位算法。
/// </summary>
public static class MiniAssistPanelPlacement
{
    public static Point ResolveMacMenuBarPanelOrigin(
        Rect? visibleFrame,
        Rect anchorBounds,
        double panelWidth,
        double panelHeight,
        double margin)
    {
        // Negative margins count as zero and panel sizes of at least 1, so the clamp bounds below
        // always stay ordered.
        var safeMargin = Math.Max(0, margin);
        var safePanelWidth = Math.Max(1, panelWidth);
        var safePanelHeight = Math.Max(1, panelHeight);
        var centeredX = anchorBounds.Center.X - safePanelWidth / 2;
        var originX = centeredX;
        // The panel's far edge sits one margin short of the anchor's Y edge, so the panel lies on
        // the lower-Y side of the anchor.
        var originY = anchorBounds.Y - safeMargin - safePanelHeight;

        if (visibleFrame is { } frame)
        {
            var minX = frame.X + safeMargin;
            // Max(minX, …) keeps maxX from falling below minX when the panel is wider than the
            // frame, so Math.Clamp cannot throw. For example, anchor X=100 and width 40 give a
            // centre of 120. A 300-wide panel then gives centeredX -30. With frame X 0, Right 1440
            // and margin 8, the range is 8..1132, so originX is 8.
            var maxX = Math.Max(minX, frame.Right - safePanelWidth - safeMargin);
            originX = Math.Clamp(centeredX, minX, maxX);
            // Only a lower bound applies vertically; nothing limits the panel on the far side of
            // the frame.
            originY = Math.Max(frame.Y + safeMargin, originY);
        }

        return new Point(originX, originY);
    }

    /// <summary>
    /// 解析当前面板应定位到的屏幕索引。
    /// 优先使用 Flutter 传入的菜单栏图标所在屏幕；无锚点或锚点无效时回退主屏幕，
    /// 主屏幕索引不可用时退到屏幕列表首位。screenCount 无效时返回 -1。
    /// </summary>
    public static int ResolveMenuBarScreenIndex(
        MiniAssistMenuBarAnchor? anchor,
        int screenCount,
        int primaryScreenIndex)
    {
        if (screenCount <= 0)
        {
            return -1;
        }

        if (anchor is { } resolvedAnchor
            && resolvedAnchor.ScreenIndex >= 0
            && resolvedAnchor.ScreenIndex < screenCount)
        {
            return resolvedAnchor.ScreenIndex;
        }

        return primaryScreenIndex >= 0 && primaryScreenIndex < screenCount
            ? primaryScreenIndex
            : 0;
    }

    /// <summary>
    /// 面板按"当前目标屏幕"控制见上取已生效 Scaling，
    /// 先把 DIP 尺寸换成原生物理像素，再写回 Avalonia 定位属性；
    /// 这样非主屏上的面板才能按跨屏缩放因子获得正确像素位置。
    /// anchor 提供：优先把面板水平中心对准菜单栏图标，并限制在
    /// 目标屏幕工作区内；否则按"距离右侧菜单栏区域固定边距"兜底。
    /// 垂直位置都紧贴工作区上沿。
    /// </summary>
    public static PixelPoint ResolveMenuBarPanelPosition(
        PixelRect workingArea,
        double scale,
        double panelWidth,
        double panelHeight,
        double margin,
        MiniAssistMenuBarAnchor? anchor)
    {
        // A zero or negative scale is treated as 1. Sizes are rounded to whole pixels. For
        // example, scale 2 turns width 320 into 640 px and margin 8 into 16 px.
        var safeScale = scale > 0 ? scale : 1;
        var panelPixelWidth = Math.Max(1, (int)Math.Round(panelWidth * safeScale));
        var panelPixelHeight = Math.Max(1, (int)Math.Round(panelHeight * safeScale));
        var marginPixels = Math.Max(0, (int)Math.Round(margin * safeScale));

        var minX = workingArea.X + marginPixels;
        // maxX is at least minX, even when the panel is wider than the working area.
        var maxX = workingArea.X + Math.Max(marginPixels, workingArea.Width - panelPixelWidth - marginPixels);
        var preferredX = ResolvePreferredX(workingArea, panelPixelWidth, marginPixels, anchor);
        var originX = Math.Clamp(preferredX, minX, maxX);

        // 菜单栏高度可能与面板 margin 不同，这里仅把面板视作贴靠在工作区上沿。
        var minY = workingArea.Y + marginPixels;
        var maxY = workingArea.Y + Math.Max(marginPixels, workingArea.Height - panelPixelHeight - marginPixels);
        // minY never exceeds maxY, so this always yields workingArea.Y plus the margin in pixels.
        var originY = Math.Clamp(workingArea.Y + marginPixels, minY, maxY);

        return new PixelPoint(originX, originY);
    }

    private static int ResolvePreferredX(
        PixelRect workingArea,
        int panelPixelWidth,
        int marginPixels,
        MiniAssistMenuBarAnchor? anchor)
    {
        // 有锚点时并未区分跨屏几何：Flutter 只传入屏幕索引、比例中心点和屏幕宽度，
        // 其余坐标均由竳窗屏幕工作区反推。
        if (anchor is { } resolvedAnchor && resolvedAnchor.Width > 0)
        {
            // CenterFraction is a fraction of the working-area width. With X 1440, width 2880 and
            // fraction 0.9, centerX is 4032. A 640-px panel then prefers 3712, and the caller
            // clamps that to maxX 3664.
            var centerX = workingArea.X + (int)Math.Round(resolvedAnchor.CenterFraction * workingArea.Width);
            return centerX - panelPixelWidth / 2;
        }

        // With no usable anchor, the panel's right edge sits one margin in from the working area's
        // right edge. This is the same value as maxX in the caller.
        return workingArea.X + Math.Max(0, workingArea.Width - panelPixelWidth - marginPixels);
    }
}

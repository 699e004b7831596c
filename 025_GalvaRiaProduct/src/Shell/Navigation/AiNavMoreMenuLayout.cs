/*
 * Holds fixed geometry for two menus: the More* constants size one and the unprefixed constants
 * size the other. Widths are derived from the space available. A non-finite width (unbounded or
 * NaN) returns the full cap. Otherwise an available width of 150 gives min(168, 134) = 134 in
 * ResolveWidth, and 10 gives 0 rather than a negative width. ResolveMoreWidth with 200 gives
 * min(196, 192) = 192. Both row helpers subtract the unprefixed Padding and BorderThickness, so a
 * 168-wide menu has rows of 168 − 16 − 2 = 150.
 */
using System;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell.Navigation;

// 导航菜单几何的单一真理来源——宽度、内边距与视口留白不得各自写死。
public static class AiNavMoreMenuLayout
{
    /// <summary>
    /// Constants for the overlay whose width comes from ResolveMoreWidth.
    /// </summary>
    public const double MoreWidth = 196;
    public const double MoreViewportInset = 8;
    public const double MoreCornerRadius = 9;
    public const double MoreShadowOffsetY = 6;
    public const double MoreShadowBlur = 24;
    public const double MoreRowHeight = 32;
    public const double MoreRowCornerRadius = 6;
    public const double MoreItemHorizontalPadding = 10;
    public const double MoreItemIconSize = 16;
    public const double MoreIconLabelGap = 8;
    public const double MoreRowPinGap = 4;
    public const double MorePinButtonSize = 20;
    public const double MorePinIconSize = 14;
    public const double MorePinCornerRadius = 4;
    public const double MoreAnchorGap = 10;

    /// <summary>
    /// Constants for the menu whose width comes from ResolveWidth.
    /// </summary>
    public const double Width = 168;
    public const double ViewportTrailingInset = 16;
    public const double BorderThickness = 1;
    public const double CornerRadius = 10;
    public const double Padding = 8;
    public const double ShadowOffsetY = 8;
    public const double ShadowBlur = 24;
    public const double RowHeight = 40;
    public const double RowGap = 2;
    public const double RowCornerRadius = 6;
    public const double RowPinGap = 4;
    public const double RowTrailingInset = 4;
    public const double ItemHorizontalPadding = 12;
    public const double ItemIconSize = 20;
    public const double ItemIconOpacity = 0.75;
    public const double IconLabelGap = 12;
    public const double FontSize = 14;
    public const double PinButtonSize = 28;
    public const double PinIconSize = 16;
    public const double PinCornerRadius = 4;

    public static string FontSizeKey => FontKeys.Normal;

    // 菜单宽度：上限 Width，减去视口右侧留白。
    public static double ResolveWidth(double availableWidth) =>
        !double.IsFinite(availableWidth)
            ? Width
            : Math.Max(0, Math.Min(Width, availableWidth - ViewportTrailingInset));

    // “更多”浮层：与上方同一公式，上限 196，减去视口留白。
    public static double ResolveMoreWidth(double availableWidth) =>
        !double.IsFinite(availableWidth)
            ? MoreWidth
            : Math.Max(0, Math.Min(MoreWidth, availableWidth - MoreViewportInset));

    // 行宽 = 菜单宽度 − 两侧内边距与边框。
    public static double ResolveRowWidth(double menuWidth) =>
        Math.Max(0, menuWidth - 2 * Padding - 2 * BorderThickness);

    // 更多浮层行项：与 ResolveRowWidth 同一公式。
    public static double ResolveMoreRowWidth(double menuWidth) =>
        Math.Max(0, menuWidth - 2 * Padding - 2 * BorderThickness);
}

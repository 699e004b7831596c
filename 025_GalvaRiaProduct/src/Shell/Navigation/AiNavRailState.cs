/*
 * Defines the rail's resolved-state record, its fixed geometry, and the rules that turn flags into
 * visuals. Resolve ignores both of its arguments and always returns the 56-wide collapsed rail
 * with no labels and no toggle. The remaining helpers map selection, hover and fullscreen flags to
 * backgrounds, icon opacity, tooltips and title-bar offsets. DefaultExpanded is strict: a width of
 * exactly 900 gives false.
 */
namespace GalvaRia.Product.Shell.Navigation;

// 壳导航轨的状态。
public sealed record AiNavRailState(double Width, bool ShowLabels, bool IsExpanded, bool CanToggle);

// AI 壳导航轨的布局真理之源。
public static class AiNavRailLayout
{
    // 导航轨宽度：176（展开）与 56（收起）。
    public const double ExpandedWidth = 176, CollapsedWidth = 56;

    public const double RailItemGap = 0;
    public const double RailItemCornerRadius = 8.0;

    public const double CollapsedItemSize = 62, CollapsedItemTopPadding = 8;
    public const double CollapsedLineIconSize = 20, IconChipSize = 32;
    public const double AccountAvatarSize = 18;
    public const double CollapsedIconOpacity = 0.72;
    public const double CollapsedLabelFontSize = 12;
    public const double CollapsedIconLabelGap = 2;
    public const double BottomSectionTopPadding = 12;
    public const double BottomSectionBottomPadding = 8;

    // 默认展开阈值：有效窗口宽度超过 900px 时默认展开。
    public const double DefaultExpandedMinWindowWidth = 900.0;

    // 展开态几何。
    public const double ExpandedItemWidth = 156, ExpandedItemHeight = 40,
        ExpandedItemGap = 8,
        ExpandedItemPitch = ExpandedItemHeight + ExpandedItemGap,
        ExpandedItemHorizontalPadding = 14;
    public const double ExpandedIconLabelGap = 12;
    public const double ExpandedLabelFontSize = 14,
        ExpandedLabelLineHeight = 20;
    public const double ExpandedSeparatorWidth = 136, CollapsedSeparatorWidth = 32,
        SeparatorHeight = 1, SeparatorVerticalMargin = 4, ExpandedSeparatorTrailingGap = 8;
    public const double ExpandedSubItemWidth = 156, ExpandedSubItemHeight = 32, ExpandedSubItemGap = 2,
        ExpandedSubItemParentGap = 4, ExpandedSubItemCornerRadius = 6,
        ExpandedSubItemLeftPadding = 48, ExpandedSubItemRightPadding = 12,
        ExpandedSubItemFontSize = 13;
    public const double ExpandedMoreChevronFontSize = 20;
    public const double ExpandedMoreChevronLineHeight = ExpandedSubItemHeight;
    /// <summary>
    /// Market-more buttons use only Hover or Transparent, and show Hover when selected as well. A
    /// selected market sub-item gets SubItemSelected whatever its hover state. Every other button
    /// combines selection and hover into four states; for example, selected and focused gives
    /// SelectedHover.
    /// </summary>
    public static AiNavRailButtonBackground ResolveRailButtonBackground(bool selected, bool hoverOrFocus,
        bool marketSubItem, bool marketMore) =>
        marketMore
            ? selected || hoverOrFocus ? AiNavRailButtonBackground.Hover
                : AiNavRailButtonBackground.Transparent
            : marketSubItem && selected ? AiNavRailButtonBackground.SubItemSelected
            : selected
                ? hoverOrFocus ? AiNavRailButtonBackground.SelectedHover
                    : AiNavRailButtonBackground.Selected
                : hoverOrFocus ? AiNavRailButtonBackground.Hover
                    : AiNavRailButtonBackground.Transparent;

    /// <summary>
    /// Tooltips appear only on the collapsed rail, which Resolve returns with labels hidden.
    /// </summary>
    public static bool ShowsRailToolTip(bool expanded) => !expanded;
    // 窗口宽度超过默认展开阈值时默认展开。
    public static bool DefaultExpanded(double windowWidth) => windowWidth > DefaultExpandedMinWindowWidth;

    // 解析导航轨状态：始终为收起态，不可切换。
    public static AiNavRailState Resolve(double windowWidth, bool? storedExpanded) =>
        new(CollapsedWidth, false, false, false);
}

// 导航项的视觉信号（不含几何）。
public static class AiNavRailVisuals
{
    public const double AccountAvatarBrightness = 1.35;

    public static double TitleBarLeftInset(bool isFullscreen) =>
        isFullscreen ? 16 : 104;

    /// <summary>
    /// −88 equals 16 − 104, the difference between the two title-bar insets above.
    /// </summary>
    public static double TabStripFullscreenOffset(bool isFullscreen) =>
        isFullscreen ? -88 : 0;

    /// <summary>
    /// Icons that are neither selected nor hovered or focused drop to the 0.72 collapsed opacity;
    /// otherwise they are fully opaque.
    /// </summary>
    public static double RailIconOpacity(bool selected, bool hoverOrFocus) =>
        selected || hoverOrFocus ? 1 : AiNavRailLayout.CollapsedIconOpacity;
}

/*
 * Builds the header controls of a DIY layout panel. It produces a group-linkage badge button that
 * opens a grid of group choices, and a tab strip. The strip shows one of four things: a plain
 * title, a row of tab headers, a single collapsed tab with a drop-down menu, or a fixed overflow
 * tab bar for pinned navigation panels. CreateTabStripWithDrag rebuilds its content through a
 * RefreshTabHeaders closure. It hands that closure back to the caller and also reruns it when the
 * host width crosses the collapse threshold. Dragging, tab activation and group syncing go through
 * caller-supplied callbacks. The shown code writes to the node only its GroupName and GroupType,
 * from the group picker. Collapse decisions use tab widths measured with FormattedText, not widths
 * taken from layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// 面板头部构建器：负责构建单面板/多标签头部 UI，包括标签栏、联动分组徽标、拖拽区域等。
/// </summary>
internal static class DiyPanelHeaderBuilder
{
    /// <summary>
    /// Horizontal padding keys for tab headers: primary navigation tabs use the extra-small padding
    /// and all other presentations the small one, applied left and right in BuildPanelTabHeader.
    /// </summary>
    private static readonly string ModulePrimaryTabHorizontalPaddingMetricKey = GalvaRia.UI.ComponentMetricKeys.PaddingXs;
    private static readonly string ModuleSecondaryTabHorizontalPaddingMetricKey = GalvaRia.UI.ComponentMetricKeys.PaddingSm;
    /// <summary>
    /// A metric expression that combines PaddingSm with an offset of -0.5. The group popup border
    /// uses it as its top and bottom padding.
    /// </summary>
    private static readonly string GroupPopupVerticalPaddingMetric = $"{GalvaRia.UI.ComponentMetricKeys.PaddingSm} + -0.5";

    /// <summary>
    /// One entry handed to FxOverflowTabBar as ItemsSource. Title is the DisplayMemberPath.
    /// IsActive is fixed when the items are built, so each refresh builds a new array.
    /// </summary>
    private sealed record FixedNavigationTabItem(
        string Title,
        string? BadgeText,
        string? BadgeBrushKey,
        bool IsActive);
    /// <summary>
    /// Shared 12-unit size for compact glyphs: the badge texts, the help icon and the drop-down
    /// arrow.
    /// </summary>
    private const double CompactBadgeLineHeight = 12;
    private const double ModulePrimaryTabHeaderHeight = 22;
    private const double ModulePrimaryTabHeaderCornerRadius = 4;
    private const double ModulePrimaryTabMinWidth = 40;
    private const double ModulePrimaryTabGap = 0;
    /// <summary>
    /// Width that one separator takes between tabs. BuildModulePrimaryTabSeparator makes a 1-unit
    /// line with a margin of 4 on each side, so 1 + 4 + 4 = 9. MeasureExpandedTabStripWidth adds
    /// this per gap, so the two must stay in step.
    /// </summary>
    private const double ModulePrimaryTabSeparatorSlotWidth = 9;
    private const double ModulePrimaryTabStripLeftOffset = 4;
    private const double ModuleSecondaryTabStripLeftOffset = 4;
    private const double FixedModulePrimaryTabBarLeftMargin = -8;
    private const double DefaultTabStripLeftOffset = 0;
    private const double CollapsedTabDropDownButtonWidth = 20;
    /// <summary>
    /// Collapse and expand use different gaps, which gives hysteresis; see ShouldCollapseTabStrip
    /// for the worked thresholds.
    /// </summary>
    private const double TabStripCollapseSafeGap = 4;
    private const double TabStripExpandSafeGap = 16;
    private const double GroupPopupWidth = 156;
    private const double GroupPopupContentWidth = 132;
    /// <summary>
    /// Group popup sizing: the two-row values are used when there are more than GroupItemColumns
    /// choices, the one-row values otherwise.
    /// </summary>
    private const double GroupSectionTwoRowsHeight = 89;
    private const double GroupSectionOneRowHeight = 61;
    private const double GroupSectionHeaderHeight = 25;
    private const double GroupItemsTwoRowsContentHeight = 48;
    private const double GroupItemsTwoRowsHeight = 56;
    private const double GroupItemsOneRowHeight = 28;
    /// <summary>
    /// Number of group choices per row. BuildGroupItemsPanel also hard-codes five "20" column
    /// definitions, so changing this value means changing that string too.
    /// </summary>
    private const int GroupItemColumns = 5;
    private const double GroupItemSize = 20;
    private const double GroupItemInnerSize = 16;
    /// <summary>
    /// Sentinel stored in Border.Tag for the "no group" choice. HighlightSelectedGroup compares
    /// tags against it, so a real group name equal to this text would be treated as "no group".
    /// </summary>
    private const string NoGroupItemTag = "__no-group__";
    private const string NoGroupBrushKey = "Brush.Gray5";
    /// <summary>
    /// Minimum width given to a header whose display title is empty or whitespace, so an untitled
    /// panel still has a surface to grab for dragging.
    /// </summary>
    private const double HeaderlessDragHandleMinWidth = 48;

    /// <summary>
    /// 创建联动分组徽标按钮，用于面板头部标识绑定的分组状态。
    /// </summary>
    public static Avalonia.Controls.Border CreateGroupLinkageBadge(
        DiyLayoutNode node,
        Control tabsPanel,
        Action refreshTabHeaders,
        PanelHeaderState panelHeaderState,
        Action<DiyLayoutNode> syncGroupState,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush> getGroupBrush)
    {
        // Placeholder glyph shown inside the badge while the node has no group name.
        var emptyText = new GalvaRia.UI.FxTextBlock
        {
            Text = "-",
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        GalvaRia.UI.TextBlockExtension.SetFontSizeKey(emptyText, GalvaRia.UI.FontKeys.Smallest);
        // The line height is read from the theme font table inside the callback, so it is set
        // again whenever the Height12 token is rebound.
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(emptyText, () =>
        {
            emptyText.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height12];
        }, GalvaRia.UI.LineHeightKeys.Height12);
        emptyText.Bind(
            TextBlock.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextHover"));
        // Shows the node's group name on the group-colored badge background. Its text is refreshed
        // in RefreshGroupBadgeSurface.
        var groupText = new GalvaRia.UI.FxTextBlock
        {
            Text = node.GroupName,
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        groupText.Bind(
            TextBlock.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.IconOnColor"));
        GalvaRia.UI.TextBlockExtension.SetFontSizeKey(groupText, GalvaRia.UI.FontKeys.Smallest);
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(groupText, () =>
        {
            groupText.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height12];
        }, GalvaRia.UI.LineHeightKeys.Height12);
        // Both grids are created once. The badge swaps its Child between them instead of creating
        // new text each time the group changes.
        var emptyGlyphGrid = new GalvaRia.UI.FxGrid();
        emptyGlyphGrid.Children.Add(emptyText);
        var groupValueGrid = new GalvaRia.UI.FxGrid();
        groupValueGrid.Children.Add(groupText);
        // The initial child is chosen from node.GroupName at build time. The background stays
        // unset until RefreshGroupBadgeSurface runs.
        var badge = new GalvaRia.UI.FxBorder
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = string.IsNullOrEmpty(node.GroupName) ? emptyGlyphGrid : groupValueGrid,
        };
        GalvaRia.UI.ThemeMetricExtension.SetCornerRadiusMetric(badge, GalvaRia.UI.ComponentMetricKeys.RadiusXs);
        // Outer 20x20 hit area around the 16x16 badge. Visibility is taken from
        // panelHeaderState.ShowGroupButton only here, at creation.
        var button = new GalvaRia.UI.FxBorder
        {
            Width = 20,
            Height = 20,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            BorderBrush = getThemeBrush("Brush.Border04"),
            Child = badge,
            IsVisible = panelHeaderState.ShowGroupButton,
        };
        GalvaRia.UI.ThemeMetricExtension.SetMarginMetrics(button,
            GalvaRia.UI.ComponentMetricKeys.MarginNone,
            GalvaRia.UI.ComponentMetricKeys.MarginNone,
            PanelHeaderActionButtonFactory.AdjacentActionGapMarginMetric,
            GalvaRia.UI.ComponentMetricKeys.MarginNone);
        GalvaRia.UI.ThemeMetricExtension.SetCornerRadiusMetric(button, GalvaRia.UI.ComponentMetricKeys.RadiusXs);
        GalvaRia.UI.ThemeMetricExtension.SetBorderThicknessMetric(button, GalvaRia.UI.ComponentMetricKeys.BorderSm);
        ToolTip.SetTip(button, "设置联动分组");
        // Light dismiss closes the popup on an outside click. Placement is below whatever target
        // OpenPopup sets.
        var popup = new GalvaRia.UI.FxPopup
        {
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            WindowManagerAddShadowHint = false,
            HorizontalOffset = -78,
            VerticalOffset = 4,
        };
        // Runs after a group item has already written GroupName and GroupType to the node. The
        // callback syncs that state outward, repaints the badge, rebuilds the tab headers, forces
        // redraws and closes the popup. syncGroupState must come first so the refreshed visuals
        // match the synced state.
        var popupContent = BuildGroupPopupContent(node, () =>
        {
            syncGroupState(node);
            RefreshGroupBadgeSurface();
            refreshTabHeaders();
            badge.InvalidateVisual();
            button.InvalidateVisual();
            tabsPanel.InvalidateVisual();
            popup.IsOpen = false;
        }, getThemeBrush, getGroupBrush);
        var popupBorder = new GalvaRia.UI.FxBorder
        {
            ClipToBounds = true,
            Width = GroupPopupWidth,
            Child = popupContent,
        };
        popupBorder.SetBackgroundKey("Brush.SurfaceTertiary");
        popupBorder.SetBorderBrushKey("Brush.Border12");
        GalvaRia.UI.ThemeMetricExtension.SetCornerRadiusMetric(popupBorder, GalvaRia.UI.ComponentMetricKeys.RadiusMd);
        GalvaRia.UI.ThemeMetricExtension.SetPaddingMetrics(popupBorder,
            GalvaRia.UI.ComponentMetricKeys.PaddingNone,
            GroupPopupVerticalPaddingMetric,
            GalvaRia.UI.ComponentMetricKeys.PaddingNone,
            GroupPopupVerticalPaddingMetric);
        GalvaRia.UI.ThemeMetricExtension.SetBorderThicknessMetric(popupBorder, GalvaRia.UI.ComponentMetricKeys.BorderXs);
        GalvaRia.UI.ThemeMetricExtension.SetShadowMetrics(popupBorder,
            "ShadowLgColor",
            GalvaRia.UI.ComponentMetricKeys.ShadowLgOffsetY,
            GalvaRia.UI.ComponentMetricKeys.ShadowLgBlur,
            0,
            0);
        popup.Child = popupBorder;
        // Registers an overflow-menu action for this button. Its label is the current tooltip
        // text, with the same default text as a fallback, and choosing it opens the popup anchored
        // to the overflow entry.
        PanelHeaderOverflowActionHost.SetAction(button, new PanelHeaderOverflowAction(
            () => ToolTip.GetTip(button)?.ToString() ?? "设置联动分组",
            OpenPopupFromOverflow,
            null));

        // Opens the popup anchored to the button. The press is marked handled so routed handlers
        // further up, such as a drag surface, do not also react.
        button.PointerPressed += (_, e) =>
        {
            OpenPopup(button);
            e.Handled = true;
        };

        // When the header has no content, the badge keeps the state chosen at construction until a
        // group is selected.
        if (panelHeaderState.HasContent)
        {
            RefreshGroupBadgeSurface();
        }

        return button;

        // Syncs the badge with node.GroupName. With no group, the badge is transparent, shows the
        // placeholder and the button gets a theme border. With a group such as "A", the badge is
        // filled with getGroupBrush("A"), shows "A" and the button border becomes transparent.
        void RefreshGroupBadgeSurface()
        {
            var hasGroup = !string.IsNullOrEmpty(node.GroupName);
            emptyText.IsVisible = !hasGroup;
            groupText.IsVisible = hasGroup;
            groupText.Text = node.GroupName;
            if (!hasGroup)
            {
                badge.Background = Brushes.Transparent;
                badge.Child = emptyGlyphGrid;
                button.Background = Brushes.Transparent;
                button.BorderBrush = getThemeBrush("Brush.Border04");
                groupText.Foreground = getThemeBrush("Brush.TextHover");
            }
            else
            {
                var groupBrush = getGroupBrush(node.GroupName);
                badge.Child = groupValueGrid;
                badge.Background = groupBrush;
                button.Background = Brushes.Transparent;
                button.BorderBrush = Brushes.Transparent;
                groupText.Foreground = getThemeBrush("Brush.IconOnColor");
            }
        }

        // Adapter with the Action<Control> shape that PanelHeaderOverflowAction expects. It opens
        // the popup at the control the overflow menu supplies.
        void OpenPopupFromOverflow(Control placementTarget)
        {
            OpenPopup(placementTarget);
        }

        // The selection highlight is recomputed on every open, because the node's group may have
        // changed since the items were built. PlacementTarget is reassigned each time so one popup
        // can anchor either to the button or to an overflow entry.
        void OpenPopup(Control placementTarget)
        {
            HighlightSelectedGroup(popupContent, node, getThemeBrush, getGroupBrush);
            popup.PlacementTarget = placementTarget;
            popup.IsOpen = true;
        }
    }

    /// <summary>
    /// 创建面板标签栏，包含多标签切换、拖拽和展开/折叠处理。
    /// </summary>
    public static Control CreateTabStripWithDrag(
        DiyLayoutNode node,
        Action<int> activateTab,
        Action<int> closeTab,
        Func<bool> isDockDragActive,
        Action<DiyDockDragPayload, PixelPoint> beginDockedPanelDrag,
        Func<PixelPoint, bool> updateDockedPanelDrag,
        Action<DiyDockDragPayload, PixelPoint> endDockedPanelDrag,
        out Action refreshHeaders)
    {
        // Written by RefreshTabHeaders and read by the SizeChanged handler, so width changes are
        // ignored while the fixed tab bar is showing.
        bool usesFixedNavigationTabBar = false;
        // Outer container that the caller places. Its children are replaced on every refresh,
        // while the viewport and strip below are reused.
        var host = new GalvaRia.UI.FxGrid
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Clipping wrapper for the expanded strip, so tabs wider than the host are cut off instead
        // of overflowing.
        var viewport = new GalvaRia.UI.FxBorder
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Row of tab headers and separators. It is cleared and refilled by RefreshTabHeaders.
        var strip = new GalvaRia.UI.FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = ModulePrimaryTabGap,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };
        viewport.Child = strip;
        // Whether the last tab-strip render was collapsed. It stays null until a non-fixed render
        // sets it, and null counts as "not collapsed" when deciding. Comparing the bool result
        // with null is always unequal, so the first resize in that state triggers a refresh.
        bool? renderedCollapsed = null;

        // Rebuilds only when the collapse decision differs from what is rendered, so ordinary
        // width changes do not recreate the headers.
        host.SizeChanged += (_, _) =>
        {
            if (!ShouldHandleTabStripResize(usesFixedNavigationTabBar))
            {
                return;
            }

            // Example: tabs that measure 200 wide while expanded collapse once 200 > width + 4,
            // which means a width below 196. Once collapsed, they expand again only when the width
            // reaches 216 (200 + 16). Widths from 196 to 215 keep the current state, which avoids
            // flicker.
            if (ShouldCollapseTabStrip(node, Math.Max(0, host.Bounds.Width), renderedCollapsed ?? false) != renderedCollapsed)
            {
                RefreshTabHeaders();
            }
        };

        // Checks cases in this order: fixed navigation bar for pinned nodes, plain title when
        // there are no tabs, the collapsed single header, then the full strip. Each earlier case
        // returns before the later ones.
        void RefreshTabHeaders()
        {
            // A left margin is applied only for a positive offset; otherwise any earlier margin is
            // reset to zero.
            var leftOffset = ResolveTabStripLeftOffset(node);
            host.Margin = leftOffset > 0
                ? new Thickness(leftOffset, 0, 0, 0)
                : new Thickness(0);
            host.Children.Clear();
            var fixedTabBarVariant = ResolveFixedNavigationTabBarVariant(node);
            usesFixedNavigationTabBar = fixedTabBarVariant.HasValue;
            if (fixedTabBarVariant.HasValue)
            {
                host.Children.Add(BuildFixedNavigationTabBar(node, activateTab, fixedTabBarVariant.Value));
                return;
            }

            // A panel with no tabs shows its title, and dragging that title moves the whole panel.
            if (node.Tabs.Count == 0)
            {
                renderedCollapsed = false;
                host.Children.Add(BuildPanelTitleHeader(node.Title, dragTarget =>
                {
                    SetupDragHandle(dragTarget, DiyDockDragPayload.Panel(node));
                }));
                return;
            }

            strip.Children.Clear();
            strip.Spacing = ModulePrimaryTabGap;
            // Before the first layout host.Bounds.Width is 0. ShouldCollapseTabStrip returns false
            // for that, so the first build is always expanded, and SizeChanged collapses it later
            // if needed.
            if (ShouldCollapseTabStrip(node, Math.Max(0, host.Bounds.Width), renderedCollapsed ?? false))
            {
                renderedCollapsed = true;
                // Clamped so an ActiveTabIndex outside the tab list still picks an existing tab to
                // show.
                var activeIdx = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
                var collapsedPayload = node.Tabs.Count > 1
                    ? DiyDockDragPayload.Tab(node, activeIdx)
                    : DiyDockDragPayload.Panel(node);
                // Tabs that cannot move get a no-op, so no drag handlers are attached to their
                // surface.
                var collapsedDragAction = node.Tabs[activeIdx].CanMove
                    ? (Action<Control>)(control => SetupDragHandle(control, collapsedPayload))
                    : _ => { };
                host.Children.Add(BuildCollapsedTabHeader(node, activeIdx, collapsedDragAction, activateTab));
                return;
            }

            renderedCollapsed = false;
            // tabIndex is copied inside the loop so each closure captures its own index, not the
            // shared loop variable.
            for (var i = 0; i < node.Tabs.Count; i++)
            {
                var tabIndex = i;
                var tab = node.Tabs[tabIndex];
                // With several tabs, dragging a header moves just that tab. With a single tab,
                // dragging moves the whole panel.
                var payload = node.Tabs.Count > 1
                    ? DiyDockDragPayload.Tab(node, tabIndex)
                    : DiyDockDragPayload.Panel(node);
                var dragTarget = tab.CanMove
                    ? (Action<Control>)(control => SetupDragHandle(control, payload))
                    : _ => { };
                // Separators go only between tabs, not before the first one. This matches the
                // count used in MeasureExpandedTabStripWidth.
                if (tabIndex > 0)
                {
                    strip.Children.Add(BuildModulePrimaryTabSeparator());
                }

                strip.Children.Add(BuildPanelTabHeader(node, tabIndex, tab, dragTarget, activateTab));
            }

            // The viewport is re-added after host.Children.Clear(); the strip stays its child
            // across refreshes.
            host.Children.Add(viewport);
        }

        // Builds once now, then gives the caller the same closure. The caller must call it after
        // changing the node's tabs, active index or pinned state.
        RefreshTabHeaders();
        refreshHeaders = RefreshTabHeaders;
        return host;

        // Attaches a press-move-release drag recognizer to one control. Each call keeps its own
        // isDown, isDragging and press position in the closures. A docked drag starts only after
        // the pointer moves 5 units, so a simple click never reaches the drag callbacks.
        void SetupDragHandle(Control dragTarget, DiyDockDragPayload payload)
        {
            var isDown = false;
            var isDragging = false;
            var pressPos = new Point();

            dragTarget.PointerPressed += (_, e) =>
            {
                // Only a left-button press starts tracking, and not while another dock drag is
                // already running. Capturing the pointer keeps move and release events coming to
                // this control even after the pointer leaves it.
                if (e.GetCurrentPoint(dragTarget).Properties.IsLeftButtonPressed && !isDockDragActive())
                {
                    isDown = true;
                    isDragging = false;
                    pressPos = e.GetPosition(dragTarget);
                    e.Pointer.Capture(dragTarget);
                    e.Handled = true;
                }
            };
            dragTarget.PointerMoved += (_, e) =>
            {
                if (!isDown)
                {
                    return;
                }

                var cur = e.GetPosition(dragTarget);
                if (!isDragging)
                {
                    // The threshold is checked per axis: a move of (3, 4) starts nothing, while
                    // (5, 0) starts the drag. Positions are converted to screen pixels because the
                    // drag callbacks work in PixelPoint.
                    if (Math.Abs(cur.X - pressPos.X) >= 5 || Math.Abs(cur.Y - pressPos.Y) >= 5)
                    {
                        isDragging = true;
                        beginDockedPanelDrag(payload, dragTarget.PointToScreen(cur));
                    }
                }
                else
                {
                    // While dragging, each move reports the screen point. When the callback
                    // returns true the cursor becomes the No symbol; otherwise the cursor is
                    // cleared.
                    var accepted = updateDockedPanelDrag(dragTarget.PointToScreen(cur));
                    dragTarget.Cursor = accepted ? new Cursor(StandardCursorType.No) : null;
                }
            };
            // Release always clears the pressed state, the capture and the cursor. The end
            // callback runs only if the threshold had been crossed, so a tap that never moved far
            // enough ends nothing.
            dragTarget.PointerReleased += (_, e) =>
            {
                if (!isDown)
                {
                    return;
                }

                isDown = false;
                e.Pointer.Capture(null);
                dragTarget.Cursor = null;
                if (isDragging)
                {
                    isDragging = false;
                    endDockedPanelDrag(payload, dragTarget.PointToScreen(e.GetPosition(dragTarget)));
                }
            };
        }
    }

    /// <summary>
    /// The fixed navigation bar path never consults the collapse decision, so size changes are
    /// ignored while it is showing.
    /// </summary>
    private static bool ShouldHandleTabStripResize(bool usesFixedNavigationTabBar)
    {
        return !usesFixedNavigationTabBar;
    }

    /// <summary>
    /// Evaluates the collapse rule as if the strip were currently expanded, so it uses the collapse
    /// gap.
    /// </summary>
    private static bool ShouldCollapseTabStrip(DiyLayoutNode node, double availableWidth)
    {
        return ShouldCollapseTabStrip(node, availableWidth, isCurrentlyCollapsed: false);
    }

    /// <summary>
    /// A strip with zero or one tab, or with no positive width, never collapses. Otherwise the
    /// expanded width is compared against the available width plus a gap that depends on the
    /// current state, as traced at the SizeChanged handler.
    /// </summary>
    private static bool ShouldCollapseTabStrip(DiyLayoutNode node, double availableWidth, bool isCurrentlyCollapsed)
    {
        if (node.Tabs.Count <= 1 || availableWidth <= 0)
        {
            return false;
        }

        var expandedWidth = MeasureExpandedTabStripWidth(node);
        return isCurrentlyCollapsed
            ? availableWidth < expandedWidth + TabStripExpandSafeGap
            : expandedWidth > availableWidth + TabStripCollapseSafeGap;
    }

    /// <summary>
    /// Sums each header's estimated width plus one 9-unit separator slot per gap. Example: three
    /// tabs of 60 give 60 × 3 + 9 × 2 = 198.
    /// </summary>
    private static double MeasureExpandedTabStripWidth(DiyLayoutNode node)
    {
        double width = 0;
        for (var i = 0; i < node.Tabs.Count; i++)
        {
            if (i > 0)
            {
                width += ModulePrimaryTabSeparatorSlotWidth;
            }

            width += MeasurePanelTabHeaderWidth(node, i);
        }

        return width;
    }

    /// <summary>
    /// Estimates one header as title width, plus badge width and 4 when a badge exists, plus 16,
    /// clamped to the range 40–220. This matches BuildPanelTabHeader's MinWidth and MaxWidth.
    /// Example: a 30-wide title with no badge gives 46; a 10-wide title gives 26, which rises to
    /// 40.
    /// </summary>
    private static double MeasurePanelTabHeaderWidth(DiyLayoutNode node, int index)
    {
        var tab = node.Tabs[index];
        var title = ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, tab));
        var titleWidth = MeasureTabTitleWidth(title);
        var badgeWidth = string.IsNullOrEmpty(tab.BadgeText)
            ? 0
            : MeasureTabTitleWidth(tab.BadgeText) + 4;
        var preferredWidth = titleWidth + badgeWidth + 16;
        return Math.Min(220, Math.Max(ModulePrimaryTabMinWidth, preferredWidth));
    }

    /// <summary>
    /// Measures text with the theme's default font family at the normal font size, including
    /// trailing whitespace. A null title is measured as an empty string.
    /// </summary>
    private static double MeasureTabTitleWidth(string? title)
    {
        var formattedText = new FormattedText(
            title ?? string.Empty,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(GalvaRia.UI.Themes.Fonts.DefaultFontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
            GalvaRia.UI.Themes.Fonts[GalvaRia.UI.FontKeys.Normal],
            Brushes.Transparent);
        return formattedText.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// If any tab is primary navigation, the primary offset wins, even in a mixed list. If every
    /// tab is secondary navigation, the secondary offset is used. No tabs, or any other mix, gives
    /// the default offset of 0.
    /// </summary>
    private static double ResolveTabStripLeftOffset(DiyLayoutNode node)
    {
        if (node.Tabs.Count == 0)
        {
            return DefaultTabStripLeftOffset;
        }

        if (node.Tabs.Any(tab => tab.HeaderPresentation == DiyPanelTabHeaderPresentation.ModulePrimaryNavigation))
        {
            return ModulePrimaryTabStripLeftOffset;
        }

        if (node.Tabs.All(tab => tab.HeaderPresentation == DiyPanelTabHeaderPresentation.ModuleSecondaryNavigation))
        {
            return ModuleSecondaryTabStripLeftOffset;
        }

        return DefaultTabStripLeftOffset;
    }

    /// <summary>
    /// Only pinned nodes whose tabs all share one navigation presentation get a fixed bar.
    /// Enumerable.All is true for an empty list, so a pinned node with no tabs gets the primary
    /// fixed variant.
    /// </summary>
    private static GalvaRia.UI.FxOverflowTabBarVariant? ResolveFixedNavigationTabBarVariant(DiyLayoutNode node)
    {
        if (!node.IsPinned)
        {
            return null;
        }

        if (node.Tabs.All(tab => tab.HeaderPresentation == DiyPanelTabHeaderPresentation.ModulePrimaryNavigation))
        {
            return GalvaRia.UI.FxOverflowTabBarVariant.ModulePrimaryNavigationFixed;
        }

        if (node.Tabs.All(tab => tab.HeaderPresentation == DiyPanelTabHeaderPresentation.ModuleSecondaryNavigation))
        {
            return GalvaRia.UI.FxOverflowTabBarVariant.ModuleSecondaryNavigationFixed;
        }

        return null;
    }

    private static GalvaRia.UI.FxOverflowTabBar BuildFixedNavigationTabBar(
        DiyLayoutNode node,
        Action<int> activateTab,
        GalvaRia.UI.FxOverflowTabBarVariant variant)
    {
        // IsActive compares against the raw ActiveTabIndex, while SelectedIndex below clamps it
        // into range. An empty list gives SelectedIndex -1.
        var items = node.Tabs
            .Select((tab, index) => new FixedNavigationTabItem(
                ResolveTabHeaderTitle(node, tab),
                tab.BadgeText,
                tab.BadgeBrushKey,
                index == node.ActiveTabIndex))
            .ToArray();

        var tabBar = new GalvaRia.UI.FxOverflowTabBar
        {
            Variant = variant,
            ItemsSource = items,
            DisplayMemberPath = nameof(FixedNavigationTabItem.Title),
            SelectedIndex = items.Length == 0 ? -1 : Math.Clamp(node.ActiveTabIndex, 0, items.Length - 1),
            OverflowText = "更多",
            UseSelectedOverflowText = true,
            AllowFullCollapse = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = variant == GalvaRia.UI.FxOverflowTabBarVariant.ModulePrimaryNavigationFixed
                ? new Thickness(FixedModulePrimaryTabBarLeftMargin, 0, 0, 0)
                : new Thickness(0),
        };

        // Only the primary fixed variant gets custom item content, and its overflow item factory
        // returns null for every item.
        if (variant == GalvaRia.UI.FxOverflowTabBarVariant.ModulePrimaryNavigationFixed)
        {
            tabBar.ItemContentFactory = CreateFixedModulePrimaryTabContent;
            tabBar.OverflowItemContentFactory = _ => null;
        }

        // The handler is attached after SelectedIndex was set in the initializer, so that initial
        // value does not call activateTab. Later selections activate only a real index that
        // differs from the node's current one.
        tabBar.SelectionChanged += (_, _) =>
        {
            var selectedIndex = tabBar.SelectedIndex;
            if (selectedIndex >= 0 && selectedIndex != node.ActiveTabIndex)
            {
                activateTab(selectedIndex);
            }
        };

        return tabBar;
    }

    /// <summary>
    /// Returns null for anything that is not a FixedNavigationTabItem with badge text. Only badged
    /// items get this title-plus-badge row, and its badge uses a smaller font when the item is
    /// inactive.
    /// </summary>
    private static Control? CreateFixedModulePrimaryTabContent(object value)
    {
        if (value is not FixedNavigationTabItem item || string.IsNullOrEmpty(item.BadgeText))
        {
            return null;
        }

        var row = new GalvaRia.UI.FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        row.SetSpacingMetric(GalvaRia.UI.ComponentMetricKeys.GapXs);

        var title = new TextBlock
        {
            Text = item.Title,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        };
        title.SetFontSizeKey(GalvaRia.UI.FontKeys.Normal);
        title.BindForegroundBrush(item.IsActive ? "Brush.TextPrimary" : "Brush.TextSecondary");
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(title, () =>
        {
            title.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height16];
        }, GalvaRia.UI.LineHeightKeys.Height16);
        row.Children.Add(title);

        var badge = new TextBlock
        {
            Text = item.BadgeText,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        };
        badge.SetFontSizeKey(item.IsActive ? GalvaRia.UI.FontKeys.Smallest : GalvaRia.UI.FontKeys.Xxs);
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(badge, () =>
        {
            badge.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height12];
        }, GalvaRia.UI.LineHeightKeys.Height12);
        badge.BindForegroundBrush(item.BadgeBrushKey);
        row.Children.Add(badge);
        return row;
    }

    /// <summary>
    /// Builds the popup body as one section. The "no group" sentinel comes first, followed by the
    /// common group names, so the grid holds one more cell than UsualGroups has.
    /// </summary>
    private static StackPanel BuildGroupPopupContent(
        DiyLayoutNode node,
        Action onGroupSelected,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush> getGroupBrush)
    {
        var root = new GalvaRia.UI.FxStackPanel();
        root.SetSpacingMetric(GalvaRia.UI.ComponentMetricKeys.PaddingNone);
        root.Children.Add(BuildGroupSection(
            "分组联动",
            "同一分组内的组件会一起跟随合约和账户联动",
            new[] { NoGroupItemTag }.Concat(GalvaRia.Interface.DiyPage.DiyGroupNameHelper.UsualGroups).ToArray(),
            node,
            onGroupSelected,
            getThemeBrush,
            getGroupBrush));
        return root;
    }

    /// <summary>
    /// The section height switches to the two-row value as soon as there are more than
    /// GroupItemColumns names, for example at 6 names.
    /// </summary>
    private static Control BuildGroupSection(
        string title,
        string toolTip,
        IReadOnlyList<string> groupNames,
        DiyLayoutNode node,
        Action onGroupSelected,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush> getGroupBrush)
    {
        var section = new GalvaRia.UI.FxStackPanel
        {
            Width = GroupPopupWidth,
            Height = groupNames.Count > GroupItemColumns ? GroupSectionTwoRowsHeight : GroupSectionOneRowHeight,
        };
        section.Children.Add(BuildGroupSectionHeader(title, toolTip));
        section.Children.Add(BuildGroupItemsPanel(groupNames, node, onGroupSelected, getThemeBrush, getGroupBrush));
        return section;
    }

    /// <summary>
    /// Title text next to a help icon that carries the explanatory tooltip, inside a fixed-height
    /// padded border.
    /// </summary>
    private static Control BuildGroupSectionHeader(string title, string toolTip)
    {
        var header = new GalvaRia.UI.FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.SetSpacingMetric(GalvaRia.UI.ComponentMetricKeys.GapXs);

        var text = new GalvaRia.UI.FxTextBlock
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center,
        };
        GalvaRia.UI.TextBlockExtension.SetFontSizeKey(text, GalvaRia.UI.FontKeys.Smaller);
        text.Bind(
            TextBlock.FontFamilyProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(GalvaRia.UI.FontKeys.Family));
        text.Bind(
            TextBlock.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextSecondary"));
        header.Children.Add(text);

        var help = new GalvaRia.UI.GalvaRiaIcon
        {
            IconKey = GalvaRia.UI.FigmaIconKeys.CommonHelp24,
            FillColorKey = "Brush.IconSecondary",
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(help, toolTip);
        header.Children.Add(help);

        var headerBorder = new GalvaRia.UI.FxBorder
        {
            Height = GroupSectionHeaderHeight,
            Child = header,
        };
        GalvaRia.UI.ThemeMetricExtension.SetPaddingMetrics(headerBorder,
            GalvaRia.UI.ComponentMetricKeys.PaddingLg,
            GalvaRia.UI.ComponentMetricKeys.PaddingXs,
            GalvaRia.UI.ComponentMetricKeys.PaddingLg,
            GalvaRia.UI.ComponentMetricKeys.PaddingXs);
        return headerBorder;
    }

    /// <summary>
    /// rowCount is ceil(n / 5), with at least 1. Example: 8 names give 2 rows; item 7 lands at row
    /// 7 / 5 = 1, column 7 % 5 = 2. The heights only distinguish one row from more than one, so 11
    /// or more names add a third row definition without any height change.
    /// </summary>
    private static Control BuildGroupItemsPanel(
        IReadOnlyList<string> groupNames,
        DiyLayoutNode node,
        Action onGroupSelected,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush> getGroupBrush)
    {
        var rowCount = Math.Max(1, (int)Math.Ceiling(groupNames.Count / (double)GroupItemColumns));
        var grid = new GalvaRia.UI.FxGrid
        {
            Width = GroupPopupContentWidth,
            Height = rowCount > 1 ? GroupItemsTwoRowsContentHeight : GroupItemSize,
            ColumnDefinitions = new ColumnDefinitions("20,20,20,20,20"),
            RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("20", rowCount))),
        };
        grid.SetGridSpacingMetric(GalvaRia.UI.ComponentMetricKeys.GapSm, GalvaRia.UI.ComponentMetricKeys.GapSm);

        for (var i = 0; i < groupNames.Count; i++)
        {
            var groupName = groupNames[i];
            var isNoGroup = groupName == NoGroupItemTag;
            var item = CreateGroupItem(groupName, node, onGroupSelected, getThemeBrush, getGroupBrush, isNoGroup);
            Grid.SetRow(item, i / GroupItemColumns);
            Grid.SetColumn(item, i % GroupItemColumns);
            grid.Children.Add(item);
        }

        var itemsBorder = new GalvaRia.UI.FxBorder
        {
            Height = rowCount > 1 ? GroupItemsTwoRowsHeight : GroupItemsOneRowHeight,
            Child = grid,
        };
        GalvaRia.UI.ThemeMetricExtension.SetPaddingMetrics(itemsBorder,
            GalvaRia.UI.ComponentMetricKeys.PaddingLg,
            GalvaRia.UI.ComponentMetricKeys.PaddingSm,
            GalvaRia.UI.ComponentMetricKeys.PaddingLg,
            GalvaRia.UI.ComponentMetricKeys.PaddingSm);
        return itemsBorder;
    }

    /// <summary>
    /// Repaints selection state in place. Every Border under the popup whose Tag is a string is
    /// treated as a group item: its inner label gets its group brush again and its outer border
    /// becomes brand-colored only for the node's current choice.
    /// </summary>
    private static void HighlightSelectedGroup(StackPanel groupPopupContent, DiyLayoutNode node, Func<string, IBrush?> getThemeBrush, Func<string, IBrush> getGroupBrush)
    {
        foreach (var border in groupPopupContent.GetVisualDescendants().OfType<Border>())
        {
            if (border.Tag is not string groupName)
            {
                continue;
            }

            var isNoGroup = groupName == NoGroupItemTag;
            var isSelected = isNoGroup ? IsNoGroupSelected(node) : IsSelectedGroup(node, groupName);
            if (border.Child is Border label)
            {
                label.Background = isNoGroup ? GetNoGroupBrush(getThemeBrush) : getGroupBrush(groupName);
            }

            border.BorderBrush = getThemeBrush(isSelected ? "Brush.BorderBrand" : "Brush.Transparent");
        }
    }

    /// <summary>
    /// Each choice is an outer 20x20 border, tagged with the group name or the sentinel, around a
    /// 16x16 colored label with centered text ("/" for no group). Its initial border color uses the
    /// same selection rule as HighlightSelectedGroup.
    /// </summary>
    private static Border CreateGroupItem(string groupName, DiyLayoutNode node, Action onGroupSelected, Func<string, IBrush?> getThemeBrush, Func<string, IBrush> getGroupBrush, bool isNoGroup = false)
    {
        var border = new GalvaRia.UI.FxBorder
        {
            Width = GroupItemSize,
            Height = GroupItemSize,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = isNoGroup ? NoGroupItemTag : groupName,
            Background = Brushes.Transparent,
            BorderBrush = getThemeBrush(isNoGroup ? (IsNoGroupSelected(node) ? "Brush.BorderBrand" : "Brush.Transparent") : (IsSelectedGroup(node, groupName) ? "Brush.BorderBrand" : "Brush.Transparent")),
        };
        GalvaRia.UI.ThemeMetricExtension.SetCornerRadiusMetric(border, GalvaRia.UI.ComponentMetricKeys.RadiusSm);
        GalvaRia.UI.ThemeMetricExtension.SetBorderThicknessMetric(border, GalvaRia.UI.ComponentMetricKeys.BorderSm);
        GalvaRia.UI.ThemeMetricExtension.SetPaddingMetrics(border,
            GalvaRia.UI.ComponentMetricKeys.PaddingXxs,
            GalvaRia.UI.ComponentMetricKeys.PaddingXxs,
            GalvaRia.UI.ComponentMetricKeys.PaddingXxs,
            GalvaRia.UI.ComponentMetricKeys.PaddingXxs);

        var label = new GalvaRia.UI.FxBorder
        {
            Width = GroupItemInnerSize,
            Height = GroupItemInnerSize,
            ClipToBounds = true,
            Background = isNoGroup ? GetNoGroupBrush(getThemeBrush) : getGroupBrush(groupName),
        };
        GalvaRia.UI.ThemeMetricExtension.SetCornerRadiusMetric(label, GalvaRia.UI.ComponentMetricKeys.RadiusXs);

        var groupText = new GalvaRia.UI.FxTextBlock
        {
            Text = isNoGroup ? "/" : groupName,
            Width = GroupItemInnerSize,
            Height = GroupItemInnerSize,
            IsBold = true,
            BoldFontWeightKey = GalvaRia.UI.FontWeightKeys.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        GalvaRia.UI.TextBlockExtension.SetFontSizeKey(groupText, GalvaRia.UI.FontKeys.Smallest);
        groupText.Bind(
            TextBlock.FontFamilyProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(GalvaRia.UI.FontKeys.Family));
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(groupText, () =>
        {
            groupText.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height16];
        }, GalvaRia.UI.LineHeightKeys.Height16);
        groupText.Bind(
            TextBlock.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(isNoGroup ? "Brush.TextHover" : "Brush.IconOnColor"));

        label.Child = groupText;
        border.Child = label;

        // Writes the choice straight into the node: "no group" clears the name and sets type None,
        // while any other choice stores the name with type FilterTabGroup. Only this item's border
        // is highlighted here; the other items are repainted by HighlightSelectedGroup the next
        // time the popup opens.
        border.PointerPressed += (_, __) =>
        {
            if (isNoGroup)
            {
                node.GroupName = string.Empty;
                node.GroupType = Interface.DiyPage.WidgetGroupType.None;
                label.Background = GetNoGroupBrush(getThemeBrush);
                border.BorderBrush = getThemeBrush("Brush.BorderBrand");
            }
            else
            {
                node.GroupName = groupName;
                node.GroupType = Interface.DiyPage.WidgetGroupType.FilterTabGroup;
                var background = getGroupBrush(groupName);
                label.Background = background;
                border.BorderBrush = getThemeBrush("Brush.BorderBrand");
            }
            onGroupSelected();
        };

        return border;
    }

    /// <summary>
    /// Looks up the gray key through the caller's lookup first, then through the theme brush table,
    /// and falls back to Transparent if neither has it.
    /// </summary>
    private static IBrush GetNoGroupBrush(Func<string, IBrush?> getThemeBrush)
    {
        return getThemeBrush(NoGroupBrushKey)
            ?? (GalvaRia.UI.Themes.Brushes.Contains(NoGroupBrushKey)
                ? GalvaRia.UI.Themes.Brushes[NoGroupBrushKey]
                : Brushes.Transparent);
    }

    /// <summary>
    /// Needs both an ordinal name match and the FilterTabGroup type. A node whose name matches but
    /// whose type differs is not highlighted as that group.
    /// </summary>
    private static bool IsSelectedGroup(DiyLayoutNode node, string groupName)
    {
        return string.Equals(node.GroupName, groupName, StringComparison.Ordinal)
            && node.GroupType == Interface.DiyPage.WidgetGroupType.FilterTabGroup;
    }

    /// <summary>
    /// Looks only at the name, so an empty GroupName counts as "no group" whatever GroupType holds.
    /// </summary>
    private static bool IsNoGroupSelected(DiyLayoutNode node)
    {
        return string.IsNullOrEmpty(node.GroupName);
    }

    /// <summary>
    /// 构建单面板模式下的标题头部（无标签栏时显示面板名称）。
    /// </summary>
    private static Control BuildPanelTitleHeader(string title, Action<Control> attachDrag)
    {
        // A blank display title makes the grid keep HeaderlessDragHandleMinWidth, so there is
        // still something to drag.
        var displayTitle = ResolveDragSurfaceTitle(title);
        var grid = new GalvaRia.UI.FxGrid
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = string.IsNullOrWhiteSpace(displayTitle) ? HeaderlessDragHandleMinWidth : 0,
            ColumnDefinitions = new ColumnDefinitions("*"),
        };

        var textBlock = new GalvaRia.UI.FxTextBlock
        {
            Text = displayTitle,
            Variant = GalvaRia.UI.FxTextBlockVariant.PanelTabTitle,
            IsBold = false,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = Avalonia.Media.TextAlignment.Left,
        };
        GalvaRia.UI.TextBlockExtension.SetFontSizeKey(textBlock, GalvaRia.UI.FontKeys.Normal);
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(textBlock, () =>
        {
            textBlock.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height16];
        }, GalvaRia.UI.LineHeightKeys.Height16);
        textBlock.FontWeight = FontWeight.Normal;
        textBlock.Bind(
            TextBlock.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextSecondary"));
        grid.Children.Add(textBlock);

        // The drag handlers go on the whole stretched grid, not just the text, so the empty space
        // beside the title also starts a panel drag.
        attachDrag(grid);
        return grid;
    }

    /// <summary>
    /// Vertical 1x10 divider with a margin of 4 on each side. Its total width of 9 is the
    /// ModulePrimaryTabSeparatorSlotWidth used in width estimates.
    /// </summary>
    private static Control BuildModulePrimaryTabSeparator()
    {
        var separator = new Avalonia.Controls.Shapes.Line
        {
            Width = 1,
            Height = 10,
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 10),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0),
        };
        separator.BindStrokeBrush("Brush.Border12");
        return separator;
    }

    /// <summary>
    /// Builds one expanded tab header. The active look applies only when the node has more than one
    /// tab; a left click on an inactive tab activates it; and the caller's drag setup is attached
    /// to the same border last.
    /// </summary>
    private static Border BuildPanelTabHeader(
        DiyLayoutNode node,
        int index,
        DiyPanelTabEntry tab,
        Action<Control> attachDrag,
        Action<int> activateTab)
    {
        var isActive = index == node.ActiveTabIndex;
        var shouldShowActiveVisual = isActive && node.Tabs.Count > 1;
        // Every presentation other than primary navigation takes the secondary padding here.
        var isSecondaryHeaderPresentation = tab.HeaderPresentation != DiyPanelTabHeaderPresentation.ModulePrimaryNavigation;
        var title = ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, tab));
        var border = new GalvaRia.UI.FxBorder
        {
            Height = ModulePrimaryTabHeaderHeight,
            MinWidth = ModulePrimaryTabMinWidth,
            MaxWidth = 220,
            CornerRadius = new CornerRadius(ModulePrimaryTabHeaderCornerRadius),
            Margin = new Thickness(0, 0, 0, 0),
            Cursor = new Cursor(tab.CanMove ? StandardCursorType.Hand : StandardCursorType.Arrow),
            ClipToBounds = true,
        };
        var horizontalPaddingMetricKey = isSecondaryHeaderPresentation
            ? ModuleSecondaryTabHorizontalPaddingMetricKey
            : ModulePrimaryTabHorizontalPaddingMetricKey;
        GalvaRia.UI.ThemeMetricExtension.SetPaddingMetrics(border,
            horizontalPaddingMetricKey,
            GalvaRia.UI.ComponentMetricKeys.PaddingNone,
            horizontalPaddingMetricKey,
            GalvaRia.UI.ComponentMetricKeys.PaddingNone);
        border.SetBackgroundKey(ResolvePanelTabBackgroundKey(tab, shouldShowActiveVisual, isHovered: false));
        // Hover only swaps the background key. The active flag is computed once at build, so after
        // a tab switch the headers must be rebuilt to show the change.
        border.PointerEntered += (_, _) => border.SetBackgroundKey(ResolvePanelTabBackgroundKey(tab, shouldShowActiveVisual, isHovered: true));
        border.PointerExited += (_, _) => border.SetBackgroundKey(ResolvePanelTabBackgroundKey(tab, shouldShowActiveVisual, isHovered: false));
        // This handler is registered before attachDrag and does not mark the event handled, so a
        // drag handler on the same border still receives the press.
        border.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(border).Properties.IsLeftButtonPressed && node.ActiveTabIndex != index)
            {
                activateTab(index);
            }
        };
        var tabName = title;
        Avalonia.Automation.AutomationProperties.SetName(border, tabName);
        // Automation help text gives the one-based position, for example "2/3", and names the tab
        // only when it shows as the current tab.
        Avalonia.Automation.AutomationProperties.SetHelpText(
            border,
            shouldShowActiveVisual
                ? $"当前标签，第 {index + 1}/{node.Tabs.Count} 个：{tabName}"
                : $"第 {index + 1}/{node.Tabs.Count} 个标签");

        var grid = new GalvaRia.UI.FxGrid
        {
            ClipToBounds = true,
            ColumnDefinitions = new ColumnDefinitions("*"),
            MinWidth = string.IsNullOrWhiteSpace(tabName) ? HeaderlessDragHandleMinWidth : 0,
        };

        var titleText = new GalvaRia.UI.FxTextBlock
        {
            Text = tabName,
            Variant = GalvaRia.UI.FxTextBlockVariant.PanelTabTitle,
            IsBold = false,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        GalvaRia.UI.TextBlockExtension.SetFontSizeKey(titleText, GalvaRia.UI.FontKeys.Normal);
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(titleText, () =>
        {
            titleText.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height16];
        }, GalvaRia.UI.LineHeightKeys.Height16);
        titleText.FontWeight = FontWeight.Normal;
        var titleBrushKey = shouldShowActiveVisual ? "Brush.TextPrimary" : "Brush.TextSecondary";
        titleText.Bind(
            TextBlock.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(titleBrushKey));
        Control titleContent;
        // A badge turns the title into a title-plus-badge row spaced 4 apart, the same 4 added in
        // MeasurePanelTabHeaderWidth. The badge font is 10 on the active tab and 8 otherwise.
        if (!string.IsNullOrEmpty(tab.BadgeText))
        {
            var badgeText = new GalvaRia.UI.FxTextBlock
            {
                Text = tab.BadgeText,
                FontSize = isActive ? 10 : 8,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                TextWrapping = TextWrapping.NoWrap,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
            };
            badgeText.Bind(
                TextBlock.ForegroundProperty,
                new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(tab.BadgeBrushKey));

            var titlePanel = new GalvaRia.UI.FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false,
            };
            titlePanel.Children.Add(titleText);
            titlePanel.Children.Add(badgeText);
            titleContent = titlePanel;
        }
        else
        {
            titleContent = titleText;
        }

        Grid.SetColumn(titleContent, 0);
        grid.Children.Add(titleContent);

        border.Child = grid;
        attachDrag(border);
        return border;
    }

    /// <summary>
    /// Shown instead of the full strip when the tabs do not fit. Only the title area is a drag
    /// surface. The arrow button lists all tabs for switching, so a press on it does not start a
    /// drag.
    /// </summary>
    private static Border BuildCollapsedTabHeader(
        DiyLayoutNode node,
        int activeIndex,
        Action<Control> attachDrag,
        Action<int> activateTab)
    {
        var activeTab = node.Tabs[activeIndex];
        var tabName = ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, activeTab));
        // One menu per collapsed header; its items are rebuilt each time it opens.
        var menu = DiyPanelActionBuilder.CreatePanelContextMenu();
        var border = new GalvaRia.UI.FxBorder
        {
            Height = ModulePrimaryTabHeaderHeight,
            MinWidth = 60,
            MaxWidth = 220,
            CornerRadius = new CornerRadius(ModulePrimaryTabHeaderCornerRadius),
            Cursor = new Cursor(StandardCursorType.Arrow),
            ClipToBounds = true,
        };
        var horizontalPaddingMetricKey = activeTab.HeaderPresentation == DiyPanelTabHeaderPresentation.ModulePrimaryNavigation
            ? GalvaRia.UI.ComponentMetricKeys.PaddingSm
            : ModuleSecondaryTabHorizontalPaddingMetricKey;
        // Only the left side is padded, so the drop-down button sits flush with the right edge.
        GalvaRia.UI.ThemeMetricExtension.SetPaddingMetrics(border,
            horizontalPaddingMetricKey,
            GalvaRia.UI.ComponentMetricKeys.PaddingNone,
            GalvaRia.UI.ComponentMetricKeys.PaddingNone,
            GalvaRia.UI.ComponentMetricKeys.PaddingNone);
        // The collapsed header always uses the inactive background and changes only on hover.
        border.SetBackgroundKey(ResolvePanelTabBackgroundKey(activeTab, isActive: false, isHovered: false));
        border.PointerEntered += (_, _) => border.SetBackgroundKey(ResolvePanelTabBackgroundKey(activeTab, isActive: false, isHovered: true));
        border.PointerExited += (_, _) => border.SetBackgroundKey(ResolvePanelTabBackgroundKey(activeTab, isActive: false, isHovered: false));

        var grid = new GalvaRia.UI.FxGrid
        {
            ClipToBounds = true,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };

        var titleText = new GalvaRia.UI.FxTextBlock
        {
            Text = tabName,
            Variant = GalvaRia.UI.FxTextBlockVariant.PanelTabTitle,
            IsBold = false,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        GalvaRia.UI.TextBlockExtension.SetFontSizeKey(titleText, GalvaRia.UI.FontKeys.Normal);
        GalvaRia.UI.ThemeMetricExtension.BindThemeTokens(titleText, () =>
        {
            titleText.LineHeight = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height16];
        }, GalvaRia.UI.LineHeightKeys.Height16);
        titleText.FontWeight = FontWeight.Normal;
        var titleBrushKey = "Brush.TextPrimary";
        titleText.Bind(
            TextBlock.ForegroundProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(titleBrushKey));

        var titleArea = new GalvaRia.UI.FxBorder
        {
            Child = titleText,
            Background = Brushes.Transparent,
            Cursor = new Cursor(activeTab.CanMove ? StandardCursorType.Hand : StandardCursorType.Arrow),
            ClipToBounds = true,
        };
        attachDrag(titleArea);
        Grid.SetColumn(titleArea, 0);
        grid.Children.Add(titleArea);

        // The menu anchors to the whole header border rather than to the small arrow.
        var button = BuildCollapsedTabDropDownButton(menu, border, node, activateTab);
        Grid.SetColumn(button, 1);
        grid.Children.Add(button);

        border.Child = grid;

        Avalonia.Automation.AutomationProperties.SetName(border, tabName);
        Avalonia.Automation.AutomationProperties.SetHelpText(
            border,
            $"当前标签，第 {activeIndex + 1}/{node.Tabs.Count} 个：{tabName}，可展开切换其它标签");
        return border;
    }

    private static Border BuildCollapsedTabDropDownButton(
        GalvaRia.UI.FxContextMenu menu,
        Control placementTarget,
        DiyLayoutNode node,
        Action<int> activateTab)
    {
        var icon = new GalvaRia.UI.GalvaRiaIcon
        {
            IconKey = GalvaRia.UI.FigmaIconKeys.CommonArrowDown12,
            FillColorKey = "Brush.IconSecondary",
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        var button = new GalvaRia.UI.FxBorder
        {
            Width = CollapsedTabDropDownButtonWidth,
            Height = ModulePrimaryTabHeaderHeight,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = icon,
        };
        ToolTip.SetTip(button, "切换标签");
        GalvaRia.UI.GalvaRiaAutomation.SetControl(
            button,
            "切换面板标签",
            "展开当前面板中被合并的标签列表",
            Avalonia.Automation.Peers.AutomationControlType.Button);
        // Only a left press opens the menu. The items are rebuilt right before opening, so they
        // reflect the node's current tabs and active index.
        button.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
            {
                return;
            }

            RebuildCollapsedTabMenu(menu, node, activateTab);
            menu.PlacementTarget = placementTarget;
            menu.Open(placementTarget);
            e.Handled = true;
        };

        return button;
    }

    /// <summary>
    /// Lists every tab in order and disables the active one. Clicking any other item calls
    /// activateTab with that tab's index.
    /// </summary>
    private static void RebuildCollapsedTabMenu(
        GalvaRia.UI.FxContextMenu menu,
        DiyLayoutNode node,
        Action<int> activateTab)
    {
        menu.Items.Clear();
        for (var i = 0; i < node.Tabs.Count; i++)
        {
            var tabIndex = i;
            var tab = node.Tabs[tabIndex];
            var title = ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, tab));
            var item = new GalvaRia.UI.FxMenuItem
            {
                Header = title,
                IsEnabled = tabIndex != node.ActiveTabIndex,
            };
            item.Click += (_, _) => activateTab(tabIndex);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Primary navigation tabs and all other presentations have separate key resolvers. In both,
    /// hover gives SurfaceHover and everything else gives Transparent.
    /// </summary>
    private static string ResolvePanelTabBackgroundKey(DiyPanelTabEntry tab, bool isActive, bool isHovered)
    {
        return tab.HeaderPresentation == DiyPanelTabHeaderPresentation.ModulePrimaryNavigation
            ? ResolveModulePrimaryTabBackgroundKey(isActive, isHovered)
            : ResolveModuleSecondaryTabBackgroundKey(isHovered);
    }

    private static string ResolveModuleSecondaryTabBackgroundKey(bool isHovered)
    {
        return isHovered
            ? "Brush.SurfaceHover"
            : "Brush.Transparent";
    }

    private static string ResolveModulePrimaryTabBackgroundKey(bool isActive, bool isHovered)
    {
        return isHovered
            ? "Brush.SurfaceHover"
            : "Brush.Transparent";
    }

    /// <summary>
    /// With several tabs, the catalog title from Title and WidgetKey is used. With a single tab, a
    /// non-blank RuntimeTitle takes priority, and the catalog title is the fallback.
    /// </summary>
    private static string ResolveTabHeaderTitle(DiyLayoutNode node, DiyPanelTabEntry tab)
    {
        if (node.Tabs.Count > 1)
        {
            return DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
        }

        if (!string.IsNullOrWhiteSpace(tab.RuntimeTitle))
        {
            return tab.RuntimeTitle;
        }

        return DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
    }

    /// <summary>
    /// Passes a null widget key, so only the given title goes into the display-title resolution
    /// used for every visible header.
    /// </summary>
    private static string ResolveDragSurfaceTitle(string? title)
    {
        return DiyWidgetCatalog.ResolveDisplayTitle(title, null);
    }
}

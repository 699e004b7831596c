/*
 * Builds the header controls for a DIY layout node: a linkage-group button with its chip popup,
 * and a tab header. The tab header is one of four things: a fixed navigation tab bar, a plain
 * title, a single collapsed tab with a dropdown, or a strip of the tabs that fit plus a dropdown
 * for the rest. The strip path estimates tab widths with FormattedText and decides how many tabs
 * fit. It rebuilds itself from the host's SizeChanged handler only when that count changes, and
 * callers get the same rebuild delegate through refreshHeaders. The chip popup writes GroupName
 * and GroupType on the node directly, then runs a callback that syncs state, restyles the badge
 * and refreshes the tab headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Interface.DiyPage;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 负责组装 DIY 面板头部视图和分组弹窗。容器子节点仍保持单一 Content 归属，
/// 标签栏只作为头部视图渲染当前选中子节点。
/// </summary>
internal static class DiyPanelHeaderBuilder
{
    /// <summary>
    /// Shared 12-unit box used for the badge glyph rows, the popup help icon and the dropdown arrow
    /// icon.
    /// </summary>
    private const double CompactBadgeLineHeight = 12;
    private const double ModulePrimaryTabHeaderHeight = 22;
    private const double ModulePrimaryTabHeaderCornerRadius = 4;
    private const double ModulePrimaryTabMinWidth = 40;
    private const double ModulePrimaryTabGap = 0;
    /// <summary>
    /// Width reserved per separator. BuildModulePrimaryTabSeparator draws a 1-wide line with 4
    /// units of margin on each side, so 1 + 4 + 4 = 9. The width estimates add this between each
    /// pair of neighbouring tabs.
    /// </summary>
    private const double ModulePrimaryTabSeparatorSlotWidth = 9;
    private const double ModulePrimaryTabStripLeftOffset = 4;
    private const double ModuleSecondaryTabStripLeftOffset = 4;
    /// <summary>
    /// A negative left margin pulls a pinned primary-navigation tab bar left of the host column; it
    /// is applied only in BuildFixedNavigationTabBar.
    /// </summary>
    private const double FixedModulePrimaryTabBarLeftMargin = -8;
    private const double DefaultTabStripLeftOffset = 0;
    /// <summary>
    /// Used both as the square size of the group button and as the width of the tab dropdown
    /// button, which CountFittingTabs reserves whenever not every tab fits.
    /// </summary>
    private const double CollapsedTabDropDownButtonWidth = 20;
    private const double TabStripCollapseSafeGap = 4;
    /// <summary>
    /// Hysteresis margin: once some tabs are hidden, ResolveVisibleTabCount shows more only when
    /// they fit in the available width minus this amount.
    /// </summary>
    private const double TabStripExpandSafeGap = 16;
    /// <summary>
    /// The popup is 156 wide and its chip grid 132 wide; the popup's HorizontalOffset is minus half
    /// of this width, −78.
    /// </summary>
    private const double GroupPopupWidth = 156;
    private const double GroupPopupContentWidth = 132;
    /// <summary>
    /// Section heights chosen by BuildGroupSection: the two-row value applies when there are more
    /// group names than GroupItemColumns.
    /// </summary>
    private const double GroupSectionTwoRowsHeight = 89;
    private const double GroupSectionOneRowHeight = 61;
    private const double GroupSectionHeaderHeight = 25;
    private const double GroupItemsTwoRowsContentHeight = 48;
    private const double GroupItemsTwoRowsHeight = 56;
    private const double GroupItemsOneRowHeight = 28;
    private const int GroupItemColumns = 5;
    private const double GroupItemSize = 20;
    private const double GroupItemInnerSize = 16;
    /// <summary>
    /// Tag of the first chip in the popup, which stands for clearing the group;
    /// HighlightSelectedGroup and BuildGroupItemsPanel tell it apart from real group names by exact
    /// match on this string.
    /// </summary>
    private const string NoGroupItemTag = "__no-group__";
    private const string NoGroupBrushKey = "Brush.Gray5";
    /// <summary>
    /// Minimum width given to a title area whose title is blank, so a headerless panel or tab still
    /// has a surface that can be pressed to start a dock drag.
    /// </summary>
    private const double HeaderlessDragHandleMinWidth = 48;

    // 原生标签栏承担标签文本显示的宽度是 Width - Padding.Left - Padding.Right - BorderThickness.Left - BorderThickness.Right。
    // 对称 token 下左右补偿相等，只能用一个横向 padding token 传达这一点；
    // 具体 token 值仍由 ComponentMetricMap 负责，表头布局不能直接散落 Thickness 数值。
    private static readonly string ModulePrimaryTabHorizontalPaddingMetricKey =
        ComponentMetricKeys.PaddingXs;
    /// <summary>
    /// Horizontal padding token for every tab whose presentation is not primary navigation, and for
    /// the left side of every collapsed header.
    /// </summary>
    private static readonly string ModuleSecondaryTabHorizontalPaddingMetricKey =
        ComponentMetricKeys.PaddingSm;

    /// <summary>
    /// Metric expression passed to SetPaddingMetrics for the popup's top and bottom padding; it is
    /// written as a string over the PaddingSm token so the theme metric system resolves it rather
    /// than a fixed Thickness.
    /// </summary>
    private static readonly string GroupPopupVerticalPaddingMetric =
        $"{ComponentMetricKeys.PaddingSm} + -0.5";

    /// <summary>
    /// Builds the linkage-group button for a panel header and returns the button itself. The button
    /// holds a 16-unit badge that shows either a '-' glyph for no group or the group name on that
    /// group's brush. A press opens a popup of group chips. Choosing a chip writes the node's
    /// group, then syncGroupState, the badge refresh, refreshTabHeaders and invalidation of badge,
    /// button and tabsPanel run, and the popup closes last. getThemeBrush resolves brushes by key;
    /// getGroupBrush resolves them by group name.
    /// </summary>
    public static Border CreateGroupLinkageBadge(
        DiyLayoutNode node,
        Control tabsPanel,
        Action refreshTabHeaders,
        PanelHeaderState panelHeaderState,
        Action<DiyLayoutNode> syncGroupState,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush?> getGroupBrush)
    {
        // Both text blocks are built up front and swapped as the badge child. Switching between no
        // group and a group therefore only changes which grid is shown, and the button keeps the
        // same 12-unit rows.
        FxTextBlock emptyText = new()
        {
            Text = "-",
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(emptyText, FontKeys.Smallest);

        // 特殊字符的可见墨迹与 DOM 行盒不同；Avalonia FormattedText 需要精确 TextHeight，
        // 同时复用原生字体 width 和 strutFactor 归一化 LineHeight。
        ThemeMetricExtension.BindThemeTokens(
            emptyText,
            () => emptyText.LineHeight = Themes.Fonts[LineHeightKeys.Height12],
            LineHeightKeys.Height12);
        // The foreground is bound as a dynamic resource, so a theme switch recolours the glyph
        // without rebuilding the badge.
        emptyText.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("Brush.TextHover"));
        FxTextBlock groupText = new()
        {
            Text = node.GroupName,
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        // 与 DOM 的 ref.value ?? '-' 分组名一致，内容切换不改变联动按钮尺寸。
        groupText.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("Brush.IconOnColor"));
        TextBlockExtension.SetFontSizeKey(groupText, FontKeys.Smallest);

        // 联动按钮的两个值行共享同一 12px 行盒；画笔仍由具体分组值决定。
        ThemeMetricExtension.BindThemeTokens(
            groupText,
            () => groupText.LineHeight = Themes.Fonts[LineHeightKeys.Height12],
            LineHeightKeys.Height12);

        // Each text block sits in its own grid, and UpdateGroupBadgeState swaps these two grids as
        // the badge's Child.
        Grid emptyGlyphGrid = new FxGrid();
        emptyGlyphGrid.Children.Add(emptyText);

        Grid groupValueGrid = new FxGrid();
        groupValueGrid.Children.Add(groupText);

        // The initial child is picked from the node's current GroupName. The badge therefore shows
        // the right glyph even when UpdateGroupBadgeState is not run below because HasContent is
        // false.
        FxBorder badge = new()
        {
            Width = GroupItemInnerSize,
            Height = GroupItemInnerSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = string.IsNullOrEmpty(node.GroupName) ? emptyGlyphGrid : groupValueGrid
        };
        ThemeMetricExtension.SetCornerRadiusMetric(badge, ComponentMetricKeys.RadiusXs);

        // Outer 20x20 button with a transparent fill and a thin Border04 outline in the no-group
        // state. Its visibility is taken from panelHeaderState once, at build time.
        FxBorder button = new()
        {
            Width = CollapsedTabDropDownButtonWidth,
            Height = CollapsedTabDropDownButtonWidth,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            BorderBrush = getThemeBrush("Brush.Border04"),
            Child = badge,
            IsVisible = panelHeaderState.ShowGroupButton
        };
        // The right margin uses the shared adjacent-action gap metric, so this button is spaced
        // like the other header action buttons.
        ThemeMetricExtension.SetMarginMetrics(
            button,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            PanelHeaderActionButtonFactory.AdjacentActionGapMarginMetric,
            ComponentMetricKeys.MarginNone);
        ThemeMetricExtension.SetCornerRadiusMetric(button, ComponentMetricKeys.RadiusXs);
        ThemeMetricExtension.SetBorderThicknessMetric(button, ComponentMetricKeys.BorderSm);
        ToolTip.SetTip(button, "设置联动分组");

        // Light-dismiss popup below its placement target, shifted left by half the popup width and
        // 4 units down.
        FxPopup popup = new()
        {
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            WindowManagerAddShadowHint = false,
            HorizontalOffset = -(GroupPopupWidth / 2.0),
            VerticalOffset = 4
        };

        // The callback runs after CreateGroupItem has already written GroupName and GroupType on
        // the node. syncGroupState and UpdateGroupBadgeState both read those values, and the popup
        // is closed only after the headers have been refreshed.
        StackPanel popupContent = BuildGroupPopupContent(
            node,
            () =>
            {
                syncGroupState(node);
                UpdateGroupBadgeState();
                refreshTabHeaders();
                badge.InvalidateVisual();
                button.InvalidateVisual();
                tabsPanel.InvalidateVisual();
                popup.IsOpen = false;
            },
            getThemeBrush,
            getGroupBrush);
        // ClipToBounds together with the fixed width keeps the chip rows inside the rounded,
        // shadowed popup frame.
        FxBorder content = new()
        {
            ClipToBounds = true,
            Width = GroupPopupWidth,
            Child = popupContent
        };
        content.SetBackgroundKey("Brush.SurfaceTertiary");
        content.SetBorderBrushKey("Brush.Border12");
        ThemeMetricExtension.SetCornerRadiusMetric(content, ComponentMetricKeys.RadiusMd);
        ThemeMetricExtension.SetPaddingMetrics(
            content,
            ComponentMetricKeys.PaddingNone,
            GroupPopupVerticalPaddingMetric,
            ComponentMetricKeys.PaddingNone,
            GroupPopupVerticalPaddingMetric);
        ThemeMetricExtension.SetBorderThicknessMetric(content, ComponentMetricKeys.BorderXs);
        ThemeMetricExtension.SetShadowMetrics(
            content,
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur,
            0,
            0);
        popup.Child = content;

        // Reads the button's current tip each time and falls back to the default text when the tip
        // is null.
        Func<string> getButtonTooltip = () =>
            ToolTip.GetTip(button)?.ToString() ?? "设置联动分组";

        // Opener shared by the button press and the overflow action host. It re-applies the
        // selection highlights from the node before opening. The node's group can change between
        // openings, and a chip press does not reset the other chips' borders.
        Action<Control> showGroupPopup = placementTarget =>
        {
            HighlightSelectedGroup(popupContent, node, getThemeBrush, getGroupBrush);
            popup.PlacementTarget = placementTarget;
            popup.IsOpen = true;
        };

        // Registers the same tooltip getter and opener with PanelHeaderOverflowActionHost, so code
        // that holds only the button can open the popup anchored at a different control.
        PanelHeaderOverflowActionHost.SetAction(
            button,
            new PanelHeaderOverflowAction(getButtonTooltip, showGroupPopup, null));

        // Any press on the button opens the popup anchored to it and marks the event handled, so
        // the press does not bubble further up the header.
        button.PointerPressed += (_, e) =>
        {
            showGroupPopup(button);
            e.Handled = true;
        };
        // When HasContent is false, the badge keeps its construction-time look: the grid chosen
        // from GroupName, no badge background and the Border04 outline.
        if (panelHeaderState.HasContent)
        {
            UpdateGroupBadgeState();
        }

        return button;

        // Restyles the badge from node.GroupName. A null or empty name shows the '-' glyph with
        // transparent fills and the Border04 outline. Any other name shows that name on
        // getGroupBrush(name) inside the badge, and the button's border becomes transparent so the
        // coloured badge alone marks the state.
        void UpdateGroupBadgeState()
        {
            string badgeText = node.GroupName;
            bool hasGroup = !string.IsNullOrEmpty(badgeText);

            emptyText.IsVisible = !hasGroup;
            groupText.IsVisible = hasGroup;
            groupText.Text = badgeText;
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
                IBrush? groupBrush = getGroupBrush(badgeText);
                badge.Child = groupValueGrid;
                badge.Background = groupBrush;
                button.Background = Brushes.Transparent;
                button.BorderBrush = Brushes.Transparent;
                groupText.Foreground = getThemeBrush("Brush.IconOnColor");
            }
        }
    }

    /// <summary>
    /// Builds the tab header host for a node and hands back BuildHeader through refreshHeaders, so
    /// callers can rebuild after tabs, titles or the active index change. The host, viewport and
    /// strip are created once and reused; each rebuild clears and refills them.
    /// renderedVisibleCount remembers how many tabs the last measured strip showed (int.MaxValue
    /// when all fit) and drives the hysteresis in ResolveVisibleTabCount. It stays null until a
    /// non-fixed header with tabs has been built.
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
        FxGrid host = new()
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The viewport clips the strip. It is re-added to host on each strip rebuild, because
        // BuildHeader clears host's children first.
        FxBorder viewport = new()
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        FxStackPanel strip = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true
        };
        viewport.Child = strip;
        int? renderedVisibleCount = null;
        bool usesFixedNavigationTabBar = false;
        // Rebuilds the header from node state, trying the cases in order. A pinned node whose tabs
        // share one navigation presentation gets a fixed tab bar. A node with no tabs gets its
        // title as a panel drag handle. When only one tab fits among several, it gets a collapsed
        // header with a dropdown. Otherwise it gets a strip of the tabs that fit plus a dropdown
        // for the rest.
        void BuildHeader()
        {
            double stripLeftOffset = ResolveTabStripLeftOffset(node);
            // The left offset is applied as a margin on the host, not as padding inside the strip,
            // so the measured host width excludes it.
            host.Margin = stripLeftOffset > 0
                ? new Thickness(stripLeftOffset, 0, 0, 0)
                : new Thickness(0);
            host.Children.Clear();
            // The fixed tab bar handles overflow itself, so this path returns before any width
            // measurement and leaves renderedVisibleCount untouched. usesFixedNavigationTabBar
            // also makes the SizeChanged handler skip rebuilds.
            FxOverflowTabBarVariant? fixedNavigationTabBarVariant =
                ResolveFixedNavigationTabBarVariant(node);
            usesFixedNavigationTabBar = fixedNavigationTabBarVariant is not null;
            if (fixedNavigationTabBarVariant is { } variant)
            {
                host.Children.Add(BuildFixedNavigationTabBar(node, activateTab, variant));
                return;
            }

            if (node.Tabs.Count == 0)
            {
                renderedVisibleCount = 0;
                // The title header stands for the whole panel, so dragging it always carries a
                // Panel payload.
                host.Children.Add(BuildPanelTitleHeader(
                    node.Title,
                    control => AttachDockDrag(control, DiyDockDragPayload.Panel(node))));
                return;
            }

            // The strip is cleared and its spacing reset here, because separators supply the gaps
            // between tabs.
            strip.Children.Clear();
            strip.Spacing = 0;
            // host.Bounds.Width is 0 before the first layout pass, and ResolveVisibleTabCount then
            // reports every tab. The first SizeChanged re-measures with the real width and
            // rebuilds if fewer tabs fit.
            int measuredVisibleCount = ResolveVisibleTabCount(node, Math.Max(0, host.Bounds.Width), renderedVisibleCount);
            // Stored in normalised form so the SizeChanged handler compares like with like; any
            // count that covers every tab becomes int.MaxValue.
            renderedVisibleCount = NormalizeRenderedCount(measuredVisibleCount, node.Tabs.Count);
            // Only the active tab fits among several, so the header shows just that tab, and its
            // dropdown lists every tab. Example: three tabs with active index 2 give a header
            // titled from tab 2 and a menu of tabs 0, 1 and 2, with 2 disabled.
            if (measuredVisibleCount == 1 && node.Tabs.Count > 1)
            {
                // Clamped into the tab range so an out-of-range ActiveTabIndex still picks a real
                // tab, e.g. −1 becomes 0.
                int activeIndex = Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1);
                DiyDockDragPayload payload = node.Tabs.Count > 1
                    ? DiyDockDragPayload.Tab(node, activeIndex)
                    : DiyDockDragPayload.Panel(node);
                // A tab with CanMove false gets a no-op attach, so its header gets no drag
                // handlers at all.
                Action<Control> attachActiveTabDrag = node.Tabs[activeIndex].CanMove
                    ? control => AttachDockDrag(control, payload)
                    : static _ => { };
                host.Children.Add(BuildCollapsedTabHeader(node, activeIndex, attachActiveTabDrag, activateTab));
                return;
            }

            // The visible tabs keep node order, and the rest go to the dropdown in ascending
            // order. Example: five tabs, active index 3, three that fit give a strip of 0, 1, 3
            // and a menu of 2, 4.
            List<int> visibleIndices = ResolveVisibleTabIndices(node, measuredVisibleCount);
            List<int> menuIndices = Enumerable.Range(0, node.Tabs.Count)
                .Except(visibleIndices)
                .ToList();
            for (int visibleOrder = 0; visibleOrder < visibleIndices.Count; visibleOrder++)
            {
                int index = visibleIndices[visibleOrder];
                DiyPanelTabEntry tab = node.Tabs[index];
                // A lone tab drags as its whole panel; with several tabs the payload names this
                // tab's index.
                DiyDockDragPayload payload = node.Tabs.Count > 1
                    ? DiyDockDragPayload.Tab(node, index)
                    : DiyDockDragPayload.Panel(node);
                // Separators go only between tabs, which matches the separator slots counted by
                // MeasureExpandedTabStripWidth and CountFittingTabs.
                if (visibleOrder > 0)
                {
                    strip.Children.Add(BuildModulePrimaryTabSeparator());
                }

                Action<Control> attachTabDrag = tab.CanMove
                    ? control => AttachDockDrag(control, payload)
                    : static _ => { };
                strip.Children.Add(BuildPanelTabHeader(node, index, tab, attachTabDrag, activateTab));
            }

            // A fresh context menu is created on each rebuild; its items are filled on each
            // dropdown press from menuIndices.
            if (menuIndices.Count > 0)
            {
                FxContextMenu menu = DiyPanelActionBuilder.CreatePanelContextMenu();
                strip.Children.Add(BuildCollapsedTabDropDownButton(
                    menu,
                    strip,
                    node,
                    activateTab,
                    menuIndices,
                    "更多标签"));
            }

            host.Children.Add(viewport);
        }

        // Wires dock dragging onto one control, with the state kept per control in this closure. A
        // left press, ignored while another dock drag is active, captures the pointer. A move of
        // at least 5 units on either axis begins the drag, in screen coordinates. Later moves
        // forward the position and show the No cursor when updateDockedPanelDrag returns true.
        // Release or capture loss ends the drag.
        void AttachDockDrag(Control dragTarget, DiyDockDragPayload payload)
        {
            bool isDown = false;
            bool isDragging = false;
            Point pressPos = default;
            Point lastPos = default;

            dragTarget.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(dragTarget).Properties.IsLeftButtonPressed || isDockDragActive())
                {
                    return;
                }

                isDown = true;
                isDragging = false;
                pressPos = e.GetPosition(dragTarget);
                // Capture keeps move and release events on this control even after the pointer
                // leaves it during the drag.
                e.Pointer.Capture(dragTarget);
                e.Handled = true;
            };
            dragTarget.PointerMoved += (_, e) =>
            {
                if (!isDown)
                {
                    return;
                }

                Point position = e.GetPosition(dragTarget);
                lastPos = position;
                if (!isDragging)
                {
                    // The threshold is checked per axis. A press followed by a 3-unit move stays a
                    // click; a move of 5 on X or on Y starts the drag.
                    if (Math.Abs(position.X - pressPos.X) >= 5 || Math.Abs(position.Y - pressPos.Y) >= 5)
                    {
                        isDragging = true;
                        beginDockedPanelDrag(payload, dragTarget.PointToScreen(position));
                    }

                    return;
                }

                // updateDockedPanelDrag returns true when the No cursor should be shown; otherwise
                // the cursor goes back to the control's default.
                bool useBlockedCursor = updateDockedPanelDrag(dragTarget.PointToScreen(position));
                dragTarget.Cursor = useBlockedCursor ? new Cursor(StandardCursorType.No) : null;
            };
            dragTarget.PointerReleased += (_, e) =>
            {
                if (!isDown)
                {
                    return;
                }

                // isDown is cleared before Capture(null). A PointerCaptureLost raised by giving up
                // capture then returns early, so endDockedPanelDrag runs once per drag.
                isDown = false;
                e.Pointer.Capture(null);
                dragTarget.Cursor = null;
                if (isDragging)
                {
                    isDragging = false;
                    endDockedPanelDrag(payload, dragTarget.PointToScreen(e.GetPosition(dragTarget)));
                }
            };
            // Capture was taken away mid-drag. The drag still ends, at the last position seen by
            // PointerMoved, because no release position exists.
            dragTarget.PointerCaptureLost += (_, _) =>
            {
                if (!isDown)
                {
                    return;
                }

                isDown = false;
                dragTarget.Cursor = null;
                if (isDragging)
                {
                    isDragging = false;
                    endDockedPanelDrag(payload, dragTarget.PointToScreen(lastPos));
                }
            };
        }

        // Rebuilds only when the normalised visible count changes. A width change that keeps the
        // same tabs on screen costs a measurement but no control rebuild. Fixed navigation bars
        // are skipped.
        host.SizeChanged += (_, _) =>
        {
            if (!ShouldHandleTabStripResize(usesFixedNavigationTabBar))
            {
                return;
            }

            int measuredCount = ResolveVisibleTabCount(node, Math.Max(0, host.Bounds.Width), renderedVisibleCount);
            int nextRenderedCount = NormalizeRenderedCount(measuredCount, node.Tabs.Count);
            if (nextRenderedCount != renderedVisibleCount)
            {
                BuildHeader();
            }
        };
        // Builds once now, then hands the same local function to the caller so that external
        // refreshes share the closure's state.
        BuildHeader();
        refreshHeaders = BuildHeader;
        return host;
    }

    /// <summary>
    /// Fixed navigation bars handle their own overflow, so resize-driven rebuilds apply only to the
    /// measured strip.
    /// </summary>
    private static bool ShouldHandleTabStripResize(bool usesFixedNavigationTabBar) =>
        !usesFixedNavigationTabBar;

    /// <summary>
    /// Maps "every tab fits" to int.MaxValue. Example: 3 of 3 gives int.MaxValue and 2 of 3 gives
    /// 2. ResolveVisibleTabCount clamps the sentinel back to the tab count.
    /// </summary>
    private static int NormalizeRenderedCount(int visibleCount, int totalCount) =>
        visibleCount >= totalCount ? int.MaxValue : visibleCount;

    /// <summary>
    /// Chooses how many tabs to show for a width, with hysteresis. Example: tabs 60, 80 (active)
    /// and 70 wide make an expanded strip of 228. At width 200 the budget is 204: active 80 +
    /// dropdown 20 = 100, +9+60 = 169, +9+70 = 248 is too wide, so 2. Starting from 2 at width 230,
    /// shrink gives 3 but the expand budget is 214 &lt; 228, so it stays 2. It expands to 3 only at
    /// width 244 or more.
    /// </summary>
    private static int ResolveVisibleTabCount(
        DiyLayoutNode node,
        double availableWidth,
        int? renderedVisibleCount)
    {
        int totalCount = node.Tabs.Count;
        // One tab or none, or no width yet before layout, means every tab is reported as visible.
        if (totalCount <= 1 || availableWidth <= 0)
        {
            return totalCount;
        }

        // 测量宽度包含标签栏左/右 2px 内边距。原生上/左/右圆角控件的正文容器
        // 是 Width - Padding.Left - Padding.Right - BorderThickness.Left -
        // BorderThickness.Right，因此这部分 4px 不能算作标签正文空间。
        int shrinkCount = CountFittingTabs(node, availableWidth + ModuleSecondaryTabStripLeftOffset);
        // With no previous strip, the shrink result is used directly.
        if (renderedVisibleCount is not int rendered)
        {
            return shrinkCount;
        }

        // The clamp turns the int.MaxValue sentinel into totalCount and lifts 0 to 1.
        int boundedRendered = Math.Clamp(rendered, 1, totalCount);
        if (shrinkCount < boundedRendered)
        {
            // 首个宽度不足以承载当前显示数时立即收缩，标签条不能横向溢出。
            return shrinkCount;
        }

        // 已经展开后，主可见宽度隐藏的标签条按钮会让 viewport 变宽一段；
        // 不扣掉这段宽度会直接被判定为可展开，然后按钮再次出现、viewport 变窄，
        // 形成显示/隐藏两帧之间的闪烁。只有扣掉下拉按钮仍能全部容纳时才展开。
        int expandCount = CountFittingTabs(node, availableWidth - TabStripExpandSafeGap);
        return expandCount > boundedRendered ? expandCount : boundedRendered;
    }

    /// <summary>
    /// Counts the tabs that fit in budget; if the whole expanded strip fits, every tab counts.
    /// Otherwise it starts from the active tab plus the dropdown width. Other tabs are added in
    /// index order, each with a separator slot, until the first one that overflows; later, narrower
    /// tabs are not tried. The result is at least 1, even when the active tab alone exceeds the
    /// budget.
    /// </summary>
    private static int CountFittingTabs(DiyLayoutNode node, double budget)
    {
        int totalCount = node.Tabs.Count;
        if (MeasureExpandedTabStripWidth(node) <= budget)
        {
            return totalCount;
        }

        int activeIndex = Math.Clamp(node.ActiveTabIndex, 0, totalCount - 1);
        double width = MeasurePanelTabHeaderWidth(node, activeIndex) + CollapsedTabDropDownButtonWidth;
        int visibleCount = 1;
        for (int index = 0; index < totalCount; index++)
        {
            if (index == activeIndex)
            {
                continue;
            }

            double candidate = width + ModulePrimaryTabSeparatorSlotWidth +
                               MeasurePanelTabHeaderWidth(node, index);
            if (candidate > budget)
            {
                break;
            }

            width = candidate;
            visibleCount++;
        }

        return visibleCount;
    }

    /// <summary>
    /// Returns the indices to draw. When visibleCount covers every tab, that is all indices.
    /// Otherwise it is the active index plus the lowest other indices, sorted so the strip keeps
    /// node order. The pick order matches CountFittingTabs, so the measured set and the drawn set
    /// are the same tabs.
    /// </summary>
    private static List<int> ResolveVisibleTabIndices(DiyLayoutNode node, int visibleCount)
    {
        int totalCount = node.Tabs.Count;
        if (visibleCount >= totalCount)
        {
            return Enumerable.Range(0, totalCount).ToList();
        }

        int activeIndex = Math.Clamp(node.ActiveTabIndex, 0, totalCount - 1);
        List<int> indices = [activeIndex];
        for (int index = 0; index < totalCount && indices.Count < visibleCount; index++)
        {
            if (index != activeIndex)
            {
                indices.Add(index);
            }
        }

        indices.Sort();
        return indices;
    }

    /// <summary>
    /// Width of the strip with every tab shown: the tab widths plus one 9-unit separator slot
    /// between neighbours, with no dropdown button.
    /// </summary>
    private static double MeasureExpandedTabStripWidth(DiyLayoutNode node)
    {
        double width = 0;
        for (int index = 0; index < node.Tabs.Count; index++)
        {
            if (index > 0)
            {
                width += ModulePrimaryTabSeparatorSlotWidth;
            }

            width += MeasurePanelTabHeaderWidth(node, index);
        }

        return width;
    }

    /// <summary>
    /// Estimates a tab header's width from the same title text BuildPanelTabHeader renders. A badge
    /// adds its text width plus 4, which matches the 4-unit spacing between title and badge. A
    /// fixed 16 is then added, and the result is clamped to the header's MinWidth 40 and MaxWidth
    /// 220. Example: title 50 and badge 7 give 50 + 11 + 16 = 77; a title 10 wide gives 26, which
    /// is raised to 40.
    /// </summary>
    private static double MeasurePanelTabHeaderWidth(DiyLayoutNode node, int index)
    {
        DiyPanelTabEntry tab = node.Tabs[index];
        double titleWidth = MeasureTabTitleWidth(ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, tab)));
        double badgeWidth = string.IsNullOrEmpty(tab.BadgeText)
            ? 0
            : MeasureTabTitleWidth(tab.BadgeText) + 4;
        double contentWidth = titleWidth + badgeWidth + 16;
        return Math.Min(
            220,
            Math.Max(ModulePrimaryTabMinWidth, contentWidth));
    }

    private static double MeasureTabTitleWidth(string title)
    {
        // Measures with the default font family at the Normal font size, the same size key the tab
        // titles use, including trailing whitespace. A null title is measured as empty.
        FormattedText formatted = new(
            title ?? string.Empty,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(Themes.Fonts.DefaultFontFamily),
            Themes.Fonts[FontKeys.Normal],
            Brushes.Transparent);
        return formatted.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// 模块标签需要比完全贴左的分组卡片内缩量更大；展开带来的几何增量另由
    /// <see cref="TabStripExpandSafeGap" /> 的估算安全余量吸收。
    /// </summary>
    private static double ResolveTabStripLeftOffset(DiyLayoutNode node)
    {
        // No tabs means the title header sits flush. Any primary-navigation tab, or a set that is
        // entirely secondary navigation, gets the 4-unit module offset; a mix without primary tabs
        // stays flush.
        if (node.Tabs.Count == 0)
        {
            return DefaultTabStripLeftOffset;
        }

        if (node.Tabs.Any(tab => tab.HeaderPresentation ==
                                  DiyPanelTabHeaderPresentation.ModulePrimaryNavigation))
        {
            return ModulePrimaryTabStripLeftOffset;
        }

        if (!node.Tabs.All(tab => tab.HeaderPresentation ==
                                   DiyPanelTabHeaderPresentation.ModuleSecondaryNavigation))
        {
            return DefaultTabStripLeftOffset;
        }

        return ModuleSecondaryTabStripLeftOffset;
    }

    /// <summary>
    /// Returns a variant only for pinned nodes with at least one tab whose tabs all share one
    /// presentation, primary or secondary navigation. Any mix returns null, and BuildHeader falls
    /// back to the measured strip.
    /// </summary>
    private static FxOverflowTabBarVariant? ResolveFixedNavigationTabBarVariant(
        DiyLayoutNode node)
    {
        // 已固定的一级导航页不能依赖标签栏重新测量折叠：每次重构都需要在当前稳定列内显示全部页面。
        if (!node.IsPinned || node.Tabs.Count == 0)
        {
            return null;
        }

        if (node.Tabs.All(tab => tab.HeaderPresentation ==
                                  DiyPanelTabHeaderPresentation.ModulePrimaryNavigation))
        {
            return FxOverflowTabBarVariant.ModulePrimaryNavigation;
        }

        return node.Tabs.All(tab => tab.HeaderPresentation ==
                                     DiyPanelTabHeaderPresentation.ModuleSecondaryNavigation)
            ? FxOverflowTabBarVariant.ModuleSecondaryNavigation
            : null;
    }

    /// <summary>
    /// Builds an FxOverflowTabBar with one item record per tab in node order, so the bar's indices
    /// equal the node's tab indices. The SelectionChanged handler is attached after SelectedIndex
    /// is set in the initializer, so construction itself does not call activateTab. Later
    /// selections call activateTab only for an index different from the active one.
    /// </summary>
    private static FxOverflowTabBar BuildFixedNavigationTabBar(
        DiyLayoutNode node,
        Action<int> activateTab,
        FxOverflowTabBarVariant variant)
    {
        // IsActive is baked into each item at build time; a new active tab is shown after a
        // rebuild through refreshHeaders.
        FixedNavigationTabItem[] items = node.Tabs
            .Select((tab, index) => new FixedNavigationTabItem(
                ResolveTabHeaderTitle(node, tab),
                tab.BadgeText,
                tab.BadgeBrushKey,
                index == node.ActiveTabIndex))
            .ToArray();
        // items.Length is at least 1 here, because ResolveFixedNavigationTabBarVariant returns
        // null for zero tabs, so the SelectedIndex clamp range is valid.
        FxOverflowTabBar tabBar = new()
        {
            Variant = variant,
            ItemsSource = items,
            DisplayMemberPath = nameof(FixedNavigationTabItem.Title),
            SelectedIndex = Math.Clamp(node.ActiveTabIndex, 0, items.Length - 1),
            OverflowText = "更多",
            UseSelectedOverflowText = true,
            AllowFullCollapse = true,

            // 固定一级导航使用更紧凑的列左边界；该调整不能影响依赖标题条折叠为标题栏的常规 DIY 容器。
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = variant == FxOverflowTabBarVariant.ModulePrimaryNavigation
                ? new Thickness(FixedModulePrimaryTabBarLeftMargin, 0, 0, 0)
                : new Thickness(0)
        };
        tabBar.Classes.Add("diy-fixed-navigation");
        if (variant == FxOverflowTabBarVariant.ModulePrimaryNavigation)
        {
            // Primary-navigation bars get custom item content that can show a badge, and a factory
            // returning null for overflow items. Secondary bars keep the bar's own item content.
            tabBar.ItemContentFactory = CreateFixedModulePrimaryTabContent;
            tabBar.OverflowItemContentFactory = _ => null;
        }

        tabBar.SelectionChanged += (_, _) =>
        {
            int selectedIndex = tabBar.SelectedIndex;
            if (selectedIndex >= 0 && selectedIndex != node.ActiveTabIndex)
            {
                activateTab(selectedIndex);
            }
        };
        return tabBar;
    }

    /// <summary>
    /// Returns null when the value is not an item record or has no badge text; otherwise a
    /// horizontal panel with title and badge. The active item uses Medium weight, the primary text
    /// brush and the Smallest badge size. Inactive items use Normal weight, secondary text and Xxs.
    /// Hit testing is off on the panel, so pointer input goes to the tab bar item.
    /// </summary>
    private static Control? CreateFixedModulePrimaryTabContent(object? value)
    {
        if (value is not FixedNavigationTabItem item
            || string.IsNullOrEmpty(item.BadgeText))
        {
            return null;
        }

        StackPanel content = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        ThemeMetricExtension.SetSpacingMetric(content, ComponentMetricKeys.GapXs);

        TextBlock title = new()
        {
            Text = item.Title,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        TextBlockExtension.SetFontSizeKey(title, FontKeys.Normal);
        title.FontWeight = item.IsActive ? FontWeight.Medium : FontWeight.Normal;
        title.BindForegroundBrush(item.IsActive ? "Brush.TextPrimary" : "Brush.TextSecondary");
        ThemeMetricExtension.BindThemeTokens(
            title,
            () => title.LineHeight = Themes.Fonts[LineHeightKeys.Height16],
            LineHeightKeys.Height16);
        content.Children.Add(title);

        TextBlock badge = new()
        {
            Text = item.BadgeText,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        TextBlockExtension.SetFontSizeKey(badge, item.IsActive ? FontKeys.Smallest : FontKeys.Xxs);
        ThemeMetricExtension.BindThemeTokens(
            badge,
            () => badge.LineHeight = Themes.Fonts[LineHeightKeys.Height12],
            LineHeightKeys.Height12);
        badge.BindForegroundBrush(item.BadgeBrushKey);
        content.Children.Add(badge);
        return content;
    }

    /// <summary>
    /// Item record bound into the fixed tab bar; Title is the DisplayMemberPath, and BadgeBrushKey
    /// becomes a foreground resource key.
    /// </summary>
    private sealed record FixedNavigationTabItem(
        string Title,
        string BadgeText,
        string BadgeBrushKey,
        bool IsActive);

    /// <summary>
    /// Popup body: one section whose names are the no-group tag followed by
    /// DiyGroupNameHelper.UsualGroups, so the clearing chip is always the first cell of the grid.
    /// </summary>
    private static StackPanel BuildGroupPopupContent(
        DiyLayoutNode node,
        Action onGroupSelected,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush?> getGroupBrush)
    {
        StackPanel content = new FxStackPanel();
        ThemeMetricExtension.SetSpacingMetric(content, ComponentMetricKeys.PaddingNone);

        content.Children.Add(BuildGroupSection(
            "分组联动",
            "同一分组内的组件会一起跟随合约和账户联动",
            [NoGroupItemTag, .. DiyGroupNameHelper.UsualGroups],
            node,
            onGroupSelected,
            getThemeBrush,
            getGroupBrush));
        return content;
    }

    /// <summary>
    /// Fixed-size section made of a header and the chip grid; the height switches to the two-row
    /// value when there are more than 5 names.
    /// </summary>
    private static Control BuildGroupSection(
        string title,
        string toolTip,
        IReadOnlyList<string> groupNames,
        DiyLayoutNode node,
        Action onGroupSelected,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush?> getGroupBrush)
    {
        FxStackPanel section = new()
        {
            Width = GroupPopupWidth,
            Height = groupNames.Count > GroupItemColumns
                ? GroupSectionTwoRowsHeight
                : GroupSectionOneRowHeight
        };
        section.Children.Add(BuildGroupSectionHeader(title, toolTip));
        section.Children.Add(BuildGroupItemsPanel(
            groupNames,
            node,
            onGroupSelected,
            getThemeBrush,
            getGroupBrush));
        return section;
    }

    /// <summary>
    /// Section header: the title and a help icon that carries the explanation as its tooltip,
    /// padded inside a 25-high border.
    /// </summary>
    private static Control BuildGroupSectionHeader(string title, string toolTip)
    {
        StackPanel titleLine = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        ThemeMetricExtension.SetSpacingMetric(titleLine, ComponentMetricKeys.GapXs);

        FxTextBlock titleBlock = new() { Text = title, VerticalAlignment = VerticalAlignment.Center };
        TextBlockExtension.SetFontSizeKey(titleBlock, FontKeys.Smaller);
        titleBlock.Bind(
            TextBlock.FontFamilyProperty,
            new DynamicResourceExtension(FontKeys.Family));
        titleBlock.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("Brush.TextSecondary"));
        titleLine.Children.Add(titleBlock);

        GalvaRiaIcon info = new()
        {
            IconKey = IconKeys.CommonHelp,
            FillColorKey = "Brush.IconSecondary",
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(info, toolTip);
        titleLine.Children.Add(info);

        FxBorder header = new()
        {
            Height = GroupSectionHeaderHeight,
            Child = titleLine
        };
        ThemeMetricExtension.SetPaddingMetrics(
            header,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingXs,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingXs);
        return header;
    }

    /// <summary>
    /// Lays the chips into a 5-column grid of 20-unit cells, filling row by row. Example: 7 names
    /// give rowCount = ceil(7/5) = 2, with items 0–4 in row 0 and items 5 and 6 in row 1 at columns
    /// 0 and 1. An empty list still gets one row.
    /// </summary>
    private static Control BuildGroupItemsPanel(
        IReadOnlyList<string> groupNames,
        DiyLayoutNode node,
        Action onGroupSelected,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush?> getGroupBrush)
    {
        // 分组组件本体固定为5列，组的数量超过 5 会让第二行出现。
        int rowCount = Math.Max(1, (int)Math.Ceiling(groupNames.Count / (double)GroupItemColumns));
        // Builds a row definition string such as "20,20" for two rows.
        string rowDefinitions = string.Join(",", Enumerable.Repeat("20", rowCount));

        Grid grid = new FxGrid
        {
            Width = GroupPopupContentWidth,
            Height = rowCount > 1 ? GroupItemsTwoRowsContentHeight : GroupItemSize,
            ColumnDefinitions = new ColumnDefinitions("20,20,20,20,20"),
            RowDefinitions = new RowDefinitions(rowDefinitions)
        };
        ThemeMetricExtension.SetGridSpacingMetric(grid, ComponentMetricKeys.GapSm, ComponentMetricKeys.GapSm);

        int index = 0;
        foreach (string groupName in groupNames)
        {
            bool isNoGroup = groupName == NoGroupItemTag;
            Border item = CreateGroupItem(
                groupName,
                node,
                onGroupSelected,
                getThemeBrush,
                getGroupBrush,
                isNoGroup);
            Grid.SetRow(item, index / GroupItemColumns);
            Grid.SetColumn(item, index % GroupItemColumns);
            grid.Children.Add(item);
            index++;
        }

        FxBorder row = new()
        {
            Height = rowCount > 1 ? GroupItemsTwoRowsHeight : GroupItemsOneRowHeight,
            Child = grid
        };
        ThemeMetricExtension.SetPaddingMetrics(
            row,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingSm);
        return row;
    }

    /// <summary>
    /// Re-applies chip backgrounds and selection borders from the current node state. It scans the
    /// popup's visual tree for Borders whose Tag is a string, which here are the chip frames made
    /// by CreateGroupItem. Their inner label Borders carry no Tag and are skipped.
    /// </summary>
    private static void HighlightSelectedGroup(
        StackPanel groupPopupContent,
        DiyLayoutNode node,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush?> getGroupBrush)
    {
        foreach (Border item in groupPopupContent
                     .GetVisualDescendants()
                     .OfType<Border>())
        {
            if (item.Tag is not string groupName)
            {
                continue;
            }

            bool isNoGroup = groupName == NoGroupItemTag;
            // The no-group chip is selected when GroupName is null or empty. A named chip needs an
            // ordinal name match and GroupType Group.
            bool isSelected = isNoGroup
                ? IsNoGroupSelected(node)
                : IsSelectedGroup(node, groupName);
            if (item.Child is Border chip)
            {
                chip.Background = isNoGroup ? GetNoGroupBrush(getThemeBrush) : getGroupBrush(groupName);
            }

            // 选择 chrome 始终保留在外层 chip 框上。
            item.BorderBrush = getThemeBrush(isSelected ? "Brush.BorderBrand" : "Brush.Transparent");
        }
    }

    /// <summary>
    /// Builds one 20x20 chip frame, tagged with its group name or the no-group tag, around a 16x16
    /// coloured label showing the name or '/'. A press writes the choice to the node: an empty name
    /// with GroupType None, or the name with GroupType Group. It then marks this chip, recolours
    /// its label and calls onGroupSelected. Other chips' borders are not touched here;
    /// HighlightSelectedGroup resets them on the next open.
    /// </summary>
    private static Border CreateGroupItem(
        string groupName,
        DiyLayoutNode node,
        Action onGroupSelected,
        Func<string, IBrush?> getThemeBrush,
        Func<string, IBrush?> getGroupBrush,
        bool isNoGroup = false)
    {
        FxBorder item = new()
        {
            Width = GroupItemSize,
            Height = GroupItemSize,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = isNoGroup ? NoGroupItemTag : groupName,
            Background = Brushes.Transparent,
            BorderBrush = getThemeBrush(isNoGroup
                ? IsNoGroupSelected(node)
                    ? "Brush.BorderBrand"
                    : "Brush.Transparent"
                : IsSelectedGroup(node, groupName)
                    ? "Brush.BorderBrand"
                    : "Brush.Transparent")
        };
        ThemeMetricExtension.SetCornerRadiusMetric(item, ComponentMetricKeys.RadiusSm);
        ThemeMetricExtension.SetBorderThicknessMetric(item, ComponentMetricKeys.BorderSm);
        ThemeMetricExtension.SetPaddingMetrics(
            item,
            ComponentMetricKeys.PaddingXxs,
            ComponentMetricKeys.PaddingXxs,
            ComponentMetricKeys.PaddingXxs,
            ComponentMetricKeys.PaddingXxs);

        FxBorder label = new()
        {
            Width = GroupItemInnerSize,
            Height = GroupItemInnerSize,
            Background = isNoGroup ? GetNoGroupBrush(getThemeBrush) : getGroupBrush(groupName),
            ClipToBounds = true
        };
        ThemeMetricExtension.SetCornerRadiusMetric(label, ComponentMetricKeys.RadiusXs);

        FxTextBlock groupText = new()
        {
            Text = isNoGroup ? "/" : groupName,
            Width = GroupItemInnerSize,
            Height = GroupItemInnerSize,
            IsBold = true,
            BoldFontWeightKey = FontWeightKeys.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(groupText, FontKeys.Smallest);
        groupText.Bind(
            TextBlock.FontFamilyProperty,
            new DynamicResourceExtension(FontKeys.Family));
        ThemeMetricExtension.BindThemeTokens(
            groupText,
            () => groupText.LineHeight = Themes.Fonts[LineHeightKeys.Height16],
            LineHeightKeys.Height16);
        groupText.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension(isNoGroup ? "Brush.TextHover" : "Brush.IconOnColor"));
        label.Child = groupText;
        item.Child = label;

        item.PointerPressed += (_, _) =>
        {
            if (isNoGroup)
            {
                node.GroupName = string.Empty;
                node.GroupType = WidgetGroupType.None;
                label.Background = GetNoGroupBrush(getThemeBrush);
                item.BorderBrush = getThemeBrush("Brush.BorderBrand");
            }
            else
            {
                node.GroupName = groupName;
                node.GroupType = WidgetGroupType.Group;
                IBrush? brush = getGroupBrush(groupName);
                label.Background = brush;
                item.BorderBrush = getThemeBrush("Brush.BorderBrand");
            }

            onGroupSelected();
        };
        return item;
    }

    /// <summary>
    /// Brush for the no-group chip: Brush.Gray5 from the theme callback, else the Themes.Brushes
    /// entry, else transparent, so the result is never null.
    /// </summary>
    private static IBrush GetNoGroupBrush(Func<string, IBrush?> getThemeBrush) =>
        getThemeBrush(NoGroupBrushKey) is { } brush ? brush
        : Themes.Brushes.Contains(NoGroupBrushKey) ? Themes.Brushes[NoGroupBrushKey] : Brushes.Transparent;

    /// <summary>
    /// A named chip counts as selected only when the name matches exactly and the node is in Group
    /// mode.
    /// </summary>
    private static bool IsSelectedGroup(DiyLayoutNode node, string groupName) =>
        string.Equals(node.GroupName, groupName, StringComparison.Ordinal) &&
        node.GroupType == WidgetGroupType.Group;

    private static bool IsNoGroupSelected(DiyLayoutNode node) =>
        string.IsNullOrEmpty(node.GroupName);

    /// <summary>
    /// Title-only header for a node without tabs: left-aligned, trimmed with an ellipsis and drawn
    /// in the secondary text brush. The whole grid receives the drag handlers, and a blank title
    /// widens it to 48 so it can still be grabbed.
    /// </summary>
    private static Control BuildPanelTitleHeader(
        string title,
        Action<Control> attachDrag)
    {
        string normalizedTitle = ResolveDragSurfaceTitle(title);
        Grid content = new FxGrid
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = string.IsNullOrWhiteSpace(normalizedTitle) ? HeaderlessDragHandleMinWidth : 0,
            ColumnDefinitions = new ColumnDefinitions("*")
        };

        FxTextBlock titleText = new()
        {
            Text = normalizedTitle,
            Variant = FxTextBlockVariant.Body,
            IsBold = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        TextBlockExtension.SetFontSizeKey(titleText, FontKeys.Normal);
        ThemeMetricExtension.BindThemeTokens(
            titleText,
            () => titleText.LineHeight = Themes.Fonts[LineHeightKeys.Height16],
            LineHeightKeys.Height16);
        titleText.FontWeight = FontWeight.Normal;
        titleText.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("Brush.TextSecondary"));

        content.Children.Add(titleText);

        attachDrag(content);
        return content;
    }

    private static Control BuildModulePrimaryTabSeparator()
    {
        Line separator = new()
        {
            Width = 1,
            Height = 10,
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 10),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0)
        };
        separator.BindStrokeBrush("Brush.Border12");
        return separator;
    }

    /// <summary>
    /// Builds one strip tab header. The active look (primary text brush and the "current tab" help
    /// text) applies only to the active tab of a node with more than one tab. A left press on a
    /// non-active tab calls activateTab. That handler is subscribed before attachDrag adds the drag
    /// handlers, which mark presses handled. Hover swaps the background key through
    /// ResolvePanelTabBackgroundKey.
    /// </summary>
    private static Border BuildPanelTabHeader(
        DiyLayoutNode node,
        int index,
        DiyPanelTabEntry tab,
        Action<Control> attachDrag,
        Action<int> activateTab)
    {
        bool isActive = index == node.ActiveTabIndex;

        bool shouldShowActiveVisual = isActive && node.Tabs.Count > 1;
        bool isSecondaryTab = tab.HeaderPresentation !=
            DiyPanelTabHeaderPresentation.ModulePrimaryNavigation;
        string title = ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, tab));
        FxBorder header = new()
        {
            Height = ModulePrimaryTabHeaderHeight,
            MinWidth = ModulePrimaryTabMinWidth,
            MaxWidth = 220,
            CornerRadius = new CornerRadius(ModulePrimaryTabHeaderCornerRadius),
            Margin = new Thickness(0, 0, 0, 0),
            Cursor = tab.CanMove ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow),
            ClipToBounds = true
        };
        // Primary-navigation tabs get the PaddingXs token on both sides and every other
        // presentation gets PaddingSm; there is no vertical padding.
        string horizontalPad = isSecondaryTab
            ? ModuleSecondaryTabHorizontalPaddingMetricKey
            : ModulePrimaryTabHorizontalPaddingMetricKey;
        ThemeMetricExtension.SetPaddingMetrics(header, horizontalPad, ComponentMetricKeys.PaddingNone, horizontalPad, ComponentMetricKeys.PaddingNone);
        header.SetBackgroundKey(ResolvePanelTabBackgroundKey(tab, shouldShowActiveVisual, false));
        header.PointerEntered += (_, _) =>
            header.SetBackgroundKey(ResolvePanelTabBackgroundKey(tab, shouldShowActiveVisual, true));
        header.PointerExited += (_, _) =>
            header.SetBackgroundKey(ResolvePanelTabBackgroundKey(tab, shouldShowActiveVisual, false));
        header.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(header).Properties.IsLeftButtonPressed && node.ActiveTabIndex != index)
            {
                activateTab(index);
            }
        };
        AutomationProperties.SetName(header, title);
        // The help text uses 1-based positions; for example, index 1 of 3 tabs reads as 2/3.
        AutomationProperties.SetHelpText(
            header,
            shouldShowActiveVisual
                ? $"当前标签，第 {index + 1}/{node.Tabs.Count} 个：{title}"
                : $"第 {index + 1}/{node.Tabs.Count} 个标签");

        // Single-column grid; a blank title keeps the 48-unit minimum so the header remains a
        // usable drag handle.
        Grid content = new FxGrid
        {
            ClipToBounds = true,
            MinWidth = string.IsNullOrWhiteSpace(title) ? HeaderlessDragHandleMinWidth : 0,
            ColumnDefinitions = new ColumnDefinitions("*")
        };

        FxTextBlock titleText = new()
        {
            Text = title,
            Variant = FxTextBlockVariant.Body,
            IsBold = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        TextBlockExtension.SetFontSizeKey(titleText, FontKeys.Normal);
        ThemeMetricExtension.BindThemeTokens(
            titleText,
            () => titleText.LineHeight = Themes.Fonts[LineHeightKeys.Height16],
            LineHeightKeys.Height16);
        titleText.FontWeight = FontWeight.Normal;
        string titleForegroundKey = shouldShowActiveVisual
            ? "Brush.TextPrimary"
            : "Brush.TextSecondary";
        titleText.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension(titleForegroundKey));

        Control tabContent;
        // With a badge, the title and badge sit in a panel with 4 units of spacing, which
        // MeasurePanelTabHeaderWidth adds as the badge gap. The badge font size is 10 on the
        // active tab and 8 otherwise. Hit testing is off on the text, so presses land on the
        // header border that carries the handlers.
        if (!string.IsNullOrEmpty(tab.BadgeText))
        {
            FxTextBlock badgeText = new()
            {
                Text = tab.BadgeText,
                FontSize = isActive ? 10 : 8,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                TextWrapping = TextWrapping.NoWrap,
                TextAlignment = TextAlignment.Center
            };

            badgeText.Bind(
                TextBlock.ForegroundProperty,
                new DynamicResourceExtension(tab.BadgeBrushKey));
            FxStackPanel titleWithBadge = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = ModuleSecondaryTabStripLeftOffset,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false
            };
            titleWithBadge.Children.Add(titleText);
            titleWithBadge.Children.Add(badgeText);
            tabContent = titleWithBadge;
        }
        else
        {
            tabContent = titleText;
        }

        Grid.SetColumn(tabContent, 0);
        content.Children.Add(tabContent);
        header.Child = content;

        attachDrag(header);
        return header;
    }

    /// <summary>
    /// Header shown when only the active tab fits among several. The title sits on a drag surface
    /// in the star column, and a dropdown in the Auto column lists every tab, with its menu placed
    /// at the whole header. Only the title surface gets drag handlers, so a press on the dropdown
    /// opens the menu without starting a dock drag. The title surface shows the hand cursor only
    /// when the tab can move.
    /// </summary>
    private static Border BuildCollapsedTabHeader(
        DiyLayoutNode node,
        int activeIndex,
        Action<Control> attachDrag,
        Action<int> activateTab)
    {
        var activeTab = node.Tabs[activeIndex];
        string title = ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, activeTab));
        var collapsedTabHeader = DiyPanelActionBuilder.CreatePanelContextMenu();

        FxBorder header = new()
        {
            Height = ModulePrimaryTabHeaderHeight,
            MinWidth = 60,
            MaxWidth = 220,
            CornerRadius = new CornerRadius(ModulePrimaryTabHeaderCornerRadius),
            Cursor = new Cursor(StandardCursorType.Arrow),
            ClipToBounds = true
        };
        // Padding goes on the left side only, so the dropdown button sits against the right edge
        // of the header.
        string collapsedHorizontalPad = activeTab.HeaderPresentation ==
            DiyPanelTabHeaderPresentation.ModulePrimaryNavigation
            ? ComponentMetricKeys.PaddingSm
            : ModuleSecondaryTabHorizontalPaddingMetricKey;
        ThemeMetricExtension.SetPaddingMetrics(header, collapsedHorizontalPad, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
        // isActive is passed as false, so the collapsed header always uses the non-active
        // background keys.
        header.SetBackgroundKey(ResolvePanelTabBackgroundKey(activeTab, false, false));
        header.PointerEntered += (_, _) =>
            header.SetBackgroundKey(ResolvePanelTabBackgroundKey(activeTab, false, true));
        header.PointerExited += (_, _) =>
            header.SetBackgroundKey(ResolvePanelTabBackgroundKey(activeTab, false, false));

        Grid content = new FxGrid
        {
            ClipToBounds = true,
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        FxTextBlock titleText = new()
        {
            Text = title,
            Variant = FxTextBlockVariant.Body,
            IsBold = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        TextBlockExtension.SetFontSizeKey(titleText, FontKeys.Normal);
        ThemeMetricExtension.BindThemeTokens(
            titleText,
            () => titleText.LineHeight = Themes.Fonts[LineHeightKeys.Height16],
            LineHeightKeys.Height16);
        titleText.FontWeight = FontWeight.Normal;
        titleText.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("Brush.TextPrimary"));
        FxBorder dragSurface = new()
        {
            Child = titleText,
            Background = Brushes.Transparent,
            Cursor = activeTab.CanMove ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow),
            ClipToBounds = true
        };
        attachDrag(dragSurface);
        Grid.SetColumn(dragSurface, 0);
        content.Children.Add(dragSurface);

        Border dropDownButton = BuildCollapsedTabDropDownButton(
            collapsedTabHeader,
            header,
            node,
            activateTab);
        Grid.SetColumn(dropDownButton, 1);
        content.Children.Add(dropDownButton);

        header.Child = content;
        AutomationProperties.SetName(header, title);
        AutomationProperties.SetHelpText(
            header,
            $"当前标签，第 {activeIndex + 1}/{node.Tabs.Count} 个：{title}，可展开切换其它标签");

        return header;
    }

    /// <summary>
    /// Dropdown arrow button shared by the strip and the collapsed header. Each left press rebuilds
    /// the menu from the current node state before opening it. With menuIndices null, as in the
    /// collapsed header, the menu lists every tab and opens at placementTarget. With a list, as in
    /// the strip overflow, it lists only those tabs and opens at the button itself.
    /// </summary>
    private static Border BuildCollapsedTabDropDownButton(
        FxContextMenu menu,
        Control placementTarget,
        DiyLayoutNode node,
        Action<int> activateTab,
        IReadOnlyList<int>? menuIndices = null,
        string toolTip = "切换标签")
    {
        GalvaRiaIcon arrow = new()
        {
            IconKey = IconKeys.CommonArrowDown,
            FillColorKey = "Brush.IconSecondary",
            Width = CompactBadgeLineHeight,
            Height = CompactBadgeLineHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        FxBorder button = new()
        {
            Width = CollapsedTabDropDownButtonWidth,
            Height = ModulePrimaryTabHeaderHeight,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = arrow
        };
        ToolTip.SetTip(button, toolTip);
        GalvaRiaAutomation.SetControl(
            button,
            "切换面板标签",
            "展开当前面板中被合并的标签列表",
            AutomationControlType.Button);
        button.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
            {
                return;
            }

            RebuildCollapsedTabMenu(
                menu,
                node,
                activateTab,
                menuIndices);

            Control effectivePlacementTarget = menuIndices is null ? placementTarget : button;
            menu.PlacementTarget = effectivePlacementTarget;
            menu.Open(effectivePlacementTarget);
            e.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// Clears and refills the menu in node order, skipping indices outside menuIndices when a list
    /// is given. The active tab's item is disabled, so it cannot re-activate the current tab.
    /// </summary>
    private static void RebuildCollapsedTabMenu(
        FxContextMenu menu,
        DiyLayoutNode node,
        Action<int> activateTab,
        IReadOnlyList<int>? menuIndices)
    {
        menu.Items.Clear();
        for (int i = 0; i < node.Tabs.Count; i++)
        {
            if (menuIndices is not null && !menuIndices.Contains(i))
            {
                continue;
            }

            // Copies the loop variable because the for-loop variable is shared across iterations;
            // each Click handler needs its own index.
            int index = i;
            DiyPanelTabEntry tab = node.Tabs[index];
            string title = ResolveDragSurfaceTitle(ResolveTabHeaderTitle(node, tab));
            var item = new FxMenuItem
            {
                Header = title,
                IsEnabled = index != node.ActiveTabIndex
            };
            item.Click += (_, _) => activateTab(index);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Non-primary presentations use the secondary keys and primary tabs use the primary keys. Both
    /// give Brush.SurfaceHover while hovered and Brush.Transparent otherwise.
    /// </summary>
    private static string ResolvePanelTabBackgroundKey(
        DiyPanelTabEntry tab,
        bool isActive,
        bool isHovered)
    {
        if (tab.HeaderPresentation != DiyPanelTabHeaderPresentation.ModulePrimaryNavigation)
        {
            return ResolveModuleSecondaryTabBackgroundKey(isHovered);
        }

        return ResolveModulePrimaryTabBackgroundKey(isActive, isHovered);
    }

    private static string ResolveModuleSecondaryTabBackgroundKey(bool isHovered)
    {
        return !isHovered
            ? "Brush.Transparent"
            : "Brush.SurfaceHover";
    }

    private static string ResolveModulePrimaryTabBackgroundKey(bool isActive, bool isHovered)
    {
        return !isHovered ? "Brush.Transparent" : "Brush.SurfaceHover";
    }

    /// <summary>
    /// Picks a tab's header text. With several tabs, the runtime title is used only for the active
    /// tab, and only when DisplayRuntimeTitle is set and the active index is in range. Every other
    /// tab shows the catalog title from Title and WidgetKey. A single tab uses its runtime title
    /// whenever that is not blank, regardless of DisplayRuntimeTitle. ReferenceEquals compares the
    /// entry object, not its title text.
    /// </summary>
    private static string ResolveTabHeaderTitle(DiyLayoutNode node, DiyPanelTabEntry tab)
    {
        if (node.Tabs.Count > 1)
        {
            bool useRuntimeTitle = tab.DisplayRuntimeTitle
                && node.ActiveTabIndex >= 0
                && node.ActiveTabIndex < node.Tabs.Count
                && ReferenceEquals(node.Tabs[node.ActiveTabIndex], tab);
            if (!useRuntimeTitle)
            {
                return DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
            }
        }

        return !string.IsNullOrWhiteSpace(tab.RuntimeTitle)
            ? tab.RuntimeTitle
            : DiyWidgetCatalog.ResolveDisplayTitle(tab.Title, tab.WidgetKey);
    }

    /// <summary>
    /// Passes a chosen title through DiyWidgetCatalog.ResolveDisplayTitle with no widget key. Every
    /// rendered and measured tab title goes through this, so the width estimates see the same text
    /// as the headers.
    /// </summary>
    private static string ResolveDragSurfaceTitle(string title) =>
        DiyWidgetCatalog.ResolveDisplayTitle(title, null);
}

/*
 * Builds a panel header: a clipped grid with a title area (a tabs panel with an optional overlay)
 * in a star column, a row of right-side action controls, a menu button and an optional second row.
 * A nested controller watches the sizes and visibility of the header, title and actions. On a
 * render-priority dispatcher pass it hides base-visible actions in visual order, earliest first,
 * until the title content plus a safe gap fits. It publishes the hidden ones, with separators
 * between groups, into the overflow action store. Attached properties record each control's own
 * visibility and its owning controller, so a newer header over the same controls disposes the
 * older controller first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal static class PanelHeaderViewFactory
{
    /// <summary>
    /// Minimum gap in pixels that Refresh requires between the title content's right edge and the
    /// right-side actions before it stops hiding actions.
    /// </summary>
    private const double TitleActionSafeGap = 8d;
    /// <summary>
    /// A Border with no tooltip counts as a separator when its width, margins included, is at most
    /// this value plus its own horizontal margins. In effect the margins are excluded from the 2 px
    /// limit.
    /// </summary>
    private const double DecorationSeparatorMaxWidth = 2d;
    /// <summary>
    /// Holds the visibility a control would have without overflow hiding. Null means it was never
    /// recorded, so ResolveResponsiveBaseVisible falls back to IsVisible. Dispose and the detach
    /// handler restore controls to this value.
    /// </summary>
    private static readonly AttachedProperty<bool?> ResponsiveBaseVisibleProperty =
        AvaloniaProperty.RegisterAttached<Control, bool?>(
            "ResponsiveBaseVisible",
            typeof(PanelHeaderViewFactory),
            defaultValue: null);

    /// <summary>
    /// Points each tracked action control at the controller that currently drives its visibility. A
    /// new controller disposes whatever controller this names before taking over, so only the
    /// newest one writes IsVisible.
    /// </summary>
    private static readonly AttachedProperty<ResponsiveRightActionOverflowController?> ActiveOverflowControllerProperty =
        AvaloniaProperty.RegisterAttached<Control, ResponsiveRightActionOverflowController?>(
            "ActiveOverflowController",
            typeof(PanelHeaderViewFactory),
            defaultValue: null);

    /// <summary>
    /// Column layout is 0 = title (star), 1 = group button, 2 = search button, 3 = optional
    /// top-right overlay, 4 = menu button. A second 32 px row exists only when secondaryTitleSearch
    /// is given, which is why the header is 64 rather than 32 high.
    /// </summary>
    public static Border AssembleHeaderLayout(
        Control tabsPanel,
        Control? titleOverlay,
        Control? secondaryTitleSearch,
        Control groupButton,
        Control searchButton,
        Control menuButton,
        Control? topRightOverlay,
        PanelHeaderOverflowActionStore overflowActionStore,
        bool titleOverlayHitTestVisible = false)
    {
        var header = new FxBorder
        {
            Height = secondaryTitleSearch is not null ? 64 : 32,
            ClipToBounds = true,
            [!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("Brush.SurfaceSecondary")
        };
        header.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone);

        var root = new FxGrid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto,Auto,Auto"),
            RowDefinitions = secondaryTitleSearch is null ? RowDefinitions.Parse("32") : RowDefinitions.Parse("32,32"),
            ClipToBounds = true
        };

        // The title host is wrapped in a clipping, stretched border. Tabs wider than the space
        // left by the actions are cut off instead of drawing under them.
        var titleHost = BuildTitleHost(tabsPanel, titleOverlay, titleOverlayHitTestVisible);
        var titleViewport = new FxBorder
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = titleHost
        };

        // With a search-box overlay the viewport stays in column 0 beside the actions, and the
        // controller is told to confine the title. Otherwise the viewport spans all five columns
        // beneath the actions, and the controller reserves room for them with a right margin.
        var titleSpansFullHeight = titleOverlay is PanelHeaderSecuritySearchBox;
        Grid.SetColumn(titleViewport, 0);
        Grid.SetColumnSpan(titleViewport, titleSpansFullHeight ? 1 : 5);
        Grid.SetRow(titleViewport, 0);
        root.Children.Add(titleViewport);

        Grid.SetColumn(groupButton, 1);
        Grid.SetRow(groupButton, 0);
        root.Children.Add(groupButton);

        Grid.SetColumn(searchButton, 2);
        Grid.SetRow(searchButton, 0);
        root.Children.Add(searchButton);

        if (topRightOverlay is not null)
        {
            Grid.SetColumn(topRightOverlay, 3);
            Grid.SetRow(topRightOverlay, 0);
            root.Children.Add(topRightOverlay);
        }

        Grid.SetColumn(menuButton, 4);
        Grid.SetRow(menuButton, 0);
        root.Children.Add(menuButton);

        // The second row spans every column and gets a 2 px bottom margin.
        if (secondaryTitleSearch is not null)
        {
            secondaryTitleSearch.Margin = new Thickness(0, 0, 0, 2);
            Grid.SetColumn(secondaryTitleSearch, 0);
            Grid.SetColumnSpan(secondaryTitleSearch, 5);
            Grid.SetRow(secondaryTitleSearch, 1);
            root.Children.Add(secondaryTitleSearch);
        }

        // Separator margins are set before the controller is built, so the widths it caches and
        // its separator detection already include the normalized right gap.
        NormalizeActionSeparatorSpacing(groupButton, searchButton, topRightOverlay, menuButton);

        // The controller subscribes to header and action events in its constructor and only posts
        // its first refresh, so nothing is measured here.
        var responsiveController = AttachResponsiveRightActionOverflow(
            header,
            titleViewport,
            tabsPanel,
            titleOverlay,
            menuButton,
            overflowActionStore,
            titleSpansFullHeight,
            groupButton,
            searchButton,
            topRightOverlay);
        // Wired after the controller exists, because the search box's focus callback has to pause
        // and resume that controller.
        AttachSearchBoxFocusExpansion(
            titleOverlay,
            titleViewport,
            responsiveController,
            groupButton,
            searchButton,
            topRightOverlay,
            menuButton);

        header.Child = root;
        return header;
    }

    /// <summary>
    /// Does nothing unless the overlay is a PanelHeaderSecuritySearchBox. While the box asks to
    /// expand, overflow refreshes pause, the viewport spans all five columns at ZIndex 1 above the
    /// actions, and the actions fade out. Collapsing reverses this, and the controller then
    /// requests a fresh refresh.
    /// </summary>
    private static void AttachSearchBoxFocusExpansion(
        Control? titleOverlay,
        Border titleViewport,
        ResponsiveRightActionOverflowController overflowController,
        params Control?[] rightActions)
    {
        if (titleOverlay is not PanelHeaderSecuritySearchBox searchBox)
        {
            return;
        }

        searchBox.FocusExpansionRequested = expanded =>
        {
            overflowController.SetEditingExpanded(expanded);
            Grid.SetColumnSpan(titleViewport, expanded ? 5 : 1);
            titleViewport.ZIndex = expanded ? 1 : 0;
            SetRightActionsHidden(expanded, rightActions);
        };
    }

    /// <summary>
    /// Hides with opacity and hit testing rather than IsVisible. Layout widths stay unchanged, and
    /// the controller's IsVisible-only property handler is never triggered. Null entries, such as
    /// an absent top-right overlay, are skipped.
    /// </summary>
    private static void SetRightActionsHidden(bool hidden, params Control?[] rightActions)
    {
        foreach (var rightAction in rightActions)
        {
            if (rightAction is null)
            {
                continue;
            }

            rightAction.IsHitTestVisible = !hidden;
            rightAction.Opacity = hidden ? 0 : 1;
        }
    }

    /// <summary>
    /// Building the controller is the whole attachment; its constructor hooks every event and
    /// schedules the first refresh.
    /// </summary>
    private static ResponsiveRightActionOverflowController AttachResponsiveRightActionOverflow(
        Border header,
        Border titleViewport,
        Control tabsPanel,
        Control? titleOverlay,
        Control menuButton,
        PanelHeaderOverflowActionStore overflowActionStore,
        bool confineTitleToColumn,
        params Control?[] actionRoots)
    {
        return new ResponsiveRightActionOverflowController(
            header,
            titleViewport,
            tabsPanel,
            titleOverlay,
            menuButton,
            overflowActionStore,
            confineTitleToColumn,
            actionRoots);
    }

    /// <summary>
    /// Walks each root depth first and lists the controls that resolve to an overflow action. A
    /// control reached from two roots is listed once, and visualOrder only advances for new
    /// controls, so orders run 0..n-1 without gaps. The sequence is lazy, and the controller
    /// materializes it with ToList.
    /// </summary>
    private static IEnumerable<OverflowControlState> CollectOverflowControlStates(params Control?[] actionRoots)
    {
        var visitedControls = new HashSet<Control>();
        var visualOrder = 0;

        foreach (var actionRoot in actionRoots)
        {
            foreach (var control in EnumerateActionControls(actionRoot))
            {
                if (visitedControls.Add(control))
                {
                    yield return new OverflowControlState(control, visualOrder++);
                }
            }
        }
    }

    /// <summary>
    /// Finds separator Borders in every panel under the roots, skipping children that are
    /// themselves tracked actions. It records each separator's parent panel and child index, which
    /// later checks compare against action indexes in the same panel. All states share one set of
    /// action controls.
    /// </summary>
    private static IEnumerable<SeparatorDecorationState> CollectSeparatorDecorationStates(
        IEnumerable<Control?> actionRoots,
        IReadOnlyList<OverflowControlState> actionStates)
    {
        var actionControls = actionStates
            .Select(static state => state.Control)
            .ToHashSet();

        foreach (var actionRoot in actionRoots)
        {
            if (actionRoot is null)
            {
                continue;
            }

            foreach (var panel in EnumeratePanels(actionRoot))
            {
                for (var index = 0; index < panel.Children.Count; index++)
                {
                    var child = panel.Children[index];
                    if (child is null || actionControls.Contains(child) || !IsSeparatorDecoration(child))
                    {
                        continue;
                    }

                    yield return new SeparatorDecorationState(
                        child,
                        panel,
                        index,
                        actionControls);
                }
            }
        }
    }

    /// <summary>
    /// Gives every separator found under the roots a zero margin except on the right, which gets
    /// the adjacent-action gap metric.
    /// </summary>
    private static void NormalizeActionSeparatorSpacing(params Control?[] actionRoots)
    {
        foreach (var root in actionRoots)
        {
            if (root is null)
            {
                continue;
            }

            foreach (var panel in EnumeratePanels(root))
            {
                foreach (var child in panel.Children.OfType<Control>())
                {
                    if (IsSeparatorDecoration(child))
                    {
                        child.SetMarginMetrics(
                            ComponentMetricKeys.MarginNone,
                            ComponentMetricKeys.MarginNone,
                            PanelHeaderActionButtonFactory.AdjacentActionGapMarginMetric,
                            ComponentMetricKeys.MarginNone);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Emits menu entries for hidden actions in visual order. A separator entry goes before a
    /// hidden action when a recorded separator sits between it and the previous hidden action in
    /// the same panel. For example, panel children [A, |, B] with A and B hidden give A, separator,
    /// B. previousHiddenAction advances even when an action resolves to null, so spacing stays
    /// relative to it.
    /// </summary>
    private static IEnumerable<PanelHeaderOverflowMenuEntry> BuildOverflowMenuEntries(
        IReadOnlyList<OverflowControlState> actionStates,
        IReadOnlyList<SeparatorDecorationState> separatorStates,
        ISet<OverflowControlState> hiddenStates)
    {
        OverflowControlState? previousHiddenAction = null;

        foreach (var state in actionStates.OrderBy(static state => state.VisualOrder))
        {
            if (!hiddenStates.Contains(state))
            {
                continue;
            }

            if (previousHiddenAction is not null &&
                HasHiddenSeparatorBetween(previousHiddenAction, state, separatorStates))
            {
                yield return PanelHeaderOverflowMenuEntry.Separator();
            }

            var action = state.ResolveAction();
            if (action is not null)
            {
                yield return PanelHeaderOverflowMenuEntry.ForAction(action);
            }

            previousHiddenAction = state;
        }
    }

    /// <summary>
    /// Returns true when any recorded separator lies strictly between the two actions' indexes in
    /// their shared panel, regardless of that separator's visibility. Actions in different panels,
    /// or with no Panel parent, never get a separator between them.
    /// </summary>
    private static bool HasHiddenSeparatorBetween(
        OverflowControlState leftAction,
        OverflowControlState rightAction,
        IEnumerable<SeparatorDecorationState> separatorStates)
    {
        if (leftAction.Parent is null || rightAction.Parent is null || leftAction.Parent != rightAction.Parent)
        {
            return false;
        }

        return separatorStates.Any(
            separatorState =>
                separatorState.Parent == leftAction.Parent &&
                separatorState.IndexInParent > leftAction.IndexInParent &&
                separatorState.IndexInParent < rightAction.IndexInParent);
    }

    /// <summary>
    /// Stops descending at the first control that resolves to an overflow action. Buttons nested
    /// inside an action are therefore never tracked separately.
    /// </summary>
    private static IEnumerable<Control> EnumerateActionControls(Control? root)
    {
        if (root is null)
        {
            yield break;
        }

        if (TryResolveOverflowAction(root) is not null)
        {
            yield return root;
            yield break;
        }

        foreach (var child in root.GetVisualChildren().OfType<Control>())
        {
            foreach (var nested in EnumerateActionControls(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Pre-order walk yielding the root itself when it is a Panel, then every Panel found among its
    /// visual descendants.
    /// </summary>
    private static IEnumerable<Panel> EnumeratePanels(Control root)
    {
        if (root is Panel panel)
        {
            yield return panel;
        }

        foreach (var child in root.GetVisualChildren().OfType<Control>())
        {
            foreach (var nestedPanel in EnumeratePanels(child))
            {
                yield return nestedPanel;
            }
        }
    }

    /// <summary>
    /// Because ResolveControlWidth adds margins, the limit adds them too. For example, a 1 px
    /// border with a 4 px right margin measures 5 against a limit of 6 and qualifies. A border
    /// whose bounds, desired size, Width and MinWidth all resolve to 0 also qualifies.
    /// </summary>
    private static bool IsSeparatorDecoration(Control control)
    {
        return control is Border &&
               string.IsNullOrWhiteSpace(ResolveToolTipText(control)) &&
               ResolveControlWidth(control) <= DecorationSeparatorMaxWidth + control.Margin.Left + control.Margin.Right;
    }

    /// <summary>
    /// Scans the siblings left of the separator in its panel and returns true as soon as one is a
    /// tracked action not in the hidden set. A separator whose preceding actions have all
    /// overflowed is therefore not shown.
    /// </summary>
    private static bool HasVisibleActionBeforeSeparator(
        SeparatorDecorationState separatorState,
        ISet<OverflowControlState> hiddenStates)
    {
        for (var index = 0; index < separatorState.IndexInParent; index++)
        {
            var sibling = separatorState.Parent.Children[index];
            if (sibling is not null &&
                separatorState.ActionControls.Contains(sibling) &&
                !hiddenStates.Any(state => state.Control == sibling))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Estimates the width the right side would take: the menu button, every base-visible action
    /// not hidden (using its cached width if it now measures 0), each separator that would show,
    /// plus StackPanel spacing between them. For example, menu 28, two 24 px actions and one 5 px
    /// separator sharing a horizontal StackPanel with spacing 2 give 28+24+24+5+2*2 = 85.
    /// </summary>
    private static double ResolveRightActionsWidth(
        Control menuButton,
        IReadOnlyList<OverflowControlState> actionStates,
        IReadOnlyList<SeparatorDecorationState> separatorStates,
        ISet<OverflowControlState> hiddenStates)
    {
        var visibleControls = new HashSet<Control>();
        var width = ResolveControlWidth(menuButton);

        foreach (var state in actionStates)
        {
            if (!state.IsBaseVisible || hiddenStates.Contains(state))
            {
                continue;
            }

            visibleControls.Add(state.Control);
            width += ResolveControlWidth(state);
        }

        foreach (var separatorState in separatorStates)
        {
            if (!separatorState.IsBaseVisible || !HasVisibleActionBeforeSeparator(separatorState, hiddenStates))
            {
                continue;
            }

            visibleControls.Add(separatorState.Control);
            width += ResolveControlWidth(separatorState.Control);
        }

        return width + ResolveVisibleStackPanelSpacing(visibleControls);
    }

    /// <summary>
    /// For each distinct horizontal StackPanel that parents a visible control, adds Spacing once
    /// per gap between its visible children. One or zero visible children add nothing.
    /// </summary>
    private static double ResolveVisibleStackPanelSpacing(IReadOnlySet<Control> visibleControls)
    {
        var spacing = 0d;
        foreach (var panel in visibleControls
                     .Select(static control => control.Parent)
                     .OfType<StackPanel>()
                     .Where(static panel => panel.Orientation == Orientation.Horizontal)
                     .Distinct())
        {
            var visibleChildCount = panel.Children
                .OfType<Control>()
                .Count(visibleControls.Contains);
            spacing += Math.Max(0, visibleChildCount - 1) * panel.Spacing;
        }

        return spacing;
    }

    /// <summary>
    /// An action attached through PanelHeaderOverflowActionHost wins. Otherwise a Button with
    /// non-blank tooltip text is wrapped: its label reads the tooltip each time it is asked,
    /// invoking it raises Click on the button, and its enabled state follows IsEnabled. Every other
    /// control yields null, so it is neither tracked nor listed.
    /// </summary>
    private static PanelHeaderOverflowAction? TryResolveOverflowAction(Control control)
    {
        var action = PanelHeaderOverflowActionHost.GetAction(control);
        if (action is not null)
        {
            return action;
        }

        if (control is Button button && !string.IsNullOrWhiteSpace(ResolveToolTipText(control)))
        {
            return new PanelHeaderOverflowAction(
                () => ResolveToolTipText(control) ?? string.Empty,
                _ => button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent, button)),
                () => button.IsEnabled);
        }

        return null;
    }

    /// <summary>
    /// A string tip is returned as is, any other tip object through ToString, and null when no tip
    /// is set.
    /// </summary>
    private static string? ResolveToolTipText(Control control)
    {
        return ToolTip.GetTip(control) as string ?? ToolTip.GetTip(control)?.ToString();
    }

    private static bool ResolveResponsiveBaseVisible(Control control)
    {
        return control.GetValue(ResponsiveBaseVisibleProperty) ?? control.IsVisible;
    }

    private static void UpdateResponsiveBaseVisible(Control control, bool isVisible)
    {
        control.SetValue(ResponsiveBaseVisibleProperty, isVisible);
    }

    /// <summary>
    /// Width including horizontal margins, preferring the arranged bounds (see
    /// ResolveControlBoxWidth).
    /// </summary>
    private static double ResolveControlWidth(Control? control)
    {
        if (control is null)
        {
            return 0;
        }

        return ResolveControlBoxWidth(control) + control.Margin.Left + control.Margin.Right;
    }

    /// <summary>
    /// Width including horizontal margins, preferring the measured desired size (see
    /// ResolveDesiredControlBoxWidth).
    /// </summary>
    private static double ResolveDesiredControlWidth(Control? control)
    {
        if (control is null)
        {
            return 0;
        }

        return ResolveDesiredControlBoxWidth(control) + control.Margin.Left + control.Margin.Right;
    }

    /// <summary>
    /// Uses arranged bounds first, then the desired-size chain, then MinWidth. The result can be 0
    /// for a control that is not laid out and has no sizes set.
    /// </summary>
    private static double ResolveControlBoxWidth(Control? control)
    {
        if (control is null)
        {
            return 0;
        }

        var width = control.Bounds.Width;
        if (width <= 0)
        {
            width = ResolveDesiredControlBoxWidth(control);
        }

        if (width <= 0)
        {
            width = control.MinWidth;
        }

        return width;
    }

    /// <summary>
    /// Uses DesiredSize first, then Bounds, then an explicit Width. NaN means Width is unset and is
    /// skipped, so the result can still be 0.
    /// </summary>
    private static double ResolveDesiredControlBoxWidth(Control? control)
    {
        if (control is null)
        {
            return 0;
        }

        var width = control.DesiredSize.Width;
        if (width <= 0)
        {
            width = control.Bounds.Width;
        }

        if (width <= 0 && !double.IsNaN(control.Width))
        {
            width = control.Width;
        }

        return width;
    }

    /// <summary>
    /// Returns an x coordinate in relativeTo space: the farther of the interactive tabs' right edge
    /// and the visible overlay content's right edge. When both are 0, as before layout, it falls
    /// back to the tabs panel's estimated content width.
    /// </summary>
    private static double ResolveTitleContentRightEdge(
        Control tabsPanel,
        Control? titleOverlay,
        Visual relativeTo)
    {
        var tabContentRight = ResolveInteractiveTabRightEdge(tabsPanel, relativeTo);
        var overlayContentRight = ResolveVisibleContentRightEdge(titleOverlay, relativeTo);
        var contentRight = Math.Max(tabContentRight, overlayContentRight);

        return contentRight > 0 ? contentRight : ResolveContentWidth(tabsPanel);
    }

    /// <summary>
    /// Treats every visible control with a Cursor set as an interactive tab. It translates the
    /// point at that control's width into relativeTo and keeps the largest x. A translation that
    /// fails counts as 0.
    /// </summary>
    private static double ResolveInteractiveTabRightEdge(Control root, Visual relativeTo)
    {
        var rightEdge = 0d;

        foreach (var candidate in EnumerateControls(root))
        {
            if (!candidate.IsVisible || candidate.Cursor is null)
            {
                continue;
            }

            var width = ResolveInteractiveControlBoxWidth(candidate);
            if (width <= 0)
            {
                continue;
            }

            var rightPoint = candidate.TranslatePoint(new Point(width, 0), relativeTo);
            rightEdge = Math.Max(rightEdge, rightPoint?.X ?? 0);
        }

        return rightEdge;
    }

    /// <summary>
    /// Takes the smaller of the arranged and desired widths when both are positive. A tab stretched
    /// to 200 px that only needs 80 px counts as 80, so the empty stretch does not push actions
    /// into overflow.
    /// </summary>
    private static double ResolveInteractiveControlBoxWidth(Control control)
    {
        var actualWidth = ResolveControlBoxWidth(control);
        var desiredWidth = ResolveDesiredControlBoxWidth(control);

        if (actualWidth <= 0)
        {
            return desiredWidth;
        }

        if (desiredWidth <= 0)
        {
            return actualWidth;
        }

        return Math.Min(actualWidth, desiredWidth);
    }

    /// <summary>
    /// Right edge, right margin included, translated into relativeTo; 0 if the two visuals share no
    /// transform.
    /// </summary>
    private static double ResolveVisualRightEdge(Control control, Visual relativeTo)
    {
        return control.TranslatePoint(
            new Point(control.Bounds.Width + control.Margin.Right, 0),
            relativeTo)?.X ?? 0;
    }

    /// <summary>
    /// Recurses to the deepest visible content. A parent's own bounds are used only when none of
    /// its children report an extent, so a stretched container does not inflate the title edge.
    /// </summary>
    private static double ResolveVisibleContentRightEdge(Control? control, Visual relativeTo)
    {
        if (control is null || !control.IsVisible)
        {
            return 0;
        }

        var childrenRightEdge = 0d;
        foreach (var child in control.GetVisualChildren().OfType<Control>())
        {
            childrenRightEdge = Math.Max(childrenRightEdge, ResolveVisibleContentRightEdge(child, relativeTo));
        }

        if (childrenRightEdge > 0)
        {
            return childrenRightEdge;
        }

        return control.Bounds.Width <= 0 ? 0 : ResolveVisualRightEdge(control, relativeTo);
    }

    /// <summary>
    /// Pre-order listing of the root and every Control among its visual descendants.
    /// </summary>
    private static IEnumerable<Control> EnumerateControls(Control root)
    {
        yield return root;

        foreach (var child in root.GetVisualChildren().OfType<Control>())
        {
            foreach (var nested in EnumerateControls(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Estimates natural content width. A Border uses its child plus margins, and a horizontal
    /// StackPanel sums its visible children, the spacing gaps and its margins. A vertical one takes
    /// its widest child, and other panels take their widest visible child. Leaves use desired
    /// width. For example, a horizontal stack with children 40 and 60, spacing 4 and 2 px margins
    /// each side gives 40+60+4+2+2 = 108.
    /// </summary>
    private static double ResolveContentWidth(Control? control)
    {
        if (control is null)
        {
            return 0;
        }

        if (control is Border border && border.Child is { } borderChild)
        {
            return ResolveContentWidth(borderChild) + control.Margin.Left + control.Margin.Right;
        }

        if (control is StackPanel stackPanel)
        {
            var childWidths = stackPanel.Children
                .OfType<Control>()
                .Where(static child => child.IsVisible)
                .Select(ResolveContentWidth)
                .ToList();

            if (stackPanel.Orientation == Orientation.Horizontal)
            {
                return childWidths.Sum() +
                       Math.Max(0, childWidths.Count - 1) * stackPanel.Spacing +
                       control.Margin.Left +
                       control.Margin.Right;
            }

            return (childWidths.Count == 0 ? ResolveDesiredControlWidth(control) : childWidths.Max()) +
                   control.Margin.Left +
                   control.Margin.Right;
        }

        if (control is Panel panel && panel.Children.Count > 0)
        {
            var childWidth = panel.Children
                .OfType<Control>()
                .Where(static child => child.IsVisible)
                .Select(ResolveContentWidth)
                .DefaultIfEmpty(0)
                .Max();

            return (childWidth > 0 ? childWidth : ResolveDesiredControlWidth(control)) +
                   control.Margin.Left +
                   control.Margin.Right;
        }

        return ResolveDesiredControlWidth(control);
    }

    /// <summary>
    /// Caches each positive measurement. When a control resolves to 0, for example while hidden by
    /// overflow, the last known width still counts toward the estimate of whether it can return.
    /// </summary>
    private static double ResolveControlWidth(OverflowControlState state)
    {
        var width = ResolveControlWidth(state.Control);
        if (width > 0)
        {
            state.LastKnownWidth = width;
            return width;
        }

        return state.LastKnownWidth;
    }

    /// <summary>
    /// Snapshot of one tracked action. Parent and IndexInParent are fixed at construction, with -1
    /// when the parent is not a Panel. IsBaseVisible is updated by the controller when the
    /// control's visibility changes outside a refresh.
    /// </summary>
    private sealed class OverflowControlState
    {
        public OverflowControlState(Control control, int visualOrder)
        {
            Control = control;
            VisualOrder = visualOrder;
            Parent = control.Parent as Panel;
            IndexInParent = Parent?.Children.IndexOf(control) ?? -1;
            IsBaseVisible = ResolveResponsiveBaseVisible(control);
            LastKnownWidth = ResolveControlWidth(control);
        }

        public Control Control { get; }

        public int VisualOrder { get; }

        public Panel? Parent { get; }

        public int IndexInParent { get; }

        public bool IsBaseVisible { get; set; }

        public double LastKnownWidth { get; set; }

        public PanelHeaderOverflowAction? ResolveAction()
        {
            return TryResolveOverflowAction(Control);
        }
    }

    /// <summary>
    /// Snapshot of one separator with its panel and index. ActionControls is the shared set used to
    /// tell which siblings are tracked actions.
    /// </summary>
    private sealed class SeparatorDecorationState
    {
        public SeparatorDecorationState(
            Control control,
            Panel parent,
            int indexInParent,
            HashSet<Control> actionControls)
        {
            Control = control;
            Parent = parent;
            IndexInParent = indexInParent;
            ActionControls = actionControls;
            IsBaseVisible = ResolveResponsiveBaseVisible(control);
        }

        public Control Control { get; }

        public Panel Parent { get; }

        public int IndexInParent { get; }

        public HashSet<Control> ActionControls { get; }

        public bool IsBaseVisible { get; set; }
    }

    /// <summary>
    /// Owns the overflow behaviour for one header. Event handlers only schedule a refresh, which
    /// decides the hidden set, writes visibility and the title margin, and publishes menu entries.
    /// Dispose unhooks everything and puts controls back to their base visibility.
    /// </summary>
    private sealed class ResponsiveRightActionOverflowController : IDisposable
    {
        private readonly Border _header;
        private readonly Border _titleViewport;
        private readonly Control _tabsPanel;
        private readonly Control? _titleOverlay;
        private readonly Control _menuButton;
        private readonly PanelHeaderOverflowActionStore _overflowActionStore;
        private readonly List<OverflowControlState> _actionStates;
        private readonly List<SeparatorDecorationState> _separatorStates;
        /// <summary>
        /// Controls just made visible by a refresh, kept at opacity 0 until the next header
        /// LayoutUpdated restores them to 1.
        /// </summary>
        private readonly HashSet<Control> _deferredRevealControls = new();
        /// <summary>
        /// A hidden action needs 6 px more room than a visible one. For example, with the title
        /// edge at 300 a visible action stays while 308 fits, but a hidden one returns only once
        /// 314 fits, so widths near the limit do not flip it every pass.
        /// </summary>
        private const double OverflowRevealHysteresis = 6d;
        /// <summary>
        /// Set while Refresh writes IsVisible, so the property handlers do not mistake those writes
        /// for changes to base visibility.
        /// </summary>
        private bool _isApplyingOverflowVisibility;
        private readonly bool _confineTitleToColumn;
        private bool _isEditingExpanded;
        private bool _isRefreshScheduled;
        private bool _isWaitingForDeferredRevealLayout;
        /// <summary>
        /// Starts as NaN, so the first LayoutUpdated compares unequal to any real width and
        /// requests a refresh.
        /// </summary>
        private double _lastObservedHeaderWidth = double.NaN;
        private double _lastObservedTitleContentRightEdge = double.NaN;
        private bool _isDisposed;

        /// <summary>
        /// States are collected before older controllers are disposed. Base visibility is therefore
        /// read from the attached property the older controller kept, not from the visibility it
        /// had imposed.
        /// </summary>
        public ResponsiveRightActionOverflowController(
            Border header,
            Border titleViewport,
            Control tabsPanel,
            Control? titleOverlay,
            Control menuButton,
            PanelHeaderOverflowActionStore overflowActionStore,
            bool confineTitleToColumn,
            params Control?[] actionRoots)
        {
            _header = header;
            _titleViewport = titleViewport;
            _tabsPanel = tabsPanel;
            _titleOverlay = titleOverlay;
            _menuButton = menuButton;
            _overflowActionStore = overflowActionStore;
            _confineTitleToColumn = confineTitleToColumn;
            _actionStates = CollectOverflowControlStates(actionRoots).ToList();
            _separatorStates = CollectSeparatorDecorationStates(actionRoots, _actionStates).ToList();
            DisposeControllersOwning(_actionStates);

            // Records base visibility and ownership on each action, then listens for size,
            // visibility and detach changes.
            foreach (var state in _actionStates)
            {
                UpdateResponsiveBaseVisible(state.Control, state.IsBaseVisible);
                state.Control.SetValue(ActiveOverflowControllerProperty, this);
                state.Control.SizeChanged += OnTrackedControlSizeChanged;
                state.Control.PropertyChanged += OnActionControlPropertyChanged;
                state.Control.DetachedFromVisualTree += OnTrackedControlDetachedFromVisualTree;
            }

            foreach (var separatorState in _separatorStates)
            {
                UpdateResponsiveBaseVisible(separatorState.Control, separatorState.IsBaseVisible);
                separatorState.Control.SizeChanged += OnTrackedControlSizeChanged;
                separatorState.Control.PropertyChanged += OnSeparatorControlPropertyChanged;
                separatorState.Control.DetachedFromVisualTree += OnTrackedControlDetachedFromVisualTree;
            }

            // Header attach, layout and size changes, plus size changes of the menu button, tabs
            // and overlay, all lead back to a refresh.
            _header.AttachedToVisualTree += OnHeaderAttachedToVisualTree;
            _header.LayoutUpdated += OnHeaderLayoutUpdated;
            _header.SizeChanged += OnHeaderLayoutChanged;
            _menuButton.SizeChanged += OnHeaderLayoutChanged;
            _tabsPanel.SizeChanged += OnHeaderLayoutChanged;
            if (_titleOverlay is not null)
            {
                _titleOverlay.SizeChanged += OnHeaderLayoutChanged;
            }

            RequestRefresh();
        }

        /// <summary>
        /// Safe to call more than once. Ownership is cleared only where this controller still holds
        /// it. Each control gets its base visibility and full opacity back, the title margin is
        /// reset and the overflow store is emptied.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _header.AttachedToVisualTree -= OnHeaderAttachedToVisualTree;
            _header.LayoutUpdated -= OnHeaderLayoutUpdated;
            _header.SizeChanged -= OnHeaderLayoutChanged;
            _menuButton.SizeChanged -= OnHeaderLayoutChanged;
            _tabsPanel.SizeChanged -= OnHeaderLayoutChanged;
            if (_titleOverlay is not null)
            {
                _titleOverlay.SizeChanged -= OnHeaderLayoutChanged;
            }

            foreach (var state in _actionStates)
            {
                state.Control.SizeChanged -= OnTrackedControlSizeChanged;
                state.Control.PropertyChanged -= OnActionControlPropertyChanged;
                state.Control.DetachedFromVisualTree -= OnTrackedControlDetachedFromVisualTree;
                if (state.Control.GetValue(ActiveOverflowControllerProperty) == this)
                {
                    state.Control.SetValue(ActiveOverflowControllerProperty, null);
                }

                ResetDeferredRevealState(state.Control);
                state.Control.IsVisible = state.IsBaseVisible;
            }

            foreach (var separatorState in _separatorStates)
            {
                separatorState.Control.SizeChanged -= OnTrackedControlSizeChanged;
                separatorState.Control.PropertyChanged -= OnSeparatorControlPropertyChanged;
                separatorState.Control.DetachedFromVisualTree -= OnTrackedControlDetachedFromVisualTree;
                ResetDeferredRevealState(separatorState.Control);
                separatorState.Control.IsVisible = separatorState.IsBaseVisible;
            }

            _deferredRevealControls.Clear();

            _titleViewport.Margin = new Thickness(0);
            _overflowActionStore.Replace(Array.Empty<PanelHeaderOverflowMenuEntry>());
        }

        /// <summary>
        /// Disposes whatever controller currently owns any of these controls. That controller
        /// restores their visibility and empties its own store.
        /// </summary>
        private static void DisposeControllersOwning(IReadOnlyList<OverflowControlState> actionStates)
        {
            foreach (var state in actionStates)
            {
                var controller = state.Control.GetValue(ActiveOverflowControllerProperty);
                controller?.Dispose();
            }
        }

        /// <summary>
        /// Expanding only sets the flag, which makes Refresh return early and leaves visibility as
        /// it is. Collapsing requests a refresh to catch up on changes missed meanwhile.
        /// </summary>
        public void SetEditingExpanded(bool expanded)
        {
            if (_isEditingExpanded == expanded)
            {
                return;
            }

            _isEditingExpanded = expanded;
            if (!expanded)
            {
                RequestRefresh();
            }
        }

        /// <summary>
        /// Coalesces requests: while a refresh is posted, further requests are dropped. It runs at
        /// Render priority on the UI thread.
        /// </summary>
        private void RequestRefresh()
        {
            if (_isDisposed || _isRefreshScheduled)
            {
                return;
            }

            _isRefreshScheduled = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _isRefreshScheduled = false;
                Refresh();
            }, Avalonia.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Skips work while disposed, while the search box is expanded, or before the header has a
        /// width.
        /// </summary>
        private void Refresh()
        {
            if (_isDisposed || _isEditingExpanded || _header.Bounds.Width <= 0)
            {
                return;
            }

            var baseVisibleActions =
                _actionStates
                    .Where(state => state.IsBaseVisible)
                    .ToList();

            var overflowSet = new HashSet<OverflowControlState>();
            // When confined, the title sits in its own column, so only the header's left padding
            // counts as title. Actions then overflow only when they alone do not fit.
            double titleRightEdge = _confineTitleToColumn
                ? _header.Padding.Left
                : ResolveTitleContentRightEdge(_tabsPanel, _titleOverlay, _header);
            // Greedy pass in visual order. Each iteration re-estimates the right side without the
            // actions hidden so far and stops once the title plus margin fits. For example, header
            // 400, padding 4, menu 28, actions A, B and C at 100 each, title edge 150: 158 > 68
            // hides A; then 158 <= 168 stops, leaving B and C.
            foreach (var action in baseVisibleActions)
            {
                var rightActionsWidth = ResolveRightActionsWidth(_menuButton, _actionStates, _separatorStates, overflowSet);
                var availableWidth = _header.Bounds.Width - _header.Padding.Right - rightActionsWidth;
                var isCurrentlyVisible = action.Control.IsVisible;
                var revealMargin = TitleActionSafeGap + (isCurrentlyVisible ? 0 : OverflowRevealHysteresis);
                var availableForTitle = titleRightEdge + revealMargin;

                if (availableForTitle <= availableWidth)
                {
                    break;
                }

                overflowSet.Add(action);
            }

            _isApplyingOverflowVisibility = true;
            try
            {
                var deferredRevealTargets = new HashSet<Control>();
                foreach (var state in _actionStates)
                {
                    // Actions that are not base-visible stay hidden and are never counted as
                    // overflow.
                    var shouldBeVisible = state.IsBaseVisible && !overflowSet.Contains(state);
                    ApplyResponsiveVisibility(state.Control, shouldBeVisible, deferredRevealTargets);
                }

                foreach (var separatorState in _separatorStates)
                {
                    var shouldBeVisible = separatorState.IsBaseVisible &&
                                           HasVisibleActionBeforeSeparator(separatorState, overflowSet);
                    ApplyResponsiveVisibility(separatorState.Control, shouldBeVisible, deferredRevealTargets);
                }

                // Width is recomputed with the final hidden set. In the unconfined layout the
                // viewport gets that width plus 8 px as a right margin, so tabs clip before
                // reaching the actions.
                var rightActionsWidth = ResolveRightActionsWidth(_menuButton, _actionStates, _separatorStates, overflowSet);
                _titleViewport.Margin = _confineTitleToColumn
                    ? new Thickness(0)
                    : new Thickness(
                        0,
                        0,
                        rightActionsWidth > 0 ? rightActionsWidth + 8d : 0,
                        0);

                // Newly shown controls stay transparent until the header's next LayoutUpdated.
                if (deferredRevealTargets.Count > 0)
                {
                    foreach (var deferredRevealControl in deferredRevealTargets)
                    {
                        _deferredRevealControls.Add(deferredRevealControl);
                    }

                    _isWaitingForDeferredRevealLayout = true;
                }
            }
            finally
            {
                _isApplyingOverflowVisibility = false;
            }

            // Forces a layout pass so LayoutUpdated fires and the deferred controls are revealed.
            if (_isWaitingForDeferredRevealLayout)
            {
                _header.InvalidateMeasure();
                _header.InvalidateArrange();
            }

            // The recorded width and title edge let OnHeaderLayoutUpdated request another refresh
            // only when either has moved by half a pixel or more.
            _overflowActionStore.Replace(BuildOverflowMenuEntries(_actionStates, _separatorStates, overflowSet));
            _lastObservedHeaderWidth = _header.Bounds.Width;
            _lastObservedTitleContentRightEdge = ResolveTitleContentRightEdge(
                _tabsPanel,
                _titleOverlay,
                _header);
        }

        private void OnHeaderAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            RequestRefresh();
        }

        /// <summary>
        /// First restores full opacity to the deferred controls. It then compares the current width
        /// and title edge with those recorded by the last refresh, so a stable layout stops
        /// scheduling refreshes.
        /// </summary>
        private void OnHeaderLayoutUpdated(object? sender, EventArgs e)
        {
            if (_isDisposed)
            {
                return;
            }

            if (_isWaitingForDeferredRevealLayout)
            {
                _isWaitingForDeferredRevealLayout = false;
                foreach (var deferredRevealControl in _deferredRevealControls)
                {
                    ResetDeferredRevealState(deferredRevealControl);
                }

                _deferredRevealControls.Clear();
            }

            var headerWidth = _header.Bounds.Width;
            var titleRightEdge = ResolveTitleContentRightEdge(
                _tabsPanel,
                _titleOverlay,
                _header);

            if (!AreClose(headerWidth, _lastObservedHeaderWidth) ||
                !AreClose(titleRightEdge, _lastObservedTitleContentRightEdge))
            {
                RequestRefresh();
            }
        }

        /// <summary>
        /// Two NaNs count as close. NaN against a number never does, because the difference is NaN
        /// and fails the comparison. Otherwise values within 0.5 px are close.
        /// </summary>
        private static bool AreClose(double left, double right)
        {
            return double.IsNaN(left) && double.IsNaN(right) || Math.Abs(left - right) < 0.5d;
        }

        private void OnHeaderLayoutChanged(object? sender, SizeChangedEventArgs e)
        {
            RequestRefresh();
        }

        private void OnTrackedControlSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            RequestRefresh();
        }

        /// <summary>
        /// An IsVisible change made outside a refresh becomes the action's new base visibility,
        /// both in its state and in the attached property, and triggers a refresh.
        /// </summary>
        private void OnActionControlPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isDisposed || _isApplyingOverflowVisibility || e.Property != Visual.IsVisibleProperty ||
                sender is not Control control)
            {
                return;
            }

            var state = _actionStates.FirstOrDefault(candidate => candidate.Control == control);
            if (state is null)
            {
                return;
            }

            state.IsBaseVisible = control.IsVisible;
            UpdateResponsiveBaseVisible(control, state.IsBaseVisible);
            RequestRefresh();
        }

        /// <summary>
        /// Same as the action handler, for separators.
        /// </summary>
        private void OnSeparatorControlPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isDisposed || _isApplyingOverflowVisibility || e.Property != Visual.IsVisibleProperty ||
                sender is not Control control)
            {
                return;
            }

            var state = _separatorStates.FirstOrDefault(candidate => candidate.Control == control);
            if (state is null)
            {
                return;
            }

            state.IsBaseVisible = control.IsVisible;
            UpdateResponsiveBaseVisible(control, state.IsBaseVisible);
            RequestRefresh();
        }

        /// <summary>
        /// A control leaving the visual tree is restored to its base visibility and full opacity
        /// and removed from the pending reveals. It stays subscribed and tracked.
        /// </summary>
        private void OnTrackedControlDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            if (_isDisposed || _isApplyingOverflowVisibility || sender is not Control control)
            {
                return;
            }

            _deferredRevealControls.Remove(control);
            ResetDeferredRevealState(control);
            control.IsVisible = ResolveResponsiveBaseVisible(control);
        }

        /// <summary>
        /// A control going from hidden to shown is set to opacity 0 and queued for a deferred
        /// reveal. One that is already visible is kept at full opacity, and one being hidden gets
        /// opacity 1 back before IsVisible becomes false.
        /// </summary>
        private static void ApplyResponsiveVisibility(
            Control control,
            bool shouldBeVisible,
            ISet<Control> deferredRevealTargets)
        {
            if (shouldBeVisible)
            {
                if (!control.IsVisible)
                {
                    control.Opacity = 0;
                    deferredRevealTargets.Add(control);
                }
                else
                {
                    ResetDeferredRevealState(control);
                }

                control.IsVisible = true;
                return;
            }

            ResetDeferredRevealState(control);
            control.IsVisible = false;
        }

        private static void ResetDeferredRevealState(Control control)
        {
            control.Opacity = 1;
        }
    }

    /// <summary>
    /// Stacks the tabs panel and the optional overlay in the same grid cell, centred vertically and
    /// clipped.
    /// </summary>
    private static Control BuildTitleHost(
        Control tabsPanel,
        Control? titleOverlay,
        bool titleOverlayHitTestVisible)
    {
        var host = new FxGrid
        {
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Tabs are fully opaque without an overlay and transparent under one.
        var lastActivePanelVisualState = titleOverlay is null ? 1d : 0d;
        tabsPanel.Opacity = lastActivePanelVisualState;

        host.Children.Add(tabsPanel);
        if (titleOverlay is not null)
        {
            // Overlays other than the search box stop taking pointer input unless the caller
            // passes titleOverlayHitTestVisible.
            if (titleOverlay is not PanelHeaderSecuritySearchBox && !titleOverlayHitTestVisible)
            {
                titleOverlay.IsHitTestVisible = false;
            }

            host.Children.Add(titleOverlay);
        }

        return host;
    }
}

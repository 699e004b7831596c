/*
 * Keeps the call and put sides of an option T board scrolled as mirror images. A scroll on either
 * bar moves the shared header and every visible month panel on that side, then sets the other bar
 * to the maximum minus that offset, with `_hScrollSyncing` blocking the echo. Content-size reports
 * reset both bars' range and decide whether to stay pinned or keep the current offsets. A pending
 * initial sync waits until a positive maximum exists. In temporary mode, header-only placeholders
 * near the viewport become full month panels, and `_monthPanels` stays in `_groups` order. The
 * file also handles the three-column call/middle/put layout, the sticky section header and
 * column-width sync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Timers;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using SkiaSharp;
using GalvaRia.Widgets.FieldSettings;
using Grid = Avalonia.Controls.Grid;
using Border = Avalonia.Controls.Border;
using TextBlock = Avalonia.Controls.TextBlock;
using TopLevel = Avalonia.Controls.TopLevel;

namespace GalvaRia.Widgets.OptionT;

public sealed partial class OptionTBoard : UserControl
{
    private void OnCallHScrollChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Ignores every property except Value, and any change made while the other bar is being
        // written. Without the `_hScrollSyncing` check, setting the put bar below would raise
        // `OnPutHScrollChanged` and bounce the offset back and forth.
        if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty || _hScrollSyncing)
        {
            return;
        }

        int callOffset = (int)_callHScrollBar.Value;
        // Offsets apply immediately except during an interactive resize, when `false` is passed so
        // the grids can defer the update.
        _sharedCallHeader.ApplyExternalHorizontalOffset(callOffset, !_isInteractiveResizeActive);
        foreach (var panel in _monthPanels)
        {
            if (!panel.IsVisible)
            {
                continue;
            }

            panel.CallGrid.ApplyExternalHorizontalOffset(callOffset, !_isInteractiveResizeActive);
        }

        try
        {
            _hScrollSyncing = true;
            var max = _putHScrollBar.Maximum;
            // Mirrors the call offset onto the put bar. For example, with a maximum of 300 and a
            // call offset of 100, the put bar goes to 200. Values below zero are clamped to 0.
            _putHScrollBar.Value = Math.Max(0, max - callOffset);

            // Reads the offset back from the bar instead of reusing the computed number, so the
            // put grids get whatever value the bar actually holds.
            int putOffset = (int)_putHScrollBar.Value;
            _sharedPutHeader.ApplyExternalHorizontalOffset(putOffset, !_isInteractiveResizeActive);
            foreach (var panel in _monthPanels)
            {
                if (!panel.IsVisible)
                {
                    continue;
                }

                panel.PutGrid.ApplyExternalHorizontalOffset(putOffset, !_isInteractiveResizeActive);
            }
        }
        finally
        {
            _hScrollSyncing = false;
        }
    }

    private void OnPutHScrollChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Same echo guard as the call handler. This is the put-driven half of the mirrored pair.
        if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty || _hScrollSyncing)
        {
            return;
        }

        int putOffset = (int)_putHScrollBar.Value;
        _sharedPutHeader.ApplyExternalHorizontalOffset(putOffset, !_isInteractiveResizeActive);
        foreach (var panel in _monthPanels)
        {
            if (!panel.IsVisible)
            {
                continue;
            }

            panel.PutGrid.ApplyExternalHorizontalOffset(putOffset, !_isInteractiveResizeActive);
        }

        try
        {
            _hScrollSyncing = true;
            var max = _callHScrollBar.Maximum;
            // A put offset of 50 with a maximum of 300 moves the call bar to 250.
            _callHScrollBar.Value = Math.Max(0, max - putOffset);

            int callOffset = (int)_callHScrollBar.Value;
            _sharedCallHeader.ApplyExternalHorizontalOffset(callOffset, !_isInteractiveResizeActive);
            foreach (var panel in _monthPanels)
            {
                if (!panel.IsVisible)
                {
                    continue;
                }

                panel.CallGrid.ApplyExternalHorizontalOffset(callOffset, !_isInteractiveResizeActive);
            }
        }
        finally
        {
            _hScrollSyncing = false;
        }
    }

    internal void OnHorizontalContentSizeChanged(int totalWidth, double viewportWidth)
    {
        // The scrollable range is the content width minus the viewport width, never negative. For
        // example, a width of 1200 in an 800 viewport gives 400.
        double newMax = Math.Max(0, totalWidth - viewportWidth);
        double previousMax = _lastHorizontalMax;
        // The call side counts as pinned when its bar sat within the tolerance of the old maximum.
        // After a reset `_lastHorizontalMax` is -1, so the `previousMax >= 0` test stops a freshly
        // reset board from being treated as pinned.
        bool followCallRight =
            !_pendingInitialHorizontalSync &&
            previousMax >= 0 &&
            Math.Abs(_callHScrollBar.Value - previousMax) <= HorizontalPinnedTolerance;
        // The put side counts as pinned when it is at or near 0, its mirrored far end.
        bool followPutRight =
            !_pendingInitialHorizontalSync &&
            _putHScrollBar.Value <= HorizontalPinnedTolerance;
        // Differences under half a pixel count as no change. The current offsets are still pushed
        // to the visible panels, because the reporting panel may have just become visible and not
        // yet received them.
        if (totalWidth == _lastHorizontalTotalWidth &&
            Math.Abs(viewportWidth - _lastHorizontalViewportWidth) < 0.5 &&
            Math.Abs(newMax - previousMax) < 0.5)
        {
            ApplyHorizontalOffsetsToVisiblePanels(
                (int)_callHScrollBar.Value,
                (int)_putHScrollBar.Value);
            RefreshHorizontalScrollVisibility();
            return;
        }

        // Remembers the new geometry so the next identical report takes the cheap path above.
        _lastHorizontalTotalWidth = totalWidth;
        _lastHorizontalViewportWidth = viewportWidth;
        _lastHorizontalMax = newMax;
        _callHScrollBar.Maximum = newMax;
        _putHScrollBar.Maximum = newMax;
        _callHScrollBar.ViewportSize = viewportWidth;
        _putHScrollBar.ViewportSize = viewportWidth;
        // The first real geometry after a reset places the call side at its maximum and the put
        // side at 0, instead of keeping the zeros left by the reset.
        if (_pendingInitialHorizontalSync && totalWidth > 0 && viewportWidth > 0)
        {
            TryApplyPendingInitialHorizontalSync((int)newMax);
            RefreshHorizontalScrollVisibility();
            return;
        }

        // If either side was pinned before the resize, both are re-pinned to the new extremes
        // (call at the new maximum, put at 0), so the board keeps the same end in view as columns
        // grow or shrink.
        if (followCallRight || followPutRight)
        {
            ApplyHorizontalOffsets((int)newMax, 0);
        }
        else
        {
            ApplyHorizontalOffsetsToVisiblePanels(
                (int)_callHScrollBar.Value,
                (int)_putHScrollBar.Value);
        }

        RefreshHorizontalScrollVisibility();
    }

    private void RefreshHorizontalScrollVisibility()
    {
        // The visibility decision rests entirely with `ShouldKeepHorizontalScrollVisible`. This
        // method only applies it to both bars.
        SetBothHorizontalScrollVisible(ShouldKeepHorizontalScrollVisible());
    }

    private void RefreshSharedColumnHeaders()
    {
        // Rebuilds the header field list from the current OptionT field configuration on each
        // call.
        var currentHeaderFields = ResolveCurrentOptionTHeaderFields();
        RefreshSharedColumnHeaders(currentHeaderFields);
    }

    private void RefreshSharedColumnHeaders(List<QuoteField> headerFields)
    {
        // An empty field list leaves the existing headers unchanged instead of clearing them.
        if (headerFields.Count == 0)
        {
            return;
        }

        _sharedCallHeader.SetGridColumnHeader(headerFields, false, false);
        _sharedPutHeader.SetGridColumnHeader(headerFields, false, false);
        // The middle header takes its height from the call header, so all three header cells line
        // up.
        _sharedMiddleHeader.SetGridHeaderHeight(_sharedCallHeader.GridHeaderHeight);
        // Header rebuilds can reset a grid's scroll position, so the current bar offsets are
        // applied again afterwards.
        ApplyHorizontalOffsetsToVisiblePanels(
            (int)_callHScrollBar.Value,
            (int)_putHScrollBar.Value);
    }

    private static List<QuoteField> ResolveCurrentOptionTHeaderFields()
        => ResolveOptionTHeaderFields(FieldConfigProviders.OptionT.CurrentKeys);

    private static List<QuoteField> ResolveOptionTHeaderFields(IReadOnlyList<string> keys)
    {
        var headerFields = new List<QuoteField>();
        // A null key list falls back to the current OptionT keys.
        foreach (var key in keys ?? FieldConfigProviders.OptionT.CurrentKeys)
        {
            // Keys must parse as unsigned integers under the invariant culture. Any other key is
            // skipped silently, and field order follows key order.
            if (!uint.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint dataID))
            {
                continue;
            }

            var qf = DataModelConstants.GetQuoteField(dataID, 1);
            // Unknown or bad fields are dropped, so the result can be shorter than the key list or
            // empty.
            if (qf == null || qf.IsBad)
            {
                continue;
            }

            headerFields.Add(qf);
        }

        return headerFields;
    }

    private void SchedulePendingInitialHorizontalSync()
    {
        // Two attempts are posted, one at Loaded priority and one at ApplicationIdle, in case
        // layout has not produced a scroll range by the first. Once one attempt succeeds the flag
        // is cleared and the other returns at once.
        Dispatcher.UIThread.Post(() => TryApplyPendingInitialHorizontalSync(), DispatcherPriority.Loaded);
        Dispatcher.UIThread.Post(() => TryApplyPendingInitialHorizontalSync(), DispatcherPriority.ApplicationIdle);
    }

    private void TryApplyPendingInitialHorizontalSync(int? knownMax = null)
    {
        if (!_pendingInitialHorizontalSync)
        {
            return;
        }

        // A null or non-positive known maximum means the range is looked up from the live bars and
        // grids.
        int max = knownMax.GetValueOrDefault();
        if (max <= 0)
        {
            max = ResolveCurrentHorizontalScrollMaximum();
        }

        // With no scrollable range yet, the flag stays set, so a later size report or posted retry
        // can still perform the initial placement.
        if (max <= 0)
        {
            return;
        }

        // The flag is cleared before offsets are applied, so the placement happens only once per
        // reset.
        _pendingInitialHorizontalSync = false;
        ApplyHorizontalOffsets(max, 0);
    }

    private int ResolveCurrentHorizontalScrollMaximum()
    {
        // Takes the largest range reported by either bar, either shared header or any visible
        // panel's call or put grid. Bar values are floored at 0, so the result is never negative.
        int max = (int)Math.Max(0, _callHScrollBar.Maximum);
        max = Math.Max(max, (int)Math.Max(0, _putHScrollBar.Maximum));
        max = Math.Max(max, _sharedCallHeader.HorizontalScrollMaximum);
        max = Math.Max(max, _sharedPutHeader.HorizontalScrollMaximum);
        foreach (var panel in _monthPanels)
        {
            if (!panel.IsVisible)
            {
                continue;
            }

            max = Math.Max(max, panel.CallGrid.HorizontalScrollMaximum);
            max = Math.Max(max, panel.PutGrid.HorizontalScrollMaximum);
        }

        return max;
    }

    private void ResetHorizontalScrollState()
    {
        try
        {
            // The bars are zeroed under the sync guard so their change handlers do not push zero
            // offsets out to the panels.
            _hScrollSyncing = true;
            _callHScrollBar.Value = 0;
            _putHScrollBar.Value = 0;
            _callHScrollBar.Maximum = 0;
            _putHScrollBar.Maximum = 0;
            _callHScrollBar.ViewportSize = 0;
            _putHScrollBar.ViewportSize = 0;
        }
        finally
        {
            _hScrollSyncing = false;
        }

        // Re-arms the initial sync, so the next usable geometry pins call right and put left
        // again.
        _pendingInitialHorizontalSync = true;
        _isHorizontalScrollDragging = false;
        SetBothExpanded(false);
        SetBothHorizontalScrollVisible(false);
        // Setting these to -1 makes the next size report count as a change and fails the pinned
        // check in `OnHorizontalContentSizeChanged`.
        _lastHorizontalTotalWidth = -1;
        _lastHorizontalViewportWidth = -1;
        _lastHorizontalMax = -1;
    }

    private void ApplyHorizontalOffsets(int callOffset, int putOffset)
    {
        // Writes both bars under the guard so neither change handler runs or mirrors the other.
        // The panels are then updated directly with the requested pair.
        try
        {
            _hScrollSyncing = true;
            _callHScrollBar.Value = Math.Max(0, callOffset);
            _putHScrollBar.Value = Math.Max(0, putOffset);
        }
        finally
        {
            _hScrollSyncing = false;
        }

        ApplyHorizontalOffsetsToVisiblePanels(callOffset, putOffset);
    }

    private void ApplyHorizontalOffsetsToVisiblePanels(int callOffset, int putOffset)
    {
        // During an interactive resize the offsets go out with `immediate` false; otherwise they
        // apply at once.
        bool immediate = !_isInteractiveResizeActive;
        _sharedCallHeader.ApplyExternalHorizontalOffset(callOffset, immediate);
        _sharedPutHeader.ApplyExternalHorizontalOffset(putOffset, immediate);
        // Hidden month panels are skipped. They receive current offsets later, through the
        // content-size path, when they report their size.
        foreach (var panel in _monthPanels)
        {
            if (!panel.IsVisible)
            {
                continue;
            }

            panel.CallGrid.ApplyExternalHorizontalOffset(callOffset, immediate);
            panel.PutGrid.ApplyExternalHorizontalOffset(putOffset, immediate);
        }
    }

    private void ApplySymmetricHorizontalColumns(Grid grid)
        => ApplySymmetricThreeColumnLayout(grid, !_hideCallSide, !_hidePutSide);

    private static void ApplySymmetricThreeColumnLayout(
        Grid grid,
        bool showCall,
        bool showPut)
    {
        // Grids with fewer than three columns are left alone.
        if (grid.ColumnDefinitions.Count < 3)
        {
            return;
        }

        double totalWidth = grid.Bounds.Width;
        // Before the grid has a usable width, the sides use star sizing around a fixed middle, and
        // a hidden side collapses to zero.
        if (totalWidth <= 0 || double.IsNaN(totalWidth) || double.IsInfinity(totalWidth))
        {
            grid.ColumnDefinitions[0].Width = showCall
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(0);
            grid.ColumnDefinitions[1].Width = new GridLength(MiddleColumnWidth);
            grid.ColumnDefinitions[2].Width = showPut
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(0);
            return;
        }

        // With a real width, the sides get fixed pixel widths. For example, a width of 1000 and a
        // middle of 120 gives 440 per side when both are shown, or 880 for the only visible side.
        // A grid narrower than the middle column gets all of its width in the middle and 0 for the
        // sides.
        double middle = Math.Min(MiddleColumnWidth, Math.Max(0, totalWidth));
        int visibleSideCount = (showCall ? 1 : 0) + (showPut ? 1 : 0);
        double sideWidth = visibleSideCount > 0
            ? Math.Max(0, totalWidth - middle) / visibleSideCount
            : 0;
        grid.ColumnDefinitions[0].Width = showCall
            ? new GridLength(sideWidth)
            : new GridLength(0);
        grid.ColumnDefinitions[1].Width = new GridLength(middle);
        grid.ColumnDefinitions[2].Width = showPut
            ? new GridLength(sideWidth)
            : new GridLength(0);
    }

    private void UpdateStickyHeader()
    {
        // At the top of the scroll view every section header is already on screen, so the sticky
        // copy is hidden.
        double viewTop = _scroll.Offset.Y;
        if (viewTop <= 0)
        {
            _stickySectionHeader.IsVisible = false;
            return;
        }

        // Relies on `_monthPanels` being in top-to-bottom order. Panels wholly above the view top
        // are skipped, and the loop stops at the first panel that starts below it.
        foreach (var panel in _monthPanels)
        {
            if (!panel.IsVisible) continue;
            var topLeft = panel.TranslatePoint(new Point(0, 0), _monthsHost);
            if (topLeft == null) continue;
            double panelTop = topLeft.Value.Y;
            double panelBottom = panelTop + panel.Bounds.Height;
            double headerHeight = panel.SectionHeaderHeight;

            if (panelBottom <= viewTop)
            {
                continue;
            }

            if (panelTop > viewTop)
            {
                break;
            }

            double overlap = panelBottom - viewTop;
            // While the covering panel's bottom edge is closer than one header height, a negative
            // top margin pushes the sticky header up with it. For example, a header height of 28
            // and an overlap of 10 gives a margin of -18.
            double headerMargin = overlap < headerHeight ? overlap - headerHeight : 0;
            _stickySectionHeader.Margin = new Thickness(0, headerMargin, 0, 0);
            _stickySectionHeader.UpdateFrom(panel);
            _stickySectionHeader.IsVisible = true;
            return;
        }

        // Reached when no visible panel spans the view top, for example in a gap or past the last
        // panel.
        _stickySectionHeader.IsVisible = false;
    }

    private void FlushTemporaryDeferredPanelsInViewport(string reason)
    {
        // Does nothing outside temporary mode, when there are neither panels nor placeholders, or
        // while the scroll viewer is hidden.
        if (!_isTemporaryMode ||
            (_monthPanels.Count == 0 && _temporaryPlaceholderGroups.Count == 0) ||
            !_scroll.IsVisible)
        {
            return;
        }

        double viewTop = _scroll.Offset.Y;
        // Falls back to the scroll viewer's own height when the viewport has not been measured
        // yet.
        double viewportHeight = _scroll.Viewport.Height > 0
            ? _scroll.Viewport.Height
            : _scroll.Bounds.Height;
        int createdCount = 0;
        // With no height at all, no position test is possible. The first visible children, up to
        // the fallback count, are hydrated and flushed instead.
        if (viewportHeight <= 0)
        {
            foreach (var candidate in _monthsHost.Children
                .OfType<Control>()
                .Where(control => control.IsVisible)
                .Take(TemporaryDeferredInitialFallbackCount)
                .ToList())
            {
                var panel = ResolveTemporaryPanelForViewportCandidate(candidate, reason, out bool createdPanel);
                if (createdPanel)
                {
                    createdCount++;
                }

                panel?.FlushDeferredLoadIfVisible();
            }

            return;
        }

        double viewBottom = viewTop + viewportHeight;
        // Candidates are taken from the viewport widened by a buffer above and below, so panels
        // just off screen load before they scroll into view. The upper edge is clamped at 0.
        double buffer = viewportHeight * TemporaryDeferredViewportBufferFactor;
        double candidateTop = Math.Max(0, viewTop - buffer);
        double candidateBottom = viewBottom + buffer;
        var candidates = new List<Control>();
        foreach (var candidate in _monthsHost.Children.OfType<Control>())
        {
            if (!candidate.IsVisible)
            {
                continue;
            }

            var topLeft = candidate.TranslatePoint(new Point(0, 0), _monthsHost);
            if (topLeft == null)
            {
                continue;
            }

            double y = topLeft.Value.Y;
            // Unarranged children fall back to their desired height, and a minimum of 1 pixel
            // gives even empty children a range to test.
            double height = candidate.Bounds.Height > 0
                ? candidate.Bounds.Height
                : candidate.DesiredSize.Height;
            double bottom = y + Math.Max(1, height);
            if (bottom < candidateTop || y > candidateBottom)
            {
                continue;
            }

            candidates.Add(candidate);
        }

        foreach (var candidate in candidates)
        {
            // Placeholders stop being hydrated once this flush has created the maximum number of
            // panels. Children that are already panels are still flushed.
            if (_temporaryPlaceholderGroups.ContainsKey(candidate) &&
                createdCount >= TemporaryDeferredMaxHydratePerFlush)
            {
                continue;
            }

            var panel = ResolveTemporaryPanelForViewportCandidate(candidate, reason, out bool createdPanel);
            if (createdPanel)
            {
                createdCount++;
            }

            panel?.FlushDeferredLoadIfVisible();
        }
    }

    private MonthGroupPanel? ResolveTemporaryPanelForViewportCandidate(
        Control candidate,
        string? reason,
        out bool created)
    {
        // `created` is true whenever the candidate is a registered placeholder, and that is what
        // the caller counts against the per-flush limit.
        created = false;
        if (candidate is MonthGroupPanel panel)
        {
            return panel;
        }

        if (!_temporaryPlaceholderGroups.TryGetValue(candidate, out var placeholderGroup))
        {
            return null;
        }

        created = true;
        return EnsureTemporaryPanelForGroup(placeholderGroup, reason);
    }

    private MonthGroupPanel EnsureTemporaryPanelForGroup(ExpiryGroup group, string? reason)
    {
        // Idempotent per group: a group that already has a panel gets that panel back, and nothing
        // is inserted twice.
        if (_monthPanelByGroup.TryGetValue(group, out var existingPanel))
        {
            return existingPanel;
        }

        // The placeholder's index is looked up before anything changes, so the new panel takes its
        // exact slot and the vertical order is kept.
        int placeholderIndex = FindTemporaryPlaceholderIndex(group);
        var panel = CreateMonthGroupPanel(group);
        _monthPanelByGroup[group] = panel;
        InsertLoadedPanel(panel);

        if (placeholderIndex >= 0)
        {
            var placeholder = _monthsHost.Children[placeholderIndex];
            // Unregisters the placeholder so later flushes and index lookups no longer find it.
            _temporaryPlaceholderGroups.Remove(placeholder);
            _monthsHost.Children.RemoveAt(placeholderIndex);
            _monthsHost.Children.Insert(placeholderIndex, panel);
        }
        else
        {
            // Without a placeholder the panel goes to the end of the host.
            _monthsHost.Children.Add(panel);
        }

        // Data loading is queued after insertion. The underlying quote is replayed, and the
        // subscription tag carries the caller's reason.
        var initialRows = BuildInitialGridData(group.Pairs);
        panel.QueueLoadPairs(group.Pairs, initialRows, false);
        ReplayUnderlyingQuoteForPanel(panel);
        QueueSubscribeUnderlyingForGroups(new[] { group }, "hydrate:" + reason);
        ScheduleTopFilterRefresh();
        return panel;
    }

    private int FindTemporaryPlaceholderIndex(ExpiryGroup group)
    {
        for (int i = 0; i < _monthsHost.Children.Count; i++)
        {
            if (_monthsHost.Children[i] is Control control &&
                _temporaryPlaceholderGroups.TryGetValue(control, out var placeholderGroup) &&
                ReferenceEquals(placeholderGroup, group))
            {
                return i;
            }
        }

        return -1;
    }

    private void InsertLoadedPanel(MonthGroupPanel panel)
    {
        // Inserts the panel in front of the first existing panel whose group comes later in
        // `_groups`. For example, with groups A, B and C and panels for A and C, B goes in at
        // index 1. If no panel comes later, it is appended.
        int groupIndex = _groups.IndexOf(panel.Group);
        int panelIndex = _monthPanels.FindIndex(existing =>
            _groups.IndexOf(existing.Group) > groupIndex);
        if (panelIndex < 0)
        {
            _monthPanels.Add(panel);
            return;
        }

        _monthPanels.Insert(panelIndex, panel);
    }

    private MonthGroupPanel CreateMonthGroupPanel(ExpiryGroup group)
    {
        var panel = new MonthGroupPanel(group);
        // A new panel copies the board's current settings: main-month flag, moneyness filter, side
        // visibility, top filter (reset to None) and ATM window. Auto-selection is switched off.
        panel.SetMainMonth(IsMainMonthGroup(group));
        ApplyRowDoubleClickBehavior(panel);
        panel.SetMoneynessFilter(_moneynessFilter);
        panel.SetSidesVisibility(!_hideCallSide, !_hidePutSide);
        panel.SetTopFilter(OptionTopFilter.None, _dataCache);
        panel.SetAtmWindow(_atmWindow);
        panel.EnableAutoSelection = false;
        panel.HorizontalContentSizeChanged += OnHorizontalContentSizeChanged;
        panel.SecuritySelected += OnPanelSecuritySelected;
        panel.UnderlyingReferenceActivated += OnPanelUnderlyingReferenceActivated;
        // The panel's own column headers are hidden because the board draws shared call, middle
        // and put headers above all panels.
        panel.HideInternalColumnHeaders();
        // Width changes in any panel feed the board-wide sync handlers below.
        panel.AddColumnWidthChangedHandler(OnAnyCallColumnWidthChanged, OnAnyPutColumnWidthChanged);
        return panel;
    }

    private Control CreateTemporaryGroupPlaceholder(ExpiryGroup group)
    {
        // The arrow shows the group's current expanded state. The icon ignores hits so taps reach
        // the placeholder border.
        var arrow = new GalvaRia.UI.GalvaRiaIcon(
            group.IsExpanded ? GalvaRia.UI.FigmaIconKeys.CommonArrowUp12 : GalvaRia.UI.FigmaIconKeys.CommonArrowDown12,
            "Brush.IconSecondary",
            "Brush.IconActive")
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            SizePattern = GalvaRia.UI.IconSizePattern.Adaptive,
            IsHitTestVisible = false
        };

        var title = OptionTSectionHeaderVisuals.CreateHeaderTitleText(ResolveTemporaryGroupTitle(group));
        var stateBadgeHost = OptionTSectionHeaderVisuals.CreateMonthStateBadgeHost();
        OptionTSectionHeaderVisuals.RefreshMonthStateBadges(
            stateBadgeHost,
            group.IsSerialOption,
            IsMainMonthGroup(group));

        var leftDaysText = OptionTSectionHeaderVisuals.CreateBadgeText();
        leftDaysText.Text = $"剩余 {GetTemporaryLeftDays(group.ExpireDate)} 天";

        var historyVolatilityText = OptionTSectionHeaderVisuals.CreateBadgeText();
        historyVolatilityText.Text = $"历史波动率 {ResolveGroupHistoryVolatilityText(group)}";

        var headerStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerStack.SetSpacingMetric(GalvaRia.UI.ComponentMetricKeys.GapXs);
        headerStack.BindThemeTokens(() =>
            headerStack.Height = GalvaRia.UI.Themes.Fonts[GalvaRia.UI.LineHeightKeys.Height18],
            GalvaRia.UI.LineHeightKeys.Height18);
        headerStack.Children.Add(arrow);
        headerStack.Children.Add(title);
        headerStack.Children.Add(OptionTSectionHeaderVisuals.CreateBadge(leftDaysText));
        headerStack.Children.Add(OptionTSectionHeaderVisuals.CreateBadge(historyVolatilityText));
        headerStack.Children.Add(stateBadgeHost);

        var callLabel = OptionTSectionHeaderVisuals.CreateSideHeaderLabel(
            "认购(C)",
            HorizontalAlignment.Right);
        var putLabel = OptionTSectionHeaderVisuals.CreateSideHeaderLabel(
            "认沽(P)",
            HorizontalAlignment.Left);
        // The call and put side labels appear only when the group is expanded and that side is not
        // hidden.
        callLabel.IsVisible = group.IsExpanded && !_hideCallSide;
        putLabel.IsVisible = group.IsExpanded && !_hidePutSide;

        var placeholder = new Border
        {
            Height = 28,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = OptionTSectionHeaderVisuals.CreateHeaderGrid(
                headerStack,
                callLabel,
                putLabel)
        };
        placeholder.BindBackgroundBrush("Brush.SurfaceTertiary2");
        placeholder.SetPaddingMetrics(
            GalvaRia.UI.ComponentMetricKeys.PaddingMd,
            GalvaRia.UI.ComponentMetricKeys.PaddingSm,
            GalvaRia.UI.ComponentMetricKeys.PaddingSm,
            GalvaRia.UI.ComponentMetricKeys.PaddingSm);
        // A tap flips the expansion flag, builds the real panel in the placeholder's slot, then
        // flushes any other placeholders now near the viewport.
        placeholder.Tapped += (_, _) =>
        {
            group.IsExpanded = !group.IsExpanded;
            EnsureTemporaryPanelForGroup(group, "placeholder-tap");
            FlushTemporaryDeferredPanelsInViewport("placeholder-tap");
        };

        // Registration in this map is how the flush and index lookups recognise this control as a
        // placeholder.
        _temporaryPlaceholderGroups[placeholder] = group;
        return placeholder;
    }

    private bool IsMainMonthGroup(ExpiryGroup group)
        => !string.IsNullOrEmpty(_mainMonthExpiry) &&
           string.Equals(GetMonthFilterKey(group), _mainMonthExpiry, StringComparison.OrdinalIgnoreCase);

    private static string ResolveTemporaryGroupTitle(ExpiryGroup group)
    {
        if (!string.IsNullOrWhiteSpace(group.UnderlyingName))
        {
            return group.UnderlyingName.Trim();
        }

        // A group without an underlying name is treated as an invalid state and throws, instead of
        // drawing an untitled header.
        throw new InvalidOperationException(
            $"OptionT temporary group missing UnderlyingName: {group.ExpireDate:yyyyMMdd}|{group.UnderlyingKey}|{group.MonthKey}");
    }

    private string ResolveGroupHistoryVolatilityText(ExpiryGroup group)
    {
        // Uses the first pair with a cached historical volatility, trying the call before the put.
        // If none has one, it falls back to "--".
        foreach (var pair in group.Pairs)
        {
            if (TryFormatGroupHistoryVolatility(pair.CallSecurity, out var text) ||
                TryFormatGroupHistoryVolatility(pair.PutSecurity, out text))
            {
                return text;
            }
        }

        return "--";
    }

    private bool TryFormatGroupHistoryVolatility(Security? security, out string text)
    {
        text = string.Empty;
        if (Security.IsNullOrBad(security) ||
            !_dataCache.TryGetValue(security, out var quote) ||
            !TryGetDouble(quote, QuoteFields.history_volatility, out double value))
        {
            return false;
        }

        // Formats with up to two decimals. For example, 23.456 becomes "23.46%" and 20 becomes
        // "20%".
        text = value.ToString("0.##") + "%";
        return true;
    }

    private void OnAnyCallColumnWidthChanged(GalvaRia.Interface.SecurityPaintGrid.ColumnArgs args)
    {
        // Reentrancy guard: resizing the other grids can raise their own width-changed events, and
        // without this each would start another round of sync.
        if (_columnWidthSyncing) return;
        _columnWidthSyncing = true;
        try
        {
            _sharedCallHeader.SyncColumnWidthByField(args.QuoteField, args.ColumnWidth);
            // Unlike offset sync, width sync covers every panel, including hidden ones, so they
            // already match when they appear.
            foreach (var monthPanel in _monthPanels)
            {
                monthPanel.CallGrid.SyncColumnWidthByField(args.QuoteField, args.ColumnWidth);
            }
        }
        finally
        {
            _columnWidthSyncing = false;
        }
    }

    private void OnAnyPutColumnWidthChanged(GalvaRia.Interface.SecurityPaintGrid.ColumnArgs args)
    {
        // Put-side counterpart with the same guard. It shares the same flag, so a sync on one side
        // also blocks a nested sync on the other.
        if (_columnWidthSyncing) return;
        _columnWidthSyncing = true;
        try
        {
            _sharedPutHeader.SyncColumnWidthByField(args.QuoteField, args.ColumnWidth);
            foreach (var monthPanel in _monthPanels)
            {
                monthPanel.PutGrid.SyncColumnWidthByField(args.QuoteField, args.ColumnWidth);
            }
        }
        finally
        {
            _columnWidthSyncing = false;
        }
    }

    /// <summary>
    /// Read-only views over the board's internal state. Callers see live collections, not
    /// snapshots.
    /// </summary>
    public IReadOnlyList<string> CachedMonthList => _cachedMonthList;

    public IReadOnlyList<ExpiryGroup> Groups => _groups;

    public string SelectedExpiry => _selectedExpiry;

    public OptionKind CurrentKind => _currentKind;
}

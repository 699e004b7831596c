/*
 * Draws horizontal price lines for trade items of the current security across the main chart
 * panel, each with a small label chip, and lets the user fold, expand and pin lines that sit close
 * together. Render filters and sorts the lines, groups those within a few pixels of each other,
 * and rebuilds every per-frame structure: hit zones, group membership, dropdown row zones and card
 * layouts. The pointer handlers act on the structures left by the last Render, and
 * RenderExpandedOverlay paints the dropdown cards that Render queued, so it must run after Render
 * in the same frame. Style, data, account-scope and theme events only ask the host to replot
 * through NotifyHost, and pinned line keys are persisted as a JSON string array in the config
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// Works as a main-panel chart plugin and a pointer interceptor. OnAttached must run first, because
/// Render, HitTest and RenderExpandedOverlay do nothing while the style or data service is missing.
/// </summary>
public sealed class TradeLinePlugin : IChartPlugin, IPointerInputInterceptor
{
    /// <summary>
    /// Shared by every label; MakeText uses the fixed LabelFontSize, while MakeTextSized lets
    /// dropdown rows use 12.
    /// </summary>
    static readonly Avalonia.Media.Typeface LabelTypeface = new Avalonia.Media.Typeface("PingFang SC");

    private const double LabelFontSize = 10;
    private const double LabelPadX = 4;
    private const double LabelPadY = 2;
    private const double LabelCorner = 2;
    private const double ChipBorderWidth = 0.5;
    /// <summary>
    /// These brush properties are evaluated on each access, so a theme switch is picked up on the
    /// next draw without any caching. When a theme key resolves to null, a fixed fallback brush is
    /// used.
    /// </summary>
    private static IBrush SimPrefixBrush => SourceSolidColorBrush.Current.CreateSolidColorBrushByColor(Avalonia.Media.Color.FromRgb(0xFF, 0x95, 0x00));
    private static IBrush ChipTextBrush => Themes.Brushes["Brush.TextPrimary"] ?? Avalonia.Media.Brushes.White;
    private const double SimPrefixGap = 4;
    private const double ChipRunGap = 2;
    private const double LabelOptionGap = 2;
    private const double LabelLineGap = 2;
    private const double CaretBox = 12;
    private const double CaretGlyph = 8;
    private const double CaretTextGap = 2;
    private const double EllipsisMinWidth = 14;
    private static IBrush CaretBrush => Themes.Brushes["Brush.IconSecondary"] ?? Avalonia.Media.Brushes.Gray;
    private const double PnlTextGap = 4;
    /// <summary>
    /// Vertical pixel distance within which the cursor counts as hovering a line in HitTest.
    /// </summary>
    private const double HoverHitTolerance = 4;
    /// <summary>
    /// A line joins a group when it is within this many pixels of the group's first (topmost) line,
    /// not of its neighbour. For lines at y 100, 105 and 111, the first two form a group (5 px
    /// apart) and 111 starts a new one (11 px from 100).
    /// </summary>
    private const double GroupTolerance = 6;
    private const double ExpandedRowHeight = 26;
    private static IBrush ExpandButtonBg => Themes.Brushes["Brush.Menu.Background"] ?? Avalonia.Media.Brushes.Black;
    private static IBrush ExpandButtonBorder => Themes.Brushes["Brush.Border04"] ?? Avalonia.Media.Brushes.Transparent;
    private static IBrush ExpandButtonPressedBg => Themes.Brushes["Brush.SurfaceHover"] ?? Avalonia.Media.Brushes.Transparent;
    /// <summary>
    /// Keyed by kind, and stores the style that produced each pen. A cached pen is reused only
    /// while the current style compares equal to that style. The cache is cleared on detach and on
    /// every style or theme change.
    /// </summary>
    private readonly Dictionary<TradeLineKind, (TradeLineStyle Style, Avalonia.Media.Pen Pen)> _penCache = new();
    /// <summary>
    /// Holds LineKey values with ordinal comparison. A pinned line sorts first in its group, so it
    /// becomes the group's visible header line.
    /// </summary>
    private readonly HashSet<string> _pinnedLineKeys = new(StringComparer.Ordinal);
    private string? _pinPath;
    /// <summary>
    /// Keys of every group drawn expanded in the last Render. TryHandlePressed collapses all of
    /// them when a click lands outside every card.
    /// </summary>
    private readonly List<string> _expandedMembers = new();
    private string _securityKey = string.Empty;
    private string _groupId = string.Empty;
    private ITradeLineAccountScope? _accountScope;
    /// <summary>
    /// The canvas and its ancestor widget are looked up again only when the overlay returns a
    /// different canvas instance.
    /// </summary>
    private Visual? _hostCanvas;
    private GalvaRia.Business.Layout.Widget? _hostWidget;
    /// <summary>
    /// Rebuilt on each Render: count buttons with action 'e' or 'c', and pin icons with 'p'.
    /// TryHandlePressed checks them in list order, and the first zone that contains the click wins.
    /// </summary>
    private readonly List<HitZone> _hitZones = new();
    /// <summary>
    /// Maps a group key to its member keys for the last frame, so a button click can expand,
    /// collapse or unpin the whole group by key.
    /// </summary>
    private readonly Dictionary<string, List<string>> _groupMembers = new(StringComparer.Ordinal);
    /// <summary>
    /// Row rectangles of the expanded dropdowns; TryHandleMoved uses them to track which row is
    /// hovered.
    /// </summary>
    private readonly List<(Avalonia.Rect Rect, string LineKey)> _rowZones = new();
    /// <summary>
    /// Action is 'e' to expand, 'c' to collapse and 'p' to pin; ApplyButton ignores any other
    /// character.
    /// </summary>
    private readonly record struct HitZone(Avalonia.Rect Rect, string GroupKey, string LineKey, TradeLineKind Kind, char Action);
    /// <summary>
    /// Card rectangles; a click inside one of them does not collapse the expanded groups.
    /// </summary>
    private readonly List<Avalonia.Rect> _expandedCards = new();
    /// <summary>
    /// Layouts computed during Render and painted later by RenderExpandedOverlay, so the cards are
    /// drawn above everything Render drew.
    /// </summary>
    private readonly List<DropdownLayout> _pendingDropdowns = new();
    private sealed record DropdownLayout(Avalonia.Rect Card, List<DropRowLayout> Rows);
    private readonly record struct DropRowLayout(Avalonia.Rect RowRect, Avalonia.Rect IconRect, double SampleX, double TextX, double TextMax, TradeLineSnapshot Line);
    /// <summary>
    /// The card is 232 px wide unless the plot area is narrower, and each row takes 36 px plus 4 px
    /// of padding at the top and bottom of the card.
    /// </summary>
    private const double DropCardWidth = 232;
    private const double DropRowHeight = 36;
    private const double DropCardPadV = 4;
    private const double DropCardCorner = 6;
    private const double DropRowPadLeft = 12;
    private const double DropRowPadRight = 8;
    private const double DropRowGap = 8;
    private const double DropSampleSlot = 32;
    private const double DropSampleLine = 24;
    private const double DropSampleWidth = 1.5;
    private const double DropIconBox = 20;
    private const double DropIconGlyph = 16;
    private const double DropIconHoverCorner = 4;
    private const double DropRowFontSize = 12;
    private const double DropCardGap = 2;
    private static IBrush DropCardBorder => Themes.Brushes["Brush.Border12"] ?? Avalonia.Media.Brushes.Transparent;
    private static IBrush DropRowHoverBg => Themes.Brushes["Brush.SurfaceHover"] ?? Avalonia.Media.Brushes.Transparent;
    private ITradeLineStyleService? _styles;
    private ITradeLineDataSource? _dataSource;
    /// <summary>
    /// Last pointer position in canvas coordinates. Only TryHandleMoved sets it, and nothing here
    /// clears it.
    /// </summary>
    private Point? _hoverPos;
    private string? _hoveredLineKey;
    private string? _hoveredRowKey;
    /// <summary>
    /// Plot top from the last Render. HitTest runs outside rendering and adds it to PriceToY, which
    /// gives Y relative to the plot top, to get canvas coordinates.
    /// </summary>
    private double _lastPlotTop;

    public ChartPluginType PluginType { get; } = ChartPluginType.TradeLine;
    public IChartDataProvider? DataProvider { get; set; }
    public IChartViewContext? ViewContext { get; set; }
    public IOverlayUIContainer? OverlayUIContainer { get; set; }
    /// <summary>
    /// No host events are requested, and ReceiveHostEvent ignores whatever arrives.
    /// </summary>
    public IReadOnlyList<ChartEventType> NeededEvents { get; } = Array.Empty<ChartEventType>();
    public ChartRenderScope RenderScope { get; } = ChartRenderScope.MainPanel;
    public event ChartNotifyHostHandler? NotifyHost;

    /// <summary>
    /// Calls OnDetached first, so attaching twice does not leave duplicate handlers. The
    /// account-scope handler is hooked even when the style or data service is missing. In that case
    /// the method returns before hooking the theme events or loading pins, and Render stays inert.
    /// </summary>
    public void OnAttached()
    {
        OnDetached();
        _styles = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<ITradeLineStyleService>();
        _dataSource = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<ITradeLineDataSource>();
        _accountScope = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<ITradeLineAccountScope>();
        if (_accountScope != null)
            _accountScope.Changed += OnAccountScopeChanged;
        if (_styles is null || _dataSource is null)
            return;
        _styles.Changed += OnStyleChanged;
        _dataSource.Changed += OnDataChanged;
        GalvaRia.UI.ThemeManager.Current.ThemeChanged += OnThemeChanged;
        GalvaRia.UI.ThemeManager.Current.TokenChanged += OnThemeChanged;
        LoadPins();
    }

    /// <summary>
    /// Unhooks every handler and drops the services and cached host references. This leaves Render,
    /// HitTest and the overlay as no-ops until the next OnAttached.
    /// </summary>
    public void OnDetached()
    {
        if (_styles != null) _styles.Changed -= OnStyleChanged;
        if (_dataSource != null) _dataSource.Changed -= OnDataChanged;
        if (_accountScope != null) _accountScope.Changed -= OnAccountScopeChanged;
        GalvaRia.UI.ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        GalvaRia.UI.ThemeManager.Current.TokenChanged -= OnThemeChanged;
        _styles = null;
        _dataSource = null;
        _accountScope = null;
        _hostCanvas = null;
        _hostWidget = null;
        _penCache.Clear();
    }

    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args) { }

    /// <summary>
    /// A click on a button or pin zone from the last frame applies that zone's action, requests a
    /// replot and consumes the event. Otherwise, a click outside every expanded card collapses all
    /// expanded groups and is also consumed. A click inside a card that misses a pin zone, for
    /// example on a pinned row's icon, returns false.
    /// </summary>
    public bool TryHandlePressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        var canvas = OverlayUIContainer?.GetCanvas();
        if (canvas is null)
            return false;
        var click = e.GetPosition(canvas);
        foreach (var zone in _hitZones)
        {
            if (zone.Rect.Contains(click))
            {
                ApplyButton(zone);
                NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
                return true;
            }
        }
        // Collapses every expanded group at once, not only the group nearest the click.
        if (_expandedMembers.Count > 0 && !_expandedCards.Any(r => r.Contains(click)))
        {
            TradeLineExpandState.Collapse(_securityKey, _expandedMembers);
            NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Recomputes the hovered line (by price distance) and the hovered dropdown row, and asks for a
    /// replot only when either of them changed. It always returns false, so pointer moves still
    /// reach the chart's other handlers.
    /// </summary>
    public bool TryHandleMoved(Avalonia.Input.PointerEventArgs e)
    {
        var canvas = OverlayUIContainer?.GetCanvas();
        if (canvas is null)
            return false;
        _hoverPos = e.GetPosition(canvas);
        var newKey = HitTest(_hoverPos);
        string? newRowKey = null;
        foreach (var (rect, lineKey) in _rowZones)
        {
            if (rect.Contains(_hoverPos.Value)) { newRowKey = lineKey; break; }
        }
        bool changed = !string.Equals(newKey, _hoveredLineKey, StringComparison.Ordinal)
            || !string.Equals(newRowKey, _hoveredRowKey, StringComparison.Ordinal);
        _hoveredLineKey = newKey;
        _hoveredRowKey = newRowKey;
        if (changed)
            NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
        return false;
    }

    public bool TryHandleReleased(Avalonia.Input.PointerReleasedEventArgs e) => false;

    /// <summary>
    /// For 'p', every member of the group is first removed from the pins and then the clicked key
    /// is added. This keeps at most one pin among the group's current members, and the result is
    /// written straight to disk.
    /// </summary>
    private void ApplyButton(HitZone zone)
    {
        _groupMembers.TryGetValue(zone.GroupKey, out var members);
        switch (zone.Action)
        {
            case 'e':
                if (members != null) TradeLineExpandState.Expand(_securityKey, members);
                break;
            case 'c':
                if (members != null) TradeLineExpandState.Collapse(_securityKey, members);
                break;
            case 'p':
                if (members != null)
                    foreach (var m in members) _pinnedLineKeys.Remove(m);
                _pinnedLineKeys.Add(zone.LineKey);
                SavePins();
                break;
        }
    }

    /// <summary>
    /// Draws nothing unless this is the main chart and a security, view context, style service and
    /// data source are all present. Otherwise it clears all per-frame state before rebuilding it,
    /// so zones from the previous frame never survive.
    /// </summary>
    public void Render(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx)
    {
        if (!ctx.IsMainChart
            || DataProvider?.CurrentSecurity is null
            || ViewContext is null
            || _styles is null
            || _dataSource is null)
            return;
        _lastPlotTop = ctx.PlotArea.Top;
        _hitZones.Clear();
        _groupMembers.Clear();
        _rowZones.Clear();
        _expandedCards.Clear();
        _pendingDropdowns.Clear();
        _expandedMembers.Clear();
        _securityKey = GetSecurityKey(DataProvider.CurrentSecurity);
        _groupId = ResolveGroupId();
        string? scopedAccountKey = ResolveScopedAccountKey();
        // A candle data provider always puts labels on the left; for other providers, the side
        // depends on the clock through LabelOnLeftSide.
        bool labelOnLeft = DataProvider is GalvaRia.Interface.Chart.ICandleDataProvider
                           || LabelOnLeftSide(DateTime.Now);

        var visible = new List<(TradeLineSnapshot Line, double Y)>();
        var enabledConditionLines = new List<(TradeLineSnapshot Line, double Y)>();
        // A line is kept only if its account is in scope, its style is enabled, and its Y lies
        // inside the plot area. PriceToY is relative to the plot top, which is why Top is added.
        // OrderPreview lines are set aside, never grouped, and drawn after the groups.
        foreach (var line in _dataSource.Get(_securityKey))
        {
            if (!IsAccountVisible(line, scopedAccountKey))
                continue;
            var style = _styles.Get(line.Kind);
            if (!style.Enabled)
                continue;
            double y = ctx.PlotArea.Top + ViewContext.PriceToY(line.Price);
            if (y < ctx.PlotArea.Top || y > ctx.PlotArea.Bottom)
                continue;
            if (line.Kind == TradeLineKind.OrderPreview)
                enabledConditionLines.Add((line, y));
            else
                visible.Add((line, y));
        }

        // Sorting top to bottom is required, because grouping compares each line with the first Y
        // of the current run.
        visible.Sort((a, b) => a.Y.CompareTo(b.Y));
        TradeLineSnapshot? hoveredThisFrame = null;
        int i = 0;
        while (i < visible.Count)
        {
            double startY = visible[i].Y;
            var group = new List<(TradeLineSnapshot Line, double Y)>();
            while (i < visible.Count && Math.Abs(visible[i].Y - startY) <= GroupTolerance)
                group.Add(visible[i++]);
            // A lone line is drawn directly. It can become the hover-bubble candidate if its key
            // matches the hovered key.
            if (group.Count == 1)
            {
                var (line, y) = group[0];
                string lineKey = LineKey(line);
                DrawSingleLine(dc, ctx, line, y, labelOnLeft);
                if (string.Equals(_hoveredLineKey, lineKey, StringComparison.Ordinal))
                    hoveredThisFrame = line;
            }
            else
            {
                // The group key is built from sorted member keys, so it stays the same across
                // frames whatever order the lines arrive in. The member list itself keeps Y order.
                string groupKey = GroupKey(group);
                var memberKeys = group.Select(g => LineKey(g.Line)).ToList();
                _groupMembers[groupKey] = memberKeys;
                // Expansion state is looked up by security and member keys, so a group whose
                // membership changes may lose its expanded state.
                if (TradeLineExpandState.IsExpanded(_securityKey, memberKeys))
                {
                    _expandedMembers.AddRange(memberKeys);
                    DrawExpandedGroup(dc, ctx, group, groupKey, startY, labelOnLeft,
                                      ref hoveredThisFrame);
                }
                else
                {
                    DrawCollapsedGroup(dc, ctx, group, groupKey, startY, labelOnLeft,
                                       ref hoveredThisFrame);
                }
            }
        }

        // Drawn last so order-preview lines and labels sit above the grouped lines.
        foreach (var (line, y) in enabledConditionLines)
            DrawSingleLine(dc, ctx, line, y, labelOnLeft);

        // The bubble appears only for condition, take-profit and stop-loss lines that were drawn
        // this frame as a single line or as a group's header. Lines folded inside a group, or
        // shown only as dropdown rows, get no bubble.
        if (hoveredThisFrame is not null && IsConditionOrProfitLine(hoveredThisFrame.Kind)
            && _hoverPos is Point p)
        {
            DrawHoverBubble(dc, ctx, _styles.Get(hoveredThisFrame.Kind),
                            HoverText(hoveredThisFrame, DataProvider.CurrentSecurity), p,
                            ProfitText(hoveredThisFrame), hoveredThisFrame.ProfitLoss ?? 0);
        }
    }

    /// <summary>
    /// Reads the grouping id from the nearest ancestor Widget of the overlay canvas, and returns an
    /// empty string when there is no canvas, widget or linkage parameter.
    /// </summary>
    private string ResolveGroupId()
    {
        var canvas = OverlayUIContainer?.GetCanvas();
        if (canvas == null) return string.Empty;
        if (!ReferenceEquals(canvas, _hostCanvas))
        {
            _hostCanvas = canvas;
            _hostWidget = canvas.FindAncestorOfType<GalvaRia.Business.Layout.Widget>();
        }
        return _hostWidget?.LinkageParam?.DiyGroupId ?? string.Empty;
    }

    /// <summary>
    /// Null means no account scoping, and IsAccountVisible then shows every line.
    /// </summary>
    private string? ResolveScopedAccountKey() => _accountScope?.GetEffectiveAccountKey(_groupId);

    /// <summary>
    /// A line with no account key is shown under any scope; otherwise its key must match the scoped
    /// key exactly (ordinal).
    /// </summary>
    private static bool IsAccountVisible(TradeLineSnapshot line, string? scopedAccountKey) =>
        scopedAccountKey is null
        || string.IsNullOrEmpty(line.AccountKey)
        || string.Equals(line.AccountKey, scopedAccountKey, StringComparison.Ordinal);

    /// <summary>
    /// An empty id on either side acts as a wildcard. The replot is skipped only when both ids are
    /// set and differ.
    /// </summary>
    private void OnAccountScopeChanged(string groupId)
    {
        if (!string.IsNullOrEmpty(groupId) && !string.IsNullOrEmpty(_groupId)
            && !string.Equals(groupId, _groupId, StringComparison.Ordinal))
            return;
        RequestReplot();
    }

    private static bool IsConditionOrProfitLine(TradeLineKind k) =>
        k is TradeLineKind.BuyCondition or TradeLineKind.SellCondition
          or TradeLineKind.CloseCondition or TradeLineKind.ReverseCondition
          or TradeLineKind.TakeProfit or TradeLineKind.StopLoss;

    /// <summary>
    /// The label is drawn before the line, so the line stroke crosses over any part of the label
    /// that overlaps it.
    /// </summary>
    private void DrawSingleLine(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx,
                                TradeLineSnapshot line, double y, bool labelOnLeft)
    {
        var style = _styles!.Get(line.Kind);
        DrawLabel(dc, ctx, style, line, y, labelOnLeft, null, LabelLineGap);
        dc.DrawLine(ResolvePen(line.Kind, style),
                    new Point(ctx.PlotArea.Left, y),
                    new Point(ctx.PlotArea.Right, y));
    }

    /// <summary>
    /// Draws the label and line for the group's top-ordered line, plus the count button just right
    /// of the label. When labels are on the right, the label's right edge is pulled in by the
    /// button width and a gap, so the button still fits inside the plot. flipBelow reports that the
    /// label was pushed below the line, and the button follows it there.
    /// </summary>
    private (Rect Rect, bool FlipBelow) DrawFoldHeader(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx,
                                         List<(TradeLineSnapshot Line, double Y)> group,
                                         string groupKey, double y, bool labelOnLeft,
                                         bool expanded, ref TradeLineSnapshot? hovered)
    {
        var primary = TopLine(group);
        var count = group.Count.ToString();
        double btnWidth = ExpandButtonWidth(count);
        double? rightEdgeOverride = labelOnLeft ? null : ctx.PlotArea.Right - btnWidth - LabelLineGap;
        var labelRect = DrawLabel(dc, ctx, _styles!.Get(primary.Kind), primary, y, labelOnLeft,
                                  rightEdgeOverride, LabelLineGap);
        dc.DrawLine(ResolvePen(primary.Kind, _styles.Get(primary.Kind)),
                    new Point(ctx.PlotArea.Left, y), new Point(ctx.PlotArea.Right, y));
        if (string.Equals(_hoveredLineKey, LineKey(primary), StringComparison.Ordinal))
            hovered = primary;

        // DrawLabel puts the label above the line unless it would cross the plot top, so a top at
        // or below y means it was flipped.
        bool flipBelow = labelRect.Top >= y;
        DrawButton(dc, ctx, count,
                   labelRect.Right + LabelLineGap, y, alignRight: false,
                   groupKey, LineKey(primary), primary.Kind,
                   expanded ? 'c' : 'e', !expanded, pressed: expanded,
                   flipBelow: flipBelow);
        return (labelRect, flipBelow);
    }

    private void DrawCollapsedGroup(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx,
                                    List<(TradeLineSnapshot Line, double Y)> group,
                                    string groupKey, double y, bool labelOnLeft,
                                    ref TradeLineSnapshot? hovered)
    {
        DrawFoldHeader(dc, ctx, group, groupKey, y, labelOnLeft, expanded: false, ref hovered);
    }

    /// <summary>
    /// Draws the header in the pressed state, then only computes the card and row geometry and
    /// registers the pin and row-hover zones. The painting happens later in RenderExpandedOverlay.
    /// </summary>
    private void DrawExpandedGroup(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx,
                                   List<(TradeLineSnapshot Line, double Y)> group,
                                   string groupKey, double anchorY, bool labelOnLeft,
                                   ref TradeLineSnapshot? hovered)
    {
        var (labelRect, flipBelow) = DrawFoldHeader(dc, ctx, group, groupKey, anchorY,
                                    labelOnLeft, expanded: true, ref hovered);

        var rows = OrderDropdownRows(group);
        double cardWidth = Math.Min(DropCardWidth, ctx.PlotArea.Width);
        // For three rows the height is 4 * 2 + 36 * 3 = 116 px.
        double cardHeight = DropCardPadV * 2 + DropRowHeight * rows.Count;

        // The card is aligned with the label side: flush left when labels are on the left,
        // otherwise flush right.
        double cardLeft = labelOnLeft ? ctx.PlotArea.Left : ctx.PlotArea.Right - cardWidth;
        double cardRight = cardLeft + cardWidth;

        double cardTop;
        // The header sits below the line, so the card opens above it. If that would cross the plot
        // top, the card goes under the label instead, clamped so its bottom stays inside the plot.
        if (flipBelow)
        {
            cardTop = anchorY - cardHeight - LabelLineGap;
            if (cardTop < ctx.PlotArea.Top)
            {
                cardTop = labelRect.Bottom + LabelLineGap;
                if (cardTop + cardHeight > ctx.PlotArea.Bottom)
                    cardTop = ctx.PlotArea.Bottom - cardHeight;
            }
        }
        else
        {
            // The card normally opens just under the line. If it would overflow the bottom, it
            // moves above the line and also above an estimated label height, measured with a
            // sample "0" text, clamped to the plot top.
            cardTop = anchorY + LabelLineGap;
            if (cardTop + cardHeight > ctx.PlotArea.Bottom)
            {
                double footprint = MakeText("0", ChipTextBrush).Height + LabelPadY * 2 + LabelLineGap;
                cardTop = Math.Max(ctx.PlotArea.Top, anchorY - cardHeight - LabelLineGap - footprint);
            }
        }

        var card = new Rect(cardLeft, cardTop, cardWidth, cardHeight);
        _expandedCards.Add(card);
        var layouts = new List<DropRowLayout>(rows.Count);
        for (int idx = 0; idx < rows.Count; idx++)
        {
            var line = rows[idx].Line;
            // Rows stack at fixed 36 px steps. With a 232 px card, sampleX = cardLeft + 12 + (32 -
            // 24) / 2 = cardLeft + 16, textX = cardLeft + 52, iconLeft = cardRight - 28, and
            // textMax = 232 - 28 - 8 - 52 = 144.
            double rowTop = cardTop + DropCardPadV + DropRowHeight * idx;
            var rowRect = new Rect(cardLeft, rowTop, cardRight - cardLeft, DropRowHeight);
            double centerY = rowTop + DropRowHeight / 2;
            double sampleX = cardLeft + DropRowPadLeft + (DropSampleSlot - DropSampleLine) / 2;
            double iconLeft = cardRight - DropRowPadRight - DropIconBox;
            var iconRect = new Rect(iconLeft, centerY - DropIconBox / 2, DropIconBox, DropIconBox);
            // Only unpinned rows get a pin hit zone, so clicking the icon of an already pinned row
            // does nothing.
            if (!_pinnedLineKeys.Contains(LineKey(line)))
                _hitZones.Add(new HitZone(iconRect, groupKey, LineKey(line), line.Kind, 'p'));
            double textX = cardLeft + DropRowPadLeft + DropSampleSlot + DropRowGap;
            double textMax = Math.Max(0, iconLeft - DropRowGap - textX);
            _rowZones.Add((rowRect, LineKey(line)));
            layouts.Add(new DropRowLayout(rowRect, iconRect, sampleX, textX, textMax, line));
        }
        _pendingDropdowns.Add(new DropdownLayout(card, layouts));
    }

    /// <summary>
    /// Paints the cards queued by the last Render, using the current hover position for the row and
    /// icon highlights. The pin icon is shown when a row is hovered or its line is pinned; a pinned
    /// icon uses the disabled brush and never gets a hover backdrop.
    /// </summary>
    public void RenderExpandedOverlay(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx)
    {
        if (_pendingDropdowns.Count == 0 || _styles is null)
            return;
        foreach (var d in _pendingDropdowns)
        {
            dc.DrawRectangle(ExpandButtonBg, new Avalonia.Media.Pen(DropCardBorder, ChipBorderWidth),
                             d.Card, DropCardCorner, DropCardCorner);
            foreach (var lay in d.Rows)
            {
                var style = _styles.Get(lay.Line.Kind);
                double centerY = lay.RowRect.Y + lay.RowRect.Height / 2;
                bool rowHovered = _hoverPos is Point hover && lay.RowRect.Contains(hover);
                if (rowHovered)
                    dc.DrawRectangle(DropRowHoverBg, null, lay.RowRect);
                // The row sample follows the line's style color, opacity and dash, but uses a
                // fixed 1.5 px width instead of the style width.
                var stroke = new Avalonia.Media.Pen(ResolveBrush(style), DropSampleWidth,
                                                    ToDashStyle(style.DashStyle));
                dc.DrawLine(stroke, new Point(lay.SampleX, centerY),
                            new Point(lay.SampleX + DropSampleLine, centerY));
                bool pinned = _pinnedLineKeys.Contains(LineKey(lay.Line));
                if (rowHovered || pinned)
                {
                    if (_hoverPos is Point iconHover && lay.IconRect.Contains(iconHover) && !pinned)
                        dc.DrawRectangle(DropRowHoverBg, null, lay.IconRect, DropIconHoverCorner, DropIconHoverCorner);
                    DrawTopIcon(dc, lay.IconRect.X + 2, centerY - 8,
                                pinned ? "Brush.IconDisable" : "Brush.IconSecondary");
                }
                DrawRowText(dc, lay.Line, lay.TextX, centerY, lay.TextMax,
                            DataProvider?.CurrentSecurity);
            }
        }
    }

    /// <summary>
    /// Draws an optional simulated-account prefix, then the core label text in 12 pt, trimmed to
    /// whatever width remains after the prefix. Both parts are vertically centered on centerY.
    /// </summary>
    private static void DrawRowText(Avalonia.Media.DrawingContext dc, TradeLineSnapshot line,
                                    double x, double centerY, double maxWidth,
                                    GalvaRia.Model.Security? security)
    {
        var simText = line.IsSimulatedAccount ? MakeTextSized("模拟", SimPrefixBrush, 12) : null;
        double simWidth = simText != null ? simText.Width + ChipRunGap : 0;
        double textBudget = Math.Max(0, maxWidth - simWidth);
        var foldText = MakeTextSized(TrimToWidth(LabelCoreText(line, security), ChipTextBrush,
                                                 textBudget, fontSize: 12), 
                                     ChipTextBrush, fontSize: 12);
        double textX = x;
        if (simText != null)
        {
            dc.DrawText(simText, new Point(textX, centerY - simText.Height / 2));
            textX += simText.Width + ChipRunGap;
        }
        dc.DrawText(foldText, new Point(textX, centerY - foldText.Height / 2));
    }

    private static void DrawTopIcon(Avalonia.Media.DrawingContext dc, double left, double top,
                                     string fillKey = "Brush.IconSecondary", double size = 16)
    {
        GalvaRiaIcon.DrawIcon(dc, FigmaIconKeys.CommonTop24, fillKey, new Rect(left, top, size, size));
    }

    /// <summary>
    /// Padding + count text + 2 + 12 px caret box + padding. For a count text 6 px wide this gives
    /// 4 + 6 + 2 + 12 + 4 = 28 px.
    /// </summary>
    private static double ExpandButtonWidth(string text) =>
        LabelPadX + MakeText(text, Avalonia.Media.Brushes.Black).Width + 2 + CaretBox + LabelPadX;

    /// <summary>
    /// The button sits above the line unless flipBelow, in which case it sits below and is clamped
    /// to the plot bottom. The pressed overlay is drawn over the base fill. The caret glyph is
    /// centered in the caret box, and the whole rectangle is registered as a hit zone carrying the
    /// given action.
    /// </summary>
    private double DrawButton(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx,
                            string countText,
                            double anchorX, double y, bool alignRight,
                            string groupKey, string lineKey, TradeLineKind kind,
                            char action, bool caretDown, bool pressed, bool flipBelow = false)
    {
        var countText2 = MakeText(countText, ChipTextBrush);
        double width = ExpandButtonWidth(countText);
        double height = countText2.Height + LabelPadY * 2;
        double left = alignRight ? anchorX - width : anchorX;
        double top = flipBelow ? y + LabelOptionGap : y - height - LabelOptionGap;
        if (flipBelow && top + height > ctx.PlotArea.Bottom)
            top = ctx.PlotArea.Bottom - height;
        var rect = new Rect(left, top, width, height);
        dc.DrawRectangle(ExpandButtonBg,
                         new Avalonia.Media.Pen(ExpandButtonBorder, ChipBorderWidth),
                         rect, LabelCorner, LabelCorner);
        if (pressed)
            dc.DrawRectangle(ExpandButtonPressedBg, null, rect, LabelCorner, LabelCorner);
        double centerY = top + height / 2;
        dc.DrawText(countText2, new Point(left + LabelPadX, centerY - countText2.Height / 2));
        string caretKey = caretDown ? FigmaIconKeys.FillCaretDown24 : FigmaIconKeys.FillCaretUp24;

        double caretLeft = left + LabelPadX + countText2.Width + CaretTextGap;
        DrawGlyph(dc, caretKey, "Brush.IconSecondary",
                  caretLeft + (CaretBox - CaretGlyph) / 2, centerY - CaretGlyph / 2, CaretGlyph);
        _hitZones.Add(new HitZone(rect, groupKey, lineKey, kind, action));
        return left;
    }

    /// <summary>
    /// Fits the icon drawing into a square of the given size, keeping its aspect ratio, and centers
    /// it. For bounds of 24 x 12 and size 8, the scale is 1/3, the drawn size is 8 x 4, and the
    /// icon is offset 2 px down. Missing or empty drawings are skipped.
    /// </summary>
    private static void DrawGlyph(Avalonia.Media.DrawingContext dc, string iconKey, string fillKey,
                                  double left, double top, double size)
    {
        var drawing = GalvaRiaIcon.GetIconDrawing(iconKey, fillKey);
        if (drawing is null)
            return;

        var bounds = drawing.GetBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        double scale = size / Math.Max(bounds.Width, bounds.Height);
        double x = left + (size - bounds.Width * scale) / 2;
        double y = top + (size - bounds.Height * scale) / 2;
        // The order matters: first move the drawing's own origin to zero, then scale, then move it
        // to the target spot.
        var transform = Matrix.CreateTranslation(-bounds.X, -bounds.Y)
                        * Matrix.CreateScale(scale, scale)
                        * Matrix.CreateTranslation(x, y);
        using (dc.PushTransform(transform))
            drawing.Draw(dc);
    }

    /// <summary>
    /// Pinned lines come first, then the most recently modified (falling back to the creation
    /// time), then the most recently created. Ties are broken by ordinal key, so the order and the
    /// header line stay stable from frame to frame.
    /// </summary>
    private List<(TradeLineSnapshot Line, double Y)> OrderGroup(List<(TradeLineSnapshot Line, double Y)> group) =>
        group.OrderByDescending(g => _pinnedLineKeys.Contains(LineKey(g.Line)))
             .ThenByDescending(g => EffectiveModifiedAt(g.Line))
             .ThenByDescending(g => EffectiveCreatedAt(g.Line))
             .ThenBy(g => LineKey(g.Line), StringComparer.Ordinal)
             .ToList();

    private TradeLineSnapshot TopLine(List<(TradeLineSnapshot Line, double Y)> group) =>
        OrderGroup(group)[0].Line;

    private List<(TradeLineSnapshot Line, double Y)> OrderDropdownRows(List<(TradeLineSnapshot Line, double Y)> group) =>
        OrderGroup(group);

    /// <summary>
    /// Sorted keys joined with commas, so the same set of members always yields the same key.
    /// </summary>
    private static string GroupKey(List<(TradeLineSnapshot Line, double Y)> group) =>
        string.Join(",", group.Select(g => LineKey(g.Line)).OrderBy(k => k, StringComparer.Ordinal));

    /// <summary>
    /// Uses InstanceKey when it is present. Otherwise it builds a composite of kind, security,
    /// account, price (up to 8 decimals), quantity and direction, so such a key changes whenever
    /// any of those values change.
    /// </summary>
    private static string LineKey(TradeLineSnapshot line) =>
        string.IsNullOrWhiteSpace(line.InstanceKey)
            ? $"{line.Kind}|{line.Security}|{line.AccountKey}|{line.Price:0.########}|{line.Quantity}|{line.DirectionText}"
            : line.InstanceKey;

    /// <summary>
    /// A default ModifiedAt falls back to CreatedAt, so lines that were never modified sort by
    /// their creation time.
    /// </summary>
    private static DateTime EffectiveModifiedAt(TradeLineSnapshot line) =>
        line.ModifiedAt != default ? line.ModifiedAt : line.CreatedAt;

    private static DateTime EffectiveCreatedAt(TradeLineSnapshot line) =>
        line.CreatedAt != default ? line.CreatedAt : DateTime.MinValue;

    /// <summary>
    /// Computed once on first use and then reused.
    /// </summary>
    private string PinPath => _pinPath ??=
        Path.Combine(GalvaRia.Business.Paths.AppPaths.ConfigDir, "tradeline-pins.json");

    /// <summary>
    /// Reads a JSON string array and skips blank entries. A missing file, a JSON null, or an IO,
    /// JSON or access error all leave the pin set empty.
    /// </summary>
    private void LoadPins()
    {
        _pinnedLineKeys.Clear();
        try
        {
            if (!File.Exists(PinPath)) return;
            var keys = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(PinPath)) ?? Array.Empty<string>();
            foreach (var k in keys)
                if (!string.IsNullOrWhiteSpace(k)) _pinnedLineKeys.Add(k);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Overwrites the file with the whole set. Write failures are swallowed, so the in-memory pins
    /// stay in effect for this session only.
    /// </summary>
    private void SavePins()
    {
        try
        {
            File.WriteAllText(PinPath, System.Text.Json.JsonSerializer.Serialize(_pinnedLineKeys.ToArray()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Converts the time to minutes since midnight and returns true for 691 through 1230 inclusive,
    /// on weekdays only. For example, 14:05 on a Wednesday gives 845 and returns true; 11:30 gives
    /// 690 and returns false.
    /// </summary>
    internal static bool LabelOnLeftSide(DateTime now)
    {
        int minutes = now.Hour * 60 + now.Minute;
        if (minutes < 11 * 60 + 31 || minutes > 20 * 60 + 30)
            return false;
        var dow = now.DayOfWeek;
        return dow != DayOfWeek.Saturday && dow != DayOfWeek.Sunday;
    }

    /// <summary>
    /// Scans every visible, enabled line for the current security, including order previews and
    /// lines folded inside groups. It returns the key of the line nearest the cursor within 4 px,
    /// and a tie keeps the earlier line because of the strict comparison.
    /// </summary>
    private string? HitTest(Point? cursor)
    {
        if (cursor is not Point p || ViewContext is null || _dataSource is null
            || DataProvider?.CurrentSecurity is null)
            return null;
        string? best = null;
        double bestDistance = double.MaxValue;
        string? scopedAccountKey = ResolveScopedAccountKey();
        foreach (var line in _dataSource.Get(GetSecurityKey(DataProvider.CurrentSecurity)))
        {
            if (!IsAccountVisible(line, scopedAccountKey))
                continue;
            if (_styles?.Get(line.Kind).Enabled == false)
                continue;
            double distance = Math.Abs(_lastPlotTop + ViewContext.PriceToY(line.Price) - p.Y);
            if (distance <= HoverHitTolerance && distance < bestDistance)
            {
                bestDistance = distance;
                best = LineKey(line);
            }
        }
        return best;
    }

    /// <summary>
    /// Width is the prefix width + trimmed core text + profit/loss suffix + padding. The core text
    /// is limited to 60% of the plot width minus the padding and the other parts, but never less
    /// than 14 px. For a 500 px plot with no prefix or suffix, the limit is 300 - 8 = 292 px.
    /// Returns the chip rectangle so callers can place buttons and cards next to it.
    /// </summary>
    private Avalonia.Rect DrawLabel(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx, TradeLineStyle style,
                            TradeLineSnapshot line, double y, bool onLeft, double? rightEdgeOverride = null,
                            double lineGap = 0)
    {
        var simText = line.IsSimulatedAccount ? MakeText("模拟", SimPrefixBrush) : null;
        string? pnlText = PnlSuffix(line)?.TrimStart();
        var foldText = pnlText != null ? MakeText(pnlText, ProfitBrush(line.ProfitLoss ?? 0)) : null;
        double sw = simText is not null ? simText.Width + SimPrefixGap : 0;
        double gw = foldText is not null ? LabelOptionGap + foldText.Width : 0;
        double maxWidth = Math.Max(EllipsisMinWidth, ctx.PlotArea.Width * 0.6 - LabelPadX * 2 - sw - gw);
        var text = MakeText(TrimToWidth(LabelCoreText(line, DataProvider?.CurrentSecurity), ChipTextBrush, maxWidth), ChipTextBrush);
        double width = sw + text.Width + gw + LabelPadX * 2;
        double height = Math.Max(text.Height, Math.Max(simText?.Height ?? 0,
                                  foldText?.Height ?? 0)) + LabelPadY * 2;
        // A null override becomes NaN, which selects the plot's right edge.
        double rightEdge = double.IsNaN(rightEdgeOverride ?? double.NaN)
            ? ctx.PlotArea.Right
            : rightEdgeOverride!.Value;
        // A right-aligned label is clamped so it never starts left of the plot.
        double left = onLeft ? ctx.PlotArea.Left : Math.Max(ctx.PlotArea.Left, rightEdge - width);
        double top = y - height - lineGap;
        // Flips below the line when the label would cross the plot top, and clamps it to the plot
        // bottom if it still does not fit.
        if (top < ctx.PlotArea.Top)
        {
            double flipped = y + lineGap;
            top = flipped + height <= ctx.PlotArea.Bottom ? flipped : ctx.PlotArea.Bottom - height;
        }
        var pillRect = new Avalonia.Rect(left, top, width, height);
        // An opaque base fill goes first, so the semi-transparent tint and border drawn next do
        // not show the chart through the chip.
        dc.DrawRectangle(ExpandButtonBg, null, pillRect, LabelCorner, LabelCorner);
        dc.DrawRectangle(ChipBackground(style), ChipBorderPen(style), pillRect, LabelCorner, LabelCorner);
        double textX = left + LabelPadX;
        double textY = top + LabelPadY;
        if (simText is not null)
        {
            dc.DrawText(simText, new Point(textX, textY));
            textX += simText.Width + SimPrefixGap;
        }
        dc.DrawText(text, new Point(textX, textY));
        textX += text.Width;
        if (foldText is not null)
            dc.DrawText(foldText, new Point(textX + LabelOptionGap, textY));
        return pillRect;
    }

    /// <summary>
    /// Tries the style color as a color literal first, then as a theme brush key, and falls back to
    /// gray.
    /// </summary>
    private static Color ChipBaseColor(TradeLineStyle style)
    {
        if (Color.TryParse(style.Color, out var parsed))
            return parsed;
        if (Themes.Brushes.Contains(style.Color))
            return (Themes.Brushes[style.Color] as ISolidColorBrush)?.Color ?? Avalonia.Media.Colors.Gray;
        return Avalonia.Media.Colors.Gray;
    }

    /// <summary>
    /// The chip is filled with the base color at 10% opacity, and ChipBorderPen below outlines it
    /// at 40%.
    /// </summary>
    private static IBrush ChipBackground(TradeLineStyle style) =>
        SourceSolidColorBrush.Current.CreateOpacityBrushByColor(ChipBaseColor(style), 0.10);

    private static Avalonia.Media.Pen ChipBorderPen(TradeLineStyle style) =>
        new(SourceSolidColorBrush.Current.CreateOpacityBrushByColor(ChipBaseColor(style), 0.4), ChipBorderWidth);

    private void DrawHoverBubble(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx, TradeLineStyle style, string text, Point cursor)
        => DrawHoverBubble(dc, ctx, style, text, cursor, null, 0);

    /// <summary>
    /// Placed 12 px right of the cursor but kept inside the plot's right edge, and 8 px above the
    /// cursor but kept below the plot top. The optional profit/loss text goes on a second line
    /// under the price text.
    /// </summary>
    private void DrawHoverBubble(Avalonia.Media.DrawingContext dc, ChartRenderContext ctx, TradeLineStyle style, string text, Point cursor,
                                 string? pnlText, double pnl)
    {
        var priceText = MakeText(text, ResolveBrush(style));
        var pnlFormatted = pnlText is not null ? MakeText(pnlText, ProfitBrush(pnl)) : null;
        double maxContentWidth = Math.Max(priceText.Width, pnlFormatted?.Width ?? 0);
        double width = maxContentWidth + LabelPadX * 2;
        double height = priceText.Height + (pnlFormatted?.Height ?? 0) + LabelPadY * 2;
        double left = Math.Min(cursor.X + 12, ctx.PlotArea.Right - width);
        double top = Math.Max(cursor.Y - height - 8, ctx.PlotArea.Top);
        var hoverRect = new Avalonia.Rect(left, top, width, height);
        dc.DrawRectangle(LabelBackground(style),
                         new Avalonia.Media.Pen(ResolveBrush(style), 1),
                         hoverRect, LabelCorner, LabelCorner);
        dc.DrawText(priceText, new Point(left + LabelPadX, top + LabelPadY));
        if (pnlFormatted is not null)
            dc.DrawText(pnlFormatted, new Point(left + LabelPadX, top + LabelPadY + priceText.Height));
    }

    private static FormattedText MakeText(string text, IBrush brush) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture,
            Avalonia.Media.FlowDirection.LeftToRight, LabelTypeface, LabelFontSize, brush);

    private static FormattedText MakeTextSized(string text, IBrush brush, double fontSize) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture,
            Avalonia.Media.FlowDirection.LeftToRight, LabelTypeface, fontSize, brush);

    private static string TrimToWidth(string text, IBrush brush, double maxWidth)
        => TrimToWidth(text, brush, maxWidth, LabelFontSize);

    /// <summary>
    /// Returns the text unchanged when it is empty, when maxWidth is not positive, or when it
    /// already fits. Otherwise it binary-searches for the longest prefix that still fits with "..."
    /// appended. If not even "..." alone fits, the result is "...".
    /// </summary>
    private static string TrimToWidth(string text, IBrush brush, double maxWidth, double fontSize)
    {
        if (string.IsNullOrEmpty(text) || maxWidth <= 0 || MakeTextSized(text, brush, fontSize).Width <= maxWidth)
            return text;
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            // Rounding the midpoint up makes lo = mid always advance, so the loop ends. For
            // example, with lo 3 and hi 4, mid is 4.
            int mid = (lo + hi + 1) / 2;
            if (MakeTextSized(text[..mid] + "...", brush, fontSize).Width <= maxWidth)
                lo = mid;
            else
                hi = mid - 1;
        }
        return text[..lo] + "...";
    }

    /// <summary>
    /// Keeps the main text and the profit/loss suffix together when both fit with the gap.
    /// Otherwise it drops the suffix and trims the main text with "..." appended.
    /// </summary>
    private static (string Main, string? Pnl) ResolveLabelVisibleTexts(TradeLineSnapshot line, IBrush lineBrush, double contentMax, GalvaRia.Model.Security? security)
    {
        var main = LabelMainText(line, security);
        var pnl = PnlSuffix(line);
        if (pnl == null)
            return (TrimToWidth(main, lineBrush, contentMax), null);

        double mainW = MakeText(main, lineBrush).Width;
        double pnlW = MakeText(pnl, ProfitBrush(line.ProfitLoss ?? 0)).Width;
        if (mainW + PnlTextGap + pnlW <= contentMax)
            return (main, pnl);
        return (TrimToWidth(main + "...", lineBrush, contentMax), null);
    }

    /// <summary>
    /// Picks the backdrop by the surface luminance (0.299R + 0.587G + 0.114B below 128 means dark).
    /// On a dark surface the base color is scaled to 28%; on a light one it is blended 82% toward
    /// white. Both use alpha 0xD2. For example, a base of (200, 100, 0) on a dark surface gives
    /// (56, 28, 0).
    /// </summary>
    private static IBrush LabelBackground(TradeLineStyle style)
    {
        Color baseColor;
        if (Color.TryParse(style.Color, out var parsed))
            baseColor = parsed;
        else if (Themes.Brushes.Contains(style.Color))
            baseColor = (Themes.Brushes[style.Color] as ISolidColorBrush)?.Color ?? Avalonia.Media.Colors.Black;
        else
            baseColor = Avalonia.Media.Colors.Black;

        var surface = (Themes.Brushes["Brush.SurfacePrimary"] as ISolidColorBrush)?.Color ?? Avalonia.Media.Colors.Black;
        bool darkSurface = surface.R * 0.299 + surface.G * 0.587 + surface.B * 0.114 < 128;
        var backdrop = darkSurface
            ? Avalonia.Media.Color.FromArgb(0xD2, (byte)(baseColor.R * 0.28), (byte)(baseColor.G * 0.28), (byte)(baseColor.B * 0.28))
            : Avalonia.Media.Color.FromArgb(0xD2, (byte)(baseColor.R + (255 - baseColor.R) * 0.82), (byte)(baseColor.G + (255 - baseColor.G) * 0.82), (byte)(baseColor.B + (255 - baseColor.B) * 0.82));
        return SourceSolidColorBrush.Current.CreateSolidColorBrushByColor(backdrop);
    }

    private static string LabelText(TradeLineSnapshot line, GalvaRia.Model.Security? security)
        => LabelMainText(line, security) + (PnlSuffix(line) ?? string.Empty);

    private static string LabelMainText(TradeLineSnapshot line, GalvaRia.Model.Security? security)
        => SimulatedPrefix(line) + LabelCoreText(line, security);

    /// <summary>
    /// The price is formatted through the shared display helper with the security, and the text
    /// depends on the kind. A position cost shows quantity and direction only when both are
    /// present; otherwise it falls through to the generic quantity/direction form or to KindLabel.
    /// </summary>
    private static string LabelCoreText(TradeLineSnapshot line, GalvaRia.Model.Security? security)
    {
        string p = GalvaRia.Business.CodeDecimal.CodeDecimalHelper.FormatDisplayPrice(security, line.Price);
        switch (line.Kind)
        {
            case TradeLineKind.OrderPreview:
                return $"委托价为{p}";
            case TradeLineKind.PositionCost:
                if (line.Quantity > 0 && !string.IsNullOrEmpty(line.DirectionText))
                    return $"{line.Quantity}手{line.DirectionText}单 {p}";
                break;
            case TradeLineKind.TakeProfit:
                return $"止盈单 {p}";
            case TradeLineKind.StopLoss:
                return $"止损单 {p}";
            case TradeLineKind.BuyCondition:
            case TradeLineKind.SellCondition:
            case TradeLineKind.CloseCondition:
            case TradeLineKind.ReverseCondition:
                return $"条件单 {p}";
        }
        if (line.Quantity > 0 && !string.IsNullOrEmpty(line.DirectionText))
            return $"{line.Quantity}手{line.DirectionText} {p}";
        return $"{KindLabel(line.Kind)} {p}";
    }

    /// <summary>
    /// Produces a leading space, a sign and the absolute value with up to two decimals; for
    /// example, -3.456 becomes " -3.46". Zero gets a plus sign, and a null ProfitLoss gives no
    /// suffix.
    /// </summary>
    private static string? PnlSuffix(TradeLineSnapshot line)
    {
        if (line.ProfitLoss is not double pnl) return null;
        return $" {(pnl >= 0 ? "+" : "-")}{Math.Abs(pnl):0.##}";
    }

    /// <summary>
    /// Condition, take-profit and stop-loss lines describe their trigger, execution style, action
    /// and quantity. Other kinds show the kind label, the direction when present, the quantity when
    /// positive, and the price.
    /// </summary>
    private static string HoverText(TradeLineSnapshot line, GalvaRia.Model.Security? security)
    {
        string price = GalvaRia.Business.CodeDecimal.CodeDecimalHelper.FormatDisplayPrice(security, line.Price);
        if (IsConditionOrProfitLine(line.Kind))
        {
            string kind = line.Kind switch {
                TradeLineKind.TakeProfit => "止盈单",
                TradeLineKind.StopLoss => "止损单",
                _ => "条件单"
            };
            // A null TriggerRising leaves out the rising/falling wording entirely.
            string when = line.TriggerRising is null ? string.Empty : line.TriggerRising.Value ? "上涨到" : "下跌到";
            return $"{SimulatedPrefix(line)}{kind} 价格{when}{price} 以{line.ExecutionStyleText} {line.ActionText} {line.Quantity}手";
        }
        string direction = string.IsNullOrEmpty(line.DirectionText) ? KindLabel(line.Kind) : KindLabel(line.Kind) + "·" + line.DirectionText;
        string qty = line.Quantity > 0 ? $"  {line.Quantity}手" : string.Empty;
        return $"{SimulatedPrefix(line)}{direction}{qty}  价格 {price}";
    }

    private static string SimulatedPrefix(TradeLineSnapshot line) =>
        line.IsSimulatedAccount ? "模拟 " : string.Empty;

    private static string? ProfitText(TradeLineSnapshot line)
    {
        if (line.ProfitLoss is not double pnl)
            return null;
        return $"浮动盈亏 {(pnl >= 0 ? "+" : "-")}{Math.Abs(pnl):0.##}";
    }

    /// <summary>
    /// Zero counts as a gain and uses the same color as positive values.
    /// </summary>
    private static IBrush ProfitBrush(double pnl)
    {
        return pnl >= 0
            ? SourceSolidColorBrush.Current.CreateSolidColorBrushByColor(Avalonia.Media.Color.FromRgb(0xE5, 0x2E, 0x3D))
            : SourceSolidColorBrush.Current.CreateSolidColorBrushByColor(Avalonia.Media.Color.FromRgb(0x2B, 0xAB, 0x80));
    }

    private static string KindLabel(TradeLineKind kind)
    {
        return kind switch
        {
            TradeLineKind.OrderPreview => "委托价",
            TradeLineKind.PositionCost => "成本",
            TradeLineKind.BuyPending => "买多挂单",
            TradeLineKind.SellPending => "卖空挂单",
            TradeLineKind.ClosePending => "平仓挂单",
            TradeLineKind.TakeProfit => "止盈",
            TradeLineKind.StopLoss => "止损",
            TradeLineKind.BuyCondition => "买多条件",
            TradeLineKind.SellCondition => "卖空条件",
            TradeLineKind.CloseCondition => "平仓条件",
            TradeLineKind.ReverseCondition => "反手条件",
            _ => "画线"
        };
    }

    /// <summary>
    /// Both the cache clear and the host notification are posted to the UI thread, so they run
    /// there whichever thread raised the event.
    /// </summary>
    private void OnStyleChanged()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _penCache.Clear();
            NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
        });
    }

    private void OnThemeChanged(object? sender, EventArgs e) => OnStyleChanged();

    /// <summary>
    /// Replots only when the changed set includes the current security's key, computed the same way
    /// Render queries the data source.
    /// </summary>
    private void OnDataChanged(IReadOnlyCollection<string> securities)
    {
        string? key = DataProvider?.CurrentSecurity is { } z ? GetSecurityKey(z) : null;
        if (key != null && securities.Contains(key))
            RequestReplot();
    }

    private void RequestReplot()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
        });
    }

    /// <summary>
    /// Option markets use the trade code from the code database. For the named futures market, it
    /// builds an exchange-qualified code and uses its InstrumentId unless it is marked bad.
    /// Everything else uses the raw code string. This key must match the one the data source uses
    /// in Get and Changed.
    /// </summary>
    internal static string GetSecurityKey(GalvaRia.Model.Security security)
    {
        if (security.Market.IsOption())
            return GalvaRia.ServiceBase.Instruments.CodeDBManager.GetOptionTradeCode(security);
        if (security.Market.Equals(GalvaRia.ServiceBase.MarketData.Markets.ZhengZhouFutures))
        {
            var code = new GalvaRia.ServiceBase.Instruments.Code_F(security.Code.ToString(), GalvaRia.Model.Exchange_F.CZCE);
            if (!code.IsBad)
                return code.InstrumentId;
        }
        return security.Code.ToString();
    }

    /// <summary>
    /// Checks theme keys first, then color literals (the reverse of ChipBaseColor), and finally a
    /// default trend-line brush. Every result takes the style's opacity.
    /// </summary>
    private static IBrush ResolveBrush(TradeLineStyle style)
    {
        if (Themes.Brushes.Contains(style.Color) && Themes.Brushes[style.Color] is ISolidColorBrush brush)
            return SourceSolidColorBrush.Current.CreateOpacityBrushByColor(brush.Color, style.Opacity);
        if (Color.TryParse(style.Color, out var parsed))
            return SourceSolidColorBrush.Current.CreateOpacityBrushByColor(parsed, style.Opacity);
        return Themes.SolidColorBrushes.MakeOpacityBrush("Brush.DataTrendLine", style.Opacity);
    }

    /// <summary>
    /// Builds a pen only when the cached one was made from a different style, so unchanged styles
    /// do not allocate a new pen every frame.
    /// </summary>
    private Avalonia.Media.Pen ResolvePen(TradeLineKind kind, TradeLineStyle style)
    {
        if (_penCache.TryGetValue(kind, out var cached) && cached.Style == style)
            return cached.Pen;

        var pen = new Avalonia.Media.Pen(ResolveBrush(style), style.Width, ToDashStyle(style.DashStyle));
        _penCache[kind] = (style, pen);
        return pen;
    }

    /// <summary>
    /// Solid maps to an empty dash array and Dotted2 to the pattern 8, 4, 2, 4. Every other value
    /// gets the 4, 3 pattern.
    /// </summary>
    private static DashStyle ToDashStyle(DrawingDashStyle style)
    {
        return style switch
        {
            DrawingDashStyle.Solid => new DashStyle(Array.Empty<double>(), 0),
            DrawingDashStyle.Dotted2 => new DashStyle([8, 4, 2, 4], 0),
            _ => new DashStyle([4, 3], 0)
        };
    }
}

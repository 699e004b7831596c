/*
 * Shows northbound and southbound Stock Connect fund cards side by side and refreshes them every
 * 30 seconds while the panel is attached and effectively visible. A refresh looks up the fund
 * service, records one cancellation source in _request and loads both directions at once. Each
 * card takes its snapshot first, then, in its chart mode, fetches the intraday trend for the
 * snapshot's trading date. Visibility is tracked through IsVisible changes on the panel and each
 * visual ancestor found at attach time. Hiding, detaching, disposing or switching a card's mode
 * cancels the request in flight.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.StockConnect;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// Owns the refresh loop; the two cards only render data and report mode changes back through a
/// callback.
/// </summary>
internal sealed class StockConnectFundsPanel : UserControl, IDisposable
{
    private readonly Card _north;
    private readonly Card _south;
    /// <summary>
    /// Started only while visible; each tick calls Refresh, which does nothing while a request is
    /// still running.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Visuals whose PropertyChanged was subscribed at attach, kept so that detaching or disposing
    /// can unsubscribe exactly those.
    /// </summary>
    private readonly List<Visual> _visibilitySources = [];
    /// <summary>
    /// Non-null while a refresh runs, which makes it the gate that allows only one refresh at a
    /// time.
    /// </summary>
    private CancellationTokenSource? _request;
    private bool _disposed;

    public StockConnectFundsPanel()
    {
        // Both cards get ChangeMode, so switching either card's mode reloads both cards.
        _north = new Card(false, ChangeMode);
        _south = new Card(true, ChangeMode);
        var root = new FxGrid { ColumnDefinitions = new("*,*"), Margin = new(0, 0, 0, 8) };
        root.Children.Add(_north);
        Grid.SetColumn(_south, 1);
        root.Children.Add(_south);
        Content = root;
        AttachedToVisualTree += (_, _) =>
        {
            if (_disposed) return;
            // IsEffectivelyVisible also depends on ancestors, and hiding an ancestor raises no
            // change on this control, so the panel and every ancestor are watched.
            foreach (var source in this.GetVisualAncestors().Prepend(this)) { source.PropertyChanged += OnVisibilityChanged; _visibilitySources.Add(source); }
            if (IsEffectivelyVisible) { _timer.Start(); Refresh(); }
        };
        // Detach clears the subscription list, so a later attach does not subscribe the same
        // visuals twice.
        DetachedFromVisualTree += (_, _) => { UnbindVisibility(); _timer.Stop(); Cancel(); };
        _timer.Tick += (_, _) => Refresh();
    }
    /// <summary>
    /// Only IsVisible changes matter; becoming hidden stops the timer and cancels the load in
    /// flight instead of letting it finish unseen.
    /// </summary>
    private void OnVisibilityChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    { if (e.Property != Visual.IsVisibleProperty || _disposed) return; if (IsEffectivelyVisible) { _timer.Start(); Refresh(); } else { _timer.Stop(); Cancel(); } }
    /// <summary>
    /// Cancel must come first, because Refresh returns early while _request is set and the new mode
    /// would otherwise wait for the next tick.
    /// </summary>
    private void ChangeMode() { Cancel(); Refresh(); }
    private void Refresh()
    {
        // Skips while disposed, while a request is in flight, while hidden or while detached; the
        // timer or a visibility change triggers the next try.
        if (_disposed || _request is not null || !IsEffectivelyVisible || !this.IsAttachedToVisualTree()) return;
        // Without the service both cards show their failure text, and the next tick looks up the
        // service again.
        var quotes = ServiceLocator.TryGetService<IStockConnectFundService>(); if (quotes is null) { _north.Fail(); _south.Fail(); return; }
        // _request is set before the task starts, so any Refresh call made meanwhile sees it and
        // returns.
        var request = new CancellationTokenSource(); _request = request; _ = RefreshAsync(quotes, request);
    }
    private async Task RefreshAsync(IStockConnectFundService service, CancellationTokenSource request)
    {
        // The token is read up front because Cancel may dispose the source while the loads are
        // awaited.
        var token = request.Token;
        // Each card handles its own failures, so one direction failing does not stop the other.
        // The finally block clears _request only if it still holds this request; after Cancel it
        // may hold a newer one, and Cancel has already disposed this source.
        try
        { await Task.WhenAll(LoadAsync(service, _north, false, token), LoadAsync(service, _south, true, token)); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { LogHelper.Quote.LogError($"[StockConnectFundsPanel] 刷新失败: {ex}"); }
        finally { if (ReferenceEquals(_request, request)) { _request = null; request.Dispose(); } }
    }
    private async Task LoadAsync(IStockConnectFundService service, Card card, bool south, CancellationToken token)
    {
        try
        {
            // The south flag selects the direction for both the snapshot and the trend call below.
            var snapshot = await service.GetSnapshotAsync(
                south ? StockConnectDirection.South : StockConnectDirection.North, token);
            // Results arriving after cancellation or disposal are dropped so they cannot overwrite
            // a newer state.
            if (token.IsCancellationRequested || _disposed) return;
            card.Apply(snapshot);
            // The trend is fetched only in chart mode and only once the snapshot has given a
            // trading date.
            if (card.NeedsTrend && card.TradingDate is { } day)
            {
                try
                {
                    // The south card loads the southbound trend; the north card loads the
                    // constituent trend for the same date.
                    var trend = south
                        ? await service.GetSouthboundTrendAsync(day, token)
                        : await service.GetNorthboundConstituentTrendAsync(day, token);
                    if (!token.IsCancellationRequested && !_disposed) card.ApplyTrend(trend);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // A trend failure marks only the chart, so the balance figures from the
                    // snapshot stay on screen.
                    if (!token.IsCancellationRequested && !_disposed) card.TrendFailed();
                    LogHelper.Quote.LogWarn("[StockConnectFundsPanel] 分时读取失败: " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A snapshot failure clears the whole card, trend included, and shows the retry
            // message.
            if (!token.IsCancellationRequested && !_disposed) card.Fail();
            LogHelper.Quote.LogWarn($"[StockConnectFundsPanel] {(south ? "南向" : "北向")}资金读取失败: {ex.Message}");
        }
    }
    /// <summary>
    /// The field is cleared before cancelling, so the finally block in RefreshAsync no longer
    /// matches and does not dispose the source a second time.
    /// </summary>
    private void Cancel() { var request = _request; _request = null; if (request is not null) { request.Cancel(); request.Dispose(); } }
    private void UnbindVisibility() { foreach (var source in _visibilitySources) source.PropertyChanged -= OnVisibilityChanged; _visibilitySources.Clear(); }
    public void Dispose()
    {
        // Repeated calls return at once; closing the overlays keeps the popover and drop-down from
        // staying open after the panel is gone.
        if (_disposed) return; _disposed = true; _timer.Stop(); Cancel(); UnbindVisibility(); _north.CloseOverlays(); _south.CloseOverlays();
    }

    /// <summary>
    /// One direction's card: a mode combo box switches between balance and turnover text lines and
    /// a trend chart with a legend.
    /// </summary>
    private sealed class Card : FxBorder
    {
        private readonly bool _south;
        private readonly FxComboBox _mode;
        private readonly FxTextBlock _date;
        private readonly FxTextBlock _description;
        private readonly FxTextBlock[] _quotaLines;
        private readonly FxTextBlock[] _turnoverLines;
        private readonly FxTextBlock[] _legendValues;
        private readonly FxStackPanel _balance;
        private readonly FxGrid _chartBody;
        private readonly StockConnectFundChart _chart;
        private readonly FxPopover _help;
        /// <summary>
        /// Last snapshot and trend; Fail clears both, and Apply drops a trend whose date no longer
        /// matches the trading date.
        /// </summary>
        private StockConnectFundSnapshot? _snapshot;
        private StockConnectFundTrend? _trend;
        /// <summary>
        /// _failed reports that the snapshot failed, while _trendFailed reports that only the chart
        /// data is missing.
        /// </summary>
        private bool _trendFailed, _failed;
        private sealed record FundMode(string Title, string CompactTitle)
        {
            public override string ToString() => Title;
        }
        /// <summary>
        /// Index 1 is the second mode (net buy for south, constituent funds for north), which shows
        /// the chart.
        /// </summary>
        public bool NeedsTrend => _mode.SelectedIndex == 1;
        public DateOnly? TradingDate
        {
            get
            {
                // Status time is tried first, then quota time, then amount time. The date comes
                // from the offset's own clock time, so 2024-03-01 23:30 +08:00 gives 2024-03-01.
                var time = _snapshot?.StatusTime ?? _snapshot?.QuotaTime ?? _snapshot?.AmountTime;
                return time is { } value ? DateOnly.FromDateTime(value.DateTime) : null;
            }
        }
        public Card(bool south, Action changeMode)
        {
            _date = Text("(--)", FontKeys.Normal, "Brush.TextTertiary", double.PositiveInfinity);
            _quotaLines = [RichText(), RichText()];
            _turnoverLines = [RichText(), RichText()];
            // Three legend values are created for either direction, but the north card uses only
            // the first.
            _legendValues = [Text("--", key: "Brush.TextSecondary", maxWidth: double.PositiveInfinity), Text("--", key: "Brush.TextSecondary", maxWidth: double.PositiveInfinity), Text("--", key: "Brush.TextSecondary", maxWidth: double.PositiveInfinity)];
            _balance = new FxStackPanel();
            _chartBody = new FxGrid { RowDefinitions = new("Auto,*") };
            _chart = new StockConnectFundChart();
            _south = south;
            MinHeight = 180; BorderThickness = new(0);
            this.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);
            var rows = new FxGrid { RowDefinitions = new("Auto,*") };
            rows.BindThemeTokens(() => rows.RowSpacing = ComponentMetricKeys.PaddingXs.EvaluateMetricExpression());
            var title = Text(south ? "南向资金" : "北向资金", FontKeys.Normal, "Brush.TextPrimary"); title.MinHeight = 20; rows.Children.Add(title);
            var card = new FxBorder(); card.SetBackgroundKey("Brush.SurfacePrimary"); card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            // The padding is a metric expression that adds PaddingSm and PaddingXs.
            var cardPadding = $"{ComponentMetricKeys.PaddingSm}+{ComponentMetricKeys.PaddingXs}"; card.SetPaddingMetrics(cardPadding, cardPadding, cardPadding, cardPadding);
            var stack = new FxGrid { RowDefinitions = new("Auto,*") }; stack.SetRowSpacingMetric(ComponentMetricKeys.GapSm);
            var header = new FxGrid { ColumnDefinitions = new("*,Auto") }; header.MinHeight = 20;
            var label = new FxGrid { ColumnDefinitions = new("Auto,Auto,*"), VerticalAlignment = VerticalAlignment.Center }; label.SetColumnSpacingMetric(ComponentMetricKeys.PaddingXs);
            label.Children.Add(Text(south ? "港股通资金" : "陆股通资金", FontKeys.Normal, "Brush.TextPrimary"));
            var info = new FxButton { Variant = GalvaRiaButtonVariant.Ghost, IconKey = IconKeys.CommonInfo, Width = 16, MinWidth = 16, Height = 16, MinHeight = 16, IconSize = 16, Padding = new(0), BorderThickness = new(0), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(info, south ? "港股通资金说明" : "陆股通资金说明"); Grid.SetColumn(info, 1); label.Children.Add(info);
            _date.TextTrimming = TextTrimming.CharacterEllipsis; _date.TextWrapping = TextWrapping.NoWrap; _date.SetMarginMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone); Grid.SetColumn(_date, 2); label.Children.Add(_date); header.Children.Add(label);
            _mode = CreateMode(south); Grid.SetColumn(_mode, 1); header.Children.Add(_mode); stack.Children.Add(header);
            // Focusable lets the help text take focus inside the popover without showing a focus
            // adorner.
            var help = Text(south ? "港股通是内地投资者通过沪港通和深港通买卖香港股票的资金，也称南向资金。\n净买入＝买入成交额－卖出成交额。\n净流入＝当日限额－当日余额，包含申报未成交的部分，和净买入含义不同。" : "沪股通和深股通合称陆股通，也称北向资金。\n额度余额按交易所披露规则展示；成交额盘后更新。\n“成分股资金”展示陆股通成分股主力资金流向，非北向资金实时买卖金额。", maxWidth: 320); help.Focusable = true; help.FocusAdorner = null;
            // The info button is the popover's placement target and logical parent, and each click
            // toggles the popover.
            _help = new FxPopover { PlacementTarget = info, Placement = PlacementMode.BottomEdgeAlignedLeft, ShouldUseOverlayLayer = true, HeaderText = south ? "港股通资金" : "陆股通资金", PopoverContent = help };
            ((Avalonia.Controls.ISetLogicalParent)_help).SetParent(info); info.Click += (_, _) => _help.IsOpen = !_help.IsOpen;
            _description = Text(south ? "港股通当日额度余额大于或等于30%时，显示“额度充足”；小于30%时，实时公布额度余额。" : "沪深股通当日额度余额大于或等于30%时，显示“额度充足”；小于30%时，实时公布额度余额。", maxWidth: double.PositiveInfinity); _balance.Children.Add(_description); foreach (var line in _quotaLines.Concat(_turnoverLines)) _balance.Children.Add(line);
            Grid.SetRow(_balance, 1); stack.Children.Add(_balance);
            _chartBody.SetRowSpacingMetric(ComponentMetricKeys.GapSm);
            var legend = new FxWrapPanel { ItemSpacing = 12, LineSpacing = 2, Margin = new(0, 4, 0, 4) };
            legend.BindThemeTokens(() => legend.ItemSpacing = ComponentMetricKeys.GapMd.EvaluateMetricExpression());
            // South shows net buy plus the Shanghai and Shenzhen series; north shows only the main
            // net inflow.
            for (var i = 0; i < (south ? 3 : 1); i++)
            {
                var content = i switch { 0 => south ? "净买入:" : "主力净流入:", 1 => "港股通(沪):", _ => "港股通(深):" };
                // Legend entry i uses the same brush key as chart series i, so the colours match
                // the lines.
                var dot = new FxBorder { Width = 8, Height = 2, CornerRadius = new(1), VerticalAlignment = VerticalAlignment.Center }; dot.SetBackgroundKey(StockConnectFundChart.SeriesBrushes[i]);
                var icon = new FxBorder { Width = 12, Height = 12, Child = dot }; _legendValues[i].SetForegroundKey(StockConnectFundChart.SeriesBrushes[i]);
                var item = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                item.Children.Add(icon); item.Children.Add(Text(content)); item.Children.Add(_legendValues[i]); legend.Children.Add(item);
            }
            if (!south) legend.Children.Add(Text("（非陆股通资金）", key: "Brush.TextTertiary", maxWidth: double.PositiveInfinity));
            _chartBody.Children.Add(legend);
            Grid.SetRow(_chart, 1); _chartBody.Children.Add(_chart);
            Grid.SetRow(_chartBody, 1); stack.Children.Add(_chartBody);
            card.Child = stack; Grid.SetRow(card, 1); rows.Children.Add(card); Child = rows;
            // Moving the chart cursor updates the legend values for the point under the cursor.
            _chart.CursorChanged += UpdateLegend;
            // Update runs first so the visible section switches at once, then the callback reloads
            // the data for the new mode.
            _mode.SelectionChanged += (_, _) => { Update(); changeMode(); };
            DetachedFromVisualTree += (_, _) => CloseOverlays();
            // The first Update fills every field with placeholders before any data arrives.
            Update();
        }
        private static FxComboBox CreateMode(bool south)
        {
            FundMode[] modes = south
                ? [new("港股通余额", "港股通余额"), new("港股通净买入", "港股通净买")]
                : [new("陆股通余额", "陆股通余额"), new("成分股资金", "成分股资金")];
            // Index 0 shows balances and index 1 shows the chart; the south card starts on net buy
            // and the north card on balances.
            var mode = new FxComboBox
            {
                Variant = FxComboBoxVariant.PrimaryMedium,
                ItemVariant = FxItemVariant.Default,
                ItemsSource = modes,
                DisplayMemberPath = nameof(FundMode.Title),
                SelectedIndex = south ? 1 : 0,
                Width = double.NaN,
                MinWidth = 32,
                Height = 20,
                MinHeight = 20,
                MaxHeight = 20,
                Padding = new(4, 0),
                ExpandSelectionContentIntoGlyphColumn = true,
                SelectionContentRightReserve = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Shrinks the drop-down glyph to 8 and clears the theme's minimum width, so the width
            // set below is the one that applies.
            mode.Resources[FxComponentThemeTokens.MetricKey("avalonia.datetime.comboBox.text.large", "IconSize")] = 8.0;
            mode.Resources["ComboBoxThemeMinWidth"] = 0.0;
            mode.ItemConfig = new() { CornerRadiusKey = ComponentMetricKeys.RadiusSm };
            mode.Classes.Add("stock-connect-mode");
            mode.SetDropDownCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            // These styles reach into the template of only this combo box class, moving and
            // resizing the glyph and removing the popup shadow.
            mode.Styles.Add(new Style(selector => selector.OfType<ComboBox>().Class("fx-combobox").Class("stock-connect-mode").Template().OfType<PathIcon>().Name("DropDownGlyph")) { Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)), new Setter(Layoutable.WidthProperty, 8.0), new Setter(Layoutable.HeightProperty, 8.0) } });
            mode.Styles.Add(new Style(selector => selector.OfType<ComboBox>().Class("fx-combobox").Class("stock-connect-mode").Template().OfType<Border>().Name("PopupBorder")) { Setters = { new Setter(Decorator.PaddingProperty, new Thickness(4, 2)), new Setter(Border.BoxShadowProperty, default(BoxShadows)) } });
            mode.SetDropDownBackgroundKey("Brush.SurfaceTertiary"); mode.SetDropDownBorderBrushKey("Brush.Border12"); mode.SetDropDownBorderThicknessMetric(ComponentMetricKeys.BorderSm);
            // The width is recomputed whenever theme tokens change, since the font size and family
            // can change with them.
            mode.BindThemeTokens(() =>
            {
                var maxWidth = 0d;
                foreach (var item in modes)
                {
                    using var layout = new TextLayout(item.CompactTitle, new Typeface(Themes.Fonts.DefaultFontFamily), Themes.Fonts[FontKeys.Smaller], null);
                    maxWidth = Math.Max(maxWidth, layout.Width);
                }
                // The widest compact title is rounded up, then left padding and the 16 right
                // reserve are added; a title 47.3 wide with padding 4 gives 48 + 4 + 16 = 68.
                mode.Width = Math.Ceiling(maxWidth) + mode.Padding.Left + mode.SelectionContentRightReserve;
                // The closed box shows the shorter CompactTitle, which the width above is measured
                // for.
                mode.SelectionBoxItemTemplate = new FuncDataTemplate<object?>((item, _) => Text((item as FundMode)?.CompactTitle ?? string.Empty, key: "Brush.TextSecondary", maxWidth: double.PositiveInfinity));
            });
            return mode;
        }
        public void CloseOverlays() { _help.IsOpen = false; _mode.IsDropDownOpen = false; }
        public void Apply(StockConnectFundSnapshot snapshot)
        { _snapshot = snapshot; _failed = false; if (_trend is not null && (_trend.Date != TradingDate)) _trend = null; Update(); }
        public void ApplyTrend(StockConnectFundTrend trend) { _trend = trend; _trendFailed = false; UpdateChart(); }
        public void TrendFailed() { _trend = null; _trendFailed = true; UpdateChart(); }
        /// <summary>
        /// Both flags are set so the text and the chart both show the snapshot failure message.
        /// </summary>
        public void Fail() { _snapshot = null; _trend = null; _failed = true; _trendFailed = true; Update(); }
        private void Update()
        {
            // Exactly one of the balance text and the chart is visible, chosen by the mode.
            _balance.IsVisible = !NeedsTrend; _chartBody.IsVisible = NeedsTrend;
            // The status message comes from the quote on the StockConnect channel, or is empty
            // when there is none.
            _date.Text = TradingDate is { } day ? $"({day:yyyyMMdd})" : "(--)"; var status = _snapshot?.Quotes.FirstOrDefault(quote => quote.Channel == StockConnectChannel.StockConnect)?.StatusMessage ?? string.Empty;
            ToolTip.SetTip(_date, _failed ? "资金读取失败，稍后自动重试" : $"{status}\n金额披露时间：{_snapshot?.AmountTime:yyyy-MM-dd HH:mm}\n状态更新时间：{_snapshot?.StatusTime:yyyy-MM-dd HH:mm}");
            _description.Text = _failed ? "资金读取失败，稍后自动重试" : _south ? "港股通当日额度余额大于或等于30%时，显示“额度充足”；小于30%时，实时公布额度余额。" : "沪深股通当日额度余额大于或等于30%时，显示“额度充足”；小于30%时，实时公布额度余额。";
            for (var i = 0; i < 2; i++)
            {
                // Line i reads the quote whose channel's integer value is i + 1, paired with the
                // title on the next line.
                var quote = _snapshot?.Quotes.FirstOrDefault(item => (int)item.Channel == i + 1);
                var title = _south ? i == 0 ? "港股通(沪)" : "港股通(深)" : i == 0 ? "沪股通" : "深股通";
                // Quota figures count only when their timestamp falls on the trading date; stale
                // values show "--".
                var quotaCurrent = SameDate(_snapshot?.QuotaTime);
                var quota = quotaCurrent ? quote?.QuotaBalance : null;
                // "Sufficient" replaces the amount and is shown in the success colour.
                var sufficient = quotaCurrent && (quote?.IsQuotaSufficient ?? false);
                SetLine(_quotaLines[i], ("·" + title + "当日余额：", "Brush.TextSecondary"), (sufficient ? "充足" : Money(quota), sufficient ? "Brush.StatusSuccess100" : "Brush.TextPrimary"));
                var turnover = SameDate(_snapshot?.TurnoverTime) ? quote?.Turnover : null;
                var change = SameDate(_snapshot?.TurnoverChangeTime) ? quote?.TurnoverChange : null;
                // The change is signed and coloured rise, fall or neutral; a missing change
                // compares as neither above nor below zero, so it gets the neutral colour.
                SetLine(_turnoverLines[i], ("·" + title + "成交额：", "Brush.TextSecondary"), (Money(turnover), "Brush.TextPrimary"), ("（较上一日：", "Brush.TextSecondary"), (Money(change, true), change > 0 ? "Brush.DataRise" : change < 0 ? "Brush.DataFall" : "Brush.TextTertiary"), ("）", "Brush.TextSecondary"));
            }
            UpdateChart();
        }
        /// <summary>
        /// False when either the timestamp or the trading date is missing.
        /// </summary>
        private bool SameDate(DateTimeOffset? time) => time is { } value && TradingDate == DateOnly.FromDateTime(value.DateTime);
        /// <summary>
        /// The placeholder text follows a priority: snapshot failure, then trend failure, then
        /// still loading, otherwise no data for the day.
        /// </summary>
        private void UpdateChart()
            => _chart.SetData(_trend, _south, _failed ? "资金读取失败" : _trendFailed ? "分时读取失败" : _snapshot is null || _trend is null ? "正在读取分时…" : "当前暂无分时数据");
        private void UpdateLegend(DateTimeOffset? cursor, IReadOnlyDictionary<StockConnectChannel, decimal?> values)
        {
            for (var index = 0; index < (_south ? 3 : 1); index++)
            {
                // Legend entry index maps straight to the channel with that integer value.
                var channel = (StockConnectChannel)index;
                var value = values.GetValueOrDefault(channel);
                // When the cursor is off the chart and the chart gives no value, the south legend
                // falls back to each channel's snapshot net buy.
                if (_south && cursor is null && value is null) value = _snapshot?.Quotes.FirstOrDefault(quote => quote.Channel == channel)?.NetBuy;
                _legendValues[index].Text = Money(value);
            }
        }
        /// <summary>
        /// Empty label with an inline collection that SetLine fills; SetLine relies on Inlines
        /// being non-null.
        /// </summary>
        private static FxTextBlock RichText()
        {
            var label = Text(string.Empty, key: "Brush.TextSecondary", maxWidth: double.PositiveInfinity);
            label.Inlines = new InlineCollection();
            return label;
        }
        /// <summary>
        /// Replaces all runs, so calling it again rewrites the line rather than appending to it.
        /// </summary>
        private static void SetLine(FxTextBlock label, params (string Text, string Key)[] segments)
        { label.Inlines!.Clear(); foreach (var (text, key) in segments) { var run = new Run(text); run.SetForegroundKey(key); label.Inlines.Add(run); } }
        /// <summary>
        /// An empty font falls back to the smaller font size key.
        /// </summary>
        private static FxTextBlock Text(string text, string font = "", string key = "Brush.TextSecondary", double maxWidth = double.PositiveInfinity)
        {
            var fontKey = string.IsNullOrEmpty(font) ? FontKeys.Smaller : font;
            var label = new FxTextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = maxWidth };
            label.SetFontSizeKey(fontKey); label.SetForegroundKey(key);
            // Line height is 1.4 times the font size, rounded up: a size of 12 gives 16.8, rounded
            // up to 17.
            label.BindThemeTokens(() => label.LineHeight = Math.Ceiling(Themes.Fonts[fontKey] * 1.4), fontKey);
            return label;
        }
        /// <summary>
        /// Null gives "--"; signed mode adds "+" only to positive values, and the formatter
        /// produces the rest of the text.
        /// </summary>
        private static string Money(decimal? value, bool signed = false)
            => value is null ? "--" : (signed && value.Value > 0 ? "+" : string.Empty) + FieldTextConverter.Convert(Security.BadSecurity, QuoteFields.transaction_amount, (double)value.Value, FieldValueFormat.number, null);
    }
}

/*
 * A card showing one index's intraday trend: a header with name, code, latest price and change, a
 * legend and turnover row, a plot with percentage scales, and a time axis. The constructor builds
 * the visual tree once and fills the quote text from the initial fields. Apply takes a snapshot
 * and UpdateQuote takes live fields; both end in RefreshSeries or RefreshQuote. RefreshSeries
 * pushes items and trading ranges into the plot and derives the lead price, then calls
 * RefreshQuote. That order matters because RefreshQuote reads the plot's scale percentage and the
 * lead price.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>单个指数分时卡。</summary>
internal sealed class BottomIndexTrendCard : FxBorder
{
    private readonly Security _security;
    private readonly string _name;
    private readonly FxTextBlock _title = new();
    private readonly FxTextBlock _latest = new();
    private readonly FxTextBlock _change = new();
    private readonly FxTextBlock _legendLatest = new();
    private readonly FxTextBlock _legendLead = new();
    private readonly FxTextBlock _turnover = new();
    private readonly FxTextBlock _reference = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly FxTextBlock _upperScale = new();
    private readonly FxTextBlock _lowerScale = new();
    /// <summary>
    /// Shown or hidden together with _reference in RefreshQuote, depending on whether the plot
    /// reports a scale percentage.
    /// </summary>
    private readonly FxGrid _scales;
    private readonly FxStackPanel _leadLegend;
    private readonly FxTextBlock _timeStart = new();
    private readonly FxTextBlock _timeMiddle = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly FxTextBlock _timeEnd = new() { HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Shares a grid cell with the plot and is added after it, so it draws over the chart until
    /// RefreshSeries or ShowFailure changes it.
    /// </summary>
    private readonly FxTextBlock _status = new() { Text = "分时加载中…", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly BottomIndexTrendPlot _plot;
    private readonly BottomIndexTrendSeries _series;
    /// <summary>
    /// NaN means there is no lead value. RefreshSeries writes it and RefreshQuote reads it, showing
    /// "--" whenever it is not finite.
    /// </summary>
    private double _leadPrice = double.NaN;

    /// <summary>
    /// The series is built from the initial fields, and RefreshQuote runs at the end. The header
    /// therefore shows quote text before any snapshot arrives, while the plot stays empty under the
    /// loading status.
    /// </summary>
    internal BottomIndexTrendCard(BottomIndexSpec spec, IReadOnlyDictionary<QuoteField, object?> fields)
    {
        _security = spec.Security;
        _series = new BottomIndexTrendSeries(_security, fields);
        _name = spec.Name;
        _plot = new BottomIndexTrendPlot { Height = 180 };
        Width = 424;
        Padding = new Thickness(12);
        this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        this.SetBackgroundKey("Brush.SurfaceSecondary");
        this.SetShadowMetrics("Brush.ShadowSm", ComponentMetricKeys.ShadowSmOffsetY, ComponentMetricKeys.ShadowSmBlur, 0, 0);
        var panel = new FxStackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        // Shared styling is applied first. The title and latest-price overrides below come later,
        // so they replace these keys.
        foreach (var value in new[] { _title, _latest, _change, _legendLatest, _legendLead, _turnover, _status })
        {
            value.SetFontSizeKey(FontKeys.Smaller);
            value.SetForegroundKey("Brush.TextSecondary");
            value.VerticalAlignment = VerticalAlignment.Center;
        }
        _title.SetFontSizeKey(FontKeys.Normal);
        _title.SetForegroundKey("Brush.TextPrimary");
        _title.FontWeight = FontWeight.SemiBold;
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _latest.SetFontSizeKey(FontKeys.Big);
        _latest.FontWeight = FontWeight.SemiBold;
        // The code text comes from the spec's display code, then the code database lookup, and
        // finally the raw security code when both are null or whitespace.
        var code = spec.DisplayCode ?? CodeDBManager.GetCodeModel(_security.Code.ToString(), _security.Market)?.DisplayCode;
        var codeText = new FxTextBlock
        {
            Text = string.IsNullOrWhiteSpace(code) ? _security.Code.ToString() : code,
            VerticalAlignment = VerticalAlignment.Center
        };
        codeText.SetFontSizeKey(FontKeys.Smaller);
        codeText.SetForegroundKey("Brush.TextTertiary");
        // The title column takes the remaining width and trims with an ellipsis, while the code,
        // latest and change columns size to their content.
        var header = new BaselineHeaderGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 6
        };
        header.Children.Add(_title);
        Grid.SetColumn(codeText, 1);
        Grid.SetColumn(_latest, 2);
        Grid.SetColumn(_change, 3);
        header.Children.Add(codeText);
        header.Children.Add(_latest);
        header.Children.Add(_change);
        panel.Children.Add(header);
        _leadLegend = CreateLegend(_legendLead, "Brush.DataAveLine");
        // Uses the same market check that gates the plot's lead line and _leadPrice, so the legend
        // never shows a lead value the chart cannot draw.
        _leadLegend.IsVisible = _security.Market.CanSupportLeadIndex();
        // 图例单行；成交额右对齐单行。
        var legend = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        legend.Children.Add(CreateLegend(_legendLatest, "Brush.DataTrendLine"));
        legend.Children.Add(_leadLegend);
        legend.Children.Add(_reference);
        var statsRow = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        statsRow.Children.Add(legend);
        Grid.SetColumn(_turnover, 1);
        statsRow.Children.Add(_turnover);
        panel.Children.Add(statsRow);
        foreach (var value in new[] { _reference, _upperScale, _lowerScale })
        {
            value.SetFontSizeKey(FontKeys.Micro);
        }
        _reference.SetForegroundKey("Brush.TextTertiary");
        _upperScale.SetForegroundKey("Brush.DataRise");
        _lowerScale.SetForegroundKey("Brush.DataFall");
        // Row 0 holds the plot stack in column 0 and the scales in column 1. Row 1 holds the time
        // axis under the plot column only.
        var chart = new FxGrid { Width = 400, ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 8 };
        var plotStack = new FxGrid { Children = { _plot, _status } };
        chart.Children.Add(plotStack);
        // The star row between the upper and lower labels stretches, pinning one label to the top
        // edge of the chart and the other to the bottom edge.
        _scales = new FxGrid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(8, 0, 0, 0) };
        _scales.Children.Add(_upperScale)
            ;
        Grid.SetRow(_lowerScale, 2);
        _scales.Children.Add(_lowerScale);
        Grid.SetColumn(_scales, 1);
        chart.Children.Add(_scales);
        var timeAxis = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        var timeLabels = new[] { _timeStart, _timeMiddle, _timeEnd };
        for (var i = 0; i < timeLabels.Length; i++)
        {
            timeLabels[i].SetFontSizeKey(FontKeys.Micro);
            timeLabels[i].SetForegroundKey("Brush.TextTertiary");
            Grid.SetColumn(timeLabels[i], i);
            timeAxis.Children.Add(timeLabels[i]);
        }
        Grid.SetRow(timeAxis, 1);
        Grid.SetColumn(timeAxis, 0);
        chart.Children.Add(timeAxis);
        panel.Children.Add(chart);
        Child = panel;
        RefreshQuote();
    }

    /// <summary>
    /// Every snapshot goes through the series and then triggers a full series-and-quote refresh.
    /// </summary>
    internal void Apply(BottomIndexTrendSnapshot snapshot)
    {
        _series.Apply(snapshot);
        RefreshSeries();
    }

    private void RefreshSeries()
    {
        var items = _series.Items;
        var ranges = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(_security, 0);
        _plot.SetData(items, ranges, _series.PreviousClose, _security.Market.CanSupportLeadIndex());
        // No items takes precedence over no ranges. When both are present, the text is empty and
        // the status is hidden.
        _status.Text = items.Count == 0 ? "暂无分时数据" : ranges.Count == 0 ? "暂无交易时段" : string.Empty;
        _status.IsVisible = !string.IsNullOrEmpty(_status.Text);
        // Without ranges, the time labels keep whatever text they had before.
        if (ranges.Count > 0)
        {
            // With two ranges such as 09:30–11:30 and 13:00–15:00, the labels read 09:30,
            // 11:30/13:00 and 15:00. With one range or three ranges, the middle label is blank.
            _timeStart.Text = ranges[0].start.ToString("HH:mm");
            _timeEnd.Text = ranges[^1].stop.ToString("HH:mm");
            // 午盘分界：仅当存在两段交易时段时，即上一段收盘 / 下一段开盘。
            _timeMiddle.Text = ranges.Count == 2 ? ranges[0].stop.ToString("HH:mm") + "/" + ranges[1].start.ToString("HH:mm") : string.Empty;
        }
        // 领先指数：取最后一笔分时均价，非有限值时置为 NaN。
        var lead = items.Count > 0 ? items[^1] : null;
        // The lead value needs market support, a last item, and a finite average price that is not
        // the double.MinValue sentinel. Otherwise it is NaN.
        _leadPrice = _security.Market.CanSupportLeadIndex() && lead != null && double.IsFinite(lead.AveragePrice) && lead.AveragePrice != double.MinValue ? lead.AveragePrice : double.NaN;
        RefreshQuote();
    }

    internal void UpdateQuote(IReadOnlyDictionary<QuoteField, object?> fields)
    {
        // The series reports whether the fields changed its data. Only then are the plot and lead
        // price rebuilt; otherwise only the text is refreshed.
        if (_series.UpdateQuote(fields)) RefreshSeries(); else RefreshQuote();
    }

    /// <summary>
    /// The plot is left as it is. A later Apply or UpdateQuote that reaches RefreshSeries
    /// overwrites this status.
    /// </summary>
    internal void ShowFailure()
    {
        _status.Text = "分时加载失败";
        _status.IsVisible = true;
    }

    private void RefreshQuote()
    {
        // Falls back to the spec name when the security_name field is missing, blank or "--".
        var title = _series.Fields.TryGetValue(QuoteFields.security_name, out var value) ? value?.ToString() : _name;
        _title.Text = string.IsNullOrWhiteSpace(title) || title == "--" ? _name : title;
        var view = BottomIndexItemViewDataFactory.Create(_security, _name, _series.Fields, new BottomIndexPresentationOptions(null, null, null, null));
        // 最新价置空时尝试由最后一笔分时价回填，保证数字与曲线末点一致。
        if (FieldTextConverter.IsPlaceholderText(view.LatestText) && _series.Items.Count > 0)
        {
            var lastPrice = _series.Items[^1].Price;
            // NaN fails the > 0 test, so only positive finite prices patch the latest value.
            if (lastPrice > 0 && lastPrice < double.PositiveInfinity)
            {
                // Patches a copy, so the series' own fields and the stored latest value stay
                // unchanged.
                var patched = new Dictionary<QuoteField, object?>(_series.Fields)
                {
                    [QuoteFields.latest] = _series.Items[^1].Price
                };
                view = BottomIndexItemViewDataFactory.Create(_security, _name, patched, new BottomIndexPresentationOptions(null, null, null, null));
            }
        }
        _latest.Text = view.LatestText;
        _latest.SetForegroundKey(view.LatestBrushKey);
        // The amount and the percentage are joined by two spaces and share the rise brush.
        _change.Text = view.RiseAmountText + "  " + view.RiseText;
        _change.SetForegroundKey(view.RiseBrushKey);
        _legendLatest.Text = "最新 " + view.LatestText;
        var leadText = "--";
        if (double.IsFinite(_leadPrice))
        {
            // The lead price is wrapped as a latest field, so it is formatted with the same
            // precise price format as the quote.
            var leadFields = new Dictionary<QuoteField, object?> { [QuoteFields.latest] = _leadPrice };
            leadText = FieldTextConverter.Convert(_security, QuoteFields.latest, leadFields, FieldValueFormat.precise);
        }
        _legendLead.Text = "领先 " + leadText;
        // A placeholder turnover hides the label entirely instead of showing the placeholder text.
        _turnover.Text = FieldTextConverter.IsPlaceholderText(view.TurnoverText) ? string.Empty : "成交额 " + view.TurnoverText;
        _reference.Text = "昨收 " + FieldTextConverter.Convert(_security, QuoteFields.prev_close, _series.Fields, FieldValueFormat.precise);
        // Read after the plot was given data in RefreshSeries. A null value hides both the
        // previous-close reference and the scale labels.
        var scalePercentage = _plot.ScalePercentage;
        _reference.IsVisible = _scales.IsVisible = scalePercentage != null;
        _upperScale.Text = scalePercentage == null ? string.Empty : "+" + scalePercentage;
        // The lower label uses the Unicode minus sign, not a hyphen, to mirror the plus on the
        // upper label.
        _lowerScale.Text = scalePercentage == null ? string.Empty : "−" + scalePercentage;
    }

    /// <summary>
    /// Builds a 10×2 coloured bar followed by the given text, matching the line colour it labels.
    /// </summary>
    private static FxStackPanel CreateLegend(FxTextBlock text, string brush)
    {
        var swatch = new FxBorder { Width = 10, Height = 2, VerticalAlignment = VerticalAlignment.Center };
        swatch.SetBackgroundKey(brush);
        var panel = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        panel.Children.Add(swatch);
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>按文本基线对齐标题、代码、最新价和涨跌。</summary>
    private sealed class BaselineHeaderGrid : FxGrid
    {
        /// <summary>
        /// The largest text baseline among the children, computed in MeasureOverride and reused in
        /// ArrangeOverride, so measure must run before arrange.
        /// </summary>
        private double _baseline;

        /// <summary>
        /// The height becomes the maximum baseline plus the maximum space below any baseline. For
        /// example, a title with baseline 14 and height 18, plus a price with baseline 20 and
        /// height 26, gives 20 + 6 = 26.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var size = base.MeasureOverride(availableSize);
            _baseline = 0;
            var lowerHeight = 0.0;
            foreach (var child in Children)
            {
                // Children that are not TextBlocks keep the position the grid gave them.
                if (child is not TextBlock text) continue;
                var baseline = text.TextLayout.Baseline;
                _baseline = Math.Max(_baseline, baseline);
                lowerHeight = Math.Max(lowerHeight, text.DesiredSize.Height - baseline);
            }
            return new Size(size.Width, Math.Max(size.Height, Math.Ceiling(_baseline + lowerHeight)));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var result = base.ArrangeOverride(finalSize);
            foreach (var child in Children)
            {
                if (child is not TextBlock text) continue;
                var bounds = text.Bounds;
                // Each text is moved down so its baseline lands on the shared one. In the example
                // above, the title's top moves to 20 − 14 = 6 while the price stays at 0.
                text.Arrange(new Rect(bounds.X, _baseline - text.TextLayout.Baseline, bounds.Width, text.DesiredSize.Height));
            }
            return result;
        }
    }
}

/*
 * Builds and fills a stock's financial analysis panel: a list of highlighted insights, a sectioned
 * table of metric cells, and a set of chart cards, switchable between table and chart views.
 * BuildRows must run first, because it creates the cells, section grids, report titles and chart
 * cards that the later steps write into. LoadAsync runs the snapshot, insights, history and
 * realtime valuation requests side by side. Every value it gets is stored by display name in one
 * shared dictionary, which ApplyFinancialValues formats into the cells. The chart cards read the
 * latest history and snapshot through delegates each time they refresh. The last fully successful
 * load date decides whether the statement requests run again.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.StockAnalysis;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Globalization;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;

namespace GalvaRia.Widgets.StockAnalysis;

public sealed class StockFinancialWidget : StockAnalysisWidgetBase
{
    /// <summary>
    /// Brush key for ordinary metric values that are neither placeholders, negatives nor
    /// year-over-year changes. It is resolved through the widget resources, which the constructor
    /// extends with the palette dictionary.
    /// </summary>
    private const string MetricValueBrushKey = "StockFinancial.MetricValue";

    /// <summary>
    /// Pairs a display name with its value text block. The name is the lookup key into the shared
    /// values dictionary and into the snapshot metrics.
    /// </summary>
    private sealed record FinancialCell(string Name, FxTextBlock Value);
    /// <summary>
    /// ToString returns Title so the combo box shows the title, and so the selector width
    /// measurement, which calls SelectedItem.ToString(), measures the same text.
    /// </summary>
    private sealed record FinancialChartField(string Title, QuoteField Field)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Label that refits its font size between the Smaller and Xxs font tokens whenever its width,
    /// text or font properties change. It caches measured text widths per font size.
    /// </summary>
    private sealed class FinancialFieldLabel : FxTextBlock
    {
        private readonly Func<string, double, double> _measureTextWidth;
        private CultureInfo _measurementCulture;
        /// <summary>
        /// Maps font size to measured width for the current text, font properties and culture only;
        /// every path that changes one of those clears it first.
        /// </summary>
        private readonly Dictionary<double, double> _textWidths = [];
        /// <summary>
        /// Stays false while the constructor sets Text and the font keys, so the resulting property
        /// changes are ignored until the measure delegate has been assigned.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set while this label writes its own FontSize, so the OnPropertyChanged call that write
        /// raises does not start another fit.
        /// </summary>
        private bool _applyingFontSize;

        internal FinancialFieldLabel(string text)
        {
            Text = text;
            VerticalAlignment = VerticalAlignment.Center;
            this.SetFontSizeKey(FontKeys.Smaller);
            this.SetForegroundKey("Brush.TextSecondary");
            // The delegate is created once and handed to every FitFontSize call, rather than
            // allocating a new one on each refit.
            _measureTextWidth = MeasureTextWidth;
            _ready = true;
            // A theme change can swap font families or sizes, so cached widths are dropped before
            // refitting.
            this.BindThemeTokens(() =>
            {
                _textWidths.Clear();
                UpdateFontSize();
            });
            // A width change needs a refit but not a cache clear, because the measured text widths
            // do not depend on the bounds.
            SizeChanged += (_, _) => UpdateFontSize();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (!_ready || _applyingFontSize)
            {
                return;
            }
            // Each of these properties changes how wide the text renders at a given size, so the
            // cached widths are stale.
            if (change.Property == TextBlock.TextProperty || change.Property == TextBlock.FontFamilyProperty
                || change.Property == TextBlock.FontStyleProperty || change.Property == TextBlock.FontWeightProperty
                || change.Property == TextBlock.FontStretchProperty || change.Property == TextBlock.LetterSpacingProperty
                || change.Property == TextBlock.FontFeaturesProperty || change.Property == FlowDirectionProperty)
            {
                _textWidths.Clear();
                UpdateFontSize();
            }
            else if (change.Property == TextBlock.FontSizeProperty)
            {
                UpdateFontSize();
            }
        }

        private void UpdateFontSize()
        {
            // Before the first layout the width is zero, so fitting is skipped; the SizeChanged
            // handler runs it once real bounds exist.
            if (_applyingFontSize || Bounds.Width <= 0) return;
            var culture = CultureInfo.CurrentCulture;
            // Cultures are compared by reference, so a new CultureInfo instance clears the cache
            // even if it describes the same culture.
            if (!ReferenceEquals(_measurementCulture, culture))
            {
                _measurementCulture = culture;
                _textWidths.Clear();
            }

            // FitFontSize receives the text, the available width, the Smaller size as the upper
            // bound, the Xxs size as the lower bound and the cached measurer. Only the first
            // element of the returned tuple is applied.
            var fontSize = FormattedTextHelpers.FitFontSize(
                Text ?? string.Empty,
                Bounds.Width,
                Themes.Fonts[FontKeys.Smaller],
                Themes.Fonts[FontKeys.Xxs],
                _measureTextWidth).Item1;
            _applyingFontSize = true;
            try
            {
                // SetCurrentValue changes the effective value without replacing the property's
                // existing value source, so the font size key set in the constructor stays in
                // place.
                SetCurrentValue(TextBlock.FontSizeProperty, fontSize);
            }
            finally
            {
                _applyingFontSize = false;
            }
        }

        /// <summary>
        /// The text argument is not used: the label's own current Text is measured. That is why the
        /// cache key is the font size alone.
        /// </summary>
        private double MeasureTextWidth(string text, double fontSize)
        {
            if (_textWidths.TryGetValue(fontSize, out var width)) return width;
            width = TextBlockExtension.MeasureUnwrappedTextWidth(this, fontSize);
            _textWidths[fontSize] = width;
            return width;
        }
    }

    /// <summary>
    /// Card with a header holding a title, a metric selector and a report period selector, then a
    /// two-item legend and a chart. Refresh pulls history and snapshot through the owner's
    /// delegates on every call, so it always sees the owner's latest data.
    /// </summary>
    private sealed class FinancialChartCard : FxStackPanel
    {
        private readonly FxComboBox _field;
        private readonly FxComboBox _period;
        private readonly StockFinancialChart _chart = new();
        /// <summary>
        /// Holds the placeholder text until ApplyLegend replaces it with a caption run and a
        /// coloured value run.
        /// </summary>
        private readonly FxTextBlock _amount = Text("--", "Brush.TextSecondary");
        private readonly FxTextBlock _change = Text("同比：--", "Brush.TextSecondary");
        private readonly Func<IReadOnlyList<StockFinancialPeriod>> _history;
        private readonly Func<StockFinancialSnapshot?> _snapshot;
        /// <summary>
        /// The points currently drawn. The last one is shown in the legend whenever the chart
        /// cursor is cleared.
        /// </summary>
        private IReadOnlyList<StockFinancialPoint> _points = [];

        internal FinancialChartCard(string title, FinancialChartField[] fields,
            Func<IReadOnlyList<StockFinancialPeriod>> history, Func<StockFinancialSnapshot?> snapshot)
        {
            _history = history;
            _snapshot = snapshot;
            this.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd);

            var header = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                MinHeight = 20
            };
            header.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
            var heading = Text(title, "Brush.TextPrimary");
            heading.TextWrapping = TextWrapping.NoWrap;
            header.Children.Add(heading);
            // 114 is only the starting cap; ApplyHeaderTokens rescales it by the theme font scale.
            var selector = new FxComboBox
            {
                Variant = FxComboBoxVariant.TextMedium,
                Size = GalvaRiaControlSize.Small,
                ItemsSource = fields,
                SelectedIndex = 0,
                MaxWidth = 114
            };
            // The order of these options matters: Refresh maps SelectedIndex 1 to 4 to a limit
            // value, and index 0 to no limit.
            var period = new FxComboBox
            {
                Variant = FxComboBoxVariant.TextMedium,
                Size = GalvaRiaControlSize.Small,
                ItemsSource = new[] { "最新", "年报", "中报", "一季报", "三季报" },
                SelectedIndex = 0,
                MaxWidth = 62
            };
            _field = selector;
            _period = period;
            _field.SetFontSizeKey(FontKeys.Smallest);
            _period.SetFontSizeKey(FontKeys.Smallest);
            // Auto scrolling is turned off and bring-into-view on focus is disabled, so focusing
            // or opening a selector does not scroll the surrounding panel.
            _field.AutoScrollToSelectedItem = false;
            _period.AutoScrollToSelectedItem = false;
            ScrollViewer.SetBringIntoViewOnFocusChange(_field, false);
            ScrollViewer.SetBringIntoViewOnFocusChange(_period, false);
            ConfigureSelector(_field);
            ConfigureSelector(_period);
            AutomationProperties.SetName(_field, title + "指标");
            AutomationProperties.SetName(_period, title + "报告期");
            Grid.SetColumn(_field, 1);
            header.Children.Add(_field);
            var separator = new FxBorder
            {
                Width = 1,
                Height = 9,
                Margin = new(4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            separator.SetBackgroundKey("Brush.Divider08");
            Grid.SetColumn(separator, 2);
            header.Children.Add(separator);
            Grid.SetColumn(_period, 3);
            header.Children.Add(_period);

            // Null means no layout has been chosen yet, so the first call that sees a real width
            // always applies one.
            bool? stacked = null;
            void LayoutHeader()
            {
                if (header.Bounds.Width <= 0)
                {
                    return;
                }

                // Both selectors are measured with infinite space to get their natural widths,
                // whatever their current row and column.
                _field.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _period.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The rounded-up heading width plus both selectors plus the separator and its
                // margins. For example, heading 60.2 → 61, field 80, separator 1 + 4 + 4, period
                // 50 gives 200, so a 180-wide header stacks.
                var requiredWidth = Math.Ceiling(heading.MeasureUnwrappedTextWidth()) + _field.DesiredSize.Width +
                    separator.Width + separator.Margin.Left + separator.Margin.Right + _period.DesiredSize.Width;
                var shouldStack = header.Bounds.Width < requiredWidth;
                // Grid definitions are only rewritten when the mode flips. Rewriting them raises
                // another SizeChanged, which would otherwise relayout repeatedly.
                if (stacked == shouldStack)
                {
                    return;
                }
                stacked = shouldStack;
                // Stacked: the heading spans all four columns of row 0, and field, separator and
                // period sit in columns 0 to 2 of row 1 with the period left aligned. Otherwise
                // all four share row 0 and the heading takes the star column.
                header.ColumnDefinitions = new ColumnDefinitions(shouldStack ? "Auto,Auto,*,Auto" : "*,Auto,Auto,Auto");
                Grid.SetColumnSpan(heading, shouldStack ? 4 : 1);
                Grid.SetRow(_field, shouldStack ? 1 : 0);
                Grid.SetRow(_period, shouldStack ? 1 : 0);
                Grid.SetRow(separator, shouldStack ? 1 : 0);
                Grid.SetColumn(_field, shouldStack ? 0 : 1);
                Grid.SetColumn(separator, shouldStack ? 1 : 2);
                Grid.SetColumn(_period, shouldStack ? 2 : 3);
                _period.HorizontalAlignment = shouldStack ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            }
            void ApplyHeaderTokens()
            {
                // The caps scale with the font scale and round up. At scale 1.25, 114 becomes
                // 142.5 → 143 and 62 becomes 77.5 → 78.
                var scale = ThemeManager.Current.FontScale;
                _field.MaxWidth = Math.Ceiling(114 * scale);
                _period.MaxWidth = Math.Ceiling(62 * scale);
                foreach (var comboBox in new[] { _field, _period })
                {
                    // Min, max and fixed height are all pinned to the rounded Height20 line-height
                    // token, so the selectors keep one height regardless of content.
                    comboBox.MinHeight = comboBox.MaxHeight = comboBox.Height = Math.Ceiling(Themes.Fonts[LineHeightKeys.Height20]);
                    TextBlock.SetLineHeight(comboBox, Themes.Fonts[LineHeightKeys.Height15]);
                }
                LayoutHeader();
            }
            header.BindThemeTokens(ApplyHeaderTokens);
            (header as Visual)!.AttachedToVisualTree += (_, _) => ApplyHeaderTokens();
            header.SizeChanged += (_, _) => LayoutHeader();
            // ConfigureSelector subscribed its width update to SelectionChanged earlier, so it
            // runs before this handler. LayoutHeader then measures the selector at its new width.
            _field.SelectionChanged += (_, _) => LayoutHeader();
            _period.SelectionChanged += (_, _) => LayoutHeader();
            Children.Add(header);

            var legend = new FxWrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 12 };
            legend.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm);
            // Both legend texts share the Height16 line height, refreshed on theme change.
            legend.BindThemeTokens(() => _amount.LineHeight = _change.LineHeight = Themes.Fonts[LineHeightKeys.Height16]);
            legend.Children.Add(LegendItem(_amount, "StockFinancial.Primary", false));
            legend.Children.Add(LegendItem(_change, "Brush.Visualization02", true));
            Children.Add(legend);

            _chart.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
            Children.Add(_chart);
            // Subscribed after the layout handlers, so a selection first relayouts the header and
            // then rebuilds the series.
            _field.SelectionChanged += (_, _) => Refresh();
            _period.SelectionChanged += (_, _) => Refresh();
            // A null cursor point means no point is under the cursor, so the legend falls back to
            // the latest point.
            _chart.CursorChanged += point => ApplyLegend(point ?? _points.LastOrDefault());
        }

        /// <summary>
        /// Styles each selector under its own class and sizes it to fit the selected text plus the
        /// drop-down glyph.
        /// </summary>
        private static void ConfigureSelector(FxComboBox selector)
        {
            selector.SetDropDownBackgroundKey("Brush.Menu.Background");
            selector.ItemVariant = FxItemVariant.Default;
            selector.ItemConfig = new FxItemConfig
            {
                HoverBackgroundKey = "Brush.SurfaceHover",
                SelectedBackgroundKey = "Brush.SurfaceActive",
                SelectedHoverBackgroundKey = "Brush.SurfaceActive"
            };
            selector.ExpandSelectionContentIntoGlyphColumn = true;
            selector.MinWidth = 0;
            // Overriding the theme's minimum width resource to zero lets the explicit Width from
            // UpdateSelectorGlyphLayout shrink below the theme default.
            selector.Resources["ComboBoxThemeMinWidth"] = 0D;
            selector.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone);
            selector.Classes.Add("stock-financial-selector");
            selector.Styles.Add(new Style(s => s.OfType<ComboBox>().Class("stock-financial-selector")
                .Template().OfType<Border>().Name("PopupBorder"))
            {
                Setters = { new Setter(ClipToBoundsProperty, true) }
            });
            // The glyph margin comes from a dynamic resource that UpdateSelectorGlyphLayout writes
            // into this selector's own resources, so each selector can carry its own value.
            selector.Styles.Add(new Style(s => s.OfType<ComboBox>().Class("stock-financial-selector")
                .Template().OfType<PathIcon>().Name("DropDownGlyph"))
            {
                Setters = { new Setter(MarginProperty, new DynamicResourceExtension("StockFinancial.SelectorGlyphMargin")) }
            });
            selector.Styles.Add(new Style(s => s.OfType<ComboBox>().Class("stock-financial-selector")
                .Template().OfType<PathIcon>().Name("DropDownGlyph").Template().OfType<Viewbox>())
            {
                Setters = { new Setter(Viewbox.StretchProperty, Stretch.None) }
            });
            selector.BindThemeTokens(UpdateSelectorGlyphLayout);
            selector.SelectionChanged += (_, _) => UpdateSelectorGlyphLayout();
            // Items cannot take focus.
            selector.Styles.Add(new Style(s => s.OfType<ComboBoxItem>())
            {
                Setters = { new Setter(FocusableProperty, false) }
            });

            // Width = left padding + text width + reserve, where reserve = gap + glyph + left
            // padding. With padding 8, gap 4, glyph 12 and text 24: reserve 24, width ceil(8 + 24
            // + 24) = 56. The text is measured at the medium text variant's metric font size, not
            // the selector's own FontSize.
            void UpdateSelectorGlyphLayout()
            {
                var indicatorLeft = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm);
                var minimumGap = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapXs);
                var glyphSize = ThemeMetricExtension.EvaluateMetricExpression(
                    FxComponentThemeTokens.MetricKey("avalonia.datetime.comboBox.text.medium", "IconSize"));
                var valueFontSize = ThemeMetricExtension.EvaluateMetricExpression(
                    FxComponentThemeTokens.MetricKey("avalonia.datetime.comboBox.text.medium", "FontSize"));
                var typeface = new Typeface(Themes.Fonts.DefaultFontFamily, selector.FontStyle,
                    selector.FontWeight, selector.FontStretch);
                using var valueLayout = new TextLayout(selector.SelectedItem?.ToString() ?? string.Empty,
                    typeface, valueFontSize, null);
                selector.Resources["StockFinancial.SelectorGlyphMargin"] = new Thickness(0, 0, indicatorLeft, 0);
                selector.SelectionContentRightReserve = minimumGap + glyphSize + indicatorLeft;
                selector.Width = Math.Ceiling(indicatorLeft + valueLayout.Width + selector.SelectionContentRightReserve);
            }
        }

        /// <summary>
        /// Rebuilds the series for the selected metric and period. emptyText is what the chart
        /// shows when there are no points.
        /// </summary>
        internal void Refresh(string emptyText = "历史报告期数据缺失")
        {
            if (_field.SelectedItem is not FinancialChartField field)
            {
                return;
            }
            // Index 1 → 12, 2 → 6, 3 → 3, 4 → 9, passed to the builder as its limit. Index 0 and
            // any other index pass null.
            int? limit = _period.SelectedIndex switch { 1 => 12, 2 => 6, 3 => 3, 4 => 9, _ => null };
            // Only the last five built points are kept. If eight are built, the first three are
            // dropped.
            _points = StockFinancialSeriesBuilder.Build(_history(), field.Field, limit, _snapshot()).TakeLast(5).ToArray();
            _chart.SetData(_points, emptyText);
            // The legend shows the newest point, or placeholders when the series is empty.
            ApplyLegend(_points.LastOrDefault());
        }

        /// <summary>
        /// A line mark is an 8×2 bar and a non-line mark is a 6×6 square. Both are centred in a
        /// 12×12 host so the captions line up.
        /// </summary>
        private static FxStackPanel LegendItem(FxTextBlock text, string color, bool line)
        {
            var mark = new FxBorder
            {
                Width = line ? 8 : 6,
                Height = line ? 2 : 6,
                CornerRadius = new(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            mark.SetBackgroundKey(color);
            var markHost = new FxGrid { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
            markHost.Children.Add(mark);
            var item = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            item.Children.Add(markHost);
            item.Children.Add(text);
            return item;
        }

        /// <summary>
        /// Text is cleared before Inlines is assigned so the plain text does not compete with the
        /// runs. Only the value run gets the colour key.
        /// </summary>
        private static void LegendText(FxTextBlock text, string caption, string value, string color)
        {
            var run = new Run(value);
            run.SetForegroundKey(color);
            text.Text = null;
            text.Inlines = new InlineCollection { new Run(caption), run };
        }

        /// <summary>
        /// With a null point, both formatters receive null and the tooltip shows the no-data
        /// message instead of date, value and change.
        /// </summary>
        private void ApplyLegend(StockFinancialPoint? point)
        {
            var title = (_field.SelectedItem as FinancialChartField)?.Title ?? string.Empty;
            var value = AnalysisAmount(point?.Value);
            var ratio = AnalysisPercent(point?.YearOverYearPercent is { } change ? (decimal)change : null);
            LegendText(_amount, title + "：", value, "StockFinancial.Primary");
            LegendText(_change, "同比：", ratio, "Brush.Visualization02");
            ToolTip.SetTip(_chart, point == null
                ? "暂无该指标数据"
                : $"{point.ReportDate:yyyy-MM-dd}\n{title}：{value}\n同比：{ratio}");
        }
    }

    private readonly IStockAnalysisService _analysis;
    private readonly IQuoteDataCore _quote;
    /// <summary>
    /// Optional. While it is null, the diagram button stays disabled and OpenFinancialDiagram
    /// returns without doing anything.
    /// </summary>
    private readonly IStockFinancialReportLauncher? _reportLauncher =
        ServiceLocator.TryGetService<IStockFinancialReportLauncher>();
    private readonly List<FinancialCell> _financialCells = [];
    private readonly List<FxTextBlock> _financialReportTitles = [];
    private readonly List<FxGrid> _financialSections = [];
    /// <summary>
    /// Keyed by display name. It is filled from snapshot metrics, realtime PE and PB, and statement
    /// fields from the matched period, then read by ApplyFinancialValues.
    /// </summary>
    private readonly Dictionary<string, decimal?> _financialValues = [];
    private readonly List<FinancialChartCard> _financialCharts = [];
    /// <summary>
    /// Shared with every chart card through the delegates created in AddFinancialChart.
    /// </summary>
    private IReadOnlyList<StockFinancialPeriod> _financialPeriods = [];
    private StockFinancialSnapshot? _financialSnapshot;
    private FxButton? _financialDiagram;
    private FxStackPanel _financialInsights = new();
    private FxContentControl _financialBody = CreateAnalysisHost();
    private FxStackPanel _financialTable = new();
    private FxStackPanel _financialChartBody = new();
    /// <summary>
    /// Report date of the last load in which every step succeeded. The default value means
    /// statements must be fetched again.
    /// </summary>
    private DateTime _financialLoadedDate;
    /// <summary>
    /// Kept across BuildRows, which reads it to pick the toggle icon and the initial body content.
    /// </summary>
    private bool _financialChartMode;

    public StockFinancialWidget()
        : this(ServiceLocator.GetService<IStockAnalysisService>(), ServiceLocator.GetService<IQuoteDataCore>())
    {
    }

    internal StockFinancialWidget(IStockAnalysisService analysis, IQuoteDataCore quote)
    {
        _analysis = analysis;
        _quote = quote;
        // Merges the palette dictionary into this widget's resources before InitializeWidget
        // builds the content.
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://GalvaRia.Widgets/"))
        {
            Source = new Uri("avares://GalvaRia.Widgets/StockAnalysis/StockFinancialPalette.axaml")
        });
        InitializeWidget();
    }

    /// <summary>
    /// Clearing the date makes the next LoadAsync request statements again.
    /// </summary>
    protected override void ResetLoadedState() => _financialLoadedDate = default;

    private static FxContentControl CreateAnalysisHost()
    {
        var host = new FxContentControl
        {
            Padding = new(0),
            BorderThickness = new(0),
            CornerRadius = new(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        host.SetBackgroundKey("Brush.SurfaceSecondary");
        return host;
    }

    /// <summary>
    /// Returns null for a missing or null entry, a bad FieldValue, a non-finite number, or either
    /// minimum sentinel. For example, float.MinValue widened to double returns null.
    /// </summary>
    private static double? Amount(Dictionary<QuoteField, object?> fields, QuoteField field)
    {
        if (!fields.TryGetValue(field, out var value) || value is null) return null;
        var data = new FieldValue(value);
        var number = data.ValueAsDouble();
        return data.IsBad || !double.IsFinite(number) || number == double.MinValue || number == float.MinValue
            ? null
            : number;
    }

    /// <summary>
    /// Clears every list and dictionary before rebuilding, because AddFinancialSection and
    /// AddFinancialChart only append to them.
    /// </summary>
    protected override void BuildRows()
    {
        _financialSnapshot = null;
        _financialLoadedDate = default;
        _financialPeriods = [];
        _financialValues.Clear();
        _financialCells.Clear();
        _financialReportTitles.Clear();
        _financialSections.Clear();
        _financialCharts.Clear();
        // The diagram button starts disabled; the snapshot step enables it only when a report date
        // and a launcher both exist.
        _rows.Children.Add(AnalysisHeading("财务解读", _financialDiagram = new FxButton
        {
            Content = "图解",
            Variant = GalvaRiaButtonVariant.Ghost,
            TrailingIconKey = IconKeys.CommonArrowRight,
            IconSize = 12,
            Padding = new(0),
            Size = GalvaRiaControlSize.Small,
            IsEnabled = false
        }));
        _financialDiagram.Click += (_, _) => OpenFinancialDiagram();
        _financialInsights = new();
        _financialInsights.Children.Add(new FxBorder
        {
            Padding = new(8, 4),
            Child = Text("正在读取财务解读…", "Brush.TextSecondary")
        });
        _rows.Children.Add(_financialInsights);
        _rows.Children.Add(AnalysisDivider());
        // The icon shows the view the toggle switches to: a list icon while charts are shown, a
        // bar chart icon while the table is shown.
        var toggle = AnalysisIcon(_financialChartMode ? IconKeys.CommonViewList : IconKeys.CommonBarChart, "切换财务表格/图表");
        toggle.IconSize = 14;
        toggle.Click += (_, _) =>
        {
            _financialChartMode = !_financialChartMode;
            toggle.IconKey = _financialChartMode ? IconKeys.CommonViewList : IconKeys.CommonBarChart;
            _financialBody.Content = _financialChartMode ? _financialChartBody : _financialTable;
        };
        _rows.Children.Add(AnalysisHeading("财务数据", toggle));
        _financialTable = new();
        // These names must match the keys of the values dictionary and the snapshot metric names.
        // A name with no entry shows the placeholder text.
        AddFinancialSection("指标来源", ["市盈率(TTM)", "市净率", "每股收益", "每股净资产", "毛利率", "净利率", "净资产收益率", "资产负债率", "商誉净资产比", "质押总股本比"]);
        AddFinancialSection("利润表", ["营业总收入", "总营收同比", "归母净利润", "归母净利同比", "扣非净利润", "扣非净利同比"]);
        AddFinancialSection("现金流量表", ["经营现金流量净额", "投资现金流量净额", "筹资现金流净额"]);
        // The column count is recomputed on theme changes and resizes.
        _financialTable.BindThemeTokens(UpdateFinancialColumns);
        _financialTable.SizeChanged += (_, _) => UpdateFinancialColumns();
        _financialChartBody = new();
        AddFinancialChart("利润表",
        [
            new("营业总收入", QuoteFields.ZYYWSR),
            new("主营业务利润", QuoteFields.ZYYWLR),
            new("净利润", QuoteFields.JLR)
        ]);
        AddFinancialChart("资产负债表",
        [
            new("资产总计", QuoteFields.ZCZJ),
            new("负债合计", QuoteFields.FZHJ),
            new("股东权益合计", QuoteFields.total_shareholders_equity)
        ]);
        AddFinancialChart("现金流量表",
        [
            new("经营净额", QuoteFields.JYJE),
            new("投资净额", QuoteFields.TZXJLJE),
            new("筹资净额", QuoteFields.CZXJLJE)
        ]);
        // The host is recreated and given the body that matches the current mode.
        _financialBody = CreateAnalysisHost();
        _financialBody.Content = _financialChartMode ? _financialChartBody : _financialTable;
        _rows.Children.Add(_financialBody);
        AddAnalysisStatus();
    }

    /// <summary>
    /// A divider goes before every section except the first. Each name becomes a row with a fitted
    /// label and a right-aligned value, registered as a cell.
    /// </summary>
    private void AddFinancialSection(string title, string[] names)
    {
        if (_financialTable.Children.Count > 0) _financialTable.Children.Add(AnalysisDivider());
        var section = new FxStackPanel();
        section.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm);
        var reportTitle = Text(title + "-报告期未知", "Brush.TextPrimary");
        reportTitle.MinHeight = 24;
        // Tag keeps the bare title so ApplyFinancialValues can rebuild the heading with the report
        // period.
        reportTitle.Tag = title;
        _financialReportTitles.Add(reportTitle);
        section.Children.Add(reportTitle);
        var fields = new FxGrid();
        fields.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        foreach (var name in names)
        {
            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 4, MinHeight = 24 };
            var label = new FinancialFieldLabel(name)
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };
            ToolTip.SetTip(label, name);
            ToolTip.SetTip(row, name);
            row.Children.Add(label);
            var value = NumberText("--", "Brush.TextSecondary");
            value.TextWrapping = TextWrapping.NoWrap;
            value.HorizontalAlignment = HorizontalAlignment.Right;
            // Letter spacing is 0.3 times the font scale, applied to both texts and refreshed on
            // theme change.
            row.BindThemeTokens(() => label.LetterSpacing = value.LetterSpacing = 0.3 * ThemeManager.Current.FontScale);
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            fields.Children.Add(row);
            _financialCells.Add(new(name, value));
        }
        _financialSections.Add(fields);
        section.Children.Add(fields);
        _financialTable.Children.Add(section);
    }

    private void UpdateFinancialColumns()
    {
        var margin = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginMd);
        var gap = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm);
        // Each column needs room for two 88-wide halves plus one gap. Width 400, margin 12, gap 8
        // gives floor((376 + 8) / 184) = 2 columns, clamped to between 1 and 3.
        var columns = Math.Clamp((int)Math.Floor((Math.Max(0, _financialTable.Bounds.Width - 2 * margin) + gap) / (88 * 2 + gap)), 1, 3);
        foreach (var fields in _financialSections)
        {
            // Sections that already have this many columns keep their placement.
            if (fields.ColumnDefinitions.Count == columns) continue;
            fields.ColumnDefinitions = new(string.Join(",", Enumerable.Repeat("*", columns)));
            // Ceiling division: 10 rows across 3 columns needs 4 grid rows. Children fill row by
            // row.
            var rows = (fields.Children.Count + columns - 1) / columns;
            fields.RowDefinitions = new(string.Join(",", Enumerable.Repeat("Auto", rows)));
            for (var i = 0; i < fields.Children.Count; i++)
            {
                Grid.SetRow(fields.Children[i], i / columns);
                Grid.SetColumn(fields.Children[i], i % columns);
            }
        }
    }

    private void AddFinancialChart(string title, FinancialChartField[] fields)
    {
        if (_financialChartBody.Children.Count > 0) _financialChartBody.Children.Add(AnalysisDivider());
        // The lambdas read the fields at call time, so cards see periods and a snapshot assigned
        // after they were built.
        var card = new FinancialChartCard(title, fields, () => _financialPeriods, () => _financialSnapshot);
        _financialCharts.Add(card);
        _financialChartBody.Children.Add(card);
    }

    protected override async Task LoadAsync(Security selected, CancellationTokenSource request)
    {
        var failed = new List<string>();
        // Runs one load. Cancellation propagates; any other failure is recorded and logged only
        // while this request is still current. Insights failures show the empty message, and
        // history failures put every chart into the unavailable state.
        async Task Step(string label, Func<Task> load)
        {
            try { await load(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                if (!IsCurrent(selected, request)) return;
                failed.Add(label);
                LogHelper.Quote.LogWarn($"[StockFinancialWidget] {label}读取失败: " + exception.Message);
                if (label == "财务解读")
                {
                    _financialInsights.Children.Clear();
                    _financialInsights.Children.Add(new FxBorder { Padding = new(8), Child = Text("暂无财务解读", "Brush.TextSecondary") });
                }
                if (label == "历史报表")
                {
                    foreach (var chart in _financialCharts) chart.Refresh("历史报表暂不可用");
                }
            }
        }

        // Statements, insights and history reload only when the display date differs from the last
        // fully successful load. Realtime valuation is requested every time.
        var reloadStatements = _financialLoadedDate != _displayDate;
        var tasks = new List<Task>();
        if (reloadStatements)
        {
            tasks.Add(Step("财务指标", async () =>
            {
                var snapshot = await _analysis.GetFinancialSnapshotAsync(selected, request.Token);
                if (!IsCurrent(selected, request)) return;
                _financialSnapshot = snapshot;
                // PE and PB are left out here because the realtime valuation step supplies them
                // under the same keys.
                foreach (var metric in snapshot.Metrics.Where(item => item.Name is not "市盈率(TTM)" and not "市净率"))
                    _financialValues[metric.Name] = metric.Value;
                if (_financialDiagram != null)
                    _financialDiagram.IsEnabled = snapshot.ReportDate != null && _reportLauncher != null;
            }));
            tasks.Add(Step("财务解读", async () =>
            {
                var insights = await _analysis.GetFinancialInsightsAsync(selected, request.Token);
                if (IsCurrent(selected, request)) ApplyFinancialInsights(insights);
            }));
            tasks.Add(Step("历史报表", async () =>
            {
                var periods = await _analysis.GetFinancialHistoryAsync(selected, request.Token);
                // Periods are only stored while the request is current, so a slow response for an
                // older selection cannot overwrite newer data.
                if (IsCurrent(selected, request)) _financialPeriods = periods;
            }));
        }
        tasks.Add(Step("估值行情", async () =>
        {
            // WaitAsync stops waiting once the token is cancelled, which raises
            // OperationCanceledException into Step.
            var quote = await _quote.RequestRealtimeV2(selected, [QuoteFields.price_earnings_ttm, QuoteFields.price_to_book_ratio]).WaitAsync(request.Token);
            if (!IsCurrent(selected, request)) return;
            // A missing response or a missing entry for the security is thrown as a failure, so
            // Step records it.
            if (quote?.data == null || !quote.data.TryGetValue(selected, out var fields))
                throw new InvalidOperationException("估值行情为空");
            _financialValues["市盈率(TTM)"] = Amount(fields, QuoteFields.price_earnings_ttm) is { } tradingPe ? (decimal)tradingPe : null;
            _financialValues["市净率"] = Amount(fields, QuoteFields.price_to_book_ratio) is { } pb ? (decimal)pb : null;
        }));
        // The steps run concurrently. Step swallows every non-cancellation exception, so WhenAll
        // only faults on cancellation.
        await Task.WhenAll(tasks);

        // The request may have been superseded while awaiting; if so, nothing is written to the
        // UI.
        if (!IsCurrent(selected, request)) return;
        ApplyFinancialValues();
        if (reloadStatements)
        {
            foreach (var chart in _financialCharts)
                chart.Refresh(failed.Contains("历史报表") ? "历史报表暂不可用" : "历史报告期数据缺失");
        }
        // The date is recorded only when nothing failed, so any failure makes the next load
        // request statements again.
        if (failed.Count == 0) _financialLoadedDate = _displayDate;
        // Failed step labels are joined into one status message; an empty message is passed when
        // everything succeeded.
        ShowAnalysisStatus(failed.Count > 0 ? string.Join("、", failed) + "暂不可用" : string.Empty, failed.Count > 0);
    }

    private void ApplyFinancialValues()
    {
        foreach (var title in _financialReportTitles)
        {
            title.Text = title.Tag?.ToString() + "-" + ReportTitle(_financialSnapshot?.ReportDate);
        }
        // Statement values come from the history period whose report date matches the snapshot.
        // With no match, those six values become null.
        var period = _financialPeriods.FirstOrDefault(period => period.ReportDate == _financialSnapshot?.ReportDate);
        var statementFields = new (string Name, QuoteField Field)[]
        {
            ("资产总计", QuoteFields.ZCZJ),
            ("负债合计", QuoteFields.FZHJ),
            ("股东权益合计", QuoteFields.total_shareholders_equity),
            ("经营现金流量净额", QuoteFields.JYJE),
            ("投资现金流量净额", QuoteFields.TZXJLJE),
            ("筹资现金流净额", QuoteFields.CZXJLJE)
        };
        foreach (var field in statementFields)
            _financialValues[field.Name] = period?.Values.TryGetValue(field.Field, out var value) == true ? (decimal)value : null;
        foreach (var cell in _financialCells)
        {
            var value = _financialValues.GetValueOrDefault(cell.Name);
            var metric = _financialSnapshot?.Metrics.FirstOrDefault(item => item.Name == cell.Name);
            string text;
            // PE and PB use the ratio format for their quote fields, or the placeholder when there
            // is no value.
            if (cell.Name is "市盈率(TTM)" or "市净率")
            {
                var field = cell.Name == "市净率" ? QuoteFields.price_to_book_ratio : QuoteFields.price_earnings_ttm;
                text = value is { } ratio ? FieldTextConverter.Convert(_security, field, (double)ratio, FieldValueFormat.earning_ratio, null) : "--";
            }
            else if (metric?.Unit == "%") text = AnalysisPercent(value);
            else if (metric?.Unit == "元" && !cell.Name.StartsWith("每股", StringComparison.Ordinal) || statementFields.Any(field => field.Name == cell.Name)) text = AnalysisAmount(value is { } amount ? (double)amount : null);
            else text = value is { } money ? FieldTextConverter.Convert(_security, QuoteFields.MGYL, (double)money, FieldValueFormat.money, null) : "--";
            cell.Value.Text = text;
            var changeMetric = cell.Name.Contains("同比", StringComparison.Ordinal);
            // Placeholder → secondary, negative → fall, positive year-over-year → rise, zero or
            // null year-over-year → primary, anything else → metric brush. For example, a revenue
            // change of 12.5 shows rise and a profit of -3 shows fall.
            cell.Value.SetForegroundKey(FieldTextConverter.IsPlaceholderText(text) ? "Brush.TextSecondary"
                : value is < 0 ? "Brush.DataFall"
                : changeMetric && value is > 0 ? "Brush.DataRise"
                : changeMetric ? "Brush.TextPrimary"
                : MetricValueBrushKey);
            // The tooltip repeats the name and text, adding the yuan unit when the metric's unit
            // is yuan.
            ToolTip.SetTip(cell.Value, cell.Name + "：" + text + (metric?.Unit == "元" ? "元" : string.Empty));
        }
    }

    private void ApplyFinancialInsights(IReadOnlyList<StockFinancialInsight> insights)
    {
        _financialInsights.Children.Clear();
        // Sorting on a bool descending puts highlights first. OrderByDescending is stable, so each
        // group keeps its original order.
        foreach (var item in insights.OrderByDescending(item => item.Category == "财务亮点"))
        {
            var positive = item.Category == "财务亮点";
            var color = positive ? "Brush.DataRise" : "Brush.DataFall";
            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8, MinHeight = 28, Margin = new(8, 0) };
            var tag = new FxTag
            {
                Content = item.Module,
                Variant = FxTagVariant.Label14,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Focusable = false
            };
            tag.SetForegroundKey(color);
            tag.SetPaddingMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone);
            tag.SetBackgroundKey(positive ? "Brush.DataRise10" : "Brush.DataFall10");
            tag.SetBorderBrushKey("StockAnalysis.InsightOutline");
            tag.BindThemeTokens(() =>
            {
                // The outline is the tag's colour at 40% opacity, stored in the tag's own
                // resources so each tag can carry its own outline.
                if (ResourceMap.FindResourceAs<IBrush>(color) is ISolidColorBrush brush)
                    tag.Resources["StockAnalysis.InsightOutline"] = new SolidColorBrush(brush.Color, 0.4);
            });
            row.Children.Add(tag);
            var content = InsightText(item);
            var text = Text(content, "Brush.TextSecondary");
            // Only these modules embed a number. The value is reformatted exactly as InsightText
            // does, so IndexOf can find it. The two formatting paths must stay in step.
            if (decimal.TryParse(item.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var raw)
                && item.Module is "ROE" or "业绩" or "营收" or "负债" or "商誉" or "应收" or "存货周转")
            {
                // For example, a negative revenue insight with raw -8.3 formats the absolute value
                // 8.3 as a percent, matching the decline sentence.
                var formatted = item.Module is "应收" or "存货周转"
                    ? raw.ToString("0.##", CultureInfo.InvariantCulture)
                    : item.Module == "业绩" && !positive ? AnalysisAmount((double)raw)
                    : AnalysisPercent(item.Module == "营收" && !positive ? Math.Abs(raw) : raw);
                var index = content.IndexOf(formatted, StringComparison.Ordinal);
                // If the formatted value does not appear in the sentence, the text stays plain.
                if (index >= 0)
                {
                    var value = new Run(formatted);
                    value.SetForegroundKey(color);
                    text.Text = null;
                    text.Inlines = new InlineCollection
                    {
                        new Run(content[..index]),
                        value,
                        new Run(content[(index + formatted.Length)..])
                    };
                }
            }
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(row, content);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            _financialInsights.Children.Add(row);
        }
        // When there are no insights, a placeholder row is shown.
        if (_financialInsights.Children.Count == 0)
        {
            _financialInsights.Children.Add(new FxBorder
            {
                Padding = new(8),
                Child = Text("暂无财务解读", "Brush.TextSecondary")
            });
        }
    }

    private static string InsightText(StockFinancialInsight insight)
    {
        var positive = insight.Category == "财务亮点";
        // An unparseable value leaves raw null, so the percent, amount and days all fall back to
        // placeholders.
        decimal? raw = decimal.TryParse(insight.Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var number) ? number : null;
        var percent = AnalysisPercent(raw);
        var amount = AnalysisAmount(raw is { } value ? (double)value : null);
        var days = raw?.ToString("0.##", CultureInfo.InvariantCulture) ?? "--";
        // Unknown modules show their category and raw value. The audit module shows its raw value
        // alone.
        return insight.Module switch
        {
            "ROE" => $"净资产收益率TTM为{percent}，公司经营效益{(positive ? "较好" : "较差")}",
            "业绩" => positive ? $"扣非净利润同比增长{percent}，企业盈利能力强" : $"扣非净利润为{amount}元，企业盈利能力不佳",
            "营收" => positive ? $"营业收入同比增长{percent}，企业扩张能力强" : $"营业收入下降{AnalysisPercent(raw is { } revenueChange ? Math.Abs(revenueChange) : null)}，企业发展态势不佳",
            "负债" => positive ? $"资产负债率为{percent}，债务偿付压力小" : $"有息负债占总资产达到{percent}，偿付压力大",
            "毛利率" => positive ? "毛利率持续增高，企业获利能力强" : "毛利率提升而存货周转率下降，需关注经营变化",
            "应收" => $"应收账款周转天数{days}天，坏账风险{(positive ? "低" : "高")}",
            "存货周转" => $"存货周转天数{days}天，{(positive ? "存货变现速度快" : "需关注库存风险")}",
            "商誉" => $"商誉占所有者权益比例为{percent}，减值可能影响业绩",
            "存贷双高" => "公司货币资金和有息负债均较高",
            "净现背离" => "账面利润与经营性现金流存在背离",
            "审计意见" => insight.Value,
            _ => insight.Category + "：" + insight.Value
        };
    }

    private void OpenFinancialDiagram()
    {
        // Returns early without a report date or a launcher. A failed open shows a status message
        // and logs the failure text.
        if (_financialSnapshot?.ReportDate is not { } reportDate || _reportLauncher is null) return;
        if (!_reportLauncher.TryOpen(_security, reportDate, out var failure))
        {
            ShowAnalysisStatus("财报图解打开失败", true);
            LogHelper.Quote.LogWarn("[StockFinancialWidget] 财报图解打开失败: " + failure);
        }
    }
}

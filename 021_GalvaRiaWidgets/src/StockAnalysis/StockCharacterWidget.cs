/*
 * Shows limit-up statistics for the selected security. BuildRows creates the layout: two sections
 * of four label/value rows each, plus a history grid that starts with a placeholder. LoadAsync
 * fetches a snapshot from the analysis service, and ApplyCharacter fills the eight values and
 * rebuilds the history grid for the year ending at the snapshot's update date. A successful load
 * counts as fresh for five minutes of server time. UpdateGeneColumns lays each section out in one
 * or two columns, and runs on resize and on theme changes.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.StockAnalysis;

/// <summary>股票特性窗口：呈现涨停基因、涨停成功后次日表现和近一年触板记录。</summary>
public sealed class StockCharacterWidget : StockAnalysisWidgetBase
{
    private readonly IStockAnalysisService _analysis;
    /// <summary>
    /// Holds the value text blocks from both sections in creation order, eight after BuildRows.
    /// ApplyCharacter indexes them by position, so its values array must follow the label order
    /// passed to AddGeneSection.
    /// </summary>
    private readonly List<FxTextBlock> _geneValues = new();
    private readonly List<FxGrid> _geneSections = new();
    /// <summary>
    /// BuildRows replaces this with a new GeneHistoryGrid; the initial plain grid is only a
    /// placeholder until then.
    /// </summary>
    private FxGrid _geneHistory = new();
    /// <summary>
    /// The default value means nothing is loaded; it is set only after a snapshot has been applied
    /// to the current selection.
    /// </summary>
    private DateTime _analysisLoadedAt;
    /// <summary>创建股票特性窗口。</summary>
    public StockCharacterWidget() : this(ServiceLocator.GetService<IStockAnalysisService>()) { }
    internal StockCharacterWidget(IStockAnalysisService analysis)
    {
        _analysis = analysis;
        InitializeWidget();
        this.BindThemeTokens(() => UpdateGeneColumns());
        SizeChanged += (_, _) => UpdateGeneColumns();
    }
    /// <summary>
    /// Refreshes when nothing is loaded, when the server clock has moved back past the load time,
    /// or after five minutes. For example, a load at 10:00 is still fresh at 10:04:59 and stale at
    /// 10:05:00.
    /// </summary>
    protected override bool NeedsRefresh => _analysisLoadedAt == default
        || DateTimeService.ServerTime < _analysisLoadedAt
        || DateTimeService.ServerTime - _analysisLoadedAt >= TimeSpan.FromMinutes(5);
    protected override void ResetLoadedState() => _analysisLoadedAt = default;

    protected override async Task LoadAsync(Security selected, CancellationTokenSource request)
    {
        StockLimitUpSnapshot data = await _analysis.GetLimitUpAsync(selected, request.Token);
        // Drops the result if the selection or request changed during the await, so stale data
        // never overwrites the view and the load time stays unset.
        if (!IsCurrent(selected, request)) return;
        ApplyCharacter(data);
        _analysisLoadedAt = DateTimeService.ServerTime;
    }

    protected override void OnLoadFailed()
    {
        // Four children means the placeholder state: three header cells plus the message at index
        // 3. After records have loaded, the grid is left unchanged.
        if (_geneHistory.Children.Count == 4 &&
            _geneHistory.Children[3] is FxTextBlock status)
            status.Text = "触板记录暂不可用";
    }

    protected override void BuildRows()
    {
        // The rebuilt rows only show placeholders, so clearing the load time makes NeedsRefresh
        // true again.
        _analysisLoadedAt = default;
        _geneValues.Clear();
        _geneSections.Clear();
        var subtitle = Text("近一年", "Brush.TextSecondary");
        ToolTip.SetTip(subtitle, "统计周期以数据源更新时间为准");
        _rows.Children.Add(AnalysisHeading(
            "涨停基因", subtitle,
            true, false));
        AddGeneSection("涨停成功次数", "涨停成功次数(非一字)", "涨停被砸次数", "涨停成功率(非一字)");
        _rows.Children.Add(AnalysisDivider());
        _rows.Children.Add(AnalysisHeading("涨停成功后次日表现", null, true, false));
        AddGeneSection("(开盘)高开概率", "(开盘)平均高开", "(收盘)上涨概率", "(收盘)平均涨幅");
        _rows.Children.Add(AnalysisDivider());
        _rows.Children.Add(AnalysisHeading("近一年触及涨停分析", AnalysisHelp(
            "触板分析口径",
            "成功率＝非一字涨停成功次数÷（非一字涨停成功次数＋被砸次数）。\n无有效样本显示 --。次日表现为来源的历史统计。\n“收盘”沿用来源的涨停板或收盘涨幅描述，非收盘价格；记录日期以来源更新时间为截止。"),
            true, true));
        _geneHistory = new GeneHistoryGrid();
        ShowGeneHistoryPlaceholder("正在读取触板记录…");
        _rows.Children.Add(_geneHistory);
        AddAnalysisStatus();
        UpdateGeneColumns();
    }

    /// <summary>
    /// Each name becomes a row with an ellipsis-trimmed label and a right-aligned value that starts
    /// as "--". Rows get no grid position here; UpdateGeneColumns assigns one.
    /// </summary>
    private void AddGeneSection(params string[] names)
    {
        var table = new FxGrid();
        table.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        foreach (var name in names)
        {
        FxGrid row = new()
        {
            ColumnDefinitions = new("*,Auto"),
            MinHeight = 28
        };
        row.SetMarginMetrics(
            ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
        row.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        var label = Text(name, "Brush.TextSecondary");
        label.TextWrapping = TextWrapping.NoWrap;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(label, name);
        row.Children.Add(label);
        FxTextBlock value = NumberText("--", "Brush.TextSecondary");
        value.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        _geneValues.Add(value);
            table.Children.Add(row);
        }
        _geneSections.Add(table);
        _rows.Children.Add(table);
    }

    private void UpdateGeneColumns()
    {
        // Uses two columns when the width reaches 346 times the font scale, rounded up. For
        // example, a scale of 1.25 gives 432.5, so the threshold is 433.
        int columns = Bounds.Width >= Math.Ceiling(346 * ThemeManager.Current.FontScale) ? 2 : 1;
        foreach (FxGrid section in _geneSections)
        {
            // A new section has no column definitions, so the first call always lays it out; later
            // calls skip sections whose column count is unchanged.
            if (section.ColumnDefinitions.Count == columns) continue;
            section.ColumnDefinitions = new(columns == 2 ? "*,*" : "*");
            // Assumes four rows per section, arranged as a 2x2 grid or a single column of four.
            section.RowDefinitions = new(columns == 2 ? "Auto,Auto" : "Auto,Auto,Auto,Auto");
            for (int i = 0; i < section.Children.Count; i++)
            {
                // Child i goes to row i / columns and column i % columns; with two columns, child
                // 3 lands in row 1, column 1.
                Grid.SetRow(section.Children[i], i / columns);
                Grid.SetColumn(section.Children[i], i % columns);
            }
        }
    }

    private void ApplyCharacter(StockLimitUpSnapshot data)
    {
        static string Count(int? count) => count?.ToString(CultureInfo.InvariantCulture) ?? "--";
        // Only the two average gains carry a signed value, so only they can take the rise or fall
        // colour.
        var values = new (string Text, decimal? Signed)[]
        {
            (Count(data.SuccessCount), null), (Count(data.NaturalSuccessCount), null), (Count(data.BrokenCount), null),
            (AnalysisPercent(data.NaturalSuccessRate), null),
            (AnalysisPercent(data.HighOpenProbability), null), (AnalysisPercent(data.AverageOpenGain), data.AverageOpenGain),
            (AnalysisPercent(data.NextDayRiseProbability), null), (AnalysisPercent(data.AverageCloseGain), data.AverageCloseGain)
        };
        for (int i = 0; i < values.Length; i++)
        {
            (string value, decimal? signed) = values[i];
            // Without an update date, every value shows "--", even when counts are present.
            _geneValues[i].Text = data.UpdatedDate is null ? "--" : value;
            // Comparisons against a null signed value are false, so unsigned values fall through
            // to the primary colour.
            _geneValues[i].SetForegroundKey(_geneValues[i].Text == "--"
                ? "Brush.TextSecondary"
                : signed > 0 ? "Brush.DataRise" : signed < 0 ? "Brush.DataFall" : "Brush.TextPrimary");
        }
        if (data.UpdatedDate is not DateOnly end)
        {
            ShowGeneHistoryPlaceholder("触板数据不可用，无法确定统计周期");
            ToolTip.SetTip(_geneHistory, null);
            ShowAnalysisStatus("数据不可用，请重试", true);
            return;
        }
        // The window runs from the same calendar day one year earlier through the end date, both
        // ends inclusive.
        DateOnly start = end.AddYears(-1);
        ResetGeneHistory();
        foreach (var record in data.Records.Where(record => record.Date >= start && record.Date <= end))
        {
            // Row 0 holds the header, so the first record goes into row 1.
            int row = _geneHistory.RowDefinitions.Count;
            _geneHistory.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 24 });
            string displayedClose = record.CloseDescription ?? "";
            string closeColorKey = displayedClose == "涨停板" ? "Brush.DataRise" : "Brush.TextSecondary";
            // A close description that parses as an invariant-culture number is treated as a gain:
            // it gets a "+" prefix when positive and rise/fall colouring. Any other text is shown
            // as-is, and only "涨停板" is coloured as a rise.
            bool numericClose = decimal.TryParse(
                displayedClose, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal closeGain);
            if (numericClose)
            {
                displayedClose = (closeGain > 0 ? "+" : string.Empty) + AnalysisPercent(closeGain);
                closeColorKey = closeGain > 0 ? "Brush.DataRise"
                    : closeGain < 0 ? "Brush.DataFall" : "Brush.TextPrimary";
            }
            string tip = $"{record.Date:yyyy/MM/dd} · {displayedClose}\n{record.Reason}";
            AddGeneCell(_geneHistory, record.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), 0,
                false, "Brush.TextPrimary", numeric: true, row: row, tip: tip);
            AddGeneCell(_geneHistory, string.IsNullOrWhiteSpace(displayedClose) ? "--" : displayedClose, 1,
                true, closeColorKey, numericClose, row, tip);
            AddGeneCell(_geneHistory, string.IsNullOrWhiteSpace(record.Reason) ? "--" : record.Reason, 2,
                true, "Brush.TextSecondary", row: row, tip: tip);
        }
        // If only the header row remains, no record fell inside the window.
        if (_geneHistory.RowDefinitions.Count == 1)
            ShowGeneHistoryPlaceholder($"截至 {end:yyyy/MM/dd}，数据源未提供近一年触板记录");
        // Reports an error only when all three counts are null; any single count clears the
        // status.
        string status = data.SuccessCount is null && data.NaturalSuccessCount is null
            && data.BrokenCount is null ? "统计数据不可用，请重试" : string.Empty;
        ShowAnalysisStatus(status, data.SuccessCount is null && data.NaturalSuccessCount is null && data.BrokenCount is null);
        ToolTip.SetTip(_geneHistory, $"统计周期：{start:yyyy/MM/dd} 至 {end:yyyy/MM/dd}");
    }

    private static void AddGeneCell(FxGrid table, string title, int column, bool right, string color,
        bool numeric = false, int row = 0, string? tip = null)
    {
        var text = numeric ? NumberText(title, color) : Text(title, color);
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
        text.SetFontSizeKey(FontKeys.Smaller);
        text.Margin = new(8, 0);
        if (tip != null) ToolTip.SetTip(text, tip);
        // Logical column c maps to grid column 2c, which puts date, close and reason in the Auto
        // columns 0, 2 and 4, with the star columns between them as spacers.
        Grid.SetColumn(text, 2 * column);
        Grid.SetRow(text, row);
        table.Children.Add(text);
    }

    private sealed class GeneHistoryGrid : FxGrid
    {
        public GeneHistoryGrid() : base()
        {
            ColumnDefinitions = new("Auto,*,Auto,*,Auto");
            RowSpacing = 2;
        }

        /// <summary>
        /// Measures the date and close cells at unlimited width to find the widest of each. It then
        /// caps the reason column at the width that is left, so long reasons trim instead of
        /// widening the grid. Spanning children, such as the placeholder, are skipped.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            double dateWidth = 0, closeWidth = 0;
            foreach (Control child in Children)
            {
                if (Grid.GetColumnSpan(child) != 1 || Grid.GetColumn(child) == 4) continue;
                child.Measure(new(double.PositiveInfinity, availableSize.Height));
                if (Grid.GetColumn(child) == 0) dateWidth = Math.Max(dateWidth, child.DesiredSize.Width);
                else closeWidth = Math.Max(closeWidth, child.DesiredSize.Width);
            }
            ColumnDefinitions[4].MaxWidth = Math.Max(0, availableSize.Width - dateWidth - closeWidth);
            return base.MeasureOverride(availableSize);
        }
    }

    /// <summary>
    /// Leaves only the header cells in row 0.
    /// </summary>
    private void ResetGeneHistory()
    {
        _geneHistory.Children.Clear();
        _geneHistory.RowDefinitions.Clear();
        _geneHistory.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 24 });
        AddGeneCell(_geneHistory, "日期", 0, false, "Brush.TextTertiary");
        AddGeneCell(_geneHistory, "收盘", 1, true, "Brush.TextTertiary");
        AddGeneCell(_geneHistory, "涨停分析", 2, true, "Brush.TextTertiary");
    }

    private void ShowGeneHistoryPlaceholder(string message)
    {
        ResetGeneHistory();
        // The message spans all five columns in row 1 and becomes child index 3, which
        // OnLoadFailed relies on.
        _geneHistory.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 24 });
        var text = Text(message, "Brush.TextSecondary");
        text.Margin = new(8);
        Grid.SetRow(text, 1); Grid.SetColumnSpan(text, 5);
        _geneHistory.Children.Add(text);
    }
}

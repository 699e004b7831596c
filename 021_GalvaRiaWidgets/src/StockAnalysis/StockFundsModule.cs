/*
 * Builds and lays out the capital-flow section for one selected stock, and registers it as a
 * module under its widget key. BuildRows creates three main-flow rows, a four-category
 * inflow/outflow table and two charts. Each value cell is recorded in _fundCells with an index
 * into the value list that ApplyFunds builds later. FundFlowTable fits that table to the available
 * width by shrinking its font and, as a last step, hiding the category column. When the market is
 * unsupported, only a heading is shown, and the cell list and chart references stay empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Widgets.StockAnalysis;

/// <summary>主力资金流：主力流向 + 资金占比环形图。</summary>
public sealed class StockFundsModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.StockFunds;

    public override Widget CreateWidget() => new StockFundsWidget();
}

/// <summary>
/// 资金流向分区：主力流入/流出/净流入、按单型分档的流入流出表、净单流向图与资金占比环形图。
/// </summary>
public sealed partial class StockFundsWidget : StockAnalysisWidgetBase
{
    /// <summary>
    /// Holds the fields for both the snapshot request and the push subscription.
    /// </summary>
    private static readonly QuoteField[] FundFields =
        CapitalFlowBreakdownBuilder.Fields.ToArray();

    /// <summary>
    /// Index points into the value list built by ApplyFunds: 0 to 2 are the main rows, and 3 onward
    /// are the category inflow/outflow pairs. A null ChangeForeground means the colour follows the
    /// sign of the value.
    /// </summary>
    private readonly List<(int Index, FxTextBlock Text, string? ChangeForeground)> _fundCells = [];
    /// <summary>
    /// Latest merged value per field, filled from the snapshot and from push updates.
    /// </summary>
    private readonly Dictionary<QuoteField, object?> _fundValues = [];
    /// <summary>
    /// Fields already delivered by push, so that a later snapshot result does not overwrite them
    /// with older values.
    /// </summary>
    private readonly HashSet<QuoteField> _fundPushFields = [];
    private sealed class FundFlowTable : FxGrid
    {
        public FundFlowTable()
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,96,8,96");
        }

        /// <summary>
        /// Steps the font size down by 1 from the Smaller size toward the Xxs size until the three
        /// columns fit. If even the minimum size overflows, the category column is hidden. Example:
        /// width 300, gap 8, category 40 and amount 60 give a total of 176, which fits. The fill
        /// width is then 300-8-48=244, and each amount column is min(244/2, max(60, 96))=96.
        /// </summary>
        protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
        {
            var defaultFontSize = Themes.Fonts[FontKeys.Smaller];
            var minFontSize = Math.Min(defaultFontSize, Themes.Fonts[FontKeys.Xxs]);
            var gap = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapMd);
            var fontSize = defaultFontSize;
            var totalWidth = MeasureColumns(fontSize, gap, out var categoryWidth, out var amountWidth);
            // Stops once the width fits or the minimum size is reached. The loop always ends
            // because the size falls by at least 1 on each pass.
            while (fontSize > minFontSize && totalWidth > availableSize.Width)
            {
                fontSize = Math.Max(minFontSize, fontSize - 1);
                totalWidth = MeasureColumns(fontSize, gap, out categoryWidth, out amountWidth);
            }

            var twoAmountColumns = totalWidth <= availableSize.Width;
            // Width left for the two amount columns after the trailing gap and, if it is shown,
            // the category column plus its gap.
            var fillWidth = availableSize.Width - gap - (twoAmountColumns ? categoryWidth + gap : 0);
            // The 96 baseline shrinks in proportion to the font, so a smaller font allows narrower
            // columns.
            var amountColumnWidth = Math.Max(amountWidth, 96 * fontSize / defaultFontSize);
            // Each amount column is capped at half the fill width and never goes below zero.
            var amountColumnLength = new GridLength(Math.Max(0, Math.Min(fillWidth / 2, amountColumnWidth)));
            ColumnDefinitions[0].Width = twoAmountColumns ? GridLength.Star : new GridLength(0);
            ColumnDefinitions[1].Width = new GridLength(twoAmountColumns ? gap : 0);
            ColumnDefinitions[2].Width = amountColumnLength;
            ColumnDefinitions[3].Width = new GridLength(gap);
            ColumnDefinitions[4].Width = amountColumnLength;
            // Every child is an FxTextBlock because AddFundTableCell is the only code that adds to
            // this table.
            foreach (FxTextBlock child in Children)
            {
                if (Grid.GetColumn(child) == 0)
                    child.IsVisible = twoAmountColumns;

                // Sets the chosen size on every cell so the base measure uses the same size that
                // was checked.
                child.SetCurrentValue(TextBlock.FontSizeProperty, fontSize);
            }

            return base.MeasureOverride(availableSize);
        }

        private double MeasureColumns(double fontSize, double gap,
            out double categoryWidth, out double amountWidth)
        {
            categoryWidth = 0;
            amountWidth = 0;
            foreach (FxTextBlock child in Children)
            {
                var width = Math.Ceiling(child.MeasureUnwrappedTextWidth(fontSize));
                if (Grid.GetColumn(child) == 0)
                    categoryWidth = Math.Max(categoryWidth, width);
                else
                    amountWidth = Math.Max(amountWidth, width);
            }

            // Category width plus two amount columns, each with its gap, which matches the
            // "*,8,96,8,96" layout.
            return categoryWidth + 2 * (amountWidth + gap);
        }
    }

    private StockCapitalFlowChart? _fundNetChart;
    private StockCapitalFlowChart? _fundRingChart;

    protected override void BuildRows()
    {
        // Clears the old cells and chart references first. This keeps ApplyFunds from writing into
        // controls that a rebuild has discarded.
        _fundCells.Clear();
        _fundNetChart = null;
        _fundRingChart = null;
        // A null or bad security still gets the full layout, which shows placeholders. Only a
        // valid but unsupported security gets the notice.
        if (!Security.IsNullOrBad(_security) && !SupportsStockAnalysis(_security))
        {
            _rows.Children.Add(AnalysisHeading("当前市场暂不支持资金流向"));
            return;
        }

        _rows.Children.Add(AnalysisHeading("资金流向", Text("单位：万元", "Brush.TextSecondary"), true));
        string[] names = ["主力流入", "主力流出", "主力净流入"];
        for (var i = 0; i < names.Length; i++)
        {
            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 28 };
            row.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
            row.Children.Add(Text(names[i], "Brush.TextPrimary"));
            var value = NumberText("--", "Brush.TextSecondary");
            value.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            // Inflow and outflow have fixed colours, while the net row (index 2) is coloured by
            // its sign.
            _fundCells.Add((i, value, i switch { 0 => "Brush.DataRise", 1 => "Brush.DataFall", _ => null }));
            _rows.Children.Add(row);
        }

        _rows.Children.Add(AnalysisDivider());
        var fundFlowTable = new FundFlowTable();
        var tableMargin = ComponentMetricKeys.MarginSm  + "+" + ComponentMetricKeys.MarginXs;
        fundFlowTable.SetMarginMetrics(ComponentMetricKeys.MarginMd, tableMargin, ComponentMetricKeys.MarginMd, tableMargin);
        // Row 0 holds the column headers, and categories fill rows 1 to 4.
        fundFlowTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 20 });
        AddFundTableCell(fundFlowTable, "流入（万元）", row: 0, column: 2);
        AddFundTableCell(fundFlowTable, "流出（万元）", row: 0, column: 4);
        string[] categories = ["特大单", "大单", "中单", "小单"];
        for (var categoryIndex = 0; categoryIndex < categories.Length; categoryIndex++)
        {
            var rowIndex = categoryIndex + 1;
            fundFlowTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 20 });
            AddFundTableCell(fundFlowTable, categories[categoryIndex], rowIndex, 0);
            for (var column = 1; column <= 2; column++)
            {
                // column*2 maps 1 to grid column 2 and 2 to grid column 4, skipping the gap
                // columns.
                var value = AddFundTableCell(fundFlowTable, "--", rowIndex, column * 2);
                // Category k's inflow gets index 3+2k and its outflow 4+2k. For example, the
                // second category's outflow is 3+2+1=6, which matches the order of values in
                // ApplyFunds.
                _fundCells.Add((3 + categoryIndex * 2 + column - 1, value, column == 1 ? "Brush.DataRise" : "Brush.DataFall"));
            }
        }

        _rows.Children.Add(fundFlowTable);
        _rows.Children.Add(AnalysisDivider());

        var flowTrendPanel = new FxStackPanel { Margin = new Thickness(0, 4), Spacing = 4 };
        flowTrendPanel.Children.Add(AnalysisHeading("净单流向", Text("单位：万元", "Brush.TextSecondary")));
        _fundNetChart = new StockCapitalFlowChart(false);
        flowTrendPanel.Children.Add(_fundNetChart);
        _rows.Children.Add(flowTrendPanel);
        _rows.Children.Add(AnalysisDivider());
        var ringHeading = AnalysisHeading("资金占比");
        _rows.Children.Add(ringHeading);
        _fundRingChart = new StockCapitalFlowChart(true);
        _rows.Children.Add(_fundRingChart);
        AddAnalysisStatus();
    }

    private static FxTextBlock AddFundTableCell(FxGrid table, string title, int row, int column)
    {
        // Value placeholders in the amount columns are created with NumberText, while headers and
        // category labels use Text.
        var textBlock = column > 0 && title == "--"
            ? NumberText(title, "Brush.TextSecondary")
            : Text(title, "Brush.TextSecondary");
        textBlock.TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Right;
        // No wrapping keeps each cell to the single-line width that MeasureOverride measures, and
        // text that still overflows is trimmed with an ellipsis.
        textBlock.TextWrapping = TextWrapping.NoWrap;
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(textBlock, column);
        Grid.SetRow(textBlock, row);
        table.Children.Add(textBlock);
        return textBlock;
    }
}

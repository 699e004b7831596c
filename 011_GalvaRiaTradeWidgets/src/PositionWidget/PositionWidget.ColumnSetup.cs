/*
 * Builds the futures column set of the position grid by appending columns to _grid in display
 * order, so the order of the Add calls is the order on screen. Most columns go through
 * TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow> with a header, default width, minimum
 * width, cell factory and sort member path. Contract and plain quantity columns use the Col and
 * ContractCol helpers. Cells bind to row properties by name strings, so a renamed PositionGridRow
 * property breaks only at run time. Many columns show a formatted text property but sort by the
 * raw value behind it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget
{
    /// <summary>
    /// Columns are appended to whatever _grid.Columns already holds and none are removed, so the
    /// set assumes it starts from the intended column state.
    /// </summary>
    private void AddFuturesColumns()
    {
        // A null row gets an empty text block. Summary rows get the bound SummaryLabel in place of
        // the action buttons. This column passes canUserSort: false, while the text columns that
        // set it pass true.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "操作",
            OperationColumnDefaultWidth,
            OperationColumnMinWidth,
            pos => pos is null
                ? new FxTextBlock()
                : IsSummaryRow(pos)
                    ? CreateBoundSummaryText("SummaryLabel", innerMargin: OperationColumnSummaryInnerMargin)
                    : BuildAdaptiveOperationPanel(pos),
            sortMemberPath: null,
            canUserSort: false,
            contentTextMargin: OperationColumnContentMargin,
            headerTextAlignment: TextAlignment.Left,
            contentTextAlignment: TextAlignment.Left));
        // The factory ignores its row argument because the binding resolves against the cell's
        // data context, letting one static lambda serve every row. The cell shows VarietyName, but
        // sorting uses Symbol.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "品种",
            82,
            48,
            static _ =>
            {
                // The text starts empty and the binding on the next line supplies the shown value.
                var text = TradeColumnFactory.PrimaryText(string.Empty);
                text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("VarietyName"));
                return text;
            },
            sortMemberPath: "Symbol",
            canUserSort: true,
            contentTextMargin: null,
            headerTextAlignment: TextAlignment.Left,
            contentTextAlignment: TextAlignment.Left));
        _grid.Columns.Add(ContractCol("合约号", OptionDollarGammaColumnWidth));
        // Both text and colour come from the row, through SideText and SideBrush. Sorting uses
        // PosSide rather than the shown text. The minimum width reuses OperationMoreButtonWidth.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "多空",
            60,
            OperationMoreButtonWidth,
            static _ =>
            {
                var text = TradeColumnFactory.PrimaryText(string.Empty);
                text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("SideText"));
                text.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("SideBrush"));
                return text;
            },
            sortMemberPath: "PosSide",
            canUserSort: true,
            contentTextMargin: null,
            headerTextAlignment: null,
            contentTextAlignment: TextAlignment.Center));
        _grid.Columns.Add(Col("总仓", "Position", 58));
        // Summary rows get an empty block, so the aggregate row shows no available quantity. Only
        // header, widths, factory and sort path are passed here, so the remaining arguments take
        // the method's defaults.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "可用",
            58,
            OperationMoreButtonWidth,
            static pos => IsSummaryRow(pos)
                ? new FxTextBlock()
                : CreateBoundCellText("AvailableQuantity"),
            sortMemberPath: "AvailableQuantity"));
        _grid.Columns.Add(Col("今仓", "TodayPositon", 58));
        _grid.Columns.Add(Col("今可用", "TodayEnablePosition", 58));
        // Math.Max keeps the minimum width at 40 or more: if OptionDollarGreekColumnWidth were 32,
        // the minimum would be 40. The displayed OpenAvgPriceText is sorted through the numeric
        // OpenAvgPrice.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "开仓均价",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("OpenAvgPriceText"),
            sortMemberPath: "OpenAvgPrice"));
        // The two-argument CreateBoundCellText also gets a brush property name, so the colour
        // follows the row. The sort path is nested and is resolved through the row's
        // PositionInfoEx member.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "盈利价差",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("ProfitUnitText", "ProfitUnitBrush"),
            sortMemberPath: "PositionInfoEx.ProfitUnit"));
        // The cell shows FloatProfitText but sorts by DropIncomeFloat, so the order follows the
        // underlying value and not the formatted string.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "逐笔浮盈",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("FloatProfitText", "FloatProfitBrush"),
            sortMemberPath: "DropIncomeFloat"));
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "浮盈比例",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("ProfitRatioText", "ProfitRatioBrush"),
            sortMemberPath: "PositionInfoEx.ProfitRatio"));
        // The value, margin, fund-ratio and hold-price columns follow the same pattern: formatted
        // text on screen, raw or nested value for sorting.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "价值",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("MarketValueText"),
            sortMemberPath: "MarketValue"));
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "保证金",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("MarginText"),
            sortMemberPath: "Margin"));
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "资金占比",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("FundRatioText"),
            sortMemberPath: "PositionInfoEx.FundRatio"));
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "持仓均价",
            OptionRelativePriceColumnWidth,
            Math.Max(40, OptionDollarGreekColumnWidth),
            static _ => CreateBoundCellText("HoldAvgPriceText"),
            sortMemberPath: "HoldAvgPrice"));
        // This column uses literal widths, and Math.Max(40, 64) always yields 64.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "盯市浮盈",
            74,
            Math.Max(40, 64),
            static _ => CreateBoundCellText("MarkToMarketProfitText", "MarkToMarketProfitBrush"),
            sortMemberPath: "DropIncome"));
        // The sort path is the same text property that is shown, so rows are ordered by string
        // comparison of TradeTypeText.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "交易类型",
            82,
            48,
            static _ =>
            {
                var text = TradeColumnFactory.PrimaryText(string.Empty);
                text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("TradeTypeText"));
                return text;
            },
            sortMemberPath: "TradeTypeText",
            canUserSort: true,
            contentTextMargin: null,
            headerTextAlignment: null,
            contentTextAlignment: TextAlignment.Center));
        // The cell shows HedgeFlagText but sorts by HedgeFlag, so the order follows the flag value
        // rather than the label text.
        _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>(
            "投保",
            66,
            36,
            static _ =>
            {
                var text = TradeColumnFactory.PrimaryText(string.Empty);
                text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("HedgeFlagText"));
                return text;
            },
            sortMemberPath: "HedgeFlag",
            canUserSort: true,
            contentTextMargin: null,
            headerTextAlignment: null,
            contentTextAlignment: TextAlignment.Center));
    }
}

/*
 * Builds the option-position layout of the position grid by appending columns to _grid, so the
 * order of the Add calls is the left-to-right order of the columns. Most columns come from
 * CreateTradeTemplateColumn, which takes a header, two size values, a cell factory, a member path
 * string and alignment settings. Simple text columns come from Col, and the contract column comes
 * from ContractCol. Cell factories bind text blocks to row properties by name, so each string must
 * match a property on the bound row. Summary rows get separate handling in the operation and
 * available-quantity columns.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model.Quote;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver,
        IDiyPanelMenuContributor
    {
        private void AddOptionColumns()
        {
            // The operation column's cell factory picks a cell by row kind. A null row gets an
            // empty FxTextBlock, and a summary row shows its bound SummaryLabel inside the summary
            // inner margin. Every other row gets the adaptive operation panel. Where other columns
            // pass a member path and true, this column passes null and false.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("操作", 120.0, 94.0,
                pos => pos == null ? new FxTextBlock() : IsSummaryRow(pos) ? CreateBoundSummaryText("SummaryLabel",
                    new Avalonia.Thickness?(PositionWidget.OperationColumnSummaryInnerMargin)) : BuildAdaptiveOperationPanel(pos),
                null, false, null, new Avalonia.Media.TextAlignment?(TextAlignment.Left), new Avalonia.Thickness?(PositionWidget.OperationColumnContentMargin), TextAlignment.Left));
            // The cell text binds to VarietyName, while the column's member path is "Symbol", so
            // the shown text and that path name different properties.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("品种", 82.0, 48.0, _ =>
            {
                var tb = TradeColumnFactory.PrimaryText(string.Empty);
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("VarietyName"));
                return tb;
            }, "Symbol", true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Left), null, TextAlignment.Left));
            // Col builds a plain column from a header, a bound property name and a width.
            _grid.Columns.Add(Col("标的", "UnderlyingText", 80.0));
            // ContractCol builds the contract-number column from only a header and a width.
            _grid.Columns.Add(ContractCol("合约号", 100.0));
            _grid.Columns.Add(Col("合约到期日", "ExpireDateText", 130.0));
            // This cell binds its foreground as well as its text, so the side text takes its
            // colour from the row's SideBrush.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("买卖", 60.0, 24.0, _ =>
            {
                var tb = TradeColumnFactory.PrimaryText(string.Empty);
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("OptionSideText"));
                tb.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("SideBrush"));
                return tb;
            }, "PosSide", true, null, null, null, TextAlignment.Center));
            _grid.Columns.Add(Col("相对结算价", "RelativeSettleText", 90.0));
            _grid.Columns.Add(Col("相对收盘价", "RelativeCloseText", 90.0));
            _grid.Columns.Add(Col("总仓", "Position", 58.0));
            // Summary rows get an empty text block here, so no available quantity is shown on
            // them. Every other row binds AvailableQuantity.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("可用", 58.0, 24.0,
                pos => IsSummaryRow(pos) ? new FxTextBlock() : CreateBoundCellText("AvailableQuantity"), "AvailableQuantity",
                true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            _grid.Columns.Add(Col("今仓", "TodayPositon", 58.0));
            _grid.Columns.Add(Col("今可用", "TodayEnablePosition", 58.0));
            // Math.Max(40d, 80.0) evaluates to 80.0, so this size argument is 80 for each of the
            // four money columns that use it.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("开仓均价", 90.0, Math.Max(40d, 80.0),
                _ => CreateBoundCellText("OpenAvgPriceText"), "OpenAvgPrice", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            // Both the profit text and its brush are bound, so the colour follows ProfitBrush. The
            // member path is DropIncomeFloat rather than the displayed ProfitText.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("盈亏", 90.0, Math.Max(40d, 80.0),
                _ => CreateBoundCellText("ProfitText", "ProfitBrush"), "DropIncomeFloat", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("市值", 90.0, Math.Max(40d, 80.0),
                _ => CreateBoundCellText("MarketValueText"), "MarketValue", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("保证金", 90.0, Math.Max(40d, 80.0),
                _ => CreateBoundCellText("MarginText"), "Margin", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            // WithHeaderHelp wraps the built column with a title and help text for its header. For
            // this column the help text says a positive premium means received and a negative one
            // means paid.
            _grid.Columns.Add(WithHeaderHelp(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("权利金", 80.0, 70.0,
                    _ => CreateBoundCellText("RoltyText"),
                    "OptionInfo.Rolty", true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right), null,
                    TextAlignment.Right), "权利金",
                "权利金：收入或支出权利金的净额（正值表示收入，负值表示支出）"));
            // The dollar-Greek columns bind preformatted text properties, and their member paths
            // point into OptionInfo. Each one also gets header help text that defines the measure.
            _grid.Columns.Add(WithHeaderHelp(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("$Delta", 80.0, 55.0,
                _ => CreateBoundCellText("DollarDeltaText"), "OptionInfo.DollarDelta",
                true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right), "$Delta",
                "期权持仓可以对冲的现货市值"));
            // The header names a 1% move. The help text defines this value as the change in $Delta
            // when the underlying price moves by 1%.
            _grid.Columns.Add(WithHeaderHelp(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("1%$Gamma", 100.0, 60.0,
                _ => CreateBoundCellText("DollarGammaText"), "OptionInfo.DollarGamma", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right), "1%$Gamma",
                "$Gamma：标的合约价格每变动1%，对应$Delta的变化"));
            // The help text defines this value as the change in the position's market value for
            // each natural day of time to expiry that passes.
            _grid.Columns.Add(WithHeaderHelp(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("$Theta", 80.0, 55.0,
                _ => CreateBoundCellText("DollarThetaText"), "OptionInfo.DollarTheta",
                true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right), "$Theta",
                "$Theta：到期时间每减少一个自然日，对应期权(组合)市值的变化"));
            // The help text ties this value to a 1% change in implied volatility.
            _grid.Columns.Add(WithHeaderHelp(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("$Vega", 80.0, 55.0,
                _ => CreateBoundCellText("DollarVegaText"), "OptionInfo.DollarVega",
                true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right), "$Vega",
                "$Vega：隐含波动率每变动1%，对应期权(组合)市值的变化"));
            // The help text ties this value to a 1% change in the interest rate.
            _grid.Columns.Add(WithHeaderHelp(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("$Rho", 80.0, 55.0,
                _ => CreateBoundCellText("DollarRhoText"), "OptionInfo.DollarRho",
                true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right), "$Rho",
                "$Rho：利率每变动1%，对应期权(组合)市值的变化"));
            // The raw Greek columns use narrower widths than the dollar Greeks and are added
            // without header help.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("Delta", 75.0, 55.0,
                _ => CreateBoundCellText("DeltaText"), "OptionInfo.Delta", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("Gamma", 75.0, 55.0,
                _ => CreateBoundCellText("GammaText"), "OptionInfo.Gamma", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("Rho", 75.0, 55.0,
                _ => CreateBoundCellText("RhoText"), "OptionInfo.Rho", true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right),
                null, TextAlignment.Right));
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("Theta", 75.0, 55.0,
                _ => CreateBoundCellText("ThetaText"), "OptionInfo.Theta", true, null,
                new Avalonia.Media.TextAlignment?(TextAlignment.Right), null, TextAlignment.Right));
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("Vega", 75.0, 55.0,
                _ => CreateBoundCellText("VegaText"), "OptionInfo.Vega", true, null, new Avalonia.Media.TextAlignment?(TextAlignment.Right),
                null, TextAlignment.Right));
            // In this column the member path is the same string as the bound text property,
            // TradeTypeText.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("交易类型", 82.0, 48.0, _ =>
            {
                var tb = TradeColumnFactory.PrimaryText(string.Empty);
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("TradeTypeText"));
                return tb;
            }, "TradeTypeText", true, null, null, null, TextAlignment.Center));
            // The hedge-flag column is the last one added, so it appears at the right edge of the
            // grid. Its text is bound from HedgeFlagText, while its member path is HedgeFlag.
            _grid.Columns.Add(TradeWidgetBase.CreateTradeTemplateColumn<PositionGridRow>("投保", 66.0, 36.0, _ =>
            {
                var tb = TradeColumnFactory.PrimaryText(string.Empty);
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("HedgeFlagText"));
                return tb;
            }, "HedgeFlag", true, null, null, null, TextAlignment.Center));
        }
    }
}

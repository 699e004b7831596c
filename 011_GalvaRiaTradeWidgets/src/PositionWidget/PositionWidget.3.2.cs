/*
 * Appends the option-position columns to `_grid` in a fixed order, starting with the operation
 * column and ending with the hedge-flag column. Each column comes from
 * `CreateTradeTemplateColumn`, `Col` or `ContractCol`, which receive a header, width limits, a
 * selector that builds the cell control for a row, and a binding path. Most cells bind TextBlock
 * properties to preformatted text properties on `PositionGridRow`, so values follow the row
 * through data binding rather than being fixed when the column is built. Rows for which
 * `IsSummaryRow` is true get a label or an empty cell in the operation and "可用" columns. The
 * premium column and the five dollar-Greek columns also get header help text through
 * `WithHeaderHelp`.
 */
using System.Collections.Concurrent;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.Trade.Widgets.Common.Grid;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;
using GalvaRia.Util;
using Control = Avalonia.Controls.Control;
using TextAlignment = Avalonia.Media.TextAlignment;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
	/// <summary>
	/// Only adds to `_grid.Columns` and clears nothing first, so calling it twice would add every
	/// column a second time.
	/// </summary>
	private void AddOptionColumns()
    {
        // The operation column gives it no binding path. Its content depends on the kind of row,
        // so the selector decides per row instead of binding one property.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "操作",
            stableWidth: OperationColumnDefaultWidth,
            minWidth: OperationColumnMinWidth,
            contentSelector: pos =>
            {
                // A null row gets an empty FxTextBlock, so the template always returns a control.
                if (pos == null)
                {
                    return new FxTextBlock();
                }
                // Ordinary position rows get the adaptive operation panel built from that row's
                // own data.
                if (!IsSummaryRow(pos))
                {
                    return BuildAdaptiveOperationPanel(pos);
                }
                // Summary rows show the bound `SummaryLabel` text with their own inner margin, in
                // place of operation buttons.
                return CreateBoundSummaryText("SummaryLabel", OperationColumnSummaryInnerMargin);
            },
            contentBindingPath: null,
            fitContentWithoutStretch: false,
            null,
            TextAlignment.Left,
            OperationColumnContentMargin,
            headerAlignment: TextAlignment.Left));
        // The cell displays `VarietyName`, but the column's `contentBindingPath` is `Symbol`, so
        // the text shown and the path given to the column differ.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "品种",
            stableWidth: 82,
            minWidth: 48,
            contentSelector: _ =>
            {
                // The text starts empty and is filled by the binding, so it stays current as the
                // row's `VarietyName` changes.
                var cell = TradeColumnFactory.PrimaryText(string.Empty);
                cell.Bind(TextBlock.TextProperty, new Binding("VarietyName"));
                return cell;
            },
            contentBindingPath: "Symbol",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Left,
            headerAlignment: TextAlignment.Left));
        // The underlying column takes its width from `OptionDollarGreekColumnWidth`, and the
        // contract column takes its width from `OptionDollarGammaColumnWidth`, so changing either
        // constant also resizes that column.
        _grid.Columns.Add(Col("标的", "UnderlyingText", OptionDollarGreekColumnWidth));
        // `ContractCol` is used in place of `Col` for the contract number column.
        _grid.Columns.Add(ContractCol("合约号", OptionDollarGammaColumnWidth));
        _grid.Columns.Add(Col("合约到期日", "ExpireDateText", 130));
        // The side column binds both the text (`OptionSideText`) and the foreground (`SideBrush`),
        // so the colour can change with the side. The path given to the column is `PosSide`, the
        // raw side value, not the displayed text.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "买卖",
            stableWidth: 60,
            minWidth: OperationMoreButtonWidth,
            contentSelector: _ =>
            {
                var cell = TradeColumnFactory.PrimaryText(string.Empty);
                cell.Bind(TextBlock.TextProperty, new Binding("OptionSideText"));
                // The foreground comes from the row's brush property, so no colour is fixed in the
                // column itself.
                cell.Bind(TextBlock.ForegroundProperty, new Binding("SideBrush"));
                return cell;
            },
            contentBindingPath: "PosSide",
            fitContentWithoutStretch: true,
            headerAlignment: TextAlignment.Center));
        _grid.Columns.Add(Col("相对结算价", "RelativeSettleText", OptionRelativePriceColumnWidth));
        _grid.Columns.Add(Col("相对收盘价", "RelativeCloseText", OptionRelativePriceColumnWidth));
        // Quantity columns use a width of 58. `Col` receives only a header, a property path and a
        // width.
        _grid.Columns.Add(Col("总仓", "Position", 58));
        // "可用" shows an empty cell for summary rows and the bound `AvailableQuantity` for other
        // rows. The min width is `OperationMoreButtonWidth`, the same constant the side column
        // uses.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "可用",
            stableWidth: 58,
            minWidth: OperationMoreButtonWidth,
            contentSelector: pos => IsSummaryRow(pos)
                ? new FxTextBlock()
                : CreateBoundCellText("AvailableQuantity"),
            contentBindingPath: "AvailableQuantity",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        // The property paths `TodayPositon` and `TodayEnablePosition` are passed as written. A
        // binding path that does not match a property name on the row leaves the cell empty and
        // does not throw.
        _grid.Columns.Add(Col("今仓", "TodayPositon", 58));
        _grid.Columns.Add(Col("今可用", "TodayEnablePosition", 58));
        // The min width is at least 40: if `OptionDollarGreekColumnWidth` were 90 the min would be
        // 90, and if it were 30 it would be raised to 40. The cell shows `OpenAvgPriceText`, while
        // the column path is the numeric `OpenAvgPrice`.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "开仓均价",
            stableWidth: OptionRelativePriceColumnWidth,
            minWidth: Math.Max(40, OptionDollarGreekColumnWidth),
            contentSelector: _ => CreateBoundCellText("OpenAvgPriceText"),
            contentBindingPath: "OpenAvgPrice",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        // Profit binds text and brush together (`ProfitText`, `ProfitBrush`), so its colour
        // follows the row's brush property. The column path is the numeric `DropIncomeFloat`.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "盈亏",
            stableWidth: OptionRelativePriceColumnWidth,
            minWidth: Math.Max(40, OptionDollarGreekColumnWidth),
            contentSelector: _ => CreateBoundCellText("ProfitText", "ProfitBrush"),
            contentBindingPath: "DropIncomeFloat",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        // Market value uses the same width rules as the price columns: the cell shows formatted
        // text and the column path is the numeric `MarketValue`.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "市值",
            stableWidth: OptionRelativePriceColumnWidth,
            minWidth: Math.Max(40, OptionDollarGreekColumnWidth),
            contentSelector: _ => CreateBoundCellText("MarketValueText"),
            contentBindingPath: "MarketValue",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        // Margin follows the same text and numeric-path pattern as the columns before it.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "保证金",
            stableWidth: OptionRelativePriceColumnWidth,
            minWidth: Math.Max(40, OptionDollarGreekColumnWidth),
            contentSelector: _ => CreateBoundCellText("MarginText"),
            contentBindingPath: "Margin",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        // From here on, cells are built by `CreateGreekCell`, and the column paths point into the
        // nested `OptionInfo` object, for example `OptionInfo.Rolty`. `WithHeaderHelp` wraps the
        // built column with a title and an explanatory text; the text says positive premium means
        // income and negative means expense.
        _grid.Columns.Add(WithHeaderHelp(CreateTradeTemplateColumn<PositionGridRow>(
            "权利金",
            stableWidth: OptionDollarGreekColumnWidth,
            minWidth: 70,
            contentSelector: _ => CreateGreekCell("RoltyText"),
            contentBindingPath: "OptionInfo.Rolty",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right),
            "权利金",
            "权利金：收入或支出权利金的净额（正值表示收入，负值表示支出）"));
        // The five dollar-Greek columns ($Delta, 1%$Gamma, $Theta, $Vega, $Rho) each carry header
        // help. They share `OptionDollarGreekColumnWidth`, except 1%$Gamma, which uses
        // `OptionDollarGammaColumnWidth`.
        _grid.Columns.Add(WithHeaderHelp(CreateTradeTemplateColumn<PositionGridRow>(
            "$Delta",
            stableWidth: OptionDollarGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("DollarDeltaText"),
            contentBindingPath: "OptionInfo.DollarDelta",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right),
            "$Delta",
            "期权持仓可以对冲的现货市值"));
        _grid.Columns.Add(WithHeaderHelp(CreateTradeTemplateColumn<PositionGridRow>(
            "1%$Gamma",
            stableWidth: OptionDollarGammaColumnWidth,
            minWidth: 60,
            contentSelector: _ => CreateGreekCell("DollarGammaText"),
            contentBindingPath: "OptionInfo.DollarGamma",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right),
            "1%$Gamma",
            "$Gamma：标的合约价格每变动1%，对应$Delta的变化"));
        _grid.Columns.Add(WithHeaderHelp(CreateTradeTemplateColumn<PositionGridRow>(
            "$Theta",
            stableWidth: OptionDollarGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("DollarThetaText"),
            contentBindingPath: "OptionInfo.DollarTheta",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right),
            "$Theta",
            "$Theta：到期时间每减少一个自然日，对应期权(组合)市值的变化"));
        _grid.Columns.Add(WithHeaderHelp(CreateTradeTemplateColumn<PositionGridRow>(
            "$Vega",
            stableWidth: OptionDollarGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("DollarVegaText"),
            contentBindingPath: "OptionInfo.DollarVega",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right),
            "$Vega",
            "$Vega：隐含波动率每变动1%，对应期权(组合)市值的变化"));
        _grid.Columns.Add(WithHeaderHelp(CreateTradeTemplateColumn<PositionGridRow>(
            "$Rho",
            stableWidth: OptionDollarGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("DollarRhoText"),
            contentBindingPath: "OptionInfo.DollarRho",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right),
            "$Rho",
            "$Rho：利率每变动1%，对应期权(组合)市值的变化"));
        // The plain Greek columns use `OptionGreekColumnWidth` and have no header help. They are
        // added in the order Delta, Gamma, Rho, Theta, Vega, which differs from the dollar-Greek
        // order.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "Delta",
            stableWidth: OptionGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("DeltaText"),
            contentBindingPath: "OptionInfo.Delta",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "Gamma",
            stableWidth: OptionGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("GammaText"),
            contentBindingPath: "OptionInfo.Gamma",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "Rho",
            stableWidth: OptionGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("RhoText"),
            contentBindingPath: "OptionInfo.Rho",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "Theta",
            stableWidth: OptionGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("ThetaText"),
            contentBindingPath: "OptionInfo.Theta",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "Vega",
            stableWidth: OptionGreekColumnWidth,
            minWidth: 55,
            contentSelector: _ => CreateGreekCell("VegaText"),
            contentBindingPath: "OptionInfo.Vega",
            fitContentWithoutStretch: true,
            null,
            TextAlignment.Right,
            headerAlignment: TextAlignment.Right));
        // The trade-type column uses `TradeTypeText` for both the displayed text and the column
        // path, unlike the columns that pair display text with a raw value.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "交易类型",
            stableWidth: 82,
            minWidth: 48,
            contentSelector: _ =>
            {
                var cell = TradeColumnFactory.PrimaryText(string.Empty);
                cell.Bind(TextBlock.TextProperty, new Binding("TradeTypeText"));
                return cell;
            },
            contentBindingPath: "TradeTypeText",
            fitContentWithoutStretch: true,
            headerAlignment: TextAlignment.Center));
        // The hedge-flag column is the last one added. It shows `HedgeFlagText` but passes the raw
        // `HedgeFlag` as its path, and its header is centred like the side and trade-type headers.
        _grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
            "投保",
            stableWidth: 66,
            minWidth: 36,
            contentSelector: _ =>
            {
                var cell = TradeColumnFactory.PrimaryText(string.Empty);
                cell.Bind(TextBlock.TextProperty, new Binding("HedgeFlagText"));
                return cell;
            },
            contentBindingPath: "HedgeFlag",
            fitContentWithoutStretch: true,
            headerAlignment: TextAlignment.Center));
    }
}

/*
 * Adds the futures column set to the position grid `_grid`. Each `Add` call appends one column, so
 * the order of the calls is the left-to-right order of the columns. Most cells are text blocks
 * bound to a row property. Each column also names a separate sort member, so a column can show
 * formatted text while sorting by another path, as with `OpenAvgPriceText` and `OpenAvgPrice`.
 * Summary rows are detected with `IsSummaryRow` and get different content in the operation and
 * available columns.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
	private void AddFuturesColumns()
	{
		_grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
			"操作",
			OperationColumnDefaultWidth,
			OperationColumnMinWidth,
			pos =>
			{
				// A null row gets an empty text block, so no operation panel is built without
				// data.
				if (pos == null)
				{
					return new FxTextBlock();
				}
				// Summary rows show the bound `SummaryLabel` text instead of operation controls.
				if (IsSummaryRow(pos))
				{
					return CreateBoundSummaryText("SummaryLabel", OperationColumnSummaryInnerMargin);
				}
				return BuildAdaptiveOperationPanel(pos);
			},
			null,
			false,
			null,
			TextAlignment.Left,
			OperationColumnContentMargin,
			TextAlignment.Left));

		AddTextColumn("品种", 82, 48, "VarietyName", "Symbol", TextAlignment.Left, TextAlignment.Left);
		_grid.Columns.Add(ContractCol("合约号", 100));

		_grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
			"多空",
			60,
			24,
			_ =>
			{
				// Text and foreground are bound from the same row, so the side label's colour
				// matches its side.
				FxTextBlock text = TradeColumnFactory.PrimaryText(string.Empty);
				text.Bind(TextBlock.TextProperty, new Binding("SideText"));
				text.Bind(TextBlock.ForegroundProperty, new Binding("SideBrush"));
				return text;
			},
			"PosSide",
			true,
			null,
			null,
			null,
			TextAlignment.Center));

		_grid.Columns.Add(Col("总仓", "Position", 58));

		_grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
			"可用",
			58,
			24,
			pos =>
			{
				// Summary rows leave the available cell blank, while the total-position column
				// still shows a bound value.
				if (IsSummaryRow(pos))
				{
					return new FxTextBlock();
				}
				return CreateBoundCellText("AvailableQuantity", null);
			},
			"AvailableQuantity",
			true,
			null,
			TextAlignment.Right,
			null,
			TextAlignment.Right));

		_grid.Columns.Add(Col("今仓", "TodayPositon", 58));
		_grid.Columns.Add(Col("今可用", "TodayEnablePosition", 58));

		AddNumericColumn("开仓均价", 90, 80, "OpenAvgPriceText", null, "OpenAvgPrice");
		AddNumericColumn("盈利价差", 90, 80, "ProfitUnitText", "ProfitUnitBrush", "PositionInfoEx.ProfitUnit");
		AddNumericColumn("逐笔浮盈", 90, 80, "FloatProfitText", "FloatProfitBrush", "DropIncomeFloat");
		AddNumericColumn("浮盈比例", 90, 80, "ProfitRatioText", "ProfitRatioBrush", "PositionInfoEx.ProfitRatio");
		AddNumericColumn("价值", 90, 80, "MarketValueText", null, "MarketValue");
		AddNumericColumn("保证金", 90, 80, "MarginText", null, "Margin");
		AddNumericColumn("资金占比", 90, 80, "FundRatioText", null, "PositionInfoEx.FundRatio");
		AddNumericColumn("持仓均价", 90, 80, "HoldAvgPriceText", null, "HoldAvgPrice");
		AddNumericColumn("盯市浮盈", 74, 64, "MarkToMarketProfitText", "MarkToMarketProfitBrush", "DropIncome");

		AddTextColumn("交易类型", 82, 48, "TradeTypeText", "TradeTypeText", null, TextAlignment.Center);
		AddTextColumn("投保", 66, 36, "HedgeFlagText", "HedgeFlag", null, TextAlignment.Center);

		// Local helper for right-aligned numeric columns. The cell binds `textPath` and, when
		// given, `brushPath`, while sorting uses `sortMember`.
		void AddNumericColumn(string header, double width, double minWidth, string textPath, string? brushPath, string sortMember)
		{
			_grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
				header,
				width,
				minWidth,
				_ => CreateBoundCellText(textPath, brushPath),
				sortMember,
				true,
				null,
				TextAlignment.Right,
				null,
				TextAlignment.Right));
		}

		// Local helper for text columns that bind only the text, with no brush. It takes the cell
		// and header alignments separately.
		void AddTextColumn(string header, double width, double minWidth, string textPath, string sortMember, TextAlignment? cellAlignment, TextAlignment headerAlignment)
		{
			_grid.Columns.Add(CreateTradeTemplateColumn<PositionGridRow>(
				header,
				width,
				minWidth,
				_ =>
				{
					FxTextBlock text = TradeColumnFactory.PrimaryText(string.Empty);
					text.Bind(TextBlock.TextProperty, new Binding(textPath));
					return text;
				},
				sortMember,
				true,
				null,
				cellAlignment,
				null,
				headerAlignment));
		}
	}
}

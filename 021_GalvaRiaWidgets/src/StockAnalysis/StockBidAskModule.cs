/*
 * Registers the stock bid/ask module under its widget key and creates a FuturesBidAskBoardWidget
 * constructed with true.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Business;

namespace GalvaRia.Widgets.StockAnalysis
{
	/// <summary>
	/// A股五档盘口模块，内部复用期货五档盘口板组件以保持一致的行为与绘制。
	/// </summary>
	public sealed class StockBidAskModule : ViewableModule
	{
		public override string WidgetKey => WidgetKeys.StockBidAsk;
		public override Widget CreateWidget() => new FuturesBidAskBoardWidget(true);
	}
}

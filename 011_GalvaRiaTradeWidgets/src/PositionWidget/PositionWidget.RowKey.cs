using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Trade.Widgets.Common;
namespace GalvaRia.Trade.Widgets.PositionWidget
{
    public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, GalvaRia.Interface.DiyPage.IDiyPanelMenuContributor
    {
        /// <summary>持仓行标识键：Symbol + Side + Hedge + Exchange。</summary>
        private readonly record struct PositionRowKey(string Symbol, PosSide Side, HedgeFlag Hedge, Exchange_F Exchange);
    }
}

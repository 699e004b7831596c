/*
 * Decides whether a position may be reversed and hedged. A position is rejected when its
 * instrument is found and is not a configured main contract, or when IsQtyValid is false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Order.Interface;
using GalvaRia.Interface.Market;
using GalvaRia.Interface.SymbolStatic;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Order;
using GalvaRia.UI;
using GalvaRia.Language.Keys;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 操作处理：1.平仓操作，高级平仓
    /// 2.策略菜单对应操作：锁定，解锁，反向开仓，即时反向开仓，即时前5分钟反向开仓
    /// 3.行操作菜单趋势跟随
    /// 4.行操作菜单特殊操作
    /// 5.行操作菜单执行操作
    /// 持仓相关操作
    /// </summary>
    public partial class PositionWidget : Common.TradeWidgetBase
    {
        #region 反向平仓/多挡报单方法

        private async Task ReversePosAndHedgeAsync(PositionInfo positionInfo)
        {
            // 【业务判断】检查持仓是否有效（合约号、数量有效，远月合约不操作）
            var instrument = this.GetStaticMarket(positionInfo.ContractNoIndex.ToInstrumentId());
            // When no instrument is found, this check passes and only the quantity check applies.
            if (instrument != null && !instrument.IsConfigMainContract)
                return; // 远月合约（强平用），不允许操作
            if (!positionInfo.IsQtyValid)
                return; // 无效的持仓数据（合约号为0或数量为0）
        }

        #endregion
    }
}

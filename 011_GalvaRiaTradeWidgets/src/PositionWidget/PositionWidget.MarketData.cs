/*
 * Closes every position in the account in rounds. Each round reads the current positions and
 * groups them by account, contract and direction. It then sends one market close order per group
 * in the opposite direction and waits 3.5 seconds before checking again. The loop ends when the
 * trade service is missing, no positions remain, or a round sends no orders.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.Trade.Interface;
using GalvaRia.Interface.GlobalEvents;
using GalvaRia.Interface.MarketDataService;
using GalvaRia.Interface.Ordering;
using GalvaRia.Interface.SymbolStatic;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Order;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Services;
using GalvaRia.Trade.Widgets.Common;


namespace GalvaRia.Trade.Widgets.PositionWidget
{
    #region 清仓

    public partial class PositionWidget
    {
        #region 一键清仓方法

        /// <summary>
        /// 清空当前账户所有持仓
        /// </summary>
        private async Task ClearAccountAsync()
        {
            // The loop exits only through the missing-service return, the empty-position break or
            // the zero-sent break. Each pass after a send waits 3500 ms so fills can change the
            // next position read.
            while (true)
            {
                if (_tradeService == null)
                    return;

                // 获取当前账户持仓列表
                var positions = _tradeService.GetPositions(true);

                // A null list is treated the same as an empty one.
                if (positions == null || positions.Count == 0)
                {
                    // 空仓则退出轮询
                    break;
                }

                // 按账户+合约+买卖方向为维度合并持仓并转换为 SendOrderArg
                var mergedArgs = positions
                    .GroupBy(p => new { p.Account, p.ContractNoIndex, p.Dir })
                    .Select(g => new SendOrderArg
                    {
                        BS = g.Key.Dir == TradeDir.Buy ? BSSide.Sell : BSSide.Buy,//反向操作-买转卖，卖转买
                        ContractNoIndex = g.Key.ContractNoIndex,
                        Qty = g.Sum(p => p.AvaliablePosition),
                        OP = Offset.CreateClose(),
                        BuySellFlag = g.Key.Dir == TradeDir.Buy ? 0 : 1, // 反向操作
                        HF = OrderedQty.Spec,
                        OrderType = OrderType.Mkt
                    })
                    .ToList();

                // 一次性批量下发平仓指令
                foreach (var req in mergedArgs)
                {
                    // One close operation is reported per merged request. The requests come from
                    // positions grouped by account, contract and direction: two long lots of the
                    // same contract with 3 and 2 available merge into one sell close for 5.
                    TradeCbas.ReportPositionOperation(FxSubContextMenus.平仓);
                }
                // SendOrder is called once, inside RunRouteAsync; the number of orders it
                // returns is kept for the check below.
                var sentCount = 0;
                // The whole merged list goes to a single SendOrder call inside the route.
                await RunRouteAsync(
                    () =>
                    {
                        // The service is fetched from GalvaRiaRun here, not from the _tradeService
                        // field checked above.
                        var sent = GalvaRiaRun.GetService<ITradeService>()!.SendOrder(mergedArgs);
                        // Captured by the closure so the check after the route can see how many
                        // orders went out.
                        sentCount = sent.Count;
                        return sent;
                    },
                    orderType: null,
                    messageName: FxSubContextMenus.平仓);


                // 检查是否有成功下发的报单
                if (sentCount == 0)
                {
                    // Stops when nothing was sent, so a round whose requests all fail cannot
                    // repeat forever.
                    break;
                }

                // 等待若干时间让 VirtualOrder 处理首个订单成交、平仓并合并订单
                await Task.Delay(3500);
            }
        }

        #endregion
    }
    #endregion

    #region 行更新
    public partial class PositionWidget
    {
        /// <summary>
        /// Passes straight through to the shared helper.
        /// </summary>
        private static int ResolveActionVariantPriority(FxTextContextMenu menu, PositionGridRow? boundRow)
        {
            return TradeOrderOperationHelper.ResolveActionVariantPriority(menu, boundRow);
        }
    }
    #endregion
}

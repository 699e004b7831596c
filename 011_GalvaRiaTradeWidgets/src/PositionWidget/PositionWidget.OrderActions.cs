/*
 * Carries out the per-row actions: option exercise, three kinds of reverse open, and position lock
 * and unlock. Most run inside RunPositionOperationAsync under a menu key, and one passes a
 * one-second pre-delay. Lock and unlock ask the trade order manage windows for a hedge offset
 * order in the position's own direction and log the outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business.Order.Interface;
using GalvaRia.Interface;
using GalvaRia.Interface.Market;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Order;
using GalvaRia.Model.Security;
using GalvaRia.Language.Keys;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 持仓表格里行操作菜单里的 “锁仓 / 解锁 / 反向开仓” 等按钮的实际执行逻辑。
    /// </summary>
    public partial class PositionWidget
    {
        /// <summary>
        /// 执行行权操作
        /// </summary>
        private async Task ExerciseOptionAsync(PositionInfo optionPosition)
        {
            // Every failure, including a missing trade service, is logged with the option code and
            // contract and is not rethrown.
            try
            {
                TradeCbas.ReportPositionOperation(FxSubContextMenus.行权);
                // Uses the main window's service container when available, otherwise the global
                // one.
                var services = _main?.GetServiceContainer() ?? InfraTool.GalvaRiaRun.Services;
                var tradeService = services.GetService<ITradeService>()
                                 ?? throw new InvalidOperationException("ITradeService 未注册");

                // The exercise request is a speculative sell close of the whole available
                // quantity; no price or order type is set here.
                var sendOrderArg = new SendOrderArg
                {
                    ContractNoIndex = optionPosition.ContractNoIndex,
                    BS = BSSide.Sell,
                    Qty = optionPosition.AvaliablePosition,
                    OP = Offset.CreateClose(),
                    HF = OrderedQty.Spec
                };

                await _globalEvents.PublishOptionExerciseAsync(
                    sendOrderArg,
                    WidgetTitle,
                    GetSourceId(),
                    tradeService);
            }
            catch (Exception ex)
            {
                LogHelper.OrderManage.LogError("[PositionWidget] ExerciseOptionAsync failed for option: " + optionPosition.Code +
                                             ", ContractNo: " + optionPosition.ContractNoIndex +
                                             ", Error: " + ex);
            }
        }
        /// <summary>
        ///反向开仓
        /// </summary>
        private Task ReversePositionAsync(PositionInfo? pos, OrderType? operateType = null)
        {
            // Not wrapped in RunPositionOperationAsync; operateType, possibly null, goes straight
            // to the managed open.
            if (pos == null) return Task.CompletedTask;

            return SendPositionOpenOrderManagedAsync(pos, isContrary: true, operateType);
        }
        /// <summary>
        ///立刻反向开仓
        /// </summary>
        private Task ReversePositionImmediatelyAsync(PositionInfo? pos)
        {
            // The null check is inside the delegate, so RunPositionOperationAsync still runs for a
            // null position and only the send is skipped.
            return RunPositionOperationAsync(FxSubContextMenus.立即反向开仓, async () =>
            {
                if (pos == null) return;

                await SendPositionOpenOrderWithToastAsync(pos, isContrary: true, OrderType.Mkt);
            });
        }
        /// <summary>
        /// 在操作前添加一个延迟，让一个文本通知弹出窗口显示出来后再发异步单（反向持仓）
        /// </summary>
        private Task ReversePositionBeforeBoundaryWithDelaysAsync(PositionInfo? pos)
        {
            // Here a null position is rejected before RunPositionOperationAsync is entered.
            if(pos ==null) return Task.CompletedTask;
            // preDelayMs of 1000 is passed so the wrapper can delay before the market reverse-open
            // order is sent.
            return RunPositionOperationAsync(FxSubContextMenus.前5分钟反向开仓, () =>
                SendPositionOpenOrderWithToastAsync(pos, isContrary: true, OrderType.Mkt),
                preDelayMs: 1000);
        }

        /// <summary>
        /// 报单锁定的处理方法
        /// </summary>
        private Task StrategyLockAsync(PositionInfo? pos, OrderType? operateType = null)
        {
            if (pos == null) return Task.CompletedTask;

            return RunPositionOperationAsync(FxSubContextMenus.锁仓, async () =>
            {
                // Without a main window nothing is sent.
                if (Main == null) return;

                var managerWindows = Main.GetTradeOrderManageWindows();

                // The lock request keeps the position's own side, Buy for a long and Sell for a
                // short, with a lock offset.
                var result = await managerWindows.SetHedgeOffsetOrderAsync(
                    pos.ContractNoIndex,
                    hf: OrderedQty.Spec,
                    bsSide: pos.Dir == TradeDir.Buy ? BSSide.Buy : BSSide.Sell,
                    offset: Offset.CreateLockPosition().SetOrder());

                // A null message list becomes empty so the Any and Join calls below work. Example:
                // Message ok with messages a and b logs 锁仓:ok: a; b.
                var messages = result.OrderedMessages ?? Array.Empty<string>();

                // Success is logged as info and failure as a warning, in the same format.
                if (result.Success)
                {
                    LogHelper.Trade.LogInfo($"锁仓:{result.Message}" +
                                            (messages.Any() ? $": {string.Join("; ", messages)}" : ""));
                }
                else
                {
                    LogHelper.Trade.LogWarning($"锁仓:{result.Message}" +
                                               (messages.Any() ? $": {string.Join("; ", messages)}" : ""));
                }
            });
        }
        /// <summary>
        /// 解锁的处理方法
        /// </summary>
        private Task StrategyUnLockAsync(PositionInfo? pos, OrderType? operateType = null)
        {
            if (pos == null) return Task.CompletedTask;

            return RunPositionOperationAsync(FxSubContextMenus.解锁, async () =>
            {
                if (Main == null) return;

                var managerWindows = Main.GetTradeOrderManageWindows();

                // The same request as lock except for the unlock offset and the log prefix.
                var result = await managerWindows.SetHedgeOffsetOrderAsync(
                    pos.ContractNoIndex,
                    hf: OrderedQty.Spec,
                    bsSide: pos.Dir == TradeDir.Buy ? BSSide.Buy : BSSide.Sell,
                    offset: Offset.CreateUnLock().SetOrder());

                var messages = result.OrderedMessages ?? Array.Empty<string>();

                if (result.Success)
                {
                    LogHelper.Trade.LogInfo($"解锁:{result.Message}" +
                                            (messages.Any() ? $": {string.Join("; ", messages)}" : ""));
                }
                else
                {
                    LogHelper.Trade.LogWarning($"解锁:{result.Message}" +
                                               (messages.Any() ? $": {string.Join("; ", messages)}" : ""));
                }
            });
        }

    }
}

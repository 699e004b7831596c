/*
 * Row-level actions for a single position row: each handler first activates its row, then passes
 * the row's position to a widget method. Those methods close part or all of the position, reverse
 * it, exercise it as an option, or open the stop-order window. The stop-order path takes a frozen
 * copy of the selected position and obtains condition-order signing through an optional service.
 * It then finds the host Window and opens a StopOrderEditWindow with a snapshot of all positions.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.PositionWidget;

/// <summary>
/// 交易-持仓挂件。
/// </summary>
public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// 单笔持仓行的行级操作：先激活该行，再执行对应交易操作。
    /// </summary>
    private sealed partial class PositionRowActions
    {
        internal async void OnCloseThirtyPercent()
        {
            ActivateRow();
            // CloseByRatioAsync takes the ratio as a fraction, so 0.3 closes 30% here and 0.5
            // closes half in the half variants.
            await Owner.CloseByRatioAsync(Row.Data, 0.3);
        }

        internal async void OnCloseHalf()
        {
            ActivateRow();
            await Owner.CloseByRatioAsync(Row.Data, 0.5);
        }

        internal async void OnExerciseOption()
        {
            ActivateRow();
            await Owner.ExerciseOptionAsync(Row.Data);
        }

        /// <summary>
        /// Behaves exactly like OnExerciseOption; each Alt handler repeats its counterpart line for
        /// line.
        /// </summary>
        internal async void OnExerciseOptionAlt()
        {
            ActivateRow();
            await Owner.ExerciseOptionAsync(Row.Data);
        }

        internal async void OnOpenStopOrderWindow()
        {
            // The window reads the selected position rather than Row.Data, so the row is activated
            // first to make that selection point at this row.
            ActivateRow();
            await Owner.OpenStopOrderWindowAsync();
        }

        /// <summary>
        /// 全部平仓
        /// </summary>
        internal async void OnCloseAll()
        {
            ActivateRow();
            var pos = Row.Data;
            // Closing all orders the quantity that GetCloseAvailableQuantity reports as closable
            // for this position.
            var volume = GetCloseAvailableQuantity(pos);
            await Owner.ClosePositionAsync(pos, volume, null, "全部平仓", true);
        }

        internal async void OnReversePosition()
        {
            ActivateRow();
            await Owner.ReversePositionAsync(Row.Data, null);
        }

        internal async void OnCloseThirtyPercentAlt()
        {
            ActivateRow();
            await Owner.CloseByRatioAsync(Row.Data, 0.3);
        }

        internal async void OnCloseHalfAlt()
        {
            ActivateRow();
            await Owner.CloseByRatioAsync(Row.Data, 0.5);
        }

        /// <summary>
        /// 全部平仓
        /// </summary>
        internal async void OnCloseAllAlt()
        {
            ActivateRow();
            var pos = Row.Data;
            var volume = GetCloseAvailableQuantity(pos);
            await Owner.ClosePositionAsync(pos, volume, null, "全部平仓", true);
        }
    }

    /// <summary>
    /// 行级按钮：打开止盈/止损委托窗口（绑定单笔持仓）
    /// </summary>
    private async Task OpenStopOrderWindowAsync()
    {
        try
        {
            // A null snapshot means no position is selected to bind, and the method returns
            // without any message.
            var snapshot = FreezeSelectedPosition();
            if (snapshot == null)
            {
                return;
            }

            var signSvc = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Trade.IConditionSignService>();
            // Signing is enforced only when the service is registered; without it the window opens
            // directly.
            if (signSvc != null)
            {
                // ConfigureAwait(true) resumes on the captured UI context, which the TopLevel
                // lookup and window creation below rely on.
                var signResult = await signSvc
                    .EnsureSignedAsync(GalvaRia.Interface.Trade.ConditionSignScene.StopOrder, CurrentAccount)
                    .ConfigureAwait(true);
                if (signResult != null && signResult.IsError)
                {
                    // Error number -10 aborts without a toast, while every other signing error is
                    // shown. A null result counts as success.
                    if (signResult.ErrorNo != -10)
                    {
                        TradeOperationHelper.ShowErrorToast("止盈止损", signResult.ErrorMsg);
                    }
                    return;
                }
            }

            // If the widget's top level is not a Window, there is no owner for the dialog, so the
            // method logs and stops.
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null)
            {
                LogHelper.Trade.LogError("[PositionWidget] 未取到宿主窗口，无法打开止盈止损弹窗");
                return;
            }

            var window = new StopOrderEditWindow(snapshot, null, FreezeAllPositions());
            // A submission in the window reports a 止盈止损 position operation, and the handler
            // completes synchronously.
            window.SubmittedAsync += () =>
            {
                TradeCbas.ReportPositionOperation("止盈止损");
                return Task.CompletedTask;
            };
            window.ShowDetachedModeless(owner);
        }
        catch (Exception ex)
        {
            // Any failure on this path is logged in full, and the user sees a generic retry toast
            // instead.
            LogHelper.Trade.LogError($"[PositionWidget] 打开止盈止损弹窗失败：{ex}");
            TradeOperationHelper.ShowErrorToast("止盈止损", "打开失败，请稍后重试");
        }
    }
}

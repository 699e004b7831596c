using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.CompositeControl.Trade.ConditionOrders;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.PositionWidget;

/// <summary>
/// What the conditional-order entry of a position row's "more" menu opens: an ordinary condition
/// order on the position's contract, or a profit-or-loss (stop) order on the position.
/// </summary>
internal enum ConditionalOrderSubscriptionType
{
    Ordinary,
    ProfitOrLoss,
}

/// <summary>Texts of the position row operations and their "more" menu.</summary>
internal static class TradeListConditionalOrderTexts
{
    internal const string ReversePosition = "反手";
    internal const string Exercise = "行权";
    internal const string ConditionalOrder = "条件单";
    internal const string Operations = "操作";
}

public partial class PositionWidget
{
    /// <summary>The row "more" menu that is open now; opening another row's menu closes it.</summary>
    private FxContextMenu? _activeOperationMoreMenu;

    private readonly ConditionalOrderCoordinator _conditionalOrderCoordinator = new();

    /// <summary>
    /// Called when a row "more" menu opens or closes. The menu's own light dismiss closes it and
    /// its submenu on an outside click, so no outside-click listener is kept to be removed.
    /// </summary>
    private void StopOperationSubmenuCloseTracking()
    {
    }

    /// <summary>
    /// Opens the conditional-order editors for one position, after the matching condition-order
    /// signing (condition order or stop order) has passed.
    /// </summary>
    private sealed class ConditionalOrderCoordinator
    {
        internal async Task OpenForPositionAsync(
            BrokerAccount account,
            PositionInfo position,
            ConditionalOrderSubscriptionType subscriptionType,
            PositionWidget owner,
            Window? hostWindow)
        {
            try
            {
                var host = hostWindow ?? TopLevel.GetTopLevel(owner) as Window;
                if (account is null || position is null || host is null)
                {
                    return;
                }

                var isProfitOrLoss = subscriptionType == ConditionalOrderSubscriptionType.ProfitOrLoss;
                var signService = ServiceLocator.TryGetService<IConditionSignService>();
                if (signService != null)
                {
                    var signResult = await signService
                        .EnsureSignedAsync(isProfitOrLoss ? ConditionSignScene.StopOrder : ConditionSignScene.ConditionOrder, account)
                        .ConfigureAwait(true);
                    if (signResult is { IsError: true })
                    {
                        // ErrorNo -10 (the user cancelled signing) ends silently.
                        if (signResult.ErrorNo != -10)
                        {
                            TradeOperationHelper.ShowErrorToast(TradeListConditionalOrderTexts.ConditionalOrder, signResult.ErrorMsg);
                        }
                        return;
                    }
                }

                if (isProfitOrLoss)
                {
                    new StopOrderEditWindow(owner.ToSnapshot(position), null, owner.FreezeAllPositions()).ShowDetachedModeless(host);
                    return;
                }

                new ConditionOrderEditWindow(account, new Code_F(position.Symbol, position.Exchange), null, false)
                    .ShowDetachedModeless(host);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[PositionWidget] 打开条件单弹窗失败：{ex}");
                TradeOperationHelper.ShowErrorToast(TradeListConditionalOrderTexts.ConditionalOrder, "打开失败，请稍后重试");
            }
        }
    }
}

/*
 * Pure predicates for the position subscription lifecycle. They decide whether a position update
 * applies, whether to reconcile, auto-select or clear after login changes. Account identity is
 * always BrokerAccount.Equals, and a null on either side never counts as a match.
 */
using GalvaRia.Model;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 极简应用持仓订阅生命周期判定。消息事实不变化时禁止触发重订阅。
/// </summary>
public static class MiniAssistPositionRefreshPolicy
{
    /// <summary>
    /// 持仓更新必须完整匹配当前交易账户身份。
    /// 旧认证身份和适配器 LoginId 可合法不同，不能退化为只比较适配器名称。
    /// </summary>
    public static bool ShouldApplyPositionUpdate(
        BrokerAccount? updatedAccount,
        BrokerAccount? currentAccount)
    {
        return IsSameTradeAccount(updatedAccount, currentAccount);
    }

    public static bool ShouldAutoSelectAfterAccountLoginChanged(
        BrokerAccount? selectedAccount,
        BrokerAccount? changedAccount,
        bool isAdd)
    {
        // Auto-select only when an account was added and nothing is selected yet.
        return isAdd && selectedAccount is null && changedAccount is not null;
    }

    public static bool ShouldReconcileAfterForeignPositionUpdate(
        BrokerAccount? updatedAccount,
        BrokerAccount? currentAccount)
    {
        // An update for some account while none is current triggers reconciliation instead of
        // being applied.
        return updatedAccount is not null && currentAccount is null;
    }

    public static bool ShouldClearAfterAccountLoginChanged(
        BrokerAccount? changedAccount,
        BrokerAccount? selectedAccount,
        bool isAdd)
    {
        // Clear only when the removed account is the selected one; additions never clear.
        return !isAdd && IsSameTradeAccount(changedAccount, selectedAccount);
    }

    private static bool IsSameTradeAccount(BrokerAccount? left, BrokerAccount? right)
    {
        return left is not null && right is not null && left.Equals(right);
    }
}

/*
 * Fans one condition-order template out to several accounts. Each account is prechecked and gets
 * its own cloned command, and the create calls run concurrently before being awaited one by one,
 * with every outcome collected into one result. If at least one account succeeds, a new parent id
 * is registered in the store under the request's group, and each successful order number is bound
 * to it as a child. Pause, start and cancel look the parent up by id and repeat the same
 * dispatch-then-await pattern over its children. The query and removal methods pass straight
 * through to the store.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.TradeCenter.ConditionOrders;

/// <summary>
/// 多账户条件单管理器：把一份条件单模板克隆并发下发到多个账户，并维护父-子单归组。
/// 按"组号 → 父单 → 子单"分级查询并复用逐账户操作。
/// 实现 <see cref="IMultiCondiOrderManagerService"/>。
/// </summary>
public sealed class MultiCondiOrderManager : IMultiCondiOrderManagerService
{
    /// <summary>
    /// The op service is dereferenced with ! in create and in the three child operations. The
    /// switch service is null-checked: without it, the support precheck is skipped, and child
    /// operations find no accounts, so every child fails as unavailable.
    /// </summary>
    private readonly ICondiOrderOpService?     _opService;
    private readonly IConditionSwitchService?  _switchService;
    private readonly CondiParentOrderStore     _store;

    /// <summary>生产构造：自建父-子单存储（纯内存）。</summary>
    public MultiCondiOrderManager(ICondiOrderOpService opService, IConditionSwitchService switchService) : this(opService, switchService, new CondiParentOrderStore())
    {
    }

    /// <summary>内部构造：注入父-子单存储。store 为内部类型，仅同程序集可见。</summary>
    internal MultiCondiOrderManager(ICondiOrderOpService opService, IConditionSwitchService switchService, CondiParentOrderStore store)
    {
        _opService = opService;
        _switchService = switchService;
        _store = store;
    }

    ///<inheritdoc/>
    public async Task<MultiCondiOrderResult> CreateAsync(MultiCondiOrderRequest request, CancellationToken cancellationToken = default)
    {
        MultiCondiOrderResult result = new MultiCondiOrderResult();
        // A null request, a missing template or an empty account list returns an empty result with
        // no parent id, and nothing is stored.
        if (request?.Template == null || request.Accounts == null || request.Accounts.Count == 0)
        {
            return result;
        }

        // The N format gives 32 hex digits without hyphens. This id is cleared again below if no
        // account succeeds.
        result.ParentOrderId = Guid.NewGuid().ToString("N");

        // 为每个账户克隆独立指令并发下发，记录 (账户, 发送任务)，便于事后定位每个子单结果。
        // 先发同步预检（账户空/不支持），异步部分并发发出、统一 await。
        var create = new List<(BrokerAccount account, Task<ResultInfo<CondiOrderInfo>> task)>();
        foreach (BrokerAccount account in request.Accounts)
        {
            // Cancellation is checked before each dispatch. When this throws, create calls already
            // started for earlier accounts are not awaited here.
            cancellationToken.ThrowIfCancellationRequested();

            string? check = CheckAccount(account, request.Template);
            if (check != null)
            {
                // Precheck failures get an empty order number and error -1, and they never reach
                // the op service.
                AddFailure(result, account, string.Empty, -1, check);
                continue;
            }

            CondiOrderCommand command = CloneForAccount(request.Template, account);
            // Starting every call before awaiting any lets all creates run at once. Because of
            // this, precheck failures appear in Results ahead of the dispatched accounts, which
            // follow in request order.
            create.Add((account, _opService!.CreateAsync(command, cancellationToken)));
        }

        foreach ((BrokerAccount account, Task<ResultInfo<CondiOrderInfo>> task) in create)
        {
            ResultInfo<CondiOrderInfo>? resultInfo;
            try
            {
                // A faulted task is logged and recorded as that account's failure, so one
                // exception does not stop the remaining results from being collected.
                resultInfo = await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogHelper.Trade.LogError($"[MultiCondiOrderManager] 账户创建条件单异常：{e}");
                AddFailure(result, account, string.Empty, -1, "创建异常，请稍后重试");
                continue;
            }

            if (resultInfo == null || resultInfo.IsError)
            {
                // A null result fails with -1. A zero ErrorNo on an error result is also turned
                // into -1 by AddFailure.
                AddFailure(result, account, string.Empty, resultInfo?.ErrorNo ?? -1, resultInfo?.ErrorMsg ?? "创建失败");
                continue;
            }

            // A success without data still counts and is stored with an empty order number.
            string orderNo = resultInfo.Data?.OrderNo ?? string.Empty;
            AddSuccess(result, account, orderNo);
        }

        // For example, with three accounts where one fails the precheck and two succeed, the
        // parent is stored with two children. If all three fail, the parent id is cleared and the
        // store is left untouched.
        if (result.SucceededCount > 0)
        {
            // 注册 parent order + 按父单号绑定子单关系
            _store.AddParentOrder(result.ParentOrderId, request.GroupId);
            foreach (MultiCondiAccountResult success in result.Results.Where(r => r.Succeeded))
            {
                _store.AddChildOrder(result.ParentOrderId, success.Account, success.OrderNo);
            }
        }
        else
        {
            result.ParentOrderId = string.Empty;
        }
        return result;
    }

    ///<inheritdoc/>
    public Task<MultiCondiOrderResult> PauseAsync(string parentOrderId, CancellationToken cancellationToken = default) => ExecuteOnChildrenAsync(parentOrderId, _opService!.PauseAsync, cancellationToken);

    ///<inheritdoc/>
    public Task<MultiCondiOrderResult> StartAsync(string parentOrderId, CancellationToken cancellationToken = default) => ExecuteOnChildrenAsync(parentOrderId, _opService!.StartAsync, cancellationToken);

    ///<inheritdoc/>
    public Task<MultiCondiOrderResult> CancelAsync(string parentOrderId, CancellationToken cancellationToken = default) => ExecuteOnChildrenAsync(parentOrderId, _opService!.CancelAsync, cancellationToken);

    ///<inheritdoc/>
    public CondiParentOrder? GetParentOrder(string orderNo, string groupId = "")
    {
        return _store.FindByOrderNo(orderNo, groupId);
    }

    ///<inheritdoc/>
    public CondiParentOrder? GetParentOrderById(string parentOrderId)
    {
        return _store.FindById(parentOrderId);
    }

    ///<inheritdoc/>
    public IReadOnlyList<CondiParentOrder> GetParentOrders(string groupId)
    {
        return _store.FindByGroup(groupId);
    }

    ///<inheritdoc/>
    public void BindOrder(string parentOrderId, BrokerAccount account, string orderNo)
    {
        _store.AddChildOrder(parentOrderId, account, orderNo);
    }

    ///<inheritdoc/>
    public void RemoveAccount(BrokerAccount account, string groupId)
    {
        _store.RemoveAccount(account, groupId);
    }

    ///<inheritdoc/>
    public void RemoveGroup(string groupId)
    {
        _store.RemoveGroup(groupId);
    }

    /// <summary>对父子单的全部子单并发执行同一操作，归并结果。</summary>
    private async Task<MultiCondiOrderResult> ExecuteOnChildrenAsync(string parentOrderId, Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> action, CancellationToken cancellationToken)
    {
        // A null id is reported back as an empty string.
        MultiCondiOrderResult result = new MultiCondiOrderResult { ParentOrderId = parentOrderId ?? string.Empty };

        CondiParentOrder? parent = _store.FindById(parentOrderId);
        // An unknown parent, or one with no children, yields a result with no successes and no
        // failures.
        if (parent == null || parent.ChildOrderNos.Count == 0)
        {
            return result;
        }

        // Accounts are resolved again from the switch service's current supported list rather than
        // taken from the store.
        IReadOnlyList<BrokerAccount> accounts = _switchService?.GetSupportCondiOrders() ?? Array.Empty<BrokerAccount>();
        var dispatched = new List<(BrokerAccount account, string orderNo, Task<ResultInfo> task)>();
        foreach (var child in parent.ChildOrderNos)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Child keys are account ids, matched ordinally against AccountID. The first match is
            // used.
            BrokerAccount? account = accounts.FirstOrDefault(a => string.Equals(a.AccountID, child.Key, StringComparison.Ordinal));
            if (account == null)
            {
                // This failure has no account object. The missing account id appears only in the
                // message.
                AddFailure(result, null, child.Value, -1, $"账户 {child.Key} 当前不可用");
                continue;
            }
            // The action receives the matched account, the child's order number and the token.
            // Like creation, every call starts before any is awaited.
            dispatched.Add((account, child.Value, action(account, child.Value, cancellationToken)));
        }

        foreach (var item in dispatched)
        {
            BrokerAccount account = item.account;
            string orderNo = item.orderNo;
            Task<ResultInfo> task = item.task;
            ResultInfo? resultInfo;
            try
            {
                // An exception is logged and recorded as a failure for this child, and the loop
                // continues with the rest.
                resultInfo = await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                LogHelper.Trade.LogError($"[MultiCondiOrderManager] 账户条件单操作异常：{e}");
                AddFailure(result, account, orderNo, -1, "操作异常，请稍后重试");
                continue;
            }

            if (resultInfo == null || resultInfo.IsError)
            {
                AddFailure(result, account, orderNo, resultInfo?.ErrorNo ?? -1, resultInfo?.ErrorMsg ?? "操作失败");
                continue;
            }
            AddSuccess(result, account, orderNo);
        }

        return result;
    }

    /// <summary>账户级前置校验：账户存在且通过条件交易开关。用于克隆前预检。</summary>
    private string? CheckAccount(BrokerAccount account, CondiOrderCommand template)
    {
        if (account == null)
        {
            return "账户信息缺失";
        }
        if (_switchService == null)
        {
            return null;
        }
        // Only the template symbol is used here. The exchange is always NONE, whatever the
        // template's ExchangeId is.
        Code_F code = new Code_F(template.Symbol ?? string.Empty, Exchange_F.NONE);
        if (!_switchService.SupportCreate(account, code))
        {
            return "该账户不支持条件单";
        }
        return null;
    }

    /// <summary>把模板克隆为账户级指令（深拷贝 Condition，避免跨账户共享状态）。</summary>
    private static CondiOrderCommand CloneForAccount(CondiOrderCommand template, BrokerAccount account)
    {
        // Every template field is copied except Account, which is replaced. Condition gets a fresh
        // object and the other values are assigned as they are.
        return new CondiOrderCommand
        {
            Account = account,
            Symbol = template.Symbol,
            ExchangeId = template.ExchangeId,
            Condition = CloneCondition(template.Condition),
            Side = template.Side,
            Offset = template.Offset,
            OrderType = template.OrderType,
            OrderPrice = template.OrderPrice,
            Volume = template.Volume,
            ValidDays = template.ValidDays,
            IsOption = template.IsOption,
            SlidePriceType = template.SlidePriceType,
            SlideValue = template.SlideValue,
        };
    }

    private static ConditionDraft? CloneCondition(ConditionDraft? source)
    {
        if (source == null)
        {
            return null;
        }
        // Each account gets its own draft instance, so editing one command's condition does not
        // affect another command or the template.
        return new ConditionDraft
        {
            Symbol = source.Symbol,
            Type = source.Type,
            Value = source.Value,
            IsGreaterOrEqual = source.IsGreaterOrEqual,
            AddedValue = source.AddedValue,
            AddedIsGreaterOrEqual = source.AddedIsGreaterOrEqual,
            PriceLimitUnit = source.PriceLimitUnit,
            OrderType = source.OrderType,
            Side = source.Side,
        };
    }

    private static void AddSuccess(MultiCondiOrderResult result, BrokerAccount account, string orderNo)
    {
        result.Results.Add(new MultiCondiAccountResult { Account = account, OrderNo = orderNo });
        // SucceededCount changes only here, so it always equals the number of success entries.
        result.SucceededCount++;
    }

    private static void AddFailure(MultiCondiOrderResult result, BrokerAccount? account, string orderNo, int errorNo, string errorMsg)
    {
        // Failures are added to both Results and Failures, so Results holds every outcome, whether
        // it succeeded or failed.
        var item = new MultiCondiAccountResult { Account = account, OrderNo = orderNo, ErrorNo = errorNo == 0 ? -1 : errorNo, ErrorMsg = errorMsg };
        result.Results.Add(item);
        result.Failures.Add(item);
    }
}

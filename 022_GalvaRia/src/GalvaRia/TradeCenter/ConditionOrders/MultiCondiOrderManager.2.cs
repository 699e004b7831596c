/*
 * Manages grouped conditional orders that fan one template out across several broker accounts.
 * CreateAsync checks each account, builds a per-account copy of the template, starts every child
 * create before awaiting any, then gathers per-account outcomes into one result and records the
 * parent and its successful children in the store. Pause, start and cancel look up a parent's
 * children in the store, resolve each child's account from the switch service's supported list,
 * and run the matching operation the same way. Query and maintenance calls pass straight to the
 * store, which is the only state kept between calls.
 */
using App.ConditionalOrder;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.TradeCenter.ConditionOrders;

/// <summary>
/// 账户维度分组条件单管理器。
/// </summary>
public sealed class MultiCondiOrderManager : IMultiCondiOrderManagerService
{
    /// <summary>
    /// Performs the per-account create, pause, start and cancel calls for single conditional
    /// orders.
    /// </summary>
    private readonly ICondiOrderOpService       _opService;
    /// <summary>
    /// Decides which accounts may create conditional orders and supplies the account objects for
    /// later operations; the code allows it to be null.
    /// </summary>
    private readonly IConditionSwitchService    _switchService;
    /// <summary>
    /// Holds parent orders, their group, and the account-to-child-order links used by every query
    /// and batch operation.
    /// </summary>
    private readonly ParentOrderStore            _store;

    /// <summary>
    /// The public constructor gives each manager its own new store.
    /// </summary>
    public MultiCondiOrderManager(
        ICondiOrderOpService    opService,
        IConditionSwitchService switchService)
        : this(opService, switchService, new ParentOrderStore())
    {
    }

    /// <summary>
    /// Lets the caller supply the store, so an existing store can be shared.
    /// </summary>
    internal MultiCondiOrderManager(
        ICondiOrderOpService    opService,
        IConditionSwitchService switchService,
        ParentOrderStore        store)
    {
        _opService     = opService;
        _switchService = switchService;
        _store         = store;
    }

    // ================================================================
    //  批量创建
    // ================================================================

    public async Task<MultiCondiOrderResult> CreateAsync(
        MultiCondiOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        var result = new MultiCondiOrderResult();

        // A null template or an empty account list returns a result with no parent ID assigned and
        // nothing stored.
        if (request?.Template == null || request.Accounts == null || request.Accounts.Count == 0)
            return result;

        // 1. 生成父单 ID
        result.ParentOrderId = Guid.NewGuid().ToString("N");

        // 2. 并发创建
        var tasks = new List<(BrokerAccount Account, Task<ResultInfo<CondiOrderInfo>> Task)>();

        foreach (var account in request.Accounts)
        {
            // If cancellation fires here the method throws, and tasks already started are neither
            // awaited nor recorded.
            cancellationToken.ThrowIfCancellationRequested();

            // 前置检查：账户必须支持条件单
            var supportError = CheckAccountSupport(account, request.Template);
            if (supportError != null)
            {
                // A rejected account fails with an empty order number and error -1 and never
                // reaches the op service.
                AddFailure(result, account, string.Empty, -1, supportError);
                continue;
            }

            var command = BuildCommand(request.Template, account);
            // Each create is started before any is awaited, so the calls can overlap; the tuple
            // keeps the account to report against.
            tasks.Add((account, _opService.CreateAsync(command, cancellationToken)));
        }

        // 3. 等待所有子单完成
        foreach (var (account, task) in tasks)
        {
            // 兜底：避免中断异常打断整批创建流程
            ResultInfo<CondiOrderInfo> childResult;
            // Any exception, including cancellation surfacing through the task, becomes a failure
            // for that account instead of ending the batch.
            try
            {
                childResult = await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[MultiCondiOrderManager] 账户创建条件单异常：{ex}");
                AddFailure(result, account, string.Empty, -1, "创建异常，请稍后重试");
                continue;
            }

            // A null result or IsError counts as failure; an ErrorNo of 0 is stored as -1 by
            // AddFailure.
            if (childResult == null || childResult.IsError)
            {
                AddFailure(result, account,
                    string.Empty,
                    childResult?.ErrorNo ?? -1,
                    childResult?.ErrorMsg ?? "创建失败");
            }
            else
            {
                // A success with no Data still counts and is linked with an empty order number.
                var childOrderNo = childResult.Data?.OrderNo ?? string.Empty;
                AddSuccess(result, account, childOrderNo);
            }
        }

        // 4. 写入内存并建立反向索引
        if (result.SucceededCount > 0)
        {
            // The parent is stored only when at least one child succeeded, e.g. 3 accounts with 1
            // success stores the parent with one link; otherwise the generated ID is cleared to
            // empty and the store is untouched.
            _store.AddParentOrder(result.ParentOrderId, request.GroupId);
            foreach (var item in result.Results.Where(r => r.Succeeded))
            {
                _store.LinkChildOrder(result.ParentOrderId, item.Account, item.OrderNo);
            }
        }
        else
        {
            // 全部失败，不写入
            result.ParentOrderId = string.Empty;
        }

        return result;
    }

    // ================================================================
    //  暂停 / 启动 / 撤销
    // ================================================================

    public Task<MultiCondiOrderResult> PauseAsync(string parentOrderId, CancellationToken cancellationToken = default)
        => ExecuteOnChildrenAsync(parentOrderId, _opService.PauseAsync, cancellationToken);

    /// <summary>
    /// Start, like pause and cancel, hands the matching op-service method to
    /// ExecuteOnChildrenAsync, so all three share lookup, dispatch and error handling.
    /// </summary>
    public Task<MultiCondiOrderResult> StartAsync(string parentOrderId, CancellationToken cancellationToken = default)
        => ExecuteOnChildrenAsync(parentOrderId, _opService.StartAsync, cancellationToken);

    public Task<MultiCondiOrderResult> CancelAsync(string parentOrderId, CancellationToken cancellationToken = default)
        => ExecuteOnChildrenAsync(parentOrderId, _opService.CancelAsync, cancellationToken);

    // ================================================================
    //  查询与维护
    // ================================================================

    public CondiParentOrder GetParentOrder(string orderNo, string groupId = "")
        => _store.FindByChildOrderNo(orderNo, groupId);

    /// <summary>
    /// Looks up by the parent ID that CreateAsync returns, while GetParentOrder searches by a child
    /// order number within an optional group.
    /// </summary>
    public CondiParentOrder GetParentOrderById(string parentOrderId)
        => _store.FindByParentId(parentOrderId);

    public IReadOnlyList<CondiParentOrder> GetParentOrders(string groupId)
        => _store.GetParentOrdersByGroup(groupId);

    /// <summary>
    /// Adds one account's child order number to a parent, the same store call CreateAsync makes for
    /// each success.
    /// </summary>
    public void BindOrder(string parentOrderId, BrokerAccount account, string orderNo)
        => _store.LinkChildOrder(parentOrderId, account, orderNo);

    public void RemoveAccount(BrokerAccount account, string groupId)
        => _store.UnlinkAccount(account, groupId);

    public void RemoveGroup(string groupId)
        => _store.RemoveGroup(groupId);

    // ================================================================
    //  内部实现
    // ================================================================

    private async Task<MultiCondiOrderResult> ExecuteOnChildrenAsync(
        string parentOrderId,
        Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> executor,
        CancellationToken cancellationToken)
    {
        // The result echoes the requested parent ID, empty for null, even when nothing is found.
        var result = new MultiCondiOrderResult
        {
            ParentOrderId = parentOrderId ?? string.Empty
        };

        var parent = _store.FindByParentId(parentOrderId);
        // An unknown parent or one with no children returns that result with no entries and zero
        // successes.
        if (parent == null || parent.ChildOrderNos.Count == 0)
            return result;

        // Without a switch service the supported list is empty, so every child below is reported
        // unavailable.
        var supported = _switchService?.GetSupportCondiOrders() ?? Array.Empty<BrokerAccount>();

        var tasks = new List<(BrokerAccount Account, string OrderNo, Task<ResultInfo> Task)>();

        // Children are keyed by account ID, with the child order number as the value.
        foreach (var kv in parent.ChildOrderNos)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The account object is resolved from the supported list by exact, case-sensitive ID
            // match.
            var account = supported.FirstOrDefault(a =>
                string.Equals(a.AccountID, kv.Key, StringComparison.Ordinal));
            if (account == null)
            {
                // An account no longer in the supported list fails with a null Account but keeps
                // its order number, so the child can still be identified.
                AddFailure(result, null, kv.Value, -1, $"账户 {kv.Key} 当前不可用");
                continue;
            }

            // The executor gets the resolved account, the child order number and the token; every
            // operation starts before any is awaited.
            tasks.Add((account, kv.Value, executor(account, kv.Value, cancellationToken)));
        }

        foreach (var t in tasks)
        {
            ResultInfo res;
            // As in CreateAsync, an exception becomes a failure for that child only, so the
            // remaining children are still collected.
            try
            {
                res = await t.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[MultiCondiOrderManager] 账户条件单操作异常：{ex}");
                AddFailure(result, t.Account, t.OrderNo, -1, "操作异常，请稍后重试");
                continue;
            }

            if (res == null || res.IsError)
                AddFailure(result, t.Account, t.OrderNo, res?.ErrorNo ?? -1, res?.ErrorMsg ?? "操作失败");
            else
                AddSuccess(result, t.Account, t.OrderNo);
        }

        return result;
    }

    /// <summary>
    /// Returns an error message to reject the account, or null to let it through.
    /// </summary>
    private string CheckAccountSupport(BrokerAccount account, CondiOrderCommand template)
    {
        if (account == null) return "账户信息缺失";

        // With no switch service, any non-null account passes.
        if (_switchService == null) return null; // 开关服务未注入时放行

        // Support is checked by symbol; the exchange part of the code is left at its default
        // value.
        var code = new Code_F(template.Symbol ?? string.Empty, default(Exchange_F));
        if (!_switchService.SupportCreate(account, code))
            return "该账户不支持条件单";

        return null;
    }

    /// <summary>
    /// Copies the listed template fields onto a new command bound to one account, so children share
    /// no command object and the template itself is not changed.
    /// </summary>
    private static CondiOrderCommand BuildCommand(CondiOrderCommand template, BrokerAccount account) => new CondiOrderCommand
    {
        Account         = account,
        Symbol          = template.Symbol,
        ExchangeId      = template.ExchangeId,
        Condition       = CloneCondition(template.Condition),
        Side            = template.Side,
        Offset          = template.Offset,
        OrderType       = template.OrderType,
        OrderPrice      = template.OrderPrice,
        Volume          = template.Volume,
        ValidDays       = template.ValidDays,
        IsOption        = template.IsOption,
        SlidePriceType  = template.SlidePriceType,
        SlideValue      = template.SlideValue,
    };

    /// <summary>
    /// Gives each child its own condition object; a null condition stays null and field values are
    /// copied as they are.
    /// </summary>
    private static ConditionDraft CloneCondition(ConditionDraft src)
    {
        if (src == null) return null;
        return new ConditionDraft
        {
            Symbol                = src.Symbol,
            Type                  = src.Type,
            Value                 = src.Value,
            IsGreaterOrEqual      = src.IsGreaterOrEqual,
            AddedValue            = src.AddedValue,
            AddedIsGreaterOrEqual = src.AddedIsGreaterOrEqual,
            PriceLimitUnit        = src.PriceLimitUnit,
            OrderType             = src.OrderType,
            Side                  = src.Side,
        };
    }

    private static void AddSuccess(MultiCondiOrderResult result, BrokerAccount account, string orderNo)
    {
        result.Results.Add(new MultiCondiAccountResult
        {
            Account = account,
            OrderNo = orderNo
        });
        // Only successes raise SucceededCount; failures are counted through the Failures list.
        result.SucceededCount++;
    }

    private static void AddFailure(MultiCondiOrderResult result, BrokerAccount account,
        string orderNo, int errorNo, string errorMsg)
    {
        // An error number of 0 is mapped to -1 so a failure never carries 0, e.g.
        // AddFailure(result, acc, no, 0, msg) stores ErrorNo -1.
        var item = new MultiCondiAccountResult
        {
            Account  = account,
            OrderNo  = orderNo,
            ErrorNo  = errorNo == 0 ? -1 : errorNo,
            ErrorMsg = errorMsg
        };
        // A failure goes into both lists; Results holds every outcome in the order it was
        // recorded.
        result.Results.Add(item);
        result.Failures.Add(item);
    }
}

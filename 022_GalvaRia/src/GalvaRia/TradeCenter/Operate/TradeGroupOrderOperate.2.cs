/*
 * Plans and sends one order across the selected accounts of a trading group. PrepareOrder checks
 * the request, finds the group and its accounts, and requires the main account to be logged in. It
 * then has TradeGroupOrderPlanPolicy split the volume into per-account order arguments. SendOrder
 * starts one send per argument at once, then awaits them in order and collects each account's
 * result. All outside services come through six delegates, set by the private constructor behind
 * Instance or supplied through the public constructor.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.TradeAdapter.Strategy;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.TradeCenter.Operate;

public class TradeGroupOrderOperate : ITradeGroupOrderService
{
    private static readonly Lock @lock = new();

    private static TradeGroupOrderOperate _instance;

    private readonly Func<ITradeGroupService> _groupServiceProvider;
    private readonly Func<ITradeAccountService> _accountServiceProvider;
    private readonly Func<BrokerAccount, MultiSendOrderArg, Task<ResultInfo<string>>> _sendOrder;
    private readonly Func<BrokerAccount, bool> _isLoggedIn;
    private readonly Func<BrokerAccount, List<PositionInfo>> _getPositions;
    private readonly Func<PositionInfo, int, double, OrderType, List<SendOrderArg>> _buildCloseArgs;

    public static TradeGroupOrderOperate Instance
    {
        get
        {
            // The outer check avoids locking after creation. The inner check stops two threads
            // that both saw null from creating two instances.
            if (_instance == null)
            {
                lock (@lock)
                {
                    if (_instance == null)
                    {
                        _instance = new TradeGroupOrderOperate();
                    }
                }
            }

            return _instance;
        }
    }

    private TradeGroupOrderOperate() : this(
        () => ServiceLocator.GetService<ITradeGroupService>(),
        () => ServiceLocator.GetService<ITradeAccountService>(),
        (brokerAccount, arg) =>
            ServiceLocator.GetService<ITradeCallerService>().MultiSendOrder(brokerAccount, arg),
        brokerAccount => TradeCallerManager.Instance.Exists(brokerAccount),
        brokerAccount => DataCenterManger.PositionCenter.Get(brokerAccount),
        (position, quantity, price, orderType) =>
            TradeHelper.Instance.CloseOrderArgs(position, quantity, price, orderType))
    {
    }

    /// <summary>
    /// Lets callers supply each dependency; a null one throws here rather than at first use.
    /// </summary>
    public TradeGroupOrderOperate(
        Func<ITradeGroupService> groupServiceProvider,
        Func<ITradeAccountService> accountServiceProvider,
        Func<BrokerAccount, MultiSendOrderArg, Task<ResultInfo<string>>> sendOrder,
        Func<BrokerAccount, bool> isLoggedIn,
        Func<BrokerAccount, List<PositionInfo>> getPositions,
        Func<PositionInfo, int, double, OrderType, List<SendOrderArg>> buildCloseArgs)
    {
        _groupServiceProvider = groupServiceProvider ?? throw new ArgumentNullException(nameof(groupServiceProvider));
        _accountServiceProvider = accountServiceProvider ?? throw new ArgumentNullException(nameof(accountServiceProvider));
        _sendOrder = sendOrder ?? throw new ArgumentNullException(nameof(sendOrder));
        _isLoggedIn = isLoggedIn ?? throw new ArgumentNullException(nameof(isLoggedIn));
        _getPositions = getPositions ?? throw new ArgumentNullException(nameof(getPositions));
        _buildCloseArgs = buildCloseArgs ?? throw new ArgumentNullException(nameof(buildCloseArgs));
    }

    public Task<ResultInfo<TradeGroupOrderPlan>> PrepareOrder(TradeGroupOrderRequest request)
    {
        // A null request or missing group ID gets the same message as a group that no longer
        // exists.
        if (request == null || string.IsNullOrEmpty(request.GroupID))
        {
            return Fail("该交易组已不存在");
        }

        if (request.Volume <= 0)
        {
            return Fail("下单手数无效");
        }

        // Providers are called on each request, so whatever services are current at that time are
        // used.
        var groupService = _groupServiceProvider();
        var accountService = _accountServiceProvider();
        var group = groupService.GetGroups()?.Find(item => item.GroupID == request.GroupID);
        if (group == null)
        {
            return Fail("该交易组已不存在");
        }

        var selectedAccounts = accountService.GetAccounts(group, true, true);
        if (selectedAccounts == null || selectedAccounts.Count == 0)
        {
            return Fail("该交易组中无选中的账户");
        }

        // The first account from a second query, with null as the first flag, is treated as the
        // main account that must be logged in.
        var broker = accountService.GetAccounts(group, null, true)?.FirstOrDefault();
        if (broker?.BrokerAccount == null)
        {
            return Fail("该交易组中无选中的账户");
        }

        if (!_isLoggedIn(broker.BrokerAccount))
        {
            return Fail($"主账户{broker.BrokerAccount}未登录，请先登录或更改主账户");
        }

        // Each account's quantity comes from the group service for the requested volume. Close
        // arguments use the request's price and order type.
        var plan = TradeGroupOrderPlanPolicy.BuildPlan(
            request,
            selectedAccounts,
            account => groupService.GetOrderQuantity(group, request.Volume, account),
            _getPositions,
            (position, quantity) => _buildCloseArgs(position, quantity, request.Price, request.OrderType));
        // An empty plan fails, with a message that depends on whether the request closes
        // positions.
        if (plan.AccountOrders.Count == 0)
        {
            return Fail(request.IsClose ? "平仓手数不足" : "该交易组按当前分仓策略换算后无账户可下单");
        }

        return Task.FromResult(new ResultInfo<TradeGroupOrderPlan>(0, "OK", plan));
    }

    public async Task<TradeGroupOrderResult> SendOrder(TradeGroupOrderPlan plan)
    {
        var result = new TradeGroupOrderResult();
        // An empty or null plan returns a result with no entries and no failures.
        if (plan?.AccountOrders == null || plan.AccountOrders.Count == 0)
        {
            return result;
        }

        // Close legs share one parent order and all other legs share another, both tagged with the
        // group ID.
        var groupParent = new ParentOrder { GroupID = plan.GroupID };
        var closeParent = new ParentOrder { GroupID = plan.GroupID };
        var invokes = new List<(BrokerAccount Account, Task<ResultInfo<string>> Task)>();
        foreach (var group in plan.AccountOrders)
        {
            if (group?.BrokerAccount == null || group.OrderArgs == null)
            {
                continue;
            }

            foreach (var orderArg in group.OrderArgs)
            {
                if (orderArg == null)
                {
                    continue;
                }

                var multi = new MultiSendOrderArg
                {
                    BrokerAccount = group.BrokerAccount,
                    SendOrderArg = orderArg,
                    ParentOrder = orderArg.Offset == Offset.CLOSE ? closeParent : groupParent
                };
                // Sends are started here without awaiting, so they run at the same time.
                invokes.Add((group.BrokerAccount, _sendOrder(group.BrokerAccount, multi)));
            }
        }

        // Sends are awaited in start order. A send that throws becomes an ErrorNo -1 result with
        // the exception message, so the remaining results are still collected.
        foreach (var invoke in invokes)
        {
            ResultInfo<string> invokeResult;
            try
            {
                invokeResult = await invoke.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("Group Strategy SendOrder Error: " + invoke.Account.AccountID + " " + ex);
                invokeResult = new ResultInfo<string>(-1, ex.Message, null);
            }

            // A send that returns null is recorded as a failure.
            invokeResult ??= new ResultInfo<string>(-1, "下单无返回", null);
            var accountResult = new TradeGroupOrderAccountResult
            {
                BrokerAccount = invoke.Account,
                Result = invokeResult
            };
            result.Results.Add(accountResult);
            // Results holds every send and Failures only those with nonzero ErrorNo. An account
            // with two order arguments appears twice.
            if (invokeResult.ErrorNo != 0)
            {
                result.Failures.Add(accountResult);
                LogHelper.Trade.LogError("Group Strategy SendOrder Error: " + invoke.Account.AccountID + " " + invokeResult.ErrorMsg);
            }
        }

        return result;
    }

    /// <summary>
    /// Wrapped in a completed task so failures match PrepareOrder's Task return type.
    /// </summary>
    private static Task<ResultInfo<TradeGroupOrderPlan>> Fail(string message)
    {
        return Task.FromResult(new ResultInfo<TradeGroupOrderPlan>(-1, message, null));
    }
}

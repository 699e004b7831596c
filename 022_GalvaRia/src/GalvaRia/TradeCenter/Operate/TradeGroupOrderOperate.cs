/*
 * Turns a trade group order request into a per-account plan and then sends it. PrepareOrder checks
 * the request, the group, its selected accounts and the login of the group's primary account, then
 * lets TradeGroupOrderPlanPolicy.BuildPlan compute each account's order arguments. SendOrder
 * starts every order in the plan first and only then collects the results. Dependencies arrive as
 * delegates: the private constructor resolves them from the service locator and managers, and the
 * public one takes them from the caller.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.TradeCenter.Operate
{
    public class TradeGroupOrderOperate : ITradeGroupOrderService
    {
        private static readonly object _instanceLock = new object();
        private static TradeGroupOrderOperate _instance;

        public static TradeGroupOrderOperate Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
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

        /// <summary>
        /// The service providers are called on each PrepareOrder, so the services are resolved at
        /// use time, not at construction.
        /// </summary>
        private readonly Func<ITradeGroupService> _groupServiceProvider;
        private readonly Func<ITradeAccountService> _accountServiceProvider;
        private readonly Func<BrokerAccount, MultiSendOrderArg, Task<ResultInfo<string>>> _sendOrder;
        private readonly Func<BrokerAccount, bool> _isLoggedIn;
        private readonly Func<BrokerAccount, List<PositionInfo>> _getPositions;
        private readonly Func<PositionInfo, int, double, OrderType, List<SendOrderArg>> _buildCloseArgs;

        private TradeGroupOrderOperate() : this(
            () => ServiceLocator.GetService<ITradeGroupService>(),
            () => ServiceLocator.GetService<ITradeAccountService>(),
            (account, arg) => ServiceLocator.GetService<ITradeCallerService>().MultiSendOrder(account, arg),
            account => TradeCallerManager.Instance.Exists(account),
            account => DataCenterManger.PositionCenter.Get(account),
            (position, volume, price, orderType) => TradeHelper.Instance.CloseOrderArgs(position, volume, price, orderType))
        {
        }

        public TradeGroupOrderOperate(
            Func<ITradeGroupService> groupServiceProvider,
            Func<ITradeAccountService> accountServiceProvider,
            Func<BrokerAccount, MultiSendOrderArg, Task<ResultInfo<string>>> sendOrder,
            Func<BrokerAccount, bool> isLoggedIn,
            Func<BrokerAccount, List<PositionInfo>> getPositions,
            Func<PositionInfo, int, double, OrderType, List<SendOrderArg>> buildCloseArgs)
        {
            // Every delegate is required; a null one throws ArgumentNullException at construction.
            _groupServiceProvider = groupServiceProvider ?? throw new ArgumentNullException(nameof(groupServiceProvider));
            _accountServiceProvider = accountServiceProvider ?? throw new ArgumentNullException(nameof(accountServiceProvider));
            _sendOrder = sendOrder ?? throw new ArgumentNullException(nameof(sendOrder));
            _isLoggedIn = isLoggedIn ?? throw new ArgumentNullException(nameof(isLoggedIn));
            _getPositions = getPositions ?? throw new ArgumentNullException(nameof(getPositions));
            _buildCloseArgs = buildCloseArgs ?? throw new ArgumentNullException(nameof(buildCloseArgs));
        }

        public Task<ResultInfo<TradeGroupOrderPlan>> PrepareOrder(TradeGroupOrderRequest request)
        {
            // Each failure comes back as a completed result with code -1 and no plan, not as an
            // exception.
            if (request is null || string.IsNullOrEmpty(request.GroupID))
            {
                return Fail("该交易组已不存在");
            }
            if (request.Volume <= 0)
            {
                return Fail("下单手数无效");
            }

            var groupService = _groupServiceProvider();
            var accountService = _accountServiceProvider();
            var groups = groupService.GetGroups();
            var group = groups?.Find(x => x.GroupID == request.GroupID);
            if (group is null)
            {
                return Fail("该交易组已不存在");
            }

            var accounts = accountService.GetAccounts(group, true, true);
            if (accounts is null || accounts.Count == 0)
            {
                return Fail("该交易组中无选中的账户");
            }

            // The primary account is the first entry of a separate GetAccounts(group, null, true)
            // call, not of the list being planned. It must be logged in before any planning
            // happens.
            var allAccounts = accountService.GetAccounts(group, null, true);
            var primaryAccount = allAccounts?.FirstOrDefault();
            if (primaryAccount?.BrokerAccount is null)
            {
                return Fail("该交易组中无选中的账户");
            }
            if (!_isLoggedIn(primaryAccount.BrokerAccount))
            {
                return Fail($"主账户{primaryAccount.BrokerAccount}未登录，请先登录或更改主账户");
            }

            // The planner gets the per-account quantity from the group service for the requested
            // volume and the account's positions. It also gets a close-argument builder with the
            // request's price and order type already bound.
            var plan = TradeGroupOrderPlanPolicy.BuildPlan(
                request,
                accounts,
                account => groupService.GetOrderQuantity(group, request.Volume, account),
                _getPositions,
                (position, volume) => _buildCloseArgs(position, volume, request.Price, request.OrderType));
            // An empty plan fails, and IsClose picks the message: insufficient close volume for a
            // close, otherwise no account left after the group's allocation.
            if (plan.AccountOrders.Count == 0)
            {
                return Fail(request.IsClose
                    ? "平仓手数不足"
                    : "该交易组按当前分仓策略换算后无账户可下单");
            }

            return Task.FromResult(new ResultInfo<TradeGroupOrderPlan>(0, "OK", plan));
        }

        public async Task<TradeGroupOrderResult> SendOrder(TradeGroupOrderPlan plan)
        {
            var result = new TradeGroupOrderResult();
            // A null or empty plan returns an empty result without sending anything.
            if (plan?.AccountOrders is null || plan.AccountOrders.Count == 0)
            {
                return result;
            }

            // Two parent orders are shared by the whole send. Every close-offset argument
            // references close and every other argument references open, so all orders of the same
            // offset fall under one parent.
            var open = new ParentOrder() { GroupID = plan.GroupID };
            var close = new ParentOrder() { GroupID = plan.GroupID };
            var pending = new List<(BrokerAccount account, Task<ResultInfo<string>> task)>();
            foreach (var accountOrder in plan.AccountOrders)
            {
                if (accountOrder?.BrokerAccount is null || accountOrder.OrderArgs is null)
                {
                    continue;
                }
                foreach (var orderArg in accountOrder.OrderArgs)
                {
                    if (orderArg is null)
                    {
                        continue;
                    }
                    var multiOrder = new MultiSendOrderArg()
                    {
                        BrokerAccount = accountOrder.BrokerAccount,
                        SendOrderArg = orderArg,
                        ParentOrder = orderArg.Offset == Offset.Close ? close : open,
                    };
                    // Each send is started here and not awaited, so all orders are in flight
                    // before the first result is read.
                    pending.Add((accountOrder.BrokerAccount, _sendOrder(accountOrder.BrokerAccount, multiOrder)));
                }
            }

            // Results are awaited in start order, one entry per order argument, so an account with
            // several arguments appears several times.
            foreach (var item in pending)
            {
                var account = item.account;
                ResultInfo<string> orderResult;
                // A send that throws becomes a -1 result carrying the exception message, and a
                // null result also becomes -1. Every started order therefore yields exactly one
                // entry in Results.
                try
                {
                    orderResult = await item.task.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError("Group Strategy SendOrder Error: " + account.AccountID + " " + ex);
                    orderResult = new ResultInfo<string>(-1, ex.Message, null);
                }
                orderResult ??= new ResultInfo<string>(-1, "下单无返回", null);
                var accountResult = new TradeGroupOrderAccountResult()
                {
                    BrokerAccount = account,
                    Result = orderResult,
                };
                result.Results.Add(accountResult);
                // Any nonzero ErrorNo counts as a failure, and that entry is also added to
                // Failures and logged.
                if (orderResult.ErrorNo != 0)
                {
                    result.Failures.Add(accountResult);
                    LogHelper.Trade.LogError("Group Strategy SendOrder Error: " + account.AccountID + " " + orderResult.ErrorMsg);
                }
            }
            return result;
        }

        private static Task<ResultInfo<TradeGroupOrderPlan>> Fail(string message)
        {
            return Task.FromResult(new ResultInfo<TradeGroupOrderPlan>(-1, message, null));
        }
    }
}

/*
 * Runs the conditional-order workflow for a trading client. Commands are validated, turned into
 * protocol arguments and sent through the request service. Returned snapshots are mapped into
 * CondiOrderInfo and cached per account in a store. The same store is fed from three places:
 * request results, status changes made here, and pushes from the request service (order changes,
 * trigger-price changes, session connect and disconnect). OrdersChanged, OrderChanged and
 * SessionReady tell subscribers when that cache or the session changes. Batch pause, start and
 * cancel reuse the single-order path, with at most three requests in flight at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.ConditionalOrder;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;
using GalvaRia.TradeCenter.StopOrders;

namespace GalvaRia.TradeCenter.ConditionOrders
{
    /// <summary>
    /// 条件单业务聚合服务。
    /// 维护条件单状态；委托 IConditionRequestService 完成请求。
    /// </summary>
    public sealed class CondiOrderOp : ICondiOrderOpService, IDisposable
    {
        /// <summary>
        /// 批量操作同时在飞的请求数上限。
        /// </summary>
        private const int ConditionMaxCount = 3;

        /// <summary>
        /// Subscribed to in the constructor and unsubscribed in Dispose. Every call that reaches
        /// the server goes through this service, and every push arrives from it.
        /// </summary>
        private readonly IConditionRequestService _requestService;
        private readonly ConditionProtocolMapper _mapper;
        private readonly CondiOrderValidator _validator;
        /// <summary>
        /// Per-account cache that the UI reads through GetOrders. Most paths raise OrdersChanged
        /// only when Upsert or Remove returns true, so unchanged data does not cause extra
        /// refreshes.
        /// </summary>
        private readonly CondiOrderStore _store = new();
        /// <summary>
        /// Makes Dispose run its unsubscribe steps only once, even if it is called several times.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 列表刷新完成通知。
        /// </summary>
        private Action<BrokerAccount>? _ordersChanged;

        /// <summary>
        /// 单笔条件单变更通知委托。
        /// </summary>
        private Action<BrokerAccount, CondiOrderInfo>? _orderChanged;

        /// <summary>
        /// 会话就绪通知（登录完成后主动查询触发条件数据）。
        /// </summary>
        private Action<BrokerAccount>? _sessionReady;

        /// <summary>
        /// 构造条件单业务服务（由 IoC 容器注入）。
        /// </summary>
        /// <param name="requestService">条件单协议服务。</param>
        /// <param name="mapper">条件单协议映射器。</param>
        /// <param name="validator">条件单参数校验器。</param>
        public CondiOrderOp(
            IConditionRequestService requestService,
            ConditionProtocolMapper mapper,
            CondiOrderValidator validator)
        {
            _requestService = requestService;
            _mapper = mapper;
            _validator = validator;

            // These subscriptions let the request service reach this instance. Dispose removes
            // exactly these three handlers, so any handler added here must also be removed there.
            _requestService.ConditionOrderChanged += OnConditionOrderChanged;
            _requestService.TriggerPriceChanged += OnTriggerPriceChanged;
            _requestService.Inited += OnInited;
        }

        /// <summary>
        /// 按当前静态 VarietyManager 语义构造默认实例。
        /// </summary>
        public static CondiOrderOp CreateDefault(IConditionRequestService requestService)
        {
            // The mapper and the validator both get the same price-step lookup, so tick-based
            // slide values are checked and converted with one source of truth.
            return new CondiOrderOp(
                requestService,
                new ConditionProtocolMapper(h => GetPriceStep(h)),
                new CondiOrderValidator(h => GetPriceStep(h)));
        }

        /// <summary>
        /// 按品种代码解析后取 VarietyManager.PriceStep（滑价换算用）。
        /// </summary>
        private static double GetPriceStep(string h)
        {
            // Returns 0 instead of throwing when the code is empty, the variety table is not
            // loaded yet, or the variety is unknown.
            if (string.IsNullOrEmpty(h) || VarietyManager.VarietyInfos == null) return 0;
            // The exchange is passed as Unknown, so only the symbol text decides which variety
            // code is looked up.
            var i = new Code_F(h, Exchange_F.Unknown);
            if (!VarietyManager.VarietyInfos.TryGetValue(i.GetVarietyCode(), out var j)) return 0;
            return j.PriceStep;
        }

        /// <summary>
        /// 列表刷新完成通知。
        /// </summary>
        public event Action<BrokerAccount>? OrdersChanged
        {
            add
            {
                // Lock-free add. Read the current delegate, build a new combined one, and publish
                // it with CompareExchange. If another thread replaced the field in between,
                // CompareExchange returns that newer value and the loop retries with it.
                Action<BrokerAccount>? i = _ordersChanged;
                while (true)
                {
                    Action<BrokerAccount>? j = i;
                    Action<BrokerAccount>? k = (Action<BrokerAccount>?)Delegate.Combine(j, value);
                    i = Interlocked.CompareExchange(ref _ordersChanged, k, j);
                    // The cast to object forces a reference comparison. Delegate equality compares
                    // invocation lists, which would not prove that this thread's CompareExchange
                    // actually won.
                    if ((object?)i == j) break;
                }
            }
            remove
            {
                // Same retry loop as add, but with Delegate.Remove. Removing a handler that was
                // never added leaves the delegate unchanged.
                Action<BrokerAccount>? i = _ordersChanged;
                while (true)
                {
                    Action<BrokerAccount>? j = i;
                    Action<BrokerAccount>? k = (Action<BrokerAccount>?)Delegate.Remove(j, value);
                    i = Interlocked.CompareExchange(ref _ordersChanged, k, j);
                    if ((object?)i == j) break;
                }
            }
        }

        /// <summary>
        /// 单笔条件单变更通知。
        /// </summary>
        public event Action<BrokerAccount, CondiOrderInfo>? OrderChanged
        {
            add
            {
                // Same compare-and-swap retry pattern as OrdersChanged, applied to the per-order
                // delegate.
                Action<BrokerAccount, CondiOrderInfo>? i = _orderChanged;
                while (true)
                {
                    Action<BrokerAccount, CondiOrderInfo>? j = i;
                    Action<BrokerAccount, CondiOrderInfo>? k = (Action<BrokerAccount, CondiOrderInfo>?)Delegate.Combine(j, value);
                    i = Interlocked.CompareExchange(ref _orderChanged, k, j);
                    if ((object?)i == j) break;
                }
            }
            remove
            {
                Action<BrokerAccount, CondiOrderInfo>? i = _orderChanged;
                while (true)
                {
                    Action<BrokerAccount, CondiOrderInfo>? j = i;
                    Action<BrokerAccount, CondiOrderInfo>? k = (Action<BrokerAccount, CondiOrderInfo>?)Delegate.Remove(j, value);
                    i = Interlocked.CompareExchange(ref _orderChanged, k, j);
                    if ((object?)i == j) break;
                }
            }
        }

        /// <summary>
        /// 会话就绪通知。
        /// </summary>
        public event Action<BrokerAccount>? SessionReady
        {
            add
            {
                // Same compare-and-swap retry pattern, applied to the session-ready delegate.
                Action<BrokerAccount>? i = _sessionReady;
                while (true)
                {
                    Action<BrokerAccount>? j = i;
                    Action<BrokerAccount>? k = (Action<BrokerAccount>?)Delegate.Combine(j, value);
                    i = Interlocked.CompareExchange(ref _sessionReady, k, j);
                    if ((object?)i == j) break;
                }
            }
            remove
            {
                Action<BrokerAccount>? i = _sessionReady;
                while (true)
                {
                    Action<BrokerAccount>? j = i;
                    Action<BrokerAccount>? k = (Action<BrokerAccount>?)Delegate.Remove(j, value);
                    i = Interlocked.CompareExchange(ref _sessionReady, k, j);
                    if ((object?)i == j) break;
                }
            }
        }

        /// <summary>
        /// 创建条件单。
        /// </summary>
        /// <param name="command">条件单指令。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public async Task<ResultInfo<CondiOrderInfo>> CreateAsync(CondiOrderCommand command, CancellationToken cancellationToken = default)
        {
            // Validation runs before anything is built. Its error number and message are passed to
            // the caller unchanged.
            var r = _validator.Validate(command);
            if (r.IsError) return new ResultInfo<CondiOrderInfo>(r.ErrorNo, r.ErrorMsg, null);

            // isPlanned is false here, so the condition type is resolved as a plain conditional
            // order. The expression comes from _mapper.ToExpression. An empty result means the
            // condition has no server form, and no request is sent.
            var arg = BuildInsertArg(command);
            if (string.IsNullOrEmpty(arg.ConditionExpression))
                return new ResultInfo<CondiOrderInfo>(-1, "触发条件无法转换为服务端格式", null);

            // ConfigureAwait(false) lets the rest of this method, including the raised events, run
            // on a thread-pool thread. Subscribers must marshal to their own thread themselves.
            var resp = await _requestService.InsertAsync(command.Account, arg, cancellationToken).ConfigureAwait(false);
            if (resp.IsError)
                return new ResultInfo<CondiOrderInfo>(resp.ErrorNo, resp.ErrorMsg, null);

            // ToOrderInfo returns null when the response has no data or no order number. The
            // method still reports success (0, "OK"), with null Data in that case.
            var info = ToOrderInfo(command.Account, resp.Data);
            // Keeps attached stop details from the cached copy when the server reply does not
            // carry them.
            RestoreAttachedStops(command.Account, info);
            if (info != null && _store.Upsert(command.Account, info))
                RaiseOrdersChanged(command.Account);

            return new ResultInfo<CondiOrderInfo>(0, "OK", info);
        }

        /// <summary>
        /// 创建条件单并可附加止盈止损；未设置附加子单时按普通条件单创建。
        /// </summary>
        /// <param name="command">主单指令。</param>
        /// <param name="stops">附加止盈止损指令。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果（条件单号）。</returns>
        public async Task<ResultInfo<string>> CreateWithStopsAsync(
            CondiOrderCommand command,
            IReadOnlyList<StopOrderCommand> stops,
            CancellationToken cancellationToken = default)
        {
            // Validates the main order even when it later falls through to CreateAsync. That
            // method validates again.
            var r = _validator.Validate(command);
            if (r.IsError) return new ResultInfo<string>(r.ErrorNo, r.ErrorMsg, null);

            // A null list and an empty list are treated the same: no attached stops.
            var hasStops = stops != null && stops.Count > 0;
            if (hasStops && command.IsReverse)
                return new ResultInfo<string>(-1, "反手不支持附加止损止盈！", null);

            // Without stops this is a plain create. The result is reduced to the order number, or
            // an empty string when the created info is null.
            if (!hasStops)
            {
                var created = await CreateAsync(command, cancellationToken).ConfigureAwait(false);
                return created.IsError
                    ? new ResultInfo<string>(created.ErrorNo, created.ErrorMsg, null)
                    : new ResultInfo<string>(0, "OK", created.Data?.OrderNo ?? string.Empty);
            }

            // isPlanned is true, so ResolveConditionType marks the main order as one that carries
            // attached stop children.
            var mainArg = BuildInsertArg(command, isPlanned: true);
            if (string.IsNullOrEmpty(mainArg.ConditionExpression))
                return new ResultInfo<string>(-1, "触发条件无法转换为服务端格式", null);

            // The null-forgiving operator is sound here, because hasStops being true means stops
            // is not null.
            return await InsertWithStopsAsync(command.Account, mainArg, stops!, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// 创建附加止盈止损的开仓条件单。
        /// </summary>
        /// <param name="command">主腿开仓指令。</param>
        /// <param name="stops">附加止盈止损指令。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public async Task<ResultInfo<string>> CreateOpenWithStopsAsync(
            CondiOrderCommand command,
            IReadOnlyList<StopOrderCommand> stops,
            CancellationToken cancellationToken = default)
        {
            // The checks run in a fixed order: null command, then offset, then stops. The first
            // failure decides the message.
            if (command == null) return new ResultInfo<string>(-1, "开仓参数为空", null);
            if (command.Offset != Offset.Open)
                return new ResultInfo<string>(-1, "平仓不支持附加止损止盈！", null);
            if (stops == null || stops.Count == 0)
                return new ResultInfo<string>(-1, "未设置附加止盈止损，请走普通下单", null);

            // 主腿立即触发，使用专用主腿校验与入参
            command.Condition = null;
            // ValidateOpenLeg is used instead of Validate because the condition has just been
            // cleared.
            var legRes = _validator.ValidateOpenLeg(command);
            if (legRes.IsError) return new ResultInfo<string>(legRes.ErrorNo, legRes.ErrorMsg, null);

            var mainArg = BuildInsertArg(command, isPlanned: true);
            // Forced to empty even though BuildInsertArg already mapped a null condition. Unlike
            // the other create paths, an empty expression is expected here and is not rejected.
            mainArg.ConditionExpression = string.Empty;

            return await InsertWithStopsAsync(command.Account, mainArg, stops, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// 嵌套下单：复合录入组装。
        /// </summary>
        private async Task<ResultInfo<string>> InsertWithStopsAsync(
            BrokerAccount account,
            ConditionInsertArg mainArg,
            IReadOnlyList<StopOrderCommand> stops,
            CancellationToken cancellationToken)
        {
            // A null return means one stop failed. In that case subError holds the message and
            // nothing is sent.
            var items = BuildStopItems(account, stops, out var subError);
            if (items == null) return subError!;

            // The main order goes first, then the stops in the caller's order. Both nested insert
            // and nested modify build Items this way.
            var nestArg = new ConditionNestInsertArg { NestType = "NestConditionType_OpenAndStop" };
            nestArg.Items.Add(mainArg);
            nestArg.Items.AddRange(items);

            var resp = await _requestService.ComplexInsertAsync(account, nestArg, cancellationToken)
                .ConfigureAwait(false);
            // The store is not updated here. Cached entries for the new orders come only from
            // later pushes or a QueryAsync.
            if (!resp.IsError) RaiseOrdersChanged(account);
            return resp;
        }

        /// <summary>
        /// 逐个附加子单解析为嵌套参数（任一校验/转换失败整单失败）。
        /// </summary>
        private List<ConditionInsertArg>? BuildStopItems(
            BrokerAccount account,
            IReadOnlyList<StopOrderCommand> stops,
            out ResultInfo<string>? error)
        {
            // All or nothing: the first stop that fails validation or expression mapping ends the
            // loop, and no partial list is returned.
            error = null;
            var items = new List<ConditionInsertArg>();
            // A fresh stop mapper and validator are built on each call, using the same price-step
            // lookup as the conditional-order mapper.
            var mapper = new StopOrderProtocolMapper(h => GetPriceStep(h));
            var validator = new StopOrderValidator(mapper);

            foreach (var stop in stops)
            {
                var verr = validator.Validate(stop);
                if (verr.IsError)
                {
                    error = new ResultInfo<string>(verr.ErrorNo, "附加止盈止损：" + verr.ErrorMsg, null);
                    return null;
                }

                // The local clock at build time is passed to the stop mapper along with the stop
                // command.
                var expr = mapper.ToExpression(stop, DateTime.Now);
                if (string.IsNullOrEmpty(expr))
                {
                    error = new ResultInfo<string>(-1, "附加止盈止损条件无法转换为服务端格式", null);
                    return null;
                }

                items.Add(BuildStopInsertArg(account, stop, expr));
            }

            // An empty stops list gives an empty, non-null list. ModifyWithStopsAsync relies on
            // this when no stops are given.
            return items;
        }

        /// <summary>
        /// 附加子单指令转换为录入参数。
        /// </summary>
        private static ConditionInsertArg BuildStopInsertArg(BrokerAccount account, StopOrderCommand stop, string expr)
            => new()
            {
                InstrumentId = ConditionProtocolMapper.ToGatewaySymbol(stop.Symbol, stop.ExchangeId),
                InstrumentType = stop.IsOption ? ConditionInstrumentType.Option : ConditionInstrumentType.Stock,
                ExchangeId = stop.ExchangeId,
                Direction = stop.Side == OrderSide.Buy ? ConditionActionType.Buy : ConditionActionType.Sell,
                CombOffsetFlag = OffsetResolver.ResolveOffsetFlag(account, stop.Symbol, stop.ExchangeId, stop.Offset),
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(stop.OrderType, stop.Side),
                LimitPrice = stop.OrderPrice,
                Volume = (uint)stop.Volume,
                ValidPeriodCount = (uint)stop.ValidDays,
                ConditionExpression = expr,
                ConditionType = (uint)StopOrderProtocolMapper.ToConditionType(stop.StopType, stop.DynamicTrackUnit),
                SlidePriceType = stop.SlidePriceType,
                SlideValue = stop.SlideValue,
                StopLossType = (int)stop.TriggerPriceType,
                BasePriceType = (int)stop.BasePrice,
                PriceDifference = stop.PriceDifference
            };

        /// <summary>
        /// 修改条件单。
        /// </summary>
        /// <param name="orderNo">条件单号。</param>
        /// <param name="command">条件单指令。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public async Task<ResultInfo<CondiOrderInfo>> ModifyAsync(string orderNo, CondiOrderCommand command, CancellationToken cancellationToken = default)
        {
            // Only the order number is checked here. The command itself is checked by the
            // validator on the next step.
            if (string.IsNullOrWhiteSpace(orderNo))
                return new ResultInfo<CondiOrderInfo>(-1, "未指定条件单号", null);

            var r = _validator.Validate(command);
            if (r.IsError) return new ResultInfo<CondiOrderInfo>(r.ErrorNo, r.ErrorMsg, null);

            // The expression is built directly from command.Condition, not through BuildInsertArg.
            // An empty result stops the modify before any request is made.
            var expression = _mapper.ToExpression(command.Condition);
            if (string.IsNullOrEmpty(expression))
                return new ResultInfo<CondiOrderInfo>(-1, "触发条件无法转换为服务端格式", null);

            // The condition type is resolved with isPlanned false and cast to int. This plain
            // modify never marks the order as carrying attached stops.
            var arg = new ConditionModifyArg
            {
                OrderNo = orderNo,
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(command.OrderType, command.Side),
                Volume = (uint)command.Volume,
                ConditionExpression = expression,
                LimitPrice = command.OrderPrice,
                ValidPeriodCount = (uint)command.ValidDays,
                Direction = ToActionType(command.Side),
                CombOffsetFlag = OffsetResolver.ResolveOffsetFlag(command.Account, command.Symbol, command.ExchangeId, command.Offset),
                ConditionType = (int)ConditionProtocolMapper.ResolveConditionType(command.Condition, false, command.IsReverse),
                SlidePriceType = ToConditionSlidePriceType(command.SlidePriceType),
                SlideValue = command.SlideValue
            };

            // On success the reply follows the same path as CreateAsync: map, restore cached stop
            // details, upsert, and raise OrdersChanged only if the store changed.
            var resp = await _requestService.ModifyAsync(command.Account, arg, cancellationToken).ConfigureAwait(false);
            if (resp.IsError) return new ResultInfo<CondiOrderInfo>(resp.ErrorNo, resp.ErrorMsg, null);

            var info = ToOrderInfo(command.Account, resp.Data);
            RestoreAttachedStops(command.Account, info);
            if (info != null && _store.Upsert(command.Account, info))
                RaiseOrdersChanged(command.Account);

            return new ResultInfo<CondiOrderInfo>(0, "OK", info);
        }

        /// <summary>
        /// 修改附加止盈止损条件单。
        /// </summary>
        public async Task<ResultInfo<string>> ModifyWithStopsAsync(
            CondiOrderInfo existing,
            CondiOrderCommand command,
            IReadOnlyList<StopOrderCommand> stops,
            CancellationToken cancellationToken = default)
        {
            // A missing order or a blank order number is rejected before any validation.
            if (existing == null || string.IsNullOrWhiteSpace(existing.OrderNo))
                return new ResultInfo<string>(-1, "未指定条件单", null);

            // If the order is flagged as having stops but their details are empty, the cache was
            // filled from data without the nested children. The method refuses to build a nested
            // modify from that incomplete copy.
            if (existing.HasAttachedStops && existing.AttachedStops.Count == 0)
                return new ResultInfo<string>(-1, "附加止盈止损明细尚未加载，请刷新条件单列表后重新修改", null);

            // A null stops list becomes empty. Then isPlanned is false, BuildStopItems returns an
            // empty list, and the nested modify carries just one item, the main order.
            var subs = stops ?? Array.Empty<StopOrderCommand>();

            var r = _validator.Validate(command);
            if (r.IsError) return new ResultInfo<string>(r.ErrorNo, r.ErrorMsg, null);

            var mainArg = BuildInsertArg(command, isPlanned: subs.Count > 0);
            if (string.IsNullOrEmpty(mainArg.ConditionExpression))
                return new ResultInfo<string>(-1, "触发条件无法转换为服务端格式", null);

            var items = BuildStopItems(command.Account, subs, out var subError);
            if (items == null) return subError!;

            // Both the order number and PreOrderNo of the existing order are sent, so the server
            // can identify the nested group being replaced.
            var complexArg = new ConditionNestModifyArg { OrderNo = existing.OrderNo, PreOrderNo = existing.PreOrderNo };
            complexArg.Items.Add(mainArg);
            complexArg.Items.AddRange(items);

            var resp = await _requestService.ComplexModifyAsync(command.Account, complexArg, cancellationToken)
                .ConfigureAwait(false);
            // Like the nested insert, this raises OrdersChanged without touching the store.
            if (!resp.IsError) RaiseOrdersChanged(command.Account);
            return resp;
        }

        /// <summary>
        /// 挂起条件单。
        /// </summary>
        /// <param name="account">交易账户。</param>
        /// <param name="orderNo">条件单号。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public Task<ResultInfo> PauseAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
            => ChangeStatusAsync(account, orderNo, ConditionStatus.Suspended, _requestService.PauseAsync, cancellationToken);

        /// <summary>
        /// 启动条件单。
        /// </summary>
        /// <param name="account">交易账户。</param>
        /// <param name="orderNo">条件单号。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public Task<ResultInfo> StartAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
            => ChangeStatusAsync(account, orderNo, ConditionStatus.Active, _requestService.StartAsync, cancellationToken);

        /// <summary>
        /// 取消条件单。
        /// </summary>
        /// <param name="account">交易账户。</param>
        /// <param name="orderNo">条件单号。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public Task<ResultInfo> CancelAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
            => ChangeStatusAsync(account, orderNo, ConditionStatus.Cancelled, _requestService.CancelAsync, cancellationToken);

        /// <summary>
        /// 删除条件单记录。成功后从列表移除该记录。
        /// </summary>
        /// <param name="account">交易账户。</param>
        /// <param name="orderNo">条件单号。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public async Task<ResultInfo> DeleteAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
        {
            // Both the account and the order number are required. Unlike ChangeStatusAsync, this
            // method does not check the cache first.
            if (account == null || string.IsNullOrWhiteSpace(orderNo))
                return new ResultInfo(-1, "未指定条件单");

            // The server is asked first. The local entry is removed only after a successful reply,
            // and the reply is returned as is.
            var resp = await _requestService.DeleteAsync(account, orderNo, cancellationToken).ConfigureAwait(false);
            if (resp.IsError) return resp;

            // If the order was not cached, Remove returns false and no event is raised.
            if (_store.Remove(account, orderNo))
                RaiseOrdersChanged(account);

            return resp;
        }

        /// <summary>
        /// 设置条件单自动撤销开关。
        /// </summary>
        public Task<ResultInfo<bool>> SetAutoCancelAsync(BrokerAccount account, bool autoCancel, CancellationToken cancellationToken = default)
            => _requestService.SetAutoCancelAsync(account, autoCancel, cancellationToken);

        /// <summary>
        /// 查询条件单自动撤销开关状态。
        /// </summary>
        public Task<ResultInfo<bool>> QueryAutoCancelAsync(BrokerAccount account, CancellationToken cancellationToken = default)
            => _requestService.QueryAutoCancelAsync(account, cancellationToken);

        /// <summary>
        /// 查询条件单列表。查询后刷新快照缓存。
        /// </summary>
        /// <param name="account">交易账户。</param>
        /// <param name="category">列表类别。</param>
        /// <param name="productClass">产品类别（默认不限）。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>操作结果。</returns>
        public async Task<ResultInfo<IReadOnlyList<CondiOrderInfo>>> QueryAsync(
            BrokerAccount account,
            ConditionListCategory category = ConditionListCategory.All,
            ProductClass productClass = ProductClass.ProductClassNone,
            CancellationToken cancellationToken = default)
        {
            // Without an account nothing is queried and the store is left as it is.
            if (account == null) return new ResultInfo<IReadOnlyList<CondiOrderInfo>>(-1, "未指定交易账户", null);

            // 查询日期范围按 category 解析
            var (startDate, endDate) = ConditionProtocolMapper.ResolveQueryDateRange(
                ConditionProtocolMapper.ResolveQueryDays(category));

            // Query arguments combine the date range derived from the category, the status filter
            // for that category, and the instrument type. Any product class other than Stock or
            // Option queries all types.
            var arg = new ComplexConditionQueryArg
            {
                ConditionType = 225,
                ConditionStatus = ConditionProtocolMapper.ToQueryStatus(category),
                InstrumentType = ToInstrumentType(productClass),
                StartDate = startDate,
                EndDate = endDate
            };

            // Errors are published to the user trade log, but only when that service is
            // registered. The cache is then left unchanged.
            var resp = await _requestService.ComplexQueryAsync(account, arg, cancellationToken).ConfigureAwait(false);
            if (resp.IsError)
            {
                // TryGetService may return null. The null-conditional call skips the log in that
                // case.
                ServiceLocator.TryGetService<IUserTradeLogService>()
                    ?.Publish("查询条件单出错：" + resp.ErrorMsg, account);
                return new ResultInfo<IReadOnlyList<CondiOrderInfo>>(resp.ErrorNo, resp.ErrorMsg, null);
            }

            // 过滤属于止盈止损的下游子单，它们不是独立单据
            var list = (resp.Data ?? new List<ConditionOrderSnapshot>())
                .Where(o => !StopOrderProtocolMapper.BelongToStopOrder(o.ConditionType))
                .Select(o => ToOrderInfo(account, o))
                .Where(o => o != null)
                .ToList();

            // The list excludes stop-order children and snapshots that ToOrderInfo rejected. Null
            // response data counts as an empty list, so a successful empty reply clears this
            // category for the account.
            _store.ReplaceCategory(account, category, list);
            // Raised after every successful query, whether or not the cached contents changed.
            RaiseOrdersChanged(account);

            // Returns the store's view of the category, not the local list. Entries the store
            // already held for this category show up here too.
            return new ResultInfo<IReadOnlyList<CondiOrderInfo>>(0, "OK", _store.GetOrders(account, category));
        }

        /// <summary>
        /// ProductClassNone and every other value that is not Stock or Option map to All.
        /// </summary>
        private static ConditionInstrumentType ToInstrumentType(ProductClass h)
            => h switch
            {
                ProductClass.Stock => ConditionInstrumentType.Stock,
                ProductClass.Option => ConditionInstrumentType.Option,
                _ => ConditionInstrumentType.All
            };

        /// <summary>
        /// 批量挂起条件单。有限并发执行，单笔失败不影响其余。
        /// </summary>
        public Task<BatchOperationResult> PauseBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default)
            => ChangeStatusBatchAsync(account, orderNos, ConditionStatus.Suspended, PauseAsync, cancellationToken);

        /// <summary>
        /// 批量启动条件单。有限并发执行，单笔失败不影响其余。
        /// </summary>
        public Task<BatchOperationResult> StartBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default)
            => ChangeStatusBatchAsync(account, orderNos, ConditionStatus.Active, StartAsync, cancellationToken);

        /// <summary>
        /// 批量取消条件单。有限并发执行，单笔失败不影响其余。
        /// </summary>
        public Task<BatchOperationResult> CancelBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default)
            => ChangeStatusBatchAsync(account, orderNos, ConditionStatus.Cancelled, CancelAsync, cancellationToken);

        /// <summary>
        /// 获取条件单列表快照。
        /// </summary>
        /// <param name="account">交易账户。</param>
        /// <param name="category">列表类别；null 返回全部。</param>
        /// <returns>条件单列表。</returns>
        public IReadOnlyList<CondiOrderInfo> GetOrders(BrokerAccount account, ConditionListCategory? category = null)
            => _store.GetOrders(account, category);

        /// <summary>
        /// 指定类别条数（用于数量上限校验）。
        /// </summary>
        public int CountByCategory(BrokerAccount account, ConditionListCategory category)
            => _store.CountByCategory(account, category);

        /// <summary>
        /// 释放事件订阅。
        /// </summary>
        public void Dispose()
        {
            // Only the flag is set. Cached orders and event subscribers are kept after disposal.
            if (_disposed) return;
            _disposed = true;

            // Removes the same three handlers the constructor added. After this, pushes no longer
            // reach the store.
            _requestService.ConditionOrderChanged -= OnConditionOrderChanged;
            _requestService.TriggerPriceChanged -= OnTriggerPriceChanged;
            _requestService.Inited -= OnInited;
        }

        /// <summary>
        /// 执行单笔条件单操作（取消/挂起/启动）。
        /// </summary>
        private async Task<ResultInfo> ChangeStatusAsync(
            BrokerAccount account,
            string orderNo,
            ConditionStatus targetStatus,
            Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> invoke,
            CancellationToken cancellationToken)
        {
            // The account and order number checks give the same message, so callers cannot tell
            // which one was missing.
            if (account == null) return new ResultInfo(-1, "未指定条件单");
            if (string.IsNullOrWhiteSpace(orderNo)) return new ResultInfo(-1, "未指定条件单");

            // 状态去重：已经处于目标状态的条件单直接视为成功
            if (IsInStatus(account, orderNo, targetStatus))
                return new ResultInfo(0, "OK");

            // invoke is the matching request-service method (pause, start or cancel). Orders
            // already in the target state never reach here, because of the cache check above.
            var resp = await invoke(account, orderNo, cancellationToken).ConfigureAwait(false);
            if (resp.IsError) return resp;

            // After a successful call, the cached entry is updated locally without waiting for a
            // push. A clone is changed and upserted, so the cached instance itself is not modified
            // in place.
            var current = _store.Find(account, orderNo);
            if (current != null)
            {
                var updated = current.Clone();
                updated.Status = targetStatus;
                // The category is recomputed from the new status, so the order moves to the list
                // for that status. For example, cancelling moves it out of the active category.
                updated.Category = ConditionProtocolMapper.ToCategory(targetStatus);
                if (_store.Upsert(account, updated))
                    RaiseOrdersChanged(account);
            }

            return resp;
        }

        /// <summary>
        /// An order missing from the cache counts as "not in status", so the request is still sent.
        /// </summary>
        private bool IsInStatus(BrokerAccount account, string orderNo, ConditionStatus status)
        {
            var info = _store.Find(account, orderNo);
            return info != null && info.Status == status;
        }

        /// <summary>
        /// 批量操作：有限并发+去重+容错。
        /// </summary>
        private async Task<BatchOperationResult> ChangeStatusBatchAsync(
            BrokerAccount account,
            IReadOnlyList<string> orderNos,
            ConditionStatus targetStatus,
            Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> invoke,
            CancellationToken cancellationToken)
        {
            // Counts are filled in as each order finishes. Failures holds order number and
            // error-message pairs.
            var result = new BatchOperationResult();
            var failures = new List<KeyValuePair<string, string>>();

            // A null account, or a null or empty list, returns an empty result with zero counts
            // and no failures. No request is made.
            if (account == null || orderNos == null || orderNos.Count == 0)
            {
                result.Failures = failures;
                return result;
            }

            // Blank order numbers are dropped without being counted as skipped or failed.
            var distinct = orderNos.Where(h => !string.IsNullOrWhiteSpace(h)).ToList();

            // 有限并发：同时在飞的批量条件单请求数不得超过 3 个
            using var concurrencyGate = new SemaphoreSlim(ConditionMaxCount, ConditionMaxCount);

            // Several order tasks may finish at the same moment. This lock keeps the three
            // counters and the failures list consistent.
            var syncLock = new object();

            // One call per order number. Every task is started at once, and the semaphore decides
            // how many may talk to the server at a time.
            async Task ProcessOrderNoAsync(string orderNo)
            {
                // If the token is cancelled while waiting, this throws before the try block, so no
                // slot is released that was never taken. The awaited WhenAll then throws instead
                // of returning a partial result.
                await concurrencyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // 去重：已处于目标状态跳过
                    if (IsInStatus(account, orderNo, targetStatus))
                    {
                        lock (syncLock)
                        {
                            result.SkippedCount++;
                        }
                        return;
                    }

                    // invoke is PauseAsync, StartAsync or CancelAsync. Each one checks the cache
                    // again, updates the store and may raise OrdersChanged once per order.
                    var resp = await invoke(account, orderNo, cancellationToken).ConfigureAwait(false);
                    lock (syncLock)
                    {
                        if (resp.IsError)
                        {
                            result.FailedCount++;
                            failures.Add(new KeyValuePair<string, string>(orderNo, resp.ErrorMsg));
                        }
                        else
                        {
                            result.SucceededCount++;
                        }
                    }
                }
                finally
                {
                    // Released in finally, so an exception from invoke cannot keep the slot. That
                    // exception still makes the whole batch's await throw.
                    concurrencyGate.Release();
                }
            }

            // With ConditionMaxCount 3 and seven order numbers, three requests start, and each
            // finishing request lets the next waiting one in.
            await Task.WhenAll(distinct.Select(ProcessOrderNoAsync)).ConfigureAwait(false);

            result.Failures = failures;
            return result;
        }

        /// <summary>
        /// Shared by every create and nested-modify path. isPlanned only affects
        /// ResolveConditionType. The expression comes from the instance mapper, which returns empty
        /// for a condition it cannot express.
        /// </summary>
        private ConditionInsertArg BuildInsertArg(CondiOrderCommand h, bool isPlanned = false)
            => new()
            {
                ConditionType = ConditionProtocolMapper.ResolveConditionType(h.Condition, isPlanned, h.IsReverse),
                InstrumentId = ConditionProtocolMapper.ToGatewaySymbol(h.Symbol, h.ExchangeId),
                ExchangeId = h.ExchangeId,
                InstrumentType = h.IsOption ? ConditionInstrumentType.Option : ConditionInstrumentType.Stock,
                Direction = ToActionType(h.Side),
                CombOffsetFlag = OffsetResolver.ResolveOffsetFlag(h.Account, h.Symbol, h.ExchangeId, h.Offset),
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(h.OrderType, h.Side),
                LimitPrice = h.OrderPrice,
                Volume = (uint)h.Volume,
                ValidPeriodCount = (uint)h.ValidDays,
                ConditionExpression = _mapper.ToExpression(h.Condition),
                SlidePriceType = ToConditionSlidePriceType(h.SlidePriceType),
                SlideValue = h.SlideValue
            };

        /// <summary>
        /// 解析复合快照中附加在主单上的子单，转为统一 API 类型。
        /// </summary>
        private static IReadOnlyList<StopOrderInfo> ParseAttachedStops(BrokerAccount account, ConditionOrderSnapshot snapshot)
        {
            // Always returns a list, never null, so AttachedStops.Count can be read without a null
            // check.
            var stops = new List<StopOrderInfo>();
            if (snapshot.NestConditions == null || snapshot.NestConditions.Count == 0) return stops;
            foreach (var child in snapshot.NestConditions)
            {
                // A child that StopOrderOp cannot convert is logged with its fields and dropped.
                // The result can therefore be shorter than NestConditions.
                var stop = StopOrderOp.ToStopOrderInfo(account, child);
                if (stop != null) stops.Add(stop);
                else LogHelper.Trade.LogWarn(
                    $"[CondiOrderOp] 附加子单解析失败已丢弃 parentNo={snapshot.OrderNo} childNo={child?.OrderNo} " +
                    $"condition='{child?.ConditionExpression}' stopLossType={child?.StopLossType} " +
                    $"basePriceType={child?.BasePriceType} priceDiff={child?.PriceDifference} " +
                    $"triggerPrice={child?.TriggerPrice} volume={child?.Volume}");
            }

            return stops;
        }

        /// <summary>
        /// 快照不带附加明细时，回填上一份缓存中的附加明细。
        /// </summary>
        private void RestoreAttachedStops(BrokerAccount account, CondiOrderInfo? info)
        {
            // Runs only when the new info has no stop details. Details already in the snapshot are
            // never overwritten.
            if (info == null || info.AttachedStops.Count > 0) return;
            // Looks up the previous cached copy by order number. For example, a push without
            // nested children for an order that had two cached stops keeps those two.
            var cached = _store.Find(account, info.OrderNo);
            if (cached != null && cached.AttachedStops.Count > 0)
                info.AttachedStops = cached.AttachedStops;
        }

        /// <summary>
        /// Uses ModifyTime when it is set, otherwise InsertTime, otherwise an empty string.
        /// </summary>
        private static string ResolveModifyTime(ConditionOrderSnapshot h)
            => string.IsNullOrWhiteSpace(h.ModifyTime) ? h.InsertTime ?? string.Empty : h.ModifyTime;

        private CondiOrderInfo? ToOrderInfo(BrokerAccount account, ConditionOrderSnapshot? snapshot)
        {
            // A snapshot without an order number cannot be keyed in the store. Returning null
            // makes every caller skip it.
            if (snapshot == null || string.IsNullOrEmpty(snapshot.OrderNo)) return null;

            // The status enum is cast to int because the mapper converts from raw protocol values.
            var status = ConditionProtocolMapper.ToStatus((int)snapshot.Status);
            var displaySymbol = ConditionProtocolMapper.ToDisplaySymbol(snapshot.InstrumentId, snapshot.ExchangeId) ?? string.Empty;
            // The parse outcome is not checked. The unparsed text is kept in RawCondition either
            // way.
            _mapper.TryParse(displaySymbol, snapshot.ConditionExpression, out var condition);
            // Any direction other than Sell is shown as Buy.
            var side = snapshot.Direction == ConditionActionType.Sell ? OrderSide.Sell : OrderSide.Buy;

            // The order type is derived from price type, side and limit price, then adjusted by
            // the slide type. The same slide value is also stored on the info.
            var slide = snapshot.SlidePriceType;
            var orderType = ConditionProtocolMapper.ApplySlidePriceType(
                ConditionProtocolMapper.ToOrderType((int)snapshot.OrderPriceType, side, snapshot.LimitPrice), slide);

            // IsReverse and HasAttachedStops compare ConditionType for exact equality, so a
            // snapshot with any other type sets neither flag. AttachedStops is parsed from the
            // nested children.
            return new CondiOrderInfo
            {
                Account = account,
                OrderNo = snapshot.OrderNo,
                Symbol = displaySymbol,
                ExchangeId = snapshot.ExchangeId,
                Status = status,
                Category = ConditionProtocolMapper.ToCategory(status),
                Side = side,
                Offset = ConditionProtocolMapper.ToOffset(snapshot.CombOffsetFlag),
                OrderType = orderType,
                OrderPrice = snapshot.LimitPrice,
                Volume = snapshot.Volume,
                ValidDays = snapshot.ValidPeriodCount,
                Condition = condition,
                RawCondition = snapshot.ConditionExpression ?? string.Empty,
                TriggerPrice = snapshot.TriggerPrice,
                Message = snapshot.Message ?? string.Empty,
                InsertTime = snapshot.InsertTime ?? string.Empty,
                ModifyTime = ResolveModifyTime(snapshot),
                TriggerTime = snapshot.TriggerTime ?? string.Empty,
                // OrderFailed = true 表示委托失败、= false 表示委托成功
                OrderFailed = snapshot.Status == ConditionOrderStatus.OrderFailed,
                ExpireDate = snapshot.ExpireDate.ToString(CultureInfo.InvariantCulture),
                // 反手与附加止盈止损的判别标志
                IsReverse = snapshot.ConditionType == 128,
                SlidePriceType = slide,
                SlideValue = snapshot.SlideValue,
                // 主单按下游子单填充附加明细
                AttachedStops = ParseAttachedStops(account, snapshot),
                HasAttachedStops = snapshot.ConditionType == 32,
                EndTime = snapshot.EndTime ?? string.Empty,
                PreOrderNo = snapshot.PreOrderNo ?? string.Empty
            };
        }

        /// <summary>
        /// 单笔条件单推送回调。
        /// </summary>
        private void OnConditionOrderChanged(BrokerAccount account, ConditionOrderSnapshot? snapshot)
        {
            // Pushes for stop-order children are dropped before mapping. Their details reach the
            // UI only through a parent's NestConditions.
            if (snapshot == null) return;
            // 属于止盈止损的下游子单不作为独立条件单处理
            if (StopOrderProtocolMapper.BelongToStopOrder(snapshot.ConditionType)) return;

            // Follows the same path as request replies: map, restore stop details, upsert.
            var info = ToOrderInfo(account, snapshot);
            if (info == null)
            {
                LogHelper.Trade.LogError($"[CondiOrderOp] 条件单推送无法解析为业务快照，已丢弃。orderNo={snapshot?.OrderNo}, status={snapshot?.Status}");
                return;
            }

            RestoreAttachedStops(account, info);
            // The trigger notice and OrdersChanged depend on Upsert reporting a change. A repeated
            // identical push therefore does not publish the trigger text twice.
            if (_store.Upsert(account, info))
            {
                PublishTriggerNotice(account, info);
                RaiseOrdersChanged(account);
            }

            // OrderChanged fires for every push that was parsed, even when the store saw no
            // change.
            RaiseOrderChanged(account, info);
        }

        /// <summary>
        /// 单笔条件单变更通知。
        /// </summary>
        private void RaiseOrderChanged(BrokerAccount account, CondiOrderInfo info)
        {
            // A throwing subscriber is reported instead of breaking push handling. Handlers after
            // it in the invocation list are not called for that event.
            try
            {
                // The field is read once, so a concurrent unsubscribe cannot null it between the
                // check and the call.
                _orderChanged?.Invoke(account, info);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CondiOrderOp.RaiseOrderChanged");
            }
        }

        /// <summary>
        /// 触发通知：条件单触发时在委托界面输出触发信息。
        /// </summary>
        private static void PublishTriggerNotice(BrokerAccount account, CondiOrderInfo info)
        {
            // Only the Triggered status produces a message. Every other status change stays silent
            // here.
            if (info.Status != ConditionStatus.Triggered) return;
            var log = ServiceLocator.TryGetService<IUserTradeLogService>();
            if (log == null) return;

            // Reverse takes precedence over the offset. A non-reverse order reads as opening when
            // its offset is Open, and as closing for any other offset.
            var action = info.IsReverse ? "反手" : (info.Offset == Offset.Open ? "开仓" : "平仓");
            var text = $"云条件单已触发，{info.Symbol} {info.Side.GetEnumDescription()} {action} {info.Volume}手";

            // A failed trigger is published, with the server message, only when IsMoNi returns
            // true for the account. For other accounts it produces no text at all.
            if (info.OrderFailed)
            {
                if (!CompanyCollection.IsMoNi(account)) return;
                text += " 委托失败：" + info.Message;
            }

            log.Publish(text, account);
        }

        /// <summary>
        /// 触发价变更推送：更新缓存中触发价。
        /// </summary>
        private void OnTriggerPriceChanged(BrokerAccount account, ConditionTriggerPriceChanged? item)
        {
            // Trigger-price pushes for orders not in the cache are ignored. They are not added as
            // new entries.
            if (item == null) return;
            var existing = _store.Find(account, item.OrderNo);
            if (existing == null) return;
            var updated = existing.Clone();
            updated.TriggerPrice = item.TriggerPrice;
            // The Upsert result is ignored. OrdersChanged is raised for every price push on a
            // cached order.
            _store.Upsert(account, updated);
            RaiseOrdersChanged(account);
        }

        /// <summary>
        /// 会话就绪/断开回调：断开时清理状态；就绪后通知 UI 刷新。
        /// </summary>
        private void OnInited(BrokerAccount account, bool isConnected)
        {
            // A disconnect clears only this account's cached orders, and subscribers are told the
            // list is now empty.
            if (!isConnected)
            {
                _store.Clear(account);
                RaiseOrdersChanged(account);
                return;
            }

            try
            {
                // On connect no query is made here. Subscribers to SessionReady are expected to
                // request data themselves, and a throwing subscriber is reported instead of
                // rethrown.
                _sessionReady?.Invoke(account);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CondiOrderOp.SessionReady");
            }
        }

        /// <summary>
        /// 列表刷新完成通知。
        /// </summary>
        private void RaiseOrdersChanged(BrokerAccount account)
        {
            // Every path that changes the store goes through here. A failing subscriber cannot
            // abort the operation that raised the event.
            try
            {
                _ordersChanged?.Invoke(account);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CondiOrderOp.RaiseOrdersChanged");
            }
        }

        /// <summary>
        /// Any side other than Sell is sent as Buy.
        /// </summary>
        private static ConditionActionType ToActionType(OrderSide h)
            => h == OrderSide.Sell ? ConditionActionType.Sell : ConditionActionType.Buy;

        /// <summary>
        /// Slide types other than Tick and Ticks, including any value added later, are sent as
        /// None.
        /// </summary>
        private static ConditionSlidePriceType ToConditionSlidePriceType(SlidePriceType h)
            => h switch
            {
                SlidePriceType.Tick => ConditionSlidePriceType.Tick,
                SlidePriceType.Ticks => ConditionSlidePriceType.Ticks,
                _ => ConditionSlidePriceType.None
            };
    }
}

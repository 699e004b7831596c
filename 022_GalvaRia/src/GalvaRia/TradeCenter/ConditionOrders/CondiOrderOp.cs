/*
 * Wraps a condition-order request service with validation, protocol mapping and a per-account
 * local cache, and raises change events for the layer above. Commands are checked by the validator
 * and turned into insert, modify or nested arguments, then sent through the request service. On
 * success, the returned snapshot is converted to CondiOrderInfo and upserted into the store, and a
 * reported change raises OrdersChanged. Pushes for order changes, trigger prices and account init
 * arrive through handlers attached in the constructor and feed the same store, so Dispose is
 * needed to detach them. Nested inserts and modifies with attached stops send one combined request
 * and raise OrdersChanged without writing to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.TradeCenter.StopOrders;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.TradeCenter.ConditionOrders
{
    /// <summary>
    /// Each instance owns its own store, so two instances over one request service keep separate
    /// caches and each receives every push.
    /// </summary>
    public sealed class CondiOrderOp : ICondiOrderOpService, IDisposable
    {
        /// <summary>
        /// Source of every server call and of the three push events; Dispose detaches from it.
        /// </summary>
        private readonly IConditionRequestService _requestService;
        private readonly ConditionProtocolMapper _mapper;
        private readonly CondiOrderValidator _validator;
        /// <summary>
        /// Per-account cache of CondiOrderInfo; every store method takes the account, and
        /// single-order create and modify, delete, status changes, pushes and queries all write to
        /// it.
        /// </summary>
        private readonly CondiOrderStore _store = new CondiOrderStore();
        /// <summary>
        /// Set on the first Dispose call so that later calls do not detach the handlers a second
        /// time.
        /// </summary>
        private bool _disposed;

        /// <summary>每批操作的并发数。</summary>
        private const int BatchConcurrency = 3;

        /// <summary>
        /// Subscribes at once, so pushes can reach the store before any query runs; the
        /// subscriptions keep this object reachable from the request service until Dispose removes
        /// them.
        /// </summary>
        public CondiOrderOp(IConditionRequestService requestService, ConditionProtocolMapper mapper, CondiOrderValidator validator)
        {
            _requestService = requestService;
            _mapper = mapper;
            _validator = validator;
            _requestService.ConditionOrderChanged += OnConditionOrderChanged;
            _requestService.TriggerPriceChanged += OnTriggerPriceChanged;
            _requestService.Inited += OnAccountInited;
        }

        /// <summary>
        /// Builds the mapper and the validator around the same ResolvePriceStep, so both read price
        /// steps from one variety table.
        /// </summary>
        public static CondiOrderOp CreateDefault(IConditionRequestService requestService)
        {
            return new CondiOrderOp(
                requestService,
                new ConditionProtocolMapper(ResolvePriceStep),
                new CondiOrderValidator(ResolvePriceStep));
        }

        /// <summary>
        /// Looks up the price step for a symbol's variety in VarietyManager.VarietyInfos. It
        /// returns 0 when the symbol is null or empty, when the table is not loaded, or when the
        /// variety is not in the table, and callers receive that 0 as is.
        /// </summary>
        private static double ResolvePriceStep(string symbol)
        {
            if (string.IsNullOrEmpty(symbol) || VarietyManager.VarietyInfos == null)
                return 0;
            // The symbol is parsed with Exchange_F.NONE, so the symbol text alone decides the
            // variety code used as the key.
            var code = new Code_F(symbol, Exchange_F.NONE);
            return VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out var info)
                ? info.PriceStep
                : 0;
        }

        /// <summary>
        /// Carries only the account, so the current list has to be read back through GetOrders or
        /// CountByCategory.
        /// </summary>
        public event Action<BrokerAccount> OrdersChanged;

        /// <summary>单条条件单推送。</summary>
        public event Action<BrokerAccount, CondiOrderInfo> OrderChanged;

        /// <summary>
        /// Raised after the request service reports a successful init for the account; a failed
        /// init clears that account's cache instead.
        /// </summary>
        public event Action<BrokerAccount> SessionReady;

        /// <summary>
        /// Validates, maps and inserts one condition order; an expression the mapper cannot produce
        /// is rejected before any request is sent. On success the returned snapshot is cached. If
        /// that snapshot is null or lacks an order number, the call still returns code 0 with null
        /// data and caches nothing.
        /// </summary>
        public async Task<ResultInfo<CondiOrderInfo>> CreateAsync(CondiOrderCommand command, CancellationToken cancellationToken = default)
        {
            var validation = _validator.Validate(command);
            if (validation.IsError)
                return new ResultInfo<CondiOrderInfo>(validation.ErrorNo, validation.ErrorMsg, null);

            var request = BuildInsertArg(command);
            if (string.IsNullOrEmpty(request.ConditionExpression))
                return new ResultInfo<CondiOrderInfo>(-1, "触发条件无法转换为服务端格式", null);

            var result = await _requestService.InsertAsync(command.Account, request, cancellationToken).ConfigureAwait(false);
            if (result.IsError)
                return new ResultInfo<CondiOrderInfo>(result.ErrorNo, result.ErrorMsg, null);

            var info = ToOrderInfo(command.Account, result.Data);
            // Runs before Upsert so that a reply without nested stops keeps the stops already
            // cached under the same order number.
            FillAttachedStopsFromCache(command.Account, info);
            // OrdersChanged fires only when the store reports that the upsert changed something.
            if (info != null && _store.Upsert(command.Account, info))
                RaiseOrdersChanged(command.Account);
            return new ResultInfo<CondiOrderInfo>(0, "OK", info);
        }

        /// <summary>
        /// 创建条件单（可附带随条件成交创建的止损/止盈单）。
        /// 无附加止盈止损走普通创建（ConditionInsert）；有附加则用复合插入
        /// （NestType=OpenAndStop），第 1 个元素是条件单，随后是各止损/止盈单。
        /// </summary>
        public async Task<ResultInfo<string>> CreateWithStopsAsync(CondiOrderCommand command, IReadOnlyList<StopOrderCommand> stops, CancellationToken cancellationToken = default)
        {
            var validation = _validator.Validate(command);
            if (validation.IsError)
                return new ResultInfo<string>(validation.ErrorNo, validation.ErrorMsg, null);

            // A null list and an empty list are treated the same: no attached stops.
            bool hasStops = stops != null && stops.Count > 0;

            // 反手与附加止盈止损互斥，条件单带反手时不能再带附加止盈止损。
            if (hasStops && command.IsReverse)
                return new ResultInfo<string>(-1, "反手不支持附加止损止盈！", null);

            if (!hasStops)
            {
                // CreateAsync validates the command a second time and updates the cache; only the
                // order number is passed back, or an empty string when no info was produced.
                var single = await CreateAsync(command, cancellationToken).ConfigureAwait(false);
                return single.IsError
                    ? new ResultInfo<string>(single.ErrorNo, single.ErrorMsg, null)
                    : new ResultInfo<string>(0, "OK", single.Data?.OrderNo ?? string.Empty);
            }

            // Passing hasAttachedStops: true lets ResolveConditionType choose the condition type
            // for an order that carries stops.
            var mainArg = BuildInsertArg(command, hasAttachedStops: true);
            if (string.IsNullOrEmpty(mainArg.ConditionExpression))
                return new ResultInfo<string>(-1, "触发条件无法转换为服务端格式", null);

            // Every stop is validated before sending, so a single invalid stop fails the whole
            // call with nothing sent.
            return await SubmitNestAsync(command.Account, mainArg, stops, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a plain open order with attached stops through the nested insert, with no trigger
        /// expression on the main item. Only Offset.Open is accepted and at least one stop is
        /// required; closing orders and stop-free orders are turned away before validation.
        /// </summary>
        public async Task<ResultInfo<string>> CreateOpenWithStopsAsync(CondiOrderCommand command, IReadOnlyList<StopOrderCommand> stops, CancellationToken cancellationToken = default)
        {
            if (command == null)
                return new ResultInfo<string>(-1, "开仓参数为空", null);
            if (command.Offset != Offset.Open)
                return new ResultInfo<string>(-1, "平仓不支持附加止损止盈！", null);
            if (stops == null || stops.Count == 0)
                return new ResultInfo<string>(-1, "未设置附加止盈止损，请走普通下单", null);

            // Clears Condition on the caller's own command object, so the command comes back
            // without a trigger; ValidateOpenLeg and BuildInsertArg then see no condition.
            command.Condition = null;

            var validation = _validator.ValidateOpenLeg(command);
            if (validation.IsError)
                return new ResultInfo<string>(validation.ErrorNo, validation.ErrorMsg, null);

            var mainArg = BuildInsertArg(command, hasAttachedStops: true);
            // Forces the expression to empty whatever the mapper returned for the null condition,
            // because this main item has no trigger.
            mainArg.ConditionExpression = string.Empty;

            return await SubmitNestAsync(command.Account, mainArg, stops, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>提交复合插入（条件单 + 附加止损/止盈）。</summary>
        private async Task<ResultInfo<string>> SubmitNestAsync(
            BrokerAccount account,
            ConditionInsertArg mainArg,
            IReadOnlyList<StopOrderCommand> stops,
            CancellationToken cancellationToken)
        {

            // Items are appended in order: the main argument first, then each stop in the order
            // given.
            var nestArg = new ConditionNestInsertArg { NestType = "NestConditionType_OpenAndStop" };
            nestArg.Items.Add(mainArg);

            // A null list means a stop failed, and validationError already holds the message to
            // return.
            var childItems = BuildValidatedStopItems(account, stops, out var validationError);
            if (childItems == null)
                return validationError;
            nestArg.Items.AddRange(childItems);

            var result = await _requestService.ComplexInsertAsync(account, nestArg, cancellationToken).ConfigureAwait(false);
            // Only the event fires here; the reply is a string result with no snapshot, so the
            // store is left unchanged.
            if (!result.IsError)
                RaiseOrdersChanged(account);
            return result;
        }

        /// <summary>校验并构建附加止损/止盈子单；校验失败时置 <paramref name="error"/> 并返回 null。</summary>
        private List<ConditionInsertArg> BuildValidatedStopItems(BrokerAccount account, IReadOnlyList<StopOrderCommand> stops, out ResultInfo<string> error)
        {
            // Stays null on success; callers test the returned list for null rather than testing
            // this error.
            error = null;
            var items = new List<ConditionInsertArg>();
            // A fresh mapper and validator are built on each call, both reading price steps
            // through ResolvePriceStep.
            var stopMapper = new StopOrderProtocolMapper(ResolvePriceStep);
            var stopValidator = new StopOrderValidator(stopMapper);
            // Stops are handled in input order and the loop ends at the first failure. For stops
            // A, B, C with B invalid, A's item is discarded and C is never checked.
            foreach (var stop in stops)
            {
                var stopValidation = stopValidator.Validate(stop);
                if (stopValidation.IsError)
                {
                    error = new ResultInfo<string>(stopValidation.ErrorNo, "附加止盈止损：" + stopValidation.ErrorMsg, null);
                    return null;
                }
                // The mapper receives the local time at the moment of building, not at the moment
                // of sending.
                var stopExpression = stopMapper.ToExpression(stop, System.DateTime.Now);
                if (string.IsNullOrEmpty(stopExpression))
                {
                    error = new ResultInfo<string>(-1, "附加止盈止损条件无法转换为服务端格式", null);
                    return null;
                }
                items.Add(BuildStopInsertArg(account, stop, stopExpression));
            }
            return items;
        }

        /// <summary>把一条 <see cref="StopOrderCommand"/> 构建为复合插入的附加条件元素。</summary>
        private static ConditionInsertArg BuildStopInsertArg(BrokerAccount account, StopOrderCommand stop, string expression)
        {
            // Maps the stop's fields into the same ConditionInsertArg shape as the main item, and
            // also sets ConditionType, StopLossType, BasePriceType and PriceDifference, which
            // BuildInsertArg leaves unset. The offset flag is resolved per account and symbol, the
            // same way as for the main order.
            return new ConditionInsertArg
            {
                InstrumentId = ConditionProtocolMapper.ToGatewaySymbol(stop.Symbol, stop.ExchangeId),
                InstrumentType = stop.IsOption ? ConditionInstrumentType.Option : ConditionInstrumentType.Future,
                ExchangeId = stop.ExchangeId,
                Direction = stop.Side == OrderSide.Buy ? ConditionActionType.Buy : ConditionActionType.Sell,
                CombOffsetFlag = ConditionOrderOffsetResolver.ResolveFlag(account, stop.Symbol, stop.ExchangeId, stop.Offset),
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(stop.OrderType, stop.Side),
                LimitPrice = stop.OrderPrice,
                Volume = (uint)stop.Volume,
                ValidPeriodCount = (uint)stop.ValidDays,
                ConditionExpression = expression,
                ConditionType = (uint)StopOrderProtocolMapper.ToConditionType(stop.StopType, stop.DynamicTrackUnit),
                SlidePriceType = ToSlidePriceType(stop.SlidePriceType),
                SlideValue = stop.SlideValue,
                StopLossType = (int)stop.TriggerPriceType,
                BasePriceType = (int)stop.BasePrice,
                PriceDifference = stop.PriceDifference,
            };
        }

        /// <summary>
        /// Modifies one condition order by number and builds ConditionModifyArg field by field
        /// rather than through BuildInsertArg. The condition type is resolved with hasAttachedStops
        /// false. The reply snapshot is cached the same way as in CreateAsync, including keeping
        /// the cached attached stops.
        /// </summary>
        public async Task<ResultInfo<CondiOrderInfo>> ModifyAsync(string orderNo, CondiOrderCommand command, CancellationToken cancellationToken = default)
        {
            // A null, empty or whitespace order number fails before the command is validated.
            if (string.IsNullOrWhiteSpace(orderNo))
                return new ResultInfo<CondiOrderInfo>(-1, "未指定条件单号", null);

            var validation = _validator.Validate(command);
            if (validation.IsError)
                return new ResultInfo<CondiOrderInfo>(validation.ErrorNo, validation.ErrorMsg, null);

            // The expression is computed once and reused in the request, so an empty result is
            // caught before sending.
            var expression = _mapper.ToExpression(command.Condition);
            if (string.IsNullOrEmpty(expression))
                return new ResultInfo<CondiOrderInfo>(-1, "触发条件无法转换为服务端格式", null);

            var request = new ConditionModifyArg
            {
                OrderNo = orderNo,
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(command.OrderType, command.Side),
                Volume = (uint)command.Volume,
                ConditionExpression = expression,
                LimitPrice = command.OrderPrice,
                ValidPeriodCount = (uint)command.ValidDays,
                Direction = ToActionType(command.Side),
                CombOffsetFlag = ConditionOrderOffsetResolver.ResolveFlag(command.Account, command.Symbol, command.ExchangeId, command.Offset),
                ConditionType = (int)ConditionProtocolMapper.ResolveConditionType(command.Condition, false, command.IsReverse),
                SlidePriceType = ToSlidePriceType(command.SlidePriceType),
                SlideValue = command.SlideValue,
            };

            var result = await _requestService.ModifyAsync(command.Account, request, cancellationToken).ConfigureAwait(false);
            if (result.IsError)
                return new ResultInfo<CondiOrderInfo>(result.ErrorNo, result.ErrorMsg, null);

            var info = ToOrderInfo(command.Account, result.Data);
            FillAttachedStopsFromCache(command.Account, info);
            if (info != null && _store.Upsert(command.Account, info))
                RaiseOrdersChanged(command.Account);
            return new ResultInfo<CondiOrderInfo>(0, "OK", info);
        }

        /// <summary>
        /// 复合修改（条件单 + 附加止盈止损同时修改）。
        /// 主条件的 OrderNo/PreOrderNo 取自原条件单快照。
        /// </summary>
        public async Task<ResultInfo<string>> ModifyWithStopsAsync(CondiOrderInfo existing, CondiOrderCommand command, IReadOnlyList<StopOrderCommand> stops, CancellationToken cancellationToken = default)
        {
            // Checks run in this order: the existing order, its loaded stop details, the command,
            // the main expression, then each stop. The first failure returns without a request.
            if (existing == null || string.IsNullOrWhiteSpace(existing.OrderNo))
                return new ResultInfo<string>(-1, "未指定条件单", null);

            // 详情没加载出来（附加止损单列表为空）时不能静默清空它修改；
            // 无附加止损的条件单不受影响（HasAttachedStops 为 false）。
            if (existing.HasAttachedStops && existing.AttachedStops.Count == 0)
                return new ResultInfo<string>(-1, "附加止盈止损明细尚未加载，请刷新条件单列表后重新修改", null);

            // A null list becomes empty; the nest then carries only the main item, and
            // hasAttachedStops is false.
            var incomingStops = stops ?? System.Array.Empty<StopOrderCommand>();

            var validation = _validator.Validate(command);
            if (validation.IsError)
                return new ResultInfo<string>(validation.ErrorNo, validation.ErrorMsg, null);

            var request = BuildInsertArg(command, hasAttachedStops: incomingStops.Count > 0);
            if (string.IsNullOrEmpty(request.ConditionExpression))
                return new ResultInfo<string>(-1, "触发条件无法转换为服务端格式", null);

            // With no stops this yields an empty list, not null, so it cannot fail.
            var childItems = BuildValidatedStopItems(command.Account, incomingStops, out var validationError);
            if (childItems == null)
                return validationError;

            var nestArg = new ConditionNestModifyArg
            {
                OrderNo = existing.OrderNo,
                PreOrderNo = existing.PreOrderNo,
            };
            nestArg.Items.Add(request);
            nestArg.Items.AddRange(childItems);

            var result = await _requestService.ComplexModifyAsync(command.Account, nestArg, cancellationToken).ConfigureAwait(false);
            // As with the nested insert, only OrdersChanged fires and the cache is left as it was.
            if (!result.IsError)
                RaiseOrdersChanged(command.Account);
            return result;
        }

        /// <summary>
        /// Pause, start and cancel share ExecuteAsync, which pairs each server call with the status
        /// it moves the order to.
        /// </summary>
        public Task<ResultInfo> PauseAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
            => ExecuteAsync(account, orderNo, ConditionStatus.Paused, _requestService.PauseAsync, cancellationToken);

        public Task<ResultInfo> StartAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
            => ExecuteAsync(account, orderNo, ConditionStatus.Running, _requestService.StartAsync, cancellationToken);

        public Task<ResultInfo> CancelAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
            => ExecuteAsync(account, orderNo, ConditionStatus.Canceled, _requestService.CancelAsync, cancellationToken);

        /// <summary>
        /// Unlike the status calls, deletion has no already-done check and always reaches the
        /// server once account and number are present. The cached entry is removed only after the
        /// server reports success.
        /// </summary>
        public async Task<ResultInfo> DeleteAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
        {
            if (account == null || string.IsNullOrWhiteSpace(orderNo))
                return new ResultInfo(-1, "未指定条件单");
            var result = await _requestService.DeleteAsync(account, orderNo, cancellationToken).ConfigureAwait(false);
            if (result.IsError)
                return result;

            // Deleting an order that was never cached still succeeds; it just raises no event.
            if (_store.Remove(account, orderNo))
                RaiseOrdersChanged(account);
            return result;
        }

        /// <summary>
        /// Passes straight through to the request service; nothing is cached.
        /// </summary>
        public Task<ResultInfo<bool>> SetAutoCancelAsync(BrokerAccount account, bool autoCancel, CancellationToken cancellationToken = default)
            => _requestService.SetAutoCancelAsync(account, autoCancel, cancellationToken);

        public Task<ResultInfo<bool>> QueryAutoCancelAsync(BrokerAccount account, CancellationToken cancellationToken = default)
            => _requestService.QueryAutoCancelAsync(account, cancellationToken);

        /// <summary>
        /// 查询条件单列表。
        /// 查询结果按 <paramref name="category"/> 分栏整栏替换缓存；
        /// <paramref name="productClass"/> 为商品类型过滤。
        /// </summary>
        public async Task<ResultInfo<IReadOnlyList<CondiOrderInfo>>> QueryAsync(BrokerAccount account, ConditionListCategory category = ConditionListCategory.Pending, ProductClass productClass = ProductClass.All, CancellationToken cancellationToken = default)
        {
            // Without an account the query fails before any request is sent.
            if (account == null)
                return new ResultInfo<IReadOnlyList<CondiOrderInfo>>(-1, "未指定交易账户", null);

            // The category decides how many days back to query, and that count is turned into the
            // start and end dates.
            var (startDate, endDate) = ConditionProtocolMapper.ResolveQueryDateRange(ConditionProtocolMapper.ResolveQueryDays(category));

            // The status filter follows the category, and the instrument type follows
            // productClass, with ProductClass.All mapped to Any.
            var arg = new ComplexConditionQueryArg
            {
                ConditionType = 225u,
                ConditionStatus = ConditionProtocolMapper.ToQueryStatus(category),
                InstrumentType = ToInstrumentType(productClass),
                StartDate = startDate,
                EndDate = endDate,
            };
            var result = await _requestService.ComplexQueryAsync(account, arg, cancellationToken).ConfigureAwait(false);
            if (result.IsError)
            {
                // The error is also published to the user trade log when that service is
                // registered; if it is not, this step is skipped.
                GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<IUserTradeLogService>()
                    ?.Publish($"查询条件单出错：{result.ErrorMsg}", account);
                return new ResultInfo<IReadOnlyList<CondiOrderInfo>>(result.ErrorNo, result.ErrorMsg, null);
            }

            // 过滤掉附加在止损止盈单上的子单，避免上层条件单列表出现重复行。
            var orders = (result.Data ?? new List<ConditionOrderSnapshot>())
                .Where(snapshot => !StopOrderProtocolMapper.BelongToStopOrder(snapshot.ConditionType))
                .Select(snapshot => ToOrderInfo(account, snapshot))
                .Where(order => order != null)
                .ToList();
            // The category is replaced with the filtered list, from which ToOrderInfo has already
            // dropped snapshots that lack an order number.
            _store.ReplaceCategory(account, category, orders);
            // Fires on every successful query, whether or not anything changed.
            RaiseOrdersChanged(account);
            // The returned list is read back from the store, not taken from the list just built.
            return new ResultInfo<IReadOnlyList<CondiOrderInfo>>(0, "OK", _store.GetOrders(account, category));
        }

        /// <summary>商品类型 → 条件单协议商品类型枚举。</summary>
        private static ConditionInstrumentType ToInstrumentType(ProductClass productClass)
        {
            switch (productClass)
            {
                case ProductClass.Futures:
                    return ConditionInstrumentType.Future;
                case ProductClass.Option:
                    return ConditionInstrumentType.Option;
                // ProductClass.All, and any value not listed, queries every instrument type.
                default:
                    return ConditionInstrumentType.Any;
            }
        }

        /// <summary>
        /// The batch variants pass the public single-order methods, so each successful item also
        /// updates the cache through ExecuteAsync.
        /// </summary>
        public Task<BatchOperationResult> PauseBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default)
            => RunBatchAsync(account, orderNos, ConditionStatus.Paused, PauseAsync, cancellationToken);

        public Task<BatchOperationResult> StartBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default)
            => RunBatchAsync(account, orderNos, ConditionStatus.Running, StartAsync, cancellationToken);

        public Task<BatchOperationResult> CancelBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, CancellationToken cancellationToken = default)
            => RunBatchAsync(account, orderNos, ConditionStatus.Canceled, CancelAsync, cancellationToken);

        /// <summary>
        /// A null category is forwarded to the store unchanged.
        /// </summary>
        public IReadOnlyList<CondiOrderInfo> GetOrders(BrokerAccount account, ConditionListCategory? category = null)
        {
            return _store.GetOrders(account, category);
        }

        /// <summary>某账户下指定分栏的条件单数量。</summary>
        public int CountByCategory(BrokerAccount account, ConditionListCategory category)
        {
            return _store.CountByCategory(account, category);
        }

        /// <summary>
        /// Detaches the three handlers once; the store and the subscribers of the public events are
        /// left as they are.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _requestService.ConditionOrderChanged -= OnConditionOrderChanged;
            _requestService.TriggerPriceChanged -= OnTriggerPriceChanged;
            _requestService.Inited -= OnAccountInited;
        }

        /// <summary>
        /// Shared body of pause, start and cancel. It checks the arguments and skips the server
        /// when the cached order already has the target status. After a successful call it writes
        /// the target status and its category into the cache. An order that is not cached is still
        /// sent to the server, but nothing is cached for it afterwards.
        /// </summary>
        private async Task<ResultInfo> ExecuteAsync(BrokerAccount account, string orderNo, ConditionStatus targetStatus, Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> call, CancellationToken cancellationToken)
        {
            if (account == null)
                return new ResultInfo(-1, "未指定条件单");
            if (string.IsNullOrWhiteSpace(orderNo))
                return new ResultInfo(-1, "未指定条件单");
            // Returns code 0 without a request, judged only from the local cache.
            if (IsAlreadyInTargetState(account, orderNo, targetStatus))
                return new ResultInfo(0, "OK");

            var result = await call(account, orderNo, cancellationToken).ConfigureAwait(false);
            if (result.IsError)
                return result;

            var current = _store.Find(account, orderNo);
            if (current != null)
            {
                // Works on a clone and hands it to Upsert instead of editing the cached object
                // directly.
                var updated = current.Clone();
                // 操作成功即认为达到目标状态。
                updated.Status = targetStatus;
                // The category is recomputed from the target status so that the two stay
                // consistent in the cache.
                updated.Category = ConditionProtocolMapper.ToCategory(targetStatus);
                if (_store.Upsert(account, updated))
                    RaiseOrdersChanged(account);
            }
            return result;
        }

        /// <summary>
        /// True only when the order is cached and its status equals the target; an order that is
        /// not cached is never treated as done.
        /// </summary>
        private bool IsAlreadyInTargetState(BrokerAccount account, string orderNo, ConditionStatus targetStatus)
        {
            var current = _store.Find(account, orderNo);
            return current != null && current.Status == targetStatus;
        }

        /// <summary>
        /// 批量发送暂停/启动/取消。
        /// 协议无批量接口，这里限定并发度为 <see cref="BatchConcurrency"/>。
        /// </summary>
        private async Task<BatchOperationResult> RunBatchAsync(BrokerAccount account, IReadOnlyList<string> orderNos, ConditionStatus targetStatus, Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> call, CancellationToken cancellationToken)
        {
            // Counts each order as skipped, succeeded or failed; each failure also keeps the order
            // number together with the server's error message.
            var batch = new BatchOperationResult();
            var failures = new List<KeyValuePair<string, string>>();
            // No account, or no order numbers, gives a result with zero counts and an empty
            // failure list rather than a null one.
            if (account == null || orderNos == null || orderNos.Count == 0)
            {
                batch.Failures = failures;
                return batch;
            }

            // Null or whitespace entries are dropped without being counted, so the three counts
            // can add up to less than the input size. Duplicates are kept and processed
            // separately.
            var normalized = orderNos.Where(orderNo => !string.IsNullOrWhiteSpace(orderNo)).ToList();
            // The semaphore admits at most BatchConcurrency calls at once. With seven orders,
            // three calls start, and each later one waits until a running call releases a slot. A
            // cancelled wait throws, and Task.WhenAll passes that exception out instead of
            // returning a result.
            using (var gate = new SemaphoreSlim(BatchConcurrency, BatchConcurrency))
            {
                // The lambdas run concurrently after their awaits, so the counts and the failure
                // list are touched only under this lock.
                var sync = new object();
                await Task.WhenAll(normalized.Select(async orderNo =>
                {
                    await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // The single-order call repeats this check; here it only decides whether
                        // the order is counted as skipped.
                        if (IsAlreadyInTargetState(account, orderNo, targetStatus))
                        {
                            lock (sync) { batch.SkippedCount++; }
                            return;
                        }

                        var result = await call(account, orderNo, cancellationToken).ConfigureAwait(false);
                        lock (sync)
                        {
                            if (result.IsError)
                            {
                                batch.FailedCount++;
                                failures.Add(new KeyValuePair<string, string>(orderNo, result.ErrorMsg));
                            }
                            else
                                batch.SucceededCount++;
                        }
                    }
                    finally
                    {
                        // Released in finally so that a call which throws still frees its slot.
                        // WaitAsync sits outside the try, so a cancelled wait never releases a
                        // slot it did not take.
                        gate.Release();
                    }
                })).ConfigureAwait(false);
            }

            batch.Failures = failures;
            return batch;
        }

        /// <summary>
        /// Builds the main insert argument from a command. ConditionExpression is empty when the
        /// mapper cannot translate the condition, so callers either check it or overwrite it before
        /// sending.
        /// </summary>
        private ConditionInsertArg BuildInsertArg(CondiOrderCommand command, bool hasAttachedStops = false)
        {
            return new ConditionInsertArg
            {
                ConditionType = ConditionProtocolMapper.ResolveConditionType(command.Condition, hasAttachedStops, command.IsReverse),
                InstrumentId = ConditionProtocolMapper.ToGatewaySymbol(command.Symbol, command.ExchangeId),
                ExchangeId = command.ExchangeId,
                InstrumentType = command.IsOption ? ConditionInstrumentType.Option : ConditionInstrumentType.Future,
                Direction = ToActionType(command.Side),
                CombOffsetFlag = ConditionOrderOffsetResolver.ResolveFlag(command.Account, command.Symbol, command.ExchangeId, command.Offset),
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(command.OrderType, command.Side),
                LimitPrice = command.OrderPrice,
                Volume = (uint)command.Volume,
                ValidPeriodCount = (uint)command.ValidDays,
                ConditionExpression = _mapper.ToExpression(command.Condition),
                SlidePriceType = ToSlidePriceType(command.SlidePriceType),
                SlideValue = command.SlideValue,
            };
        }

        /// <summary>把查询结果中的附加止盈止损子单转成页面结构。</summary>
        private static IReadOnlyList<StopOrderInfo> ToAttachedStops(BrokerAccount account, ConditionOrderSnapshot snapshot)
        {
            // Returns an empty list, not null, when there are no nested conditions, so callers can
            // read AttachedStops.Count without a null check.
            var stops = new List<StopOrderInfo>();
            if (snapshot.NestConditions == null || snapshot.NestConditions.Count == 0)
                return stops;

            foreach (var child in snapshot.NestConditions)
            {
                // Children that StopOrderOp cannot convert are logged and left out, so the result
                // can be shorter than NestConditions.
                var stop = StopOrderOp.ToStopOrderInfo(account, child);
                if (stop != null)
                {
                    stops.Add(stop);
                    continue;
                }

                // 解析失败时把原始协议字段打全，便于定位
                LogHelper.Trade.LogWarn(
                    $"[CondiOrderOp] 附加子单解析失败已丢弃 parentNo={snapshot.OrderNo} childNo={child?.OrderNo} " +
                    $"condition='{child?.ConditionExpression}' stopLossType={child?.StopLossType} " +
                    $"basePriceType={child?.BasePriceType} priceDiff={child?.PriceDifference} " +
                    $"triggerPrice={child?.TriggerPrice} volume={child?.Volume}");
            }

            return stops;
        }

        /// <summary>
        /// 把本地缓存里上一份条件单的附加止损列表带过去。
        /// 新快照里没有附加单时沿用缓存，避免附加止损突然消失；有新附加单时不覆盖。
        /// </summary>
        private void FillAttachedStopsFromCache(BrokerAccount account, CondiOrderInfo info)
        {
            // Only an empty stop list is filled from the cache; a null info, or one that already
            // has stops, is left alone.
            if (info == null || info.AttachedStops.Count > 0)
                return;
            var cached = _store.Find(account, info.OrderNo);
            if (cached != null && cached.AttachedStops.Count > 0)
                info.AttachedStops = cached.AttachedStops;
        }

        /// <summary>
        /// 改单时间：<see cref="ConditionOrderSnapshot.ModifyTime"/> 为空时
        /// 退化用 <see cref="ConditionOrderSnapshot.InsertTime"/> 以免列表时间列为空。
        /// </summary>
        private static string ResolveModifyTime(ConditionOrderSnapshot snapshot)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.ModifyTime))
                return snapshot.ModifyTime;
            return snapshot.InsertTime ?? string.Empty;
        }

        /// <summary>
        /// Converts a server snapshot into CondiOrderInfo. It returns null for a null snapshot or
        /// one with no order number, and every caller checks for that null.
        /// </summary>
        private CondiOrderInfo ToOrderInfo(BrokerAccount account, ConditionOrderSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrEmpty(snapshot.OrderNo))
                return null;
            var status = ConditionProtocolMapper.ToStatus((int)snapshot.Status);
            var symbol = ConditionProtocolMapper.ToDisplaySymbol(snapshot.InstrumentId, snapshot.ExchangeId) ?? string.Empty;
            // The parse result is ignored. Condition receives whatever TryParse left in draft,
            // while RawCondition keeps the original text.
            _mapper.TryParse(symbol, snapshot.ConditionExpression, out var draft);
            // Any direction other than Sell is read as Buy.
            var side = snapshot.Direction == ConditionActionType.Sell ? OrderSide.Sell : OrderSide.Buy;
            var slidePriceType = (SlidePriceType)snapshot.SlidePriceType;
            // The order type is derived from the protocol price type, the side and the limit
            // price, then adjusted by the slide price type.
            var orderType = ConditionProtocolMapper.ApplySlidePriceType(
                ConditionProtocolMapper.ToOrderType((int)snapshot.OrderPriceType, side, snapshot.LimitPrice), slidePriceType);
            // IsReverse and HasAttachedStops come from comparing ConditionType with fixed values,
            // and OrderFailed comes from the TriggerAndEntrustFail status. ExpireDate is formatted
            // with the invariant culture, so the text does not depend on the machine's locale.
            return new CondiOrderInfo
            {
                Account = account,
                OrderNo = snapshot.OrderNo,
                Symbol = symbol,
                ExchangeId = snapshot.ExchangeId,
                Status = status,
                Category = ConditionProtocolMapper.ToCategory(status),
                Side = side,
                Offset = ConditionProtocolMapper.ToOffset(snapshot.CombOffsetFlag),
                OrderType = orderType,
                OrderPrice = snapshot.LimitPrice,
                Volume = snapshot.Volume,
                ValidDays = snapshot.ValidPeriodCount,
                Condition = draft,
                RawCondition = snapshot.ConditionExpression ?? string.Empty,
                TriggerPrice = snapshot.TriggerPrice,
                Message = snapshot.Message ?? string.Empty,
                InsertTime = snapshot.InsertTime ?? string.Empty,
                ModifyTime = ResolveModifyTime(snapshot),
                TriggerTime = snapshot.TriggerTime ?? string.Empty,
                OrderFailed = snapshot.Status == ConditionOrderStatus.TriggerAndEntrustFail,
                ExpireDate = snapshot.ExpireDate.ToString(System.Globalization.CultureInfo.InvariantCulture),
                IsReverse = snapshot.ConditionType == 128,
                SlidePriceType = slidePriceType,
                SlideValue = snapshot.SlideValue,
                AttachedStops = ToAttachedStops(account, snapshot),
                HasAttachedStops = snapshot.ConditionType == 32L,
                EndTime = snapshot.EndTime ?? string.Empty,
                PreOrderNo = snapshot.PreOrderNo ?? string.Empty,
            };
        }

        /// <summary>
        /// Handles a push for one order: it converts the snapshot, keeps the cached stops and
        /// upserts. On a reported change it writes the trigger log and raises OrdersChanged.
        /// OrderChanged fires for every push that converts, changed or not.
        /// </summary>
        private void OnConditionOrderChanged(BrokerAccount account, ConditionOrderSnapshot snapshot)
        {
            // 附加在止损止盈单上的相关子单单独推送，过滤掉避免主条件单列表出现重复行
            if (snapshot == null || StopOrderProtocolMapper.BelongToStopOrder(snapshot.ConditionType))
                return;

            var info = ToOrderInfo(account, snapshot);
            if (info == null)
            {
                LogHelper.Trade.LogError($"[CondiOrderOp] 条件单推送无法解析为业务快照，已丢弃。orderNo={snapshot?.OrderNo}, status={snapshot?.Status}");
                return;
            }
            // Must run before Upsert; otherwise a push without nested stops would replace the
            // cached stops with an empty list.
            FillAttachedStopsFromCache(account, info);
            var changed = _store.Upsert(account, info);
            if (changed)
            {
                // The log is written only when Upsert reports a change, so a push the store sees
                // as unchanged writes nothing.
                PublishTriggeredLog(account, info);
                RaiseOrdersChanged(account);
            }
            RaiseOrderChanged(account, info);
        }

        /// <summary>
        /// Subscriber exceptions are reported and swallowed, so a failing listener cannot break
        /// push handling or the calling method.
        /// </summary>
        private void RaiseOrderChanged(BrokerAccount account, CondiOrderInfo info)
        {
            try
            {
                OrderChanged?.Invoke(account, info);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CondiOrderOp.RaiseOrderChanged", "");
            }
        }

        /// <summary>条件触发成功时写一条业务日志；仅状态为已触发时才写，避免重复刷屏。</summary>
        private static void PublishTriggeredLog(BrokerAccount account, CondiOrderInfo info)
        {
            // Any status other than Triggered writes nothing.
            if (info.Status != ConditionStatus.Triggered)
                return;
            var logService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<IUserTradeLogService>();
            if (logService == null)
                return;

            // A reverse order takes precedence over the offset when the text is chosen.
            var offsetText = info.IsReverse ? "反手" : info.Offset == Offset.Open ? "开仓" : "平仓";
            var message = $"云条件单已触发，{info.Symbol} {info.Side.GetEnumDescription()} {offsetText} {info.Volume}手";
            // 委托失败时补原因
            if (info.OrderFailed)
            {
                // 仅模拟账户发送；实盘委托失败时不发
                if (!GalvaRia.ServiceBase.Instruments.CompanyCollection.IsMoNi(account))
                    return;
                message += $" 委托失败：{info.Message}";
            }

            logService.Publish(message, account);
        }

        /// <summary>
        /// Updates only the TriggerPrice of an order that is already cached; pushes for unknown
        /// orders are ignored. OrdersChanged fires after the upsert whatever Upsert returns.
        /// </summary>
        private void OnTriggerPriceChanged(BrokerAccount account, ConditionTriggerPriceChanged changed)
        {
            if (changed == null)
                return;
            var existing = _store.Find(account, changed.OrderNo);
            if (existing == null)
                return;
            var clone = existing.Clone();
            clone.TriggerPrice = changed.TriggerPrice;
            _store.Upsert(account, clone);
            RaiseOrdersChanged(account);
        }

        /// <summary>
        /// A failed init clears the account's cached orders and notifies listeners; a successful
        /// one only raises SessionReady and starts no query.
        /// </summary>
        private void OnAccountInited(BrokerAccount account, bool success)
        {
            if (!success)
            {
                _store.Clear(account);
                RaiseOrdersChanged(account);
                return;
            }
            try
            {
                SessionReady?.Invoke(account);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CondiOrderOp.SessionReady", "");
            }
        }

        /// <summary>
        /// Same exception handling as RaiseOrderChanged; it is called from both the async methods
        /// and the push handlers.
        /// </summary>
        private void RaiseOrdersChanged(BrokerAccount account)
        {
            try
            {
                OrdersChanged?.Invoke(account);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "CondiOrderOp.RaiseOrdersChanged", "");
            }
        }

        /// <summary>
        /// Any side other than Sell maps to Buy.
        /// </summary>
        private static ConditionActionType ToActionType(OrderSide side)
            => side == OrderSide.Sell ? ConditionActionType.Sell : ConditionActionType.Buy;

        /// <summary>
        /// Only CounterPartyPrice and LastPrice map to a slide type; every other value sends None.
        /// </summary>
        private static ConditionSlidePriceType ToSlidePriceType(SlidePriceType slidePriceType)
        {
            switch (slidePriceType)
            {
                case SlidePriceType.CounterPartyPrice:
                    return ConditionSlidePriceType.Direct;
                case SlidePriceType.LastPrice:
                    return ConditionSlidePriceType.Slippage;
                default:
                    return ConditionSlidePriceType.None;
            }
        }
    }
}

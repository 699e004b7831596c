#region 文件头部注释
// ============================================================================
// 文件名: StopOrderOp.cs
// 描述: 止盈止损委托业务操作类。
//       该类先做本地校验，再通过条件单协议层把请求映射到服务端；下单响应和后续推送都会经过
//       StopOrderStore 聚合成统一的 `StopOrderInfo`，所以读取的是统一缓存。
// ============================================================================
#endregion

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Logging;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.TradeCenter.ConditionOrders;

namespace GalvaRia.TradeCenter.StopOrders
{
    /// <summary>
    /// 止盈止损委托业务操作类。
    /// 聚合止盈止损相关的下单、查询、改单、暂停、恢复、删除操作，以及从服务端推送中获取的最新状态。
    /// </summary>
    public sealed class StopOrderOp : IStopOrderOpService, IDisposable
    {
        /// <summary>
        /// Gateway client shared with the rest of the trade center. It serves both as the target of
        /// every insert, modify, status and query request and as the source of the three push
        /// events subscribed in the constructor.
        /// </summary>
        private readonly IConditionRequestService _requestService;
        /// <summary>
        /// Translates between StopOrderCommand fields and the server's condition expression text,
        /// in both directions. The validator gets the same instance when built through
        /// CreateDefault.
        /// </summary>
        private readonly StopOrderProtocolMapper _mapper;
        private readonly StopOrderValidator _validator;
        /// <summary>
        /// The cache is created here and owned by this instance rather than injected. Every read
        /// method (GetStopOrders, CountByCategory, Find) answers only from it, and every successful
        /// request or push writes into it.
        /// </summary>
        private readonly StopOrderStore _store = new StopOrderStore();
        /// <summary>
        /// Set by the first Dispose call so later calls return early instead of unsubscribing
        /// again.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 初始化 <see cref="StopOrderOp"/> 类的新实例。
        /// </summary>
        public StopOrderOp(
            IConditionRequestService requestService,
            StopOrderProtocolMapper mapper,
            StopOrderValidator validator)
        {
            // The three dependencies are stored as given. A null requestService fails on the
            // subscription lines below.
            _requestService = requestService;
            _mapper = mapper;
            _validator = validator;
            // Subscriptions start as soon as the object exists, so pushes can fill the cache
            // before any QueryAsync call. Dispose removes these same three handlers.
            _requestService.ConditionOrderChanged += OnConditionOrderChanged;
            _requestService.TriggerPriceChanged += OnTriggerPriceChanged;
            _requestService.Inited += OnSessionInited;
        }

        /// <summary>
        /// 工厂方法：用行情缓存里的合约最小变动价构造默认的 <see cref="StopOrderOp"/>。
        /// </summary>
        public static StopOrderOp CreateDefault(IConditionRequestService requestService)
        {
            // The mapper receives GetPriceStep as a delegate, so each price-step lookup reads the
            // instrument table at the moment it is needed rather than at construction. The
            // validator is built on the same mapper instance.
            StopOrderProtocolMapper mapper = new StopOrderProtocolMapper(GetPriceStep);
            return new StopOrderOp(requestService, mapper, new StopOrderValidator(mapper));
        }

        /// <summary>
        /// Returns the minimum price move for a symbol, or 0 when it cannot be found.
        /// </summary>
        private static double GetPriceStep(string symbol)
        {
            // An empty symbol or an unloaded variety table gives 0 rather than throwing. What the
            // mapper does with a 0 step is decided inside the mapper.
            if (string.IsNullOrEmpty(symbol) || GalvaRia.ServiceBase.Instruments.VarietyManager.VarietyInfos == null)
            {
                return 0;
            }
            // The symbol is parsed into a Code_F so its variety code can be used as the key into
            // the variety table.
            GalvaRia.ServiceBase.Instruments.Code_F code = new GalvaRia.ServiceBase.Instruments.Code_F(symbol);
            // An unknown variety also gives 0.
            if (!GalvaRia.ServiceBase.Instruments.VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out GalvaRia.Model.VarietyInfo info))
            {
                return 0;
            }
            return info.PriceStep;
        }

        /// <summary>
        /// 止盈止损缓存整体变化事件。
        /// </summary>
        public event Action<BrokerAccount> StopOrdersChanged;

        /// <summary>
        /// 单笔止盈止损状态变化事件。
        /// </summary>
        public event Action<BrokerAccount, StopOrderInfo> StopOrderChanged;

        /// <summary>
        /// 移动止损计算出的止损价变化事件。
        /// 动态止损单(<see cref="StopType.Trailing"/>)的最新价反映在条件单的 <c>triggerPrice</c> 字段，
        /// 随 ConditionTriggerRsp 推送下来；这里把它回调给 UI 刷新“最新价 / 止损市价”单元格。
        /// </summary>
        public event Action<BrokerAccount, string, double> TriggerPriceChanged;

        /// <summary>
        /// 条件单服务会话初始化事件。
        /// </summary>
        public event Action<BrokerAccount> SessionReady;

        /// <summary>
        /// 判断止损委托单的参数是否在适当的范围内
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private static ResultInfo ValidateCommandScope(StopOrderCommand cmd)
        {
            // Only the combination of Trailing stop type with PriceCompare trigger is rejected. A
            // null command passes this check, but it has already gone through the validator before
            // this method is called.
            if (cmd != null && cmd.StopType == StopType.Trailing && cmd.TriggerPriceType == TriggerPriceType.PriceCompare)
            {
                return new ResultInfo(-1, "动态追踪止损不支持服务端自算基准价，请改用开仓附加止盈止损");
            }
            return new ResultInfo();
        }

        /// <summary>
        /// 异步创建止盈止损请求。
        /// 创建成功后会同时更新本地缓存，避免窗口刚下单就需要等待服务端首个快照。
        /// </summary>
        public async Task<ResultInfo<StopOrderInfo>> CreateAsync(StopOrderCommand command, CancellationToken cancellationToken = default(CancellationToken))
        {
            // 先校验一轮，直接结束。
            ResultInfo validate = _validator.Validate(command);
            // Validation order is validator, then scope check, then expression building. The first
            // failure is returned with its own error number, and no request is sent.
            if (validate.IsError)
            {
                return new ResultInfo<StopOrderInfo>(validate.ErrorNo, validate.ErrorMsg);
            }
            // This runs after the validator, so a command the validator accepts can still be
            // refused here.
            ResultInfo scope = ValidateCommandScope(command);
            if (scope.IsError)
            {
                return new ResultInfo<StopOrderInfo>(scope.ErrorNo, scope.ErrorMsg);
            }
            // The current local time is passed to the mapper together with the command when
            // building the expression. ModifyAsync does the same.
            string expression = _mapper.ToExpression(command, DateTime.Now);
            // A null or empty expression means the mapper could not express the command, so the
            // request stops here before reaching the gateway.
            if (string.IsNullOrEmpty(expression))
            {
                return new ResultInfo<StopOrderInfo>(-1, "止盈止损条件无法转换为服务端格式");
            }
            // BuildInsertArg resolves the gateway symbol and offset flag from the same command
            // fields.
            ConditionInsertArg arg = BuildInsertArg(command, expression);
            // 调用网关插入
            ResultInfo<ConditionOrderSnapshot> result = await _requestService.InsertAsync(command.Account, arg, cancellationToken).ConfigureAwait(false);
            // 网关返回的结果
            if (result.IsError)
            {
                return new ResultInfo<StopOrderInfo>(result.ErrorNo, result.ErrorMsg);
            }
            // Returns null when the gateway snapshot is null or its expression cannot be parsed
            // back. In that case the cache is left alone, but the call still reports success.
            StopOrderInfo info = ToStopOrderInfo(command.Account, result.Data);
            // Upsert's result decides whether the list-changed event fires. For example, an insert
            // whose snapshot was already written by an earlier push reports no change, and no
            // event is raised.
            if (info != null && _store.Upsert(command.Account, info))
            {
                RaiseStopOrdersChanged(command.Account);
            }
            // Data may be null here even though the result is OK, as described above.
            return new ResultInfo<StopOrderInfo>(0, "OK", info);
        }

        /// <summary>
        /// 异步修改止盈止损请求。
        /// </summary>
        public async Task<ResultInfo<StopOrderInfo>> ModifyAsync(string stopId, StopOrderCommand command, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The order number is checked before the command, so a blank stopId is reported even
            // when the command is also invalid.
            if (string.IsNullOrWhiteSpace(stopId))
            {
                return new ResultInfo<StopOrderInfo>(-1, "未指定止盈止损单号");
            }
            ResultInfo validate = _validator.Validate(command);
            if (validate.IsError)
            {
                return new ResultInfo<StopOrderInfo>(validate.ErrorNo, validate.ErrorMsg);
            }
            ResultInfo scope = ValidateCommandScope(command);
            if (scope.IsError)
            {
                return new ResultInfo<StopOrderInfo>(scope.ErrorNo, scope.ErrorMsg);
            }
            string expression = _mapper.ToExpression(command, DateTime.Now);
            if (string.IsNullOrEmpty(expression))
            {
                return new ResultInfo<StopOrderInfo>(-1, "止盈止损条件无法转换为服务端格式");
            }
            // The modify request addresses the order only by stopId. Unlike BuildInsertArg, it
            // sends no instrument, instrument type or exchange fields. The remaining fields are
            // derived the same way as for an insert.
            ConditionModifyArg arg = new ConditionModifyArg
            {
                OrderNo = stopId,
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(command.OrderType, command.Side),
                Volume = (uint)command.Volume,
                ConditionExpression = expression,
                LimitPrice = command.OrderPrice,
                ValidPeriodCount = (uint)command.ValidDays,
                Direction = ToConditionActionType(command.Side),
                CombOffsetFlag = App.ConditionalOrder.OffsetResolver.ResolveOffsetFlag(command.Account, command.Symbol, command.ExchangeId, command.Offset),
                ConditionType = ToConditionType(command),
                SlidePriceType = ToConditionSlidePriceType(command.SlidePriceType),
                SlideValue = command.SlideValue
            };
            
            // 调用网关修改
            ResultInfo<ConditionOrderSnapshot> result = await _requestService.ModifyAsync(command.Account, arg, cancellationToken).ConfigureAwait(false);
            // 错误返回
            if (result.IsError)
            {
                // On failure the cache is not touched, so it keeps the order as it was before the
                // modify.
                return new ResultInfo<StopOrderInfo>(result.ErrorNo, result.ErrorMsg);
            }
            // 将网关返回的条件单转换成委托业务对象，并更新缓存
            StopOrderInfo info = ToStopOrderInfo(command.Account, result.Data);
            // The returned snapshot replaces the cached entry with the same number, if Upsert
            // reports a change.
            if (info != null && _store.Upsert(command.Account, info))
            {
                RaiseStopOrdersChanged(command.Account);
            }
            return new ResultInfo<StopOrderInfo>(0, "OK", info);
        }

        /// <summary>
        /// 异步暂停止盈止损请求。
        /// </summary>
        public Task<ResultInfo> PauseAsync(BrokerAccount account, string stopId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Pause, start and cancel differ only in the target status and the gateway method
            // passed to ChangeStatusAsync.
            return ChangeStatusAsync(account, stopId, ConditionStatus.Paused, _requestService.PauseAsync, cancellationToken);
        }

        /// <summary>
        /// 异步启动止盈止损请求。
        /// </summary>
        public Task<ResultInfo> StartAsync(BrokerAccount account, string stopId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return ChangeStatusAsync(account, stopId, ConditionStatus.Active, _requestService.StartAsync, cancellationToken);
        }

        /// <summary>
        /// 异步撤销止盈止损请求。
        /// 收到成功回执后主动更新本地缓存中的状态，不等待服务端推送。
        /// </summary>
        public Task<ResultInfo> CancelAsync(BrokerAccount account, string stopId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Cancel keeps the entry in the cache with Canceled status. Removal from the cache
            // happens only in DeleteAsync.
            return ChangeStatusAsync(account, stopId, ConditionStatus.Canceled, _requestService.CancelAsync, cancellationToken);
        }

        /// <summary>
        /// 异步删除止盈止损请求。
        /// </summary>
        public async Task<ResultInfo> DeleteAsync(BrokerAccount account, string stopId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Both a null account and a blank number are refused before any gateway call.
            if (account == null || string.IsNullOrWhiteSpace(stopId))
            {
                return new ResultInfo(-1, "未指定止盈止损单");
            }
            // Unlike ChangeStatusAsync, delete does not first check the cache, so a delete request
            // is sent even for an order number the cache does not hold.
            ResultInfo result = await _requestService.DeleteAsync(account, stopId, cancellationToken).ConfigureAwait(false);
            if (result.IsError)
            {
                return result;
            }
            // Remove returns false when the order was not cached. In that case the gateway result
            // is returned without raising the list event.
            if (_store.Remove(account, stopId))
            {
                RaiseStopOrdersChanged(account);
            }
            return result;
        }

        /// <summary>
        /// 异步查询止盈止损请求。
        /// 查询结果会按状态分类覆盖缓存。
        /// </summary>
        public async Task<ResultInfo<IReadOnlyList<StopOrderInfo>>> QueryAsync(BrokerAccount account, ConditionListCategory category = ConditionListCategory.All, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null account is refused locally because both the query and the cache are keyed by
            // account.
            if (account == null)
            {
                return new ResultInfo<IReadOnlyList<StopOrderInfo>>(-1, "未指定交易账户");
            }
            (uint, uint) dateRange = ConditionProtocolMapper.ResolveQueryDateRange(StopOrderProtocolMapper.ResolveQueryDays(category));
            // The category chooses both the status filter and, through ResolveQueryDays, how many
            // days back the date range reaches.
            ComplexConditionQueryArg query = new GalvaRia.Model.ComplexConditionQueryArg
            {
                ConditionType = 26, // 固定为止盈止损条件单类型
                ConditionStatus = ConditionProtocolMapper.ToQueryStatus(category),
                InstrumentType = GalvaRia.Model.ConditionInstrumentType.StopProfitLoss,
                StartDate = dateRange.Item1,
                EndDate = dateRange.Item2
            };
            // The gateway may return snapshots of other condition types. These are filtered out
            // below.
            ResultInfo<List<ConditionOrderSnapshot>> result = await _requestService.ComplexQueryAsync(account, query, cancellationToken).ConfigureAwait(false);
            if (result.IsError)
            {
                return new ResultInfo<IReadOnlyList<StopOrderInfo>>(result.ErrorNo, result.ErrorMsg);
            }
            List<StopOrderInfo> items = new List<StopOrderInfo>();
            // A null data list is treated as empty. The category is then replaced with an empty
            // list, which clears it in the cache.
            foreach (ConditionOrderSnapshot snapshot in result.Data ?? new List<ConditionOrderSnapshot>())
            {
                // Snapshots that belong to a stop order but fail to parse are dropped.
                // ToStopOrderInfo logs them and returns null.
                if (StopOrderProtocolMapper.BelongToStopOrder(snapshot.ConditionType))
                {
                    StopOrderInfo info = ToStopOrderInfo(account, snapshot);
                    if (info != null)
                    {
                        items.Add(info);
                    }
                }
            }
            // Only entries of the queried category are replaced, so other categories keep their
            // cached entries.
            _store.ReplaceCategory(account, category, items);
            // Raised after every successful query, even when nothing changed, unlike the
            // Upsert-guarded paths.
            RaiseStopOrdersChanged(account);
            return new ResultInfo<IReadOnlyList<StopOrderInfo>>(0, "OK", items);
        }

        /// <summary>
        /// 获取本地缓存的止盈止损委托列表。若指定分类，则仅返回该分类下的委托。
        /// </summary>
        public IReadOnlyList<StopOrderInfo> GetStopOrders(BrokerAccount account, ConditionListCategory? category = null)
        {
            return _store.GetOrders(account, category);
        }

        /// <summary>
        /// 获取本地缓存中指定分类的止盈止损委托数量。
        /// </summary>
        public int CountByCategory(BrokerAccount account, ConditionListCategory category)
        {
            return _store.CountByCategory(account, category);
        }

        /// <summary>
        /// 查找本地缓存中单号匹配的止盈止损委托。
        /// </summary>
        public StopOrderInfo Find(BrokerAccount account, string stopId)
        {
            return _store.Find(account, stopId);
        }

        /// <summary>
        /// 释放资源。
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing, so the handlers are never removed twice.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // After this no more pushes reach the cache. The cache and the public events stay
            // usable through the other methods.
            _requestService.ConditionOrderChanged -= OnConditionOrderChanged;
            _requestService.TriggerPriceChanged -= OnTriggerPriceChanged;
            _requestService.Inited -= OnSessionInited;
        }

        /// <summary>
        /// 异步更改止盈止损请求的状态（暂停、启动、撤销）。成功后同步把本地缓存里的状态写成 <paramref name="expectedStatus"/>，
        /// 不依赖服务端推送。
        /// </summary>
        private async Task<ResultInfo> ChangeStatusAsync(
            BrokerAccount account,
            string stopId,
            ConditionStatus expectedStatus,
            Func<BrokerAccount, string, CancellationToken, Task<ResultInfo>> operation,
            CancellationToken cancellationToken)
        {
            // Shared guard for pause, start and cancel.
            if (account == null || string.IsNullOrWhiteSpace(stopId))
            {
                return new ResultInfo(-1, "未指定止盈止损单");
            }
            // The cache is read before the request. For example, cancelling an order cached as
            // Canceled returns OK without calling the gateway.
            StopOrderInfo cached = _store.Find(account, stopId);
            // An uncached order always goes to the gateway, since its current status is unknown
            // here.
            if (cached != null && cached.Status == expectedStatus)
            {
                // 已经是目标状态（例如重复撤销），不发请求。
                return new ResultInfo(0, "OK");
            }
            ResultInfo result = await operation(account, stopId, cancellationToken).ConfigureAwait(false);
            // When the order was not cached there is nothing to update, so the gateway result is
            // returned as is. Any later push will add the order.
            if (result.IsError || cached == null)
            {
                return result;
            }
            // The cached object is copied and the copy is edited, so the cache changes only
            // through Upsert.
            StopOrderInfo updated = cached.Clone();
            updated.Status = expectedStatus;
            // The category is recomputed from the new status, so category filters in GetStopOrders
            // and CountByCategory match the changed order.
            updated.Category = ConditionProtocolMapper.ToCategory(expectedStatus);
            if (_store.Upsert(account, updated))
            {
                RaiseStopOrdersChanged(account);
            }
            return result;
        }

        /// <summary>
        /// 构造合约信息，以便创建止盈止损请求。
        /// </summary>
        private ConditionInsertArg BuildInsertArg(StopOrderCommand command, string expression)
        {
            // IsOption chooses between the option and plain instrument types. The symbol is
            // converted to the gateway form using the exchange.
            return new ConditionInsertArg
            {
                InstrumentId = ConditionProtocolMapper.ToGatewaySymbol(command.Symbol, command.ExchangeId),
                InstrumentType = command.IsOption ? ConditionInstrumentType.Option : ConditionInstrumentType.Instrument,
                ExchangeId = command.ExchangeId,
                Direction = ToConditionActionType(command.Side),
                CombOffsetFlag = App.ConditionalOrder.OffsetResolver.ResolveOffsetFlag(command.Account, command.Symbol, command.ExchangeId, command.Offset),
                OrderPriceType = (ConditionOrderPriceType)ConditionProtocolMapper.ToOrderPriceType(command.OrderType, command.Side),
                LimitPrice = command.OrderPrice,
                Volume = (uint)command.Volume,
                ValidPeriodCount = (uint)command.ValidDays,
                ConditionExpression = expression,
                ConditionType = (uint)ToConditionType(command),
                SlidePriceType = ToConditionSlidePriceType(command.SlidePriceType),
                SlideValue = command.SlideValue
            };
        }

        /// <summary>
        /// The condition type depends on both the stop type and the dynamic track unit. The mapping
        /// itself is done by StopOrderProtocolMapper.
        /// </summary>
        private static int ToConditionType(StopOrderCommand command)
        {
            return StopOrderProtocolMapper.ToConditionType(command.StopType, command.DynamicTrackUnit);
        }

        /// <summary>
        /// 将服务端止盈止损快照转换成客户端业务对象。
        /// </summary>
        internal static StopOrderInfo ToStopOrderInfo(BrokerAccount account, ConditionOrderSnapshot snapshot)
        {
            // Callers treat a null return as "not a usable stop order".
            if (snapshot == null)
            {
                return null;
            }
            // Any direction other than Buy is read as Sell. The side is needed to parse the
            // expression, because the same text parses differently per side.
            OrderSide side = snapshot.Direction == ConditionActionType.Buy ? OrderSide.Buy : OrderSide.Sell;
            // Unparsable expressions are logged and dropped rather than cached with partial data.
            if (!StopOrderProtocolMapper.TryParseExpression(snapshot.ConditionExpression, side, out StopType stopType, out double triggerPrice, out double dynamicTrackUnit))
            {
                LogHelper.Trade.LogError($"[StopOrderOp] 无法解析止盈止损条件：{snapshot.ConditionExpression}");
                return null;
            }
            // The snapshot status is passed through as an int to the shared condition-order status
            // mapping.
            ConditionStatus status = ConditionProtocolMapper.ToStatus((int)snapshot.Status);
            // Null strings from the snapshot become empty strings throughout, so StopOrderInfo
            // text fields are never null.
            string displaySymbol = ConditionProtocolMapper.ToDisplaySymbol(snapshot.InstrumentId, snapshot.ExchangeId) ?? string.Empty;
            // ModifyTime falls back to InsertTime when empty. For example, a never-modified order
            // whose ModifyTime is empty and InsertTime is "09:30:00" shows "09:30:00" for both.
            return new StopOrderInfo
            {
                StopId = snapshot.OrderNo ?? string.Empty,
                Account = account,
                Symbol = displaySymbol,
                ExchangeId = snapshot.ExchangeId ?? string.Empty,
                StopType = stopType,
                // 带跟踪幅度的移动止损取服务端快照中的触发价，其余取表达式解析出的触发价。
                TriggerPrice = stopType == StopType.Trailing && Math.Abs(dynamicTrackUnit) > double.Epsilon ? snapshot.TriggerPrice : triggerPrice,
                DynamicTrackUnit = dynamicTrackUnit,
                TriggerPriceType = ToTriggerPriceType(snapshot.StopLossType),
                BasePrice = ToLimitStopBasePrice(snapshot.BasePriceType),
                PriceDifference = snapshot.PriceDifference,
                Side = side,
                Offset = ConditionProtocolMapper.ToOffset(snapshot.CombOffsetFlag),
                OrderType = ConditionProtocolMapper.ApplySlidePriceType(ConditionProtocolMapper.ToOrderType((int)snapshot.OrderPriceType, side, snapshot.LimitPrice), snapshot.SlidePriceType),
                SlidePriceType = snapshot.SlidePriceType,
                OrderPrice = snapshot.LimitPrice,
                Volume = snapshot.Volume,
                ValidDays = snapshot.ValidPeriodCount,
                SlideValue = snapshot.SlideValue,
                Status = status,
                Category = ConditionProtocolMapper.ToCategory(status),
                OrderFailed = snapshot.Status == ConditionOrderStatus.Failed,
                Message = snapshot.Message ?? string.Empty,
                RawCondition = snapshot.ConditionExpression ?? string.Empty,
                CreateTime = snapshot.InsertTime ?? string.Empty,
                ModifyTime = string.IsNullOrEmpty(snapshot.ModifyTime) ? snapshot.InsertTime ?? string.Empty : snapshot.ModifyTime,
                TriggerTime = snapshot.TriggerTime ?? string.Empty,
                ExpireDate = snapshot.ExpireDate.ToString()
            };
        }

        /// <summary>
        /// Handles every condition-order push from the gateway, not just stop orders.
        /// </summary>
        private void OnConditionOrderChanged(BrokerAccount account, ConditionOrderSnapshot snapshot)
        {
            // Condition orders of other kinds share this push channel and are ignored here.
            if (snapshot == null || !StopOrderProtocolMapper.BelongToStopOrder(snapshot.ConditionType))
            {
                return;
            }
            StopOrderInfo info = ToStopOrderInfo(account, snapshot);
            if (info == null)
            {
                LogHelper.Trade.LogError($"[StopOrderOp] 损盈单推送无法解析为业务快照，已丢弃。orderNo={snapshot.OrderNo}, status={snapshot.Status}");
                return;
            }
            // The list event fires only when Upsert reports a change.
            if (_store.Upsert(account, info)) // 数据有变化再通知上层
            {
                RaiseStopOrdersChanged(account);
            }
            // The single-order event fires for every parsed push, even when the cache did not
            // change.
            RaiseStopOrderChanged(account, info);
        }

        /// <summary>
        /// A subscriber exception is caught and reported, so it does not break the push handler
        /// that raised the event.
        /// </summary>
        private void RaiseStopOrderChanged(BrokerAccount account, StopOrderInfo info)
        {
            try
            {
                StopOrderChanged?.Invoke(account, info);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.RaiseStopOrderChanged");
            }
        }

        // 止损触发价变化（ConditionTriggerRsp）：更新本地缓存项的触发价，并通知到UI更新。
        private void OnTriggerPriceChanged(BrokerAccount account, ConditionTriggerPriceChanged changed)
        {
            // Pushes without an order number, or with a price of zero or below, are ignored before
            // the cache is read.
            if (changed == null || string.IsNullOrWhiteSpace(changed.OrderNo) || changed.TriggerPrice <= 0)
            {
                return;
            }
            // A trigger price for an order the cache does not hold is still passed on to
            // subscribers below.
            StopOrderInfo cached = _store.Find(account, changed.OrderNo);
            if (cached != null)
            {
                StopOrderInfo updated = cached.Clone();
                updated.TriggerPrice = changed.TriggerPrice;
                // The Upsert result is not checked here. The list event is raised whenever the
                // order was cached, even if the price was unchanged.
                _store.Upsert(account, updated);
                RaiseStopOrdersChanged(account);
            }
            // Subscribers get the raw number and price, so they can refresh a row without reading
            // the cache.
            try
            {
                TriggerPriceChanged?.Invoke(account, changed.OrderNo, changed.TriggerPrice);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.TriggerPriceChanged");
            }
        }

        /// <summary>
        /// The reconnect flag chooses between two paths. A first init clears the cache for that
        /// account and does not raise SessionReady. A reconnect keeps the cache and raises only
        /// SessionReady.
        /// </summary>
        private void OnSessionInited(BrokerAccount account, bool isReconnected)
        {
            if (!isReconnected)
            {
                // Only this account's entries are cleared, and listeners are told the list
                // changed.
                _store.Clear(account);
                RaiseStopOrdersChanged(account);
                return;
            }
            // SessionReady is raised only after a reconnect. A subscriber exception is caught
            // here, just as in the other raise helpers.
            try
            {
                SessionReady?.Invoke(account);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.SessionReady");
            }
        }

        /// <summary>
        /// Every list-changed notification in this class goes through here, so one failing
        /// subscriber cannot break a request or push path.
        /// </summary>
        private void RaiseStopOrdersChanged(BrokerAccount account)
        {
            try
            {
                StopOrdersChanged?.Invoke(account);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "StopOrderOp.RaiseStopOrdersChanged");
            }
        }

        /// <summary>
        /// Any side other than Buy is sent as Sell, mirroring the read side in ToStopOrderInfo.
        /// </summary>
        private static ConditionActionType ToConditionActionType(OrderSide side)
        {
            return side == OrderSide.Buy ? ConditionActionType.Buy : ConditionActionType.Sell;
        }

        /// <summary>
        /// Returns its argument unchanged, because the command's slide price type is the same type
        /// the gateway argument takes.
        /// </summary>
        private static ConditionSlidePriceType ToConditionSlidePriceType(SlidePriceType orderSlidePriceType)
        {
            return orderSlidePriceType;
        }

        /// <summary>
        /// Undefined numbers fall back to LatestPrice. For example, a value matching no
        /// TriggerPriceType member is read as LatestPrice rather than an out-of-range enum.
        /// </summary>
        private static TriggerPriceType ToTriggerPriceType(int value)
        {
            return Enum.IsDefined(typeof(TriggerPriceType), value) ? (TriggerPriceType)value : TriggerPriceType.LatestPrice;
        }

        /// <summary>
        /// Undefined base price numbers fall back to LastPrice, in the same way.
        /// </summary>
        private static LimitStopBasePrice ToLimitStopBasePrice(int value)
        {
            return Enum.IsDefined(typeof(LimitStopBasePrice), value) ? (LimitStopBasePrice)value : LimitStopBasePrice.LastPrice;
        }
    }
}

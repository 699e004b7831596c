/*
 * Builds and sends orders from a three-key order panel, and keeps its default price, default
 * quantity, margin figure and trade-line preview in step with quotes, settings and account data.
 * SendOrderAsync runs a chain of checks: account, contract, tick alignment and price limits. For
 * non-V0 price types it turns a live quote into a concrete V0 price. It then routes opens with
 * attached stops to the condition-order service, and sends every other order as a list of
 * SendOrderArg, one per matching position when closing. The methods share CurrentAccount,
 * _currentCode, _priceField and _qtyField, and async paths re-check _currentCode after each await
 * so results for a replaced contract are dropped. Account, position and settings events are posted
 * onto the UI thread before they touch controls, and _manualQuantityChangeVersion lets a manual
 * quantity edit win over a queued settings refresh.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Model;
using GalvaRia.Model.Contract;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Configuration;
using GalvaRia.Business.TradeSettings;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Trade;
using GalvaRia.Model.Quote;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget
{
    public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
    {
        #region 三键委托板显示加载方法

        /// <summary>
        /// 更新保证金信息
        /// </summary>
        private async Task UpdateMarginInfoFromPriceAsync(GalvaRia.ServiceBase.Instruments.Code_F code)
        {
            // Nothing is computed once the widget is disposed, when no account is logged in, or
            // when the contract is missing or marked bad.
            if (Volatile.Read(ref _isDisposed) != 0 || CurrentAccount == null || code == null || code.IsBad)
            {
                return;
            }

            var marginService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.Interface.Trade.IMarginService>();
            if (marginService == null)
            {
                return;
            }

            // The selection may already have moved on before this runs, so the result would belong
            // to a contract that is no longer shown.
            if (_currentCode != code)
            {
                return;
            }

            var quoteService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.ServiceBase.MarketData.ITradeQuoteService>();
            // A cached quote is enough to continue. Without one, a real-time quote is fetched, and
            // the update stops if none arrives or if the contract changed during that await.
            if (quoteService.GetQuoteInfo(code.InstrumentId, code.Exchange, out _) == false &&
                (await quoteService.GetRealTimeQuote(code.InstrumentId, code.Exchange) == null || _currentCode != code))
            {
                return;
            }

            // When no reference price can be found, the margin service is still asked, with a
            // price of 0.
            double price = TryResolveMarginReferencePrice(code, out double resolvedPrice) ? resolvedPrice : 0;

            var marginInfo = await marginService.GetMarginAsync(CurrentAccount, code.InstrumentId, code.Exchange, price);
            // The margin lookup is awaited, so its result is stored only if the same contract is
            // still selected. A late reply for an older contract is discarded.
            if (_currentCode == code)
            {
                _currentMarginInfo = marginInfo;
            }
        }

        /// <summary>
        /// Returns the typed price in V0 mode, or otherwise the BUY-side order quote for the
        /// selected price type. It returns 0 instead of NaN or a non-positive value, so callers can
        /// treat 0 as "no price".
        /// </summary>
        private double ResolveMarginReferencePrice(GalvaRia.ServiceBase.Instruments.Code_F code)
        {
            if (code == null || code.IsBad || _priceField == null)
            {
                return 0;
            }

            var (orderType, value) = _priceField.GetPriceInfo();
            if (orderType == OrderType.V0)
            {
                return value > 0 ? (double)value : 0;
            }

            var quoteService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.ServiceBase.MarketData.ITradeQuoteService>();
            quoteService.GetOrderQuote(code.InstrumentId, code.Exchange, orderType, OrderSide.BUY, out double quote);
            if (!double.IsNaN(quote) && quote > 0)
            {
                return quote;
            }

            return 0;
        }

        /// <summary>
        /// Tries price sources in a fixed order and stops at the first positive, non-NaN value. The
        /// order is: the typed V0 price; the BUY-side quote for the field's non-V0 type; LastPrice,
        /// then AskPrice1, then BidPrice1 from the quote snapshot; and finally the BUY-side V6
        /// order quote. For example, with no typed price and LastPrice 0, an AskPrice1 of 3520 is
        /// returned.
        /// </summary>
        private bool TryResolveMarginReferencePrice(GalvaRia.ServiceBase.Instruments.Code_F code, out double price)
        {
            // Starts as NaN so a false return never carries a usable-looking price. Later
            // GetOrderQuote calls may still overwrite it, so callers must check the return value.
            price = double.NaN;
            if (code == null || code.IsBad)
            {
                return false;
            }

            var quoteService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.ServiceBase.MarketData.ITradeQuoteService>();
            if (_priceField != null)
            {
                var (orderType, value) = _priceField.GetPriceInfo();
                if (orderType == OrderType.V0 && value > 0)
                {
                    price = (double)value;
                    return true;
                }

                if (orderType != OrderType.V0 &&
                    quoteService.GetOrderQuote(code.InstrumentId, code.Exchange, orderType, OrderSide.BUY, out price) &&
                    price > 0 && !double.IsNaN(price))
                {
                    return true;
                }
            }

            if (quoteService.GetQuoteInfo(code.InstrumentId, code.Exchange, out GalvaRia.Model.Quote.QuoteInfo quote))
            {
                if (quote.LastPrice > 0 && !double.IsNaN(quote.LastPrice))
                {
                    price = quote.LastPrice;
                    return true;
                }

                if (quote.AskPrice1 > 0 && !double.IsNaN(quote.AskPrice1))
                {
                    price = quote.AskPrice1;
                    return true;
                }

                if (quote.BidPrice1 > 0 && !double.IsNaN(quote.BidPrice1))
                {
                    price = quote.BidPrice1;
                    return true;
                }
            }

            return quoteService.GetOrderQuote(code.InstrumentId, code.Exchange, OrderType.V6, OrderSide.BUY, out price) &&
                price > 0 && !double.IsNaN(price);
        }


        /// <summary>
        /// 下单
        /// </summary>
        private async Task SendOrderAsync(OrderSide side, Offset offset)
        {
            if (CurrentAccount == null)
            {
                ReportOrderFailure("请先登录账户");
                return;
            }
            // The account is captured once so every later step, failure toast and post-order
            // refresh uses the account the order was started with, even if CurrentAccount changes
            // during an await.
            var orderAccount = CurrentAccount;

            if (_currentCode == null || _currentCode.IsBad)
            {
                ReportOrderFailure("请先选择合约", orderAccount);
                return;
            }

            // A typed price can only be checked against the tick when the minimum tick is known.
            // Special price modes skip this gate because their price comes from a quote.
            if (_priceField != null &&
                !_priceField.IsSpecialPriceMode &&
                !TradePriceStepRules.CanCheckTickAlignment(ResolveKnownMinTick()))
            {
                GalvaRia.Logging.LogHelper.Trade.LogWarn(
                    $"[ThreeKeyOrderWidget] 最小变动价位未知，拒绝提交手工价格：{_currentCode.InstrumentId} {_currentCode.Exchange}");
                ReportOrderFailure("合约最小变动价位未就绪，暂不能提交，请稍后重试", orderAccount);
                return;
            }

            if (_priceField != null && !_priceField.ValidateTickAlignment())
            {
                ReportOrderFailure("委托价格应为最小变动价位的整数倍", orderAccount);
                return;
            }
            if (_priceField == null || _qtyField == null)
            {
                ReportOrderFailure("下单控件未初始化", orderAccount);
                return;
            }

            var (orderType, priceValue) = _priceField.GetPriceInfo();
            // Only a V0 price is checked against the price limits here. Other types get their
            // price from a quote further down.
            if (orderType == OrderType.V0)
            {
                // 正常限价单
                var validationError = ValidatePriceAgainstLimits(priceValue);
                if (validationError != null)
                {
                    ReportOrderFailure(validationError, orderAccount);
                    return;
                }
            }

            // The arbitrage close path applies only to an arbitrage entry that is closing with
            // price type V2.
            bool shouldCloseArbitrage = IsArbitrageEntry &&
                                        offset == Offset.CLOSE &&
                                        orderType == OrderType.V2;
            if (shouldCloseArbitrage && IsTwoLegArbitrageEntry)
            {
                var closeSideResult = Trade.TradeHelperService.GetTwoLegArbitrageClosePosSide(
                    orderAccount, _currentCode.InstrumentId, _currentCode.Exchange);
                if (closeSideResult.IsError)
                {
                    ReportOrderFailure(closeSideResult.ErrorMsg, orderAccount);
                    return;
                }

                // For a two-leg arbitrage close, the button's side is replaced by the side derived
                // from the held position: S1 closes with SELL, and anything else closes with BUY.
                side = closeSideResult.Data == PosSide.S1 ? OrderSide.SELL : OrderSide.BUY;
            }

            double price;
            if (orderType != OrderType.V0)
            {
                var quoteService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>();
                price = double.NaN;
                // Arbitrage closes use the counter price from TradeOperationHelper. Other types
                // use the order quote for the chosen side, which must be non-NaN and, except for
                // arbitrage entries, greater than zero.
                bool hasExecutableQuote = shouldCloseArbitrage
                    ? TradeOperationHelper.TryGetArbitrageCloseCounterPrice(
                        quoteService, _currentCode.InstrumentId, _currentCode.Exchange, side, out price)
                    : quoteService != null &&
                      quoteService.GetOrderQuote(
                          _currentCode.InstrumentId, _currentCode.Exchange, orderType, side, out price) &&
                      !double.IsNaN(price) &&
                      (IsArbitrageEntry || price > 0);
                if (!hasExecutableQuote)
                {
                    ReportOrderFailure("当前价格不可用，请稍后重试", orderAccount);
                    return;
                }
                // Once a quote has been turned into a concrete price, the order is sent as V0 with
                // that price.
                orderType = OrderType.V0;
            }
            else
            {
                price = (double)priceValue;
            }

            // Attached stops apply only to opens. In that case the order goes entirely through the
            // condition-order path and no plain order is built.
            if (_attachedStopEnabled &&
                offset == Offset.OPEN &&
                _attachedStopEditor != null &&
                _attachedStopEditor.HasStrategy)
            {
                await SendOpenWithStopsAsync(orderAccount, side, price, orderType);
                return;
            }

            var orderArgs = BuildThreeKeyOrderWidgetSendArgs(orderAccount, side, offset, price, _qtyField.Value, orderType);
            // The close side is read again while building the arguments. If any argument's side
            // differs from the one used to price the order, the position changed in between and
            // nothing is sent.
            if (shouldCloseArbitrage &&
                orderArgs.Exists(arg => arg.OrderSide != side))
            {
                ReportOrderFailure("平仓方向已变化，请重新操作", orderAccount);
                return;
            }
            // Close arguments are capped by the available position, so a shortfall is rejected
            // rather than sent partially. For example, if 5 lots are requested and only 3 are
            // available, the sum is 3 and the order fails. An open produces one argument with the
            // full quantity and always passes.
            if (orderArgs.Sum(arg => arg.Quantity) < _qtyField.Value)
            {
                ReportOrderFailure("持仓可用不足", orderAccount);
                return;
            }

            ShowStatus("下单中...");

            try
            {
                var result = await SendOrderArgsAsync(orderAccount, orderArgs);
                if (result.IsError)
                {
                    ShowStatus("失败: " + result.ErrorMsg);
                    GalvaRia.Trade.Widgets.Common.TradeOperationHelper.ShowErrorToast("委托失败", "原因：" + result.ErrorMsg, orderAccount?.AccountID);
                }
                else
                {
                    ClearSubmittedTradeLinePreview(TradeLinePreviewState, _tradeLinePreviewOwnerId);
                    _statusText.IsVisible = false;
                    ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);

                    // The order-data refresh is fire-and-forget on the thread pool, after a 500 ms
                    // delay, and its exceptions are only logged. The order itself has already
                    // succeeded.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(500);
                            await Trade.OrderDataCenter.Request(orderAccount, "post-order", requestPerAccount: false);
                        }
                        catch (Exception ex)
                        {
                            GalvaRia.Logging.LogHelper.Trade.LogError("[ThreeKeyOrderWidget] Post-order refresh failed: " + ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                ShowStatus("异常: " + ex.Message);
                GalvaRia.Trade.Widgets.Common.TradeOperationHelper.ShowErrorToast("委托异常", "原因：" + ex.Message, orderAccount?.AccountID);
            }
        }

        /// <summary>
        /// Only a V0 price above zero is drawn as a preview line. Any other type, or an empty
        /// price, clears this widget's preview so no stale line stays on the chart.
        /// </summary>
        private void PublishTradeLinePreview()
        {
            var state = TradeLinePreviewState;
            if (state == null || _currentCode == null || _currentCode.IsBad || _priceField == null)
            {
                return;
            }

            var (orderType, priceValue) = _priceField.GetPriceInfo();
            if (orderType != OrderType.V0 || priceValue <= 0)
            {
                state.Clear(_tradeLinePreviewOwnerId);
                return;
            }

            // The owner is activated before publishing, so this widget's preview is the one the
            // shared state holds when the new price arrives.
            state.Activate(_tradeLinePreviewOwnerId);
            state.Publish(new TradeOrderPreview(
                _tradeLinePreviewOwnerId,
                _currentCode.InstrumentId,
                (double)priceValue));
        }

        /// <summary>
        /// Static, and takes the state and owner id as arguments; a null state is ignored.
        /// </summary>
        private static void ClearSubmittedTradeLinePreview(
            ITradeOrderPreviewState state,
            string ownerId)
        {
            state?.Clear(ownerId);
        }

        private void ActivateTradeLinePreview()
        {
            TradeLinePreviewState?.Activate(_tradeLinePreviewOwnerId);
            PublishTradeLinePreview();
        }

        private async Task SendOpenWithStopsAsync(
            BrokerAccount account,
            OrderSide side,
            double orderPrice,
            OrderType orderType)
        {
            // Unlike SendOrderAsync, this tick check does not depend on the price mode, because
            // the stop prices built below rely on a known price step.
            if (!TradePriceStepRules.CanCheckTickAlignment(ResolveKnownMinTick()))
            {
                ReportOrderFailure("合约最小变动价位未就绪，暂不能提交，请稍后重试", account);
                return;
            }

            var validationError = _attachedStopEditor.Validate();
            if (validationError != null)
            {
                ReportOrderFailure(validationError, account);
                return;
            }

            var opService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Trade.ICondiOrderOpService>();
            if (opService == null)
            {
                ReportOrderFailure("条件单服务不可用", account);
                return;
            }

            var orderCode = _currentCode;
            var signService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Trade.IConditionSignService>();
            if (signService != null)
            {
                // ConfigureAwait(true) resumes on the captured context, since the code after the
                // signing step reads fields and updates controls.
                var signResult = await signService
                    .EnsureSignedAsync(GalvaRia.Interface.Trade.ConditionSignScene.TradePanelFinalSubmit, account)
                    .ConfigureAwait(true);
                if (signResult != null && signResult.IsError)
                {
                    // An error numbered -10 ends the submission silently, with no status text or
                    // toast. Any other error is reported.
                    if (signResult.ErrorNo != -10)
                    {
                        ReportOrderFailure(signResult.ErrorMsg, account);
                    }
                    return;
                }
            }

            // The price and quantity were computed for the contract selected before signing, so
            // nothing is sent if the contract changed meanwhile.
            if (_currentCode != orderCode)
            {
                ReportOrderFailure("合约已切换，请重新操作", account);
                return;
            }

            // The stop-order settings supply the loss and profit price types and the base price
            // used when the stop legs are built.
            var cfg = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<IConfigAccessor>()
                .GetProperty<TradeSettingsConfig, TradeStopOrderSettings>(
                    config => config.StopOrder);
            var context = new GalvaRia.Interface.Trade.AttachedStopContext
            {
                Account = account,
                Symbol = SubmitSymbol,
                ExchangeId = _currentCode.Exchange.ToString(),
                IsOption = _currentCode.ProductClass == ProductClass.Option,
                PriceStep = ResolveAttachedStopPriceStep(),
                OpenSide = side,
                Volume = _qtyField.Value,
                ValidDays = _attachedStopEditor.ValidDays,
                LossOrderType = cfg.LossOrderPriceType,
                ProfitOrderType = cfg.ProfitOrderPriceType,
                BasePrice = cfg.BasePrice,
                CloseOffset = ResolveAttachedStopCloseOffset(account)
            };
            var stops = GalvaRia.Interface.Trade.AttachedStopBuilder.Build(
                _attachedStopEditor.GetDraft(),
                context);
            // An empty result from AttachedStopBuilder means the draft could not produce any stop
            // leg, so the open is not sent without its stops.
            if (stops.Count == 0)
            {
                ReportOrderFailure("附加止盈止损参数不完整", account);
                return;
            }

            // The open leg carries the price already resolved by SendOrderAsync, plus the same
            // volume and valid days as the stops, so both sides of the command match.
            var openOrder = new GalvaRia.Interface.Trade.CondiOrderCommand
            {
                Account = account,
                Symbol = SubmitSymbol,
                ExchangeId = _currentCode.Exchange.ToString(),
                Side = side,
                Offset = Offset.OPEN,
                OrderType = orderType,
                OrderPrice = orderPrice,
                Volume = _qtyField.Value,
                ValidDays = _attachedStopEditor.ValidDays,
                IsOption = _currentCode.ProductClass == ProductClass.Option
            };

            ShowStatus("下单中...");
            try
            {
                var result = await opService
                    .CreateOpenWithStopsAsync(openOrder, stops)
                    .ConfigureAwait(true);
                // A null result is treated like an error, and is reported with a fallback reason.
                if (result == null || result.IsError)
                {
                    var msg = result?.ErrorMsg ?? "未知原因";
                    GalvaRia.Logging.LogHelper.Trade.LogError(
                        "[ThreeKeyOrderWidget] 附加止盈止损开仓失败：" + msg);
                    ReportOrderFailure(msg, account);
                    return;
                }

                _statusText.IsVisible = false;
                ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError(
                    "[ThreeKeyOrderWidget] 附加止盈止损开仓异常：" + ex);
                ReportOrderFailure("下单异常，请稍后重试", account);
            }
        }

        /// <summary>
        /// 底层 MinTick（decimal）→ double 价格步长，未知时返回 1。
        /// </summary>
        private double ResolveAttachedStopPriceStep()
        {
            // For example, a MinTick of 0.2 gives 0.2, while an unknown tick of 0 gives a step of
            // 1.
            double tick = (double)ResolveCurrentMinTick();
            return tick > 0 ? tick : 1;
        }

        /// <summary>
        /// The close offset for the stop legs is decided by StopOrderPositionRules. It combines the
        /// contract's exchange, whether the account is a mock account according to
        /// CompanyCollection.IsMoNi, and the close-today setting for the contract.
        /// </summary>
        private Offset ResolveAttachedStopCloseOffset(BrokerAccount account)
        {
            var accessor = GalvaRia.ServiceBase.Infrastructure.ServiceLocator
                .TryGetService<GalvaRia.Interface.Trade.ITradeSettingsAccessor>();
            bool shouldCloseToday = accessor.ShouldCloseTodayForContract(_currentCode);
            bool mockAccount = GalvaRia.ServiceBase.Instruments.CompanyCollection.IsMoNi(account);
            return GalvaRia.Interface.Trade.StopOrderPositionRules.ResolveOffset(
                _currentCode.Exchange,
                mockAccount,
                shouldCloseToday);
        }

        /// <summary>
        /// Sends the arguments one at a time and stops at the first error. Arguments already sent
        /// stay sent, and the failing result is returned. For example, if the second of three
        /// fails, the third is never sent. An empty list returns the initial "-1" error, so nothing
        /// is reported as success.
        /// </summary>
        private async Task<ResultInfo<string>> SendOrderArgsAsync(BrokerAccount account, List<SendOrderArg> orderArgs)
        {
            var tradeCallerService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.Interface.Trade.ITradeCallerService>();
            if (tradeCallerService == null)
            {
                return new ResultInfo<string>(-1, "交易服务未就绪");
            }

            var result = new ResultInfo<string>(-1, "没有可发送委托");
            foreach (var orderArg in orderArgs)
            {
                result = await tradeCallerService.SendOrder(account, orderArg);
                if (result.IsError)
                {
                    break;
                }
            }

            return result;
        }

        private List<SendOrderArg> BuildThreeKeyOrderWidgetSendArgs(BrokerAccount account, OrderSide side, Offset offset, double price, int quantity, OrderType orderType)
        {
            // Anything other than a close, or a close with no valid contract, becomes one
            // speculation order for the full quantity.
            if (offset != Offset.CLOSE || _currentCode == null || _currentCode.IsBad)
            {
                return new List<SendOrderArg>
                {
                    CreateThreeKeyOrderWidgetSendArg(side, offset, price, quantity, orderType, HedgeFlag.SPECULATION)
                };
            }

            if (IsTwoLegArbitrageEntry)
            {
                var closeSideResult = Trade.TradeHelperService.GetTwoLegArbitrageClosePosSide(
                    account, _currentCode.InstrumentId, _currentCode.Exchange);
                if (closeSideResult.IsError)
                {
                    GalvaRia.Logging.LogHelper.Trade.LogWarn(
                        $"[ThreeKeyOrderWidget] 两腿套利平仓方向不可判定，放弃发单：{_currentCode.InstrumentId} {closeSideResult.ErrorMsg}");
                    // An empty list here makes the caller's quantity check fail, so an undecidable
                    // two-leg close is rejected rather than sent.
                    return new List<SendOrderArg>();
                }

                return Trade.TradeHelperService.CloseTwoLegArbitrageOrderArgs(
                    account, _currentCode.InstrumentId, _currentCode.Exchange,
                    closeSideResult.Data, quantity, price, orderType);
            }

            return BuildPositionCloseArgs(Trade.PositionDataCenter, Trade.TradeHelperService,
                account, _currentCode.InstrumentId, _currentCode.Exchange, side, quantity, price, orderType, _orderCommand);
        }

        /// <summary>
        /// Internal and static, so it depends only on its arguments. It spreads a close over the
        /// account's positions in the order the position center returns them. A null position list
        /// is treated as empty.
        /// </summary>
        internal static List<SendOrderArg> BuildPositionCloseArgs(
            GalvaRia.Interface.Trade.IPositionDataCenter positionCenter,
            GalvaRia.Interface.Trade.ITradeHelper tradeHelper,
            BrokerAccount account,
            string symbol,
            Exchange_F exchange,
            OrderSide side,
            int quantity,
            double price,
            OrderType orderType,
            OrderCommand? orderCommand)
        {
            // Positions are kept only if they match the contract and the closing side and still
            // have unfrozen lots, meaning Position is greater than Frozen.
            var positions = (positionCenter.Get(account) ?? [])
                .Where(position => IsContractPosition(position, symbol, exchange) &&
                                   IsCloseSideMatched(position, side) &&
                                   position.Position > position.Frozen);

            var orderArgs = new List<SendOrderArg>();
            foreach (var position in positions)
            {
                // Each position gives at most its unfrozen lots and at most what is still needed.
                // For example, requesting 5 lots from positions with 3 and 4 available yields 3
                // and then 2.
                int availableQuantity = Math.Max(0, position.Position - position.Frozen);
                int sendQuantity = Math.Min(quantity, availableQuantity);
                if (sendQuantity <= 0)
                {
                    continue;
                }

                var closeArgs = tradeHelper.CloseOrderArgs(position, sendQuantity, price, orderType);
                foreach (var closeArg in closeArgs)
                {
                    closeArg.OrderCommand = orderCommand;
                    orderArgs.Add(closeArg);
                }

                // What remains is reduced by the quantities the helper actually produced, not by
                // sendQuantity, because CloseOrderArgs may return several arguments or different
                // amounts.
                quantity -= closeArgs.Sum(closeArg => closeArg.Quantity);
                if (quantity <= 0)
                {
                    break;
                }
            }

            return orderArgs;
        }

        /// <summary>
        /// Relies on the caller having checked _currentCode, which the null-forgiving operator
        /// assumes. Every argument carries the widget's _orderCommand.
        /// </summary>
        private SendOrderArg CreateThreeKeyOrderWidgetSendArg(OrderSide side, Offset offset, double price, int quantity, OrderType orderType, HedgeFlag hedgeFlag)
        {
            return new SendOrderArg
            {
                Symbol = _currentCode!.InstrumentId,
                Exchange = _currentCode.Exchange,
                OrderSide = side,
                Offset = offset,
                Price = price,
                Quantity = quantity,
                OrderType = orderType,
                HedgeFlag = hedgeFlag,
                OrderCommand = _orderCommand
            };
        }

        /// <summary>
        /// True when the id is not blank and contains exactly three '|' characters. For example,
        /// "a|b|c|d" is true, while "a|b" and "a|b|c|d|e" are false.
        /// </summary>
        private static bool IsTemporaryOrderId(string orderId)
        {
            return !string.IsNullOrWhiteSpace(orderId) && orderId.Count(c => c == '|') == 3;
        }

        /// <summary>
        /// The layout is recomputed each time because showing the status line changes the space the
        /// other controls get.
        /// </summary>
        private void ShowStatus(string msg)
        {
            _statusText.Text = msg;
            _statusText.IsVisible = true;
            ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
        }

        /// <summary>
        /// Uses the null-forgiving operator, so it may only be read after _currentCode has been
        /// checked.
        /// </summary>
        private string SubmitSymbol => _currentCode!.InstrumentId;



        /// <summary>
        /// Every failure is shown in two places: the status line and an error toast. The toast's
        /// account falls back to CurrentAccount when none is passed.
        /// </summary>
        private void ReportOrderFailure(string message, BrokerAccount? account = null, string title = "委托失败")
        {
            ShowStatus(message);
            GalvaRia.Trade.Widgets.Common.TradeOperationHelper.ShowErrorToast(title, "原因：" + message, (account ?? CurrentAccount)?.AccountID);
        }

        /// <summary>
        /// Events for other accounts are ignored. The refresh is posted to the UI thread because
        /// the handler may be raised elsewhere.
        /// </summary>
        private void OnAssetInfoChanged(BrokerAccount account, AssetInfo info)
        {
            if (IsCurrentTradeAccount(account))
            {
                Dispatcher.UIThread.Post(UpdateMaxLots);
            }
        }

        /// <summary>
        /// A position change affects the maximum lots, the button labels and the title entry
        /// buttons, so all three are refreshed together in one posted callback on the UI thread.
        /// </summary>
        private void OnPositionDataChanged(BrokerAccount account, List<PositionInfo> a)
        {
            if (IsCurrentTradeAccount(account))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateMaxLots();
                    UpdateOrderButtonLabels();
                    RefreshTitleEntryButtons();
                });
            }
        }

        private void OnTradeSettingsChanged()
        {
            // The manual-edit version is captured when the event fires. If the user edits the
            // quantity before the posted callback runs, the versions differ and the whole settings
            // refresh is skipped, so a manual entry is not overwritten.
            long manualVersionWhenSettingsChanged = Volatile.Read(ref _manualQuantityChangeVersion);
            Dispatcher.UIThread.Post(() =>
            {
                // The widget may have unsubscribed between posting and running, in which case
                // nothing is applied.
                if (!_tradeSettingsSubscribed)
                {
                    return;
                }

                if (manualVersionWhenSettingsChanged != Volatile.Read(ref _manualQuantityChangeVersion))
                {
                    return;
                }

                // The pending flag stays set if no default quantity can be resolved yet.
                // TryApplyConfiguredDefaultQuantity clears it only on success.
                _pendingDefaultQuantityRefresh = true;
                TryApplyConfiguredDefaultQuantity();

                if (_currentCode != null && !_currentCode.IsBad)
                {
                    var quoteService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator
                        .GetService<ITradeQuoteService>();
                    if (quoteService.GetQuoteInfo(
                            _currentCode.InstrumentId,
                            _currentCode.Exchange,
                            out var quote))
                    {
                        ApplyDefaultPriceType(quote);
                    }
                    else
                    {
                        ApplyDefaultPriceType(null);
                    }
                }
            });
        }

        /// <summary>
        /// Applies the configured default price type. For V0 with a quote, it also seeds the price
        /// from LastPrice, then AskPrice1, then BidPrice1, whichever is first positive and non-NaN,
        /// rounded to the tick. Button prices are refreshed in every case, with a null quote when
        /// none is available.
        /// </summary>
        private void ApplyDefaultPriceType(GalvaRia.Model.Quote.QuoteInfo? quote = null)
        {
            if (_priceField == null)
                return;

            var configAccessor = ConfigAccessor;
            OrderType defaultPriceType = configAccessor.GetProperty<TradeSettingsConfig, OrderType>(
                settings => settings.DefaultPrice.DefaultOrderPriceType);
            _priceField.SetPriceType(defaultPriceType);

            if (defaultPriceType == OrderType.V0 && quote != null)
            {
                double seed = quote.LastPrice;
                if (double.IsNaN(seed) || seed <= 0)
                {
                    if (quote.AskPrice1 > 0)
                        seed = quote.AskPrice1;
                }

                if (double.IsNaN(seed) || seed <= 0)
                {
                    if (quote.BidPrice1 > 0)
                        seed = quote.BidPrice1;
                }

                if (!double.IsNaN(seed) && seed > 0)
                {
                    _priceField.Value = RoundDefaultPriceToMinTick((decimal)seed);
                }
            }

            RefreshButtonPrices(quote);
        }

        /// <summary>
        /// The tick comes from the price field when it exists, otherwise from
        /// ResolveCurrentMinTick, and a tick of 0 or less leaves the price unchanged. Math.Round on
        /// decimal rounds halves to even. For example, with a tick of 0.5, 3521.3 becomes 3521.5,
        /// and 3521.25 becomes 3521.0 because 7042.5 rounds to 7042.
        /// </summary>
        private decimal RoundDefaultPriceToMinTick(decimal price)
        {
            decimal minTick = _priceField?.MinTick ?? ResolveCurrentMinTick();
            if (minTick <= 0)
            {
                return price;
            }

            return Math.Round(price / minTick) * minTick;
        }

        private int[] GetQuantityPresetValues()
        {
            var configAccessor = ConfigAccessor;
            int[] presets = configAccessor.GetProperty<TradeSettingsConfig, int[]>(
                settings => settings.DefaultQuantity.MultiplierPresets) ?? Array.Empty<int>();
            // A missing or empty preset list falls back to multipliers 1, 2, 3 and 5.
            if (presets.Length == 0)
            {
                return new[] { 1, 2, 3, 5 };
            }

            return presets;
        }

        private int[] GetFundPercentPresetValues()
        {
            var configAccessor = ConfigAccessor;
            int[] presets = configAccessor.GetProperty<TradeSettingsConfig, int[]>(
                settings => settings.DefaultQuantity.FundPercentPresets) ?? Array.Empty<int>();
            // A missing or empty preset list falls back to 30, 50, 80 and 100 percent.
            if (presets.Length == 0)
            {
                return new[] { 30, 50, 80, 100 };
            }

            return presets;
        }

        private bool TryApplyConfiguredDefaultQuantity()
        {
            if (_qtyField == null)
            {
                return false;
            }

            TradeDefaultQuantitySettings settings = ConfigAccessor
                .Get<TradeSettingsConfig>()
                .DefaultQuantity;
            if (!TryResolveConfiguredDefaultQuantity(settings, out int qty))
            {
                return false;
            }

            // The suppress flag marks this as a programmatic change so the quantity change handler
            // does not treat it as a manual edit. The finally block resets the flag even if the
            // assignment throws.
            try
            {
                _suppressQuantityValueChanged = true;
                // The quantity is kept at 1 or more, so a resolved value of 0 or a negative value
                // becomes 1.
                _qtyField.Value = Math.Max(1, qty);
                _pendingDefaultQuantityRefresh = false;
                return true;
            }
            finally
            {
                _suppressQuantityValueChanged = false;
            }
        }

        /// <summary>
        /// Returns false only when fund-percent mode cannot produce a quantity. Every other case,
        /// including no contract, null settings and a variety with no entry, resolves to a value,
        /// which is 1 where nothing else applies.
        /// </summary>
        private bool TryResolveConfiguredDefaultQuantity(TradeDefaultQuantitySettings settings, out int qty)
        {
            qty = 1;
            if (_currentCode == null || _currentCode.IsBad)
            {
                return true;
            }

            if (settings == null)
            {
                qty = 1;
                return true;
            }

            if (settings.UseVarietyMode)
            {
                string varietyCode = _currentCode.GetVarietyCode();
                if (settings.TryGetVarietyDefaultQuantity(_currentCode.ProductClass, varietyCode, out int varietyQty))
                {
                    qty = varietyQty;
                    return true;
                }

                qty = 1;
                return true;
            }

            if (TryResolveFundPercentQty(settings.FundPercent, out int fundPercentQty))
            {
                qty = fundPercentQty;
                return true;
            }

            return false;
        }

        private int ResolvePercentPresetQty(int percent)
        {
            // Picking a percent preset counts as a manual change. Bumping the version makes any
            // settings refresh already queued skip itself, and the pending default refresh is
            // cancelled.
            Interlocked.Increment(ref _manualQuantityChangeVersion);
            _pendingDefaultQuantityRefresh = false;
            if (!TryResolveFundPercentQty(percent, out int qty))
            {
                // If the percent cannot be turned into lots, the current quantity is kept, at
                // minimum 1.
                return Math.Max(1, _qtyField.Value);
            }
            return qty;
        }

        #endregion
    }
}

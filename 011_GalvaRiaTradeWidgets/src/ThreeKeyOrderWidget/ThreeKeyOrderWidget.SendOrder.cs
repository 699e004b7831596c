/*
 * Turns the three-key order panel's inputs into broker orders, and keeps the panel's default price
 * type and quantity in step with trade settings. SendOrderAsync checks the account, contract, tick
 * alignment and limit bounds. It turns any non-limit price type into a limit order at a quoted
 * price, then either sends an opening order with attached stops through the condition-order
 * service or builds plain or close order arguments and sends them one at a time. The default
 * quantity comes from per-variety settings or from a fund percentage sized by margin per lot. A
 * shared manual-change version counter and a suppression flag stop configured defaults from
 * overwriting what the user typed. Asset, position and settings events are posted to the UI
 * dispatcher before they touch any control.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Business;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Util;
using AvaloniaTextAlignment = Avalonia.Media.TextAlignment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 三键委托小部件
/// </summary>
public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, IDiyPanelMenuContributor
{
    /// <summary>
    /// 标价来源：优先取价格字段的限价或对应盘口价，其次取行情最新价、卖一价、买一价，
    /// 最后回退到止损限价对应的盘口价。
    /// </summary>
    private bool TryResolveMarginReferencePrice(Code_F? code, out double price)
    {
        // The out parameter is assigned before the early return because C# requires an out value
        // on every path.
        price = double.NaN;
        if (code == null || code.IsBad)
            return false;
        var qs = ServiceLocator.GetService<ITradeQuoteService>();
        if (_priceField != null)
        {
            // The price field's own choice is checked first, and a positive limit price wins
            // outright.
            var (orderTypeNew, priceNew) = _priceField.GetPriceInfo();
            if (orderTypeNew == OrderType.Limit && priceNew > 0)
            {
                price = (double)priceNew;
                return true;
            }

            // For a non-limit price type, the method uses the book price that type maps to, always
            // looked up on the buy side whatever side is later traded. A zero or NaN result falls
            // through to the market snapshot.
            if (orderTypeNew != OrderType.Limit &&
                qs.GetOrderQuote(code.InstrumentId, code.Exchange, orderTypeNew, OrderSide.Buy, out price)
                && price > 0 && !double.IsNaN(price))
            {
                return true;
            }
        }

        // The snapshot fallback order is last price, then ask 1, then bid 1, and each must be
        // positive and not NaN. So a quote with LastPrice 0 and AskPrice1 3500 yields 3500.
        if (qs.GetQuoteInfo(code.InstrumentId, code.Exchange, out var q))
        {
            if (q.LastPrice > 0 && !double.IsNaN(q.LastPrice))
            {
                price = q.LastPrice;
                return true;
            }

            if (q.AskPrice1 > 0 && !double.IsNaN(q.AskPrice1))
            {
                price = q.AskPrice1;
                return true;
            }

            if (q.BidPrice1 > 0 && !double.IsNaN(q.BidPrice1))
            {
                price = q.BidPrice1;
                return true;
            }
        }

        // As a last resort the method asks for the buy-side quote of a market order type.
        if (qs.GetOrderQuote(code.InstrumentId, code.Exchange, OrderType.Market, OrderSide.Buy,
                out price) && price > 0 && !double.IsNaN(price))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks run in a fixed order: account, contract, tick alignment, initialised fields, then
    /// limit bounds. Each failure shows a status line and a toast and returns before any price is
    /// resolved or any send path is chosen.
    /// </summary>
    private async Task SendOrderAsync(OrderSide side, Offset offset)
    {
        if (CurrentAccount == null)
        {
            ReportOrderFailure("请先登录账户");
            return;
        }
        // The account is captured once, so every later failure report and the post-order refresh
        // use the account that was current when the click began, even if CurrentAccount changes
        // across the awaits.
        var orderAccount = CurrentAccount;
        if (_currentCode == null || _currentCode.IsBad)
        {
            ReportOrderFailure("请先选择合约", orderAccount);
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
        double currentPrice;
        OrderType adjustedOrderType;
        if (orderType == OrderType.Limit)
        {
            // 限价：提交前复核涨跌停边界
            var limitIssue = ValidatePriceAgainstLimits(priceValue);
            if (limitIssue != null)
            {
                ReportOrderFailure(limitIssue, orderAccount);
                return;
            }
        }
        // Non-limit types are priced from the live quote here and sent as limit orders at that
        // price, so every order built below carries the Limit type.
        adjustedOrderType = orderType;
        if (orderType != OrderType.Limit)
        {
            var quoteSvc = ServiceLocator.GetService<ITradeQuoteService>();
            currentPrice = double.NaN;
            // Arbitrage contracts accept zero or negative spread prices, so only other contracts
            // reject a price at or below zero. NaN is rejected for every contract.
            if (quoteSvc == null
                || !quoteSvc.GetOrderQuote(_currentCode.InstrumentId, _currentCode.Exchange, orderType, side, out currentPrice)
                || double.IsNaN(currentPrice)
                || (!IsArbitrageEntry && currentPrice <= 0))
            {
                ReportOrderFailure("当前价格不可用，请稍后重试", orderAccount);
                return;
            }
            adjustedOrderType = OrderType.Limit;
        }
        else
        {
            currentPrice = (double)priceValue;
        }

        // Attached stops apply only to opening orders; a close with the stop editor switched on
        // still takes the plain path below.
        if (_attachedStopEnabled && offset == Offset.Open && _attachedStopEditor != null && _attachedStopEditor.HasStrategy)
        {
            await SendOpenWithStopsAsync(orderAccount, side, currentPrice, adjustedOrderType).ConfigureAwait(true);
            return;
        }

        // A close may be split across several positions. If the built arguments add up to fewer
        // lots than requested (say 5 asked, 3 closable), nothing is sent at all. An empty list
        // from an undecidable two-leg close sums to 0 and lands here too.
        var orderArgs = BuildThreeKeyOrderWidgetSendArgs(side, offset, currentPrice, _qtyField.Value, adjustedOrderType);
        if (orderArgs.Sum(arg => arg.Quantity) < _qtyField.Value)
        {
            ReportOrderFailure("持仓可用不足", orderAccount);
            return;
        }

        ShowStatus("下单中...");
        try
        {
            // Arguments go out in sequence and the first error stops the rest, so orders earlier
            // in the list may already be live when a failure is shown.
            var result = await SendOrderArgsAsync(orderAccount, orderArgs).ConfigureAwait(true);
            if (result.IsError)
            {
                ShowStatus($"失败: {result.ErrorMsg}");
                TradeOperationHelper.ShowErrorToast("委托失败", $"原因：{result.ErrorMsg}", orderAccount?.AccountID);
            }
            else
            {
                // On success the preview line for the submitted price is removed and the status
                // text is hidden. Layout runs again because the status row's visibility changes
                // the space available.
                ClearSubmittedTradeLinePreview(TradeLinePreviewState, _tradeLinePreviewOwnerId);
                _statusText.IsVisible = false;
                ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
                // 异步重拉：订单推送偶尔漏掉时兜底刷新委托列表，不阻塞发单按钮
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Nothing awaits this task, so exceptions from the delayed refresh are
                        // caught and logged inside it instead of surfacing elsewhere.
                        await Task.Delay(500).ConfigureAwait(false);
                        await Trade.OrderDataCenter.Request(orderAccount, "post-order", false).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] Post-order refresh failed: {ex}");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // The exception message appears in both the status bar and a toast.
            ShowStatus($"异常: {ex.Message}");
            TradeOperationHelper.ShowErrorToast("委托异常", $"原因：{ex.Message}", orderAccount?.AccountID);
        }
    }

    /// <summary>
    /// Only a positive limit price is drawn as a preview line. Any other price type, or an empty
    /// price, clears this widget's line. Lines are keyed by owner id, so other widgets' previews
    /// stay untouched.
    /// </summary>
    private void PublishTradeLinePreview()
    {
        var preview = TradeLinePreviewState;
        if (preview == null || _currentCode == null || _currentCode.IsBad || _priceField == null)
            return;

        var (orderTypeNew, priceNew) = _priceField.GetPriceInfo();
        if (orderTypeNew != OrderType.Limit || priceNew <= 0)
        {
            preview.Clear(_tradeLinePreviewOwnerId);
            return;
        }

        preview.Activate(_tradeLinePreviewOwnerId);
        preview.Publish(new TradeOrderPreview(
            _tradeLinePreviewOwnerId,
            _currentCode.InstrumentId,
            (double)priceNew));
    }

    private static void ClearSubmittedTradeLinePreview(ITradeOrderPreviewState? state, string ownerId)
    {
        // 提交成功后清除预览，避免仍挂着已提交的预览线。
        state?.Clear(ownerId);
    }

    private void ActivateTradeLinePreview()
    {
        // The owner is activated first, then the current price is published or cleared through
        // PublishTradeLinePreview.
        TradeLinePreviewState?.Activate(_tradeLinePreviewOwnerId);
        PublishTradeLinePreview();
    }

    /// <summary>
    /// The caller has already checked that the editor exists and has a strategy, which is why the
    /// editor is accessed with the null-forgiving operator. The steps run validate, service lookup,
    /// signing, contract re-check, child build and send, and any failure returns early.
    /// </summary>
    private async Task SendOpenWithStopsAsync(BrokerAccount account, OrderSide side, double orderPrice, OrderType orderType)
    {
        var validationError = _attachedStopEditor!.Validate();
        if (validationError != null)
        {
            ReportOrderFailure(validationError, account);
            return;
        }

        var opService = ServiceLocator.TryGetService<ICondiOrderOpService>();
        if (opService == null)
        {
            ReportOrderFailure("条件单服务不可用", account);
            return;
        }

        // 附加止盈止损单背后是条件单，发单前需与普通条件单一样完成签署。
        var orderCode = _currentCode;
        // Signing is skipped entirely when no sign service is registered.
        var signService = ServiceLocator.TryGetService<IConditionSignService>();
        if (signService != null)
        {
            var signResult = await signService.EnsureSignedAsync(ConditionSignScene.StopOrder, account).ConfigureAwait(true);
            if (signResult != null && signResult.IsError)
            {
                // An error with code -10 returns without a status message or toast; every other
                // signing error is reported.
                if (signResult.ErrorNo != -10)
                    ReportOrderFailure(signResult.ErrorMsg, account);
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

        // The stop-order price types and base price are read from trade settings at send time, so
        // a settings change takes effect on the next order.
        var settings = ServiceLocator.GetService<IConfigAccessor>()
            .GetProperty<TradeSettingsConfig, TradeStopOrderSettings>(config => config.StopOrder);

        var context = new AttachedStopContext
        {
            Account = account,
            Symbol = SubmitSymbol,
            ExchangeId = _currentCode!.Exchange.ToString(),
            IsOption = _currentCode!.ProductClass == ProductClass.Option,
            PriceStep = ResolveAttachedStopPriceStep(),
            OpenSide = side,
            Volume = _qtyField.Value,
            ValidDays = _attachedStopEditor.ValidDays,
            LossOrderType = settings.LossOrderPriceType,
            ProfitOrderType = settings.ProfitOrderPriceType,
            BasePrice = settings.BasePrice,
            CloseOffset = ResolveAttachedStopCloseOffset()
        };

        // An empty child list means the draft produced no usable take-profit or stop-loss leg, and
        // the opening order is not sent alone.
        var children = AttachedStopBuilder.Build(_attachedStopEditor!.GetDraft(), context);
        if (children.Count == 0)
        {
            ReportOrderFailure("附加止盈止损参数不完整", account);
            return;
        }

        // The parent opening order carries the already-resolved price and type and the current
        // quantity; opService receives parent and children in a single call.
        var request = new CondiOrderCommand
        {
            Account = account,
            Symbol = SubmitSymbol,
            ExchangeId = _currentCode!.Exchange.ToString(),
            Side = side,
            Offset = Offset.Open,
            OrderType = orderType,
            OrderPrice = orderPrice,
            Volume = _qtyField.Value,
            ValidDays = _attachedStopEditor.ValidDays,
            IsOption = _currentCode!.ProductClass == ProductClass.Option
        };

        ShowStatus("下单中...");
        try
        {
            var result = await opService.CreateOpenWithStopsAsync(request, children).ConfigureAwait(true);
            if (result == null || result.IsError)
            {
                var reason = result?.ErrorMsg ?? "未知原因";
                LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] 附加止盈止损开仓失败：{reason}");
                ReportOrderFailure(reason, account);
            }
            else
            {
                // Success only hides the status text and runs layout again.
                _statusText.IsVisible = false;
                ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] 附加止盈止损开仓异常：{ex}");
            ReportOrderFailure($"下单异常，请稍后重试", account);
        }
    }

    private double ResolveAttachedStopPriceStep()
    {
        // A zero or negative tick from contract data falls back to 1, so the stop builder always
        // receives a positive step.
        var step = (double)ResolveCurrentMinTick();
        return step > 0 ? step : 1d;
    }

    private Offset ResolveAttachedStopCloseOffset()
    {
        var tradeSettings = ServiceLocator.TryGetService<ITradeSettingsAccessor>();
        // Close-today applies only when the settings accessor exists, the contract is valid and
        // the settings enable it for this variety. The offset rule also depends on the exchange
        // and on CompanyCollection.IsMoNi for the current account.
        var closeTodayEnabled = tradeSettings != null
                                && !_currentCode!.IsBad
                                && tradeSettings.ShouldCloseToday(_currentCode!.GetVarietyCode());
        return StopOrderPositionRules.ResolveOffset(_currentCode.Exchange, CompanyCollection.IsMoNi(CurrentAccount), closeTodayEnabled);
    }

    private async Task<ResultInfo<string>> SendOrderArgsAsync(
        BrokerAccount account,
        List<SendOrderArg> orderArgs)
    {
        // The method returns -1 when the trade service is missing, or the -1 "nothing to send"
        // result for an empty list. Otherwise it returns the first error, or the last successful
        // result.
        var tradeCallerService = ServiceLocator.GetService<ITradeCallerService>();
        if (tradeCallerService == null)
            return new ResultInfo<string>(-1, "交易服务未就绪");

        var result = new ResultInfo<string>(-1, "没有可发送委托");
        foreach (var arg in orderArgs)
        {
            result = await tradeCallerService.SendOrder(account, arg);
            if (result.IsError)
                return result;
        }

        return result;
    }

    private List<SendOrderArg> BuildThreeKeyOrderWidgetSendArgs(OrderSide side, Offset offset, double price, int quantity, OrderType orderType)
    {
        // Opening orders, and any order without a valid contract, become a single
        // speculation-flagged argument. Closes go through the two-leg arbitrage helper or are
        // spread over the matching positions.
        if (offset != Offset.Close || _currentCode is null || _currentCode.IsBad)
        {
            return new List<SendOrderArg> { CreateThreeKeyOrderWidgetSendArg(side, offset, price, quantity, orderType, HedgeFlag.Speculation) };
        }

        if (IsTwoLegArbitrageEntry)
        {
            var posSide = Trade.TradeHelperService.GetTwoLegArbitrageClosePosSide(
                CurrentAccount!, _currentCode.InstrumentId, _currentCode.Exchange, HedgeFlag.Speculation);
            if (posSide.IsError)
            {
                // 持仓前端镜像丢失（切账户/刷新）时拿不准真实方向，绝不能按订单方向瞎猜：
                // 填错 PosSide 会产生真实开仓单。宁可不发单也不误交易。
                LogHelper.Trade.LogWarn(
                    $"[ThreeKeyOrderWidget] 两腿套利平仓方向不可判定，放弃发单：{_currentCode.InstrumentId} {posSide.ErrorMsg}");
                return new List<SendOrderArg>();
            }
            return Trade.TradeHelperService.CloseTwoLegArbitrageOrderArgs(
                CurrentAccount!, _currentCode.InstrumentId, _currentCode.Exchange, posSide.Data, quantity, price, orderType, HedgeFlag.Speculation);
        }

        // Positions are filtered to this contract, to the side this order closes, and to those not
        // fully frozen. A null position list counts as empty.
        var availablePositions = (Trade.PositionDataCenter.Get(CurrentAccount!) ?? new List<PositionInfo>())
            .Where(position =>
                IsCurrentContractPosition(position) &&
                IsCloseSideMatched(position, side) &&
                position.Position > position.Frozen);

        var args = new List<SendOrderArg>();
        foreach (var position in availablePositions)
        {
            // 平仓只能消耗可用持仓，需扣除冻结量。
            var closableVolume = Math.Max(0, position.Position - position.Frozen);
            // Each position gives at most the quantity still left. Closing 5 against positions
            // with 3 and 4 free lots yields 3, then 2.
            var volume = Math.Min(quantity, closableVolume);
            if (volume <= 0)
                continue;

            var closeArgs = Trade.TradeHelperService.CloseOrderArgs(position, volume, price, orderType);
            foreach (var closeArg in closeArgs)
            {
                // Each close argument is stamped with this widget's order command, as on the open
                // path.
                closeArg.OrderCommand = _orderCommand;
                args.Add(closeArg);
            }

            // The remainder drops by what CloseOrderArgs actually returned, which can be several
            // arguments for one position. Summing their quantities keeps the total exact.
            quantity -= closeArgs.Sum(closeArg => closeArg.Quantity);
            if (quantity <= 0)
                break;
        }

        return args;
    }

    private SendOrderArg CreateThreeKeyOrderWidgetSendArg(OrderSide side, Offset offset, double price, int quantity, OrderType orderType, HedgeFlag hedgeFlag)
    {
        return new SendOrderArg
        {
            Symbol = _currentCode!.InstrumentId,
            Exchange = _currentCode!.Exchange,
            OrderSide = side,
            Offset = offset,
            Price = price,
            Quantity = quantity,
            OrderType = orderType,
            HedgeFlag = hedgeFlag,
            OrderCommand = _orderCommand
        };
    }

    private static bool IsTemporaryOrderId(string orderId)
    {
        // 识别服务端临时订单标识，避免把发单中间态当作真实委托号。
        if (string.IsNullOrWhiteSpace(orderId))
            return false;

        // Exactly three separators count as temporary: "a|b|c|d" gives true, while "a|b" and
        // "a|b|c|d|e" give false.
        return orderId.Count(c => c == '|') == 3;
    }

    private void ShowStatus(string msg)
    {
        // Every status update runs layout again, because showing the text changes the panel's
        // arrangement.
        _statusText.Text = msg;
        _statusText.IsVisible = true;
        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
    }

    private string SubmitSymbol => _currentCode!.InstrumentId;

    private void ReportOrderFailure(string message, BrokerAccount? account = null, string title = "委托失败")
    {
        // 状态栏用简短报错，弹出式消息携带完整原因
        ShowStatus(message);
        // The toast falls back to the current account when no account is passed in.
        TradeOperationHelper.ShowErrorToast(title, $"原因：{message}", (account ?? CurrentAccount)?.AccountID);
    }

    private void OnAssetInfoChanged(BrokerAccount account, AssetInfo info)
    {
        // Events for other accounts are ignored. The max-lots recompute is posted to the UI thread
        // because it updates controls.
        if (IsCurrentTradeAccount(account))
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateMaxLots);
        }
    }

    private void OnPositionDataChanged(BrokerAccount account, List<PositionInfo> positions)
    {
        if (IsCurrentTradeAccount(account))
        {
            // A position change affects max lots, the open/close button labels and the title entry
            // buttons, so all three are refreshed together in one dispatcher post.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                UpdateMaxLots();
                UpdateOrderButtonLabels();
                RefreshTitleEntryButtons();
            });
        }
    }

    private void OnTradeSettingsChanged()
    {
        // Volatile.Read pairs with the Interlocked increments made on manual edits, so this
        // snapshot sees the latest version before the post is queued.
        var manualVersionWhenSettingsChanged = Volatile.Read(ref _manualQuantityChangeVersion);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A post queued before unsubscription can still run, so the flag is checked again on
            // the UI thread.
            if (!_tradeSettingsSubscribed)
                return;
            // 配置事件到 UI 线程有调度延迟：若清除默认数量到套用之间
            // 用户已手动改过数字，此事件就不能再用旧配置覆盖用户输入
            if (manualVersionWhenSettingsChanged != Volatile.Read(ref _manualQuantityChangeVersion))
                return;

            // The pending flag is set first so the refresh stays requested if no quantity can be
            // resolved yet, for example before asset data arrives.
            // TryApplyConfiguredDefaultQuantity clears it on success.
            _pendingDefaultQuantityRefresh = true;
            TryApplyConfiguredDefaultQuantity();

            // 价格类型也是配置项，合约已绑定时立即按新配置切换
            // 按钮价格文字随价格类型、QuoteInfo 即时切换文案
            if (_currentCode != null && !_currentCode.IsBad)
            {
                if (ServiceLocator.GetService<ITradeQuoteService>().GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange,
                        out var quote))
                    ApplyDefaultPriceType(quote);
                else
                    ApplyDefaultPriceType();
            }
        });
    }

    private void ApplyDefaultPriceType(QuoteInfo? quote = null)
    {
        if (_priceField == null) return;
        // 总是按配置刷新价格类型
        var defaultType = ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(
            settings => settings.DefaultPrice.DefaultOrderPriceType);
        // This overwrites any price type the user picked, even when a quote is missing.
        _priceField.SetPriceType(defaultType);
        // 限价按行情回填标价，依次回退最新价→卖一价→买一价
        if (defaultType == OrderType.Limit && quote != null)
        {
            // A quote with last NaN, ask 0 and bid 3499 fills 3499. If all three are unusable, the
            // price box keeps its current value.
            var price = quote.LastPrice;
            if (double.IsNaN(price) || price <= 0)
            {
                if (quote.AskPrice1 > 0) price = quote.AskPrice1;
            }

            if (double.IsNaN(price) || price <= 0)
            {
                if (quote.BidPrice1 > 0) price = quote.BidPrice1;
            }

            if (!double.IsNaN(price) && price > 0)
                _priceField.Value = RoundDefaultPriceToMinTick((decimal)price);
        }

        // Button captions are refreshed even when the quote is null.
        RefreshButtonPrices(quote);
    }

    private decimal RoundDefaultPriceToMinTick(decimal price)
    {
        // The price field's tick is preferred, falling back to the contract's tick before the
        // field exists.
        var minTick = _priceField?.MinTick ?? ResolveCurrentMinTick();
        if (minTick <= 0)
            return price;

        // The price snaps to the nearest tick multiple: 3501.3 with tick 0.5 gives 7002.6, which
        // rounds to 7003 and becomes 3501.5. Decimal Math.Round rounds exact halves to even, so
        // 3500.25 gives 7000.5, then 7000, then 3500.0.
        return Math.Round(price / minTick) * minTick;
    }

    private int[] GetQuantityPresetValues()
    {
        var values = ConfigAccessor.GetProperty<TradeSettingsConfig, int[]>(
            settings => settings.DefaultQuantity.MultiplierPresets);
        // An empty or missing list falls back to the built-in presets; the fund-percent presets
        // below do the same.
        if (values == null || values.Length == 0)
            return [1, 2, 3, 5]; // 配置缺省才退回内置示例，保持开箱可用

        return values;
    }

    private int[] GetFundPercentPresetValues()
    {
        var values = ConfigAccessor.GetProperty<TradeSettingsConfig, int[]>(
            settings => settings.DefaultQuantity.FundPercentPresets);
        if (values == null || values.Length == 0)
            return [30, 50, 80, 100];

        return values;
    }

    private bool TryApplyConfiguredDefaultQuantity()
    {
        if (_qtyField == null)
            return false;

        var settings = ConfigAccessor.Get<TradeSettingsConfig>().DefaultQuantity;
        if (!TryResolveConfiguredDefaultQuantity(settings, out var resolvedQty))
            return false;

        try
        {
            // The suppression flag stops this programmatic write from counting as a manual edit in
            // OnQuantityValueChanged; the finally block resets it even if the setter throws.
            _suppressQuantityValueChanged = true;
            // The value is clamped to at least 1, so a zero or negative configured value never
            // leaves the box at zero.
            _qtyField.Value = Math.Max(1, resolvedQty);
            _pendingDefaultQuantityRefresh = false;
            return true;
        }
        finally
        {
            _suppressQuantityValueChanged = false;
        }
    }

    private bool TryResolveConfiguredDefaultQuantity(TradeDefaultQuantitySettings? settings, out int qty)
    {
        // The method returns true with 1 lot when there is no valid contract or no settings. Only
        // the fund-percent path can return false, which leaves the pending refresh set for a later
        // retry.
        qty = 1;
        if (_currentCode == null || _currentCode.IsBad)
            return true;
        if (settings == null)
        {
            qty = 1;
            return true;
        }

        if (settings.UseVarietyMode)
        {
            var varietyCode = _currentCode.GetVarietyCode();
            if (settings.TryGetVarietyDefaultQuantity(_currentCode.ProductClass, varietyCode, out var varietyQty))
            {
                qty = varietyQty;
                return true;
            }

            // 品种模式没命中时使用 1 手
            qty = 1;
            return true;
        }

        if (TryResolveFundPercentQty(settings.FundPercent, out var fundQty))
        {
            qty = fundQty;
            return true;
        }

        return false;
    }

    private int ResolvePercentPresetQty(int percent)
    {
        // 点击百分比预设也算人工选择，避免稍后用配置覆盖
        Interlocked.Increment(ref _manualQuantityChangeVersion);
        _pendingDefaultQuantityRefresh = false;
        // When the percentage cannot be sized, the method falls back to the current box value,
        // kept at no less than 1.
        return TryResolveFundPercentQty(percent, out var qty)
            ? qty
            : Math.Max(1, _qtyField.Value);
    }

    /// <summary>
    /// Lots are sized from a share of capital. Allocated capital of 100000 at 50% gives 50000,
    /// which is passed with the per-lot margin and the contract's max limit order volume to
    /// CalculateMaxLotsFromMargin. Without a margin figure, non-options fall back to price,
    /// multiplier and margin ratio.
    /// </summary>
    private bool TryResolveFundPercentQty(int percent, out int qty)
    {
        qty = 0;
        if (_currentCode == null || _currentCode.IsBad || _currentContractInfo == null || CurrentAccount == null)
            return false;

        var asset = Trade.AssetDataCenter.Get(CurrentAccount);
        if (asset == null)
            return false;

        var maxLimitOrderVolume = _currentContractInfo.MaxLimitOrderVolume;
        var baseCapital = ResolveFundPercentCapital(asset);
        // The percentage is clamped to 0..100, so 150 acts as 100 and -10 as 0. Even 0 still
        // yields at least 1 lot below.
        var allocatedCapital = baseCapital * Math.Clamp(percent, 0, 100) / 100d;
        var marginPerLot = ResolveCurrentMarginPerLot();
        // 期权合约缺少保证金明细时，按标价 * 合约乘数估算每手资金。
        if (marginPerLot <= 0 && IsOptionProduct(_currentContractInfo.ProductClass) && _currentContractInfo.Lots > 0)
            marginPerLot = ResolveMarginReferencePrice(_currentCode) * _currentContractInfo.Lots;

        if (marginPerLot > 0)
        {
            qty = Math.Max(1, CalculateMaxLotsFromMargin(allocatedCapital, marginPerLot, maxLimitOrderVolume));
            return true;
        }

        // Options without a usable margin figure stop here rather than use the futures ratio
        // formula.
        if (IsOptionProduct(_currentContractInfo.ProductClass))
            return false;

        var quoteSvc = ServiceLocator.GetService<ITradeQuoteService>();
        if (!quoteSvc.GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out var q))
            return false;

        var lot = _currentContractInfo.Lots;
        var marginRatio = GetMarginRatio();
        if (lot <= 0 || marginRatio <= 0)
            return false;

        // The price fallback order matches ApplyDefaultPriceType: last price, then ask 1, then bid
        // 1, and any positive value wins.
        var price = q.LastPrice;
        if (double.IsNaN(price) || price <= 0)
        {
            if (q.AskPrice1 > 0)
                price = q.AskPrice1;
        }

        if (double.IsNaN(price) || price <= 0)
        {
            if (q.BidPrice1 > 0)
                price = q.BidPrice1;
        }

        if (double.IsNaN(price) || price <= 0)
            return false;

        qty = Math.Max(1, CalculateMaxLots(allocatedCapital, price, lot, marginRatio, maxLimitOrderVolume));
        return true;
    }

    private double ResolveCurrentMarginPerLot()
    {
        // Long margin is preferred, and short margin is used only when long is not positive. A
        // result of 0 means no usable figure and triggers the estimates in
        // TryResolveFundPercentQty.
        if (_currentMarginInfo.MarginLong > 0)
            return _currentMarginInfo.MarginLong;

        if (_currentMarginInfo.MarginShort > 0)
            return _currentMarginInfo.MarginShort;

        return 0;
    }

    private void OnQuantityValueChanged(int _)
    {
        if (_suppressQuantityValueChanged)
            return;

        // 用户手动输入数量后，不再用配置接管输入框
        _pendingDefaultQuantityRefresh = false;
        Interlocked.Increment(ref _manualQuantityChangeVersion);
        TradeCbas.ReportOrderFieldEditedOnce("数量");
    }

    private static double ResolveFundPercentCapital(AssetInfo? asset)
    {
        if (asset == null)
            return 0;

        var mode = ConfigAccessor.GetProperty<TradeSettingsConfig, string>(settings => settings.DefaultQuantity.FundPercentBaseMode);
        // The base is available funds by default. The equity mode switches to current balance,
        // then market value, and still falls back to available funds when both are non-positive.
        if (string.Equals(mode, "权益资金百分比", StringComparison.Ordinal))
        {
            if (asset.CurrentBalance > 0)
                return asset.CurrentBalance;
            if (asset.MarketValue > 0)
                return asset.MarketValue;
        }

        return asset.Available;
    }

    private double GetMarginRatio()
    {
        // A positive money-based long ratio from the margin data wins, then the contract's long
        // ratio, then its short ratio. A result of 0 makes price-based sizing give up.
        if (_currentMargin != null && _currentMargin.LongMarginRatioByMoney > 0)
            return _currentMargin.LongMarginRatioByMoney;
        if (_currentContractInfo is { LongMarginRatio: > 0 })
            return _currentContractInfo.LongMarginRatio;
        if (_currentContractInfo is { ShortMarginRatio: > 0 })
            return _currentContractInfo.ShortMarginRatio;
        return 0;
    }

    // 当前合约是否为套利合约
    private bool IsArbitrageEntry =>
        _currentCode != null
        && !_currentCode.IsBad
        && _currentCode.ProductClass == ProductClass.Arbitrage;

    // 两腿套利：仅上期所 / 能源中心
    private bool IsTwoLegArbitrageEntry =>
        IsArbitrageEntry
        && (_currentCode!.Exchange == Exchange_F.SHFE || _currentCode!.Exchange == Exchange_F.INE);
}

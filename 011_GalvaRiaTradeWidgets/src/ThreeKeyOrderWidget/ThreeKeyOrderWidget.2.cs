/*
 * Keeps the three-key order widget's price checks, level-1 bid/ask row, button price texts, margin
 * figures and asset data in step with the selected contract. A contract switch, made directly or
 * through OnContractChanged, clears cached limits, margin and contract info, subscribes to quotes
 * whose callbacks are posted to the UI thread, and starts background margin and asset requests.
 * Price-type and price-value events refresh the button texts and queue a margin recalculation
 * through a versioned loop that only one caller can run at a time. Background work re-checks
 * _currentCode and _isDisposed after each await, so results for a contract that is no longer
 * selected are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Logging;
using GalvaRia.Interface.Settings;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Selection.Context;
using GalvaRia.ServiceBase;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 三键下单控件 - 买入/卖出/平仓按钮 + 合约选择 + 价格/数量输入
/// </summary>
public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    #region 价格变化校验

    /// <summary>
    /// Rebuilds _currentPriceLimits from the quote; a limit that is not finite and positive becomes
    /// null, so that side goes unchecked. A null quote clears both limits. The price field then
    /// revalidates at once against the new bounds.
    /// </summary>
    private void UpdatePriceLimitsFromQuote(QuoteInfo quote)
    {
        if (quote != null)
        {
            decimal? upper = IsValidLimitPrice(quote.UpperLimitPx) ? (decimal?)quote.UpperLimitPx : null;
            decimal? lower = IsValidLimitPrice(quote.LowerLimitPx) ? (decimal?)quote.LowerLimitPx : null;
            _currentPriceLimits = (upper, lower);
        }
        else
        {
            _currentPriceLimits = (null, null);
        }
        _priceField?.RefreshValidation();
    }

    /// <summary>
    /// Accepts only finite positive values: 0.0, -1.0 and double.NaN fail, while 3850.0 passes.
    /// </summary>
    private static bool IsValidLimitPrice(double price)
        => price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);

    /// <summary>
    /// 校验价格是否在涨跌停范围内。
    /// </summary>
    private string? ValidatePriceAgainstLimits(decimal price)
    {
        // Each bound is checked only when present, and a price equal to a limit passes. With upper
        // 3900 and lower 3500, 3950 gets the upper-limit message, 3400 gets the lower one and 3700
        // returns null.
        var (upperLimit, lowerLimit) = _currentPriceLimits;
        if (upperLimit.HasValue && price > upperLimit.Value)
            return "价格不能超出涨停价";
        if (lowerLimit.HasValue && price < lowerLimit.Value)
            return "价格不能小于跌停价格";
        return null;
    }

    /// <summary>
    /// 价格变化后按最新价格重算开仓保证金，并刷新界面。
    /// </summary>
    private void RequestMarginRefreshOnPriceChange()
    {
        // Without a valid contract there is no margin to compute.
        if (_currentCode is null || _currentCode.IsBad)
            return;

        // The version is bumped on every request, even when a refresh is already running, so the
        // running loop sees it and makes another pass. CompareExchange moves _marginRefreshRunning
        // from 0 to 1 for exactly one caller; every other caller returns and relies on that bump.
        int observedVersion = Interlocked.Increment(ref _marginRefreshVersion);
        if (Interlocked.CompareExchange(ref _marginRefreshRunning, 1, 0) != 0)
            return;

        // Not awaited; the method logs its own exceptions.
        _ = RefreshMarginOnPriceChangeAsync(observedVersion);
    }

    private async Task RefreshMarginOnPriceChangeAsync(int observedVersion)
    {
        try
        {
            // Repeats until no request arrived during a pass. For example, a run starts at version
            // 5 and two requests during the await raise it to 7; one more pass then runs for 7
            // rather than one pass for each request.
            while (true)
            {
                // A snapshot keeps the whole pass on one contract even if the user switches
                // meanwhile.
                Code_F? code = _currentCode;
                if (code is null || code.IsBad)
                    return;

                await UpdateMarginInfoFromPriceAsync(code);
                // Results are shown only if the contract is still selected after the await;
                // otherwise another contract's margin would be painted.
                if (_currentCode == code)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        RefreshMarginDependentDisplays(code);
                    });
                }

                int latestVersion = Volatile.Read(ref _marginRefreshVersion);
                if (latestVersion == observedVersion)
                    return;
                observedVersion = latestVersion;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] RefreshMarginOnPriceChangeAsync failed: {ex}");
        }
        finally
        {
            // The flag is cleared before the version is checked again. A request that arrived
            // after the loop's last check would have failed the CompareExchange and returned, so
            // it is re-issued here. This also restarts the loop after an exception when newer
            // requests are pending.
            Interlocked.Exchange(ref _marginRefreshRunning, 0);
            if (Volatile.Read(ref _marginRefreshVersion) != observedVersion)
                RequestMarginRefreshOnPriceChange();
        }
    }

    #endregion

    #region 内部方法 — 显示更新

    /// <summary>
    /// With no quote passed in, the quote is read from the ITradeQuoteService cache. A missing
    /// contract or a cache miss shows "--" across the row.
    /// </summary>
    private void UpdateBidAskRow(QuoteInfo? quote = null)
    {
        if (quote == null)
        {
            if (_currentCode is null || _currentCode.IsBad
                || !ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
                    .GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out quote))
            {
                ResetBidAskRow();
                return;
            }
        }

        // NaN or non-positive prices show "--". Otherwise the price is shown at full precision,
        // culture-invariant.
        _bid1PriceText!.Text = double.IsNaN(quote.BidPrice1) || quote.BidPrice1 <= 0
            ? "--" : quote.BidPrice1.ToString("G", CultureInfo.InvariantCulture);
        // A zero or negative volume shows "--".
        _bid1VolumeText!.Text = quote.BidVolume1 <= 0 ? "--" : quote.BidVolume1.ToString();
        _ask1PriceText!.Text = double.IsNaN(quote.AskPrice1) || quote.AskPrice1 <= 0
            ? "--" : quote.AskPrice1.ToString("G", CultureInfo.InvariantCulture);
        _ask1VolumeText!.Text = quote.AskVolume1 <= 0 ? "--" : quote.AskVolume1.ToString();

        // The volume bar uses the raw volumes even when a price shows "--".
        UpdateVolumeBar(quote.BidVolume1, quote.AskVolume1);
    }

    /// <summary>
    /// 按量比例更新买卖量条宽度。
    /// </summary>
    private void UpdateVolumeBar(int bidVol, int askVol)
    {
        // The two star columns are split in proportion to the level-1 volumes. For bid 30 and ask
        // 10 the total is 40 and the ratios are 0.75 and 0.25, so the bid column is three times as
        // wide.
        int totalVol = bidVol + askVol;
        // This guard also keeps the ratio divisions below from dividing by zero.
        if (totalVol <= 0)
        {
            // 无量时量条清零，两列等分
            _bid1VolumeBar!.Width = 0;
            _ask1VolumeBar!.Width = 0;
            // A null grid makes the comparison false, so the columns are only touched when the
            // grid exists and has two columns.
            if (_volumeBarGrid?.ColumnDefinitions.Count >= 2)
            {
                _volumeBarGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                _volumeBarGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            }
            return;
        }

        double bidRatio = (double)bidVol / totalVol;
        double askRatio = (double)askVol / totalVol;

        // NaN undoes the fixed 0 width set by the empty-volume branch or by ResetBidAskRow.
        _bid1VolumeBar!.Width = double.NaN; // Auto
        _ask1VolumeBar!.Width = double.NaN; // Auto
        if (_volumeBarGrid?.ColumnDefinitions.Count >= 2)
        {
            // Math.Max clamps a negative ratio. With bid -5 and ask 20 the total is 15 and the bid
            // ratio of -0.33 becomes 0.
            _volumeBarGrid.ColumnDefinitions[0].Width = new GridLength(Math.Max(bidRatio, 0), GridUnitType.Star);
            _volumeBarGrid.ColumnDefinitions[1].Width = new GridLength(Math.Max(askRatio, 0), GridUnitType.Star);
        }
    }

    /// <summary>
    /// Collapses the bars to zero width but leaves the grid column proportions as they were.
    /// </summary>
    private void ResetBidAskRow()
    {
        _bid1PriceText!.Text = "--";
        _bid1VolumeText!.Text = "--";
        _ask1PriceText!.Text = "--";
        _ask1VolumeText!.Text = "--";
        _bid1VolumeBar!.Width = 0;
        _ask1VolumeBar!.Width = 0;
    }

    /// <summary>
    /// 根据当前价格类型刷新按钮的价格文本。
    /// 限价：各按钮均显示手动输入的价格
    /// 其他价格类型：按行情计算各方向的委托价
    /// </summary>
    private void RefreshButtonPrices(QuoteInfo? quote = null)
    {
        // Nothing can be shown until the price field exists.
        if (_priceField is null) return;

        var (priceType, manualPrice) = _priceField.GetPriceInfo();

        // 限价：保留手动输入价格的完整文本（如 3800.5），不使用 tick 四舍五入
        if (priceType == OrderType.Limit)
        {
            // decimal.ToString("G") formats with the current culture, unlike the invariant
            // formatting in the bid/ask row.
            SetButtonPriceText(manualPrice.ToString("G"));
            RefreshActionButtonsLayoutForTextChange();
            return;
        }

        // A cache miss or invalid contract turns all four texts into "--", because SetButtonPrices
        // maps NaN to "--".
        if (quote == null)
        {
            if (_currentCode is null || _currentCode.IsBad
                || !ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
                    .GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out quote))
            {
                SetButtonPrices(double.NaN, double.NaN, double.NaN, double.NaN);
                RefreshActionButtonsLayoutForTextChange();
                return;
            }
        }

        // The buy button and the fourth (close-short) button both use the Buy side, sell uses
        // Sell, and the close button follows _closeButtonSide. Each call is a separate
        // quote-service lookup.
        SetButtonPrices(
            GetOrderTypeDisplayPrice(priceType, OrderSide.Buy, quote),
            GetOrderTypeDisplayPrice(priceType, OrderSide.Sell, quote),
            GetOrderTypeDisplayPrice(priceType, _closeButtonSide, quote),
            GetOrderTypeDisplayPrice(priceType, OrderSide.Buy, quote));
        RefreshActionButtonsLayoutForTextChange();
    }

    /// <summary>
    /// A longer or shorter button text can change the layout mode for the remembered width.
    /// ApplyLayout reruns only when the resolved mode differs from the applied one, and never
    /// before the first layout has recorded a width.
    /// </summary>
    private void RefreshActionButtonsLayoutForTextChange()
    {
        if (_actionBtnsGrid is null || _lastLayoutWidth <= 0)
            return;

        OrderEntryLayoutMode mode = ResolveOrderEntryLayoutMode(_lastLayoutWidth);
        if (_appliedLayoutMode == mode)
            return;

        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
    }

    /// <summary>
    /// The quote argument is only checked for null. The price itself comes from GetOrderQuote for
    /// the current code, type and side, and a failed lookup yields NaN.
    /// </summary>
    private double GetOrderTypeDisplayPrice(OrderType priceType, OrderSide side, QuoteInfo quote)
    {
        if (_currentCode is null || _currentCode.IsBad || quote is null)
            return double.NaN;

        if (!ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
            .GetOrderQuote(_currentCode.InstrumentId, _currentCode.Exchange, priceType, side, out double displayPrice))
            return double.NaN;

        return displayPrice;
    }

    /// <summary>
    /// In limit mode all four buttons share the typed text.
    /// </summary>
    private void SetButtonPriceText(string priceText)
    {
        _askPriceText!.Text = priceText;
        _bidPriceText!.Text = priceText;
        _lastPriceText!.Text = priceText;
        _closeShortPriceText!.Text = priceText;
    }
    /// <summary>
    /// Only NaN becomes "--"; zero or negative prices are printed as they are.
    /// </summary>
    private void SetButtonPrices(double buyPrice, double sellPrice, double closeLongPrice, double closeShortPrice)
    {
        _askPriceText!.Text = double.IsNaN(buyPrice) ? "--" : buyPrice.ToString("G");
        _bidPriceText!.Text = double.IsNaN(sellPrice) ? "--" : sellPrice.ToString("G");
        _lastPriceText!.Text = double.IsNaN(closeLongPrice) ? "--" : closeLongPrice.ToString("G");
        _closeShortPriceText!.Text = double.IsNaN(closeShortPrice) ? "--" : closeShortPrice.ToString("G");
    }

    /// <summary>
    /// A type change can alter every button price and the margin base, so all of them are refreshed
    /// before the change is reported to TradeCbas.
    /// </summary>
    private void OnPriceTypeChanged(OrderType priceType)
    {
        RefreshButtonPrices();
        PublishTradeLinePreview();
        RequestMarginRefreshOnPriceChange();
        TradeCbas.ReportOrderPriceTypeChanged(priceType);
    }

    /// <summary>
    /// Outside limit mode the buttons and margin are priced from quotes, so typed values matter to
    /// them only in limit mode. The trade-line preview is published for every change.
    /// </summary>
    private void OnPriceValueChanged(decimal _)
    {
        if (_priceField?.SelectedPriceType == OrderType.Limit)
        {
            RefreshButtonPrices();
            RequestMarginRefreshOnPriceChange();
            TradeCbas.ReportOrderFieldEditedOnce("价格");
        }
        PublishTradeLinePreview();
    }

    /// <summary>
    /// 将所选价格类型解析为具体价格。
    /// </summary>
    private decimal? ResolveSpecialPrice(OrderType priceType)
    {
        // A cached quote is required because BestPrice falls back to its LastPrice.
        if (_currentCode is null || _currentCode.IsBad) return null;
        if (!ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
                .GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out var quote))
            return null;

        // The price is always resolved for the Buy side. BestPrice with NaN or 0 falls back to
        // LastPrice, while other types with NaN return null; a NaN LastPrice after the fallback
        // also gives null.
        double price = GetResolvedSpecialPrice(priceType);

        // 取不到有效价格时，最优价回落到最新价
        if ((double.IsNaN(price) || price <= 0) && priceType == OrderType.BestPrice)
            price = quote.LastPrice;

        return double.IsNaN(price) ? null : (decimal)price;
    }

    private double GetResolvedSpecialPrice(OrderType priceType)
    {
        // Relies on the caller having checked _currentCode.
        if (!ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
            .GetOrderQuote(_currentCode!.InstrumentId, _currentCode.Exchange, priceType, OrderSide.Buy, out double price))
            return double.NaN;

        return price;
    }

    #endregion

    #region 合约切换 & 行情订阅

    private void OnContractSelected(Code_F code)
    {
        // The old preview is cleared even when the new code is rejected below.
        TradeLinePreviewState?.Clear(_tradeLinePreviewOwnerId);

        // A code that fails the product visibility check leaves the previous contract selected.
        if (!IsOrderEntryCode(code))
            return;

        // Computed before the overwrite, so re-selecting the same contract keeps the attached stop
        // editor's current ticks.
        bool contractChanged = !Equals(_currentCode, code);
        _currentCode = code;

        if (_actionButtonsContainer != null)
            _actionButtonsContainer.IsEnabled = true;

        // 重置保证金缓存，等待新合约保证金数据下发
        _currentMargin = null;
        _currentMarginInfo = default;
        // Negative prices are allowed only for arbitrage entry.
        _priceField!.AllowNegative = IsArbitrageEntry;

        // Marks the default quantity as pending for the new contract;
        // TryApplyConfiguredDefaultQuantity is called further down and from OnFillQuantityChanged.
        _pendingDefaultQuantityRefresh = true;

        // Must be looked up before MinTick and the quantity cap read it.
        _currentContractInfo = FindCurrentContractInfo(code);
        UpdateConditionEntryVisibility();

        if (contractChanged)
            _attachedStopEditor?.ApplyDefaultTicksOnContractChange();

        // 更新下单命令禁用状态
        RefreshOrderCommandAvailability();

        // 跳价取自合约资料 PricStep（优先 _currentContractInfo.PricStep，回落到合约搜索框已选项）
        _priceField.MinTick = ResolveCurrentMinTick();

        // 重置价格限制，校验函数会在回调到来前放行
        _currentPriceLimits = (null, null);
        _priceField.RefreshValidation();

        // A missing or zero MaxLimitOrderVolume leaves the quantity uncapped.
        int maxVol = _currentContractInfo?.MaxLimitOrderVolume ?? 0;
        _qtyField!.Max = maxVol > 0 ? maxVol : null;

        // Each streamed quote is posted to the UI thread before ApplyQuote touches controls.
        ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
            .QuoteRequestSub(_quoteSubId, new List<Code_F>([code]), (sym, q) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyQuote(q));
        });

        // Runs once without a quote, then again with the cached quote when one exists.
        ApplyDefaultPriceType();
        PublishTradeLinePreview();

        // 行情缓存未命中时先清空显示；后台异步补一次最新行情，拿到即推 UI。
        if (ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
                .GetQuoteInfo(code.InstrumentId, code.Exchange, out var q))
        {
            ApplyDefaultPriceType(q);
            ApplyQuote(q);
        }
        else
        {
            ResetBidAskRow();
            _askPriceText!.Text = "--";
            _bidPriceText!.Text = "--";
            _lastPriceText!.Text = "--";
            _closeShortPriceText!.Text = "--";
            ResetMaxLotsLabel();
            // The captured code lets the background task drop a quote that arrives after the user
            // has switched contracts.
            var capturedCode = code;
            _ = Task.Run(async () =>
            {
                try
                {
                    var rtQuote = await ServiceBase.Infrastructure.ServiceLocator.GetService<ITradeQuoteService>()
                        .GetRealTimeQuote(capturedCode.InstrumentId, capturedCode.Exchange);
                    if (rtQuote is not null && _currentCode == capturedCode)
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            ApplyDefaultPriceType(rtQuote);
                            ApplyQuote(rtQuote);
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] GetRealTimeQuote failed: {ex}");
                }
            });
        }

        _statusText!.IsVisible = false;

        UpdateOrderButtonLabels();
        TryApplyConfiguredDefaultQuantity();
        RequestCurrentAssetIfMissing(code);

        // 切换合约时重新拉取合约保证金并刷新相关显示
        FetchMarginAsync(code);

        UpdateContractInfoText(code);

        // The flag is set when the switch came from OnContractChanged, so a change received from
        // the trade context is not published back to it.
        if (!_suppressTradeContextPublish && TradeContext != null)
        {
            TradeCbas.ReportAction("交易下单", "合约选择", "切换");
            TradeContext.CurrentContract = code;
        }
    }

    /// <summary>
    /// 在行情缓存的合约资料中查找当前 Code_F 对应项：
    /// 先按代码与交易所匹配，再按代码或显示代码匹配，找不到时返回 null。
    /// </summary>
    private static ContractInfo? FindCurrentContractInfo(Code_F? code)
    {
        // The first pass needs both symbol and exchange to match. The second matches on symbol or
        // display code alone, ignoring exchange, so a symbol listed on another exchange can still
        // be found.
        if (code is null || code.IsBad)
            return null;

        return FindContractInfoFromQuoteCache(c =>
                string.Equals(c.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase)
                && c.Exchange == code.Exchange)
            ?? FindContractInfoFromQuoteCache(c =>
                string.Equals(c.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.DisplayCode, code.DisplayCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 当前合约跳价取自合约资料 PricStep，无法用于校验时回落到 0.01。
    /// </summary>
    private decimal ResolveCurrentMinTick()
    {
        // When TradePriceStepRules rejects the tick, 0.01 is used: decimal(1, 0, 0, false, 2) is 1
        // scaled by 10^-2.
        decimal tick = ResolveKnownMinTick();

        return TradePriceStepRules.CanCheckTickAlignment(tick)
            ? tick
            : new decimal(1, 0, 0, false, 2);
    }

    private decimal ResolveKnownMinTick()
    {
        // A missing or non-positive step triggers a fresh cache lookup, and its result is stored.
        // The order of preference is contract info PricStep, then the contract field's
        // SelectedPricStep, then 0.
        if (_currentContractInfo is not { PricStep: > 0 })
        {
            if (_currentCode is not null && !_currentCode.IsBad)
                _currentContractInfo = FindCurrentContractInfo(_currentCode);
        }

        if (_currentContractInfo is { PricStep: > 0 })
            return (decimal)_currentContractInfo.PricStep;

        if (_contractField?.SelectedPricStep is > 0)
            return (decimal)_contractField.SelectedPricStep;

        return 0m;
    }

    protected override void OnContractChanged(Code_F? code)
    {
        // A locked contract field ignores contracts arriving from outside.
        if (_contractField is not null && _contractField.IsLocked)
            return;
        if (!IsOrderEntryCode(code))
            return;

        // The flag is cleared in finally, so an exception in SetContract or OnContractSelected
        // cannot leave publishing suppressed.
        if (code != _currentCode)
        {
            try
            {
                _suppressTradeContextPublish = true;
                _contractField!.SetContract(code!);
                OnContractSelected(code!);
            }
            finally
            {
                _suppressTradeContextPublish = false;
            }
        }
    }

    private HashSet<ProductClass> CreateOrderEntryProductClassSet()
        => TradeProductFeatures.CreateAllowedProductClassesSet(CurrentAccount);

    private void OnVisibleProductsChanged()
    {
        // Disposal is checked before posting and again inside the post, since the widget can be
        // disposed in between.
        if (Volatile.Read(ref _isDisposed) != 0)
            return;

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (Volatile.Read(ref _isDisposed) != 0 || _contractField is null)
                return;

            _contractField.AllowedProductClasses = CreateOrderEntryProductClassSet();
        });
    }

    /// <summary>
    /// Contract info decides when present; otherwise a Code_F is built from the security's code and
    /// market.
    /// </summary>
    private bool IsOrderEntryContract(Security? security, ContractInfo? contractInfo)
    {
        if (contractInfo != null)
            return TradeProductFeatures.IsVisible(contractInfo.ProductClass, CurrentAccount);

        if (Security.IsNullOrBad(security))
            return false;

        var code = new Code_F(security!.Code?.ToString() ?? string.Empty, security.Market);
        return IsOrderEntryCode(code);
    }

    private bool IsOrderEntryCode(Code_F? code)
    {
        if (code is null || code.IsBad)
            return false;

        ContractInfo? contractInfo = FindCurrentContractInfo(code);
        // SZSE_HKE and SSE_HKE codes with no contract info pass only if they are stock options.
        if (contractInfo is null && code.Exchange is (Exchange_F.SZSE_HKE or Exchange_F.SSE_HKE)
            && !code.IsStockOption())
        {
            return false;
        }

        // The product class comes from contract info, falling back to the code's own class.
        return TradeProductFeatures.IsVisible(contractInfo?.ProductClass ?? code.ProductClass, CurrentAccount);
    }

    protected override void OnFillQuantityChanged(int qty)
    {
        // Non-positive fill quantities are ignored.
        if (qty <= 0) return;
        if (_contractField is not null && _contractField.IsLocked) return; // 反向开仓：数量由源合约持仓决定，不被 Fill 改写

        var settings = ConfigAccessor.Get<GalvaRia.Business.TradeSettings.TradeSettingsConfig>().DefaultQuantity;
        // In the "该合约默认手数" mode the filled quantity is discarded and the contract's configured
        // default is applied again instead.
        if (settings.PositionFillMode == "该合约默认手数")
        {
            _pendingDefaultQuantityRefresh = true;
            TryApplyConfiguredDefaultQuantity();
            return;
        }

        _qtyField!.Value = qty;
    }

    /// <summary>
    /// 合约保证金不会频繁变动，合约切换时拉取一次即可。
    /// </summary>
    private async void FetchMarginAsync(Code_F code)
    {
        // The method is async void, so the catch keeps exceptions from escaping to the
        // synchronization context.
        try
        {
            if (Volatile.Read(ref _isDisposed) != 0 || CurrentAccount is null)
                return;

            var arg = new GetContractMarginArg
            {
                Symbol = code.InstrumentId,
                Exchange = code.Exchange,
                ProductClass = _currentContractInfo?.ProductClass ?? ProductClass.Futures,
                HedgeFlag = HedgeFlag.Speculation
            };
            var result = await TradeCallerService.GetContractMargin(CurrentAccount, arg);
            // Disposal is re-checked after each await.
            if (Volatile.Read(ref _isDisposed) != 0)
                return;
            // The margin is stored only when the call succeeded, returned data and the contract is
            // still current; only the first entry is used.
            if (!result.IsError && result.Data is { Count: > 0 } && _currentCode == code)
                _currentMargin = result.Data[0];

            // Margin info is recomputed even when the fetch failed, but the display refreshes only
            // if the contract is still selected.
            await UpdateMarginInfoFromPriceAsync(code);
            if (Volatile.Read(ref _isDisposed) == 0 && _currentCode == code)
            {
                var capturedCode = code;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (Volatile.Read(ref _isDisposed) != 0)
                        return;
                    RefreshMarginDependentDisplays(capturedCode);
                });
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] FetchMarginAsync failed: {ex}");
        }
    }

    /// <summary>
    /// Max lots, the contract text and the attached stop precision all depend on the margin and
    /// tick, so they refresh together.
    /// </summary>
    private void RefreshMarginDependentDisplays(Code_F code)
    {
        UpdateMaxLots();
        UpdateContractInfoText(code);
        _attachedStopEditor?.UpdatePricePrecision((double)ResolveCurrentMinTick(), ResolveAttachedStopDecimalPlaces());
    }

    /// <summary>
    /// Assets are requested only when AssetDataCenter has no BrokerAccount for the account, and the
    /// request is throttled per account key.
    /// </summary>
    private void RequestCurrentAssetIfMissing(Code_F code)
    {
        if (_isDisposed != 0)
            return;
        if (CurrentAccount is null || code is null || code.IsBad)
            return;
        if (Trade.AssetDataCenter.Get(CurrentAccount)?.BrokerAccount is not null)
            return;

        var account = CurrentAccount;
        string accountKey = account.GetUniqueAccountID();
        if (!TryBeginThrottledAssetRequest(accountKey))
            return;

        _ = RequestCurrentAssetAsync(account, accountKey);
    }

    private async Task RequestCurrentAssetAsync(BrokerAccount account, string accountKey)
    {
        try
        {
            // Because of ConfigureAwait(false), the code after this may run off the UI thread,
            // which is why the UI updates below are posted.
            await Trade.AssetDataCenter.Request(account, "order-widget-contract-selected", true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[ThreeKeyOrderWidget] RequestCurrentAssetIfMissing failed: {ex}");
        }
        finally
        {
            // Only the in-flight marker is removed; the timestamp stays, so the throttle window
            // still applies after a failure.
            EndAssetRequest(accountKey);
        }

        if (_isDisposed != 0)
            return;
        if (Trade.AssetDataCenter.Get(account)?.BrokerAccount is null)
            return;

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The account may have changed while the request ran; stale results are not shown.
            if (!IsCurrentTradeAccount(account))
                return;

            if (_isDisposed != 0)
                return;
            UpdateMaxLots();
            UpdateOrderButtonLabels();
        });
    }

    /// <summary>
    /// Refuses a blank key, a key already in flight, or a key requested within
    /// AssetRequestThrottleMilliseconds. A request 1.2 s after the previous one is refused whenever
    /// that constant exceeds 1200.
    /// </summary>
    private bool TryBeginThrottledAssetRequest(string accountKey)
    {
        if (string.IsNullOrWhiteSpace(accountKey))
            return false;

        lock (_assetRequestLock)
        {
            if (_assetRequestingAccounts.Contains(accountKey))
                return false;

            var now = DateTime.UtcNow;
            if (_lastAssetRequestTimes.TryGetValue(accountKey, out DateTime lastRequestTime)
                && (now - lastRequestTime).TotalMilliseconds < AssetRequestThrottleMilliseconds)
            {
                return false;
            }

            // The timestamp marks when the request started, not when it finished.
            _lastAssetRequestTimes[accountKey] = now;
            _assetRequestingAccounts.Add(accountKey);
            return true;
        }
    }

    private void EndAssetRequest(string accountKey)
    {
        if (string.IsNullOrWhiteSpace(accountKey))
            return;

        lock (_assetRequestLock)
        {
            _assetRequestingAccounts.Remove(accountKey);
        }
    }

    /// <summary>
    /// After this, the next request for any account passes the throttle.
    /// </summary>
    private void ClearAssetRequestState()
    {
        lock (_assetRequestLock)
        {
            _assetRequestingAccounts.Clear();
            _lastAssetRequestTimes.Clear();
        }
    }

    private bool IsCurrentTradeAccount(BrokerAccount account)
    {
        var current = CurrentAccount;
        // Accounts match by unique account ID, compared ordinally; a null on either side gives
        // false.
        return account is not null
               && current is not null
               && string.Equals(
                       account.GetUniqueAccountID(),
                       current.GetUniqueAccountID(),
                       StringComparison.Ordinal);
    }

    /// <summary>
    /// Both Option and StockOption count as options.
    /// </summary>
    private static bool IsOptionProduct(ProductClass productClass)
        => productClass == ProductClass.Option || productClass == ProductClass.StockOption;

    #endregion
}

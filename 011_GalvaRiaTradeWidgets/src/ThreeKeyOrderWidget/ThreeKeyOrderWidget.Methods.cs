/*
 * Keeps an order-entry panel's bid/ask row, button prices, price-limit check and margin figures in
 * step with the selected contract. OnContractSelected resets per-contract state, subscribes to
 * quotes, shows a cached quote or fetches a real-time one in the background, then starts margin
 * and asset fetches. Price-type and price-value changes refresh button texts and request a margin
 * recount. Those recounts are merged by a version counter and a running flag, so only one refresh
 * loop is active at a time. Background work re-checks that _currentCode is still the code it began
 * with before writing state, and posts display updates to the UI thread. Asset requests are
 * throttled per account under a lock.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Model.Quote;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Interface;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.DiyPage;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
/// <summary>
/// 快捷下单面板：合约选择 + 委托类型 + 手数
/// </summary>
public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    // ── One-time helpers ──
    private static bool IsValidLimitPrice(double price) =>
        price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
    #region 价格偏离度检测


    /// <summary>
    /// 校验输入价格是否超出涨停价/跌停价。
    /// </summary>
    /// <returns>超限时返回提示文案，未超限返回 null。</returns>
    private string? ValidatePriceAgainstLimits(decimal price)
    {
        // Reads the limit pair once so both checks see the same values. A missing limit skips its
        // check. A price equal to a limit passes. With an upper limit of 3600, 3601 returns the
        // upper-limit message and 3600 returns null.
        var snapshot = _currentPriceLimits;
        if (snapshot.UpperLimit is { } up && price > up)
        {
            return "价格不能超出涨停价";
        }
        if (snapshot.LowerLimit is { } down && price < down)
        {
            return "价格不能小于跌停价格";
        }
        return null;
    }


    #endregion
    #region ─── 价格变更保证金刷新 ───

    /// <summary>
    /// Every call bumps the version, even when a loop is already running. The running loop sees the
    /// newer version and goes round again, so only one refresh runs at a time.
    /// </summary>
    private void RequestMarginRefreshOnPriceChange()
    {
        if (_currentCode is null || _currentCode.IsBad) return;

        int requestVersion = Interlocked.Increment(ref _marginRefreshVersion);
        // Only the caller that flips the flag from 0 to 1 starts a loop. The others return and
        // leave their version bump for that loop to pick up.
        if (Interlocked.CompareExchange(ref _marginRefreshRunning, 1, 0) != 0)
        {
            return;
        }

        _ = RefreshMarginOnPriceChangeAsync(requestVersion);
    }

    private async Task RefreshMarginOnPriceChangeAsync(int observedVersion)
    {
        try
        {
            // Recomputes until no newer request arrived during the pass. If versions 2, 3 and 4
            // are requested while version 1 is computing, the loop reads 4 and runs exactly one
            // more pass, not three.
            while (true)
            {
                var code = _currentCode;
                if (code is null || code.IsBad) return;

                await UpdateMarginInfoFromPriceAsync(code);

                // The selected contract may have changed during the await. Stale results are then
                // not pushed to the displays.
                if (_currentCode == code)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        RefreshMarginDependentDisplays(code);
                    });
                }

                int latestVersion = Volatile.Read(ref _marginRefreshVersion);
                if (latestVersion == observedVersion) return;
                observedVersion = latestVersion;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[{nameof(ThreeKeyOrderWidget)}] {nameof(RefreshMarginOnPriceChangeAsync)} failed: {ex}");
        }
        finally
        {
            // Clears the flag first, then re-checks the version. A request that arrived between
            // the last version read and this reset saw the flag still set and returned, so without
            // this re-check it would be lost. After an exception observedVersion can also lag,
            // which triggers a fresh request here.
            Interlocked.Exchange(ref _marginRefreshRunning, 0);
            if (Volatile.Read(ref _marginRefreshVersion) != observedVersion)
            {
                RequestMarginRefreshOnPriceChange();
            }
        }
    }

    #endregion

    #region ─── 买卖档 & 按钮价格更新 ───

    /// <summary>
    /// With no quote passed in, it looks up the cached quote for the current contract. If there is
    /// no valid contract or no cached quote, the row resets to placeholders.
    /// </summary>
    private void UpdateBidAskRow(QuoteInfo? quote = null)
    {
        if (quote is null && (_currentCode is null || _currentCode.IsBad
            || !ServiceLocator.GetService<ITradeQuoteService>().GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out quote)))
        {
            ResetBidAskRow();
            return;
        }

        // NaN, zero and negative prices all show "--". Prices keep their full precision in
        // invariant culture, so 3521.25 shows as "3521.25".
        _bid1PriceText.Text = double.IsNaN(quote.BidPrice1) || quote.BidPrice1 <= 0 ? "--" : quote.BidPrice1.ToString("G", CultureInfo.InvariantCulture);
        // Zero or negative volumes show "--". Volumes use the current culture's default integer
        // format.
        _bid1VolumeText.Text = quote.BidVolume1 <= 0 ? "--" : quote.BidVolume1.ToString();

        _ask1PriceText.Text = double.IsNaN(quote.AskPrice1) || quote.AskPrice1 <= 0 ? "--" : quote.AskPrice1.ToString("G", CultureInfo.InvariantCulture);
        _ask1VolumeText.Text = quote.AskVolume1 <= 0 ? "--" : quote.AskVolume1.ToString();

        UpdateVolumeBar(quote.BidVolume1, quote.AskVolume1);
    }

    /// <summary>
    /// Splits the two grid columns in proportion to the level-one volumes. Bid 30 and ask 10 give a
    /// total of 40, so the star widths are 0.75 and 0.25, a 3:1 split.
    /// </summary>
    private void UpdateVolumeBar(int bidVol, int askVol)
    {
        int total = bidVol + askVol;
        // With no volume on either side both bars collapse to zero width, and the columns fall
        // back to equal halves.
        if (total <= 0)
        {
            _bid1VolumeBar.Width = 0;
            _ask1VolumeBar.Width = 0;
            if (_volumeBarGrid?.ColumnDefinitions.Count >= 2)
            {
                _volumeBarGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                _volumeBarGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            }
            return;
        }

        double bidRatio = (double)bidVol / total;
        double askRatio = (double)askVol / total;
        // NaN width clears the earlier zero width so each bar fills its star-sized column again.
        _bid1VolumeBar.Width = double.NaN;
        _ask1VolumeBar.Width = double.NaN;
        if (_volumeBarGrid?.ColumnDefinitions.Count >= 2)
        {
            _volumeBarGrid.ColumnDefinitions[0].Width = new GridLength(Math.Max(bidRatio, 0), GridUnitType.Star);
            _volumeBarGrid.ColumnDefinitions[1].Width = new GridLength(Math.Max(askRatio, 0), GridUnitType.Star);
        }
    }

    /// <summary>
    /// Only texts and bar widths are reset. Column proportions from the last UpdateVolumeBar call
    /// are left as they were.
    /// </summary>
    private void ResetBidAskRow()
    {
        _bid1PriceText.Text = "--";
        _bid1VolumeText.Text = "--";
        _ask1PriceText.Text = "--";
        _ask1VolumeText.Text = "--";
        _bid1VolumeBar.Width = 0;
        _ask1VolumeBar.Width = 0;
    }

    /// <summary>
    /// Does nothing until the price field exists. For a limit order all four buttons show the typed
    /// price. Otherwise each button shows the quote for its side under the selected price type,
    /// falling back to "--" when no quote is available.
    /// </summary>
    private void RefreshButtonPrices(QuoteInfo? quote = null)
    {
        if (_priceField != null)
        {
            var (priceType, limitPrice) = _priceField.GetPriceInfo();
            if (priceType == OrderType.Limit)
            {
                // Formats with the current culture, unlike the invariant-culture bid/ask row.
                SetButtonPriceText(limitPrice.ToString("G"));
            }
            else
            {
                if (quote is null && (_currentCode is null || _currentCode.IsBad
                    || !ServiceLocator.GetService<ITradeQuoteService>().GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out quote)))
                {
                    SetButtonPrices(double.NaN, double.NaN, double.NaN, double.NaN);
                }
                else
                {
                    // The close button follows _closeButtonSide, while the close-short slot uses
                    // the buy-side quote.
                    SetButtonPrices(
                        GetOrderTypeDisplayPrice(priceType, OrderSide.Buy, quote),
                        GetOrderTypeDisplayPrice(priceType, OrderSide.Sell, quote),
                        GetOrderTypeDisplayPrice(priceType, _closeButtonSide, quote),
                        GetOrderTypeDisplayPrice(priceType, OrderSide.Buy, quote));
                }
            }

            RefreshActionButtonsLayoutForTextChange();
        }
    }

    /// <summary>
    /// Longer or shorter price texts may need a different button layout. ApplyLayout runs only when
    /// the mode resolved for the last measured width differs from the applied one. Before any
    /// layout is recorded (width &lt;= 0), it skips.
    /// </summary>
    private void RefreshActionButtonsLayoutForTextChange()
    {
        if (_actionBtnsGrid is null || _lastLayoutWidth <= 0)
        {
            return;
        }

        var layoutMode = ResolveOrderEntryLayoutMode(_lastLayoutWidth);
        if (_appliedLayoutMode == layoutMode)
        {
            return;
        }

        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
    }

    /// <summary>
    /// 解析 [价格类型][对手方向] 的显示价格。
    /// 调用方需要持有合法 _currentCode 以确定行情快照。
    /// </summary>
    private double GetOrderTypeDisplayPrice(OrderType priceType, OrderSide side, QuoteInfo? quote)
    {
        // The quote is only a presence check. The price itself comes from GetOrderQuote, and a
        // failed lookup gives NaN, which the buttons show as "--".
        if (_currentCode is null
            || _currentCode.IsBad
            || quote is null)
            return double.NaN;

        if (!ServiceLocator.GetService<ITradeQuoteService>().GetOrderQuote(_currentCode.InstrumentId, _currentCode.Exchange, priceType, side, out double price))
            return double.NaN;

        return price;
    }

    private void SetButtonPriceText(string priceText)
    {
        _askPriceText.Text = priceText;
        _bidPriceText.Text = priceText;
        _lastPriceText.Text = priceText;
        _closeShortPriceText.Text = priceText;
    }

    private void SetButtonPrices(double buyPrice, double sellPrice, double closeLongPrice, double closeShortPrice)
    {
        // Only NaN becomes "--". Zero or negative prices are printed as numbers here, unlike the
        // bid/ask row.
        _askPriceText.Text  = double.IsNaN(buyPrice)  ? "--" : buyPrice.ToString("G");
        _bidPriceText.Text  = double.IsNaN(sellPrice)  ? "--" : sellPrice.ToString("G");
        _lastPriceText.Text = double.IsNaN(closeLongPrice) ? "--" : closeLongPrice.ToString("G");
        _closeShortPriceText.Text = double.IsNaN(closeShortPrice) ? "--" : closeShortPrice.ToString("G");
    }

    #endregion

    #region ─── 价格类型切换 ───

    /// <summary>
    /// Button texts and the chart preview change right away. The margin recount runs in the
    /// background because the reference price depends on the price type.
    /// </summary>
    private void OnPriceTypeChanged(OrderType priceType)
    {
        RefreshButtonPrices();
        PublishTradeLinePreview();
        // 价格类型变化导致 price → 用于保证金计算的"用来估算的价格"发生变化 → 重新计算保证金
        RequestMarginRefreshOnPriceChange();
        // 上报：价格类型变更
        TradeCbas.ReportOrderPriceTypeChanged(priceType);
    }

    #endregion

    #region ─── 价格输入 ───

    private void OnPriceValueChanged(decimal value)
    {
        // For non-limit types the typed value is not the order price, so only the preview
        // refreshes.
        if (_priceField?.SelectedPriceType == OrderType.Limit)
        {
            RefreshButtonPrices();
            RequestMarginRefreshOnPriceChange();
            // 上报：交易录入页 — 限价 / 触发价 编辑
            TradeCbas.ReportOrderFieldEditedOnce("价格");
        }
        PublishTradeLinePreview();
    }

    /// <summary>
    /// Returns null when there is no valid contract or no cached quote. For Last, a NaN or
    /// non-positive resolved price falls back to the quote's last price. For other types a
    /// non-positive value is returned as is; a resolved 0 gives 0m. Only NaN becomes null.
    /// </summary>
    private decimal? ResolveSpecialPrice(OrderType priceType)
    {
        if (_currentCode is null || _currentCode.IsBad)
            return default;

        if (!ServiceLocator.GetService<ITradeQuoteService>().GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out var quote))
            return default;

        double resolvedPrice = GetResolvedSpecialPrice(priceType);
        if ((double.IsNaN(resolvedPrice) || resolvedPrice <= 0)
            && priceType == OrderType.Last)
        {
            resolvedPrice = quote.LastPrice;
        }

        return double.IsNaN(resolvedPrice)
            ? default
            : (decimal)resolvedPrice;
    }

    /// <summary>
    /// 解析[止损/止盈][对手方向]的回显价格。
    /// </summary>
    private double GetResolvedSpecialPrice(OrderType priceType)
        => ServiceLocator.GetService<ITradeQuoteService>().GetOrderQuote(
               _currentCode.InstrumentId,
               _currentCode.Exchange,
               priceType,
               OrderSide.Buy,
               out double price)
            ? price
            : double.NaN;

    #endregion

    #region ─── 合约选择 ───

    private void OnContractSelected(Code_F code)
    {
        // Clears the preview before the filter, so even a rejected code removes the previous
        // contract's trade line.
        TradeLinePreviewState?.Clear(_tradeLinePreviewOwnerId);

        if (!IsOrderEntryCode(code))
        {
            return;
        }

        // Compared before _currentCode is overwritten. Default stop ticks are then re-applied only
        // on a real change, not on reselecting the same contract.
        var codeChanged = !Equals(_currentCode, code);
        _currentCode = code;
        // Margin data from the previous contract is dropped so no display mixes two contracts
        // until FetchMarginAsync refills it.
        _currentMargin = null;
        _currentMarginInfo = default;
        _priceField.AllowNegative = IsArbitrageEntry;
        // Marks the configured default quantity as pending. TryApplyConfiguredDefaultQuantity near
        // the end of this method consumes it.
        _pendingDefaultQuantityRefresh = true;
        _currentContractInfo = FindCurrentContractInfo(code);
        UpdateConditionEntryVisibility();
        if (codeChanged)
        {
            _attachedStopEditor?.ApplyDefaultTicksOnContractChange();
        }
        RefreshOrderCommandAvailability();

        // 价格输入精度随合约变化。
        _priceField.MinTick = ResolveCurrentMinTick();

        // 合约切换时重置价格徽章缓存，防止前一合约的涨跌停状态串扰
        _currentPriceLimits = (null, null);
        // The cached limits are cleared before revalidation, so the field is not checked against
        // the previous contract's limits.
        _priceField.RefreshValidation();

        // 上限公式:所选合约限价单上限,无有效合约信息时回退 0(表示未知)
        int newMax = _currentContractInfo?.MaxLimitOrderVolume ?? 0;
        // A maximum of 0 means unknown and becomes null, leaving quantity unbounded. A contract
        // with MaxLimitOrderVolume 500 caps the field at 500.
        _qtyField.Max = newMax > 0 ? newMax : null;

        var quotes = ServiceLocator.GetService<ITradeQuoteService>();
        // The subscription callback is posted to the UI thread before touching controls.
        quotes.QuoteRequestSub(_quoteSubId, new System.Collections.Generic.List<Code_F> { code }, (sym, q) =>
        {
            Dispatcher.UIThread.Post(() => ApplyQuote(q));
        });

        // Sets the default price type before any quote is known. It runs again with the quote once
        // one is available.
        ApplyDefaultPriceType();
        PublishTradeLinePreview();

        // 已有缓存行情优先立即上屏；实时行情 Task.Run 异步应用，避免阻塞 UI 线程。
        if (quotes.GetQuoteInfo(code.InstrumentId, code.Exchange, out var cachedQuote))
        {
            ApplyDefaultPriceType(cachedQuote);
            ApplyQuote(cachedQuote);
        }
        else
        {
            // With no cached quote, all prices show placeholders and the max-lots label resets
            // until the real-time quote arrives.
            ResetBidAskRow();
            _askPriceText.Text = "--";
            _bidPriceText.Text = "--";
            _lastPriceText.Text = "--";
            _closeShortPriceText.Text = "--";
            ResetMaxLotsLabel();

            var capturedCode = code;
            _ = Task.Run(async () =>
            {
                try
                {
                    var rtQuote = await ServiceLocator.GetService<ITradeQuoteService>().GetRealTimeQuote(capturedCode.InstrumentId, capturedCode.Exchange);
                    // Drops the late quote if the user switched contracts while it was being
                    // fetched.
                    if (rtQuote != null && _currentCode == capturedCode)
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            ApplyDefaultPriceType(rtQuote);
                            ApplyQuote(rtQuote);
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError($"[{nameof(ThreeKeyOrderWidget)}] {nameof(ITradeQuoteService.GetRealTimeQuote)} failed: {ex}");
                }
            });
        }

        _statusText.IsVisible = false;

        UpdateOrderButtonLabels();
        TryApplyConfiguredDefaultQuantity();
        RequestCurrentAssetIfMissing(code);
        FetchMarginAsync(code);
        UpdateContractInfoText(code);
        // When OnContractChanged drives this method the flag is set. The contract then is not
        // written back to TradeContext, and no selection action is reported.
        if (!_suppressTradeContextPublish && TradeContext != null)
        {
            TradeCbas.ReportAction("交易下单", "合约选择", "切换");
            TradeContext.CurrentContract = code;
        } 
    }

    /// <summary>
    /// Tries an exact match first: symbol (case-insensitive) plus exchange. Then it accepts the
    /// symbol on any exchange, or a matching display code.
    /// </summary>
    private static ContractInfo? FindCurrentContractInfo(Code_F? code)
    {
        if (code is null || code.IsBad)
            return null;

        var cached = FindContractInfoFromQuoteCache(c =>
            string.Equals(c.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase)
            && c.Exchange == code.Exchange);
        if (cached is not null)
            return cached;

        return FindContractInfoFromQuoteCache(c =>
            string.Equals(c.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.DisplayCode, code.DisplayCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Refreshes _currentContractInfo as a side effect when it lacks a usable step. It then falls
    /// back to the contract field's step, then 0.01. A PricStep of 0.2 yields 0.2m.
    /// </summary>
    private decimal ResolveCurrentMinTick()
    {
        if (_currentContractInfo is null || _currentContractInfo.PricStep <= 0)
        {
            if (_currentCode is not null && !_currentCode.IsBad)
            {
                _currentContractInfo = FindCurrentContractInfo(_currentCode);
            }
        }

        if (_currentContractInfo is { PricStep: > 0 })
        {
            return (decimal)_currentContractInfo.PricStep;
        }

        if (_contractField is { SelectedPricStep: > 0 })
        {
            return (decimal)_contractField.SelectedPricStep;
        }

        return 0.01m;
    }

    /// <summary>
    /// A locked contract field ignores contract changes from outside, as do non-order-entry codes
    /// and the contract already shown.
    /// </summary>
    protected override void OnContractChanged(Code_F? code)
    {
        if (_contractField is { IsLocked: true })
        {
            return;
        }

        if (!IsOrderEntryCode(code))
        {
            return;
        }

        if (code is not null && !Equals(code, _currentCode))
        {
            try
            {
                // Set inside try/finally so an exception in selection cannot leave context
                // publishing switched off.
                _suppressTradeContextPublish = true;
                _contractField.SetContract(code);
                OnContractSelected(code);
            }
            finally
            {
                _suppressTradeContextPublish = false;
            }
        }
    }

    #endregion

    #region ─── 手数 ───

    private System.Collections.Generic.HashSet<ProductClass> CreateOrderEntryProductClassSet()
        => TradeProductFeatures.CreateAllowedProductClassesSet(CurrentAccount);

    /// <summary>
    /// Checked both before posting and inside the posted action, because disposal can happen while
    /// the post waits.
    /// </summary>
    private void OnVisibleProductsChanged()
    {
        if (Volatile.Read(ref _isDisposed) != 0)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            if (Volatile.Read(ref _isDisposed) != 0 || _contractField is null)
                return;

            _contractField.AllowedProductClasses = CreateOrderEntryProductClassSet();
        });
    }

    /// <summary>
    /// Contract info, when present, decides alone. Otherwise the security is turned into a Code_F
    /// and checked by product class.
    /// </summary>
    private bool IsOrderEntryContract(Security? security, ContractInfo? contractInfo)
    {
        if (contractInfo is not null)
        {
            return TradeProductFeatures.IsVisible(contractInfo.ProductClass, CurrentAccount);
        }

        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        var code = new Code_F(security!.Code?.ToString() ?? string.Empty, security.Market);
        return IsOrderEntryCode(code);
    }

    private bool IsOrderEntryCode(Code_F? code)
    {
        if (code is null || code.IsBad)
        {
            return false;
        }

        // Contract info's product class is preferred over the one carried by the code.
        var productClass = FindCurrentContractInfo(code)?.ProductClass ?? code.ProductClass;
        return TradeProductFeatures.IsVisible(productClass, CurrentAccount);
    }

    /// <summary>
    /// Non-positive quantities and a locked contract are ignored. In the per-contract default mode
    /// the configured default replaces the incoming quantity.
    /// </summary>
    protected override void OnFillQuantityChanged(int qty)
    {
        if (qty <= 0)
        {
            return;
        }

        if (_contractField is { IsLocked: true })
        {
            return;
        }

        var tradeSettings = ConfigAccessor.Get<TradeSettingsConfig>();
        if (tradeSettings.DefaultQuantity.PositionFillMode == "该合约默认手数")
        {
            _pendingDefaultQuantityRefresh = true;
            TryApplyConfiguredDefaultQuantity();
            return;
        }

        _qtyField.Value = qty;
    }

    #endregion

    #region ─── 保证金 ───

    /// <summary>
    /// Async void, so every exception is caught and logged here rather than escaping to the caller.
    /// </summary>
    private async void FetchMarginAsync(Code_F code)
    {
        try
        {
            if (Volatile.Read(ref _isDisposed) != 0 || CurrentAccount is null)
                return;

            var arg = new GetContractMarginArg
            {
                Symbol = code.InstrumentId,
                Exchange = code.Exchange,
                ProductClass = _currentContractInfo?.ProductClass ?? ProductClass.Futures,
                HedgeFlag = HedgeFlag.Speculation,
            };

            var result = await TradeCallerService.GetContractMargin(CurrentAccount, arg);
            if (Volatile.Read(ref _isDisposed) != 0)
                return;

            if (!result.IsError)
            {
                // Only the first margin entry is kept, and only if the contract is still the one
                // requested.
                if (result.Data is { Count: > 0 } && _currentCode == code)
                {
                    _currentMargin = result.Data[0];
                }
            }

            await UpdateMarginInfoFromPriceAsync(code);

            if (Volatile.Read(ref _isDisposed) == 0 && _currentCode == code)
            {
                var capturedCode = code;
                Dispatcher.UIThread.Post(() =>
                {
                    if (Volatile.Read(ref _isDisposed) != 0)
                        return;
                    RefreshMarginDependentDisplays(capturedCode);
                });
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[{nameof(ThreeKeyOrderWidget)}] {nameof(FetchMarginAsync)} failed: {ex}");
        }
    }

    /// <summary>
    /// Recomputes max lots, the contract info text and stop-editor precision, all of which depend
    /// on margin or tick size.
    /// </summary>
    private void RefreshMarginDependentDisplays(Code_F code)
    {
        UpdateMaxLots();
        UpdateContractInfoText(code);
        _attachedStopEditor?.UpdatePricePrecision(
            (double)ResolveCurrentMinTick(),
            ResolveAttachedStopDecimalPlaces());
    }

    /// <summary>
    /// Skips the request when the asset for the current account already carries a broker account.
    /// </summary>
    private void RequestCurrentAssetIfMissing(Code_F? code)
    {
        if (_isDisposed != 0)
            return;

        if (CurrentAccount is null || code is null || code.IsBad)
            return;

        var asset = this.Trade.AssetDataCenter.Get(CurrentAccount);
        if (asset?.BrokerAccount is not null)
        {
            return;
        }

        // The account is captured so a later account switch cannot change which account is
        // requested or released.
        var account = CurrentAccount;
        var accountKey = account.GetUniqueAccountID();
        if (!TryBeginThrottledAssetRequest(accountKey))
            return;

        _ = RequestCurrentAssetAsync(account, accountKey);
    }

    private async Task RequestCurrentAssetAsync(BrokerAccount account, string accountKey)
    {
        try
        {
            await this.Trade.AssetDataCenter.Request(account, "order-widget-contract-selected", true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[{nameof(ThreeKeyOrderWidget)}] {nameof(RequestCurrentAssetIfMissing)} failed: {ex}");
        }
        finally
        {
            // Releases the in-flight mark even when the request fails, so later requests are not
            // blocked forever.
            EndAssetRequest(accountKey);
        }
        if (_isDisposed != 0)
            return;

        if (this.Trade.AssetDataCenter.Get(account)?.BrokerAccount is null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // The account may have changed while the request was running. Only the current account
            // refreshes the labels.
            if (!IsCurrentTradeAccount(account))
            {
                return;
            }
            if (_isDisposed != 0)
                return;

            UpdateMaxLots();
            UpdateOrderButtonLabels();
        });
    }

    /// <summary>
    /// Refuses empty keys, accounts with a request in flight, and accounts whose last request
    /// started less than AssetRequestThrottleMilliseconds ago. The time is stamped when a request
    /// starts, so a slow request still counts from its start.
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
            if (_lastAssetRequestTimes.TryGetValue(accountKey, out var lastRequestTime)
                && (now - lastRequestTime).TotalMilliseconds < AssetRequestThrottleMilliseconds)
            {
                return false;
            }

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
    /// Clears both the in-flight set and the timestamps, so the next request for any account starts
    /// immediately.
    /// </summary>
    private void ClearAssetRequestState()
    {
        lock (_assetRequestLock)
        {
            _assetRequestingAccounts.Clear();
            _lastAssetRequestTimes.Clear();
        }
    }

    /// <summary>
    /// Accounts match by an ordinal comparison of their unique IDs, so a null on either side counts
    /// as no match.
    /// </summary>
    private bool IsCurrentTradeAccount(BrokerAccount account)
    {
        var current = CurrentAccount;
        if (account is null || current is null)
        {
            return false;
        }
        return string.Equals(
            account.GetUniqueAccountID(),
            current.GetUniqueAccountID(),
            StringComparison.Ordinal);

    }

    private static bool IsOptionProduct(ProductClass productClass)
        => productClass == ProductClass.Option;

    private async Task UpdateMarginInfoFromPriceAsync(Code_F code)
    {
        // Returns early without touching _currentMarginInfo, so earlier margin data stays as it
        // was.
        if (Volatile.Read(ref _isDisposed) != 0 || CurrentAccount is null || code is null || code.IsBad)
            return;

        var marginService = ServiceLocator.GetService<IMarginService>();
        if (marginService is null)
            return;

        if (_currentCode != code)
            return;

        var quoteService = ServiceLocator.GetService<ITradeQuoteService>();
        // With no cached quote it first awaits a real-time quote and keeps only the null check, so
        // the reference price has a quote to resolve from.
        if (!quoteService.GetQuoteInfo(code.InstrumentId, code.Exchange, out _))
        {
            var rtQuote = await quoteService.GetRealTimeQuote(code.InstrumentId, code.Exchange);
            if (rtQuote == null || _currentCode != code)
                return;
        }

        // An unresolved reference price goes to the margin service as 0. Volume 1 asks for the
        // per-lot margin.
        var referencePrice = TryResolveMarginReferencePrice(code, out var resolvedPrice) ? resolvedPrice : 0;
        var newMarginInfo = await marginService.GetMarginAsync(
            CurrentAccount,
            code.InstrumentId,
            code.Exchange,
            referencePrice,
            1,
            HedgeFlag.Speculation);

        if (_currentCode == code)
        {
            _currentMarginInfo = newMarginInfo;
        }
    }

    /// <summary>
    /// A limit order uses the typed price when positive, otherwise 0. Other types take the buy-side
    /// order quote, ignoring the lookup's return value; NaN or a non-positive price gives 0. A
    /// typed limit of 3520.5 returns 3520.5.
    /// </summary>
    private double ResolveMarginReferencePrice(Code_F? code)
    {
        if (code is null || code.IsBad || _priceField is null)
            return 0;

        var (orderTypePrice, decimalPrice) = _priceField.GetPriceInfo();
        if (orderTypePrice == OrderType.Limit)
        {
            return decimalPrice > 0 ? (double)decimalPrice : 0;
        }

        ServiceLocator.GetService<ITradeQuoteService>().GetOrderQuote(
            code.InstrumentId,
            code.Exchange,
            orderTypePrice,
            OrderSide.Buy,
            out var orderPrice);
        return !double.IsNaN(orderPrice) && orderPrice > 0
            ? orderPrice
            : 0;
    }

    #endregion
}

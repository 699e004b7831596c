/*
 * Computes and shows how many lots the three-key order panel can open or close, turns a capital
 * percentage into a default quantity, and builds the bid/ask quote row. UpdateMaxLots picks one of
 * several paths: arbitrage contracts hide the sub texts, options divide available funds by per-lot
 * margin, futures with margin data go through an async path that adds the calendar-spread margin
 * discount, and everything else uses price × multiplier × margin ratio. The async path and the
 * synchronous paths share _maxLotsRefreshVersion, _maxLotsRefreshRunning and _isDisposed. A result
 * is posted to the UI thread and dropped when any of these show that it is stale. After each
 * successful pass, FinishMaxLotsUpdate or the async callback refreshes the close-lot texts and
 * applies a pending default quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;


namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 三键下单 Widget
/// </summary>
public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, IDiyPanelMenuContributor
{
    /// <summary>
    /// Turns a percentage of capital into a lot count and returns false when the code, contract,
    /// account or asset is missing. Per-lot cost is looked up in this order: the cached per-lot
    /// margin, then for options the reference price × multiplier, then the quote price × multiplier
    /// × margin ratio. Whenever it returns true, qty is at least 1. Example: capital 100000 at 30%
    /// gives 30000, and with a margin of 7000 per lot that is 4 lots (4.28 truncated), capped by
    /// maxVol.
    /// </summary>
    private bool TryResolveFundPercentQty(int percent, out int qty)
    {
        qty = 0;

        if (_currentCode == null || _currentCode.IsBad || _currentContractInfo == null || CurrentAccount == null)
        {
            return false;
        }

        AssetInfo asset = Trade.AssetDataCenter.Get(CurrentAccount);
        if (asset == null)
        {
            return false;
        }

        int maxVol = _currentContractInfo.MaxLimitOrderVolume;
        double baseCapital = ResolveFundPercentCapital(asset);
        // The percent is clamped, so 150 acts as 100 and -5 as 0. A zero desired capital makes the
        // helpers return 0, but the Math.Max(1, …) below still yields 1 lot.
        double desiredCapital = baseCapital * Math.Clamp(percent, 0, 100) / 100.0;

        double marginPerLot = ResolveCurrentMarginPerLot();
        bool isOption = IsOptionProduct(_currentContractInfo.ProductClass);

        // With no margin data, an option's per-lot cost is estimated from its reference price
        // times the contract multiplier.
        if (marginPerLot <= 0 && isOption && _currentContractInfo.Lots > 0)
        {
            marginPerLot = ResolveMarginReferencePrice(_currentCode) * _currentContractInfo.Lots;
        }

        if (marginPerLot > 0)
        {
            qty = Math.Max(1, CalculateMaxLotsFromMargin(desiredCapital, marginPerLot, maxVol));
            return true;
        }

        // Options never fall through to the ratio-based estimate; without a per-lot cost they give
        // no quantity.
        if (isOption)
        {
            return false;
        }

        ITradeQuoteService quoteService = ServiceLocator.GetService<ITradeQuoteService>();
        if (!quoteService.GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out QuoteInfo quoteInfo))
        {
            return false;
        }

        double lots = _currentContractInfo.Lots;
        double marginRatio = GetMarginRatio();
        if (lots <= 0 || marginRatio <= 0)
        {
            return false;
        }

        // The price falls back from last price to ask 1 to bid 1, and each step skips a NaN or
        // non-positive value. If none of the three is usable, no quantity is produced.
        double price = quoteInfo.LastPrice;
        if (double.IsNaN(price) || price <= 0)
        {
            if (quoteInfo.AskPrice1 > 0)
            {
                price = quoteInfo.AskPrice1;
            }
        }

        if (double.IsNaN(price) || price <= 0)
        {
            if (quoteInfo.BidPrice1 > 0)
            {
                price = quoteInfo.BidPrice1;
            }
        }

        if (double.IsNaN(price) || price <= 0)
        {
            return false;
        }

        // Example: 50000 desired, price 4000, multiplier 10 and ratio 0.1 give 4000 per lot, so 12
        // lots (12.5 truncated).
        qty = Math.Max(1, CalculateMaxLots(desiredCapital, price, lots, marginRatio, maxVol));
        return true;
    }

    /// <summary>
    /// Long margin is preferred and short margin is used only when long is not positive. A result
    /// of 0 means no margin data, and callers then fall back or give up.
    /// </summary>
    private double ResolveCurrentMarginPerLot()
    {
        if (_currentMarginInfo.MarginLong > 0)
        {
            return _currentMarginInfo.MarginLong;
        }

        if (_currentMarginInfo.MarginShort > 0)
        {
            return _currentMarginInfo.MarginShort;
        }

        return 0;
    }

    /// <summary>
    /// Programmatic updates set _suppressQuantityValueChanged, so only real edits pass this point.
    /// Clearing the pending flag stops FinishMaxLotsUpdate from later overwriting the value the
    /// user typed.
    /// </summary>
    private void OnQuantityValueChanged(int nextValue)
    {
        if (_suppressQuantityValueChanged)
        {
            return;
        }

        _pendingDefaultQuantityRefresh = false;
        // Bumped atomically so other code can tell a manual edit happened since it last read the
        // counter.
        Interlocked.Increment(ref _manualQuantityChangeVersion);
        TradeCbas.ReportOrderFieldEditedOnce("数量");
    }

    /// <summary>
    /// Picks the capital base for percentage sizing. When the configured mode matches the literal
    /// below, it uses the current balance, then the market value, skipping non-positive ones. Any
    /// other mode, or both values non-positive, falls back to available funds.
    /// </summary>
    private static double ResolveFundPercentCapital(AssetInfo asset)
    {
        if (asset == null)
        {
            return 0;
        }

        // The comparison is ordinal, so the configured text must match exactly, including case.
        if (string.Equals(
                ConfigAccessor.GetProperty<TradeSettingsConfig, string>(settings => settings.DefaultQuantity.FundPercentBaseMode),
                "权益资金百分比",
                StringComparison.Ordinal))
        {
            if (asset.CurrentBalance > 0)
            {
                return asset.CurrentBalance;
            }

            if (asset.MarketValue > 0)
            {
                return asset.MarketValue;
            }
        }

        return asset.Available;
    }

    /// <summary>
    /// 获取保证金比例（按金额比例，回退到按比例）
    /// </summary>
    private double GetMarginRatio()
    {
        // The order is the per-money ratio from the margin record, then the contract's long ratio,
        // then its short ratio. A return of 0 tells callers that no ratio is known, and they stop.
        if (_currentMargin != null && _currentMargin.LongMarginRatioByMoney > 0)
        {
            return _currentMargin.LongMarginRatioByMoney;
        }

        if (_currentContractInfo?.LongMarginRatio > 0)
        {
            return _currentContractInfo.LongMarginRatio;
        }

        if (_currentContractInfo?.ShortMarginRatio > 0)
        {
            return _currentContractInfo.ShortMarginRatio;
        }

        return 0;
    }

    /// <summary>
    /// 当前是否是套利合约
    /// </summary>
    private bool IsArbitrageEntry => _currentCode != null && !_currentCode.IsBad && _currentCode.ProductClass == ProductClass.Arbitrage;

    /// <summary>
    /// 当前是否是两腿套利合约
    /// </summary>
    private bool IsTwoLegArbitrageEntry => IsArbitrageEntry &&
                                           (_currentCode.Exchange == Exchange_F.CZCE ||
                                            _currentCode.Exchange == Exchange_F.SHFE);

    // ---------- 计算最大可开手数 ----------
    private void UpdateMaxLots()
    {
        // After Dispose the controls must not be touched, so a late call returns at once.
        if (Volatile.Read(ref _isDisposed) != 0)
        {
            return;
        }

        // Bumping the version here invalidates any async result still in flight, so it cannot
        // repaint texts that were just hidden.
        if (IsArbitrageEntry)
        {
            // 套利合约不支持计算可开手数
            _ = Interlocked.Increment(ref _maxLotsRefreshVersion);
            HideMaxLotsSubTexts();
            return;
        }

        // Each pass takes a fresh version; the async path compares it with the current one before
        // it writes to the UI.
        int refreshVersion = Interlocked.Increment(ref _maxLotsRefreshVersion);

        if (!TryPrepareMaxLotsContext(out GalvaRia.ServiceBase.Instruments.Code_F code, out BrokerAccount account, out AssetInfo asset, out ContractInfo contractInfo))
        {
            ResetMaxLotsLabel();
            return;
        }

        int maxVol = contractInfo.MaxLimitOrderVolume;
        bool isOption = IsOptionProduct(contractInfo.ProductClass);

        if (isOption)
        {
            if (!TryApplyOptionMaxLots(asset, maxVol))
            {
                ResetMaxLotsLabel();
            }
            return;
        }

        ITradeQuoteService quoteService = ServiceLocator.GetService<ITradeQuoteService>();
        if (!quoteService.GetQuoteInfo(code.InstrumentId, code.Exchange, out QuoteInfo quoteInfo))
        {
            ResetMaxLotsLabel();
            return;
        }

        double marginRatio = GetMarginRatio();
        if (marginRatio <= 0)
        {
            ResetMaxLotsLabel();
            return;
        }

        // Only one margin-based refresh runs at a time. A call that loses the CompareExchange
        // returns, but it has already bumped the version, so the running task's finally sees the
        // change and schedules another UpdateMaxLots.
        if (contractInfo.ProductClass == ProductClass.Futures && HasCurrentMarginInfo())
        {
            if (Interlocked.CompareExchange(ref _maxLotsRefreshRunning, 1, 0) != 0)
            {
                return;
            }

            _ = UpdateMaxLotsWithMarginAsync(refreshVersion, code, account, asset, _currentMarginInfo, maxVol);
            return;
        }

        // Buying is priced at ask 1 and selling at bid 1, so the two counts can differ when the
        // spread is wide.
        int buyLots = CalculateMaxLots(asset.Available, quoteInfo.AskPrice1, contractInfo.Lots, marginRatio, maxVol);
        int sellLots = CalculateMaxLots(asset.Available, quoteInfo.BidPrice1, contractInfo.Lots, marginRatio, maxVol);
        _buySubText.Text = FormatMaxLots("可开", buyLots);
        _sellSubText.Text = FormatMaxLots("可开", sellLots);
        FinishMaxLotsUpdate();
    }

    /// <summary>
    /// Gathers code, account, asset and contract and fills _currentContractInfo lazily. A contract
    /// with a non-positive multiplier fails. A missing asset record triggers a request and returns
    /// false, so the caller resets the labels for now.
    /// </summary>
    private bool TryPrepareMaxLotsContext(out GalvaRia.ServiceBase.Instruments.Code_F code, out BrokerAccount account, out AssetInfo asset, out ContractInfo contractInfo)
    {
        code = _currentCode;
        account = CurrentAccount;
        asset = null;
        contractInfo = null;

        if (code == null || code.IsBad || account == null)
        {
            return false;
        }

        if (_currentContractInfo == null)
        {
            _currentContractInfo = FindCurrentContractInfo(code);
        }

        contractInfo = _currentContractInfo;
        if (contractInfo == null || contractInfo.Lots <= 0)
        {
            return false;
        }

        asset = Trade.AssetDataCenter.Get(account);
        if (asset?.BrokerAccount == null)
        {
            RequestCurrentAssetIfMissing(code);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Options divide available funds by the long and short per-lot margins directly. It returns
    /// false without margin data so the caller can reset the labels.
    /// </summary>
    private bool TryApplyOptionMaxLots(AssetInfo asset, int maxVol)
    {
        if (!HasCurrentMarginInfo())
        {
            return false;
        }

        int buyLots = CalculateMaxLotsFromMargin(asset.Available, _currentMarginInfo.MarginLong, maxVol);
        int sellLots = CalculateMaxLotsFromMargin(asset.Available, _currentMarginInfo.MarginShort, maxVol);
        _buySubText.Text = FormatMaxLots("可开", buyLots);
        _sellSubText.Text = FormatMaxLots("可开", sellLots);
        FinishMaxLotsUpdate();
        return true;
    }

    private bool HasCurrentMarginInfo()
    {
        return _currentMarginInfo.MarginLong > 0 || _currentMarginInfo.MarginShort > 0;
    }

    /// <summary>
    /// Close counts are refreshed after the open counts. The configured default quantity is applied
    /// only once max lots are known and no manual edit has cleared the pending flag.
    /// </summary>
    private void FinishMaxLotsUpdate()
    {
        UpdateCloseSubText();
        if (_pendingDefaultQuantityRefresh)
        {
            TryApplyConfiguredDefaultQuantity();
        }
    }

    /// <summary>
    /// Awaits the long and short limits one after the other, then posts the texts to the UI thread.
    /// The post is dropped if the widget was disposed, a newer refresh started, or the code or
    /// account changed meanwhile. Exceptions are only logged.
    /// </summary>
    private async Task UpdateMaxLotsWithMarginAsync(int refreshVersion, GalvaRia.ServiceBase.Instruments.Code_F code, BrokerAccount account, AssetInfo asset, MarginInfo marginInfo, int maxVol)
    {
        try
        {
            int buyLots = await GetExtraOpenLimitAsync(PosSide.Long, code, account, asset, marginInfo, maxVol);
            int sellLots = await GetExtraOpenLimitAsync(PosSide.Short, code, account, asset, marginInfo, maxVol);

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref _isDisposed) != 0 ||
                    refreshVersion != Volatile.Read(ref _maxLotsRefreshVersion) ||
                    _currentCode != code ||
                    CurrentAccount != account)
                {
                    return;
                }

                _buySubText.Text = FormatMaxLots("可开", buyLots);
                _sellSubText.Text = FormatMaxLots("可开", sellLots);
                UpdateCloseSubText();
                if (_pendingDefaultQuantityRefresh)
                {
                    TryApplyConfiguredDefaultQuantity();
                }
            });
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ThreeKeyOrderWidget] UpdateMaxLotsWithMarginAsync failed: " + ex);
        }
        finally
        {
            // The running flag is released whatever the outcome. If a newer request arrived while
            // this one ran, UpdateMaxLots is posted again so the latest state is computed.
            Interlocked.Exchange(ref _maxLotsRefreshRunning, 0);
            if (refreshVersion != Volatile.Read(ref _maxLotsRefreshVersion))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (Volatile.Read(ref _isDisposed) == 0)
                    {
                        UpdateMaxLots();
                    }
                });
            }
        }
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        // Unsubscribes and releases shared state before marking itself disposed.
        TradeProductFeatures.VisibleProductsChanged -= OnVisibleProductsChanged;
        TradeLinePreviewState?.Deactivate(_tradeLinePreviewOwnerId);
        ClearAssetRequestState();
        // Setting the disposed flag and bumping the version makes every pending UI post return
        // without touching controls.
        Interlocked.Exchange(ref _isDisposed, 1);
        Interlocked.Increment(ref _maxLotsRefreshVersion);
        base.Dispose();
    }

    /// <summary>
    /// 平仓反手场景下，返回该方向可以额外增加的开仓手数上限。
    /// </summary>
    private async Task<int> GetExtraOpenLimitAsync(PosSide posSide, GalvaRia.ServiceBase.Instruments.Code_F code, BrokerAccount account, AssetInfo asset, MarginInfo marginInfo, int maxVol)
    {
        // Starts from the lots that available funds buy at this side's per-lot margin and returns
        // that when any input is missing or no discount applies. Otherwise, positions held on the
        // opposite side can be closed or offset to free margin. Example: 5 short lots at 8000 each
        // free 40000 for a buy; 20000 available at 10000 per lot gives base 2 and discounted 6;
        // min(6, 5+2) is 6.
        double marginPerLot = posSide == PosSide.Long ? marginInfo.MarginLong : marginInfo.MarginShort;
        int baseLots = CalculateMaxLotsFromMargin(asset?.Available ?? 0, marginPerLot, maxVol);
        if (code == null || code.IsBad || account == null || asset == null)
        {
            return baseLots;
        }

        if (!ShouldApplyMarginDiscount(code, out bool groupByCffexClass))
        {
            return baseLots;
        }

        List<PositionInfo> positions = GetMarginDiscountPositions(account, code, groupByCffexClass);
        if (positions.Count == 0)
        {
            return baseLots;
        }

        double longMargin = 0;
        double shortMargin = 0;
        int longPositionCount = 0;
        int shortPositionCount = 0;
        IMarginService marginService = ServiceLocator.GetService<IMarginService>();
        if (marginService == null)
        {
            return baseLots;
        }

        foreach (PositionInfo position in positions)
        {
            // Margin is fetched per position for one lot at the position's average price. Calls
            // are awaited in sequence, so the time grows with the number of positions.
            MarginInfo discountMargin = await marginService.GetMarginAsync(account, position.Symbol, position.Exchange, position.HoldAvgPrice, 1);
            if (position.PosSide == PosSide.Long)
            {
                longPositionCount += Math.Max(0, position.Position);
                longMargin += Math.Max(0, position.Position) * discountMargin.MarginShort;
            }
            else if (position.PosSide == PosSide.Short)
            {
                shortPositionCount += Math.Max(0, position.Position);
                shortMargin += Math.Max(0, position.Position) * discountMargin.MarginShort;
            }
        }

        // Only the surplus of opposite-side margin over same-side margin counts. It is floored at
        // 0 so a larger same-side book never lowers the result.
        double availableMargin = posSide == PosSide.Long
            ? Math.Max(shortMargin - longMargin, 0)
            : Math.Max(longMargin - shortMargin, 0);
        int reverseCloseLots = posSide == PosSide.Long
            ? Math.Max(shortPositionCount - longPositionCount, 0)
            : Math.Max(longPositionCount - shortPositionCount, 0);
        int discountedLots = CalculateMaxLotsFromMargin(availableMargin + Math.Max(0, asset.Available), marginPerLot, maxVol);
        // Capped by opposite-side lots plus base lots, so the discount cannot add more than the
        // positions it offsets.
        return Math.Min(discountedLots, reverseCloseLots + baseLots);
    }

    /// <summary>
    /// 上期所、郑商所、中金所支持品种内时间价差保证金优惠。
    /// </summary>
    private static bool ShouldApplyMarginDiscount(GalvaRia.ServiceBase.Instruments.Code_F code, out bool groupByCffexClass)
    {
        // Only futures qualify, and the "ec" variety is excluded by name. CFFEX qualifies for
        // treasury or index futures and groups positions by that class; SHFE and CZCE qualify with
        // grouping by variety. Every other exchange gets no discount.
        groupByCffexClass = false;
        if (code.ProductClass != ProductClass.Futures)
        {
            return false;
        }

        string varietyCode = code.GetFutureVarietyCode();
        if (string.Equals(varietyCode, "ec", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (code.Exchange == Exchange_F.CFFEX)
        {
            Security security = code.InstrumentId.ConvertSymbolToSecurity(code.Exchange);
            groupByCffexClass = true;
            return security.IsTreasuryFuture() || security?.Market.IsIndexFuture() == true;
        }

        return code.Exchange == Exchange_F.SHFE || code.Exchange == Exchange_F.CZCE;
    }

    private List<PositionInfo> GetMarginDiscountPositions(BrokerAccount account, GalvaRia.ServiceBase.Instruments.Code_F code, bool groupByCffexClass)
    {
        // A null position list becomes an empty one, so callers only need to check Count.
        List<PositionInfo> allPositions = Trade.PositionDataCenter.Get(account)?.ToList() ?? new List<PositionInfo>();
        if (groupByCffexClass)
        {
            Security currentSecurity = code.InstrumentId.ConvertSymbolToSecurity(code.Exchange);
            bool currentIsTreasury = currentSecurity.IsTreasuryFuture();
            // CFFEX positions with a non-blank symbol are kept when they fall in the same class as
            // the current contract.
            return allPositions
                .Where(position => position.Exchange == Exchange_F.CFFEX &&
                                   !string.IsNullOrWhiteSpace(position.Symbol) &&
                                   IsSameCffexDiscountGroup(position, currentIsTreasury))
                .ToList();
        }

        string currentVariety = code.GetVarietyCode();
        // On other exchanges, positions are matched by variety code, case-insensitively, and blank
        // symbols are skipped.
        return allPositions
            .Where(position => !string.IsNullOrWhiteSpace(position.Symbol) &&
                               string.Equals(new GalvaRia.ServiceBase.Instruments.Code_F(position.Symbol, position.Exchange).GetVarietyCode(), currentVariety, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// 中金所保证金优惠互斥：国债期货与股指期货各自分组。
    /// </summary>
    private static bool IsSameCffexDiscountGroup(PositionInfo position, bool currentIsTreasury)
    {
        // A treasury contract matches treasury positions only. An index contract matches
        // index-future positions that are not also treasury futures, which keeps the two groups
        // apart.
        Security security = position.Symbol.ConvertSymbolToSecurity(position.Exchange);
        if (currentIsTreasury)
        {
            return security.IsTreasuryFuture();
        }

        return security?.Market.IsIndexFuture() == true && !security.IsTreasuryFuture();
    }

    private static string FormatMaxLots(string prefix, int lots)
    {
        // A non-positive count shows dashes instead of 0, so an open count of 0 reads as unknown.
        return lots <= 0 ? $"{prefix}≦--手" : $"{prefix}{"≦"}{lots}手";
    }

    private static string FormatCloseLots(int lots)
    {
        // A negative value means unknown and shows dashes, while 0 is printed as 0.
        if (lots < 0)
        {
            return "可平≦--手";
        }

        return lots == 0 ? "可平≦0手" : $"可平{"≦"}{lots}手";
    }

    private static int CalculateMaxLotsFromMargin(double available, double marginPerLot, int maxVol)
    {
        // Non-positive funds, or a missing or NaN margin, yield 0 lots.
        if (available <= 0 || marginPerLot <= 0 || double.IsNaN(marginPerLot))
        {
            return 0;
        }

        // Truncates: 25000 / 8000 = 3.125 gives 3. A maxVol of 0 or less means no per-order cap;
        // with maxVol 2 the result would be 2.
        int lots = (int)(available / marginPerLot);
        if (lots < 0) lots = 0;

        if (maxVol <= 0)
        {
            return lots;
        }

        return Math.Min(lots, maxVol);
    }

    private static int CalculateMaxLots(double available, double price, double lots, double marginRatio, int maxVol)
    {
        if (price <= 0 || double.IsNaN(price) || lots <= 0 || marginRatio <= 0)
        {
            return 0;
        }

        // The margin for one lot is price × multiplier × ratio; for example 3500 × 10 × 0.12 =
        // 4200, so 20000 available gives 4 lots.
        double contractValue = price * lots * marginRatio;
        if (contractValue <= 0)
        {
            return 0;
        }

        int theoretical = (int)(available / contractValue);
        if (theoretical < 0) theoretical = 0;

        if (maxVol <= 0)
        {
            return theoretical;
        }

        return Math.Min(theoretical, maxVol);
    }

    /// <summary>
    /// 重置最大可开手数显示
    /// </summary>
    private void ResetMaxLotsLabel()
    {
        // Open counts show dashes and close counts are passed -1 for unknown. The main close text
        // keeps its base visibility, and the short-close text is hidden.
        _buySubText.Text = FormatMaxLots("可开", 0);
        _sellSubText.Text = FormatMaxLots("可开", 0);
        _closeSubText.Text = FormatCloseLots(-1);
        _closeShortSubText.Text = FormatCloseLots(-1);
        SetSubTextVisible(_closeSubText, _isSubTextBaseVisible);
        SetSubTextVisible(_closeShortSubText, false);
    }

    /// <summary>
    /// 套利合约不显示按钮下方可平手数和可开手数状态文本
    /// </summary>
    private void HideMaxLotsSubTexts()
    {
        // Used for arbitrage contracts, where neither open nor close counts are shown.
        SetSubTextVisible(_buySubText, false);
        SetSubTextVisible(_sellSubText, false);
        SetSubTextVisible(_closeSubText, false);
        SetSubTextVisible(_closeShortSubText, false);
    }

    private void UpdateCloseSubText()
    {
        // The main close text follows the current close button side, and the second close text is
        // always computed for the buy side.
        UpdateCloseSubText(_closeSubText, _closeButtonSide);
        UpdateCloseSubText(_closeShortSubText, OrderSide.Buy);
    }

    private void UpdateCloseSubText(TextBlock subText, OrderSide closeSide)
    {
        // A close count is shown only when its button column is visible; otherwise the text is
        // cleared and collapsed.
        if (IsCloseButtonVisible(subText, closeSide))
        {
            int availableCloseQty = GetAvailableCloseQty(CurrentAccount, closeSide);
            subText.Text = FormatCloseLots(availableCloseQty);
            SetSubTextVisible(subText, _isSubTextBaseVisible);
        }
        else
        {
            subText.Text = string.Empty;
            SetSubTextVisible(subText, false);
        }
    }

    private bool IsCloseButtonVisible(TextBlock subText, OrderSide closeSide)
    {
        // The main close text always follows _closeCol. The second text follows _closeShortCol for
        // buys and _closeCol for any other side, and a null column counts as hidden.
        if (ReferenceEquals(subText, _closeSubText))
        {
            return _closeCol?.IsVisible ?? false;
        }

        return closeSide != OrderSide.Buy
            ? _closeCol?.IsVisible ?? false
            : _closeShortCol?.IsVisible ?? false;
    }

    private static void SetSubTextVisible(TextBlock textBlock, bool isVisible)
    {
        // The parent container is toggled too, so a hidden text leaves no empty space in the
        // layout.
        textBlock.IsVisible = isVisible;
        if (textBlock.Parent is Control parent)
        {
            parent.IsVisible = isVisible;
        }
    }

    #region 行情区

    /// <summary>
    /// Places the bid and ask cards in a three-column grid whose middle column is a gap. The
    /// volume-bar track goes under the cards, and both sit in a rounded border. The out arguments
    /// assign the price and volume text fields that quote updates write to.
    /// </summary>
    private Control BuildBidAskRow()
    {
        Border bid1Card = MakeBidAsk1Card(
            "Brush.DataRise",
            "Brush.DataRise10",
            "买一",
            "Brush.DataRise",
            out _bid1PriceText,
            out _bid1VolumeText);

        Border ask1Card = MakeBidAsk1Card(
            "Brush.DataFall",
            "Brush.DataFall10",
            "卖一",
            "Brush.DataFall",
            out _ask1PriceText,
            out _ask1VolumeText);

        _bid1Card = bid1Card;
        _ask1Card = ask1Card;

        _bidAskGrid = new FxGrid();
        var bidAskGapColumn = new ColumnDefinition(new GridLength(Metric(ComponentMetricKeys.GapXs)));
        _bidAskGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _bidAskGrid.ColumnDefinitions.Add(bidAskGapColumn);
        _bidAskGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The gap width is recomputed from the GapXs metric whenever that theme token changes, so
        // it follows theme switches.
        _bidAskGrid.BindThemeTokens(() => bidAskGapColumn.Width = new GridLength(Metric(ComponentMetricKeys.GapXs)), ComponentMetricKeys.GapXs);
        Grid.SetColumn(bid1Card, 0);
        Grid.SetColumn(ask1Card, 2);
        _bidAskGrid.Children.Add(bid1Card);
        _bidAskGrid.Children.Add(ask1Card);

        // 买一量条宽度动态指示器
        _bid1VolumeBar = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The bid bar uses the rise brush and the ask bar the fall brush, matching their cards.
        // Bar widths are not set here.
        _bid1VolumeBar.SetBackgroundKey("Brush.DataRise");
        BindHeightMetric(_bid1VolumeBar, ComponentMetricKeys.GapXs);

        // 卖一量条宽度动态指示器
        _ask1VolumeBar = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _ask1VolumeBar.SetBackgroundKey("Brush.DataFall");
        BindHeightMetric(_ask1VolumeBar, ComponentMetricKeys.GapXs);

        // 买卖量条行
        _volumeBarGrid = new FxGrid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _volumeBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _volumeBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(_bid1VolumeBar, 0);
        Grid.SetColumn(_ask1VolumeBar, 1);
        _volumeBarGrid.Children.Add(_bid1VolumeBar);
        _volumeBarGrid.Children.Add(_ask1VolumeBar);

        _volumeBarTrack = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _volumeBarGrid,
        };
        BindHeightMetric(_volumeBarTrack, ComponentMetricKeys.GapXs);
        _volumeBarTrack.SetBackgroundKey("Brush.SurfaceHover");

        var quoteStack = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
        };
        quoteStack.Children.Add(_bidAskGrid);
        quoteStack.Children.Add(_volumeBarTrack);

        // ClipToBounds keeps the bars inside the rounded corners, and MinWidth 100 keeps the two
        // cards from collapsing.
        var topBorder = new FxBorder
        {
            Child = quoteStack,
            ClipToBounds = true,
            MinWidth = 100,
        };
        topBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        topBorder.SetBackgroundKey("Brush.SurfaceHover");
        return topBorder;
    }

    #endregion
}

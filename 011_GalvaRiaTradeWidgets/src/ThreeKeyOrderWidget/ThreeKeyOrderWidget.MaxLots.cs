/*
 * Computes and shows, under the buy and sell buttons, how many lots can still be opened, plus how
 * many can be closed, and builds the top bid/ask card row and the trade field grid. UpdateMaxLots
 * is the entry point. It chooses between a per-lot-margin path for options, an asynchronous
 * futures path that credits margin from opposite-side positions in the same group, and a price ×
 * contract size × margin ratio fallback. A version counter, a disposed flag and a single-run flag
 * are shared with the async path, so stale results are dropped and the latest request is always
 * recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;


namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    public override void Dispose()
    {
        // Teardown runs in order: the product-visibility handler is unhooked, the preview owner is
        // deactivated and the asset request state is cleared before the disposed flag is set.
        TradeProductFeatures.VisibleProductsChanged -= OnVisibleProductsChanged;
        TradeLinePreviewState?.Deactivate(_tradeLinePreviewOwnerId);
        ClearAssetRequestState();
        Interlocked.Exchange(ref _isDisposed, 1);
        // Bumping the version after setting the disposed flag makes any in-flight margin refresh
        // fail its stale check and drop its posted UI update.
        Interlocked.Increment(ref _maxLotsRefreshVersion);
        base.Dispose();
    }

    /// <summary>
    /// Chooses how to fill the buy/sell sub-texts. Arbitrage hides them, missing context or quote
    /// resets them to "--", options use per-lot margin, and futures with margin info go async.
    /// Anything else uses the synchronous price-based formula.
    /// </summary>
    private void UpdateMaxLots()
    {
        if (Volatile.Read(ref _isDisposed) != 0)
        {
            return;
        }

        if (IsArbitrageEntry)
        {
            // Bumping the version here also invalidates any pending async result, so it cannot
            // reappear over the hidden sub-texts.
            Interlocked.Increment(ref _maxLotsRefreshVersion);
            HideMaxLotsSubTexts();
            return;
        }

        // Every non-arbitrage call takes a fresh version before any early return. The async path
        // compares against the latest value, so even a call that bails out marks older results as
        // stale.
        int refreshVersion = Interlocked.Increment(ref _maxLotsRefreshVersion);
        if (!TryPrepareMaxLotsContext(out var code, out var account, out var asset, out var contractInfo))
        {
            ResetMaxLotsLabel();
            return;
        }

        // maxVol caps every computed lot count; a value of zero or less means no cap in both
        // calculators.
        int maxVol = contractInfo!.MaxLimitOrderVolume;
        if (IsOptionProduct(contractInfo.ProductClass))
        {
            if (!TryApplyOptionMaxLots(asset!, maxVol))
            {
                ResetMaxLotsLabel();
            }

            return;
        }

        var quoteService = ServiceLocator.GetService<ITradeQuoteService>();
        if (!quoteService.GetQuoteInfo(code!.InstrumentId, code.Exchange, out QuoteInfo? quote))
        {
            ResetMaxLotsLabel();
            return;
        }

        // A non-positive margin ratio would make the price-based formula meaningless, so the
        // labels are reset instead.
        double marginRatio = GetMarginRatio();
        if (marginRatio <= 0)
        {
            ResetMaxLotsLabel();
            return;
        }

        if (contractInfo.ProductClass == ProductClass.Futures && HasCurrentMarginInfo())
        {
            // Only one async refresh runs at a time. A call that loses here has already bumped the
            // version, so the running refresh drops its own result and, in its finally block,
            // posts a new UpdateMaxLots that picks up this request.
            if (Interlocked.CompareExchange(ref _maxLotsRefreshRunning, 1, 0) != 0)
            {
                return;
            }

            // The task is discarded on purpose; the async method catches and logs its own failures
            // and always clears the running flag.
            _ = UpdateMaxLotsWithMarginAsync(refreshVersion, code!, account!, asset!, _currentMarginInfo!, maxVol);
            return;
        }

        // Buying is priced at the best ask and selling at the best bid. Example: available 100000,
        // price 4000, contract size 10, ratio 0.1 gives 4000 per lot, so 25 lots, then capped by
        // maxVol.
        _buySubText.Text = FormatMaxLots("可开", CalculateMaxLots(asset!.Available, quote!.AskPrice1, contractInfo.Lots, marginRatio, maxVol));
        _sellSubText.Text = FormatMaxLots("可开", CalculateMaxLots(asset.Available, quote.BidPrice1, contractInfo.Lots, marginRatio, maxVol));

        FinishMaxLotsUpdate();
    }

    /// <summary>
    /// Gathers the current code, account, asset and contract info, and returns false when any is
    /// unusable. Contract info is cached in _currentContractInfo after the first lookup, so a stale
    /// cache is only refreshed when that field is cleared.
    /// </summary>
    private bool TryPrepareMaxLotsContext(
        out GalvaRia.ServiceBase.Instruments.Code_F? code,
        out BrokerAccount? account,
        out AssetInfo? asset,
        out ContractInfo? contractInfo)
    {
        code = _currentCode;
        account = CurrentAccount;
        asset = null;
        contractInfo = null;

        if (code is null || code.IsBad || account is null)
        {
            return false;
        }

        _currentContractInfo ??= FindCurrentContractInfo(code);
        contractInfo = _currentContractInfo;
        // A contract size of zero or less would divide into nothing useful in CalculateMaxLots, so
        // it counts as missing context.
        if (contractInfo is null || contractInfo.Lots <= 0)
        {
            return false;
        }

        asset = Trade.AssetDataCenter.Get(account);
        if (asset?.BrokerAccount is null)
        {
            // A missing asset snapshot triggers a request for it, so a later UpdateMaxLots call
            // can succeed once the data arrives.
            RequestCurrentAssetIfMissing(code);
            return false;
        }

        return true;
    }

    private bool TryApplyOptionMaxLots(AssetInfo asset, int maxVol)
    {
        // Without per-lot margin, options have no basis for a count, and the caller resets the
        // labels.
        if (!HasCurrentMarginInfo())
        {
            return false;
        }

        _buySubText.Text = FormatMaxLots("可开", CalculateMaxLotsFromMargin(asset.Available, _currentMarginInfo!.MarginLong, maxVol));
        _sellSubText.Text = FormatMaxLots("可开", CalculateMaxLotsFromMargin(asset.Available, _currentMarginInfo.MarginShort, maxVol));
        FinishMaxLotsUpdate();
        return true;
    }

    /// <summary>
    /// Margin info counts as present when either side has a positive per-lot margin; the option and
    /// futures paths both depend on it.
    /// </summary>
    private bool HasCurrentMarginInfo()
    {
        return _currentMarginInfo.MarginLong > 0 || _currentMarginInfo.MarginShort > 0;
    }

    /// <summary>
    /// Common tail after the buy/sell texts change: close counts are refreshed, and a pending
    /// default quantity is applied now that the limits are current.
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
    /// Computes the long and then the short limit, then posts the label update to the UI thread.
    /// The post is skipped if the widget was disposed, a newer version was issued, or the code or
    /// account changed in the meantime.
    /// </summary>
    private async Task UpdateMaxLotsWithMarginAsync(
        int refreshVersion,
        GalvaRia.ServiceBase.Instruments.Code_F code,
        BrokerAccount account,
        AssetInfo asset,
        MarginInfo marginInfo,
        int maxVol)
    {
        try
        {
            int buyLots = await GetExtraOpenLimitAsync(PosSide.Long, code, account, asset, marginInfo, maxVol);
            int sellLots = await GetExtraOpenLimitAsync(PosSide.Short, code, account, asset, marginInfo, maxVol);

            Dispatcher.UIThread.Post(
                    () =>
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
                    },
                    default)
                ;
        }
        catch (Exception ex)
        {
            // On failure the labels keep their previous text; only the log records it.
            LogHelper.Trade.LogError("[ThreeKeyOrderWidget] UpdateMaxLotsWithMarginAsync failed: " + ex);
        }
        finally
        {
            // The running flag is cleared before the version check, so a rerun posted below can
            // acquire it. If a newer request arrived while this one ran, UpdateMaxLots is posted
            // again so the latest state is computed.
            Interlocked.Exchange(ref _maxLotsRefreshRunning, 0);
            if (refreshVersion != Volatile.Read(ref _maxLotsRefreshVersion))
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (Volatile.Read(ref _isDisposed) == 0)
                    {
                        UpdateMaxLots();
                    }
                }, default);
            }
        }
    }

    /// <summary>
    /// Returns the lots that can be opened on posSide. It starts from available ÷ per-lot margin.
    /// For eligible products, surplus opposite-side positions in the same group free their margin,
    /// raising the limit. Example (long, 10000 per lot, available 30000): base 3 lots. Shorts of 5
    /// lots and longs of 2 lots (10000 each) give offset 30000 and 3 offset lots. That is
    /// min(90000/10000 ÷ … → 6, 3 + 3) = 6.
    /// </summary>
    private async Task<int> GetExtraOpenLimitAsync(
        PosSide posSide,
        GalvaRia.ServiceBase.Instruments.Code_F code,
        BrokerAccount account,
        AssetInfo asset,
        MarginInfo marginInfo,
        int maxVol)
    {
        double marginPerLot = posSide == PosSide.Long ? marginInfo.MarginLong : marginInfo.MarginShort;
        // A null asset counts as zero available, so baseLots is 0 before the guard below returns
        // it.
        int baseLots = CalculateMaxLotsFromMargin(asset?.Available ?? 0, marginPerLot, maxVol);
        if (code is null || code.IsBad || account is null || asset is null)
        {
            return baseLots;
        }

        if (!ShouldApplyMarginDiscount(code, out bool groupByCffexClass))
        {
            return baseLots;
        }

        var marginPositions = GetMarginDiscountPositions(account, code, groupByCffexClass);
        if (marginPositions.Count == 0)
        {
            return baseLots;
        }

        double longMargin = 0;
        double shortMargin = 0;
        int longPositionCount = 0;
        int shortPositionCount = 0;
        IMarginService? marginService = ServiceLocator.GetService<IMarginService>();
        if (marginService is null)
        {
            return baseLots;
        }

        foreach (var position in marginPositions)
        {
            // Positions are priced one at a time at their average hold price; each await completes
            // before the next request starts.
            MarginInfo positionMargin = await
                marginService.GetMarginAsync(account, position.Symbol, position.Exchange, position.HoldAvgPrice);

            // PositionInfo 没有对冲标志；当前保证金服务沿用投机口径读取每组持仓保证金。
            if (position.PosSide is PosSide.Long)
            {
                // Negative position counts are treated as zero so they cannot reduce the totals.
                longPositionCount += Math.Max(0, position.Position);
                longMargin += Math.Max(0, position.Position) * (positionMargin.MarginShort);
            }
            else if (position.PosSide is PosSide.Short)
            {
                shortPositionCount += Math.Max(0, position.Position);
                shortMargin += Math.Max(0, position.Position) * (positionMargin.MarginShort);
            }
        }

        // Only the surplus of the opposite side over the same side is credited; a net position
        // already on the same side gives no offset.
        double offsetMargin =
            posSide == PosSide.Long
                ? Math.Max(shortMargin - longMargin, 0)
                : Math.Max(longMargin - shortMargin, 0);
        int offsetPositionCount =
            posSide == PosSide.Long
                ? Math.Max(shortPositionCount - longPositionCount, 0)
                : Math.Max(longPositionCount - shortPositionCount, 0);
        double lockedMargin = offsetMargin + Math.Max(0, asset.Available);

        // The result is bounded twice: by what available plus freed margin can fund, and by the
        // surplus lot count plus the base lots. Freed margin therefore never yields more lots than
        // the positions that free it.
        return Math.Min(CalculateMaxLotsFromMargin(lockedMargin, marginPerLot, maxVol), offsetPositionCount + baseLots);
    }

    /// <summary>
    /// Offsetting applies only to futures and never to the "ec" variety. On CFFEX it applies only
    /// to treasury or index futures, grouped by that class; on DCE and CZCE it groups by variety
    /// code. Other exchanges get none.
    /// </summary>
    private static bool ShouldApplyMarginDiscount(GalvaRia.ServiceBase.Instruments.Code_F code, out bool groupByCffexClass)
    {
        groupByCffexClass = false;
        if (code.ProductClass != ProductClass.Futures)
        {
            return false;
        }

        if (string.Equals(code.GetFutureVarietyCode(), "ec", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (code.Exchange == Exchange_F.CFFEX)
        {
            Security? security = QuerySupport.ConvertSymbolToSecurity(code.InstrumentId, code.Exchange);
            groupByCffexClass = true;
            return SecurityHelper.IsTreasuryFuture(security) || security?.Market.IsIndexFuture() == true;
        }

        return code.Exchange is Exchange_F.DCE or Exchange_F.CZCE;
    }

    /// <summary>
    /// Works on a snapshot list of the account's positions. The CFFEX grouping keeps CFFEX
    /// positions of the same class, treasury with treasury and index with non-treasury index.
    /// Otherwise it matches variety code case-insensitively, with no exchange check.
    /// </summary>
    private List<PositionInfo> GetMarginDiscountPositions(BrokerAccount account, GalvaRia.ServiceBase.Instruments.Code_F code, bool groupByCffexClass)
    {
        var positions = Trade.PositionDataCenter.Get(account)?.ToList() ?? new List<PositionInfo>();
        if (groupByCffexClass)
        {
            Security? security = QuerySupport.ConvertSymbolToSecurity(code.InstrumentId, code.Exchange);
            bool currentIsTreasury = SecurityHelper.IsTreasuryFuture(security);
            return positions.Where(position => position.Exchange == Exchange_F.CFFEX &&
                                           !string.IsNullOrWhiteSpace(position.Symbol) &&
                                           IsSameCffexDiscountGroup(position, currentIsTreasury))
                .ToList();
        }

        string varietyCode = code.GetVarietyCode();
        return positions.Where(position =>
                !string.IsNullOrWhiteSpace(position.Symbol) &&
                string.Equals(new GalvaRia.ServiceBase.Instruments.Code_F(position.Symbol, position.Exchange).GetVarietyCode(),
                    varietyCode,
                    StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static bool IsSameCffexDiscountGroup(PositionInfo position, bool currentIsTreasury)
    {
        Security? security = QuerySupport.ConvertSymbolToSecurity(position.Symbol, position.Exchange);
        if (currentIsTreasury)
        {
            return SecurityHelper.IsTreasuryFuture(security);
        }

        return security?.Market.IsIndexFuture() == true && !SecurityHelper.IsTreasuryFuture(security);
    }

    /// <summary>
    /// Zero or negative counts show "--" rather than 0, so an unknown or unaffordable limit looks
    /// the same.
    /// </summary>
    private static string FormatMaxLots(string prefix, int lots)
    {
        return lots > 0
            ? $"{prefix}{"≦"}{lots}手"
            : $"{prefix}{"≦"}--手";
    }

    /// <summary>
    /// Negative means unknown and shows "--" (ResetMaxLotsLabel passes -1); zero shows an explicit
    /// 0, unlike FormatMaxLots.
    /// </summary>
    private static string FormatCloseLots(int lots)
    {
        if (lots < 0)
        {
            return $"可平{"≦"}--手";
        }

        return lots > 0
            ? $"可平{"≦"}{lots}手"
            : $"可平{"≦"}0手";
    }

    /// <summary>
    /// Truncates toward zero: 25000 available at 10000 per lot gives 2 lots. Non-positive or NaN
    /// margin and non-positive funds give 0.
    /// </summary>
    private static int CalculateMaxLotsFromMargin(double available, double marginPerLot, int maxVol)
    {
        if (available <= 0 || marginPerLot <= 0 || double.IsNaN(marginPerLot))
        {
            return 0;
        }

        int lots = (int)(available / marginPerLot);
        if (lots < 0)
        {
            lots = 0;
        }

        return maxVol > 0 ? Math.Min(lots, maxVol) : lots;
    }

    /// <summary>
    /// Per-lot cost is price × contract size × margin ratio, and the result is truncated and capped
    /// like CalculateMaxLotsFromMargin.
    /// </summary>
    private static int CalculateMaxLots(double available, double price, double lots, double marginRatio, int maxVol)
    {
        if (price <= 0 || double.IsNaN(price) || lots <= 0 || marginRatio <= 0)
        {
            return 0;
        }

        double totalValue = price * lots * marginRatio;
        if (totalValue <= 0)
        {
            return 0;
        }

        int result = (int)(available / totalValue);
        if (result < 0)
        {
            result = 0;
        }

        return maxVol > 0 ? Math.Min(result, maxVol) : result;
    }

    private void ResetMaxLotsLabel()
    {
        // Buy/sell texts show "--" and both close texts show "--"; the main close sub-text follows
        // the base visibility, while the short-close one is hidden.
        _buySubText.Text = FormatMaxLots("可开", 0);
        _sellSubText.Text = FormatMaxLots("可开", 0);
        _closeSubText.Text = FormatCloseLots(-1);
        _closeShortSubText.Text = FormatCloseLots(-1);
        SetSubTextVisible(_closeSubText, _isSubTextBaseVisible);
        SetSubTextVisible(_closeShortSubText, false);
    }

    private void HideMaxLotsSubTexts()
    {
        // All four sub-texts and their parent containers are hidden.
        SetSubTextVisible(_buySubText, false);
        SetSubTextVisible(_sellSubText, false);
        SetSubTextVisible(_closeSubText, false);
        SetSubTextVisible(_closeShortSubText, false);
    }

    private void UpdateCloseSubText()
    {
        // The main close sub-text follows the current close button side, while the second one is
        // always for the sell side.
        UpdateCloseSubText(_closeSubText, _closeButtonSide);
        UpdateCloseSubText(_closeShortSubText, OrderSide.Sell);
    }

    private void UpdateCloseSubText(TextBlock subText, OrderSide closeSide)
    {
        // A close count is shown only when its button column is visible; otherwise the text is
        // cleared and hidden.
        if (IsCloseButtonVisible(subText, closeSide))
        {
            int availableLots = GetAvailableCloseQty(closeSide);
            subText.Text = FormatCloseLots(availableLots);
            SetSubTextVisible(subText, _isSubTextBaseVisible);
            return;
        }

        subText.Text = string.Empty;
        SetSubTextVisible(subText, false);
    }

    private bool IsCloseButtonVisible(TextBlock subText, OrderSide closeSide)
    {
        // The main close sub-text is checked by reference and always tracks _closeCol, whatever
        // side is passed.
        if (ReferenceEquals(subText, _closeSubText))
        {
            return _closeCol?.IsVisible ?? false;
        }

        return closeSide == OrderSide.Sell
            ? _closeShortCol?.IsVisible ?? false
            : _closeCol?.IsVisible ?? false;
    }

    private static void SetSubTextVisible(TextBlock textBlock, bool isVisible)
    {
        // The parent is toggled too, so a hidden sub-text also collapses its container instead of
        // leaving empty space.
        textBlock.IsVisible = isVisible;
        if (textBlock.Parent is Control parent)
        {
            parent.IsVisible = isVisible;
        }
    }

    // ------------------------------------------------------------
    // 顶部 买一/卖一 盘口卡片行
    // ------------------------------------------------------------

    private Control BuildBidAskRow()
    {
        // Builds two equal-width bid/ask cards separated by a themed gap column, with a thin
        // volume bar track underneath. The out parameters store the price and volume text blocks
        // in widget fields for later quote updates.
        Border bidCard = MakeBidAsk1Card("Brush.DataRise", "Brush.DataRise10", "买一", "Brush.DataRise",
            out _bid1PriceText, out _bid1VolumeText);
        Border askCard = MakeBidAsk1Card("Brush.DataFall", "Brush.DataFall10", "卖一", "Brush.DataFall",
            out _ask1PriceText, out _ask1VolumeText);
        _bid1Card = bidCard;
        _ask1Card = askCard;

        _bidAskGrid = new FxGrid();
        var bidAskGapColumn = new ColumnDefinition(new GridLength(Metric(ComponentMetricKeys.GapXs)));
        _bidAskGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _bidAskGrid.ColumnDefinitions.Add(bidAskGapColumn);
        _bidAskGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The gap width is re-read from the theme metric when the token changes, so the spacing
        // follows theme switches.
        _bidAskGrid.BindThemeTokens(
            () => bidAskGapColumn.Width = new GridLength(Metric(ComponentMetricKeys.GapXs)),
            ComponentMetricKeys.GapXs);
        Grid.SetColumn(bidCard, 0);
        Grid.SetColumn(askCard, 2);
        _bidAskGrid.Children.Add(bidCard);
        _bidAskGrid.Children.Add(askCard);

        _bid1VolumeBar = new FxBorder { HorizontalAlignment = HorizontalAlignment.Stretch };
        _bid1VolumeBar.SetBackgroundKey("Brush.DataRise");
        BindHeightMetric(_bid1VolumeBar, ComponentMetricKeys.GapXs);

        _ask1VolumeBar = new FxBorder { HorizontalAlignment = HorizontalAlignment.Stretch };
        _ask1VolumeBar.SetBackgroundKey("Brush.DataFall");
        BindHeightMetric(_ask1VolumeBar, ComponentMetricKeys.GapXs);

        // The bid and ask volume bars start in two equal star columns inside a track with the
        // surface background.
        _volumeBarGrid = new FxGrid { HorizontalAlignment = HorizontalAlignment.Stretch };
        _volumeBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _volumeBarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(_bid1VolumeBar, 0);
        Grid.SetColumn(_ask1VolumeBar, 1);
        _volumeBarGrid.Children.Add(_bid1VolumeBar);
        _volumeBarGrid.Children.Add(_ask1VolumeBar);

        _volumeBarTrack = new FxBorder { HorizontalAlignment = HorizontalAlignment.Stretch, Child = _volumeBarGrid };
        BindHeightMetric(_volumeBarTrack, ComponentMetricKeys.GapXs);
        _volumeBarTrack.SetBackgroundKey("Brush.SurfaceHover");

        var bidAskStack = new FxStackPanel { Orientation = Orientation.Vertical };
        bidAskStack.Children.Add(_bidAskGrid);
        bidAskStack.Children.Add(_volumeBarTrack);

        var root = new FxBorder
        {
            Child = bidAskStack,
            ClipToBounds = true,
            MinWidth = 100
        };
        root.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        root.SetBackgroundKey("Brush.SurfaceHover");
        return root;
    }

    /// <summary>
    /// Builds one card: a colored label badge and the price on the left, and the volume
    /// right-aligned in the star column. Both texts start as "--" until quotes arrive.
    /// </summary>
    private static Border MakeBidAsk1Card(string badgeBgKey, string cardBgKey, string label, string priceKey,
        out TextBlock priceText, out TextBlock volumeText)
    {
        var badgeText = new FxTextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        badgeText.SetForegroundKey("Brush.White1");
        var badge = new FxBorder { VerticalAlignment = VerticalAlignment.Center, Child = badgeText };
        badge.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        badge.SetPaddingMetrics(
            ComponentMetricKeys.PaddingXs,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingXs,
            ComponentMetricKeys.PaddingXxs);
        badge.SetBackgroundKey(badgeBgKey);

        var priceTextLabel = new FxTextBlock { Text = "--", VerticalAlignment = VerticalAlignment.Center };
        priceText = priceTextLabel;
        priceText.SetForegroundKey(priceKey);

        var left = new FxStackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.SetSpacingMetric(ComponentMetricKeys.GapXs);
        left.Children.Add(badge);
        left.Children.Add(priceTextLabel);

        var volumeTextLabel = new FxTextBlock { Text = "--", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        volumeText = volumeTextLabel;
        volumeText.SetForegroundKey("Brush.TextPrimary");

        var inner = new FxGrid();
        inner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        inner.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(left, 0);
        Grid.SetColumn(volumeTextLabel, 1);
        inner.Children.Add(left);
        inner.Children.Add(volumeTextLabel);

        var card = new FxBorder { Child = inner };
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        card.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        card.SetBackgroundKey(cardBgKey);
        return card;
    }

    private Control BuildTradeFieldsGrid()
    {
        // The instruction row is built here, while the contract, price and quantity fields are
        // added as they already are; no row or column is assigned to them at this point.
        _tradeFieldsGrid = new FxGrid();
        _instructionField = BuildInstructionRow();
        _tradeFieldsGrid.Children.Add(_contractField);
        _tradeFieldsGrid.Children.Add(_priceField);
        _tradeFieldsGrid.Children.Add(_instructionField);
        _tradeFieldsGrid.Children.Add(_qtyField);
        return _tradeFieldsGrid;
    }

}

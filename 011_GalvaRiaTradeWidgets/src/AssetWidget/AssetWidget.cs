using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Model;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.AssetWidget;

public class AssetWidget : TradeWidgetBase
{
    private const double FourColumnMinWidth = 1200d;
    private const double FourColumnMinItemWidth = 260d;
    private const double FourColumnMinHeight = 120d;
    private const double ThreeColumnMinWidth = 900d;
    private const double ThreeColumnMinItemWidth = 300d;
    private const double ThreeColumnMinHeight = 150d;

    private TextBlock _tbBalance = null!;
    private TextBlock _tbDayPnL = null!;
    private TextBlock _tbDayPnLPct = null!;
    private TextBlock _tbAvailable = null!;
    private TextBlock _tbUsageRate = null!;
    private TextBlock _tbFloatPnL = null!;
    private TextBlock _tbCloseProfit = null!;
    private TextBlock _tbPreBalance = null!;
    private TextBlock _tbMarketValue = null!;
    private TextBlock _tbMargin = null!;
    private TextBlock _tbFrozenMargin = null!;
    private TextBlock _tbInOut = null!;
    private TextBlock _tbWithdraw = null!;
    private TextBlock _tbCommission = null!;
    private TextBlock _tbOptionBalance = null!;
    private TextBlock _tbCurrency = null!;

    private TextBlock _tbFrozenBalance = null!;
    private TextBlock _tbFrozenCommission = null!;
    private TextBlock _tbMortgageIn = null!;
    private TextBlock _tbMortgageOut = null!;
    private TextBlock _tbMortgageAvailable = null!;
    private TextBlock _tbPremium = null!;
    private TextBlock _tbCloseProfitRate = null!;
    private TextBlock _tbFloatPnLRate = null!;

    private Grid _detailGrid = null!;
    private readonly List<(TextBlock Label, TextBlock Value)> _detailCells = [];
    private int _currentColumnCount;

    private static IBrush LargeValueClr => Themes.Brushes[BrushKeys.TextPrimary];

    public AssetWidget(ITrade trade) : base(trade) { }

    protected override bool ShowTradeContextGroupBar => false;

    protected override Control BuildContent()
    {
        _tbBalance = NewValueTb("--");
        _tbDayPnL = NewValueTb("--", FontKeys.Bigger, false);
        _tbDayPnLPct = NewValueTb("", FontKeys.Normal, false);
        _tbAvailable = NewValueTb("--");
        _tbUsageRate = NewValueTb("--");
        _tbFloatPnL = NewValueTb("--");
        _tbCloseProfit = NewValueTb("--");
        _tbPreBalance = NewValueTb("--");
        _tbMarketValue = NewValueTb("--");
        _tbMargin = NewValueTb("--");
        _tbFrozenMargin = NewValueTb("--");
        _tbInOut = NewValueTb("--");
        _tbWithdraw = NewValueTb("--");
        _tbCommission = NewValueTb("--");
        _tbOptionBalance = NewValueTb("--");
        _tbCurrency = NewValueTb("--");
        _tbFrozenBalance = NewValueTb("--");
        _tbFrozenCommission = NewValueTb("--");
        _tbMortgageIn = NewValueTb("--");
        _tbMortgageOut = NewValueTb("--");
        _tbMortgageAvailable = NewValueTb("--");
        _tbPremium = NewValueTb("--");
        _tbCloseProfitRate = NewValueTb("--");
        _tbFloatPnLRate = NewValueTb("--");

        _detailGrid = new FxGrid
        {
            Margin = new Thickness(18, 16, 18, 18),
            ColumnSpacing = 24
        };
        // Subscribed before any cells are added; the early return in ApplyResponsiveAssetLayout
        // covers a resize that fires while the list is still empty.
        _detailGrid.SizeChanged += (_, _) => ApplyResponsiveAssetLayout();

        // Order here is display order, filled column by column. Balance, day P&L, float and close
        // profit text blocks are updated but never added as cells.
        AddDetailCell("期初权益", _tbPreBalance);
        AddDetailCell("动态权益", _tbBalance);
        AddDetailCell("货币质入", _tbMortgageIn);
        AddDetailCell("货币质出", _tbMortgageOut);
        AddDetailCell("可质押金额", _tbMortgageAvailable);
        AddDetailCell("出入金", _tbInOut);
        AddDetailCell("权利金", _tbPremium);
        AddDetailCell("手续费", _tbCommission);
        AddDetailCell("可用资金", _tbAvailable);
        AddDetailCell("可取资金", _tbWithdraw);
        AddDetailCell("币种", _tbCurrency);
        AddDetailCell("期权市值", _tbOptionBalance);
        AddDetailCell("市值权益", _tbMarketValue);
        AddDetailCell("保证金", _tbMargin);
        AddDetailCell("挂单保证金", _tbFrozenMargin);
        AddDetailCell("冻结资金", _tbFrozenBalance);
        AddDetailCell("挂单手续费", _tbFrozenCommission);
        AddDetailCell("资金使用率", _tbUsageRate);
        AddDetailCell("平仓盈亏(率)", _tbCloseProfitRate);
        AddDetailCell("盯市浮盈(率)", _tbFloatPnLRate);
        // Forced so rows and columns exist before the first measure, even though the starting
        // count of 0 can never match.
        ApplyResponsiveAssetLayout(force: true);

        return new FxBorder
        {
            Background = Themes.Brushes[BrushKeys.SurfaceSecondary],
            Child = new FxScrollViewer
            {
                Content = _detailGrid,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };
    }

    private void AddDetailCell(string label, TextBlock value)
    {
        var labelTb = NewLabelTb(label);
        labelTb.Margin = new Thickness(0, 8);
        // The left inset keeps a right-aligned value apart from its label when the Star column is
        // narrow.
        value.Margin = new Thickness(12, 8, 0, 8);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        _detailCells.Add((labelTb, value));
        _detailGrid.Children.Add(labelTb);
        _detailGrid.Children.Add(value);
    }

    private void ApplyResponsiveAssetLayout(bool force = false)
    {
        // Guards against SizeChanged or a forced call arriving before the grid and cells exist, or
        // with no cells to place.
        if (_detailGrid is null || _detailCells.Count == 0) return;

        // Bounds are zero before the first layout pass, so the desired size stands in; the initial
        // forced call may therefore pick the two-column layout until a real size arrives.
        var usableWidth = _detailGrid.Bounds.Width > 0 ? _detailGrid.Bounds.Width : _detailGrid.DesiredSize.Width;
        var desiredColumnCount = ResolveAssetColumnCount(usableWidth, _detailGrid.Bounds.Height);
        // SizeChanged fires on every resize, and rebuilding definitions would trigger more layout,
        // so the grid is only rebuilt when the column count actually changes. The force flag is
        // needed on the first call because _currentColumnCount starts at 0.
        if (!force && desiredColumnCount == _currentColumnCount) return;

        _currentColumnCount = desiredColumnCount;

        _detailGrid.ColumnDefinitions.Clear();
        for (var col = 0; col < desiredColumnCount; col++)
        {
            _detailGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _detailGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        // Ceiling division so every cell gets a slot; with 20 cells and 3 columns this gives 7
        // rows, the last column holding 6 cells.
        var rowCount = (_detailCells.Count + desiredColumnCount - 1) / desiredColumnCount;
        _detailGrid.RowDefinitions.Clear();
        for (var row = 0; row < rowCount; row++)
            _detailGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var i = 0; i < _detailCells.Count; i++)
        {
            // Cells fill down each column before moving right (column-major), so reading order
            // runs top to bottom. With 20 cells and 7 rows, cell 7 lands at row 0 of the second
            // pair.
            var row = i % rowCount;
            // Each logical column uses two grid columns, an Auto label column and a Star value
            // column, so the pair index is doubled.
            var col = (i / rowCount) * 2;
            Grid.SetRow(_detailCells[i].Label, row);
            Grid.SetColumn(_detailCells[i].Label, col);
            Grid.SetRow(_detailCells[i].Value, row);
            Grid.SetColumn(_detailCells[i].Value, col + 1);
        }
    }

    private static int ResolveAssetColumnCount(double usableWidth, double height)
    {
        // All three conditions must hold: total width, height, and a minimum width per column. At
        // 1200 wide each of four columns gets 300, which clears the 260 floor.
        if (usableWidth >= FourColumnMinWidth &&
            height >= FourColumnMinHeight &&
            usableWidth / 4d >= FourColumnMinItemWidth)
        {
            return 4;
        }

        // At the 900 minimum each of three columns gets exactly 300, the per-item floor, so the
        // width checks agree at the boundary.
        if (usableWidth >= ThreeColumnMinWidth &&
            height >= ThreeColumnMinHeight &&
            usableWidth / 3d >= ThreeColumnMinItemWidth)
        {
            return 3;
        }

        // Two columns is the floor, so the row-count division never divides by zero.
        return 2;
    }

    private static TextBlock NewLabelTb(string text) => new FxTextBlock
    {
        Text = text,
        Foreground = Themes.Brushes[BrushKeys.TextTertiary],
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static TextBlock NewValueTb(string text) => NewValueTb(text, FontKeys.Normal, false);

    private static TextBlock NewValueTb(string text, string fontSizeKey, bool isBold = false)
    {
        var tb = new FxTextBlock
        {
            Text = text,
            Foreground = Themes.Brushes[BrushKeys.TextPrimary],
            FontWeight = isBold ? FontWeight.Bold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(tb, fontSizeKey);
        return tb;
    }

    protected override async System.Threading.Tasks.Task OnAccountSwitchedAsync(BrokerAccount? account)
    {
        if (account == null)
        {
            await Dispatcher.UIThread.InvokeAsync(ResetValues);
            return;
        }

        try
        {
            // Waits for a fresh request to finish before reading the cached value; a null result
            // leaves the previous figures on screen rather than resetting them.
            await Trade.AssetDataCenter.Request(account, "switch", true);
            var asset = Trade.AssetDataCenter.Get(account);
            if (asset != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() => RefreshData(asset));
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[AssetWidget] OnAccountSwitchedAsync failed: " + ex);
            await Dispatcher.UIThread.InvokeAsync(ResetValues);
        }
    }

    protected override void SubscribeToDataEvents()
    {
        Trade.AssetDataCenter.OnAssetInfoChanged += OnAssetChanged;
    }

    protected override void UnsubscribeFromDataEvents()
    {
        Trade.AssetDataCenter.OnAssetInfoChanged -= OnAssetChanged;
    }

    private void OnAssetChanged(BrokerAccount acct, AssetInfo? info)
    {
        // The event can arrive for any account; updates for accounts other than the selected one
        // are dropped. The check runs off the UI thread, so CurrentAccount can change before the
        // dispatched update runs.
        if (CurrentAccount != null && acct.Equals(CurrentAccount))
        {
            // Fire-and-forget: the handler does not wait for the UI update, and an exception
            // thrown inside it is not observed here.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (info == null)
                    ResetValues();
                else
                    RefreshData(info);
            });
        }
    }

    public override async System.Threading.Tasks.Task RefreshAsync()
    {
        try
        {
            if (CurrentAccount == null)
            {
                await Dispatcher.UIThread.InvokeAsync(ResetValues);
                return;
            }

            // Stays false when SafeRefresh swallows a failure inside the delegate, which is how a
            // failed refresh reaches the reset below.
            var ok = false;
            await SafeRefresh(this, async () =>
            {
                await Trade.AssetDataCenter.Request(CurrentAccount, "tab-refresh", true);
                var asset = Trade.AssetDataCenter.Get(CurrentAccount);
                if (asset != null)
                {
                    await Dispatcher.UIThread.InvokeAsync(() => RefreshData(asset));
                }
                ok = true;
            });

            if (!ok)
            {
                await Dispatcher.UIThread.InvokeAsync(ResetValues);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("AssetWidget.RefreshAsync top-level error: " + ex);
            // Reset is wrapped again because a failure while dispatching it would otherwise escape
            // from the top-level handler.
            try { await Dispatcher.UIThread.InvokeAsync(ResetValues); } 
            catch (Exception ex2) 
            { 
                LogHelper.Trade.LogError("AssetWidget.RefreshAsync ResetValues error: " + ex2);
            }
        }
    }

    private void RefreshData(AssetInfo asset)
    {
        if (asset is null)
        {
            ResetValues();
            return;
        }

        _tbBalance.Text = FormatAssetMoney(asset.CurrentBalance);

        // Day P&L is current balance minus the opening balance; for example 105000 - 100000 gives
        // +5000.00.
        var dayPnL = asset.CurrentBalance - asset.PreBalance;
        _tbDayPnL.Text = (dayPnL >= 0 ? "+" : "") + FormatAssetMoney(dayPnL);
        _tbDayPnL.Foreground = TradeNumericFormat.ResolvePnLBrush(dayPnL,
            Themes.Brushes[BrushKeys.DataRise], Themes.Brushes[BrushKeys.DataFall], Themes.Brushes[BrushKeys.TextPrimary]);

        // Percent is only computed against a positive opening balance, so an empty or negative
        // prior balance shows 0 instead of dividing by zero. 5000 / 100000 * 100 = 5.
        var dayPnLPct = asset.PreBalance > 0 ? dayPnL / asset.PreBalance * 100 : 0;
        _tbDayPnLPct.Text = (dayPnLPct >= 0 ? "+" : "") + TradeNumericFormat.Format(dayPnLPct, TradeFieldKind.Percent);
        _tbDayPnLPct.Foreground = TradeNumericFormat.ResolvePnLBrush(dayPnLPct,
            Themes.Brushes[BrushKeys.DataRise], Themes.Brushes[BrushKeys.DataFall], Themes.Brushes[BrushKeys.TextPrimary]);

        _tbAvailable.Text = FormatAssetMoney(asset.Available);
        var usageRate = TradeAssetMetrics.CalculateFundUsagePercent(asset);
        _tbUsageRate.Text = TradeNumericFormat.Format(usageRate, TradeFieldKind.Percent);

        _tbFloatPnL.Text = FormatAssetMoney(asset.DropIncome);
        _tbFloatPnL.Foreground = TradeNumericFormat.ResolvePnLBrush(asset.DropIncome,
            Themes.Brushes[BrushKeys.DataRise], Themes.Brushes[BrushKeys.DataFall], Themes.Brushes[BrushKeys.TextPrimary]);

        _tbCloseProfit.Text = FormatAssetMoney(asset.CloseProfit);
        _tbCloseProfit.Foreground = TradeNumericFormat.ResolvePnLBrush(asset.CloseProfit,
            Themes.Brushes[BrushKeys.DataRise], Themes.Brushes[BrushKeys.DataFall], Themes.Brushes[BrushKeys.TextPrimary]);

        _tbPreBalance.Text = FormatAssetMoney(asset.PreBalance);
        // A zero or negative market value falls back to current balance, so the cell is never
        // blank for accounts that report no market value.
        var marketValue = asset.MarketValue > 0 ? asset.MarketValue : asset.CurrentBalance;
        _tbMarketValue.Text = FormatAssetMoney(marketValue);
        _tbMargin.Text = FormatAssetMoney(asset.Margin);
        _tbFrozenMargin.Text = FormatAssetMoney(asset.FrozenMargin);

        // Net transfer: deposits minus withdrawals, so a net outflow shows as negative.
        var inOut = asset.InBalance - asset.OutBalance;
        _tbInOut.Text = FormatAssetMoney(inOut);
        _tbWithdraw.Text = FormatAssetMoney(asset.Withdraw);
        _tbCommission.Text = FormatAssetMoney(asset.Commission);
        _tbOptionBalance.Text = FormatAssetMoney(asset.OptionBalance);
        _tbCurrency.Text = asset.Currency.GetEnumDescription();

        _tbFrozenBalance.Text = FormatAssetMoney(asset.FrozenBalance);
        _tbFrozenCommission.Text = FormatAssetMoney(asset.FrozenCommission);
        _tbMortgageIn.Text = FormatAssetMoney(asset.MortgageIn);
        _tbMortgageOut.Text = FormatAssetMoney(asset.MortgageOut);
        _tbMortgageAvailable.Text = FormatAssetMoney(ResolveMortgageDisplayAmount(asset));
        _tbPremium.Text = FormatAssetMoney(asset.Premium);

        var profitRateBase = ResolveProfitRateBase(asset);
        var markToMarketRateBase = ResolveMarkToMarketProfitRateBase(asset);
        
        // Close profit is measured against the opening balance, or the current balance when that
        // is not positive; a base of 0 or less yields 0%.
        var closeProfitRate = profitRateBase > 0 ? asset.CloseProfit / profitRateBase * 100 : 0;
        // Floating P&L is measured against margin when margin is positive, otherwise against the
        // same base as close profit. 2000 against a margin of 40000 gives 5.
        var floatPnLRate = markToMarketRateBase > 0 ? asset.DropIncome / markToMarketRateBase * 100 : 0;
        
        _tbCloseProfitRate.Text = $"{FormatAssetMoney(asset.CloseProfit)} ({TradeNumericFormat.Format((double?)closeProfitRate, TradeFieldKind.Percent)})";
        _tbFloatPnLRate.Text = $"{FormatAssetMoney(asset.DropIncome)} ({TradeNumericFormat.Format((double?)floatPnLRate, TradeFieldKind.Percent)})";
    }

    /// <summary>
    /// Invariant culture with two decimals keeps the separator fixed whatever the user's locale; no
    /// thousands grouping is applied.
    /// </summary>
    private static string FormatAssetMoney(double value) =>
        value.ToString("F2", CultureInfo.InvariantCulture);

    internal static double ResolveMortgageDisplayAmount(AssetInfo? asset)
    {
        if (asset is null)
        {
            return 0;
        }

        // A nonzero mortgageable fund takes priority; only an exact zero falls back to
        // MortgageAvailable. A negative value is shown as is.
        return Math.Abs(asset.MortgageableFund) > double.Epsilon
            ? asset.MortgageableFund
            : asset.MortgageAvailable;
    }

    internal static double ResolveProfitRateBase(AssetInfo? asset)
    {
        if (asset is null)
        {
            return 0;
        }

        // Falls back to current balance when the opening balance is not positive; this can still
        // be 0 or negative, which the callers treat as no rate.
        return asset.PreBalance > 0 ? asset.PreBalance : asset.CurrentBalance;
    }

    internal static double ResolveMarkToMarketProfitRateBase(AssetInfo? asset)
    {
        if (asset is null)
        {
            return 0;
        }

        return asset.Margin > 0 ? asset.Margin : ResolveProfitRateBase(asset);
    }

    /// <summary>
    /// Must run on the UI thread; every caller here dispatches to it. The day P&amp;L percent is
    /// cleared to empty rather than "--" so only one placeholder shows beside the day P&amp;L.
    /// </summary>
    private void ResetValues()
    {
        _tbBalance.Text = "--";
        _tbDayPnL.Text = "--";
        _tbDayPnLPct.Text = "";
        _tbAvailable.Text = "--";
        _tbUsageRate.Text = "--";
        _tbFloatPnL.Text = "--";
        _tbCloseProfit.Text = "--";
        _tbPreBalance.Text = "--";
        _tbMarketValue.Text = "--";
        _tbMargin.Text = "--";
        _tbFrozenMargin.Text = "--";
        _tbInOut.Text = "--";
        _tbWithdraw.Text = "--";
        _tbCommission.Text = "--";
        _tbOptionBalance.Text = "--";
        _tbCurrency.Text = "--";

        _tbFrozenBalance.Text = "--";
        _tbFrozenCommission.Text = "--";
        _tbMortgageIn.Text = "--";
        _tbMortgageOut.Text = "--";
        _tbMortgageAvailable.Text = "--";
        _tbPremium.Text = "--";
        _tbCloseProfitRate.Text = "--";
        _tbFloatPnLRate.Text = "--";
    }

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }
}

public class AssetWidgetModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.AssetControl;

    public override Widget CreateWidget()
    {
        // Resolves the trade service at creation time, so each new widget takes whatever instance
        // the locator holds at that moment.
        return new AssetWidget(ServiceBase.Infrastructure.ServiceLocator.GetService<ITrade>());
    }
}

/// <summary>
/// 账户总览: the trade layouts ask for it by its own key; it is the account's funds widget.
/// </summary>
public sealed class AccountOverviewModule : AssetWidgetModule
{
    public override string WidgetKey => TradeWidgetKeys.AccountOverview;
}

/*
 * Maintains the position grid's totals row, reloads positions on request, and defines the row
 * view-model that the grid binds to. UpdateSummary folds every non-summary row of
 * _filteredPositions into a fresh PositionInfo, hands it to the shared _summaryRow, and keeps that
 * row as the list's last item. RefreshAsync asks the position data center for new data and passes
 * the result to Refresh on the UI thread. PositionGridRow holds its own deep copy of a
 * PositionInfo and exposes formatted text and brushes for each column, most of them blank on the
 * summary row. On each update it raises change notifications for every bound property or only for
 * those whose values changed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using System.Collections.Generic;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Quantities use checked addition, so an int overflow throws OverflowException instead of
    /// wrapping; the double fields simply add. With no ordinary rows, the totals row is removed and
    /// nothing else changes.
    /// </summary>
    private void UpdateSummary()
    {
        var rowCount = 0;
        var availableQuantity = 0;
        // ProductClass is set to Futures whatever classes the summed rows have; every numeric
        // field starts at zero so the loop can add to it.
        var summary = new PositionInfo
        {
            Symbol = SummaryRowSymbol,
            ProductClass = ProductClass.Futures,
            Position = 0,
            TodayPositon = 0,
            TodayEnablePosition = 0,
            DropIncomeFloat = 0d,
            MarketValue = 0d,
            DropIncome = 0d,
            Margin = 0d
        };
        // The option fields are zeroed one by one so each sum below starts from zero.
        summary.OptionInfo.Rolty = 0d;
        summary.OptionInfo.DollarDelta = 0d;
        summary.OptionInfo.DollarGamma = 0d;
        summary.OptionInfo.DollarTheta = 0d;
        summary.OptionInfo.DollarVega = 0d;
        summary.OptionInfo.DollarRho = 0d;
        summary.OptionInfo.Delta = 0d;
        summary.OptionInfo.Gamma = 0d;
        summary.OptionInfo.Rho = 0d;
        summary.OptionInfo.Theta = 0d;
        summary.OptionInfo.Vega = 0d;

        foreach (var row in _filteredPositions)
        {
            // Skipping the totals row keeps earlier totals out of the new sums.
            if (IsSummaryRow(row))
            {
                continue;
            }

            rowCount++;
            summary.Position = checked(summary.Position + row.Position);
            // Available quantities are summed instead of frozen counts, and Frozen is rebuilt from
            // them after the loop.
            availableQuantity = checked(availableQuantity + row.AvailableQuantity);
            summary.TodayPositon = checked(summary.TodayPositon + row.TodayPositon);
            summary.TodayEnablePosition = checked(summary.TodayEnablePosition + row.TodayEnablePosition);
            summary.DropIncomeFloat += row.DropIncomeFloat;
            summary.MarketValue += row.MarketValue;
            summary.DropIncome += row.DropIncome;
            summary.Margin += row.Margin;

            // A row without option data adds zero to every Greek, so non-option rows leave those
            // totals unchanged.
            var optionInfo = row.OptionInfo;
            summary.OptionInfo.Rolty += optionInfo?.Rolty ?? 0d;
            summary.OptionInfo.DollarDelta += optionInfo?.DollarDelta ?? 0d;
            summary.OptionInfo.DollarGamma += optionInfo?.DollarGamma ?? 0d;
            summary.OptionInfo.DollarTheta += optionInfo?.DollarTheta ?? 0d;
            summary.OptionInfo.DollarVega += optionInfo?.DollarVega ?? 0d;
            summary.OptionInfo.DollarRho += optionInfo?.DollarRho ?? 0d;
            summary.OptionInfo.Delta += optionInfo?.Delta ?? 0d;
            summary.OptionInfo.Gamma += optionInfo?.Gamma ?? 0d;
            summary.OptionInfo.Rho += optionInfo?.Rho ?? 0d;
            summary.OptionInfo.Theta += optionInfo?.Theta ?? 0d;
            summary.OptionInfo.Vega += optionInfo?.Vega ?? 0d;
        }

        // Nothing to total, so any totals row present is dropped and the method returns before
        // touching _summaryRow.
        if (rowCount == 0)
        {
            _filteredPositions.Remove(_summaryRow);
            return;
        }

        // Example: positions 10 and 5 with available 8 and 5 give Position 15, available 13 and
        // Frozen 2; the clamp keeps Frozen at or above zero.
        summary.Frozen = Math.Max(0, summary.Position - availableQuantity);
        // The label carries the count of summed rows in parentheses, e.g. three rows give a label
        // ending in "(3)".
        _summaryRow.UpdateSummary(summary, $"合计({rowCount})");

        // When the totals row is already last the list is left alone, which avoids a remove and
        // re-add on every update.
        if (_filteredPositions.Count > 0 && ReferenceEquals(_filteredPositions[^1], _summaryRow))
        {
            return;
        }

        // Walking backwards lets RemoveAt run without shifting indices still to be visited, and it
        // removes every occurrence, duplicates included.
        for (int i = _filteredPositions.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(_filteredPositions[i], _summaryRow))
            {
                _filteredPositions.RemoveAt(i);
            }
        }

        // After the cleanup above the totals row appears exactly once, at the end.
        _filteredPositions.Add(_summaryRow);
    }

    public override async Task RefreshAsync()
    {
        try
        {
            // Without an account there is nothing to request, so the refresh is skipped.
            if (CurrentAccount == null)
            {
                return;
            }

            await SafeRefresh(this, async () =>
            {
                // The last argument is true only when the product filter is StockOption.
                await Trade.PositionDataCenter.Request(
                    CurrentAccount,
                    "manual-refresh",
                    _currentProductFilter == ProductClass.StockOption);
                // Reading after the awaited Request lets the read see the data that request
                // produced.
                var positions = Trade.PositionDataCenter.Get(CurrentAccount);
                // Refresh is marshalled to the UI thread because it changes data the grid is bound
                // to.
                await Dispatcher.UIThread.InvokeAsync(() => Refresh(positions));
            });
        }
        catch (Exception ex)
        {
            // Any exception reaching this level is logged and swallowed, so callers awaiting
            // RefreshAsync never see it.
            LogHelper.Trade.LogError("PositionWidget.RefreshAsync top-level error: " + ex);
        }
    }

    /// <summary>
    /// Both data-feed overrides do nothing; positions change only through RefreshAsync.
    /// </summary>
    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    private static readonly Thickness OperationColumnContentMargin = new(4, 0, 0, 0);
    private static readonly Thickness OperationColumnSummaryInnerMargin = new(4, 0, 0, 0);

    internal static FxTextBlock CreateCellText(string path) => CreateBoundCellText(path);

    /// <summary>
    /// A close request counts as current only if the account version is unchanged since the context
    /// was captured and the position still resolves to the same account, compared by unique account
    /// ID. Volatile.Read makes sure the latest version written from another thread is read.
    /// </summary>
    private bool IsCloseRequestCurrent(ref PositionCloseContext context)
    {
        if (context.accountVersion != Volatile.Read(ref _closeAccountVersion))
        {
            return false;
        }

        return ResolvePositionCloseAccount(context.position)?.GetUniqueAccountID() == context.account.GetUniqueAccountID();
    }

    /// <summary>
    /// Change notifications come from ObservableObject. Because the row works on a deep copy, later
    /// edits to the source PositionInfo reach the grid only through UpdateFrom or UpdateSummary.
    /// </summary>
    private sealed class PositionGridRow : ObservableObject
    {
        /// <summary>
        /// The two trade-type labels that ResolveTradeTypeText chooses between.
        /// </summary>
        private const string NormalTradeTypeText = "普通交易";
        private const string StandardArbitrageTradeTypeText = "标准套利";

        private PositionInfo _data;
        /// <summary>
        /// Expiry text cache, valid only while _expireTextCacheSymbol equals the current symbol.
        /// </summary>
        private string _expireTextCache;
        private string _expireTextCacheSymbol;
        /// <summary>
        /// Stays empty for ordinary rows; only UpdateSummary sets it.
        /// </summary>
        private string _summaryLabel = string.Empty;

        public PositionGridRow(PositionInfo data)
        {
            // A null argument becomes an empty PositionInfo, so _data is never null and the
            // getters can read it directly.
            _data = data?.DeepCopy() ?? new PositionInfo();
        }

        public PositionInfo Data => _data;

        public string SummaryLabel => _summaryLabel;

        public string Symbol => _data.Symbol;

        public Exchange_F Exchange => _data.Exchange;

        public PosSide PosSide => _data.PosSide;

        public int Position => _data.Position;

        public int Frozen => _data.Frozen;

        /// <summary>
        /// Clamped at zero, e.g. Position 3 with Frozen 5 gives 0 rather than -2.
        /// </summary>
        public int AvailableQuantity => Math.Max(0, _data.Position - _data.Frozen);

        public int TodayPositon => _data.TodayPositon;

        public int TodayEnablePosition => _data.TodayEnablePosition;

        public double MarketValue => _data.MarketValue;

        public double Margin => _data.Margin;

        public double OpenAvgPrice => _data.OpenAvgPrice;

        public double HoldAvgPrice => _data.HoldAvgPrice;

        public double DropIncomeFloat => _data.DropIncomeFloat;

        public double DropIncome => _data.DropIncome;

        public ProductClass ProductClass => _data.ProductClass;

        public HedgeFlag HedgeFlag => _data.HedgeFlag;

        public PositionInfoEx PositionInfoEx => _data.PositionInfoEx;

        public PositionOptionInfo OptionInfo => _data.OptionInfo;

        public PositionArbitrageInfo PosArbiInfo => _data.PosArbiInfo;

        /// <summary>
        /// Any row whose symbol matches SummaryRowSymbol by ordinal comparison is treated as the
        /// totals row.
        /// </summary>
        public bool IsSummaryRow => string.Equals(_data.Symbol, PositionWidget.SummaryRowSymbol, StringComparison.Ordinal);

        public string VarietyName => IsSummaryRow ? string.Empty : TradeOperationHelper.GetVarietyName(_data);

        public string SideText => IsSummaryRow ? string.Empty : (_data.PosSide == PosSide.Long ? "多" : "空");

        public string OptionSideText => IsSummaryRow ? string.Empty : ResolveOptionSideText();

        /// <summary>
        /// Any side other than Long gets the fall brush.
        /// </summary>
        public IBrush SideBrush =>
            _data.PosSide == PosSide.Long ? Themes.Brushes["Brush.DataRise"] : Themes.Brushes["Brush.DataFall"];

        public string TradeTypeText => ResolveTradeTypeText();

        public string HedgeFlagText => IsSummaryRow ? string.Empty : _data.HedgeFlag.GetEnumDescription();

        public string OpenAvgPriceText => FormatPrice(_data.OpenAvgPrice);

        public string HoldAvgPriceText => FormatPrice(_data.HoldAvgPrice);

        /// <summary>
        /// No includeSummary flag is passed, so the totals row shows blank here.
        /// </summary>
        public string ProfitUnitText => FormatPnL(_data.PositionInfoEx?.ProfitUnit);

        public IBrush ProfitUnitBrush => ResolvePnLBrush(_data.PositionInfoEx?.ProfitUnit);

        /// <summary>
        /// FloatProfitText and ProfitText format the same value the same way; UpdateFrom raises
        /// both when DropIncomeFloat changes.
        /// </summary>
        public string FloatProfitText => FormatPnL(_data.DropIncomeFloat, includeSummary: true);

        public IBrush FloatProfitBrush => ResolvePnLBrush(_data.DropIncomeFloat);

        public string ProfitRatioText =>
            IsSummaryRow
                ? string.Empty
                : TradeNumericFormat.Format(_data.PositionInfoEx?.ProfitRatio, TradeFieldKind.Ratio);

        public IBrush ProfitRatioBrush => ResolvePnLBrush(_data.PositionInfoEx?.ProfitRatio);

        public string MarketValueText => FormatMoney(_data.MarketValue, includeSummary: true);

        /// <summary>
        /// Passing !IsSummaryRow leaves the totals row's margin text blank even though
        /// UpdateSummary sums Margin; ordinary rows always get the formatted value.
        /// </summary>
        public string MarginText => FormatMoney(_data.Margin, includeSummary: !IsSummaryRow);

        public string FundRatioText =>
            IsSummaryRow
                ? string.Empty
                : TradeNumericFormat.Format(_data.PositionInfoEx?.FundRatio, TradeFieldKind.Ratio);

        public string MarkToMarketProfitText => FormatPnL(_data.DropIncome, includeSummary: true);

        public IBrush MarkToMarketProfitBrush => ResolvePnLBrush(_data.DropIncome);

        /// <summary>
        /// The Greek columns pass includeSummary: true, so the summed Greeks show on the totals
        /// row.
        /// </summary>
        public string DeltaText => FormatGreek(_data.OptionInfo?.Delta, includeSummary: true);

        public string GammaText => FormatGreek(_data.OptionInfo?.Gamma, includeSummary: true);

        public string ThetaText => FormatGreek(_data.OptionInfo?.Theta, includeSummary: true);

        public string VegaText => FormatGreek(_data.OptionInfo?.Vega, includeSummary: true);

        public string RhoText => FormatGreek(_data.OptionInfo?.Rho, includeSummary: true);

        public string RoltyText => FormatMoney(_data.OptionInfo?.Rolty, includeSummary: true);

        public string UnderlyingText => IsSummaryRow ? string.Empty : ResolveUnderlyingSymbol();

        public string ExpireDateText => IsSummaryRow ? string.Empty : ResolveExpireDateText();

        public string RelativeSettleText => ResolveMoneynessText(useSettlement: true);

        public string RelativeCloseText => ResolveMoneynessText(useSettlement: false);

        public string ProfitText => FormatPnL(_data.DropIncomeFloat, includeSummary: true);

        public IBrush ProfitBrush => ResolvePnLBrush(_data.DropIncomeFloat);

        public string DollarDeltaText => FormatGreek(_data.OptionInfo?.DollarDelta, includeSummary: true);

        public string DollarGammaText => FormatGreek(_data.OptionInfo?.DollarGamma, includeSummary: true);

        public string DollarThetaText => FormatGreek(_data.OptionInfo?.DollarTheta, includeSummary: true);

        public string DollarVegaText => FormatGreek(_data.OptionInfo?.DollarVega, includeSummary: true);

        public string DollarRhoText => FormatGreek(_data.OptionInfo?.DollarRho, includeSummary: true);

        /// <summary>
        /// The security resolved from symbol and exchange is passed to the formatter along with the
        /// price difference.
        /// </summary>
        public string PriceDiffText =>
            IsSummaryRow
                ? string.Empty
                : TradeNumericFormat.Format(
                    _data.PosArbiInfo?.PriceDiff,
                    TradeFieldKind.PriceDiff,
                    TradeSecurityResolver.Resolve(_data.Symbol, _data.Exchange));

        /// <summary>
        /// When GetRowKey or the product class differs, the row now stands for another position, so
        /// every bound property is raised; otherwise only the properties affected by the change are
        /// raised.
        /// </summary>
        public void UpdateFrom(PositionInfo data)
        {
            var previous = _data;
            _data = data?.DeepCopy() ?? new PositionInfo();

            if (GetRowKey(previous) != GetRowKey(_data) ||
                previous.ProductClass != _data.ProductClass)
            {
                RaiseBoundPropertiesChanged();
                return;
            }

            RaiseChangedProperties(previous);
        }

        public void UpdateSummary(PositionInfo data, string summaryLabel)
        {
            // SetProperty notifies only if the label actually changes, and it runs before
            // UpdateFrom so the new label is in place when the data notifications fire.
            SetProperty(ref _summaryLabel, summaryLabel ?? string.Empty, nameof(SummaryLabel));
            UpdateFrom(data);
        }

        /// <summary>
        /// Full list of properties the grid can bind to; a new bound property must be added here or
        /// a row that switches position will show a stale value.
        /// </summary>
        private void RaiseBoundPropertiesChanged()
        {
            OnPropertyChanged(nameof(Data));
            OnPropertyChanged(nameof(SummaryLabel));
            OnPropertyChanged(nameof(Symbol));
            OnPropertyChanged(nameof(Exchange));
            OnPropertyChanged(nameof(PosSide));
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(Frozen));
            OnPropertyChanged(nameof(AvailableQuantity));
            OnPropertyChanged(nameof(TodayPositon));
            OnPropertyChanged(nameof(TodayEnablePosition));
            OnPropertyChanged(nameof(MarketValue));
            OnPropertyChanged(nameof(Margin));
            OnPropertyChanged(nameof(OpenAvgPrice));
            OnPropertyChanged(nameof(HoldAvgPrice));
            OnPropertyChanged(nameof(DropIncomeFloat));
            OnPropertyChanged(nameof(DropIncome));
            OnPropertyChanged(nameof(ProductClass));
            OnPropertyChanged(nameof(HedgeFlag));
            OnPropertyChanged(nameof(PositionInfoEx));
            OnPropertyChanged(nameof(OptionInfo));
            OnPropertyChanged(nameof(PosArbiInfo));
            OnPropertyChanged(nameof(IsSummaryRow));
            OnPropertyChanged(nameof(VarietyName));
            OnPropertyChanged(nameof(SideText));
            OnPropertyChanged(nameof(OptionSideText));
            OnPropertyChanged(nameof(SideBrush));
            OnPropertyChanged(nameof(TradeTypeText));
            OnPropertyChanged(nameof(HedgeFlagText));
            OnPropertyChanged(nameof(OpenAvgPriceText));
            OnPropertyChanged(nameof(HoldAvgPriceText));
            OnPropertyChanged(nameof(ProfitUnitText));
            OnPropertyChanged(nameof(ProfitUnitBrush));
            OnPropertyChanged(nameof(FloatProfitText));
            OnPropertyChanged(nameof(FloatProfitBrush));
            OnPropertyChanged(nameof(ProfitRatioText));
            OnPropertyChanged(nameof(ProfitRatioBrush));
            OnPropertyChanged(nameof(MarketValueText));
            OnPropertyChanged(nameof(MarginText));
            OnPropertyChanged(nameof(FundRatioText));
            OnPropertyChanged(nameof(MarkToMarketProfitText));
            OnPropertyChanged(nameof(MarkToMarketProfitBrush));
            OnPropertyChanged(nameof(DeltaText));
            OnPropertyChanged(nameof(GammaText));
            OnPropertyChanged(nameof(ThetaText));
            OnPropertyChanged(nameof(VegaText));
            OnPropertyChanged(nameof(RhoText));
            OnPropertyChanged(nameof(RoltyText));
            OnPropertyChanged(nameof(UnderlyingText));
            OnPropertyChanged(nameof(ExpireDateText));
            OnPropertyChanged(nameof(RelativeSettleText));
            OnPropertyChanged(nameof(RelativeCloseText));
            OnPropertyChanged(nameof(ProfitText));
            OnPropertyChanged(nameof(ProfitBrush));
            OnPropertyChanged(nameof(DollarDeltaText));
            OnPropertyChanged(nameof(DollarGammaText));
            OnPropertyChanged(nameof(DollarThetaText));
            OnPropertyChanged(nameof(DollarVegaText));
            OnPropertyChanged(nameof(DollarRhoText));
            OnPropertyChanged(nameof(PriceDiffText));
        }

        /// <summary>
        /// The first group is raised on every update because these values are not compared: object
        /// references, lookups against external services and brushes. The fields after it are
        /// raised only when their value changed.
        /// </summary>
        private void RaiseChangedProperties(PositionInfo previous)
        {
            OnPropertyChanged(nameof(Data));
            OnPropertyChanged(nameof(PositionInfoEx));
            OnPropertyChanged(nameof(OptionInfo));
            OnPropertyChanged(nameof(PosArbiInfo));
            OnPropertyChanged(nameof(VarietyName));
            OnPropertyChanged(nameof(UnderlyingText));
            OnPropertyChanged(nameof(ExpireDateText));
            OnPropertyChanged(nameof(RelativeSettleText));
            OnPropertyChanged(nameof(RelativeCloseText));
            OnPropertyChanged(nameof(OpenAvgPriceText));
            OnPropertyChanged(nameof(HoldAvgPriceText));
            OnPropertyChanged(nameof(PriceDiffText));
            OnPropertyChanged(nameof(SideBrush));
            OnPropertyChanged(nameof(ProfitUnitBrush));
            OnPropertyChanged(nameof(FloatProfitBrush));
            OnPropertyChanged(nameof(ProfitRatioBrush));
            OnPropertyChanged(nameof(MarkToMarketProfitBrush));
            OnPropertyChanged(nameof(ProfitBrush));

            // AvailableQuantity is derived from Position and Frozen, so a change to either one
            // raises it.
            if (!ValuesEqual(previous.Position, _data.Position))
            {
                OnPropertyChanged(nameof(Position));
                OnPropertyChanged(nameof(AvailableQuantity));
            }

            if (!ValuesEqual(previous.Frozen, _data.Frozen))
            {
                OnPropertyChanged(nameof(Frozen));
                OnPropertyChanged(nameof(AvailableQuantity));
            }

            if (!ValuesEqual(previous.TodayPositon, _data.TodayPositon))
            {
                OnPropertyChanged(nameof(TodayPositon));
            }

            if (!ValuesEqual(previous.TodayEnablePosition, _data.TodayEnablePosition))
            {
                OnPropertyChanged(nameof(TodayEnablePosition));
            }

            if (!ValuesEqual(previous.MarketValue, _data.MarketValue))
            {
                OnPropertyChanged(nameof(MarketValue));
                OnPropertyChanged(nameof(MarketValueText));
            }

            if (!ValuesEqual(previous.Margin, _data.Margin))
            {
                OnPropertyChanged(nameof(Margin));
                OnPropertyChanged(nameof(MarginText));
            }

            if (!ValuesEqual(previous.OpenAvgPrice, _data.OpenAvgPrice))
            {
                OnPropertyChanged(nameof(OpenAvgPrice));
            }

            if (!ValuesEqual(previous.HoldAvgPrice, _data.HoldAvgPrice))
            {
                OnPropertyChanged(nameof(HoldAvgPrice));
            }

            // Both profit text columns are built from DropIncomeFloat.
            if (!ValuesEqual(previous.DropIncomeFloat, _data.DropIncomeFloat))
            {
                OnPropertyChanged(nameof(DropIncomeFloat));
                OnPropertyChanged(nameof(FloatProfitText));
                OnPropertyChanged(nameof(ProfitText));
            }

            if (!ValuesEqual(previous.DropIncome, _data.DropIncome))
            {
                OnPropertyChanged(nameof(DropIncome));
                OnPropertyChanged(nameof(MarkToMarketProfitText));
            }

            if (!ValuesEqual(previous.PositionInfoEx?.ProfitUnit, _data.PositionInfoEx?.ProfitUnit))
            {
                OnPropertyChanged(nameof(ProfitUnitText));
            }

            if (!ValuesEqual(previous.PositionInfoEx?.ProfitRatio, _data.PositionInfoEx?.ProfitRatio))
            {
                OnPropertyChanged(nameof(ProfitRatioText));
            }

            if (!ValuesEqual(previous.PositionInfoEx?.FundRatio, _data.PositionInfoEx?.FundRatio))
            {
                OnPropertyChanged(nameof(FundRatioText));
            }

            // Apart from the summary flag, TradeTypeText depends only on HasCombineLeg, so nothing
            // else here needs to raise it.
            if (!ValuesEqual(previous.PosArbiInfo?.HasCombineLeg, _data.PosArbiInfo?.HasCombineLeg))
            {
                OnPropertyChanged(nameof(TradeTypeText));
            }

            if (!ValuesEqual(previous.OptionInfo?.Delta, _data.OptionInfo?.Delta))
            {
                OnPropertyChanged(nameof(DeltaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.Gamma, _data.OptionInfo?.Gamma))
            {
                OnPropertyChanged(nameof(GammaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.Theta, _data.OptionInfo?.Theta))
            {
                OnPropertyChanged(nameof(ThetaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.Vega, _data.OptionInfo?.Vega))
            {
                OnPropertyChanged(nameof(VegaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.Rho, _data.OptionInfo?.Rho))
            {
                OnPropertyChanged(nameof(RhoText));
            }

            if (!ValuesEqual(previous.OptionInfo?.Rolty, _data.OptionInfo?.Rolty))
            {
                OnPropertyChanged(nameof(RoltyText));
            }

            if (!ValuesEqual(previous.OptionInfo?.DollarDelta, _data.OptionInfo?.DollarDelta))
            {
                OnPropertyChanged(nameof(DollarDeltaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.DollarGamma, _data.OptionInfo?.DollarGamma))
            {
                OnPropertyChanged(nameof(DollarGammaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.DollarTheta, _data.OptionInfo?.DollarTheta))
            {
                OnPropertyChanged(nameof(DollarThetaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.DollarVega, _data.OptionInfo?.DollarVega))
            {
                OnPropertyChanged(nameof(DollarVegaText));
            }

            if (!ValuesEqual(previous.OptionInfo?.DollarRho, _data.OptionInfo?.DollarRho))
            {
                OnPropertyChanged(nameof(DollarRhoText));
            }
        }

        /// <summary>
        /// Uses the default equality comparer: null equals null, null differs from 0, and
        /// double.Equals treats NaN as equal to NaN, so a value that stays NaN raises nothing.
        /// </summary>
        private static bool ValuesEqual<T>(T previous, T current) =>
            EqualityComparer<T>.Default.Equals(previous, current);

        /// <summary>
        /// Prices are blank on the totals row unless includeSummary is set; otherwise the resolved
        /// security is passed to the formatter along with the value.
        /// </summary>
        private string FormatPrice(double? value, bool includeSummary = false)
        {
            if (IsSummaryRow && !includeSummary)
            {
                return string.Empty;
            }

            var security = TradeSecurityResolver.Resolve(_data.Symbol, _data.Exchange);
            return TradeNumericFormat.Format(value, TradeFieldKind.Price, security);
        }

        /// <summary>
        /// Profit and loss formatting; blank on the totals row unless includeSummary is set.
        /// </summary>
        private string FormatPnL(double? value, bool includeSummary = false)
        {
            if (IsSummaryRow && !includeSummary)
            {
                return string.Empty;
            }

            return TradeNumericFormat.Format(value, TradeFieldKind.PnL);
        }

        /// <summary>
        /// Money formatting; includeSummary must be given explicitly by each caller.
        /// </summary>
        private string FormatMoney(double? value, bool includeSummary)
        {
            if (IsSummaryRow && !includeSummary)
            {
                return string.Empty;
            }

            return TradeNumericFormat.Format(value, TradeFieldKind.Money);
        }

        /// <summary>
        /// Greek formatting, with the same totals-row rule as the other formatters.
        /// </summary>
        private string FormatGreek(double? value, bool includeSummary)
        {
            if (IsSummaryRow && !includeSummary)
            {
                return string.Empty;
            }

            return TradeNumericFormat.Format(value, TradeFieldKind.Greek);
        }

        private string ResolveOptionSideText()
        {
            return _data.PosSide == PosSide.Long ? "买" : "卖";
        }

        /// <summary>
        /// Returns the target contract's InstrumentId only when the symbol parses as a good Option
        /// code with a target contract; otherwise, or if the ID is null, an empty string.
        /// </summary>
        private string ResolveUnderlyingSymbol()
        {
            var code = new Code_F(_data.Symbol, _data.Exchange);
            if (code.IsBad || code.ProductClass != ProductClass.Option || code.TargetContract == null)
            {
                return string.Empty;
            }

            return code.TargetContract.InstrumentId ?? string.Empty;
        }

        /// <summary>
        /// A cache hit needs non-null text and an unchanged symbol. First tries the service lookup,
        /// where DateTime.MinValue means no date, then falls back to the quote list's yyyymmdd
        /// integer. Results are cached, but a missing date (0 or less) is not, so that lookup runs
        /// again on each read. The day count inside cached text is fixed when it is cached.
        /// </summary>
        private string ResolveExpireDateText()
        {
            if (_expireTextCache != null && string.Equals(_expireTextCacheSymbol, _data.Symbol, StringComparison.Ordinal))
            {
                return _expireTextCache;
            }

            var expireDate = GalvaRia.ServiceBase.SecurityData.QuerySupport.GetOptionExpireDayBySymbol(_data.Symbol);
            if (expireDate != DateTime.MinValue)
            {
                _expireTextCacheSymbol = _data.Symbol;
                _expireTextCache = FormatExpireDate(expireDate);
                return _expireTextCache;
            }

            var expireYmd = FindExpireDate(_data.Symbol);
            if (expireYmd <= 0)
            {
                return string.Empty;
            }

            // The integer is split as year = n / 10000, month = (n / 100) % 100 and day = n % 100.
            var year = expireYmd / 10000;
            var month = (expireYmd / 100) % 100;
            var day = expireYmd % 100;
            string result;
            // If a component is out of range, the raw integer is shown instead of a formatted
            // date.
            if (year < 1900 || month < 1 || month > 12 || day < 1 || day > 31)
            {
                result = expireYmd.ToString();
            }
            else
            {
                result = FormatExpireDate(new DateTime(year, month, day));
            }

            _expireTextCacheSymbol = _data.Symbol;
            _expireTextCache = result;
            return result;
        }

        private static string FormatExpireDate(DateTime date)
        {
            // Whole days from today to the date, clamped so past dates show 0; the text is
            // yyyy-MM-dd followed by that count in parentheses.
            var days = Math.Max(0, (date.Date - DateTime.Today).Days);
            return $"{date:yyyy-MM-dd}({days}天)";
        }

        /// <summary>
        /// Linear scan that returns the ExpireDate of the first quote whose symbol matches ignoring
        /// case. Returns 0 for a blank symbol, a null list or no match.
        /// </summary>
        private static int FindExpireDate(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return 0;
            }

            var quotes = GalvaRia.ServiceBase.SecurityData.QuerySupport.ContractInfosFromQuotes;
            if (quotes == null)
            {
                return 0;
            }

            foreach (var quote in quotes)
            {
                if (quote != null && string.Equals(quote.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                {
                    return quote.ExpireDate;
                }
            }

            return 0;
        }

        /// <summary>
        /// Compares the strike with the underlying's previous settlement or previous close price.
        /// Returns blank for the totals row, for non-option or unparsable symbols, when the quote
        /// service or quote is missing, and when the price is NaN or not positive.
        /// </summary>
        private string ResolveMoneynessText(bool useSettlement)
        {
            if (IsSummaryRow)
            {
                return string.Empty;
            }

            var code = new Code_F(_data.Symbol, _data.Exchange);
            if (code.IsBad || code.ProductClass != ProductClass.Option || code.TargetContract == null)
            {
                return string.Empty;
            }

            var quoteService = ServiceLocator.GetService<GalvaRia.ServiceBase.MarketData.ITradeQuoteService>();
            if (quoteService == null || !quoteService.GetQuoteInfo(code.TargetContract.InstrumentId, code.TargetContract.Exchange, out var quoteInfo))
            {
                return string.Empty;
            }

            var underlyingPrice = useSettlement ? quoteInfo.PreSettlementPx : quoteInfo.PreClosePx;
            if (double.IsNaN(underlyingPrice) || underlyingPrice <= 0)
            {
                return string.Empty;
            }

            return ResolveOptionMoneyType(code, underlyingPrice).GetEnumDescription();
        }

        /// <summary>
        /// An exact price match is Flat. A call is In when the underlying is above the strike; any
        /// other side uses the reverse test. Example: strike 3.0 and underlying 3.2 give In for a
        /// call and Out for a put.
        /// </summary>
        private static OptionMoneyType ResolveOptionMoneyType(Code_F code, double underlyingPrice)
        {
            if (code.ExecutePrice == underlyingPrice)
            {
                return OptionMoneyType.Flat;
            }

            if (code.OptionSide == OptionSide.Call)
            {
                return underlyingPrice > code.ExecutePrice ? OptionMoneyType.In : OptionMoneyType.Out;
            }

            return underlyingPrice < code.ExecutePrice ? OptionMoneyType.In : OptionMoneyType.Out;
        }

        private string ResolveTradeTypeText()
        {
            if (IsSummaryRow)
            {
                return string.Empty;
            }

            // Only an explicit true counts as a combined leg; null arbitrage info or false gives
            // the normal label.
            return _data.PosArbiInfo?.HasCombineLeg == true
                ? StandardArbitrageTradeTypeText
                : NormalTradeTypeText;
        }

        /// <summary>
        /// A missing value gets the primary text brush; otherwise TradeNumericFormat chooses
        /// between the rise, fall and neutral brushes from the value.
        /// </summary>
        private static IBrush ResolvePnLBrush(double? value)
        {
            if (value == null)
            {
                return Themes.Brushes["Brush.TextPrimary"];
            }

            return TradeNumericFormat.ResolvePnLBrush(
                value.Value,
                Themes.Brushes["Brush.DataRise"],
                Themes.Brushes["Brush.DataFall"],
                Themes.Brushes["Brush.TextPrimary"]);
        }
    }
}

/*
 * Supplies the position grid's row model, its totals row and its data refresh. RefreshAsync asks
 * the position data center for the current account's positions and hands them to Refresh on the UI
 * thread. Each grid entry is a PositionGridRow that holds its own PositionInfo and turns it into
 * display text and brushes. UpdateSummary then sums the non-summary rows in _filteredPositions
 * into the shared _summaryRow and keeps that row last, so it stays at the bottom after header
 * sorting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Interface;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Every bound getter reads from _data, so replacing _data through UpdateFrom and then raising
    /// change notifications is the only way the grid sees new values. The same class serves the
    /// totals row, which is recognised by its Symbol rather than by a separate flag.
    /// </summary>
    private sealed class PositionGridRow : ObservableObject
    {
        /// <summary>
        /// Label for TradeTypeText when PosArbiInfo reports no combined leg, or when PosArbiInfo is
        /// null.
        /// </summary>
        private const string NormalTradeTypeText = "普通交易";
        /// <summary>
        /// Label for TradeTypeText when PosArbiInfo.HasCombineLeg is true.
        /// </summary>
        private const string StandardArbitrageTradeTypeText = "标准套利";

        private PositionInfo _data;
        /// <summary>
        /// Holds the formatted expiry text together with the symbol it was built for. A changed
        /// symbol therefore misses the cache instead of showing another contract's date.
        /// </summary>
        private string _expireTextCache;
        private string _expireTextCacheSymbol;
        /// <summary>
        /// Set only by UpdateSummary, so ordinary rows keep an empty label.
        /// </summary>
        private string _summaryLabel = string.Empty;

        public PositionGridRow(PositionInfo data)
        {
            // Falls back to a new PositionInfo when data is null, so _data is never null and every
            // getter below can dereference it without checks.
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
        /// Clamped at zero, so a row whose frozen count exceeds its position shows 0 rather than a
        /// negative number; for example Position 5 and Frozen 7 give 0.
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
        /// The totals row carries SummaryRowSymbol as its symbol, and an ordinal comparison of that
        /// value is what blanks the per-contract columns below.
        /// </summary>
        public bool IsSummaryRow => string.Equals(_data.Symbol, SummaryRowSymbol, StringComparison.Ordinal);
        public string VarietyName => IsSummaryRow ? string.Empty : TradeOperationHelper.GetVarietyName(_data);
        public string SideText => IsSummaryRow ? string.Empty : _data.PosSide == PosSide.Long ? "多" : "空";
        public string OptionSideText => IsSummaryRow ? string.Empty : ResolveOptionSideText();
        /// <summary>
        /// Unlike most text getters, this brush is not gated by IsSummaryRow, so the totals row
        /// also gets a rise or fall brush from its PosSide.
        /// </summary>
        public IBrush SideBrush => _data.PosSide == PosSide.Long ? GalvaRia.UI.Themes.Brushes["Brush.DataRise"] : GalvaRia.UI.Themes.Brushes["Brush.DataFall"];
        public string TradeTypeText => ResolveTradeTypeText();
        public string HedgeFlagText => IsSummaryRow ? string.Empty : _data.HedgeFlag.GetEnumDescription();
        /// <summary>
        /// Passing false blanks the averaged prices on the totals row, because UpdateSummary does
        /// not fill them.
        /// </summary>
        public string OpenAvgPriceText => FormatPrice(_data.OpenAvgPrice, false);
        public string HoldAvgPriceText => FormatPrice(_data.HoldAvgPrice, false);
        public string ProfitUnitText => FormatPnL(_data.PositionInfoEx?.ProfitUnit, false);
        public IBrush ProfitUnitBrush => ResolvePnLBrush(_data.PositionInfoEx?.ProfitUnit);
        public string FloatProfitText => FormatPnL(_data.DropIncomeFloat);
        public IBrush FloatProfitBrush => ResolvePnLBrush(_data.DropIncomeFloat);
        public string ProfitRatioText => IsSummaryRow ? string.Empty : TradeNumericFormat.Format(_data.PositionInfoEx?.ProfitRatio, TradeFieldKind.Ratio);
        public IBrush ProfitRatioBrush => ResolvePnLBrush(_data.PositionInfoEx?.ProfitRatio);
        public string MarketValueText => FormatMoney(_data.MarketValue);
        /// <summary>
        /// The second argument is false exactly when this is the totals row, so the summed margin
        /// is computed but shown as empty there, while ordinary rows are formatted.
        /// </summary>
        public string MarginText => FormatMoney(_data.Margin, !IsSummaryRow);
        public string FundRatioText => IsSummaryRow ? string.Empty : TradeNumericFormat.Format(_data.PositionInfoEx?.FundRatio, TradeFieldKind.Ratio);
        public string MarkToMarketProfitText => FormatPnL(_data.DropIncome);
        public IBrush MarkToMarketProfitBrush => ResolvePnLBrush(_data.DropIncome);
        public string DeltaText => FormatGreek(_data.OptionInfo?.Delta);
        public string GammaText => FormatGreek(_data.OptionInfo?.Gamma);
        public string ThetaText => FormatGreek(_data.OptionInfo?.Theta);
        public string VegaText => FormatGreek(_data.OptionInfo?.Vega);
        public string RhoText => FormatGreek(_data.OptionInfo?.Rho);
        public string RoltyText => FormatMoney(_data.OptionInfo?.Rolty);
        public string UnderlyingText => IsSummaryRow ? string.Empty : ResolveUnderlyingSymbol();
        public string ExpireDateText => IsSummaryRow ? string.Empty : ResolveExpireDateText();
        public string RelativeSettleText => ResolveMoneynessText(useSettlement: true);
        public string RelativeCloseText => ResolveMoneynessText(useSettlement: false);
        public string ProfitText => FormatPnL(_data.DropIncomeFloat);
        public IBrush ProfitBrush => ResolvePnLBrush(_data.DropIncomeFloat);
        public string DollarDeltaText => FormatGreek(_data.OptionInfo?.DollarDelta);
        public string DollarGammaText => FormatGreek(_data.OptionInfo?.DollarGamma);
        public string DollarThetaText => FormatGreek(_data.OptionInfo?.DollarTheta);
        public string DollarVegaText => FormatGreek(_data.OptionInfo?.DollarVega);
        public string DollarRhoText => FormatGreek(_data.OptionInfo?.DollarRho);
        /// <summary>
        /// Price-difference formatting needs the security resolved from symbol and exchange, which
        /// the totals row lacks, so it returns empty there first.
        /// </summary>
        public string PriceDiffText => IsSummaryRow
            ? string.Empty
            : TradeNumericFormat.Format(_data.PosArbiInfo?.PriceDiff, TradeFieldKind.PriceDiff, TradeSecurityResolver.Resolve(_data.Symbol, _data.Exchange));

        /// <summary>
        /// Replaces the whole snapshot and re-raises every bound property, because derived texts
        /// such as SideText or ExpireDateText depend on several fields at once.
        /// </summary>
        public void UpdateFrom(PositionInfo data)
        {
            _data = data?.DeepCopy() ?? new PositionInfo();
            RaiseBoundPropertiesChanged();
        }

        /// <summary>
        /// The label is stored before UpdateFrom runs, so the SummaryLabel notification raised
        /// inside it already carries the new text.
        /// </summary>
        public void UpdateSummary(PositionInfo data, string summaryLabel)
        {
            _summaryLabel = summaryLabel ?? string.Empty;
            UpdateFrom(data);
        }

        /// <summary>
        /// Any new bound property added to this class must also be listed here; otherwise the cell
        /// keeps its first value after an update.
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
        /// includeSummary defaults to true, so totals are formatted unless a caller passes false;
        /// only IsSummaryRow combined with false yields an empty string. The same rule applies to
        /// the three helpers below.
        /// </summary>
        private string FormatPrice(double? value, bool includeSummary = true) => IsSummaryRow && !includeSummary
            ? string.Empty
            : TradeNumericFormat.Format(value, TradeFieldKind.Price, TradeSecurityResolver.Resolve(_data.Symbol, _data.Exchange));

        private string FormatPnL(double? value, bool includeSummary = true) => IsSummaryRow && !includeSummary
            ? string.Empty
            : TradeNumericFormat.Format(value, TradeFieldKind.PnL);

        private string FormatMoney(double? value, bool includeSummary = true) => IsSummaryRow && !includeSummary
            ? string.Empty
            : TradeNumericFormat.Format(value, TradeFieldKind.Money);

        private string FormatGreek(double? value, bool includeSummary = true) => IsSummaryRow && !includeSummary
            ? string.Empty
            : TradeNumericFormat.Format(value, TradeFieldKind.Greek);

        private string ResolveOptionSideText() => _data.PosSide == PosSide.Long ? "买" : "卖";

        /// <summary>
        /// Returns the underlying instrument id only for a parseable option code that has a target
        /// contract; futures, stocks and unparseable symbols give empty text.
        /// </summary>
        private string ResolveUnderlyingSymbol()
        {
            Code_F code = new Code_F(_data.Symbol, _data.Exchange);

            return code.IsBad || code.ProductClass != ProductClass.Option || code.TargetContract == null
                ? string.Empty
                : code.TargetContract.InstrumentId ?? string.Empty;
        }

        /// <summary>
        /// First tries the option expiry lookup, where DateTime.MinValue means not found, and then
        /// falls back to the quote contract list. A result of 0 or less is not cached, so that
        /// lookup repeats on every read. A cached text keeps the day count computed when it was
        /// cached.
        /// </summary>
        private string ResolveExpireDateText()
        {
            if (_expireTextCache != null && string.Equals(_expireTextCacheSymbol, _data.Symbol, StringComparison.Ordinal))
            {
                return _expireTextCache;
            }

            DateTime date = GalvaRia.ServiceBase.SecurityData.QuerySupport.GetOptionExpireDayBySymbol(_data.Symbol);
            if (date != DateTime.MinValue)
            {
                _expireTextCacheSymbol = _data.Symbol;
                _expireTextCache = FormatExpireDate(date);
                return _expireTextCache;
            }

            int expireDate = FindExpireDate(_data.Symbol);
            if (expireDate <= 0)
            {
                return string.Empty;
            }

            // The fallback value is read as yyyymmdd. For example 20250321 gives year 2025, month
            // 3 and day 21, and a value that fails the range checks is shown as the raw number.
            int year = expireDate / 10000;
            int month = (expireDate / 100) % 100;
            int day = expireDate % 100;
            string result = year < 1900 || month < 1 || month > 12 || day < 1 || day > 31
                ? expireDate.ToString()
                : FormatExpireDate(new DateTime(year, month, day));

            _expireTextCacheSymbol = _data.Symbol;
            _expireTextCache = result;
            return result;
        }

        private static string FormatExpireDate(DateTime date)
        {
            // Negative differences are clamped, so an expired contract shows 0 days instead of a
            // minus count.
            int days = Math.Max(0, (date.Date - DateTime.Today).Days);
            return $"{date:yyyy-MM-dd}({days}天)";
        }

        /// <summary>
        /// Returns the ExpireDate of the first contract whose symbol matches, ignoring case. A
        /// blank symbol, a null list or no match returns 0, which the caller treats as unknown.
        /// </summary>
        private static int FindExpireDate(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return 0;
            }

            List<ContractInfo> contracts = GalvaRia.ServiceBase.SecurityData.QuerySupport.ContractInfosFromQuotes;
            if (contracts == null)
            {
                return 0;
            }

            foreach (ContractInfo contract in contracts)
            {
                if (contract is not null
                    && string.Equals(contract.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                {
                    return contract.ExpireDate;
                }
            }

            return 0;
        }

        /// <summary>
        /// Only option rows with a resolvable underlying and a quote from ITradeQuoteService get
        /// text. Settlement mode uses the underlying's previous settlement price and close mode its
        /// previous close, and a NaN or non-positive price gives empty text.
        /// </summary>
        private string ResolveMoneynessText(bool useSettlement)
        {
            if (IsSummaryRow)
            {
                return string.Empty;
            }

            Code_F code = new Code_F(_data.Symbol, _data.Exchange);
            if (code.IsBad || code.ProductClass != ProductClass.Option || code.TargetContract == null)
            {
                return string.Empty;
            }

            ITradeQuoteService quoteService = ServiceLocator.GetService<ITradeQuoteService>();
            if (quoteService == null
                || !quoteService.GetQuoteInfo(code.TargetContract.InstrumentId, code.TargetContract.Exchange, out QuoteInfo quote))
            {
                return string.Empty;
            }

            double underlyingPrice = useSettlement ? quote.PreSettlementPx : quote.PreClosePx;
            if (double.IsNaN(underlyingPrice) || underlyingPrice <= 0)
            {
                return string.Empty;
            }

            return ResolveOptionMoneyType(code, underlyingPrice).GetEnumDescription();
        }

        /// <summary>
        /// An exact match with the strike is at the money; otherwise a call is in the money when
        /// the underlying is above the strike and a put when it is below. For a strike of 3.0 and
        /// an underlying of 3.2, a call is Itm and a put is Otm. Any side other than Call is
        /// handled as a put.
        /// </summary>
        private static OptionMoneyType ResolveOptionMoneyType(Code_F code, double underlyingPrice)
        {
            if (code.ExecutePrice == underlyingPrice)
            {
                return OptionMoneyType.Atm;
            }

            return code.OptionSide == OptionSide.Call
                ? underlyingPrice > code.ExecutePrice ? OptionMoneyType.Itm : OptionMoneyType.Otm
                : underlyingPrice < code.ExecutePrice ? OptionMoneyType.Itm : OptionMoneyType.Otm;
        }

        private string ResolveTradeTypeText()
        {
            if (IsSummaryRow)
            {
                return string.Empty;
            }

            // The comparison with true also covers a null PosArbiInfo, which falls to the normal
            // label.
            return _data.PosArbiInfo?.HasCombineLeg == true
                    ? StandardArbitrageTradeTypeText
                    : NormalTradeTypeText;
        }

        /// <summary>
        /// A missing value uses the primary text brush; otherwise the rise, fall and primary-text
        /// brushes are passed and TradeNumericFormat chooses among them by value.
        /// </summary>
        private static IBrush ResolvePnLBrush(double? value) => value.HasValue
            ? TradeNumericFormat.ResolvePnLBrush(value.Value, GalvaRia.UI.Themes.Brushes["Brush.DataRise"], GalvaRia.UI.Themes.Brushes["Brush.DataFall"], GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"])
            : GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"];
    }

    private static readonly Thickness OperationColumnContentMargin = new(4, 0, 0, 0); // 持仓操作列内容边距，默认有点靠左了所以往右移了4个像素
    private static readonly Thickness OperationColumnSummaryInnerMargin = new(4, 0, 0, 0); // 持仓操作列合计行内容边距

    /// <summary>
    /// Builds a bound text cell by passing null as the second argument of CreateBoundCellText.
    /// </summary>
    internal static FxTextBlock CreateBoundText(string path) => CreateBoundCellText(path, null);

    /// <summary>
    /// 更新合计行，表格点击表头排序后，合计行要始终显示在最后一条
    /// </summary>
    private void UpdateSummary()
    {
        // The totals row is excluded before summing, so it never adds its own previous totals into
        // the new ones.
        var datas = _filteredPositions
            .Where(p => !IsSummaryRow(p))
            .ToList();

        // With no data rows, the totals row is removed rather than left showing zeros.
        if (datas.Count == 0)
        {
            // Walks backwards so that RemoveAt does not shift the indices still to be checked.
            for (int i = _filteredPositions.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_filteredPositions[i], _summaryRow))
                {
                    _filteredPositions.RemoveAt(i);
                }
            }

            return;
        }

        // Each total is a plain sum over the visible rows; averaged prices and ratios are not
        // summed, and their columns are blank on the totals row.
        int totalPosition = datas.Sum(p => p.Position);
        int totalAvailable = datas.Sum(p => p.AvailableQuantity);
        int totalToday = datas.Sum(p => p.TodayPositon);
        int totalTodayEnable = datas.Sum(p => p.TodayEnablePosition);
        double totalDropIncomeFloat = datas.Sum(p => p.DropIncomeFloat);
        double totalMarketValue = datas.Sum(p => p.MarketValue);
        double totalDropIncome = datas.Sum(p => p.DropIncome);
        double totalMargin = datas.Sum(p => p.Margin);

        PositionInfo summary = new PositionInfo
        {
            Symbol = SummaryRowSymbol,
            ProductClass = ProductClass.Futures,
            Position = totalPosition,
            Frozen = Math.Max(0, totalPosition - totalAvailable),
            TodayPositon = totalToday,
            TodayEnablePosition = totalTodayEnable,
            DropIncomeFloat = totalDropIncomeFloat,
            MarketValue = totalMarketValue,
            DropIncome = totalDropIncome,
            Margin = totalMargin
        };

        // Option figures are summed with 0 for rows that have no OptionInfo, so futures rows do
        // not break the Greek totals.
        summary.OptionInfo.Rolty = datas.Sum(p => p.OptionInfo?.Rolty ?? 0);
        summary.OptionInfo.DollarDelta = datas.Sum(p => p.OptionInfo?.DollarDelta ?? 0);
        summary.OptionInfo.DollarGamma = datas.Sum(p => p.OptionInfo?.DollarGamma ?? 0);
        summary.OptionInfo.DollarTheta = datas.Sum(p => p.OptionInfo?.DollarTheta ?? 0);
        summary.OptionInfo.DollarVega = datas.Sum(p => p.OptionInfo?.DollarVega ?? 0);
        summary.OptionInfo.DollarRho = datas.Sum(p => p.OptionInfo?.DollarRho ?? 0);
        summary.OptionInfo.Delta = datas.Sum(p => p.OptionInfo?.Delta ?? 0);
        summary.OptionInfo.Gamma = datas.Sum(p => p.OptionInfo?.Gamma ?? 0);
        summary.OptionInfo.Rho = datas.Sum(p => p.OptionInfo?.Rho ?? 0);
        summary.OptionInfo.Theta = datas.Sum(p => p.OptionInfo?.Theta ?? 0);
        summary.OptionInfo.Vega = datas.Sum(p => p.OptionInfo?.Vega ?? 0);

        // The label carries the number of summed rows, for example a count of 3 for three data
        // rows.
        _summaryRow.UpdateSummary(summary, $"合计({datas.Count})");

        // 只在合计行缺失或不是最后一行时重新放置一次，避免每次刷新都做 Remove/Add。
        if (_filteredPositions.Count > 0
            && ReferenceEquals(_filteredPositions[^1], _summaryRow))
        {
            // The totals row is already last, so the collection is left untouched and no extra
            // remove and add notifications reach the grid.
            return;
        }

        // Removes every occurrence of the totals row, which also clears any duplicate, before
        // appending a single copy at the end.
        for (int i = _filteredPositions.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(_filteredPositions[i], _summaryRow))
            {
                _filteredPositions.RemoveAt(i);
            }
        }

        _filteredPositions.Add(_summaryRow);
    }

    /// <summary>
    /// 刷新持仓数据：请求当前账户的持仓后切回 UI 线程更新表格。
    /// </summary>
    public override async Task RefreshAsync()
    {
        try
        {
            // Without a selected account there is nothing to request, so the call returns without
            // touching the grid.
            if (CurrentAccount == null)
            {
                return;
            }

            await SafeRefresh(this, async () =>
            {
                // 请求持仓数据
                await this.Trade.PositionDataCenter.Request(CurrentAccount, "manual-refresh", _currentProductFilter == ProductClass.Combine);

                // Reads the positions back from the data center after the request completes, using
                // the same account that was requested.
                var positions = this.Trade.PositionDataCenter.Get(CurrentAccount);

                // Refresh changes collections bound to the grid, so it is marshalled to the UI
                // thread; awaiting it keeps SafeRefresh waiting until the table has been updated.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Refresh(positions);
                });
            });
        }
        catch (Exception ex)
        {
            // Failures outside SafeRefresh, including the account check, are logged with the full
            // exception instead of escaping to the caller.
            LogHelper.Trade.LogError("PositionWidget.RefreshAsync top-level error: " + ex);
        }
    }

    /// <summary>
    /// 开始行情推送 - 不需要
    /// </summary>
    public override void StartDataFeed()
    { }

    /// <summary>
    /// 停止行情推送 - 不需要
    /// </summary>
    public override void StopDataFeed()
    { }
}

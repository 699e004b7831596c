/*
 * Dataset route identifiers made of dotted segments: asset class first, then dataset, then
 * variant.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class MarketDatasetRoutes
{
    /// <summary>
    /// Equity capital flow has a snapshot route and a history route.
    /// </summary>
    public const string EquityCapitalFlowSnapshot = "equity.capital-flow.snapshot";
    public const string EquityCapitalFlowHistory = "equity.capital-flow.history";
    /// <summary>
    /// Four equity financials routes share the equity.financials prefix.
    /// </summary>
    public const string EquityBalanceSheet = "equity.financials.balance-sheet";
    public const string EquityCashFlowStatement = "equity.financials.cash-flow";
    public const string EquityIncomeStatement = "equity.financials.income";
    public const string EquityFinancialIndicators = "equity.financials.indicators";
    public const string EquityValuationSnapshot = "equity.valuation.snapshot";
    public const string EquityPriceSnapshot = "equity.price.snapshot";
    /// <summary>
    /// Equity prices split into snapshot and history, whereas futures and option prices split into
    /// daily and intraday.
    /// </summary>
    public const string EquityPriceHistory = "equity.price.history";
    /// <summary>
    /// Fund routes have two segments and no variant.
    /// </summary>
    public const string FundProfile = "fund.profile";
    public const string FundNav = "fund.nav";
    public const string FundReturns = "fund.returns";
    public const string FundDrawdowns = "fund.drawdowns";
    /// <summary>
    /// Futures and option routes mirror each other: varieties, contract, daily prices and intraday
    /// prices.
    /// </summary>
    public const string FuturesVarieties = "futures.varieties";
    public const string FuturesContract = "futures.contract";
    public const string FuturesDailyPrices = "futures.price.daily";
    public const string FuturesIntradayPrices = "futures.price.intraday";
    public const string OptionVarieties = "option.varieties";
    public const string OptionContract = "option.contract";
    public const string OptionDailyPrices = "option.price.daily";
    public const string OptionIntradayPrices = "option.price.intraday";
    /// <summary>
    /// Instrument search is not tied to an asset class.
    /// </summary>
    public const string InstrumentSearch = "instrument.search";
}

namespace GalvaRia.Model.StockAnalysis;

/// <summary>
/// 持有该股票的基金样本。
/// </summary>
public sealed record StockHoldingFund(
	string Code,
	string Name,
	bool ExchangeTraded,
	decimal? ChangePercent,
	decimal? HoldingChangePercent,
	decimal? FundScalePercent);

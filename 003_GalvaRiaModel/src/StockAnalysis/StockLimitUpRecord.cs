namespace GalvaRia.Model.StockAnalysis;

/// <summary>
/// 单日涨停记录。
/// </summary>
public sealed record StockLimitUpRecord(
	DateOnly Date,
	string CloseDescription,
	string Reason);

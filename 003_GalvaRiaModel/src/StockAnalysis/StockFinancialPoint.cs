namespace GalvaRia.Model.StockAnalysis;

/// <summary>
/// 财务序列中的单点数据。
/// </summary>
public sealed record StockFinancialPoint(
	DateOnly ReportDate,
	double Value,
	double? YearOverYearPercent);


namespace GalvaRia.Model.StockAnalysis;

/// <summary>
/// 财务期数据的结构化表示。
/// </summary>
public sealed record StockFinancialPeriod(
	DateOnly ReportDate,
	IReadOnlyDictionary<QuoteField, double> Values);

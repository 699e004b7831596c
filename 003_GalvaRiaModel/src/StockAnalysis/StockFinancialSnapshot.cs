namespace GalvaRia.Model.StockAnalysis;

/// <summary>
/// 某一期的主要财务数据快照。
/// </summary>
public sealed record StockFinancialSnapshot(
	DateOnly? ReportDate,
	IReadOnlyList<StockFinancialMetric> Metrics);

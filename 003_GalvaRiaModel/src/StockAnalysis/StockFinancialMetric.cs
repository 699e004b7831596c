namespace GalvaRia.Model.StockAnalysis;

/// <summary>
/// 指标卡数据。
/// </summary>
public sealed record StockFinancialMetric(string Name, decimal? Value, string Unit);

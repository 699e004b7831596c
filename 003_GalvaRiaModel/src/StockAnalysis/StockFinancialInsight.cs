namespace GalvaRia.Model.StockAnalysis;

/// <summary>
/// 第三方主营数据亮点。
/// </summary>
public sealed record StockFinancialInsight(string Module, string Category, string Value);

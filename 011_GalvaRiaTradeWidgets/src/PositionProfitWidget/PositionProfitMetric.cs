/*
 * Selects among three position figures: profit amount, profit ratio and current balance.
 */
namespace GalvaRia.Trade.Widgets.PositionProfitWidget;

public enum PositionProfitMetric
{
    ProfitAmount,
    ProfitRatio,
    CurrentBalance
}

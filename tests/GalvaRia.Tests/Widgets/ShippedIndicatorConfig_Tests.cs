/*
 * Loads every built-in indicator that the chart runtime supports and runs each one through a new
 * engine over 40 synthetic candles. Each must initialize and return at least one valid line.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Chart;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class ShippedIndicatorConfig_Tests
{
    [Fact]
    public void EveryShippedFormulaParsesAndRunsThroughTheEngine()
    {
        // The program's shipped config/mylanguage-system-func/indicator-config.json, as the charts read it.
        var models = IndicatorConfig.GetBuiltInIndicatorCache().Where(model => model.IsChartRuntimeSupported).ToList();
        // Without this check, an empty list would let the loop pass without testing anything.
        Assert.Contains(models, model => model.Name == "MACD");
        // The modulo terms make the values repeat in short cycles over the 40 days, so each
        // formula gets changing input.
        var candles = Enumerable.Range(0, 40)
            .Select(i => new CandleItem(new DateTime(2026, 1, 1).AddDays(i), 10 + i % 7, 12 + i % 5, 9 - i % 3, 10 + i % 4, 100 + i, 50 + i))
            .ToList();
        foreach (var model in models)
        {
            using var engine = new FormulaEngine();
            Assert.True(engine.Initialize(model), $"{model.Name}: {engine.LastInitializationError}");
            var result = engine.Recalculate(candles);
            Assert.True(result.IsValid && result.Lines.Count > 0, $"{model.Name}: {result.ErrorMessage}");
        }
    }
}

/*
 * Runs formula indicators through FormulaEngine and through the editor's validation service. Run
 * initializes an engine with source code and a JSON parameter list, recalculates over the candles
 * and returns the result. It fails with the engine's own error text at either step. The tests then
 * compare each named output line, with parameters given once as a bare array and once as an object
 * under an ALL key.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.IndicatorEditor;
using Xunit;

namespace GalvaRia.Tests.Widgets;

/// <summary>
/// Formula indicators run through the script engine the programs ship (libAnyCookerVMCore).
/// </summary>
public class FormulaEngine_Tests
{
    /// <summary>
    /// Closes 10, 11, 12, 13. MA(CLOSE,3) is NaN for two bars, then (10+11+12)/3 = 11 and 12.
    /// MACD with SHORT 2, LONG 3, MID 2: EMA2 = (2C + Y')/3 gives 10, 32/3, 104/9, 338/27;
    /// EMA3 = (2C + 2Y')/4 gives 10, 21/2, 45/4, 97/8; DIF is their difference, DEA = EMA2 of DIF,
    /// MACD = (DIF - DEA) * 2.
    /// </summary>
    [Fact]
    public void ComputesMaAndMacdFromTheModelsParams()
    {
        // Each candle's open and close equal the close, with the high one above and the low one
        // below, so the closes alone drive these formulas.
        var candles = new[] { 10d, 11, 12, 13 }
            .Select((close, i) => new CandleItem(new DateTime(2026, 1, 5).AddDays(i), close, close + 1, close - 1, close, 100))
            .ToList();

        var ma = Run(candles, "MA3:MA(CLOSE,N);", """[{"param_name":"N","default":3,"low":1,"high":100}]""");
        Assert.Equal("MA3", ma.Lines[0].Name);
        // Plain equality works with the NaN entries because double.Equals counts NaN as equal to
        // NaN.
        Assert.Equal(new[] { double.NaN, double.NaN, 11, 12 }, ma.Lines[0].Values);

        var macd = Run(candles, "DIF:EMA(CLOSE,SHORT)-EMA(CLOSE,LONG);\nDEA:EMA(DIF,MID);\nMACD:(DIF-DEA)*2,COLORSTICK;",
            """{"ALL":[{"param_name":"SHORT","default":2},{"param_name":"LONG","default":3},{"param_name":"MID","default":2}]}""");
        Assert.Equal(new[] { "DIF", "DEA", "MACD" }, macd.Lines.Select(line => line.Name));
        // DIF at bar 2 is 32/3 - 21/2 = 1/6, and at bar 3 it is 104/9 - 45/4 = 11/36.
        AssertClose([0, 1.0 / 6, 11.0 / 36, 85.0 / 216], macd.Lines[0].Values);
        // DEA at bar 1 is (2·1/6 + 0)/3 = 1/9, and at bar 2 it is (2·11/36 + 1/9)/3 = 13/54.
        AssertClose([0, 1.0 / 9, 13.0 / 54, 37.0 / 108], macd.Lines[1].Values);
        // MACD at bar 1 is (1/6 - 1/9) * 2 = 1/9.
        AssertClose([0, 1.0 / 9, 7.0 / 54, 11.0 / 108], macd.Lines[2].Values);
    }

    [Fact]
    public async Task EditorCheckReportsTheParseErrorsLine()
    {
        var passed = await IndicatorEditorValidationService.ValidateAsync(new IndicatorModel { SourceCode = "MA5:MA(CLOSE,5);" });
        Assert.True(passed.Succeeded, passed.Message);

        // The unknown function FOO sits on the second source line, so ErrorLine counts from 1.
        var failed = await IndicatorEditorValidationService.ValidateAsync(new IndicatorModel { SourceCode = "MA5:MA(CLOSE,5);\nX:FOO(1);" });
        Assert.False(failed.Succeeded);
        Assert.Equal(2, failed.ErrorLine);
        Assert.Contains("FOO", failed.Message);
    }

    private static FormulaResult Run(List<CandleItem> candles, string source, string parameters)
    {
        using var engine = new FormulaEngine();
        // LastInitializationError is shown only when Initialize returns false.
        Assert.True(engine.Initialize(new IndicatorModel { SourceCode = source, Params = parameters }), engine.LastInitializationError);
        var result = engine.Recalculate(candles);
        Assert.True(result.IsValid, result.ErrorMessage);
        return result;
    }

    private static void AssertClose(double[] expected, double[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        // Each value must match within 1e-9, which allows for floating-point error in the
        // fractions.
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 1e-9);
    }
}

/*
 * Checks the score-formula evaluator of MarketCapabilityMath, invoked through reflection, on three
 * cases: unary negation of a key, division followed by multiplication, and parentheses.
 */
using Xunit;

namespace GalvaRia.Tests.Capabilities;

public class MarketCapabilityMathTests
{
    private static double Score(string formula, Dictionary<string, object?> values) =>
        (double)typeof(GalvaRia.Capabilities.CapabilityRegistry).Assembly
            .GetType("GalvaRia.Capabilities.Market.MarketCapabilityMath")!
            .GetMethod("EvaluateScoreFormula")!
            .Invoke(null, [formula, values])!;

    [Fact]
    public void ScoreFormulaNegatesKeysAndKeepsGroupsAndDivisionBeforeMultiplication()
    {
        var values = new Dictionary<string, object?> { ["pe"] = 20.0, ["roe"] = 10.0 };

        Assert.Equal(-20, Score("-pe", values));
        // Evaluated left to right, 10/20*12 = 0.5*12 = 6. Multiplying first would give 10/240
        // instead.
        Assert.Equal(6, Score("roe/pe*12", values));
        // The group is computed first: (20*10)/4 = 200/4 = 50.
        Assert.Equal(50, Score("(pe*roe)/4", values));
    }
}

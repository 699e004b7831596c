using GalvaRia.Business.DiyArbitrage;
using Xunit;

namespace GalvaRia.Tests.Business;

public class ExpressionParseTests
{
    // A stored prefix formula is shown as infix and parsed back when saved, so the round trip must
    // give the same formula.
    private static string RoundTrip(string prefix)
    {
        var result = new List<string>();
        ExpressionParse.GetPrefixOrder(ExpressionParse.ParseExpressionByInfix(ExpressionParse.PrefixToInfix(prefix.Split(',').ToList())!), result);
        return string.Join(',', result);
    }

    [Fact]
    public void PrefixFormulaKeepsItsGroupingThroughTheInfixForm()
    {
        Assert.Equal("/,A,*,B,C", RoundTrip("/,A,*,B,C"));
        Assert.Equal("*,+,*,+,A,B,C,D,E", RoundTrip("*,+,*,+,A,B,C,D,E"));
        Assert.Equal("-,A,-,B,C", RoundTrip("-,A,-,B,C"));
    }
}

/*
 * Checks that the settlement payload parser turns a segment whose value array is empty into an
 * empty section, not a row. The parser is reached through reflection on its non-public static
 * Parse method.
 */
using System.Text.Json.Nodes;
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.Business;

public class SettlementPayloadParserTests
{
    /// <summary>
    /// Finds the parser type in the assembly that holds ExpressionParse. It invokes the static
    /// non-public Parse with the payload text and CounterType.CTP, then reads the Sections property
    /// from whatever object Parse returns.
    /// </summary>
    private static Dictionary<string, JsonArray> ParseSections(string luaResult)
    {
        var parsed = typeof(GalvaRia.Business.DiyArbitrage.ExpressionParse).Assembly
            .GetType("GalvaRia.Business.AccountAnalysis.SettlementPayloadParser")!
            .GetMethod("Parse", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, [luaResult, CounterType.CTP])!;
        return (Dictionary<string, JsonArray>)parsed.GetType().GetProperty("Sections")!.GetValue(parsed)!;
    }

    [Fact]
    public void ADayWithoutTradesAddsNoTradeRow()
    {
        var sections = ParseSections("""
            [{"segment":"交易结算单","attr":["客户名称","日期"],"val":["张三","20240102"]},
             {"segment":"成交记录","attr":["合约","买卖"],"val":[]}]
            """);

        // The indexer throws if the cjjl key is missing, so this checks two things: the section
        // exists, and its empty val array produced no row.
        Assert.Empty(sections["cjjl"]);
    }
}

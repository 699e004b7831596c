using System.Reflection;
using System.Text.Json.Nodes;
using GalvaRia.Widgets.Chart;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class IndicatorCloudParameterSyncService_Tests
{
    /// <summary>
    /// Line styles stored in the {"ALL":[...]} shape go into the period slice sent on save.
    /// </summary>
    [Fact]
    public void PeriodSliceTakesLineStylesGivenUnderAll()
    {
        var buildPeriodNode = typeof(IndicatorCloudParameterSyncService)
            .GetMethod("BuildPeriodNode", BindingFlags.NonPublic | BindingFlags.Static)!;

        var node = (JsonObject)buildPeriodNode.Invoke(null, ["[]", """{"ALL":[{"color":"red"}]}"""])!;

        Assert.Equal("red", node["line_styles"]![0]!["color"]!.GetValue<string>());
    }
}

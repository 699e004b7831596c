/*
 * Serializes a drawing line config with System.Text.Json, reads it back, and checks that an entry
 * in its ExtraAttributes dictionary survives the round trip.
 */
using System.Text.Json;
using GalvaRia.Widgets.Component.Chart.Drawing.Persistence;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class DrawLineCustomConfigTests
{
    [Fact]
    public void ExtraAttributesSurviveAJsonRoundTrip()
    {
        var config = new DrawLineCustomConfig { Index = 1, Scale = 0.618 };
        config.ExtraAttributes["Width"] = "2";

        var loaded = JsonSerializer.Deserialize<DrawLineCustomConfig>(JsonSerializer.Serialize(config))!;

        Assert.Equal("2", loaded.ExtraAttributes["Width"]);
    }
}

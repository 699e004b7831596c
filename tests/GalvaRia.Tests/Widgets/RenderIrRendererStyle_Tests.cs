using System.Reflection;
using System.Text.Json;
using GalvaRia.Widgets.Chart;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class RenderIrRendererStyle_Tests
{
    [Fact]
    public void NumericStyleIdCountsAsLineStyleContext()
    {
        var hasContext = typeof(RenderIrRenderer).GetMethod("HasRenderIrLineStyleContext", BindingFlags.NonPublic | BindingFlags.Static)!;
        using var drawing = JsonDocument.Parse("{\"styleId\":3}");

        // A numeric style id is read like the other styleId reads, not thrown on.
        Assert.True((bool)hasContext.Invoke(null, [drawing.RootElement])!);
    }
}

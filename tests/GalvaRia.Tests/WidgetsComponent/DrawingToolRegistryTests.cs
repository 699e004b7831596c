/*
 * Checks the drawing tool catalog both ways: each registered tool reports the type it is keyed
 * under, and each type listed in a catalog group resolves to a tool of that type.
 */
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.UI;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class DrawingToolRegistryTests
{
    [Fact]
    public void EveryCatalogToolHasARegisteredToolOfItsOwnType()
    {
        foreach (var (type, tool) in DrawingToolRegistry.All)
            Assert.Equal(type, tool.ToolType);

        foreach (var (_, tools) in DrawingToolGroupCatalog.AllToolGroups)
        foreach (var (type, _) in tools)
            Assert.Equal(type, DrawingToolRegistry.Get(type)?.ToolType);
    }
}

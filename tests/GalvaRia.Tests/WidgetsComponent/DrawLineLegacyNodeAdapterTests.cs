/*
 * Exports a golden section drawing to its legacy XML form. It checks that a level's CustomConfig
 * element carries the level's current price and label, not the older values kept in
 * ExtraAttributes.
 */
using System.Xml.Linq;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Persistence;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class DrawLineLegacyNodeAdapterTests
{
    [Fact]
    public void SavedLevelCarriesItsCurrentPriceAndLabel()
    {
        var item = new DrawingItem { ToolType = DrawingToolType.GoldenSectionLine, MultiLines = new MultiLineConfig() };
        var start = new DateTime(2026, 1, 5, 9, 0, 0);
        item.KeyPoints.Add(new DrawingAnchor(0, start, 100));
        item.KeyPoints.Add(new DrawingAnchor(5, start.AddMinutes(5), 110));
        // "old" stands for the label loaded from the file before the user edited it.
        var level = new MultiLineItem { Index = 1, Value = 0.5, Price = 105, Label = "new" };
        // This extra attribute has the same name as an exported one, and the export must let the
        // Label property win over it.
        level.ExtraAttributes["Content"] = "old";
        item.MultiLines.Lines.Add(level);

        var config = XElement.Parse(DrawLineLegacyNodeAdapter.ExportLineXmlData(item)).Element("CustomConfig")!;

        Assert.Equal("105", (string?)config.Attribute("Price"));
        Assert.Equal("new", (string?)config.Attribute("Content"));
    }
}

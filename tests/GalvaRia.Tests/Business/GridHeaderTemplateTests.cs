using System.Xml.Linq;
using GalvaRia.Business.Managers;
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.ServiceBase.MarketData;
using Xunit;

namespace GalvaRia.Tests.Business;

public class GridHeaderTemplateTests
{
    /// <summary>
    /// The template shipped beside the program loads through the scheme manager: every scheme names
    /// a board (the manager skips others silently) and keeps all its columns, and a futures grid's
    /// board (index_futures edits the futures_stock_type scheme) gets the futures columns.
    /// </summary>
    [Fact]
    public async Task ShippedTemplate_givesEachBoardItsColumns()
    {
        var manager = GridHeaderSchemeManager.Instance;
        await manager.InitConfigAsync();

        foreach (var scheme in XDocument.Load(AppPaths.GetGridTemplatePath()).Root!.Element("comm_scheme")!.Elements())
        {
            Assert.True(Enum.TryParse(scheme.Attribute("name")!.Value, out board_type board), scheme.Attribute("name")!.Value);
            Assert.Equal(scheme.Elements().Select(item => int.Parse(item.Attribute("id")!.Value)),
                manager.GetSystemItemsDefs(board).Select(definition => definition.id));
        }

        var futures = manager.GetSystemItemsDefs(manager.GetEditHeaderBoardType(board_type.index_futures));
        Assert.Contains(futures, definition => definition.id == (int)QuoteFields.position.FieldID && definition.name == "持仓量");

        // The 港股, 美股, 英股 and 外汇 grids edit their own schemes.
        foreach (var board in new[] { board_type.hk_stock_type, board_type.union_usa, board_type.union_uk, board_type.foreign_exchange_type })
            Assert.NotEmpty(manager.GetSystemItemsDefs(manager.GetEditHeaderBoardType(board)));
    }
}

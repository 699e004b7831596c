/*
 * Layout module for the security grid. It uses a config left in the agent module's per-thread
 * slot, consuming it, and otherwise falls back to a fixed default. Both paths go through the agent
 * module's builder, so an unknown grid type still yields a placeholder.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

/// <summary>
/// 证券行情表格布局模块。
/// </summary>
public sealed class SecurityPaintGridModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.SecurityPaintGrid;

    public override Widget CreateWidget()
    {
        return SecurityPaintGridAgentModule.CreateConfiguredGrid(
            SecurityPaintGridAgentModule.TakeConfiguredConfig() ?? CreateDefaultConfig());
    }

    /// <summary>
    /// The default shows the da_shang_futures block and board, sorted descending by full code, with
    /// column settings enabled.
    /// </summary>
    internal static SecurityGridConfigModel CreateDefaultConfig()
    {
        return new SecurityGridConfigModel
        {
            ReqBlock = Blocks.da_shang_futures,
            IsSupportOrderMenuItem = true,
            BoardType = Business.SecurityGrid.Definitions.board_type.da_shang_futures,
            SortField = QuoteFields.full_code,
            SortOrder = GalvaRia.Model.SortOrder.Descending,
            GridDisplayName = "大商所",
            IsSupportColumnSet = true
        };
    }
}

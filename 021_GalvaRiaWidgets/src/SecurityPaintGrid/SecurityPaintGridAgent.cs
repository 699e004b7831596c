/*
 * Builds a grid widget for each of three PaintGridType values and returns null for any other
 * value, so callers must check the result before using it.
 */
using CommunityToolkit.Mvvm.Messaging;

using GalvaRia.Interface.SecurityPaintGrid;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 行情表格 Widget 工厂。
    /// </summary>
    public class SecurityPaintGridAgent : IPaintGridAgent
    {
        public ISecurityGrid CreateSecurityPaintGrid(PaintGridType paintGridType)
        {
            switch (paintGridType)
            {
                case PaintGridType.SecurityPaintGridBase:
                    return new SecurityPaintGridBaseWidget();
                case PaintGridType.SecurityPaintGridOptionRank:
                    return new OptionRankSecurityGridWidget();
                case PaintGridType.SecurityPaintGridOptionWatch:
                    return new OptionWatchSecurityGridWidget();
                default:
                    return null;
            }
        }
    }
}

/*
 * Holds the current security grid config as a settable property.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;
/// <summary>
/// 承载证券网格配置事件的接口
/// </summary>
public interface IPaintGridBusinessConfig
{
    public PaintGridConfig CurrentSecurityGridConfig { get; set; }
}

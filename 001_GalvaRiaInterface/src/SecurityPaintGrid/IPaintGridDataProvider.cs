/*
 * Gives a grid component access to the grid's outer data provider and to the grid itself.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 此接口已经将数据相关的操作分离出去,将自己的依赖减少到一个
/// </summary>
public interface IPaintGridDataProvider
{
    public IPaintGridOuterDataProvider DataProvider { get; set; }

    public ISecurityGrid SecurityGrid { get; set; }
}

/*
 * Lists the grid's function component kinds; IPaintGridFunction reports one through ComponentType,
 * and the component agent builds functions from collections of these values.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 添加类型是需要完成下面的动作
/// 1 修改PaintGridBusinessConfig, 为某种类型的Grid增加类型
/// 2 修改SecurityGridNew代码实现自动生成这种类型
/// 3 分配此类型一个固定值
/// </summary>
public enum PaintGridComponentType
{
    /// <summary>
    /// No member sets a value, so each equals its position from zero, and inserting one shifts
    /// every later number.
    /// </summary>
    BelongsBlock,
    JoinFavourite,
    RemoveFavourite,
    RemoveFromBlock,
    ReplaceSecurity,
    SetBottom,
    SetTop,
    Sticky,
    Mark,
    MultiStockPage,
    RequestSecurities,
    LocateSecurity,
    GoToQuotationPage,
    SecuritiesSort,
    SecurityNameToolTip,
    ColumnHeaderSetting,
    LastRowAdd,
    /// <summary>
    /// 买卖列的点击策略：双击赋值价格或成交量，或者点击弹出价格/成交量
    /// </summary>
    BidAskColumnClickStrategy,
    WatchListFilter,
    ColumnSortRestore,
    CellNameExtraIcon,
    SmallWindowScrollMenuItem,
}

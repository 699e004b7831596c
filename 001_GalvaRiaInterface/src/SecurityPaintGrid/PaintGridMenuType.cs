namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 添加类型是需要完成下面的动作
/// 1 修改PaintGridBusinessConfig, 为某种类型的Grid增加类型
/// 2 修改SecurityGridNew代码实现自动生成这种类型
/// 3 分配此类型一个固定值
/// </summary>
public enum PaintGridMenuType
{
    /// <summary>
    /// Implicit values follow member order. Add new menu types at the end.
    /// </summary>
    FutOrder,
    JoinFavourite,
    RemoveFavourite,
    RemoveFromBlock,
    JoinStockBlock,
    ReplaceSecurities,
    SetTop,
    SetBottom,
    BelongBlock,
    CloudWarning,
    MutliStock,
    Mark,
    DeleteDiyArbitrage,
    ModifyDiyArbitrage,
    TradeDiyArbitrage,
    GridScroll,
    HeaderSetting,
    GoToQuotationPage,
    CopyMenu,
    FreeMenu,
    /// <summary>
    /// Trade item of the option rank grid menu (025 MarketPage).
    /// </summary>
    TradeMenuItem,
}

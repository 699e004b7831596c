namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 右键菜单类型
    /// </summary>
    public enum PaintGridMenuType
    {
        /// <summary>
        /// 期货下单
        /// </summary>
        FutOrder,
        /// <summary>
        /// 加入自选
        /// </summary>
        JoinFavourite,
        /// <summary>
        /// 从自选移除
        /// </summary>
        RemoveFavourite,
        /// <summary>
        /// 从板块移除
        /// </summary>
        RemoveFromBlock,
        /// <summary>
        /// 加入板块
        /// </summary>
        JoinStockBlock,
        /// <summary>
        /// 替换品种
        /// </summary>
        ReplaceSecurities,
        /// <summary>
        /// 置顶
        /// </summary>
        SetTop,
        /// <summary>
        /// 置底
        /// </summary>
        SetBottom,
        /// <summary>
        /// 隶属板块
        /// </summary>
        BelongBlock,
        /// <summary>
        /// 云警报
        /// </summary>
        CloudWarning,
        /// <summary>
        /// 多合约
        /// </summary>
        MutliStock,
        /// <summary>
        /// 标记
        /// </summary>
        Mark,
        /// <summary>
        /// 删除自定义套利
        /// </summary>
        DeleteDiyArbitrage,
        /// <summary>
        /// 自定义套利
        /// </summary>
        ModifyDiyArbitrage,
        /// <summary>
        /// 自定义套利交易
        /// </summary>
        TradeDiyArbitrage,
        /// <summary>
        /// 切换表格滚动模式
        /// </summary>
        GridScroll,
        /// <summary>
        /// 表头设置
        /// </summary>
        HeaderSetting
    }
}

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情表格功能组件类型
    /// </summary>
    public enum PaintGridComponentType
    {
        /// <summary>
        /// 隶属板块
        /// </summary>
        BelongsBlock,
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
        /// 替换品种
        /// </summary>
        ReplaceSecurity,
        /// <summary>
        /// 置底
        /// </summary>
        SetBottom,
        /// <summary>
        /// 置顶
        /// </summary>
        SetTop,
        /// <summary>
        /// 粘附窗口
        /// </summary>
        Sticky,
        /// <summary>
        /// 标记
        /// </summary>
        Mark,
        /// <summary>
        /// 多合约页
        /// </summary>
        MultiStockPage,
        /// <summary>
        /// 请求品种
        /// </summary>
        RequestSecurities,
        /// <summary>
        /// 定位品种
        /// </summary>
        LocateSecurity,
        /// <summary>
        /// 跳转报价详情页
        /// </summary>
        GoToQuotationPage,
        /// <summary>
        /// 品种排序
        /// </summary>
        SecuritiesSort,
        /// <summary>
        /// 品种名称提示
        /// </summary>
        SecurityNameToolTip,
        /// <summary>
        /// 表头设置
        /// </summary>
        ColumnHeaderSetting,
        /// <summary>
        /// 末行添加
        /// </summary>
        LastRowAdd,
        /// <summary>
        /// 买卖价列点击策略
        /// </summary>
        BidAskColumnClickStrategy,
        /// <summary>
        /// 自选筛选
        /// </summary>
        WatchListFilter,
        /// <summary>
        /// 列排序恢复
        /// </summary>
        ColumnSortRestore,
        /// <summary>
        /// 名称列额外图标
        /// </summary>
        CellNameExtraIcon,
        /// <summary>
        /// 迷你走势
        /// </summary>
        MiniTrend,
        /// <summary>
        /// 小窗口滚动菜单项
        /// </summary>
        SmallWindowScrollMenuItem,
        /// <summary>
        /// 空白处右键
        /// </summary>
        RButtonUpWhiteSpaceComponent,
        WideSecurityNameCell,
    }
}

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情表格类型
    /// </summary>
    public enum PaintGridType
    {
        /// <summary>
        /// 行情表格基础类型，仅显示BlockInfo中ListType指定的列
        /// </summary>
        SecurityPaintGridBase = 0,
        /// <summary>
        /// 期权表格类型(期权页面)
        /// </summary>
        SecurityPaintGridOptionPage = 1,
        /// <summary>
        /// 期权表格类型(期权价格页排序页面，常规排序)
        /// </summary>
        SecurityPaintGridOptionRank = 2,
        /// <summary>
        /// 期权表格类型(期权价格页自选页面, 不做特殊处理)
        /// </summary>
        SecurityPaintGridOptionWatch = 3
    }
}

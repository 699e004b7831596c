namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 提供数据访问的中介
    /// </summary>
    public interface IPaintGridDataProvider
    {
        /// <summary>
        /// 数据提供者
        /// </summary>
        IPaintGridOuterDataProvider DataProvider { get; set; }

        /// <summary>
        /// 行情列表表格接口
        /// </summary>
        ISecurityGrid SecurityGrid { get; set; }
    }
}

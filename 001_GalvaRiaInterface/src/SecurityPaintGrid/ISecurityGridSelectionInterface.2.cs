using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情表格选择行接口
    /// </summary>
    public interface ISecurityGridSelectionInterface
    {
        /// <summary>
        /// 是否自动选中第一个品种
        /// </summary>
        bool AutoSelectedFirstSecurity { get; set; }
        /// <summary>
        /// 是否只有一次变成自动选中
        /// </summary>
        bool AutoSelectedOnlyOnce { get; set; }
        /// <summary>
        /// 改变了选中品种的事件
        /// </summary>
        event EventHandler SecuritySelectionChanged;

        /// <summary>
        /// 所有被选中的交易品种
        /// </summary>
        List<Security> SelectedSecurities { get; }
        /// <summary>
        /// 设置被选中的品种
        /// </summary>
        /// <param name="security">被选中的交易品种</param>
        /// <param name="index">交易品种所在的下标，自动计算，传-1即可</param>
        void SetSelectedSecurity(Security security, int index = -1);
        /// <summary>
        /// 取消选择
        /// </summary>
        void ClearSelection();
    }
}

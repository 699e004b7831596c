using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 右键菜单项一定要实现这个接口
    /// </summary>
    public interface IPaintGridMenuItem
    {
        /// <summary>
        /// 菜单标题
        /// </summary>
        string HeaderTextKey { get; set; }
        /// <summary>
        /// 右键点击
        /// </summary>
        /// <param name="selectedSecurities">点击时，选中的交易品种</param>
        /// <param name="block">板块</param>
        /// <param name="isInHeaderArea">是否在表头，表头的右键点击触发不同于数据区域</param>
        void OnSecurityGridMenuOpening(List<Security> selectedSecurities,
                                       Block block,
                                       bool isInHeaderArea);
    }
}

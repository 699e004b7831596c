using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情表格组件代理接口
    /// </summary>
    public interface IPaintGridComponentAgent
    {
        /// <summary>
        /// 右键菜单类型集合
        /// </summary>
        List<PaintGridMenuType> DefaultMenuList { get; set; }
        /// <summary>
        /// 组件类型集合
        /// </summary>
        List<PaintGridComponentType> DefaultComponentList { get; set; }
        /// <summary>
        /// 绑定右键菜单
        /// </summary>
        /// <param name="paintGrid">行情表格页面</param>
        /// <param name="menuList">右键菜单</param>
        void BindSecurityGridContextMenu(ISecurityGrid paintGrid, List<PaintGridMenuType> menuList);
        /// <summary>
        /// 绑定只留自选右键菜单
        /// </summary>
        /// <param name="paintGrid">行情表格页面</param>
        void BindWatchListOnlyContextMenu(ISecurityGrid paintGrid);
        /// <summary>
        /// 绑定只留自选和标记右键菜单
        /// </summary>
        /// <param name="paintGrid">行情表格页面</param>
        void BindWatchListAndMarkContextMenu(ISecurityGrid paintGrid);
        /// <summary>
        /// 初始化组件功能
        /// </summary>
        /// <param name="listType">组件类型集合</param>
        /// <param name="componentParam">组件类型对应的组件参数</param>
        /// <param name="functionList">功能组件集合</param>
        void InitGridFunctionByType(IEnumerable<PaintGridComponentType> listType,
                                     Dictionary<PaintGridComponentType, GridComponentBaseParams> componentParam,
                                     ref List<IPaintGridFunction> functionList);
        /// <summary>
        /// 注册功能组件
        /// </summary>
        void RegisterFunctions(ISecurityGrid paintGrid, List<IPaintGridFunction> functionList);
    }
}

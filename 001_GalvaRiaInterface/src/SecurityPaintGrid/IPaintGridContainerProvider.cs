namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 功能组件向外部容器发起特定请求
    /// </summary>
    public interface IPaintGridContainerProvider
    {
        /// <summary>
        /// 组件的显示容器
        /// </summary>
        IPaintGridContainer Containers { get; set; }
    }
}

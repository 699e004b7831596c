namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 品类联动参数
    /// </summary>
    public class ProductClassLinkageParam:DiyGroupLinkageParam
    {
        /// <summary>
        /// 当前选中的代码类型
        /// </summary>
        public string ProductClass { get; set; } = string.Empty;
    }
}

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// DIY 五等分面板中小面板的排列分组类型。
    /// </summary>
    public enum WidgetGroupType
    {
        /// <summary>标准五等分小面板</summary>
        DefaultType = 0,

        /// <summary>多叉树的内部面板组</summary>
        InnerGroup = 1,

        None,
        Group,
        Ternary,
    }
}

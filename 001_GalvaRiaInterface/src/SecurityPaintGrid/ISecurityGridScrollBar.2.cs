namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 行情列表的滚动条接口
    /// </summary>
    public interface ISecurityGridScrollBar
    {
        /// <summary>
        /// 左右方向热键是否可用
        /// </summary>
        bool IsLeftRightHotKeyEnable { get; set; }
        /// <summary>
        /// 垂直方向的滚动条是否显示
        /// </summary>
        bool VerticalScrollbarIsVisible { get; set; }
        /// <summary>
        /// 水平滚动条是否显示
        /// </summary>
        bool HorizontalScrollbarIsVisible { get; set; }
        /// <summary>
        /// 设置滚动的最大值
        /// </summary>
        void SetScrollbarMaxValue(int max, bool isHorizontalBar);
        /// <summary>
        /// 设置滚动条的当前值
        /// </summary>
        /// <param name="value">当前值</param>
        /// <param name="isHorizontalBar">是否是横向滚动条</param>
        void SetScrollbarValue(int value, bool isHorizontalBar);
        /// <summary>
        /// 设置宽度偏移
        /// </summary>
        void SetHorizontalOffset(int value);
    }
}

using Avalonia;
using Avalonia.Controls;

namespace GalvaRia.Interface.SecurityPaintGrid
{
    /// <summary>
    /// 组件的显示控件 Base的继承者必须实现这个接口
    /// </summary>
    public interface IPaintGridContainer
    {
        /// <summary>
        /// 绘制区域
        /// </summary>
        Rect DrawingArea { get; set; }

        /// <summary>
        /// 获取冻结列宽度
        /// </summary>
        int FrozonColumnWidth { get; set; }
        /// <summary>
        /// 获取MainGrid
        /// </summary>
        Grid GetMainGrid();

        /// <summary>
        /// 获取rowPresenter 展示控件
        /// </summary>
        Control GetRowsPanel();
    }
}

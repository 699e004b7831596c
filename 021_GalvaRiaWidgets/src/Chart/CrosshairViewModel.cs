using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 十字星可见性模式。
/// </summary>
internal enum CrosshairDisplayMode
{
    /// <summary>
    /// 关闭十字星，不处理鼠标交互。
    /// </summary>
    Disabled,

    /// <summary>
    /// 显示十字星并允许鼠标交互。
    /// </summary>
    Visible,

    /// <summary>
    /// 允许十字星状态存在，但不渲染图形内容。
    /// </summary>
    Hidden
}

/// <summary>
/// 十字游标 ViewModel
/// </summary>
/// <remarks>
/// 管理十字游标的状态。
/// </remarks>
internal sealed partial class CrosshairViewModel : ObservableObject
{
    /// <summary>
    /// 十字星是否启用（非关闭模式）。
    /// </summary>
    public bool IsEnabled => Mode != CrosshairDisplayMode.Disabled;

    /// <summary>
    /// 是否需要绘制十字星图形。
    /// 隐藏模式保留十字星交互流程，只跳过绘制内容。
    /// </summary>
    public bool IsVisible => Mode == CrosshairDisplayMode.Visible;

    /// <summary>
    /// The generator creates the public observable property; IsEnabled and IsVisible are computed
    /// from Mode and raise no change notification of their own.
    /// </summary>
    [ObservableProperty]
    private Point _position;

    [ObservableProperty]
    private CrosshairDisplayMode _mode;

    /// <summary>
    /// Starts at -1, meaning no item is hovered before the pointer has moved over the chart.
    /// </summary>
    [ObservableProperty]
    private int _hoveredIndex = -1;

    [ObservableProperty]
    private bool _isTrackingPointer;

    /// <summary>
    /// 图表临时抑制十字星绘制，但不会清除 Mode。
    /// </summary>
    [ObservableProperty]
    private bool _isDisplaySuppressed;
}

/*
 * Hosts the component toolbox as a fixed-size popup owned by the main window and placed at an
 * offset from an anchor control. Setting an offset, opening the popup or moving the owner calls
 * Reposition, which converts the offset from anchor coordinates to a screen position. Closing only
 * hides the window until DisposeWindow sets the flag that lets a real close through.
 */
using Avalonia;
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

/// <summary>
/// AI 区组件工具箱的弹窗宿主。它保留原有 GalvaRiaWindow 的系统窗口与阴影表现，
/// 但不复用 Win10 可拖拽/全屏状态机；工具箱只按右侧添加区定位并接收 Repeater 内容。
/// </summary>
internal sealed class WorkbenchToolboxWindow : GalvaRiaWindow
{
    private readonly Window _owner;
    private readonly Control _anchor;
    private bool _disposing;
    private double _left;
    private double _top;

    protected override bool AlwaysUseCustomTitleBar => true;
    protected override bool UseTransparentChromeHost => true;

    internal WorkbenchToolboxWindow(Window owner, Control anchor, Control content)
        : base("组件工具箱", content, width: 418, height: 464, canResize: false,
              closeMode: GalvaRiaWindowCloseMode.Dispose)

    {
        _owner = owner;
        _anchor = anchor;
        SetWindowBackgroundKey("Brush.Transparent");
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Keeps the popup at the anchor when the owner window moves; DisposeWindow detaches this
        // handler before the real close.
        owner.PositionChanged += OnOwnerMoved;
        Closing += (_, e) =>
        {
            if (_disposing) return;
            e.Cancel = true;
            Hide();
        };
    }

    internal bool IsOpen
    {
        get => IsVisible;
        set
        {
            if (!value)
            {
                Hide();
                return;
            }

            Reposition();
            // Show(_owner) runs only while hidden, so opening a visible toolbox again just
            // repositions and activates it.
            if (!IsVisible) Show(_owner);
            Activate();
        }
    }

    internal double HorizontalOffset
    {
        set { _left = value; Reposition(); }
    }

    internal double VerticalOffset
    {
        set { _top = value; Reposition(); }
    }

    private void OnOwnerMoved(object? sender, PixelPointEventArgs e) => Reposition();

    private void Reposition()
    {
        var point = _anchor.PointToScreen(new Point(_left, _top));
        Position = point;
    }

    internal void DisposeWindow()
    {
        _disposing = true;
        _owner.PositionChanged -= OnOwnerMoved;
        Close();
    }
}

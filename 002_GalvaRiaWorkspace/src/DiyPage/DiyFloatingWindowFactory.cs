/*
 * Builds floating windows hosted by a DiyPage and picks the screen point where a torn-off window
 * opens. Create sets the initializer properties, then calls InitializeOwnerIntegration, and
 * returns the window without showing it, so the caller must call Show.
 */
using Avalonia.Controls;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 浮动窗口装配工厂
/// </summary>
internal static class DiyFloatingWindowFactory
{
    /// <summary>创建并初始化一个已建立宿主关系的浮动窗口（未 Show）</summary>
    public static DiyFloatingWindow Create(DiyLayoutNode node, Control content, DiyPage ownerPage,
                                           string title, string widgetKey, string widgetTitle)
    {
        // Title 等属性在构造时设置，须先于 InitializeOwnerIntegration 到位。
        var window = new DiyFloatingWindow(node, content)
        {
            Title = title,
            OwnerDiyPage = ownerPage,
            WidgetKey = widgetKey,
            WidgetTitle = widgetTitle
        };
        window.InitializeOwnerIntegration();
        return window;
    }

    /// <summary>父窗口右上角附近的拖离放置坐标（无父窗口时兜底固定坐标）</summary>
    public static Avalonia.PixelPoint GetTearOffPosition(Window? ownerWindow)
    {
        if (ownerWindow is null)
        {
            return new Avalonia.PixelPoint(200, 200);
        }

        // Places the window 450 px left of the owner's right edge and 100 px below its top.
        // Example: an owner at (100, 50) that is 1200 wide gives (850, 150).
        return new Avalonia.PixelPoint(
            ownerWindow.Position.X + (int)ownerWindow.Bounds.Width - 450,
            ownerWindow.Position.Y + 100);
    }
}

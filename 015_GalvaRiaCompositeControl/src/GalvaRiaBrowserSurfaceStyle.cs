namespace GalvaRia.CompositeControl;

/// <summary>
/// Browser 子窗口的外观样式。支持三种固定外观和跟随客户端主题：
/// <list type="bullet">
/// <item><description><see cref="Default"/> 跟随页面 HTML 或业务 bridge 预配置，不覆盖 WebView 外观。</description></item>
/// <item><description><see cref="White"/> 白色背景，深色文字，适用于需要明亮背景的页面。</description></item>
/// <item><description><see cref="Black"/> 黑色背景，浅色文字，适用于暗色主题页面。</description></item>
/// <item><description><see cref="FollowClientTheme"/> 使用业务 bridge 初始化时传入的客户端主题快照，适用于反馈页等需要跟随用户主题的窗口。</description></item>
/// </list>
/// </summary>
public enum GalvaRiaBrowserSurfaceStyle
{
    /// <summary>
    /// Default is 0, so an unset field means no appearance override. Keep the existing numbers when
    /// adding styles.
    /// </summary>
    Default = 0,
    White = 1,
    Black = 2,
    FollowClientTheme = 3,
}

/*
 * Provides a resizable settings dialog with a border: derived windows pass a title, a body control
 * and a size, and the constructor wraps the body in a clipped root border painted from theme
 * brushes. Once that border exists, ApplyThemeTokens is registered so later theme changes repaint
 * its brushes, thickness, corner radius and shadow from metric keys. The window background is
 * transparent, so only the border's rounded, shadowed surface shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 设置工具窗口基类，供股票详情等页面的配置弹窗继承。
/// </summary>
public abstract class SettingsToolWindowBase : Window
{
    /// <summary>
    /// Set only by BuildRoot. ApplyThemeTokens returns early while it is still null.
    /// </summary>
    private Border? _rootBorder;

    /// <summary>
    /// These are initial colours read at build time. The cast throws InvalidCastException if the
    /// theme resource is not a solid-colour brush.
    /// </summary>
    private static Avalonia.Media.Color WindowBackgroundColor =>
        ((ISolidColorBrush)Themes.Brushes["Brush.SurfaceSecondary"]).Color;

    private static Avalonia.Media.Color AccentColor =>
        ((ISolidColorBrush)Themes.Brushes["Brush.TextActive"]).Color;

    protected SettingsToolWindowBase(string title, Control content, double width, double height)
    {
        ThemeMetricAutoBinder.EnableFor(this);

        Width = width;
        Height = height;
        // Caps the minimum at 560×420 but never above the requested size: a width of 800 gives a
        // MinWidth of 560, and a width of 400 gives 400.
        MinWidth = Math.Min(width, 560);
        MinHeight = Math.Min(height, 420);
        CanResize = true;
        Title = title;
        ConfigureWindowChrome();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Avalonia.Media.Brushes.Transparent;
        Content = BuildRoot(content);

        // BuildRoot has already assigned _rootBorder by this point, so the theme callback is bound
        // only after the border it changes exists.
        if (_rootBorder is not null)
        {
            ThemeMetricExtension.BindThemeTokens(_rootBorder, ApplyThemeTokens);
        }
    }

    private Control BuildRoot(Control content)
    {
        _rootBorder = new FxBorder
        {
            Background = new SolidColorBrush(WindowBackgroundColor),
            BorderBrush = new SolidColorBrush(AccentColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = content
        };

        return _rootBorder;
    }

    private void ApplyThemeTokens()
    {
        if (_rootBorder is null)
        {
            return;
        }

        _rootBorder.Background = Themes.Brushes["SurfaceBrush"];
        _rootBorder.BorderBrush = Themes.Brushes["PrimaryBrush"];
        _rootBorder.BorderThickness = new Thickness(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm));
        _rootBorder.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
        _rootBorder.BoxShadow = new BoxShadows(new BoxShadow
        {
            OffsetX = 0,
            OffsetY = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.ShadowSmOffsetY),
            Blur = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.ShadowSmBlur),
            Spread = 0,
            Color = ResourceMap.FindResourceAs<Avalonia.Media.Color>("ShadowSmColor"),
        });
    }

    private void ConfigureWindowChrome()
    {
        ExtendClientAreaToDecorationsHint = false;
        ExtendClientAreaTitleBarHeightHint = -1;
        WindowDecorations = WindowDecorations.Full;
    }
}

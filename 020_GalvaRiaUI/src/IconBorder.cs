/*
 * Draws a bordered, themed frame with one icon centred in it. The static constructor registers
 * change handlers that copy IconKey and IconSize onto the inner icon. The constructor builds that
 * icon, sets its first size, and binds the border to the bordered-icon component theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace GalvaRia.UI;

/// <summary>
/// 带边框的图标容器：按 "avalonia.media.icon.bordered" 组件主题绘制边框与底色，居中显示一个图标。
/// </summary>
public class IconBorder : Border
{
    public static readonly StyledProperty<string> IconKeyProperty =
        AvaloniaProperty.Register<IconBorder, string>(nameof(IconKey), string.Empty);

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<IconBorder, double>(nameof(IconSize), 16d);

    private readonly GalvaRiaIcon _icon;

    static IconBorder()
    {
        // A null key reaches the icon as an empty string.
        IconKeyProperty.Changed.AddClassHandler<IconBorder>((border, e) => border._icon.IconKey = e.NewValue as string ?? string.Empty);
        IconSizeProperty.Changed.AddClassHandler<IconBorder>((border, _) => border.ApplyIconSize());
    }

    public IconBorder()
    {
        _icon = new GalvaRiaIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Child = _icon;
        // The default size of 16 raises no change event, so it is applied here once.
        ApplyIconSize();
        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.MediaIconBordered);
    }

    public string IconKey
    {
        get => GetValue(IconKeyProperty);
        set => SetValue(IconKeyProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    /// <summary>
    /// One value sets both width and height, so the icon is always square.
    /// </summary>
    private void ApplyIconSize()
    {
        _icon.Width = IconSize;
        _icon.Height = IconSize;
    }
}

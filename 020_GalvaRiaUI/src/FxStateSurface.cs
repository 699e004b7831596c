using System;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Shared pieces of the controls that paint their own state surface (FxButton, FxToggleButton):
/// token brush lookup, translucent overlay mixing, and the icon-and-text content they show.
/// </summary>
internal static class FxStateSurface
{
    /// <summary>
    /// The "Component.{key}.{property}.Brush" token of the control's component, or null.
    /// </summary>
    public static IBrush? FindToken(Control control, string? componentKey, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(componentKey))
        {
            return null;
        }

        return control.TryFindResource(FxComponentThemeTokens.BrushKey(componentKey, propertyName), control.ActualThemeVariant, out var value)
            ? value as IBrush
            : null;
    }

    /// <summary>
    /// Lays a translucent solid state colour over a solid base colour; any other pair shows the
    /// state brush alone.
    /// </summary>
    public static IBrush Overlay(IBrush? baseBrush, IBrush overlay)
    {
        if (baseBrush is not ISolidColorBrush bottom || overlay is not ISolidColorBrush top)
        {
            return overlay;
        }

        var topAlpha = top.Color.A / 255d * top.Opacity;
        byte Mix(byte under, byte over) => (byte)Math.Round(over * topAlpha + under * (1 - topAlpha));
        return new SolidColorBrush(Color.FromArgb(
            bottom.Color.A,
            Mix(bottom.Color.R, top.Color.R),
            Mix(bottom.Color.G, top.Color.G),
            Mix(bottom.Color.B, top.Color.B)), bottom.Opacity);
    }
}

/// <summary>
/// Content of an icon button: a leading icon, the text of the content and a trailing icon, each
/// hidden while it has nothing to show.
/// </summary>
internal sealed class FxIconContent
{
    private GalvaRiaIcon? _leadingIcon;
    private GalvaRiaIcon? _trailingIcon;
    private StackPanel? _panel;
    private ContentPresenter? _contentHost;

    /// <summary>Horizontal lays the icons beside the text; vertical stacks them over it.</summary>
    public Orientation Orientation { get; set; } = Orientation.Horizontal;

    public Control Build(object? content)
    {
        // A control given as content leaves the presenter it was shown in last time.
        if (_contentHost is not null)
        {
            _contentHost.Content = null;
        }

        _panel = new StackPanel
        {
            Orientation = Orientation,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _leadingIcon = new GalvaRiaIcon { VerticalAlignment = VerticalAlignment.Center };
        _trailingIcon = new GalvaRiaIcon { VerticalAlignment = VerticalAlignment.Center };
        _panel.Children.Add(_leadingIcon);
        if (content is Control control)
        {
            // The control is shown as it is; it keeps the button as its logical parent.
            _contentHost = new ContentPresenter { Content = control, VerticalAlignment = VerticalAlignment.Center };
            _panel.Children.Add(_contentHost);
        }
        else if (content is not null)
        {
            _panel.Children.Add(new TextBlock
            {
                Text = Convert.ToString(content, System.Globalization.CultureInfo.CurrentCulture),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        _panel.Children.Add(_trailingIcon);
        return _panel;
    }

    public void Refresh(string? leadingKey, string? trailingKey, string? fillColorKey, double size, double gap, bool highlightOnHover)
    {
        if (_panel is not null)
        {
            _panel.Spacing = gap;
        }

        Refresh(_leadingIcon, leadingKey, fillColorKey, size, highlightOnHover);
        Refresh(_trailingIcon, trailingKey, fillColorKey, size, highlightOnHover);
    }

    internal static void Refresh(GalvaRiaIcon? icon, string? iconKey, string? fillColorKey, double size, bool highlightOnHover)
    {
        if (icon is null)
        {
            return;
        }

        icon.IconKey = iconKey ?? string.Empty;
        icon.IsVisible = !string.IsNullOrWhiteSpace(iconKey);
        icon.Width = size;
        icon.Height = size;
        if (string.IsNullOrWhiteSpace(fillColorKey))
        {
            icon.ClearValue(GalvaRiaIcon.FillColorKeyProperty);
        }
        else
        {
            icon.FillColorKey = fillColorKey;
        }

        // Without highlight the hover tone is the fill tone, so the icon keeps its colour.
        if (highlightOnHover)
        {
            icon.ClearValue(GalvaRiaIcon.HoverColorKeyProperty);
        }
        else
        {
            icon.HoverFillResourceKey = icon.FillColorKey;
        }
    }
}

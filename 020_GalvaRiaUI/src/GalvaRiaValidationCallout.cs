/*
 * Shows one line of validation text in a popup placed above its target. The popup is a rounded,
 * bordered bubble of fixed height that holds an optional 16px alert icon and the message, with a
 * small triangle under it pointing down. Changes to Message and ShowIcon reach the inner controls
 * through static class handlers. The constructor calls both refresh methods once, so the default
 * values are applied before any change occurs. The message also sets the popup's automation name
 * and help text.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

public sealed class GalvaRiaValidationCallout : FxPopup
{
    private const double CalloutHeight = 34.0;
    private const double IconSize = 16.0;
    private const double ArrowWidth = 10.0;
    private const double ArrowHeight = 6.0;
    private const double BorderThickness = 1.0;
    /// <summary>
    /// Used for both the bubble background and the arrow fill, so the two read as one shape.
    /// </summary>
    private static readonly string CalloutBackgroundKey =
        FxComponentThemeTokens.BrushKey("avalonia.popup.popover", "background");
    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<GalvaRiaValidationCallout, string?>(nameof(Message));

    public static readonly StyledProperty<bool> ShowIconProperty =
        AvaloniaProperty.Register<GalvaRiaValidationCallout, bool>(nameof(ShowIcon), true);

    private readonly GalvaRiaIcon _icon;
    private readonly FxTextBlock _messageText;

    static GalvaRiaValidationCallout()
    {
        MessageProperty.Changed.AddClassHandler<GalvaRiaValidationCallout>(
            (callout, _) => callout.RefreshMessage());
        ShowIconProperty.Changed.AddClassHandler<GalvaRiaValidationCallout>(
            (callout, _) => callout.RefreshIconVisibility());
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool ShowIcon
    {
        get => GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    public GalvaRiaValidationCallout()
    {
        Placement = PlacementMode.Top;
        // Light dismiss is off, so a click elsewhere does not close the callout; the code that
        // opens it must also close it.
        IsLightDismissEnabled = false;

        // 校验文案图标使用 16px。
        _icon = new GalvaRiaIcon(
            FigmaIconKeys.CommonAlert24,
            "Brush.IconSecondary",
            "Brush.IconSecondary")
        {
            Width = IconSize,
            Height = IconSize,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // 消息区保持单行、动态宽度。
        _messageText = new FxTextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
        };
        _messageText.SetFontSizeKey(FontKeys.Smaller);
        _messageText.SetForegroundKey("Brush.TextPrimary");

        // Centered horizontal row. Because the text neither wraps nor trims, the row widens to fit
        // the whole message instead of cutting it.
        FxStackPanel content = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { _icon, _messageText },
        };
        content.SetSpacingMetric(ComponentMetricKeys.MarginSm);

        // Height stays fixed at 34 whatever the content, with the padding metric applied on all
        // four sides.
        FxBorder bubble = new FxBorder
        {
            Height = CalloutHeight, Child = content
        };
        bubble.SetBackgroundKey(CalloutBackgroundKey);
        bubble.SetBorderBrushKey("Brush.Border12");
        bubble.BorderThickness = new Thickness(BorderThickness);
        bubble.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        bubble.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);

        var arrowCanvas = new FxCanvas { Width = ArrowWidth, Height = ArrowHeight, HorizontalAlignment = HorizontalAlignment.Center };
        // The triangle (0,0)-(10,0)-(5,6) fills the 10x6 canvas, with its point at bottom center
        // aiming at the target below the popup.
        Avalonia.Controls.Shapes.Path arrowPath = new()
        {
            Data = Geometry.Parse("M 0,0 L 10,0 L 5,6 Z"),
            StrokeThickness = BorderThickness
        };
        arrowPath.BindFillBrush(CalloutBackgroundKey);
        // Stroked with the bubble's border brush at the same 1px thickness, so the outline carries
        // on into the arrow.
        arrowPath.BindStrokeBrush("Brush.Border12");
        arrowCanvas.Children.Add(arrowPath);

        // Bubble on top and arrow below, both centered, so the arrow sits under the bubble's
        // horizontal middle.
        FxStackPanel bubbleAndArrow = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { bubble, arrowCanvas },
        };

        Child = bubbleAndArrow;

        // The class handlers fire only when a value changes, so the initial values are pushed
        // here.
        RefreshMessage();
        RefreshIconVisibility();
    }

    private void RefreshMessage()
    {
        // A null message becomes empty text. The help label is set only when the message has
        // visible characters, and is cleared otherwise.
        var message = Message ?? string.Empty;
        _messageText.Text = message;
        AutomationProperties.SetName(this, message);
        AutomationProperties.SetHelpText(
            this,
            string.IsNullOrWhiteSpace(message) ? string.Empty : "输入校验提示");
    }

    private void RefreshIconVisibility()
    {
        _icon.IsVisible = ShowIcon;
    }
}

/*
 * Builds a hidden "New" label on a bordered background that ignores pointer input. Its font size,
 * text color, background, line height and corner radius all come from theme keys and metrics
 * rather than fixed values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Update;

public sealed class UpdateNewBadge : FxBorder
{
    private const double BadgeMinHeight = 18;
    private const double BadgeHorizontalPadding = 6;
    private const double BadgeVerticalPadding = 0;

    public UpdateNewBadge()
    {
        var text = new FxTextBlock
        {
            Text = "New",
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        ((TextBlock)text).SetFontSizeKey(FontKeys.Smallest);
        ((TextBlock)text).SetForegroundKey("Brush.SurfaceButtonOnColor");
        ((TextBlock)text).BindThemeTokens(() =>
        {
            text.LineHeight = Themes.Fonts[LineHeightKeys.Height14];
        }, LineHeightKeys.Height14);

        Child = text;
        MinHeight = BadgeMinHeight;
        // Thickness(6, 0) pads 6 left and right and 0 top and bottom, so the 18 MinHeight with
        // centered text sets the height.
        Padding = new Thickness(BadgeHorizontalPadding, BadgeVerticalPadding);
        VerticalAlignment = VerticalAlignment.Center;
        // Pointer events pass through the badge to whatever lies beneath it.
        IsHitTestVisible = false;
        // The badge stays hidden until a caller sets IsVisible to true.
        IsVisible = false;

        this.SetBackgroundKey("Brush.StatusError100");
        this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusFull);
    }
}

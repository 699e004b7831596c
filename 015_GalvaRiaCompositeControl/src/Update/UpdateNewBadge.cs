/*
 * Builds a small non-interactive pill that reads "New". It starts hidden, and its colors, font
 * size, line height and corner radius are set through theme keys rather than fixed values.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Update;

/// <summary>
/// UpdateNewBadge — sidebar Update 出现的小徽章。
///
/// 用 badge 类视觉：红色徽章 + 「New」短文字。
///
/// 颜色全部用 Theme 资源 key：
///   Background = Brush.StatusError100 (红色系徽章)
///   Foreground = Brush.SurfaceButtonOnColor (白字或对应 on-color)
///   圆角 = ComponentMetric.Radius.Full
/// </summary>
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
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            FontWeight = FontWeight.Medium,
        };
        text.SetFontSizeKey(FontKeys.Smallest);
        text.SetForegroundKey("Brush.SurfaceButtonOnColor");
        text.BindThemeTokens(
            () => text.LineHeight = Themes.Fonts[LineHeightKeys.Height14],
            new[] { LineHeightKeys.Height14 });
        Child = text;
        MinHeight = BadgeMinHeight;
        // The two-value Thickness gives 6 on the left and right and 0 on the top and bottom, so
        // the 18 minimum height sets the pill's height.
        Padding = new Thickness(BadgeHorizontalPadding, BadgeVerticalPadding);
        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
        // With hit testing off, pointer input passes through to the control beneath the badge.
        IsHitTestVisible = false;
        // The badge stays hidden until some caller sets IsVisible to true.
        IsVisible = false;
        this.SetBackgroundKey("Brush.StatusError100");
        this.SetCornerRadiusMetric(ComponentMetricKeys.RadiusFull);
    }
}

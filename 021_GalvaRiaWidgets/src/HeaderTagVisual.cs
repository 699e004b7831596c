/*
 * Builds the small FxTag labels used in a header tag row and sizes them from a layout style. The
 * instance factories wrap a new tag that starts hidden, so the owner must set IsVisible to show
 * it. The static CreateTag overloads return bare tags for callers that manage them directly.
 * Colors come from theme brush keys: either three explicit keys, or a foreground and border key
 * plus a translucent background found by opacity.
 */
using Avalonia.Layout;
using GalvaRia.UI;
using static GalvaRia.UI.ContentControlExtension;

namespace GalvaRia.Widgets;

/// <summary>
/// 重用 FxTag 控件：轻量版，用于头部标签行（隐藏状态）
/// </summary>
internal sealed class HeaderTagVisual
{
    /// <summary>
    /// Used when only one brush key is given; the tag then shows that brush as text and border over
    /// a 12% tint of the same brush.
    /// </summary>
    private const double DefaultTagBackgroundOpacity = 0.12;

    public FxTag Root { get; }

    private HeaderTagVisual( FxTag root )
    {
        Root = root;
    }

    public static HeaderTagVisual Create( string text, string brushKey )
    {
        FxTag root = CreateTagWithOpacityBackground(brushKey, brushKey, DefaultTagBackgroundOpacity);
        root.Content = text;
        root.IsVisible = false;
        return new HeaderTagVisual(root);
    }

    public static HeaderTagVisual Create(string text, string foregroundBrushKey, string backgroundBrushKey, string borderBrushKey)
    {
        FxTag root = CreateTag(foregroundBrushKey, backgroundBrushKey, borderBrushKey);
        root.Content = text;
        root.IsVisible = false;
        return new HeaderTagVisual(root);
    }

    public static HeaderTagVisual CreateWithOpacityBackground(string text, string foregroundBrushKey, string borderBrushKey, double backgroundOpacity)
    {
        FxTag root = CreateTagWithOpacityBackground(foregroundBrushKey, borderBrushKey, backgroundOpacity);
        root.Content = text;
        root.IsVisible = false;
        return new HeaderTagVisual(root);
    }

    public static FxTag CreateTag(string brushKey)
    {
        return CreateTagWithOpacityBackground(brushKey, brushKey, DefaultTagBackgroundOpacity);
    }

    /// <summary>
    /// Tags take no pointer hits or tab focus, so they only display. They sit at the bottom of
    /// their slot with centered content.
    /// </summary>
    public static FxTag CreateTag(string foregroundBrushKey, string backgroundBrushKey, string borderBrushKey)
    {
        var tag = new FxTag { Variant = FxTagVariant.Label14 };
        tag.IsHitTestVisible = false;
        tag.IsTabStop        = false;
        tag.VerticalAlignment = VerticalAlignment.Bottom;
        tag.HorizontalContentAlignment = HorizontalAlignment.Center;
        tag.VerticalContentAlignment   = VerticalAlignment.Center;
        ApplyTagColor( tag, foregroundBrushKey, backgroundBrushKey, borderBrushKey );
        return tag;
    }

    /// <summary>
    /// Same base setup as the three-key CreateTag; only the coloring step differs.
    /// </summary>
    private static FxTag CreateTagWithOpacityBackground(string foregroundBrushKey, string borderBrushKey, double backgroundOpacity)
    {
        var tag = new FxTag { Variant = FxTagVariant.Label14 };
        tag.IsHitTestVisible = false;
        tag.IsTabStop        = false;
        tag.VerticalAlignment = VerticalAlignment.Bottom;
        tag.HorizontalContentAlignment = HorizontalAlignment.Center;
        tag.VerticalContentAlignment   = VerticalAlignment.Center;
        ApplyTagColorWithOpacityBackground( tag, foregroundBrushKey, borderBrushKey, backgroundOpacity );
        return tag;
    }

    private static void ApplyTagColor( FxTag tag, string foregroundBrushKey, string backgroundBrushKey, string borderBrushKey )
    {
        tag.SetForegroundKey( foregroundBrushKey );
        tag.SetBackgroundKey( backgroundBrushKey );
        tag.SetBorderBrushKey( borderBrushKey );
    }

    private static void ApplyTagColorWithOpacityBackground( FxTag tag, string foregroundBrushKey, string borderBrushKey, double backgroundOpacity )
    {
        tag.SetForegroundKey( foregroundBrushKey );
        tag.SetBorderBrushKey( borderBrushKey );
        // The translucent background is found from the border brush key, not the foreground key,
        // so the tint follows the border color.
        tag.Background = GetOpacityBrush(borderBrushKey, backgroundOpacity);
    }

    /// <summary>
    /// Looks up the theme's opacity variant of brushKey. If the theme lacks it, this falls back to
    /// fallbackBrushKey and then to a transparent brush, so it never returns null.
    /// </summary>
    private static Avalonia.Media.IBrush GetOpacityBrush(string brushKey, double opacity, string fallbackBrushKey = "Brush.SurfacePrimary")
    {
        string opacityKey = GalvaRia.UI.Themes.SolidColorBrushes.MakeOpacityBrushKey(brushKey, opacity);
        return GalvaRia.UI.Themes.Brushes[opacityKey] ?? GalvaRia.UI.Themes.Brushes[fallbackBrushKey] ?? Avalonia.Media.Brushes.Transparent;
    }

    public void ApplyStyle( SecurityHeaderLayoutStyle style )
    {
        ApplyStyle(Root, style);
    }

    public static void ApplyStyle( FxTag tag, SecurityHeaderLayoutStyle style )
    {
        // A NaN width lets the tag size to its text, and MinWidth 0 drops any lower bound, so only
        // the height comes from the style.
        tag.Width  = double.NaN;

        tag.MinWidth  = 0;

        // 标签高度取自布局样式，底部对齐
        tag.Height             = style.TagHeight;
        tag.VerticalAlignment = VerticalAlignment.Bottom;
    }
}

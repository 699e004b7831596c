/*
 * Builds one fixed-height row of a big-order legend. Each row shows a colored marker, a title, a
 * volume and a percentage in a single grid. The constructor creates the child controls once and
 * binds their styling to resources. Update then only rewrites the marker brush key and the three
 * texts from a BigOrderBucket, so one row can be reused as bucket data changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

internal sealed class BigOrderLegendRow : FxBorder
{
    /// <summary>
    /// The row is 22 high with 2 units of vertical padding on each side, which leaves 18 for
    /// content and matches the Height18 line height bound on every text.
    /// </summary>
    internal const double RowHeight = 22d;
    /// <summary>
    /// Both numeric columns share this width, so volume and percent line up from row to row.
    /// </summary>
    private const double NumericColumnWidth = 69d;

    private readonly FxBorder _marker;
    private readonly FxTextBlock _labelText;
    private readonly FxTextBlock _volumeText;
    private readonly FxTextBlock _percentText;

    public BigOrderLegendRow()
    {
        Height = RowHeight;
        Padding = new Thickness(4d, 2d);

        // The columns are the marker (16), a gap (8), the label sized to its content, a star
        // spacer, volume, another star spacer and percent. The two star columns split the leftover
        // width equally between them.
        var grid = new FxGrid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions($"16,8,Auto,*,{NumericColumnWidth},*,{NumericColumnWidth}")
        };

        _marker = new FxBorder
        {
            Width = 16d,
            Height = 12d,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(2d)
        };

        _labelText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left
        };
        TextBlockExtension.SetForegroundKey(_labelText, "Brush.TextSecondary");
        TextBlockExtension.SetFontSizeKey(_labelText, FontKeys.Smaller);
        _labelText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));

        _volumeText = CreateNumericText(HorizontalAlignment.Center, TextAlignment.Center);
        _percentText = CreateNumericText(HorizontalAlignment.Right, TextAlignment.Right);

        // The marker stays in the default column 0, so only the texts need an explicit column.
        grid.Children.Add(_marker);
        Grid.SetColumn(_labelText, 2);
        grid.Children.Add(_labelText);
        Grid.SetColumn(_volumeText, 4);
        grid.Children.Add(_volumeText);
        Grid.SetColumn(_percentText, 6);
        grid.Children.Add(_percentText);

        Child = grid;
    }

    /// <summary>
    /// The marker background is set by resource key rather than as a brush. Percent is shown with
    /// one decimal, so 12.34 becomes "12.3%".
    /// </summary>
    public void Update(BigOrderBucket bucket)
    {
        BorderExtension.SetBackgroundKey(_marker, bucket.BrushKey);
        _labelText.Text = bucket.Title;
        _volumeText.Text = BigOrderWindowWidget.FormatVolume(bucket.Volume) + "手";
        _percentText.Text = $"{bucket.Percent:F1}%";
    }

    /// <summary>
    /// Holds the shared setup for the volume and percent cells: primary text color, no trimming so
    /// that numbers are never shortened with an ellipsis, and a dedicated numeric font resource.
    /// </summary>
    private static FxTextBlock CreateNumericText(HorizontalAlignment alignment, TextAlignment textAlignment)
    {
        var text = new FxTextBlock
        {
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = textAlignment,
            TextTrimming = TextTrimming.None
        };
        TextBlockExtension.SetForegroundKey(text, "Brush.TextPrimary");
        TextBlockExtension.SetFontSizeKey(text, FontKeys.Smaller);
        text.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
        text.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
        return text;
    }
}

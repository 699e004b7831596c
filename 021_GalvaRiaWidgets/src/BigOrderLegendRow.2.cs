/*
 * Builds one legend row for big-order buckets: a colored marker, a label and two numeric columns
 * in a fixed grid. The constructor creates the child controls once and binds their styling to
 * theme resources. Update then only swaps the marker brush and the three texts, so a row can be
 * reused for different buckets.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

internal sealed class BigOrderLegendRow : FxBorder
{
    internal const double RowHeight = 22;
    private const double NumericColumnWidth = 69;
    private readonly FxBorder _marker;
    private readonly FxTextBlock _labelText;
    private readonly FxTextBlock _volumeText;
    private readonly FxTextBlock _percentText;

    public BigOrderLegendRow()
    {
        // With 2 px padding at top and bottom, the 22 px row leaves 18 px for content.
        Height = RowHeight;
        Padding = new Thickness(4, 2);
        FxGrid grid = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new($"16,8,Auto,*,{NumericColumnWidth},*,{NumericColumnWidth}"),
        };

        _marker = new()
        {
            Width = 16,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new(2),
        };

        _labelText = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Left,
        };
        TextBlockExtension.SetForegroundKey(_labelText, "Brush.TextSecondary");
        TextBlockExtension.SetFontSizeKey(_labelText, FontKeys.Smaller);
        _labelText.Bind(FxTextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));

        _volumeText = CreateNumericText(HorizontalAlignment.Center, Avalonia.Media.TextAlignment.Center);
        _percentText = CreateNumericText(HorizontalAlignment.Right, Avalonia.Media.TextAlignment.Right);

        // The marker stays in the default column 0. Label, volume and percent go to columns 2, 4
        // and 6, so columns 1, 3 and 5 stay empty as the gap and the spacers.
        grid.Children.Add(_marker);
        Grid.SetColumn(_labelText, 2);
        grid.Children.Add(_labelText);
        Grid.SetColumn(_volumeText, 4);
        grid.Children.Add(_volumeText);
        Grid.SetColumn(_percentText, 6);
        grid.Children.Add(_percentText);
        Child = grid;
    }

    public void Update(BigOrderBucket bucket)
    {
        BorderExtension.SetBackgroundKey(_marker, bucket.BrushKey);
        _labelText.Text = bucket.Title;
        // The volume text is the shared formatter's output plus a fixed unit suffix. The percent
        // uses one decimal place, so 12.34 shows as "12.3%".
        _volumeText.Text = BigOrderWindowWidget.FormatVolume(bucket.Volume) + "手";
        _percentText.Text = $"{bucket.Percent:F1}%";
    }

    private static FxTextBlock CreateNumericText(HorizontalAlignment alignment, Avalonia.Media.TextAlignment textAlignment)
    {
        FxTextBlock text = new FxTextBlock
        {
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = textAlignment,
            TextTrimming = TextTrimming.None,
        };
        TextBlockExtension.SetForegroundKey(text, "Brush.TextPrimary");
        TextBlockExtension.SetFontSizeKey(text, FontKeys.Smaller);
        text.Bind(FxTextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
        text.Bind(FxTextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
        return text;
    }
}

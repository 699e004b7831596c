/*
 * Shows a panel's content enlarged inside an overlay grid and hides it again. Show rebuilds the
 * overlay from scratch as two rows: a 32-unit header holding the title and a button, and a
 * star-sized row holding the content. It then makes the overlay visible. The button only calls
 * onRestore. Hide turns the overlay off and detaches the content. Because Avalonia allows a
 * control only one parent, the content must be detached from any other parent before Show and is
 * freed again by Hide.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal static class DiyPanelMaximizeCoordinator
{
    public static void Show(
        Grid maximizeOverlay,
        string title,
        Control content,
        Action onRestore)
    {
        // Clearing children and rows first means a second Show replaces the previous header and
        // content instead of stacking rows or controls.
        maximizeOverlay.Children.Clear();
        maximizeOverlay.RowDefinitions.Clear();
        // Row 0 is fixed at 32 for the header, and row 1 takes all remaining height for the
        // content.
        maximizeOverlay.RowDefinitions.Add(
            new RowDefinition { Height = new GridLength(theme_32dip) });
        maximizeOverlay.RowDefinitions.Add(
            new RowDefinition { Height = GridLength.Star });

        var header = new FxBorder
        {
            Height = theme_32dip
        };
        header.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone);
        // A dynamic resource binding re-resolves the brush when the theme's resources change,
        // unlike a one-time lookup.
        header.Bind(
            TemplatedControl.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceQuaternary"));

        var headerGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var titleBlock = new FxTextBlock
        {
            Text = title,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        titleBlock.Bind(
            TextBlock.ForegroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextSecondary"));
        Grid.SetColumn(titleBlock, 0);
        headerGrid.Children.Add(titleBlock);

        var restoreButton = new FxButton
        {
            Content = "恢复",
            Variant = GalvaRia.UI.GalvaRiaButtonVariant.Ghost,
            Size = GalvaRia.UI.GalvaRiaControlSize.Small,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // The overlay does not hide itself here, so leaving the maximized view depends entirely on
        // what the callback does.
        restoreButton.Click += (_, _) => onRestore();
        Grid.SetColumn(restoreButton, 1);
        headerGrid.Children.Add(restoreButton);

        header.Child = headerGrid;

        Grid.SetRow(header, 0);
        maximizeOverlay.Children.Add(header);

        Grid.SetRow(content, 1);
        maximizeOverlay.Children.Add(content);
        maximizeOverlay.IsVisible = true;
    }

    public static void Hide(Grid maximizeOverlay, Control content)
    {
        maximizeOverlay.IsVisible = false;
        // The null and Contains checks let Hide run even if this content was never shown here. The
        // header stays in Children until the next Show clears it.
        if (content is not null && maximizeOverlay.Children.Contains(content))
        {
            _ = maximizeOverlay.Children.Remove(content);
        }
    }

    private const double theme_32dip = 32;
}

/*
 * Builds placeholder skeleton layouts for the AI feature pages, chosen by the page kind. The
 * layouts are made of grey bars, bordered boxes, rows, grids and a crossed chart box. The
 * constructor looks up the title, puts a search-shaped bar in the header, and hands the layout
 * from Build to AiPageFrame. The Backtest kind instead gets an empty-state panel without body
 * scrolling. Build combines small factory helpers that nest freely: Box, Line and Text are the
 * leaves, and Stack, Row, TwoColumn, Tabs, Toolbar, Table and Cards arrange them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalvaRia.Product.Pages.Feature;

public sealed class AiFeaturePage : UserControl
{
    public AiFeaturePageKind Kind { get; }

    public AiFeaturePage(AiFeaturePageKind kind)
    {
        Kind = kind;

        var title = AiFeaturePageKinds.Title(kind);
        // The automation name is the page title, so assistive tools identify the page by the same
        // text shown in its header.
        AutomationProperties.SetName(this, title);

        // Backtest returns before any header tools or Build call. Its frame gets scrollBody false,
        // so the empty-state panel is not wrapped in a ScrollViewer.
        if (kind == AiFeaturePageKind.Backtest)
        {
            Content = new AiPageFrame(title, new GalvaRiaEmptyStatePanel("即将上线"), null, false);
            return;
        }

        Control? titleTools = null;
        if (AiFeaturePageKinds.HasSearch(kind))
        {
            // The search bar is a 32-high box holding a line of Math.Round(50 * 1.6) = 80 pixels.
            // The width of 220, set afterwards, fixes its size in the header's Auto column.
            titleTools = AiFeaturePage.Box(AiFeaturePage.Line(50), 32);

            titleTools.Width = 220;
        }

        var body = Build(kind);

        Content = new AiPageFrame(title, body, titleTools);

        // Marking the body Raw keeps the placeholder skeleton out of the control and content views
        // of the automation tree, while the frame and its title stay in them.
        AutomationProperties.SetAccessibilityView(body, AccessibilityView.Raw);
    }

    /// <summary>
    /// Each kind maps to one nested layout, and a value outside the switch throws
    /// ArgumentOutOfRangeException, the same rule Title keeps.
    /// </summary>
    private static Control Build(AiFeaturePageKind kind)
    {
        switch (kind)
        {
            case AiFeaturePageKind.Catalog:
                // Cards(8, 4, ...) puts eight cards in a four-column grid, which makes two rows.
                // The factory runs once per card, so every card gets its own controls, because an
                // Avalonia control can have only one parent.
                return Stack(Tabs(4), Box(null, 96), Cards(8, 4, () => Stack(Box(null, 80), Text(3), Actions(1))));
            case AiFeaturePageKind.Documents:
                // Only the first of the six document boxes passes current as true, so it alone
                // gets the active border brush.
                var documents = Enumerable.Range(0, 6).Select(i => Box(AiFeaturePage.Line(62), 32, i == 0)).ToArray();
                return TwoColumn(Stack(documents), Stack(Toolbar(), Table(8, 5)));
            case AiFeaturePageKind.Tasks:
                return Stack(Tabs(2), Toolbar(), Cards(6, 3, () => Stack(Text(1), AiFeaturePage.Box(AiFeaturePage.Line(60), 24), AiFeaturePage.Text(3), AiFeaturePage.Box(AiFeaturePage.Text(1)), AiFeaturePage.Actions(2))));
            case AiFeaturePageKind.Projects:
                return Stack(Toolbar(), Cards(6, 3, () => Stack(AiFeaturePage.Box(null, 28), Text(1), Text(3), AiFeaturePage.Box(AiFeaturePage.Text(2)), AiFeaturePage.Actions(1))));
            case AiFeaturePageKind.Backtest:
                return TwoColumn(Stack(Box(Stack(Text(1), Box(Text(2)), Box(Text(2)), Box(Text(2))), null, false), Box(Stack(Text(1), Box(Line(60), 32), Box(Line(60), 32)), null, false)), Stack(Row(Box(Line(55), 32), Box(Line(55), 32), Box(Line(55), 32)), Chart(), Table(3, 4)));
            case AiFeaturePageKind.News:
                return Stack(Tabs(4), TwoColumn(Stack(Enumerable.Range(0, 4).Select(_ => Row(Box(null, 64), Text(3))).ToArray()), Stack(Box(Stack(Text(1), Text(3)), null, false), Box(Stack(Text(1), Text(3)), null, false))));
            case AiFeaturePageKind.Funds:
                return Stack(Tabs(3), Summary(), Table(6, 5));
            case AiFeaturePageKind.Feedback:
                return Stack(Box(Text(2)), Tabs(3), TwoColumn(Stack(Enumerable.Range(0, 4).Select(_ => Box(Text(3))).ToArray()), Stack(Enumerable.Range(0, 3).Select(_ => Box(Text(3))).ToArray())));
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>
    /// A null child gives zero padding and lets the height apply. A Panel child ignores the height,
    /// so Box(Text(2)) grows to fit its two lines. The border brush key switches to the active one
    /// when current is true.
    /// </summary>
    internal static Border Box(Control? child, double? height = null, bool current = false)
    {
        var border = new Border
        {
            Child = child,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1), Padding = new Thickness(child is null ? 0 : 10),
        };
        if (height is { } value && child is not Panel) border.Height = value;
        border.BindBorderBrush(current ? "Brush.BorderActive" : "Brush.Border12");
        border.BindBackgroundBrush("Brush.SurfaceSecondary");
        return border;
    }

    internal static Border Line(double widthPercent)
    {
        // Width is the percentage times 1.6, rounded: Line(62) is 99 pixels wide and Line(44) is
        // 70. Left alignment keeps the bar from stretching across its parent.
        var line = new Border { Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Round(widthPercent * 1.6) };
        line.BindBackgroundBrush("Brush.Divider12");
        return line;
    }

    internal static Control Text(int count)
    {
        // Lines cycle through three widths, so Text(4) draws bars of 109, 144, 77 and again 109
        // pixels.
        var widths = new[] { 68.0, 90, 48 };
        var panel = new StackPanel { Spacing = 8 };
        for (var i = 0; i < count; i++) panel.Children.Add(Line(widths[i % 3]));
        return panel;
    }

    private static StackPanel Stack(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 12 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
    private static Grid Row(params Control[] children)
    {
        // There is one star column per child, so three children give "*,*,*" and the columns share
        // the width equally.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", children.Select(_ => "*"))) };
        for (var i = 0; i < children.Length; i++)
        {
            // A 12-pixel left margin on every child but the first spaces the columns. It replaces
            // any margin the child already had.
            children[i].Margin = new Thickness(i == 0 ? 0 : 12, 0, 0, 0);
            Grid.SetColumn(children[i], i);
            grid.Children.Add(children[i]);
        }
        return grid;
    }
    private static Grid TwoColumn(Control left, Control right)
    {
        // The left column takes 3/8 and the right 5/8 of the width that remains after the 16-pixel
        // gap.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,5*"), ColumnSpacing = 16 };
        grid.Children.Add(left); Grid.SetColumn(right, 1); grid.Children.Add(right);
        return grid;
    }
    private static Control Tabs(int count) => Row(Enumerable.Range(0, count).Select(_ => Box(Line(62), 32)).ToArray());
    private static Control Actions(int count) => Row(Enumerable.Range(0, count).Select(_ => Box(Line(60), 28)).ToArray());
    /// <summary>
    /// Toolbar pairs a one-line label with two 28-high action boxes, split into two equal columns
    /// by Row.
    /// </summary>
    private static Control Toolbar() => Row(Text(1), Actions(2));
    private static Control Summary() => Row(Enumerable.Range(0, 3).Select(_ => Box(Text(2))).ToArray());
    private static Control Chart()
    {
        var border = Box(null, 220);
        // The path draws both diagonals of a 100 by 100 square. Stretch.Fill scales them to the
        // box, so the cross spans the 220-high chart area.
        border.Child = new Path { Data = Geometry.Parse("M0,0 L100,100 M100,0 L0,100"), Stretch = Stretch.Fill, StrokeThickness = 1, Opacity = .4, Stroke = Brushes.Gray };
        return border;
    }
    private static Control Table(int rows, int columns)
    {
        var panel = new StackPanel { Spacing = 10 };
        // The loop runs rows + 1 times. Table(8, 5) therefore draws nine rows of five bars, with
        // the first bar in each row 106 pixels wide and the others 70.
        for (var r = 0; r <= rows; r++) panel.Children.Add(Row(Enumerable.Range(0, columns).Select(c => Line(c == 0 ? 66 : 44)).ToArray()));
        return Box(panel);
    }
    /// <summary>
    /// Each card is a Box around a new content() result, with 12-pixel right and bottom margins as
    /// the gutter. For example, six cards in three columns fill two rows.
    /// </summary>
    private static Control Cards(int count, int columns, Func<Control> content) { var grid = new UniformGrid { Columns = columns }; for(var i=0;i<count;i++){var b=Box(content()); b.Margin=new Thickness(0,0,12,12); grid.Children.Add(b);} return grid; }
}

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// The parts of an expiry-month section header of the option T board, shared by the month panel,
/// its pinned copy and the temporary board: title, grey badges (days left, volatility), the
/// serial and main month badges, and the call/put labels either side of the middle column.
/// </summary>
internal static class OptionTSectionHeaderVisuals
{
    private const string SerialMonthBadgeText = "连续";
    private const string MainMonthBadgeText = "主力";

    public static TextBlock CreateHeaderTitleText(string text = "")
    {
        var title = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetFontSizeKey(FontKeys.Small);
        title.SetForegroundKey("Brush.TextPrimary");
        return title;
    }

    public static TextBlock CreateBadgeText()
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetFontSizeKey(FontKeys.Smallest);
        text.SetForegroundKey("Brush.TextSecondary");
        return text;
    }

    public static Border CreateBadge(TextBlock text)
    {
        var badge = new Border
        {
            Child = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.SetBackgroundKey("Brush.SurfaceQuaternary");
        badge.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        badge.SetPaddingMetrics(ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingNone);
        return badge;
    }

    public static StackPanel CreateMonthStateBadgeHost()
    {
        var host = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        host.SetSpacingMetric(ComponentMetricKeys.GapXs);
        return host;
    }

    /// <summary>
    /// Rebuilds the host's badges: serial month first, then main month; none when neither applies.
    /// </summary>
    public static void RefreshMonthStateBadges(StackPanel host, bool isSerialMonth, bool isMainMonth)
    {
        host.Children.Clear();
        if (isSerialMonth)
        {
            host.Children.Add(CreateStateBadge(SerialMonthBadgeText, "Brush.Purple1", "Brush.Purple10"));
        }
        if (isMainMonth)
        {
            host.Children.Add(CreateStateBadge(MainMonthBadgeText, "Brush.BrandBlue1", "Brush.BrandBlue10"));
        }
        host.IsVisible = host.Children.Count > 0;
    }

    public static TextBlock CreateSideHeaderLabel(string text, HorizontalAlignment alignment)
    {
        var label = new TextBlock
        {
            Text = text,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetFontSizeKey(FontKeys.Smallest);
        label.SetForegroundKey("Brush.TextSecondary");
        return label;
    }

    /// <summary>
    /// The title stack on the left; the call label ends at the middle and the put label starts
    /// there.
    /// </summary>
    public static Grid CreateHeaderGrid(Control titleStack, TextBlock callLabel, TextBlock putLabel)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        titleStack.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(titleStack);
        grid.Children.Add(callLabel);
        grid.Children.Add(putLabel);
        Grid.SetColumn(titleStack, 0);
        Grid.SetColumn(callLabel, 0);
        Grid.SetColumn(putLabel, 1);
        return grid;
    }

    private static Border CreateStateBadge(string text, string foregroundKey, string backgroundKey)
    {
        var badgeText = CreateBadgeText();
        badgeText.Text = text;
        badgeText.SetForegroundKey(foregroundKey);
        var badge = CreateBadge(badgeText);
        badge.SetBackgroundKey(backgroundKey);
        return badge;
    }
}

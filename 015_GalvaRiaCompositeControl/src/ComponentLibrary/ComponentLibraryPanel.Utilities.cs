using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// Small shared helpers of the component library panel: theme brush lookup, number text,
/// section headers and the governance status line.
/// </summary>
internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Brush of a theme resource key (e.g. "SurfaceBrush"); a key that is no brush resource is
    /// looked up as a brush key instead, which yields gray when unknown.
    /// </summary>
    private static IBrush? GetThemeBrush(string resourceKey)
    {
        return ResourceMap.TryFindResourceQuiet<IBrush>(resourceKey, out var brush)
            ? brush
            : Themes.Brushes[resourceKey];
    }

    /// <summary>Shows a message in the governance status line, coloured with a brush key.</summary>
    private void SetGovernanceToolStatus(string message, string brushKey = "Brush.TextSecondary")
    {
        if (_governanceToolStatus is null)
        {
            return;
        }

        _governanceToolStatus.Text = message;
        TextBlockExtension.SetForegroundKey(_governanceToolStatus, brushKey);
    }

    /// <summary>Invariant text with at most two decimals, e.g. 12.5 or 14.</summary>
    private static string FormatDouble(double value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>Parses invariant (or current-culture) number text; blank text fails.</summary>
    private static bool TryParseDouble(string? text, out double value)
    {
        var trimmed = text?.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>Title, description and, when <paramref name="reset"/> is given, a 恢复默认 button.</summary>
    private static Control CreateSectionHeader(string title, string description, Action? reset = null)
    {
        var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
        if (reset is not null)
        {
            var resetButton = new FxButton { Content = "恢复默认", Variant = GalvaRiaButtonVariant.Secondary, VerticalAlignment = VerticalAlignment.Top };
            resetButton.Click += (_, _) => reset();
            DockPanel.SetDock(resetButton, Dock.Right);
            header.Children.Add(resetButton);
        }

        var texts = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
        var titleText = new FxTextBlock { Text = title, FontWeight = FontWeight.SemiBold };
        titleText.SetFontSizeKey(FontKeys.Medium);
        titleText.SetForegroundKey("Brush.TextPrimary");
        var descriptionText = new FxTextBlock { Text = description, TextWrapping = TextWrapping.Wrap };
        descriptionText.SetFontSizeKey(FontKeys.Smaller);
        descriptionText.SetForegroundKey("Brush.TextSecondary");
        texts.Children.Add(titleText);
        texts.Children.Add(descriptionText);
        header.Children.Add(texts);
        return header;
    }

    /// <summary>A collapsible governance block with its title in the header.</summary>
    private static Control CreateGovernanceSection(string title, Control content, bool isExpanded = false)
    {
        return new Expander
        {
            Header = title,
            Content = content,
            IsExpanded = isExpanded,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }
}

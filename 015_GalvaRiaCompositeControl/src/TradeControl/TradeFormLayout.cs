using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.CompositeControl.Trade.PostLogin;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.TradeControl;

/// <summary>
/// Shared building blocks of the trade edit windows (condition orders, stop orders, trade
/// settings): labelled field rows, section headers, the quote row, hints and the sticky footer.
/// Colours and sizes come from theme keys.
/// </summary>
public static class TradeFormLayout
{
    private const double FieldLabelWidth = 98;
    private const double FooterHorizontalPadding = 16;
    private const double FooterButtonWidth = 112;
    private const double FooterGap = 12;
    private const double StickyFooterHeight = 56;

    /// <summary>One coloured piece of the footer summary; a null brush key uses the primary text colour.</summary>
    public sealed record SummarySegment(string Text, string? BrushKey = null);

    /// <summary>A horizontal row with the standard gap.</summary>
    public static StackPanel Row()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.SetSpacingMetric(ComponentMetricKeys.GapSm);
        return row;
    }

    /// <summary>
    /// A row of a label and its fields. The label is always the first child, an
    /// <see cref="FxTextBlock"/> of fixed width.
    /// </summary>
    public static StackPanel FieldRow(string label, params Control[] fields)
    {
        var row = Row();
        var labelText = InlineLabel(label);
        labelText.Width = FieldLabelWidth;
        row.Children.Add(labelText);
        foreach (var field in fields)
        {
            field.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(field);
        }

        return row;
    }

    /// <summary>Label / value pairs laid out on one line, e.g. 方向 多头 · 盈亏 +20.</summary>
    public static Control PairRow(IEnumerable<(string Label, Control Value)> pairs)
    {
        var row = Row();
        row.SetSpacingMetric(ComponentMetricKeys.GapLg);
        foreach (var (label, value) in pairs)
        {
            var pair = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            pair.SetSpacingMetric(ComponentMetricKeys.GapXs);
            pair.Children.Add(InlineLabel(label));
            value.VerticalAlignment = VerticalAlignment.Center;
            pair.Children.Add(value);
            row.Children.Add(pair);
        }

        return row;
    }

    /// <summary>A titled block: the header, then its rows stacked.</summary>
    public static Control Section(Control header, params Control[] rows)
    {
        var section = new StackPanel { Orientation = Orientation.Vertical };
        section.SetSpacingMetric(ComponentMetricKeys.GapSm);
        section.Children.Add(header);
        foreach (var row in rows)
        {
            section.Children.Add(row);
        }

        return section;
    }

    /// <summary>A section title with an optional control (a switch slot, a selector) on the right.</summary>
    public static Control SectionHeader(string title, Control? trailing = null)
    {
        var header = new DockPanel { LastChildFill = false };
        var titleText = new FxTextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
        titleText.SetFontSizeKey(FontKeys.Normal);
        titleText.SetForegroundKey("Brush.TextPrimary");
        DockPanel.SetDock(titleText, Dock.Left);
        header.Children.Add(titleText);
        if (trailing is not null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(trailing, Dock.Right);
            header.Children.Add(trailing);
        }

        return header;
    }

    /// <summary>A thin horizontal line between sections.</summary>
    public static Control SectionDivider()
    {
        var divider = new FxBorder { Height = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        divider.SetBackgroundKey("Brush.Divider08");
        return divider;
    }

    /// <summary>A switch followed by its caption; the switch is handed back through <paramref name="toggle"/>.</summary>
    public static Control SwitchWithLabel(string label, out FxSwitch toggle)
    {
        toggle = new FxSwitch { VerticalAlignment = VerticalAlignment.Center };
        var slot = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        slot.SetSpacingMetric(ComponentMetricKeys.GapXs);
        slot.Children.Add(toggle);
        slot.Children.Add(InlineLabel(label));
        return slot;
    }

    /// <summary>A drop-down filled with the given texts; nothing is selected.</summary>
    public static FxComboBox FormCombo(IReadOnlyList<string> items)
    {
        var combo = new FxComboBox { VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in items)
        {
            combo.Items.Add(item);
        }

        return combo;
    }

    /// <summary>
    /// A numeric stepper of the given width; a positive <paramref name="maxInputLength"/> caps the
    /// characters that can be typed.
    /// </summary>
    public static FxNumericStepper FormStepper(double width, string placeholder, int maxInputLength = 0)
    {
        var stepper = new FxNumericStepper
        {
            Width = width,
            PlaceholderText = placeholder,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (maxInputLength > 0)
        {
            stepper.InputTextBox.MaxLength = maxInputLength;
        }

        return stepper;
    }

    /// <summary>Secondary text used before a field or a unit, e.g. 手.</summary>
    public static FxTextBlock InlineLabel(string text)
    {
        var block = new FxTextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        block.SetFontSizeKey(FontKeys.Smaller);
        block.SetForegroundKey("Brush.TextSecondary");
        return block;
    }

    /// <summary>Primary text showing a value inside a row.</summary>
    public static FxTextBlock InlineValue(string text)
    {
        var block = new FxTextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        block.SetFontSizeKey(FontKeys.Smaller);
        block.SetForegroundKey("Brush.TextPrimary");
        return block;
    }

    /// <summary>Small tertiary text for tips and validation reasons; it wraps.</summary>
    public static FxTextBlock Hint(string text)
    {
        var block = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        block.SetFontSizeKey(FontKeys.Smaller);
        block.SetForegroundKey("Brush.TextTertiary");
        return block;
    }

    /// <summary>A note shown under a field, with a small top margin.</summary>
    public static FxTextBlock FieldFootnote()
    {
        var block = Hint(string.Empty);
        block.Margin = new Thickness(0, 4, 0, 0);
        return block;
    }

    /// <summary>
    /// The 《风险揭示书》 link. A click shows the risk disclosure text in a dialog over
    /// <paramref name="owner"/>, or as a free window when there is none.
    /// </summary>
    public static FxTextBlock RiskDisclosureLink(Window? owner)
    {
        var link = new FxTextBlock
        {
            Text = "《风险揭示书》",
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        link.SetFontSizeKey(FontKeys.Smaller);
        link.SetForegroundKey("Brush.TextBrand");
        link.PointerPressed += async (_, e) =>
        {
            e.Handled = true;
            var text = await TradeRiskDisclosureContent.LoadTextAsync().ConfigureAwait(true);
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new SettlementConfirmWindow(text, TradeRiskDisclosureContent.Title, TradeRiskDisclosureContent.ConfirmButtonText);
                if (owner is not null)
                {
                    await dialog.ShowDialog(owner);
                }
                else
                {
                    dialog.Show();
                }
            });
        };
        return link;
    }

    /// <summary>最新 / 涨幅 / 涨停 / 跌停 on one line, each value after its caption.</summary>
    public static Control QuoteRow(FxTextBlock lastPrice, FxTextBlock changeRate, FxTextBlock upperLimit, FxTextBlock lowerLimit)
    {
        return PairRow([("最新", lastPrice), ("涨幅", changeRate), ("涨停", upperLimit), ("跌停", lowerLimit)]);
    }

    /// <summary>
    /// Lets a quote value be clicked to copy its price into the stepper that
    /// <paramref name="targetProvider"/> returns. A price that is NaN, infinite or not positive is
    /// ignored.
    /// </summary>
    public static void MakeQuotePriceFillable(
        FxTextBlock priceText,
        Func<double> priceProvider,
        Func<FxNumericStepper?> targetProvider,
        string tip = "点击填入价格")
    {
        priceText.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(priceText, tip);
        priceText.PointerPressed += (_, e) =>
        {
            var price = priceProvider();
            var target = targetProvider();
            if (target is null || double.IsNaN(price) || double.IsInfinity(price) || price <= 0)
            {
                return;
            }

            target.Value = (decimal)price;
            e.Handled = true;
        };
    }

    /// <summary>Replaces the host's children with one text block per segment.</summary>
    public static void FillSummary(StackPanel host, IEnumerable<SummarySegment> segments)
    {
        host.Children.Clear();
        foreach (var segment in segments)
        {
            var block = new FxTextBlock
            {
                Text = segment.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            block.SetFontSizeKey(FontKeys.Smaller);
            block.SetForegroundKey(segment.BrushKey ?? "Brush.TextPrimary");
            host.Children.Add(block);
        }
    }

    /// <summary>Width left for the summary in a footer of a window this wide, beside the submit button.</summary>
    public static double SummaryMaxWidth(double windowWidth)
    {
        return Math.Max(0, windowWidth - 2 * FooterHorizontalPadding - FooterButtonWidth - FooterGap);
    }

    /// <summary>The footer kept at the bottom: the summary on the left (clipped to <paramref name="summaryMaxWidth"/>), the submit button on the right.</summary>
    public static Control StickyFooter(Control summary, Control submitButton, double summaryMaxWidth)
    {
        var footer = new DockPanel
        {
            LastChildFill = false,
            Height = StickyFooterHeight,
            Margin = new Thickness(FooterHorizontalPadding, 0)
        };
        submitButton.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(submitButton, Dock.Right);
        footer.Children.Add(submitButton);
        summary.MaxWidth = summaryMaxWidth;
        summary.ClipToBounds = true;
        summary.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(summary, Dock.Left);
        footer.Children.Add(summary);

        var host = new FxBorder { Child = footer };
        host.SetBackgroundKey("Brush.SurfacePrimary");
        return host;
    }
}

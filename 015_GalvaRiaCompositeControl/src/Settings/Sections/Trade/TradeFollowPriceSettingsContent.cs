/*
 * Builds the follow-price settings card: a trigger-interval text box, combo rows for price mode
 * and stop-after-ticks, a divider and a fixed description. Every edit writes straight into
 * Draft.FollowPrice and calls SaveDraftTradeSettings. The combos save only when the selection
 * differs from the last committed value, and the text box saves only on losing focus when the
 * parsed value differs. Stored values are normalized before display: the interval is raised to at
 * least one second, an unknown price mode shows as the first mode, and a stop value outside the
 * option list shows as the non-terminating option.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade;

internal sealed class TradeFollowPriceSettingsContent : TradeSettingsContentBase
{
    private const double TriggerInputWidth = 64d;
    private const double SettingControlHeight = 24d;
    /// <summary>
    /// A single lower bound used for clamping the displayed value, for the input behavior's
    /// minimum, and as the parse fallback.
    /// </summary>
    private const int MinimumTriggerIntervalSeconds = 1;

    internal TradeFollowPriceSettingsContent(TradeSettingsEditContext context) : base(context)
    {
        // Content is built during construction, so each row reads Draft as it is then.
        ReloadContent();
    }

    protected override Control BuildContentCore()
    {
        var card = CreateCardBody();
        card.Children.Add(CreateTriggerIntervalRow());
        card.Children.Add(CreateStringComboRow("追价价格", PriceModes, NormalizePriceMode(Draft.FollowPrice.PriceMode), value => Draft.FollowPrice.PriceMode = value));
        card.Children.Add(CreateStringComboRow(
            "追价终止",
            StopAfterTickOptions,
            NormalizeStopAfterTicks(Draft.FollowPrice.StopAfterTicks),
            value => Draft.FollowPrice.StopAfterTicks = value,
            "数字表示追价委托价格相对首次下单价格偏离多少个报价价位后停止；市价模式不受此项控制。"));
        card.Children.Add(CreateDivider());
        card.Children.Add(CreateDescription());
        return CreateCard(card);
    }

    private Control CreateTriggerIntervalRow()
    {
        // A stored 0 or -5 displays as 1, but Draft itself keeps the old value until the box loses
        // focus with a different parsed value.
        var seconds = Math.Max(MinimumTriggerIntervalSeconds, Draft.FollowPrice.TriggerIntervalSeconds);
        var input = new FxTextBox
        {
            Text = seconds.ToString(CultureInfo.InvariantCulture),
            Width = TriggerInputWidth,
            Height = SettingControlHeight,
            MinHeight = SettingControlHeight,
            MaxHeight = SettingControlHeight,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Size = GalvaRiaControlSize.Small,
            FontWeight = FontWeight.Regular
        };
        input.SetFontSizeKey(FontKeys.Smallest);
        input.SetForegroundKey("Brush.TextPrimary");
        input.SetBackgroundKey("Brush.SurfaceButtonBase");
        input.SetBorderBrushKey("Brush.Border04");
        input.BindThemeTokens(() => input.CornerRadius = new CornerRadius(
            ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)), ComponentMetricKeys.RadiusSm);
        // Typing is limited to integers from 1 to int.MaxValue, and the LostFocus handler still
        // re-parses because the text may be empty or out of range when focus leaves.
        SettingsControlFactory.AttachBoundedIntegerBehavior(input, MinimumTriggerIntervalSeconds, int.MaxValue);
        input.LostFocus += (_, _) =>
        {
            // Text is rewritten to the normalized number so the box matches what is saved; "007"
            // becomes "7", while "abc", "0" or a value too large for int becomes "1".
            var normalizedSeconds = ParsePositiveSeconds(input.Text);
            input.Text = normalizedSeconds.ToString(CultureInfo.InvariantCulture);
            // Skipping the save when nothing changed keeps plain focus moves from rewriting
            // settings.
            if (Draft.FollowPrice.TriggerIntervalSeconds == normalizedSeconds)
            {
                return;
            }

            Draft.FollowPrice.TriggerIntervalSeconds = normalizedSeconds;
            SaveDraftTradeSettings();
        };

        var rightPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginMd)
        };
        rightPanel.Children.Add(input);
        rightPanel.Children.Add(CreateOptionText("秒没成交"));

        return CreateSettingRow("自动连续追价触发条件", rightPanel);
    }

    /// <summary>
    /// The selectedValue parameter is captured by the handler and updated on each commit, so it
    /// serves as the last saved value and a reselection of that same value is ignored.
    /// </summary>
    private Control CreateStringComboRow(
        string label,
        IReadOnlyList<string> options,
        string selectedValue,
        Action<string> setter,
        string? helpText = null)
    {
        var comboBox = SettingsControlFactory.CreatePrimaryComboBox(options, selectedValue, 136);
        comboBox.SelectionChanged += (_, _) =>
        {
            // Ignores null or non-string selections as well as events that repeat the committed
            // value.
            if (comboBox.SelectedItem is not string value || string.Equals(value, selectedValue, StringComparison.Ordinal))
            {
                return;
            }

            selectedValue = value;
            setter(value);
            SaveDraftTradeSettings();
        };
        return CreateSettingRow(label, comboBox, helpText);
    }

    private static FxTextBlock CreateOptionText(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Regular
        };
        textBlock.SetFontSizeKey(FontKeys.Smallest);
        textBlock.SetForegroundKey("Brush.TextPrimary");
        textBlock.Bind(FxTextBlock.LineHeightProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(LineHeightKeys.Height15));
        return textBlock;
    }

    private static FxTextBlock CreateDescription()
    {
        var text = new FxTextBlock
        {
            Text = "设置说明：\n"
                + "1. 委托未及时成交时，撤掉原委托后以更有利于成交的价格重新委托。\n"
                + "2. 阶梯追价在对价基础上，第一次超 1 个价位，第二次超 2 个价位，以后每次超 3 个价位。",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.Regular
        };
        text.SetFontSizeKey(FontKeys.Smallest);
        text.SetForegroundKey("Brush.TextTertiary");
        text.Bind(FxTextBlock.LineHeightProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(LineHeightKeys.Height15));
        return text;
    }

    private static int ParsePositiveSeconds(string? text)
    {
        // Integer style with invariant culture accepts surrounding whitespace and a leading sign,
        // so " +12 " parses to 12, while zero, negatives and overflow fall back to the minimum.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? seconds
            : MinimumTriggerIntervalSeconds;
    }

    private static string NormalizePriceMode(string? value)
    {
        // Only an exact ordinal match of the market mode is kept; everything else, including null,
        // becomes the stepped mode.
        return string.Equals(value, "市价", StringComparison.Ordinal) ? "市价" : "阶梯追价";
    }

    private static string NormalizeStopAfterTicks(string? value)
    {
        // Null becomes empty, which is never in the option list, so null ends up as the
        // non-terminating option; "5" stays "5" and "11" is replaced.
        var normalized = value ?? string.Empty;
        return StopAfterTickOptions.Contains(normalized, StringComparer.Ordinal) ? normalized : "不终止";
    }

    /// <summary>
    /// Produces eleven entries: the non-terminating option first, then "1" to "10" formatted with
    /// invariant culture.
    /// </summary>
    private static string[] CreateStopAfterTickOptions()
    {
        var options = new List<string> { "不终止" };
        options.AddRange(Enumerable.Range(1, 10).Select(value => value.ToString(CultureInfo.InvariantCulture)));
        return options.ToArray();
    }

    private static readonly string[] PriceModes = ["阶梯追价", "市价"];
    private static readonly string[] StopAfterTickOptions = CreateStopAfterTickOptions();
}

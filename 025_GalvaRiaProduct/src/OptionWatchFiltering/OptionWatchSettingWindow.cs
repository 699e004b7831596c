/*
 * A modal dialog that edits OptionWatchSettings: two large-trade groups and two one-minute band
 * groups. Each large-trade group has a radio pair that chooses between a lot threshold and a
 * multiple threshold, plus an integer stepper for each. Each band group has a double-thumb slider.
 * The constructor builds the controls from the initial settings and stores them in fields through
 * out parameters. Confirm reads them back into Result and sets IsConfirmed before closing. Cancel
 * closes with IsConfirmed false, and reset writes the defaults into the controls without closing.
 * The caller reads IsConfirmed and Result once the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Business.WatchAssist;
using System;
using System.Globalization;

namespace GalvaRia.Product.OptionWatchFiltering
{
    /// <summary>
    /// 异动筛选设置窗口。
    /// </summary>
    public sealed class OptionWatchSettingWindow : GalvaRiaWindow
    {
        /// <summary>
        /// Control fields are null-forgiven because BuildContent assigns every one through out
        /// arguments during construction.
        /// </summary>
        private RadioButton _buyHandRadio = null!;
        private RadioButton _buyMultRadio = null!;
        private FxNumericStepper _buyHand = null!;
        private FxNumericStepper _buyMult = null!;

        private RadioButton _sellHandRadio = null!;
        private RadioButton _sellMultRadio = null!;
        private FxNumericStepper _sellHand = null!;
        private FxNumericStepper _sellMult = null!;

        private FxDoubleThumbSlider _riseSlider = null!;
        private FxDoubleThumbSlider _fallSlider = null!;

        /// <summary>
        /// Help texts shown under each group's input row.
        /// </summary>
        private const string DescBigBuy = "3秒内的单笔买入成交手数，超过设定手数或前一日该合约的平均成交量的设定倍数时，推送成交手数（红色）。可自定义阈值。";
        private const string DescBigSell = "3秒内的单笔卖出成交手数，超过设定手数或前一日该合约的平均成交量的设定倍数时，推送成交手数（绿色）。可自定义阈值。";
        private const string DescRiseQuickly = "合约1分钟内涨幅大于设定值，推送1分钟内的区间涨幅（红色）。";
        private const string DescFallQuickly = "合约1分钟内跌幅大于设定值，推送1分钟内的区间跌幅（绿色）。";

        /// <summary>
        /// Set true only by the confirm button; stays false if the window is closed any other way.
        /// </summary>
        public bool IsConfirmed { get; private set; }
        /// <summary>
        /// Starts as defaults and is replaced only on confirm, so without confirming it does not
        /// reflect the initial settings.
        /// </summary>
        public OptionWatchSettings Result { get; private set; } = OptionWatchSettings.CreateDefault();

        public OptionWatchSettingWindow(OptionWatchSettings initial)
            : base("异动设置", null, 520, 480)
        {
            TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
            ShowMinimizeButton = false;
            ShowMaximizeButton = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.SetWindowBackgroundKey("Brush.SurfaceTertiary");

            // Builds all controls from the initial settings; the control fields are usable only
            // after this call.
            WindowContent = BuildContent(initial);
        }

        private Control BuildContent(OptionWatchSettings s)
        {
            // Holds the four groups in order: large buy, large sell, rise band, fall band; each
            // group's radios use their own GroupName so the two pairs do not interfere.
            var root = new StackPanel { Orientation = Orientation.Vertical, Spacing = 14 };

            // ---- 大单买入 ----
            root.Children.Add(BuildBigGroup("大单买入", DescBigBuy,
                s.BigBuyUseHand, s.BigBuyHand, s.BigBuyMultiple, out _buyHandRadio, out _buyMultRadio, out _buyHand, out _buyMult, group: "bigbuy"));

            // ---- 大单卖出 ----
            root.Children.Add(BuildBigGroup("大单卖出", DescBigSell,
                s.BigSellUseHand, s.BigSellHand, s.BigSellMultiple, out _sellHandRadio, out _sellMultRadio, out _sellHand, out _sellMult, group: "bigsell"));

            // ---- 急速拉升 ----
            root.Children.Add(BuildBandGroup("急速拉升", DescRiseQuickly, "一分钟涨幅：", s.RiseLeft, s.RiseRight, out _riseSlider));

            // ---- 猛烈打压 ----
            root.Children.Add(BuildBandGroup("猛烈打压", DescFallQuickly, "一分钟跌幅：", s.FallLeft, s.FallRight, out _fallSlider));
            var resetButton = new FxButton
            {
                Content = "恢复默认",
                Variant = GalvaRiaButtonVariant.Default,
                Size = GalvaRiaControlSize.Medium,
                Width = 88,
                Height = 32
            };
            // Reset only changes the controls; Result and IsConfirmed stay unchanged until
            // confirm.
            resetButton.Click += (_, _) => ApplyDefault();

            var cancelButton = new FxButton
            {
                Content = "取消",
                Variant = GalvaRiaButtonVariant.Default,
                Size = GalvaRiaControlSize.Medium,
                Width = 88,
                Height = 32
            };
            cancelButton.Click += (_, _) => { IsConfirmed = false; Close(); };

            var confirmButton = new FxButton
            {
                Content = "确认",
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Medium,
                Width = 96,
                Height = 32
            };
            confirmButton.Click += (_, _) =>
            {
                // CollectResult also rewrites each stepper with its normalized integer before
                // Result is set.
                Result = CollectResult();
                IsConfirmed = true;
                Close();
            };

            // Three columns put reset at the left edge and cancel/confirm at the right, with the
            // star column absorbing the spare width.
            var buttonPanel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            buttonPanel.SetMarginMetrics(
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginLg);
            Grid.SetColumn(resetButton, 0);
            buttonPanel.Children.Add(resetButton);

            var rightButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            rightButtons.SetSpacingMetric(ComponentMetricKeys.GapMd);
            rightButtons.Children.Add(cancelButton);
            rightButtons.Children.Add(confirmButton);
            Grid.SetColumn(rightButtons, 2);
            buttonPanel.Children.Add(rightButtons);

            // Bordered card around the groups; its bottom margin is zero because the button panel
            // below brings its own top margin.
            var content = new Border
            {
                BorderThickness = new Thickness(1),
                Child = root
            };
            content.SetMarginMetrics(
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginNone);
            content.SetPaddingMetrics(
                ComponentMetricKeys.GapLg,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.GapLg,
                ComponentMetricKeys.MarginLg);
            content.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            content.SetBorderBrushKey("Brush.Border12");
            content.SetBackgroundKey("Brush.SurfaceTertiary");

            // The content row takes all free height and the button row only what it needs, so the
            // buttons stay at the bottom.
            var container = new Grid
            {
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            container.SetBackgroundKey("Brush.SurfaceTertiary");
            Grid.SetRow(content, 0);
            Grid.SetRow(buttonPanel, 1);
            container.Children.Add(content);
            container.Children.Add(buttonPanel);

            return container;
        }

        /// <summary>
        /// Builds one large-trade row and returns its controls through out parameters so the window
        /// can read and reset them later.
        /// </summary>
        private static Control BuildBigGroup(string title, string description,
            bool useHand, double hand, double multiple,
            out RadioButton handRadio, out RadioButton multRadio,
            out FxNumericStepper handBox, out FxNumericStepper multBox,
            string group)
        {
            // Both radios share the group name, so checking one unchecks the other; their initial
            // states come from useHand and are always opposite.
            handRadio = new FxRadioButton
            {
                Content = "手数",
                GroupName = group,
                IsChecked = useHand,
                Size = GalvaRiaControlSize.Small,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            multRadio = new FxRadioButton
            {
                Content = "倍量",
                GroupName = group,
                IsChecked = !useHand,
                Size = GalvaRiaControlSize.Small,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 4, 0)
            };

            handBox = CreateValueBox(hand);
            multBox = CreateValueBox(multiple);

            // Sets the initial enabled state: only the stepper for the chosen mode can be edited.
            UpdateBigGroupEditorState(handRadio, handBox, multBox);

            // Locals copy the out parameters because a lambda cannot capture out parameters.
            var handRadioRef = handRadio;
            var handBoxRef = handBox;
            var multBoxRef = multBox;

            // Both radios listen, so whichever IsChecked change arrives first brings the enabled
            // state in line with the hand radio.
            handRadio.PropertyChanged += (_, e) =>
            {
                if (e.Property == RadioButton.IsCheckedProperty)
                    UpdateBigGroupEditorState(handRadioRef, handBoxRef, multBoxRef);
            };
            multRadio.PropertyChanged += (_, e) =>
            {
                if (e.Property == RadioButton.IsCheckedProperty)
                    UpdateBigGroupEditorState(handRadioRef, handBoxRef, multBoxRef);
            };

            var inputRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };

            inputRow.Children.Add(CreateLabel(title + "：", 64, bold: true));
            inputRow.Children.Add(handRadio);
            inputRow.Children.Add(handBox);
            // Width 0 leaves the unit label unsized; CreateLabel sets a width only when it is
            // positive.
            inputRow.Children.Add(CreateLabel("手", width: 0));
            inputRow.Children.Add(multRadio);
            inputRow.Children.Add(multBox);
            inputRow.Children.Add(CreateLabel("倍", width: 0));

            return WrapWithDescription(inputRow, description);
        }

        private static Control BuildBandGroup(string title, string description,
            string paramName, double left, double right,
            out FxDoubleThumbSlider slider)
        {
            // Fractional range 0.1 to 1 shown with format "P1", so 0.1 reads as 10.0%; left and
            // right are passed through without clamping here.
            slider = new FxDoubleThumbSlider
            {
                Minimum = 0.1,
                Maximum = 1,
                MinValue = left,
                MaxValue = right,
                LabelStringFormat = "P1",
                RightOverLimitUseInfinity = true,
                Width = 300,
                VerticalAlignment = VerticalAlignment.Center
            };

            var inputRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };

            inputRow.Children.Add(CreateLabel(title + "：", 64, bold: true));
            inputRow.Children.Add(CreateLabel(paramName, width: 0));
            inputRow.Children.Add(slider);

            return WrapWithDescription(inputRow, description);
        }

        private static Control WrapWithDescription(Control inputRow, string description)
        {
            // Left margin 64 matches the width of the bold title label, so the help text lines up
            // under the inputs.
            var desc = new FxTextBlock
            {
                Text = description,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(64, 2, 0, 0)
            };
            desc.SetForegroundKey("Brush.TextTertiary");
            desc.SetFontSizeKey(FontKeys.Smaller);

            var container = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
            container.Children.Add(inputRow);
            container.Children.Add(desc);
            return container;
        }

        /// <summary>
        /// Integer-only stepper with minimum 1; the starting value is made a positive integer
        /// first, e.g. 0 becomes 1 and 5.8 becomes 5.
        /// </summary>
        private static FxNumericStepper CreateValueBox(double value)
        {
            var box = new FxNumericStepper
            {
                Variant = FxNumericStepperVariant.Compact,
                Width = 72,
                Minimum = 1,
                Step = 1,
                DecimalPlaces = 0,
                Value = ToPositiveIntegerDecimal(value),
                VerticalAlignment = VerticalAlignment.Center
            };
            return box;
        }

        private static void UpdateBigGroupEditorState(
            RadioButton handRadio,
            FxNumericStepper handBox,
            FxNumericStepper multBox)
        {
            // A null IsChecked counts as unchecked, which enables the multiple box.
            var useHand = handRadio.IsChecked == true;
            handBox.IsEnabled = useHand;
            multBox.IsEnabled = !useHand;
        }

        /// <summary>
        /// Bold labels use the primary text brush and all others the secondary one.
        /// </summary>
        private static FxTextBlock CreateLabel(string text, double width, bool bold = false)
        {
            var tb = new FxTextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (width > 0)
                tb.Width = width;
            if (bold)
            {
                tb.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                tb.SetForegroundKey("Brush.TextPrimary");
            }
            else
            {
                tb.SetForegroundKey("Brush.TextSecondary");
            }
            return tb;
        }

        private void ApplyDefault()
        {
            var d = OptionWatchSettings.CreateDefault();

            // Both radios are set explicitly so the pair is consistent even before the group's
            // exclusivity applies.
            _buyHandRadio.IsChecked = d.BigBuyUseHand;
            _buyMultRadio.IsChecked = !d.BigBuyUseHand;

            _buyHand.Value = ToPositiveIntegerDecimal(d.BigBuyHand);
            _buyMult.Value = ToPositiveIntegerDecimal(d.BigBuyMultiple);

            _sellHandRadio.IsChecked = d.BigSellUseHand;
            _sellMultRadio.IsChecked = !d.BigSellUseHand;

            _sellHand.Value = ToPositiveIntegerDecimal(d.BigSellHand);
            _sellMult.Value = ToPositiveIntegerDecimal(d.BigSellMultiple);

            // Refreshes the enabled state directly, in addition to any radio change handlers.
            UpdateBigGroupEditorState(_buyHandRadio, _buyHand, _buyMult);
            UpdateBigGroupEditorState(_sellHandRadio, _sellHand, _sellMult);

            // The slider thumbs get the default band edges unmodified.
            _riseSlider.MinValue = d.RiseLeft;
            _riseSlider.MaxValue = d.RiseRight;

            _fallSlider.MinValue = d.FallLeft;
            _fallSlider.MaxValue = d.FallRight;
        }
        /// <summary>
        /// Builds new settings from the current controls; the mode follows the hand radio, so an
        /// unchecked or null state means multiple mode.
        /// </summary>
        private OptionWatchSettings CollectResult()
        {
            return new OptionWatchSettings
            {
                BigBuyUseHand = _buyHandRadio.IsChecked == true,
                BigBuyHand = ReadPositiveIntegerValue(_buyHand),
                BigBuyMultiple = ReadPositiveIntegerValue(_buyMult),

                BigSellUseHand = _sellHandRadio.IsChecked == true,
                BigSellHand = ReadPositiveIntegerValue(_sellHand),
                BigSellMultiple = ReadPositiveIntegerValue(_sellMult),

                RiseLeft = _riseSlider.MinValue,
                RiseRight = _riseSlider.MaxValue,

                FallLeft = _fallSlider.MinValue,
                FallRight = _fallSlider.MaxValue
            };
        }

        /// <summary>
        /// Maps a double to a positive whole decimal: NaN, infinities and values below 1 become 1.
        /// Values above decimal.MaxValue are capped first because the cast would overflow.
        /// Everything else is truncated, e.g. 2.7 gives 2.
        /// </summary>
        private static decimal ToPositiveIntegerDecimal(double value)
        {
            if (!double.IsFinite(value) || value < 1)
            {
                return 1m;
            }

            if (value > (double)decimal.MaxValue)
            {
                return decimal.MaxValue;
            }

            return NormalizePositiveInteger((decimal)value);
        }

        /// <summary>
        /// Prefers the typed text over Value, so an edit not yet committed still counts. Integer
        /// style rejects a decimal point, so "12.5" fails both parses and the existing Value is
        /// used. The text is tried in the current culture, then the invariant one. The result is
        /// written back, e.g. " 0 " parses to 0 and ends as 1.
        /// </summary>
        private static double ReadPositiveIntegerValue(FxNumericStepper stepper)
        {
            var input = stepper.Text.Trim();
            if (decimal.TryParse(input, NumberStyles.Integer, CultureInfo.CurrentCulture, out var current) ||
                decimal.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out current))
            {
                stepper.Value = NormalizePositiveInteger(current);
            }

            var normalized = NormalizePositiveInteger(stepper.Value);
            stepper.Value = normalized;
            return decimal.ToDouble(normalized);
        }

        /// <summary>
        /// Truncates toward zero after raising anything below 1 to 1, e.g. 0.4 gives 1 and 3.9
        /// gives 3.
        /// </summary>
        private static decimal NormalizePositiveInteger(decimal value)
        {
            if (value < 1m)
            {
                return 1m;
            }

            return decimal.Truncate(value);
        }

    }
}

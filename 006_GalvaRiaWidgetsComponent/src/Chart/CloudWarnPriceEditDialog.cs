/*
 * Builds a fixed-size modal dialog where the user edits a price next to a read-only contract text.
 * Each text or stepper change runs RefreshPriceInputState, which parses the text, checks it
 * against optional inclusive bounds, marks the input as in error and opens or closes an anchored
 * hint callout. It also notifies the dialog base so confirmation can follow the result. Confirming
 * re-checks validity and then runs the callback that closes the window with true. Callers read the
 * raw InputText afterwards and can parse it with the shared TryParsePrice.
 * CloudWarnPriceValidation is a separate static check on a security and a price.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 云预警价编辑弹窗。
/// </summary>
internal sealed class CloudWarnPriceEditDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Fixed layout sizes in Avalonia device-independent units; the derived heights below depend on
    /// each other, so changing one usually means changing the others.
    /// </summary>
    private const double DialogWidth = 308d;
    private const double DialogHeight = 178d;
    private const double DialogTitleBarHostHeight = 40d;
    /// <summary>
    /// Content height 66 is the 58 field column plus 4 padding above and below.
    /// </summary>
    private const double DialogContentHeight = 66d;
    private const double DialogContentInnerPadding = 4d;
    private const double DialogFieldWidth = 132d;
    private const double DialogFieldHeight = 36d;
    private const double DialogFieldLabelHeight = 18d;
    /// <summary>
    /// Column height 58 is the 18 label height plus the 4 label gap plus the 36 field height.
    /// </summary>
    private const double DialogFieldColumnHeight = 58d;
    private const double DialogFieldHorizontalPadding = 8d;
    private const double DialogFieldBorderThickness = 1d;
    private const double DialogFieldLabelGap = 4d;
    private const double DialogFieldGap = 20d;
    private const double DialogButtonHeight = 32d;
    private const double DialogButtonWidth = 84d;

    private readonly CloudWarnPriceEditDialogContent _content;

    /// <summary>
    /// 初始化编辑弹窗。
    /// </summary>
    internal CloudWarnPriceEditDialog(
        Security security,
        string contractName,
        string initialPrice,
        double priceStep,
        int decimalPlaces,
        double? minimumPrice,
        double? maximumPrice)
        : base("编辑预警价", null, DialogWidth, DialogHeight)
    {
        // Fails before any window property is set when no security is given.
        ArgumentNullException.ThrowIfNull(security);

        // Equal minimum and maximum sizes fix the window at 308 by 178, and manual sizing keeps
        // the content from growing it.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        SizeToContent = SizeToContent.Manual;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The callback closes the window with a true result, and only the content's confirm path
        // runs it.
        _content = new CloudWarnPriceEditDialogContent(
            contractName,
            initialPrice,
            priceStep,
            decimalPlaces,
            minimumPrice,
            maximumPrice,
            () => Close(true));
        // Only the second margin metric is nonzero; the other three are set to none.
        _content.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);

        // The footer has a single primary action marked with the Confirm behavior; the content's
        // CanConfirm and ConfirmAsync overrides decide whether confirming goes through.
        ConfigureStandardDialogContent(
            _content,
            new GalvaRiaModalDialogFooterConfig(
                new[]
                {
                    new GalvaRiaModalDialogActionConfig(
                        "确认修改",
                        GalvaRiaButtonVariant.Primary,
                        GalvaRiaModalDialogActionBehavior.Confirm,
                        minWidth: DialogButtonWidth),
                },
                buttonHeight: DialogButtonHeight,
                buttonFontWeight: FontWeight.Medium),
            _content);
    }

    /// <summary>
    /// The base title bar height is replaced with the fixed 40 host height.
    /// </summary>
    protected override double GetTitleBarHeight()
    {
        return DialogTitleBarHostHeight;
    }

    protected override CornerRadius GetWindowCornerRadius()
    {
        // The radius is resolved from the large radius metric each time the base asks for it.
        return new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusLg));
    }

    /// <summary>
    /// 弹窗内输入的预警价。
    /// </summary>
    internal string InputText
    {
        // Raw text from the stepper, not parsed or range-checked; parse it with TryParsePrice.
        get { return _content.InputText; }
    }

    /// <summary>
    /// 尝试按当前文化或不变文化解析预警价。
    /// </summary>
    internal static bool TryParsePrice(string? text, out double price)
    {
        // The current culture is tried first and the invariant culture second. In a culture whose
        // decimal separator is a comma, "1234,5" parses directly to 1234.5. "1234.5" fails there
        // because Float style does not allow group separators, and the invariant parse then gives
        // 1234.5. Strings such as "Infinity" or "NaN" parse but are rejected by the IsFinite
        // check, and null or empty text returns false.
        return (double.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out price)
                || double.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out price))
               && double.IsFinite(price);
    }

    /// <summary>
    /// 编辑弹窗内容，包含合约展示与预警价输入。
    /// </summary>
    private sealed class CloudWarnPriceEditDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly FxNumericStepper _priceInput;
        private readonly GalvaRiaValidationCallout _priceRangeCallout;
        /// <summary>
        /// Step converted once to decimal for the stepper; see ToDecimalStep for its fallback of 1.
        /// </summary>
        private readonly decimal _priceStep;
        /// <summary>
        /// Bounds stay as nullable doubles for validation and the hint text, independent of whether
        /// they could also be applied to the stepper.
        /// </summary>
        private readonly double? _minimumPrice;
        private readonly double? _maximumPrice;
        /// <summary>
        /// Runs after a successful confirm; it is supplied by the owning window.
        /// </summary>
        private readonly Action _confirmAction;

        /// <summary>
        /// 初始化编辑弹窗内容。
        /// </summary>
        public CloudWarnPriceEditDialogContent(
            string? contract,
            string? initialPrice,
            double priceStep,
            int decimalPlaces,
            double? minimumPrice,
            double? maximumPrice,
            Action confirmAction)
        {
            _confirmAction = confirmAction ?? throw new ArgumentNullException(nameof(confirmAction));
            _priceStep = ToDecimalStep(priceStep);
            _minimumPrice = minimumPrice;
            _maximumPrice = maximumPrice;

            FxTextBlock contractLabel = CreateFieldLabel("合约");
            FxTextBlock priceLabel = CreateFieldLabel("预警价格");
            FxBorder contractField = new()
            {
                Width = DialogFieldWidth,
                Height = DialogFieldHeight,
                MinWidth = DialogFieldWidth,
                MinHeight = DialogFieldHeight,
                MaxWidth = DialogFieldWidth,
                MaxHeight = DialogFieldHeight,
                Padding = new global::Avalonia.Thickness(DialogFieldHorizontalPadding, 0d),
                BorderThickness = new global::Avalonia.Thickness(DialogFieldBorderThickness),
                Child = CreateContractText(contract),
            };
            contractField.SetBackgroundKey("Brush.SurfaceButtonBase");
            contractField.SetBorderBrushKey("Brush.Border04");
            contractField.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);

            // Empty text is allowed and stepping from empty is off, so an empty field stays empty
            // until typed. Decimal places are clamped to 0..8, so 10 becomes 8 and -1 becomes 0.
            // Range checking is done by IsManualPriceValid, not left to stepper clamping.
            _priceInput = new FxNumericStepper
            {
                Width = DialogFieldWidth,
                Height = DialogFieldHeight,
                MinWidth = DialogFieldWidth,
                MinHeight = DialogFieldHeight,
                MaxWidth = DialogFieldWidth,
                MaxHeight = DialogFieldHeight,
                Variant = FxNumericStepperVariant.Compact,
                Step = _priceStep,
                DecimalPlaces = Math.Clamp(decimalPlaces, 0, 8),
                PlaceholderText = "请输入预警价格",
                AllowEmptyText = true,
                AllowStepFromEmptyText = false,
                ClampValueOnCommit = false,
                RestrictToNumericInput = true,
                ShowSpinButtons = true,
                InputTextAlignment = global::Avalonia.Media.TextAlignment.Left,
                BackgroundBrushKey = "Brush.SurfaceButtonBrand10",
                BorderBrushKey = "Brush.BorderActive",
                ButtonHoverBackgroundBrushKey = "Brush.Interactive.HoverSurface",
            };
            // A bound is applied to the stepper only when it is present, finite and within decimal
            // range. For example, a maximum of 1e30 leaves the stepper unbounded above, while
            // IsWithinPriceBounds still rejects prices over 1e30.
            if (TryConvertBound(minimumPrice, out decimal minimumPriceValue))
            {
                _priceInput.Minimum = minimumPriceValue;
            }

            if (TryConvertBound(maximumPrice, out decimal maximumPriceValue))
            {
                _priceInput.Maximum = maximumPriceValue;
            }

            // The initial text is set before the handlers below are subscribed, so this assignment
            // does not refresh state; the explicit refresh at the end of the constructor covers
            // it.
            _priceInput.Text = initialPrice;
            _priceInput.InputTextBox.SetForegroundKey("Brush.TextPrimary");
            _priceInput.InputTextBox.SetFontSizeKey(FontKeys.Smaller);
            _priceInput.TextChanged += OnPriceTextChanged;
            _priceInput.ValueChanged += OnPriceValueChanged;
            // The callout is anchored to the price input and must exist before
            // RefreshPriceInputState first runs, since that method writes its message.
            _priceRangeCallout = new GalvaRiaValidationCallout
            {
                PlacementTarget = _priceInput,
                ShowIcon = false,
            };

            FxStackPanel contractColumn = CreateFieldColumn(contractLabel, contractField);
            FxStackPanel priceColumn = CreateFieldColumn(priceLabel, _priceInput);

            FxGrid inputGrid = new()
            {
                Width = DialogFieldWidth * 2d + DialogFieldGap,
                Height = DialogFieldColumnHeight,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions(
                    $"{DialogFieldWidth},{DialogFieldGap},{DialogFieldWidth}"),
            };
            inputGrid.Children.Add(contractColumn);
            Grid.SetColumn(contractColumn, 0);
            inputGrid.Children.Add(priceColumn);
            Grid.SetColumn(priceColumn, 2);

            FxBorder content = new()
            {
                Height = DialogContentHeight,
                MinHeight = DialogContentHeight,
                MaxHeight = DialogContentHeight,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                Padding = new global::Avalonia.Thickness(DialogContentInnerPadding),
                Child = inputGrid,
            };

            Content = content;
            // Sets the initial error and confirm state for the starting text; the callout cannot
            // open yet because the input has no top-level window.
            RefreshPriceInputState();
            // Closes the callout when the input leaves the visual tree so it does not stay open
            // after the dialog goes away.
            _priceInput.DetachedFromVisualTree += (_, _) => ClosePriceRangeCallout();
        }

        /// <summary>
        /// 编辑弹窗输入的预警价文本。
        /// </summary>
        public string InputText
        {
            get { return _priceInput.Text; }
        }

        /// <summary>
        /// 当前编辑内容是否允许确认。
        /// </summary>
        public override bool CanConfirm
        {
            // Recomputed from the current text on every read, so it always matches what is typed.
            get
            {
                return IsManualPriceValid(out _);
            }
        }

        /// <summary>
        /// 编辑弹窗打开后将输入焦点放到预警价格输入框。
        /// </summary>
        public override void OnDialogOpened()
        {
            _priceInput.FocusInput();
            _priceInput.InputTextBox.CaretIndex = InputText.Length;
            // Refreshes again now that the input is attached to a window, so an invalid initial
            // price can show its callout here.
            RefreshPriceInputState();
        }

        /// <summary>
        /// 提交编辑弹窗。
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            // Re-checks at confirm time and returns false without closing, even if the button
            // state has fallen behind.
            if (!CanConfirm)
            {
                return Task.FromResult(false);
            }

            _confirmAction();
            return Task.FromResult(true);
        }

        /// <summary>
        /// 预警价文本变化后刷新价格输入状态。
        /// </summary>
        private void OnPriceTextChanged(object? sender, global::Avalonia.Controls.TextChangedEventArgs e)
        {
            RefreshPriceInputState();
        }

        /// <summary>
        /// 预警价微调变化后刷新价格输入状态。
        /// </summary>
        private void OnPriceValueChanged(object? sender, FxNumericStepperValueChangedEventArgs e)
        {
            RefreshPriceInputState();
        }

        /// <summary>
        /// 刷新预警价输入控件的错误展示和弹窗按钮状态。
        /// </summary>
        private void RefreshPriceInputState()
        {
            // The error shows only for non-blank input. "abc" shows an error with "请输入有效价格". Blank
            // text shows no error, but confirming stays disabled because parsing fails.
            bool hasInput = !string.IsNullOrWhiteSpace(InputText);
            bool priceValid = IsManualPriceValid(out _);
            bool isPriceError = hasInput && !priceValid;

            _priceInput.IsError = isPriceError;
            // The message is set before the callout opens, so it never appears with stale text.
            string priceRangeHint = isPriceError ? ResolveErrorHint() : string.Empty;
            _priceRangeCallout.Message = priceRangeHint;
            if (isPriceError)
            {
                ShowPriceRangeCallout();
            }
            else
            {
                ClosePriceRangeCallout();
            }

            // Runs on every refresh, even when nothing changed, so the dialog base always sees the
            // latest validity.
            NotifyDialogStateChanged();
        }

        /// <summary>
        /// 判断当前编辑价格是否合法。
        /// </summary>
        private bool IsManualPriceValid(out double price)
        {
            // Fails on unparsable text; otherwise the parsed price is returned through price and
            // must also fall within the bounds.
            if (!TryParsePrice(InputText, out price))
            {
                return false;
            }

            return IsWithinPriceBounds(price);
        }

        /// <summary>
        /// 判断当前编辑价格是否位于允许范围内。
        /// </summary>
        private bool IsWithinPriceBounds(double price)
        {
            // Both bounds are inclusive, and a missing bound leaves that side open. With a minimum
            // of 10 and a maximum of 20, both 10 and 20 pass and 20.01 fails.
            return (!_minimumPrice.HasValue || price >= _minimumPrice.Value)
                   && (!_maximumPrice.HasValue || price <= _maximumPrice.Value);
        }

        /// <summary>
        /// 按输入格式返回错误提示；价格区间只由价格输入框提示。
        /// </summary>
        private string ResolveErrorHint()
        {
            // Parses again to tell an unreadable entry apart from an out-of-range one; it returns
            // empty when the price is valid.
            if (!TryParsePrice(InputText, out double price))
            {
                return "请输入有效价格";
            }

            if (!IsWithinPriceBounds(price))
            {
                return FormatPriceRangeHint(_minimumPrice, _maximumPrice);
            }

            return string.Empty;
        }

        /// <summary>
        /// 显示价格范围提示框。
        /// </summary>
        private void ShowPriceRangeCallout()
        {
            // Opens only once the input belongs to a top-level window and the callout is not
            // already open.
            if (TopLevel.GetTopLevel(_priceInput) is null || _priceRangeCallout.IsOpen)
            {
                return;
            }

            _priceRangeCallout.IsOpen = true;
        }

        /// <summary>
        /// 关闭价格范围提示框。
        /// </summary>
        private void ClosePriceRangeCallout()
        {
            // Closing is a no-op when the callout is already closed, so it can be called on every
            // refresh.
            if (!_priceRangeCallout.IsOpen)
            {
                return;
            }

            _priceRangeCallout.IsOpen = false;
        }

        /// <summary>
        /// 创建带 label 的输入列。
        /// </summary>
        private static FxStackPanel CreateFieldColumn(Control label, Control field)
        {
            // Stacks the label above the field with the 4-unit label gap inside a 132-wide column.
            FxStackPanel stackPanel = new()
            {
                Width = DialogFieldWidth,
                Orientation = global::Avalonia.Layout.Orientation.Vertical,
                Spacing = DialogFieldLabelGap,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
            };
            stackPanel.Children.Add(label);
            stackPanel.Children.Add(field);
            return stackPanel;
        }

        private static string FormatPriceRangeHint(double? minimumPrice, double? maximumPrice)
        {
            // The range text follows the fixed prefix, for example "价格范围：10~20".
            return "价格范围：" + FormatPriceRange(minimumPrice, maximumPrice);
        }

        /// <summary>
        /// 格式化可编辑价格范围。
        /// </summary>
        private static string FormatPriceRange(double? minimumPrice, double? maximumPrice)
        {
            // With a minimum of 10 and a maximum of 20 the result is "10~20". With only a minimum
            // it is "≥ 10", with only a maximum "≤ 20", and with neither "不限".
            if (minimumPrice is not null && maximumPrice is not null)
            {
                return $"{FormatBound(minimumPrice.Value)}~{FormatBound(maximumPrice.Value)}";
            }

            if (minimumPrice is not null)
            {
                return $"≥ {FormatBound(minimumPrice.Value)}";
            }

            return maximumPrice is not null ? $"≤ {FormatBound(maximumPrice.Value)}" : "不限";
        }

        /// <summary>
        /// 格式化价格边界值。
        /// </summary>
        private static string FormatBound(double value)
        {
            // The general format in the current culture gives 0.5 as "0,5" in a comma-decimal
            // culture, which matches how TryParsePrice tries that culture first.
            return value.ToString("G", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// 创建字段 label。
        /// </summary>
        private static FxTextBlock CreateFieldLabel(string text)
        {
            // The label is held at exactly 18 units high so the column totals 58 with the gap and
            // the field.
            FxTextBlock label = new FxTextBlock
            {
                Text = text,
                Height = DialogFieldLabelHeight,
                MinHeight = DialogFieldLabelHeight,
                MaxHeight = DialogFieldLabelHeight,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                FontWeight = FontWeight.Medium,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            };
            label.SetForegroundKey("Brush.TextPrimary");
            label.SetFontSizeKey(FontKeys.Smaller);
            return label;
        }

        /// <summary>
        /// 创建只读的合约文本。
        /// </summary>
        private static FxTextBlock CreateContractText(string? contract)
        {
            // Hit testing is off so clicks pass through; long text is cut with an ellipsis inside
            // the 132-wide field less its 8-unit side padding.
            FxTextBlock contractText = new FxTextBlock
            {
                Text = contract,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false,
            };
            contractText.SetForegroundKey("Brush.TextTertiary");
            contractText.SetFontSizeKey(FontKeys.Smaller);
            return contractText;
        }

        /// <summary>
        /// 将合约预警价的价格步长转换为数值步进器步进值。
        /// </summary>
        private static decimal ToDecimalStep(double priceStep)
        {
            // Non-finite, zero or negative steps fall back to 1, so 0 gives 1m and 0.01 gives
            // 0.01m.
            if (!double.IsFinite(priceStep) || priceStep <= 0d)
            {
                return 1m;
            }

            try
            {
                // The explicit double-to-decimal conversion throws OverflowException outside
                // decimal range, such as for 1e30, and that case also falls back to 1.
                return (decimal)priceStep;
            }
            catch (OverflowException)
            {
                return 1m;
            }
        }

        /// <summary>
        /// 将可选数值边界转换为 decimal。
        /// </summary>
        private static bool TryConvertBound(double? value, out decimal result)
        {
            // The range check comes before the cast so that null, NaN, infinities and out-of-range
            // values return false instead of throwing.
            if (value is not null
                && double.IsFinite(value.Value)
                && value.Value >= (double)decimal.MinValue
                && value.Value <= (double)decimal.MaxValue)
            {
                result = (decimal)value.Value;
                return true;
            }

            result = default;
            return false;
        }
    }
}

/// <summary>
/// Checks a security and a price on their own: it requires a non-null security that
/// Security.IsNullOrBad does not reject, plus a finite price. It does no text parsing and does not
/// apply the dialog's price bounds.
/// </summary>
internal static class CloudWarnPriceValidation
{
    public static bool IsValid(Security? security, double price)
    {
        return security is not null && !Security.IsNullOrBad(security) && double.IsFinite(price);
    }
}

/*
 * Lets the user view and edit a simulation broker account's customized margin rate (a whole
 * percent) and fee rate multiplier (two decimal places) inside a modal dialog. On load it fetches
 * the account's rates from the trade caller service, keeps the effective values as originals plus
 * any raw pending values, and fills two numeric steppers. Every text, value or focus change
 * recomputes whether Confirm and Restore Defaults are enabled, and the dialog host is notified
 * only when either flag flips. Confirm normalizes and truncates the inputs, sends them, clears the
 * account's commission and margin cache and reloads, succeeding only if the reload shows the saved
 * values as effective or pending. A shared version counter makes an in-flight load discard its
 * result once a newer load or a save has started.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Trade;

internal sealed class SimulationAccountSettingsPanel : GalvaRiaModalDialogContentBase
{
    /// <summary>
    /// Fee rates are kept to two decimal places everywhere: stepper precision, truncation before
    /// save, display formatting and comparisons.
    /// </summary>
    private const int FeeRateDecimalPlaces = 2;

    private readonly BrokerAccount _account;
    private readonly ITradeCallerService _tradeCallerService = ServiceLocator.GetService<ITradeCallerService>();
    private readonly FxNumericStepper _marginRateStepper;
    private readonly FxNumericStepper _feeRateStepper;
    private readonly FxTextBlock _marginPendingBlock;
    private readonly FxTextBlock _feePendingBlock;
    /// <summary>
    /// Cached flag returned to the dialog host; only UpdateDialogState changes it.
    /// </summary>
    private bool _canRestoreDefaults;
    /// <summary>
    /// Touched flags are set only by changes made while the user has keyboard focus in the stepper,
    /// never by programmatic writes. They stop a non-forced load from overwriting edits and decide
    /// whether a server pending value is kept on save.
    /// </summary>
    private bool _marginRateInputTouched;
    private bool _feeRateInputTouched;
    /// <summary>
    /// True only while SetRateStepperValue assigns a value, so change events raised by that
    /// assignment are not taken as user edits.
    /// </summary>
    private bool _isApplyingRateValues;
    /// <summary>
    /// Incremented by each load and each save; a load applies its result only if no other increment
    /// happened while it awaited the service.
    /// </summary>
    private int _rateLoadVersion;
    /// <summary>
    /// Blocks re-entrant saves and keeps Confirm disabled while a save is in flight.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Last effective rates from the server, stored untruncated; until the first successful load
    /// they equal the defaults. Also used as parse fallbacks when comparing and saving.
    /// </summary>
    private decimal _originalMarginRate = DefaultMarginRate;
    private decimal _originalFeeRate = DefaultFeeRate;
    /// <summary>
    /// Raw pending rates from the server, which are scheduled values not yet in effect; one counts
    /// as pending only if it parses as a decimal.
    /// </summary>
    private string _pendingMarginRate = string.Empty;
    private string _pendingFeeRate = string.Empty;
    /// <summary>
    /// Starts true, but the constructor's UpdateDialogState recomputes it.
    /// </summary>
    private bool _canConfirm = true;

    private const double RowHeight = 24d;
    private const double InputWidth = 64d;
    private const double InputHeight = 24d;
    private static readonly decimal DefaultMarginRate = 3m;
    private static readonly decimal DefaultFeeRate = 5.00m;
    /// <summary>
    /// Clamp range shared by both steppers and by every parse of their text.
    /// </summary>
    private static readonly decimal MinimumRate = 0m;
    private static readonly decimal MaximumRate = 100m;

    /// <summary>
    /// With defaults in the steppers and originals equal to the defaults, the final
    /// UpdateDialogState turns both Confirm and Restore Defaults off and notifies the host. The
    /// real rates arrive later through OnLoaded.
    /// </summary>
    public SimulationAccountSettingsPanel(BrokerAccount account)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _marginRateStepper = CreateRateStepper(DefaultMarginRate, 1m, 0);
        _feeRateStepper = CreateRateStepper(DefaultFeeRate, 0.01m, FeeRateDecimalPlaces);
        _marginPendingBlock = CreatePendingValueTextBlock();
        _feePendingBlock = CreatePendingValueTextBlock();
        ApplyLegacyStepperInputStyle(_marginRateStepper);
        ApplyLegacyStepperInputStyle(_feeRateStepper);
        AttachRateStepperState(_marginRateStepper, () => _marginRateInputTouched = true);
        AttachRateStepperState(_feeRateStepper, () => _feeRateInputTouched = true);
        // On focus loss the text is clamped and truncated. For example, margin "3.7" becomes 3 and
        // fee "5.019" becomes 5.01.
        _marginRateStepper.LostFocus += (_, _) => NormalizeMarginInput();
        _feeRateStepper.LostFocus += (_, _) => NormalizeFeeInput();
        Content = BuildContent();
        Loaded += OnLoaded;
        UpdateDialogState();
    }

    public override bool CanRestoreDefaults => _canRestoreDefaults;

    public override bool CanConfirm => _canConfirm;

    public override bool CloseOnConfirmSuccess => false;

    /// <summary>
    /// Both fields are marked touched explicitly because SetRateStepperValue suppresses touch
    /// detection. This stops a pending load from overwriting the defaults and makes a save send
    /// them instead of preserved pending values.
    /// </summary>
    public override void RestoreDefaults()
    {
        _marginRateInputTouched = true;
        _feeRateInputTouched = true;
        SetRateStepperValue(_marginRateStepper, DefaultMarginRate);
        SetRateStepperValue(_feeRateStepper, DefaultFeeRate);
        UpdateDialogState();
    }

    public override Task<bool> ConfirmAsync()
    {
        return SaveAsync();
    }

    /// <summary>
    /// Returns false on re-entry; otherwise returns true when there is nothing to send, or the
    /// result of the post-save refresh.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        if (_isSaving)
        {
            return false;
        }

        // Normalizing first writes the clamped, truncated values back, so the parse below sees the
        // same numbers the user now sees.
        NormalizeMarginInput();
        NormalizeFeeInput();

        var parsedMarginRate = ParseSafe(_marginRateStepper.Text, _originalMarginRate, MinimumRate, MaximumRate);
        var parsedFeeRate = ParseSafe(_feeRateStepper.Text, _originalFeeRate, MinimumRate, MaximumRate);
        var marginRateChanged = parsedMarginRate != _originalMarginRate;
        var feeRateChanged = parsedFeeRate != _originalFeeRate;
        // Even with both steppers unchanged, a save still goes out when the server holds pending
        // values; the preserve step below then resends them.
        if (!marginRateChanged && !feeRateChanged && !HasPendingValues())
        {
            return true;
        }

        // A field the user neither touched nor changed is sent as its server pending value, so
        // saving one rate does not cancel a change already scheduled for the other. For example,
        // if pending fee is "6.5", effective fee is 5.00 and only margin moves 3→4, the fee is
        // sent as 6.5.
        if (ShouldPreservePendingValue(_feeRateInputTouched, feeRateChanged, _pendingFeeRate, out var pendingFeeRate))
        {
            parsedFeeRate = pendingFeeRate;
        }

        if (ShouldPreservePendingValue(_marginRateInputTouched, marginRateChanged, _pendingMarginRate, out var pendingMarginRate))
        {
            parsedMarginRate = pendingMarginRate;
        }

        // Margin is truncated to a whole number and fee to two places, so a preserved pending fee
        // "6.567" is sent as 6.56. The snapshot is kept to verify the refresh.
        var saveSnapshot = new RateSaveSnapshot(
            decimal.Truncate(parsedMarginRate),
            TruncateDecimalPlaces(parsedFeeRate, FeeRateDecimalPlaces));

        _isSaving = true;
        // Bumping the version makes any load already awaiting the service discard its result, so
        // stale values cannot land over the save.
        _rateLoadVersion++;
        UpdateDialogState();

        try
        {
            var authenticationService = ServiceLocator.GetService<IAuthenticationService>();
            // The margin is sent as an int and the fee as a double.
            var response = await _tradeCallerService.SetCustomizedRate(_account, new SetCustomizedRateArg
            {
                UserId = authenticationService?.UserId ?? string.Empty,
                CommissionRate = Convert.ToDouble(saveSnapshot.FeeRate),
                MarginRate = Convert.ToInt32(saveSnapshot.MarginRate)
            });

            if (response.IsError)
            {
                LogHelper.Trade.LogError($"[SimulationAccountSettingsPanel] Save customized rate failed. errorNo={response.ErrorNo}, errorMsg={response.ErrorMsg}");
                ToastService.ShowError("", 3000);
                return false;
            }

            // The reload uses forceApply so touched flags cannot block it, and expectedSave so it
            // counts only if the server shows the saved values.
            _tradeCallerService.ClearCommissionAndMarginCache(_account);
            var refreshSuccess = await LoadCustomizedRateAsync(forceApply: true, expectedSave: saveSnapshot);
            // The save call itself succeeded here, but the method still returns false because the
            // refresh did not confirm it.
            if (!refreshSuccess)
            {
                LogHelper.Trade.LogError($"[SimulationAccountSettingsPanel] Save customized rate was not reflected by refresh. margin={saveSnapshot.MarginRate}, fee={saveSnapshot.FeeRate:F2}");
                ToastService.ShowError("", 3000);
            }

            return refreshSuccess;
        }
        finally
        {
            // Runs even when the service call throws, so Confirm is never left disabled by a stuck
            // saving flag.
            _isSaving = false;
            UpdateDialogState();
        }
    }

    /// <summary>
    /// As an async void handler, any exception escaping it would reach the synchronization context,
    /// so load failures are caught and logged here.
    /// </summary>
    private async void OnLoaded(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            await LoadCustomizedRateAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[SimulationAccountSettingsPanel] Load customized rate failed: " + ex);
        }
    }

    private Control BuildContent()
    {
        var contentPanel = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        contentPanel.SetSpacingMetric(ComponentMetricKeys.PaddingMd);
        contentPanel.Children.Add(CreateInputRow("保证金率", _marginPendingBlock, "交易所标准 +", _marginRateStepper, "%"));
        contentPanel.Children.Add(CreateInputRow("手续费率", _feePendingBlock, "交易所标准 *", _feeRateStepper, "倍"));
        contentPanel.Children.Add(CreateNoteText());

        return contentPanel;
    }

    /// <summary>
    /// A star column holds the label and pending block on the left; an auto-sized column keeps the
    /// prefix, input and suffix together on the right.
    /// </summary>
    private Control CreateInputRow(string label, FxTextBlock pendingBlock, string prefix, FxNumericStepper input, string suffix)
    {
        var grid = new FxGrid
        {
            Height = RowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition(1d, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1d, GridUnitType.Auto));

        var titlePanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.SetSpacingMetric(ComponentMetricKeys.PaddingXs);
        titlePanel.Children.Add(CreateText(label, "Brush.TextPrimary", FontKeys.Smaller, LineHeightKeys.Height18, FontWeight.Medium));
        titlePanel.Children.Add(pendingBlock);
        Grid.SetColumn(titlePanel, 0);
        grid.Children.Add(titlePanel);

        var inputPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        inputPanel.SetSpacingMetric(ComponentMetricKeys.PaddingMd);
        inputPanel.Children.Add(CreateText(prefix, "Brush.TextSecondary", FontKeys.Smallest, LineHeightKeys.Height15, FontWeight.Normal));
        inputPanel.Children.Add(input);
        inputPanel.Children.Add(CreateText(suffix, "Brush.TextSecondary", FontKeys.Smallest, LineHeightKeys.Height15, FontWeight.Normal));
        Grid.SetColumn(inputPanel, 1);
        grid.Children.Add(inputPanel);

        return grid;
    }

    /// <summary>
    /// The stepper itself enforces the 0–100 range; margin uses step 1 with no decimals, and fee
    /// uses 0.01 with two decimals.
    /// </summary>
    private static FxNumericStepper CreateRateStepper(decimal value, decimal step, int decimalPlaces)
    {
        return new FxNumericStepper
        {
            Variant = FxNumericStepperVariant.Compact,
            Value = value,
            Minimum = MinimumRate,
            Maximum = MaximumRate,
            Step = step,
            DecimalPlaces = decimalPlaces,
            RestrictToNumericInput = true,
            ShowSpinButtons = false,
            OverlayInputSize = GalvaRiaControlSize.Small,
            InputTextAlignment = TextAlignment.Center,
            Width = InputWidth,
            Height = InputHeight,
            MinHeight = InputHeight,
            MaxHeight = InputHeight,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Styles the stepper's inner text box, applies its current focus and hover look, then wires
    /// handlers that keep that look updated.
    /// </summary>
    private static void ApplyLegacyStepperInputStyle(FxNumericStepper stepper)
    {
        var input = stepper.InputTextBox;
        input.Size = GalvaRiaControlSize.Small;
        input.FontWeight = FontWeight.Normal;
        input.VerticalContentAlignment = VerticalAlignment.Center;
        input.SetFontSizeKey(FontKeys.Smallest);
        ThemeMotionAttached.SetBrushTransitionDurationKey(input, "duration.fast");
        ApplyInputVisualState(input, input.IsKeyboardFocusWithin, input.IsPointerOver);
        AttachInputState(input);
    }

    /// <summary>
    /// TextChanged and ValueChanged both mark the field touched only for user edits, and every
    /// change re-evaluates the dialog flags. Focus changes re-evaluate them too.
    /// </summary>
    private void AttachRateStepperState(FxNumericStepper stepper, Action markTouched)
    {
        stepper.TextChanged += (_, _) =>
        {
            if (!_isApplyingRateValues && IsUserEditingRateStepper(stepper))
            {
                markTouched();
            }

            UpdateDialogState();
        };
        stepper.ValueChanged += (_, _) =>
        {
            if (!_isApplyingRateValues && IsUserEditingRateStepper(stepper))
            {
                markTouched();
            }

            UpdateDialogState();
        };
        stepper.PropertyChanged += (_, args) =>
        {
            if (args.Property == InputElement.IsKeyboardFocusWithinProperty)
            {
                UpdateDialogState();
            }
        };
    }

    /// <summary>
    /// Checks the inner text box as well as the stepper, since either may hold keyboard focus while
    /// the user types.
    /// </summary>
    private static bool IsUserEditingRateStepper(FxNumericStepper stepper)
    {
        return stepper.IsKeyboardFocusWithin || stepper.InputTextBox.IsKeyboardFocusWithin;
    }

    private static FxTextBlock CreatePendingValueTextBlock()
    {
        var textBlock = CreateText(string.Empty, "Brush.TextSecondary", FontKeys.Smallest, LineHeightKeys.Height15, FontWeight.Normal);
        textBlock.IsVisible = false;
        return textBlock;
    }

    /// <summary>
    /// The Tag marker makes the method idempotent, so repeated calls do not stack handlers. Hover
    /// is tracked in a captured local updated by pointer events, while focus is read live on each
    /// call.
    /// </summary>
    private static void AttachInputState(FxTextBox input)
    {
        if (input.Tag is string tag && tag == "simulation-rate-stepper-input-state")
        {
            return;
        }

        input.Tag = "simulation-rate-stepper-input-state";
        var hovered = input.IsPointerOver;
        input.BindThemeTokens(() => ApplyInputVisualState(input, input.IsKeyboardFocusWithin, hovered));
        input.PointerEntered += (_, _) =>
        {
            hovered = true;
            ApplyInputVisualState(input, input.IsKeyboardFocusWithin, hovered);
        };
        input.PointerExited += (_, _) =>
        {
            hovered = false;
            ApplyInputVisualState(input, input.IsKeyboardFocusWithin, hovered);
        };
        input.GotFocus += (_, _) => ApplyInputVisualState(input, input.IsKeyboardFocusWithin, hovered);
        input.LostFocus += (_, _) => ApplyInputVisualState(input, input.IsKeyboardFocusWithin, hovered);
        ApplyInputVisualState(input, input.IsKeyboardFocusWithin, hovered);
    }

    private void NormalizeMarginInput()
    {
        NormalizeRateInput(_marginRateStepper, DefaultMarginRate, 0);
    }

    private void NormalizeFeeInput()
    {
        NormalizeRateInput(_feeRateStepper, DefaultFeeRate, FeeRateDecimalPlaces);
    }

    /// <summary>
    /// The host is notified only when at least one flag actually changes, which avoids redundant
    /// notifications on every keystroke.
    /// </summary>
    private void UpdateDialogState()
    {
        var canRestoreDefaults = !IsUsingDefaultValues();
        var canConfirm = !ShouldDisableConfirm();
        if (_canRestoreDefaults == canRestoreDefaults && _canConfirm == canConfirm)
        {
            return;
        }

        _canRestoreDefaults = canRestoreDefaults;
        _canConfirm = canConfirm;
        NotifyDialogStateChanged();
    }

    /// <summary>
    /// Confirm is disabled while saving, or when there is nothing to send: no pending values and
    /// stepper values equal to the originals. A pending value keeps Confirm enabled even when the
    /// steppers match.
    /// </summary>
    private bool ShouldDisableConfirm()
    {
        return _isSaving || (!HasPendingValues() && IsMatchingEffectiveValues());
    }

    private bool HasPendingValues()
    {
        return HasPendingValue(_pendingMarginRate) || HasPendingValue(_pendingFeeRate);
    }

    /// <summary>
    /// A raw value counts as pending only if it parses as a decimal under the invariant culture.
    /// </summary>
    private static bool HasPendingValue(string rawValue)
    {
        return decimal.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Only the fee is truncated here. Fee text "5.009" matches an original 5.00, but margin text
    /// "3.5" does not match 3 until focus loss normalizes it.
    /// </summary>
    private bool IsMatchingEffectiveValues()
    {
        var marginRate = ParseSafe(_marginRateStepper.Text, _originalMarginRate, MinimumRate, MaximumRate);
        var feeRate = ParseSafe(_feeRateStepper.Text, _originalFeeRate, MinimumRate, MaximumRate);
        feeRate = TruncateDecimalPlaces(feeRate, FeeRateDecimalPlaces);

        return marginRate == _originalMarginRate && feeRate == _originalFeeRate;
    }

    /// <summary>
    /// Defaults serve as the parse fallback, so unparsable text counts as default, and Restore
    /// Defaults stays off for it.
    /// </summary>
    private bool IsUsingDefaultValues()
    {
        var marginRate = ParseSafe(_marginRateStepper.Text, DefaultMarginRate, MinimumRate, MaximumRate);
        var feeRate = ParseSafe(_feeRateStepper.Text, DefaultFeeRate, MinimumRate, MaximumRate);
        feeRate = TruncateDecimalPlaces(feeRate, FeeRateDecimalPlaces);

        return marginRate == DefaultMarginRate && feeRate == DefaultFeeRate;
    }

    private static FxTextBlock CreateNoteText()
    {
        var textBlock = CreateText(
            "注意：\n1.每日16:00前修改，当前交易日结算时生效；16:00后修改的，下个交易日结算时生效。\n2.该配置仅普通模拟账户生效，模拟比赛账户不生效。\n3.交易所标准以交易所官网公布信息为准。",
            "Brush.TextTertiary",
            FontKeys.Smallest,
            LineHeightKeys.Height15,
            FontWeight.Normal);
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
        return textBlock;
    }

    /// <summary>
    /// The line height is bound through a dynamic resource, so it follows resource changes instead
    /// of being fixed at creation.
    /// </summary>
    private static FxTextBlock CreateText(string text, string foregroundKey, string fontSizeKey, string lineHeightKey, FontWeight fontWeight)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            FontWeight = fontWeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetForegroundKey(foregroundKey);
        textBlock.SetFontSizeKey(fontSizeKey);
        textBlock.Bind(
            Avalonia.Controls.TextBlock.LineHeightProperty,
            new DynamicResourceExtension(lineHeightKey));

        return textBlock;
    }

    /// <summary>
    /// Falls back to the default, not the original, when the text does not parse. For example,
    /// margin "150" becomes 100, and fee "abc" becomes 5.00.
    /// </summary>
    private void NormalizeRateInput(FxNumericStepper stepper, decimal fallback, int maxDecimalPlaces)
    {
        var parsed = ParseSafe(stepper.Text, fallback, MinimumRate, MaximumRate);
        if (maxDecimalPlaces <= 0)
        {
            SetRateStepperValue(stepper, decimal.Truncate(parsed));
            return;
        }

        SetRateStepperValue(stepper, TruncateDecimalPlaces(parsed, maxDecimalPlaces));
    }

    /// <summary>
    /// Change handlers raised during the assignment see the flag set, and try/finally clears it
    /// even if the assignment throws.
    /// </summary>
    private void SetRateStepperValue(FxNumericStepper stepper, decimal value)
    {
        _isApplyingRateValues = true;
        try
        {
            stepper.Value = value;
        }
        finally
        {
            _isApplyingRateValues = false;
        }
    }

    /// <summary>
    /// Returns true only when the field is untouched and unchanged and the raw pending value
    /// parses; otherwise the out value is 0.
    /// </summary>
    private static bool ShouldPreservePendingValue(bool inputTouched, bool valueChanged, string pendingRawValue, out decimal pendingValue)
    {
        if (!inputTouched &&
            !valueChanged &&
            decimal.TryParse(pendingRawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out pendingValue))
        {
            return true;
        }

        pendingValue = 0m;
        return false;
    }

    /// <summary>
    /// The hover background applies only when the box is unfocused. Focus switches to the active
    /// border brush, the Sm border metric and Xs padding, instead of Border04, BorderXs and
    /// PaddingMd.
    /// </summary>
    private static void ApplyInputVisualState(FxTextBox input, bool focused, bool hovered)
    {
        TextBoxExtension.SetBackgroundKey(input,
            !focused && hovered ? "Brush.SurfaceHover" : "Brush.SurfaceButtonBase");
        input.SetBorderBrushKey(focused ? "Brush.BorderActive" : "Brush.Border04");
        var innerHorizontalPadding = ThemeMetricExtension.EvaluateMetricExpression(
            focused ? ComponentMetricKeys.PaddingXs : ComponentMetricKeys.PaddingMd);
        input.Padding = new Thickness(innerHorizontalPadding, 0, innerHorizontalPadding, 0);
        input.BorderThickness = new Thickness(
            ThemeMetricExtension.EvaluateMetricExpression(focused ? ComponentMetricKeys.BorderSm : ComponentMetricKeys.BorderXs));
        input.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
    }

    /// <summary>
    /// Truncates and then formats with G29, so 3.9 is shown as "3". The same format is used to
    /// compare pending and current values.
    /// </summary>
    private static string FormatMarginText(decimal value)
    {
        return decimal.Truncate(value).ToString("G29", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// F2 always gives two places, so 5 becomes "5.00" and 5.019 becomes "5.01".
    /// </summary>
    private static string FormatFeeText(decimal value)
    {
        return TruncateDecimalPlaces(value, FeeRateDecimalPlaces).ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Truncates toward zero by scaling. For example, 5.019 with 2 places gives 501.9 → 501 → 5.01.
    /// Places 1–4 use exact decimal factors; others go through Math.Pow on doubles.
    /// </summary>
    private static decimal TruncateDecimalPlaces(decimal value, int decimalPlaces)
    {
        if (decimalPlaces <= 0)
        {
            return decimal.Truncate(value);
        }

        var factor = decimalPlaces switch
        {
            1 => 10m,
            2 => 100m,
            3 => 1000m,
            4 => 10000m,
            _ => (decimal)Math.Pow(10, decimalPlaces)
        };
        return decimal.Truncate(value * factor) / factor;
    }

    /// <summary>
    /// Unparsable text returns the fallback unclamped; parsed values are clamped, so "-2" gives 0
    /// and "120" gives 100.
    /// </summary>
    private static decimal ParseSafe(string? text, decimal fallback, decimal min, decimal max)
    {
        if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            return fallback;
        }

        return Math.Clamp(result, min, max);
    }

    /// <summary>
    /// The block is hidden when the pending value does not parse or formats the same as the current
    /// value. For example, current 5.00 with pending "5.004" both format as "5.00", so nothing is
    /// shown.
    /// </summary>
    private static void UpdatePendingValueText(
        FxTextBlock target,
        string rawValue,
        string formattedCurrentValue,
        string unit,
        Func<decimal, string> formatter)
    {
        if (!decimal.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            target.Text = string.Empty;
            target.IsVisible = false;
            return;
        }

        var formattedPendingValue = formatter(value);
        var hasPendingValue = !string.Equals(formattedPendingValue, formattedCurrentValue, StringComparison.Ordinal);
        target.Text = hasPendingValue ? $"（待生效：{formattedPendingValue}{unit}）" : string.Empty;
        target.IsVisible = hasPendingValue;
    }

    /// <summary>
    /// Returns false without touching any state when the call fails, no row is returned, a newer
    /// load or save began, the user has edits and forceApply is off, or the data does not reflect
    /// expectedSave.
    /// </summary>
    private async Task<bool> LoadCustomizedRateAsync(bool forceApply = false, RateSaveSnapshot? expectedSave = null)
    {
        // The version is captured before the await, so the check after it can detect a newer load
        // or save.
        var loadVersion = ++_rateLoadVersion;
        var authenticationService = ServiceLocator.GetService<IAuthenticationService>();
        var result = await _tradeCallerService.GetCustomizedRate(_account, new GetCustomizedRateArg
        {
            UserId = authenticationService?.UserId ?? string.Empty
        });
        var data = result.Data?.FirstOrDefault();

        if (result.IsError ||
            data == null)
        {
            return false;
        }

        if (loadVersion != _rateLoadVersion)
        {
            return false;
        }

        if (!forceApply && (_marginRateInputTouched || _feeRateInputTouched))
        {
            return false;
        }

        if (expectedSave.HasValue && !IsRefreshReflectingSave(data, expectedSave.Value))
        {
            return false;
        }

        // The originals keep the server's full precision while the steppers get truncated values.
        // The touched flags are then reset, because the steppers now mirror the server.
        _originalMarginRate = (decimal)data.MarginRate;
        _originalFeeRate = Convert.ToDecimal(data.CommissionRate);
        _pendingMarginRate = data.NewMarginRate ?? string.Empty;
        _pendingFeeRate = data.NewCommissionRate ?? string.Empty;
        SetRateStepperValue(_marginRateStepper, decimal.Truncate(_originalMarginRate));
        SetRateStepperValue(_feeRateStepper, TruncateDecimalPlaces(_originalFeeRate, FeeRateDecimalPlaces));
        _marginRateInputTouched = false;
        _feeRateInputTouched = false;
        UpdatePendingValueText(_marginPendingBlock, _pendingMarginRate, FormatMarginText(_originalMarginRate), "%", FormatMarginText);
        UpdatePendingValueText(_feePendingBlock, _pendingFeeRate, FormatFeeText(_originalFeeRate), "倍", FormatFeeText);
        UpdateDialogState();
        return true;
    }

    /// <summary>
    /// A save counts as reflected only when both the margin and the fee match.
    /// </summary>
    private static bool IsRefreshReflectingSave(QueryCustomizedRateRsp data, RateSaveSnapshot expectedSave)
    {
        return IsRateReflected(
                decimal.Truncate((decimal)data.MarginRate),
                data.NewMarginRate,
                expectedSave.MarginRate,
                0)
            && IsRateReflected(
                TruncateDecimalPlaces(Convert.ToDecimal(data.CommissionRate), FeeRateDecimalPlaces),
                data.NewCommissionRate,
                expectedSave.FeeRate,
                FeeRateDecimalPlaces);
    }

    /// <summary>
    /// A parsable pending value is compared in preference to the effective one, since the server
    /// may hold the change as scheduled. For example, a saved fee of 6.50 with pending "6.5"
    /// compares 6.50 with 6.50 and returns true.
    /// </summary>
    private static bool IsRateReflected(decimal effectiveValue, string pendingRawValue, decimal expectedValue, int decimalPlaces)
    {
        var normalizedExpectedValue = NormalizeComparableRate(expectedValue, decimalPlaces);
        return decimal.TryParse(pendingRawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var pendingValue)
            ? NormalizeComparableRate(pendingValue, decimalPlaces) == normalizedExpectedValue
            : NormalizeComparableRate(effectiveValue, decimalPlaces) == normalizedExpectedValue;
    }

    private static decimal NormalizeComparableRate(decimal value, int decimalPlaces)
    {
        return decimalPlaces > 0
            ? TruncateDecimalPlaces(value, decimalPlaces)
            : decimal.Truncate(value);
    }

    /// <summary>
    /// Holds the already truncated values that were sent, so the refresh can be checked against
    /// exactly what the server received.
    /// </summary>
    private readonly record struct RateSaveSnapshot(decimal MarginRate, decimal FeeRate);
}

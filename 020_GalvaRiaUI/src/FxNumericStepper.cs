/*
 * A numeric input built from a text box and two spin buttons in an internal grid, together with
 * the event args that carry a value change. Typed text and Value are kept apart. Typing only edits
 * the text. Commit, on focus loss or Enter, and StepBy, on buttons or Up/Down, parse the text,
 * clamp it and write Value. Every Value change rewrites the text through SyncTextFromValue and
 * then raises ValueChanged. Layout-related properties rebuild the grid, hover and focus only
 * toggle button visibility, and brush key properties rebind the surface and button hover brushes.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Old and new value of a <see cref="FxNumericStepper"/>.
/// </summary>
public sealed class FxNumericStepperValueChangedEventArgs : EventArgs
{
    /// <summary>
    /// Filled from the old and new values of the Value property change notification.
    /// </summary>
    public FxNumericStepperValueChangedEventArgs(decimal oldValue, decimal newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    public decimal OldValue { get; }

    public decimal NewValue { get; }
}

/// <summary>
/// 数字步进输入：一个输入框加增减按钮。输入在失去焦点或回车时提交，按最小值、最大值收拢并按小数位格式化；
/// Compact 把增减按钮叠放在右侧，InputOverlay 把减、加按钮放在输入框两端。
/// </summary>
public class FxNumericStepper : Border, CalreVioFormControl
{
    /// <summary>
    /// No coercion is registered, so Value set from code is neither clamped nor rounded. Only
    /// Commit and StepBy apply Minimum and Maximum.
    /// </summary>
    public static readonly StyledProperty<decimal> ValueProperty =
        AvaloniaProperty.Register<FxNumericStepper, decimal>(nameof(Value));

    /// <summary>
    /// The defaults span the whole decimal range, so clamping does nothing until bounds are set.
    /// </summary>
    public static readonly StyledProperty<decimal> MinimumProperty =
        AvaloniaProperty.Register<FxNumericStepper, decimal>(nameof(Minimum), decimal.MinValue);

    public static readonly StyledProperty<decimal> MaximumProperty =
        AvaloniaProperty.Register<FxNumericStepper, decimal>(nameof(Maximum), decimal.MaxValue);

    public static readonly StyledProperty<decimal> StepProperty =
        AvaloniaProperty.Register<FxNumericStepper, decimal>(nameof(Step), 1m);

    /// <summary>
    /// Used two ways: clamped to 0..8 as the number of digits shown, and as the switch that lets
    /// '.' be typed.
    /// </summary>
    public static readonly StyledProperty<int> DecimalPlacesProperty =
        AvaloniaProperty.Register<FxNumericStepper, int>(nameof(DecimalPlaces));

    public static readonly StyledProperty<FxNumericStepperVariant> VariantProperty =
        AvaloniaProperty.Register<FxNumericStepper, FxNumericStepperVariant>(nameof(Variant), FxNumericStepperVariant.Compact);

    public static readonly StyledProperty<GalvaRiaControlSize> SizeProperty =
        AvaloniaProperty.Register<FxNumericStepper, GalvaRiaControlSize>(nameof(Size), GalvaRiaControlSize.Medium);

    /// <summary>InputOverlay 变体中输入框的尺寸档。</summary>
    public static readonly StyledProperty<GalvaRiaControlSize> OverlayInputSizeProperty =
        AvaloniaProperty.Register<FxNumericStepper, GalvaRiaControlSize>(nameof(OverlayInputSize), GalvaRiaControlSize.Medium);

    /// <summary>InputOverlay 变体中增减按钮图标的边长。</summary>
    public static readonly StyledProperty<double> OverlayIconSizeProperty =
        AvaloniaProperty.Register<FxNumericStepper, double>(nameof(OverlayIconSize), 12d);

    public static readonly StyledProperty<string?> PlaceholderTextProperty =
        AvaloniaProperty.Register<FxNumericStepper, string?>(nameof(PlaceholderText));

    /// <summary>允许输入框留空；留空时 <see cref="HasValue"/> 为 false，Value 保持上次的值。</summary>
    public static readonly StyledProperty<bool> AllowEmptyTextProperty =
        AvaloniaProperty.Register<FxNumericStepper, bool>(nameof(AllowEmptyText));

    /// <summary>输入框为空时增减按钮从 Value 起步；为 false 时空输入不响应增减。</summary>
    public static readonly StyledProperty<bool> AllowStepFromEmptyTextProperty =
        AvaloniaProperty.Register<FxNumericStepper, bool>(nameof(AllowStepFromEmptyText), true);

    /// <summary>提交时把超出范围的输入收拢到最小值或最大值。</summary>
    public static readonly StyledProperty<bool> ClampValueOnCommitProperty =
        AvaloniaProperty.Register<FxNumericStepper, bool>(nameof(ClampValueOnCommit), true);

    /// <summary>只接受数字、小数点与负号。</summary>
    public static readonly StyledProperty<bool> RestrictToNumericInputProperty =
        AvaloniaProperty.Register<FxNumericStepper, bool>(nameof(RestrictToNumericInput), true);

    public static readonly StyledProperty<bool> ShowSpinButtonsProperty =
        AvaloniaProperty.Register<FxNumericStepper, bool>(nameof(ShowSpinButtons), true);

    /// <summary>Spin buttons show only while the pointer is over the stepper or it has focus.</summary>
    public static readonly StyledProperty<bool> ShowSpinButtonsOnlyWhenActiveProperty =
        AvaloniaProperty.Register<FxNumericStepper, bool>(nameof(ShowSpinButtonsOnlyWhenActive));

    public static readonly StyledProperty<double> CompactSpinButtonWidthProperty =
        AvaloniaProperty.Register<FxNumericStepper, double>(nameof(CompactSpinButtonWidth), 16d);

    /// <summary>Input padding in the Compact variant; null keeps the theme padding.</summary>
    public static readonly StyledProperty<Thickness?> CompactInputPaddingProperty =
        AvaloniaProperty.Register<FxNumericStepper, Thickness?>(nameof(CompactInputPadding));

    public static readonly StyledProperty<TextAlignment> InputTextAlignmentProperty =
        AvaloniaProperty.Register<FxNumericStepper, TextAlignment>(nameof(InputTextAlignment), TextAlignment.Left);

    public static readonly StyledProperty<string?> BackgroundBrushKeyProperty =
        AvaloniaProperty.Register<FxNumericStepper, string?>(nameof(BackgroundBrushKey));

    public static readonly StyledProperty<string?> BorderBrushKeyProperty =
        AvaloniaProperty.Register<FxNumericStepper, string?>(nameof(BorderBrushKey));

    public static readonly StyledProperty<string?> ButtonHoverBackgroundBrushKeyProperty =
        AvaloniaProperty.Register<FxNumericStepper, string?>(nameof(ButtonHoverBackgroundBrushKey));

    public static readonly StyledProperty<bool> IsErrorProperty =
        AvaloniaProperty.Register<FxNumericStepper, bool>(nameof(IsError));

    private readonly FxTextBox _input;
    private readonly FxButton _increaseButton;
    private readonly FxButton _decreaseButton;
    private readonly FxGrid _layout;
    /// <summary>
    /// Set while SyncTextFromValue writes the text, so a nested call during that write returns at
    /// once.
    /// </summary>
    private bool _isSyncingText;

    static FxNumericStepper()
    {
        ValueProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, e) =>
        {
            // The text is rewritten before ValueChanged fires, so handlers already see the
            // formatted new value in Text.
            stepper.SyncTextFromValue();
            stepper.ValueChanged?.Invoke(stepper, new FxNumericStepperValueChangedEventArgs((decimal)e.OldValue!, (decimal)e.NewValue!));
        });
        // Changing the digit count reformats the current value, e.g. Value 3 with 2 places shows
        // "3.00".
        DecimalPlacesProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, _) => stepper.SyncTextFromValue());
        PlaceholderTextProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, e) => stepper._input.PlaceholderText = e.NewValue as string);
        InputTextAlignmentProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, e) => stepper._input.TextAlignment = (TextAlignment)e.NewValue!);
        IsErrorProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, e) =>
        {
            // The error state is mirrored to the inner text box and to an :error pseudo-class on
            // the stepper, so either can be styled.
            stepper._input.IsError = e.NewValue is true;
            stepper.PseudoClasses.Set(":error", e.NewValue is true);
        });
        BackgroundBrushKeyProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, _) => stepper.ApplyBrushKeys());
        BorderBrushKeyProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, _) => stepper.ApplyBrushKeys());
        ButtonHoverBackgroundBrushKeyProperty.Changed.AddClassHandler<FxNumericStepper>((stepper, _) => stepper.ApplyBrushKeys());

        foreach (var property in new AvaloniaProperty[]
                 {
                     VariantProperty, ShowSpinButtonsProperty, SizeProperty, OverlayInputSizeProperty, OverlayIconSizeProperty,
                     CompactSpinButtonWidthProperty, CompactInputPaddingProperty,
                 })
        {
            // Each of these rebuilds the whole grid, because it changes which cells, sizes or
            // icons the buttons use.
            property.Changed.AddClassHandler<FxNumericStepper>((stepper, _) => stepper.ApplyLayout());
        }

        // Only visibility changes here: rebuilding the layout would take focus from the input.
        foreach (var property in new AvaloniaProperty[]
                 {
                     ShowSpinButtonsOnlyWhenActiveProperty, IsPointerOverProperty, IsKeyboardFocusWithinProperty,
                 })
        {
            property.Changed.AddClassHandler<FxNumericStepper>((stepper, _) => stepper.UpdateSpinButtonVisibility());
        }
    }

    public FxNumericStepper()
    {
        // The inner text box has no border or background of its own. The stepper's Border draws
        // both around the input and buttons together.
        _input = new FxTextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            MinWidth = 0,
        };
        // Tunnel routing runs the character filter before the text box inserts the text, so a
        // Handled flag blocks the input.
        _input.AddHandler(TextInputEvent, OnInputTextInput, RoutingStrategies.Tunnel);
        // Re-raised with the stepper as sender. It fires for every edit, committed or not.
        _input.TextChanged += (_, e) => TextChanged?.Invoke(this, e);
        _input.LostFocus += (_, _) => Commit();
        _input.KeyDown += OnInputKeyDown;

        // These icons are replaced by ApplyLayout according to the variant.
        _increaseButton = CreateSpinButton(FigmaIconKeys.CommonAdd24, +1);
        _decreaseButton = CreateSpinButton(FigmaIconKeys.CommonMinus24, -1);
        _layout = new FxGrid();
        Child = _layout;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);

        FxComponentThemeBinder.Bind(this, FxComponentThemeTokens.InputNumericUpDown);
        // Layout and brushes are set up before the first text sync. With the defaults (Value 0, 0
        // places) the box starts showing "0".
        ApplyLayout();
        ApplyBrushKeys();
        SyncTextFromValue();
    }

    public event EventHandler<FxNumericStepperValueChangedEventArgs>? ValueChanged;

    public event EventHandler<TextChangedEventArgs>? TextChanged;

    public decimal Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public decimal Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public decimal Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public decimal Step
    {
        get => GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public int DecimalPlaces
    {
        get => GetValue(DecimalPlacesProperty);
        set => SetValue(DecimalPlacesProperty, value);
    }

    public FxNumericStepperVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public GalvaRiaControlSize Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public GalvaRiaControlSize OverlayInputSize
    {
        get => GetValue(OverlayInputSizeProperty);
        set => SetValue(OverlayInputSizeProperty, value);
    }

    public double OverlayIconSize
    {
        get => GetValue(OverlayIconSizeProperty);
        set => SetValue(OverlayIconSizeProperty, value);
    }

    public string? PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public bool AllowEmptyText
    {
        get => GetValue(AllowEmptyTextProperty);
        set => SetValue(AllowEmptyTextProperty, value);
    }

    public bool AllowStepFromEmptyText
    {
        get => GetValue(AllowStepFromEmptyTextProperty);
        set => SetValue(AllowStepFromEmptyTextProperty, value);
    }

    public bool ClampValueOnCommit
    {
        get => GetValue(ClampValueOnCommitProperty);
        set => SetValue(ClampValueOnCommitProperty, value);
    }

    public bool RestrictToNumericInput
    {
        get => GetValue(RestrictToNumericInputProperty);
        set => SetValue(RestrictToNumericInputProperty, value);
    }

    public bool ShowSpinButtons
    {
        get => GetValue(ShowSpinButtonsProperty);
        set => SetValue(ShowSpinButtonsProperty, value);
    }

    public bool ShowSpinButtonsOnlyWhenActive
    {
        get => GetValue(ShowSpinButtonsOnlyWhenActiveProperty);
        set => SetValue(ShowSpinButtonsOnlyWhenActiveProperty, value);
    }

    public double CompactSpinButtonWidth
    {
        get => GetValue(CompactSpinButtonWidthProperty);
        set => SetValue(CompactSpinButtonWidthProperty, value);
    }

    public Thickness? CompactInputPadding
    {
        get => GetValue(CompactInputPaddingProperty);
        set => SetValue(CompactInputPaddingProperty, value);
    }

    public TextAlignment InputTextAlignment
    {
        get => GetValue(InputTextAlignmentProperty);
        set => SetValue(InputTextAlignmentProperty, value);
    }

    public string? BackgroundBrushKey
    {
        get => GetValue(BackgroundBrushKeyProperty);
        set => SetValue(BackgroundBrushKeyProperty, value);
    }

    public string? BorderBrushKey
    {
        get => GetValue(BorderBrushKeyProperty);
        set => SetValue(BorderBrushKeyProperty, value);
    }

    public string? ButtonHoverBackgroundBrushKey
    {
        get => GetValue(ButtonHoverBackgroundBrushKeyProperty);
        set => SetValue(ButtonHoverBackgroundBrushKeyProperty, value);
    }

    public bool IsError
    {
        get => GetValue(IsErrorProperty);
        set => SetValue(IsErrorProperty, value);
    }

    /// <summary>
    /// The text in the input box; it becomes the value when it is committed.
    /// </summary>
    public string? Text
    {
        // Setting Text changes only the box. Value follows only on the next Commit or step.
        get => _input.Text;
        set => _input.Text = value;
    }

    /// <summary>The text box the value is typed into.</summary>
    public FxTextBox InputTextBox => _input;

    /// <summary>False while the input is empty or does not parse as a number.</summary>
    public bool HasValue => TryParse(_input.Text, out _);

    public void FocusInput()
    {
        _input.Focus();
    }

    public void SelectAllText()
    {
        _input.SelectAll();
    }

    /// <summary>
    /// Applies the typed text: a number becomes the value (clamped when asked), an allowed empty
    /// text stays empty, anything else goes back to the current value.
    /// </summary>
    private void Commit()
    {
        // With empty text allowed, a blank box is left blank and Value keeps its old value. If
        // empty text is not allowed, the parse below fails and the old value is written back.
        if (string.IsNullOrWhiteSpace(_input.Text) && AllowEmptyText)
        {
            return;
        }

        if (TryParse(_input.Text, out var parsed))
        {
            var value = ClampValueOnCommit ? Clamp(parsed) : parsed;
            // An unchanged Value raises no change notification, so the text must be reformatted
            // here. Example: Maximum 10, Value 10, typed "99" clamps to 10, and the box goes back
            // to "10".
            if (value == Value)
            {
                SyncTextFromValue();
            }
            else
            {
                Value = value;
            }

            return;
        }

        SyncTextFromValue();
    }

    private void StepBy(int direction)
    {
        // With stepping from empty turned off, Up/Down and the buttons do nothing on a blank box.
        if (string.IsNullOrWhiteSpace(_input.Text) && !AllowStepFromEmptyText)
        {
            return;
        }

        // Uncommitted typed text is the starting point. Text "7" with Value 3 and Step 1 steps up
        // to 8. Text that does not parse starts from Value instead.
        var current = TryParse(_input.Text, out var parsed) ? parsed : Value;
        // Steps are always clamped, whatever ClampValueOnCommit says. Step 0.5, Maximum 10, text
        // "9.8": 10.3 clamps to 10.
        var next = Clamp(current + direction * Step);
        if (next == Value)
        {
            SyncTextFromValue();
        }
        else
        {
            Value = next;
        }
    }

    /// <summary>
    /// When Minimum exceeds Maximum the result is always Maximum, since the upper bound is applied
    /// last.
    /// </summary>
    private decimal Clamp(decimal value) => Math.Min(Math.Max(value, Minimum), Maximum);

    private static bool TryParse(string? text, out decimal value)
    {
        // Invariant rules are tried before the current culture, so the invariant reading wins
        // whenever it parses. NumberStyles.Number accepts group separators, a leading or trailing
        // sign, and surrounding spaces.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value);
    }

    private void SyncTextFromValue()
    {
        if (_isSyncingText)
        {
            return;
        }

        _isSyncingText = true;
        try
        {
            // Formatting uses invariant culture, so the decimal point is always '.'. Places
            // outside 0..8 are clamped; for example, 12 is shown as 8.
            var places = Math.Clamp(DecimalPlaces, 0, 8);
            _input.Text = Value.ToString("F" + places.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
        finally
        {
            _isSyncingText = false;
        }
    }

    private void OnInputTextInput(object? sender, TextInputEventArgs e)
    {
        if (!RestrictToNumericInput || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        foreach (var ch in e.Text)
        {
            // The whole text chunk is rejected if any one character is not a digit, '-', or, when
            // decimals are shown, '.'. A misplaced '-' passes here and is caught when the text
            // fails to parse on commit.
            var allowed = char.IsDigit(ch) || ch == '-' || (ch == '.' && DecimalPlaces > 0);
            if (!allowed)
            {
                e.Handled = true;
                return;
            }
        }
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter, Up and Down are taken. All other keys reach the text box unchanged.
        switch (e.Key)
        {
            case Key.Enter:
                Commit();
                e.Handled = true;
                break;
            case Key.Up:
                StepBy(+1);
                e.Handled = true;
                break;
            case Key.Down:
                StepBy(-1);
                e.Handled = true;
                break;
        }
    }

    private FxButton CreateSpinButton(string iconKey, int direction)
    {
        // The buttons cannot take focus, so clicking one leaves focus in the input. No LostFocus
        // commit happens, and StepBy reads the live text directly.
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = iconKey,
            IconSize = 10,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => StepBy(direction);
        return button;
    }

    /// <summary>
    /// Compact: input, then the increase button above the decrease button. InputOverlay: decrease,
    /// input, increase in one row.
    /// </summary>
    private void ApplyLayout()
    {
        // Rows, row span and children are reset first, so placements from the previous variant do
        // not carry over. Columns need no reset because both branches set every column.
        _layout.Children.Clear();
        _layout.RowDefinitions.Clear();
        _layout.ColumnDefinitions.Clear();
        Grid.SetRow(_increaseButton, 0);
        Grid.SetRow(_decreaseButton, 0);
        Grid.SetRowSpan(_input, 1);
        // Visibility is recomputed here too, since ShowSpinButtons routes through ApplyLayout.
        UpdateSpinButtonVisibility();

        if (Variant == FxNumericStepperVariant.InputOverlay)
        {
            _layout.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            _increaseButton.IconSize = OverlayIconSize;
            _decreaseButton.IconSize = OverlayIconSize;
            // InputOverlay buttons are 8 px wider than their icon: the default 12 gives 20.
            _increaseButton.Width = _decreaseButton.Width = OverlayIconSize + 8;
            _input.Size = OverlayInputSize;
            Grid.SetColumn(_decreaseButton, 0);
            Grid.SetColumn(_input, 1);
            Grid.SetColumn(_increaseButton, 2);
        }
        else
        {
            _layout.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            // Compact splits the right column into two equal rows, with increase on top and
            // decrease below. The input spans both rows on the left.
            _layout.RowDefinitions = new RowDefinitions("*,*");
            _increaseButton.IconSize = 10;
            _decreaseButton.IconSize = 10;
            _increaseButton.Width = _decreaseButton.Width = CompactSpinButtonWidth;
            // A null CompactInputPadding leaves the input's current padding as it is.
            if (CompactInputPadding is { } inputPadding)
            {
                _input.Padding = inputPadding;
            }

            _increaseButton.IconKey = FigmaIconKeys.CommonArrowUp12;
            _decreaseButton.IconKey = FigmaIconKeys.CommonArrowDown12;
            _input.Size = Size;
            Grid.SetColumn(_input, 0);
            Grid.SetRowSpan(_input, 2);
            Grid.SetColumn(_increaseButton, 1);
            Grid.SetColumn(_decreaseButton, 1);
            Grid.SetRow(_decreaseButton, 1);
        }

        // InputOverlay icon keys are set after the branch, replacing the arrow icons that a
        // previous Compact layout may have set.
        if (Variant == FxNumericStepperVariant.InputOverlay)
        {
            _increaseButton.IconKey = FigmaIconKeys.CommonAdd24;
            _decreaseButton.IconKey = FigmaIconKeys.CommonMinus24;
        }

        // Children are re-added after the placement changes, so each one joins the grid with its
        // final row and column.
        _layout.Children.Add(_input);
        _layout.Children.Add(_increaseButton);
        _layout.Children.Add(_decreaseButton);
    }

    private void UpdateSpinButtonVisibility()
    {
        // The buttons show only when ShowSpinButtons is on and either the active-only mode is off
        // or the pointer is over the control or focus is inside it.
        var showSpinButtons = ShowSpinButtons
            && (!ShowSpinButtonsOnlyWhenActive || IsPointerOver || IsKeyboardFocusWithin);
        _increaseButton.IsVisible = showSpinButtons;
        _decreaseButton.IsVisible = showSpinButtons;
    }

    private void ApplyBrushKeys()
    {
        // Without explicit keys, background and border bind to the numeric input theme's brush
        // keys.
        this.BindBackgroundBrush(BackgroundBrushKey ?? FxComponentThemeTokens.BrushKey(FxComponentThemeTokens.InputNumericUpDown, "background"));
        this.BindBorderBrush(BorderBrushKey ?? FxComponentThemeTokens.BrushKey(FxComponentThemeTokens.InputNumericUpDown, "border"));
        // Hover brushes are bound only when a key is given. Otherwise the buttons keep their own
        // theme hover.
        if (ButtonHoverBackgroundBrushKey is { } hoverKey)
        {
            foreach (var button in new[] { _increaseButton, _decreaseButton })
            {
                button.Bind(FxButton.HoverBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(hoverKey));
            }
        }
    }
}

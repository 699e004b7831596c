/*
 * Edits a time of day as a fixed "hh:mm:ss" string split into three two-digit segments, inside a
 * themed border with a spin-button column that appears only while the box has focus. Typed
 * characters and keys are caught on the tunnel route before the inner text box can act on them.
 * Digits fill the selected segment, arrow keys move between segments or step them, and the spin
 * buttons step the selected segment with wrap-around. Every write goes through SetText, which
 * stores the last valid text and raises TextChanged. Raw text changes such as pastes are
 * normalized, read as six digits, or rolled back to the last valid value.
 */
using GalvaRia.UI;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Linq;

namespace GalvaRia.CompositeControl.Trade.ConditionOrders;

/// <summary>
/// 条件单时间到达专用分段输入框。
/// 该控件只接受 HH:mm 或 HH:mm:ss，不复用通用数字输入的增减按钮和状态色。
/// </summary>
internal sealed class ConditionTriggerTimeInput : UserControl
{
    /// <summary>
    /// Eight characters make up "hh:mm:ss"; the segment starts are 0, 3 and 6.
    /// </summary>
    private const int TextLength = 8;
    private const int HourStart = 0;
    private const int MinuteStart = 3;
    private const int SecondStart = 6;
    private const double SpinColumnWidth = 20;
    private const double SpinButtonHeight = 15;
    private readonly FxBorder _root;
    private readonly FxTextBox _textBox;
    private readonly StackPanel _spinButtons;
    private readonly ColumnDefinition _spinColumn;
    private TimeSegment _selectedSegment = TimeSegment.Second;
    /// <summary>
    /// Counts digits typed into the current segment: 0 means the next digit starts a new value, 1
    /// means it joins the pending digit.
    /// </summary>
    private int _pendingDigitCount;
    private int _pendingValue;
    /// <summary>
    /// Re-entry guard that makes OnInnerTextPropertyChanged ignore text written by SetText.
    /// </summary>
    private bool _updatingText;
    /// <summary>
    /// Restored whenever the raw text cannot be parsed or rebuilt.
    /// </summary>
    private string _lastValidText = "00:00:00";

    public event EventHandler? TextChanged;

    public string Text
    {
        get => _textBox.Text ?? string.Empty;
        set
        {
            // Values that fail to parse are ignored without error; for example, "08:30" is stored
            // as "08:30:00".
            if (TryNormalizeTime(value, out string normalized)) SetText(normalized);
        }
    }

    public ConditionTriggerTimeInput()
    {
        Width = 96;
        Height = 32;

        _textBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Default,
            Text = "00:00:00",
            Background = Themes.Brushes["Brush.Transparent"],
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 0, 2, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            TextAlignment = TextAlignment.Left,
        };
        _textBox.SetFontSizeKey(FontKeys.Smaller);
        FxComponentThemeBinder.PreserveComponentProperty(_textBox, TemplatedControl.BackgroundProperty);
        FxComponentThemeBinder.PreserveComponentProperty(_textBox, TemplatedControl.BorderBrushProperty);
        FxComponentThemeBinder.PreserveComponentProperty(_textBox, TemplatedControl.BorderThicknessProperty);
        _textBox.SetBackgroundKey("Brush.Transparent");
        _textBox.SetBorderBrushKey("Brush.Transparent");
        InputMethod.SetIsInputMethodEnabled(_textBox, false);
        // Tunnel routing runs these handlers before the TextBox's own ones, so OnTextInput can
        // mark input handled and stop characters from being inserted.
        _textBox.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        _textBox.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        _textBox.PropertyChanged += OnInnerTextPropertyChanged;
        _textBox.GotFocus += OnGotFocus;
        _textBox.LostFocus += OnLostFocus;
        _textBox.PointerReleased += OnPointerReleased;

        _spinButtons = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Width = SpinColumnWidth,
            IsVisible = false,
        };
        _spinButtons.Children.Add(CreateSpinButton(FigmaIconKeys.CommonArrowUp12, 1, "增加所选时间段"));
        _spinButtons.Children.Add(CreateSpinButton(FigmaIconKeys.CommonArrowDown12, -1, "减少所选时间段"));

        // The column starts at zero width and is widened in OnGotFocus, which gives the text the
        // full width when the box is not focused.
        _spinColumn = new ColumnDefinition(new GridLength(0));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(_spinColumn);
        Grid.SetColumn(_textBox, 0);
        Grid.SetColumn(_spinButtons, 1);
        grid.Children.Add(_textBox);
        grid.Children.Add(_spinButtons);

        _root = new FxBorder
        {
            Child = grid,
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        _root.SetBackgroundKey("Brush.SurfaceSecondary");
        _root.SetBorderBrushKey("Brush.Border12");
        _root.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        Content = _root;

        AutomationProperties.SetName(this, "时间到达");
        AutomationProperties.SetHelpText(this, "按时、分、秒分段输入，步进器调整当前选中段");
    }

    /// <summary>创建与监控报价增减按钮同源的自绘步进按钮。</summary>
    private FxRepeatButton CreateSpinButton(string iconKey, int delta, string automationName)
    {
        var spinButton = new FxRepeatButton
        {
            Width = SpinColumnWidth,
            Height = SpinButtonHeight,
            MinWidth = SpinColumnWidth,
            MinHeight = SpinButtonHeight,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Themes.Brushes["Brush.Transparent"],
            BorderBrush = Themes.Brushes["Brush.Transparent"],
            Focusable = false,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new GalvaRiaIcon
            {
                IconKey = iconKey,
                Width = 12,
                Height = 12,
                FillColorKey = "Brush.IconSecondary",
                HoverFillResourceKey = "Brush.IconPrimary",
                IsHitTestVisible = false,
            },
        };
        AutomationProperties.SetName(spinButton, automationName);
        // Each click steps the selected segment by delta, the same way the Up and Down keys do.
        spinButton.Click += (_, _) => AdjustSelectedSegment(delta);
        return spinButton;
    }

    private void OnGotFocus(object? sender, RoutedEventArgs e)
    {
        _spinButtons.IsVisible = true;
        _spinColumn.Width = new GridLength(SpinColumnWidth);
        _root.SetBorderBrushKey("Brush.BorderActive");
        // Each time focus arrives, the seconds segment is selected and any half-typed digit pair
        // is dropped.
        SelectSegment(TimeSegment.Second);
    }

    private void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        _spinButtons.IsVisible = false;
        _spinColumn.Width = new GridLength(0);
        _root.SetBorderBrushKey("Brush.Border12");
        // Losing focus drops a half-typed digit pair, so the next digit starts a fresh value.
        _pendingDigitCount = 0;
    }

    private void OnInnerTextPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Reacts only to changes of the text property that did not come from SetText.
        if (e.Property != TextBox.TextProperty || _updatingText) return;

        string current = _textBox.Text ?? string.Empty;
        if (TryNormalizeTime(current, out string normalized))
        {
            // The text is already in its final form, so SetText would return early and raise
            // nothing; this branch records the text and raises TextChanged itself.
            if (string.Equals(current, normalized, StringComparison.Ordinal))
            {
                _lastValidText = normalized;
                TextChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Example: "08:30" is rewritten to "08:30:00".
            SetText(normalized);
            return;
        }

        // Rebuilds text from digits alone: "083015" or "08-30-15" becomes "08:30:15", while
        // "250000" fails to parse and falls through to the rollback.
        string digits = new string(current.Where(char.IsDigit).ToArray());
        if (digits.Length == 6)
        {
            string pasted = $"{digits[..2]}:{digits[2..4]}:{digits[4..]}";
            if (TryNormalizeTime(pasted, out normalized))
            {
                SetText(normalized);
                return;
            }
        }
        SetText(_lastValidText);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Posted at Input priority so the TextBox has moved its caret for the click before the
        // caret is read.
        Dispatcher.UIThread.Post(SelectSegmentAtCaret, DispatcherPriority.Input);
    }

    private void SelectSegmentAtCaret()
    {
        // Example: caret 2 selects Hour, caret 3 or 5 selects Minute, and caret 6 or 8 selects
        // Second.
        int caret = Math.Clamp(_textBox.CaretIndex, 0, TextLength);
        SelectSegment(caret < MinuteStart
            ? TimeSegment.Hour
            : caret < SecondStart
                ? TimeSegment.Minute
                : TimeSegment.Second);
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        string digits = new string((e.Text ?? string.Empty).AsSpan().ToString().Where(char.IsDigit).ToArray());
        // All text input is marked handled, so letters and symbols are dropped and never reach the
        // TextBox.
        e.Handled = true;
        if (digits.Length == 0) return;

        // Six digits arriving together are taken as a whole time and replace every segment.
        if (digits.Length == 6 && TryNormalizeTime($"{digits[..2]}:{digits[2..4]}:{digits[4..]}", out string normalized))
        {
            SetText(normalized);
            SelectSegment(TimeSegment.Second);
            return;
        }

        // Otherwise each digit goes into the selected segment; typing never moves to the next
        // segment on its own.
        foreach (char ch in digits) ApplyDigit(ch - '0');
    }

    /// <summary>
    /// A first digit sets the segment to that digit. A second digit joins it only if the result is
    /// within range; otherwise the second digit becomes the value and the pair count restarts.
    /// Example for hours: "1","7" gives 17, while "2","5" gives 5 and the next digit starts over.
    /// </summary>
    private void ApplyDigit(int digit)
    {
        int max = _selectedSegment == TimeSegment.Hour ? 23 : 59;
        if (_pendingDigitCount == 0)
        {
            _pendingValue = digit;
            _pendingDigitCount = 1;
        }
        else
        {
            int candidate = _pendingValue * 10 + digit;
            _pendingValue = candidate <= max ? candidate : digit;
            _pendingDigitCount = 0;
        }
        SetSegmentValue(_pendingValue);
        // Re-selects the segment without clearing the pending count, so the second digit of a pair
        // can follow.
        SelectSegment(_selectedSegment, resetPendingDigits: false);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                AdjustSelectedSegment(1);
                e.Handled = true;
                break;
            case Key.Down:
                AdjustSelectedSegment(-1);
                e.Handled = true;
                break;
            case Key.Left:
                // Left moves one segment left and stops at Hour; Right moves one segment right and
                // stops at Second.
                SelectSegment(_selectedSegment == TimeSegment.Second ? TimeSegment.Minute : TimeSegment.Hour);
                e.Handled = true;
                break;
            case Key.Right:
                SelectSegment(_selectedSegment == TimeSegment.Hour ? TimeSegment.Minute : TimeSegment.Second);
                e.Handled = true;
                break;
            case Key.Delete:
            case Key.Back:
                // Delete and Backspace set the selected segment to 00 and drop any pending digit.
                SetSegmentValue(0);
                SelectSegment(_selectedSegment);
                e.Handled = true;
                break;
        }
    }

    private void AdjustSelectedSegment(int delta)
    {
        // Does nothing while the text cannot be parsed.
        if (!TryParseTime(Text, out TimeSpan time)) return;
        TimeSpan adjusted = Adjust(time, _selectedSegment, delta);
        // The selected segment wraps with no carry: at 23:59:59, seconds +1 gives 23:59:00.
        SetText(adjusted.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
        SelectSegment(_selectedSegment);
    }

    private void SetSegmentValue(int value)
    {
        if (!TryParseTime(Text, out TimeSpan time)) return;
        // The new value is clamped to the segment's range and the other two segments keep their
        // values.
        TimeSpan normalized = _selectedSegment switch
        {
            TimeSegment.Hour => new TimeSpan(Math.Clamp(value, 0, 23), time.Minutes, time.Seconds),
            TimeSegment.Minute => new TimeSpan(time.Hours, Math.Clamp(value, 0, 59), time.Seconds),
            _ => new TimeSpan(time.Hours, time.Minutes, Math.Clamp(value, 0, 59)),
        };
        SetText(normalized.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));
    }

    private void SelectSegment(TimeSegment segment, bool resetPendingDigits = true)
    {
        _selectedSegment = segment;
        if (resetPendingDigits) _pendingDigitCount = 0;
        int start = segment switch
        {
            TimeSegment.Hour => HourStart,
            TimeSegment.Minute => MinuteStart,
            _ => SecondStart,
        };
        // The two digits of the segment are selected and the caret is placed after them.
        _textBox.SelectionStart = start;
        _textBox.SelectionEnd = start + 2;
        _textBox.CaretIndex = start + 2;
    }

    private void SetText(string normalized)
    {
        // Equal text returns early, so a no-op update raises no TextChanged.
        if (_updatingText || string.Equals(_textBox.Text, normalized, StringComparison.Ordinal)) return;
        _updatingText = true;
        try
        {
            _textBox.Text = normalized;
            _lastValidText = normalized;
        }
        finally
        {
            _updatingText = false;
        }
        // Raised after the guard is cleared, so a handler that sets Text gets normal processing.
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static bool TryNormalizeTime(string text, out string normalized)
    {
        normalized = string.Empty;
        if (!TryParseTime(text, out TimeSpan time)) return false;
        normalized = time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Accepts "hh:mm" or "hh:mm:ss" after trimming, and only values from zero up to, but not
    /// including, one day.
    /// </summary>
    private static bool TryParseTime(string text, out TimeSpan time)
    {
        string[] formats = { @"hh\:mm", @"hh\:mm\:ss" };
        return TimeSpan.TryParseExact(text?.Trim(), formats, CultureInfo.InvariantCulture, out time)
            && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
    }

    internal static TimeSpan Adjust(TimeSpan time, TimeSegment segment, int delta)
    {
        int hours = time.Hours;
        int minutes = time.Minutes;
        int seconds = time.Seconds;
        switch (segment)
        {
            case TimeSegment.Hour: hours = Wrap(hours + delta, 24); break;
            case TimeSegment.Minute: minutes = Wrap(minutes + delta, 60); break;
            default: seconds = Wrap(seconds + delta, 60); break;
        }
        return new TimeSpan(hours, minutes, seconds);
    }

    /// <summary>
    /// Keeps the result in the range 0 to range-1 for negative values too: Wrap(-1, 60) = (-1 + 60)
    /// % 60 = 59, and Wrap(24, 24) = 0.
    /// </summary>
    private static int Wrap(int value, int range) => (value % range + range) % range;
}

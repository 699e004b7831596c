/*
 * Restricts a TextBox to printable ASCII and, when Shift is held, forces the US-layout shifted
 * character even if the platform composer sends the unshifted one. Setting the attached IsEnabled
 * property turns off the box's input method and adds tunnel handlers for KeyDown and TextInput;
 * clearing it reverses both and drops the box's state. KeyDown records a pending shifted/unshifted
 * pair for the key, and the TextInput that follows either passes through, is blocked, or is
 * replaced by the shifted character. Each key press clears the pending pair, and each text event
 * that passes the ASCII check clears it too, so a pair applies to at most one input.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Keeps password fields ASCII-only and emits shifted characters from Latin
/// keyboard layouts even when the platform text composer has an IME enabled.
/// </summary>
public sealed class AsciiPasswordInputBehavior
{
    /// <summary>
    /// Per-box pending pair, keyed weakly so an entry doesn't keep a discarded TextBox alive; it is
    /// removed explicitly when the behavior is disabled.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, ShiftState> _states = new();

    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<AsciiPasswordInputBehavior, TextBox, bool>("IsEnabled");

    /// <summary>
    /// No instances are made; the type serves only as owner of the attached property and its static
    /// handlers.
    /// </summary>
    private AsciiPasswordInputBehavior()
    {
    }

    static AsciiPasswordInputBehavior()
    {
        // Every change of IsEnabled on any TextBox is routed to OnIsEnabledChanged.
        IsEnabledProperty.Changed.AddClassHandler<TextBox>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(TextBox element)
    {
        return element.GetValue(IsEnabledProperty);
    }

    public static void SetIsEnabled(TextBox element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    private static void OnIsEnabledChanged(TextBox box, AvaloniaPropertyChangedEventArgs e)
    {
        // A new value that isn't a bool leaves the handlers and input method as they are.
        if (e.NewValue is not bool enabled)
        {
            return;
        }

        if (enabled)
        {
            InputMethod.SetIsInputMethodEnabled(box, false);
            // Tunnel routing lets these handlers see the events before the box's own bubble-phase
            // handling, so setting Handled can stop the default text insertion.
            box.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            box.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
            return;
        }

        InputMethod.SetIsInputMethodEnabled(box, true);
        box.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        box.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
        _states.Remove(box);
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        // The pair is reset on every key down, so a pair from an earlier key can never rewrite
        // later text.
        var state = _states.GetOrCreateValue(box);
        state.PendingShifted = '\0';
        state.PendingUnshifted = '\0';

        // Read-only boxes and any modifier set other than Shift alone (for example Ctrl+Shift)
        // leave no pair pending.
        if (box.IsReadOnly || e.KeyModifiers != KeyModifiers.Shift)
        {
            return;
        }

        // A layout whose Shift symbol is already the unshifted character keeps what it types.
        if (TryGetShiftPair(e.PhysicalKey, out var shifted, out var unshifted)
            && e.KeySymbol != unshifted.ToString())
        {
            // Example: Shift+Digit2 reporting the symbol "@" stores '@' and '2'; if that key
            // reports "2" instead, nothing is stored.
            state.PendingShifted = shifted;
            state.PendingUnshifted = unshifted;
        }
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (sender is not TextBox box || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // One character outside space through tilde blocks the whole text, for example "é" or a
        // tab.
        if (!IsVisibleAsciiText(e.Text))
        {
            e.Handled = true;
            return;
        }

        if (!_states.TryGetValue(box, out var state) || state.PendingShifted == '\0')
        {
            return;
        }

        // Only a single character equal to the pending unshifted one is swapped: with '!'/'1'
        // pending, "1" becomes '!', while "!" passes through unchanged.
        if (e.Text.Length == 1 && e.Text[0] == state.PendingUnshifted)
        {
            var shifted = state.PendingShifted;
            e.Handled = true;
            InsertChar(box, shifted);
        }

        state.PendingShifted = '\0';
        state.PendingUnshifted = '\0';
    }

    /// <summary>
    /// Does the insertion by hand because the event was marked handled: it replaces the selection
    /// and puts the caret after the new character. Example: text "abcd", SelectionStart 3,
    /// SelectionEnd 1 gives start 1, length 2, result "a" plus the character plus "d", caret at 2.
    /// </summary>
    private static void InsertChar(TextBox box, char ch)
    {
        var text = box.Text ?? string.Empty;
        // The selection can run backwards, so the lower end is used and clamped into the text.
        var start = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, text.Length);
        var selectionLength = Math.Min(Math.Abs(box.SelectionStart - box.SelectionEnd), text.Length - start);

        if (selectionLength > 0)
        {
            text = text.Remove(start, selectionLength);
        }

        text = text.Insert(start, ch.ToString());
        box.Text = text;
        box.CaretIndex = start + 1;
    }

    /// <summary>
    /// Maps a physical key to its US-layout shifted and unshifted characters; keys without a pair
    /// return false with both set to '\0'.
    /// </summary>
    private static bool TryGetShiftPair(PhysicalKey key, out char shifted, out char unshifted)
    {
        switch (key)
        {
            case PhysicalKey.Digit1: shifted = '!'; unshifted = '1'; return true;
            case PhysicalKey.Digit2: shifted = '@'; unshifted = '2'; return true;
            case PhysicalKey.Digit3: shifted = '#'; unshifted = '3'; return true;
            case PhysicalKey.Digit4: shifted = '$'; unshifted = '4'; return true;
            case PhysicalKey.Digit5: shifted = '%'; unshifted = '5'; return true;
            case PhysicalKey.Digit6: shifted = '^'; unshifted = '6'; return true;
            case PhysicalKey.Digit7: shifted = '&'; unshifted = '7'; return true;
            case PhysicalKey.Digit8: shifted = '*'; unshifted = '8'; return true;
            case PhysicalKey.Digit9: shifted = '('; unshifted = '9'; return true;
            case PhysicalKey.Digit0: shifted = ')'; unshifted = '0'; return true;
            case PhysicalKey.Minus: shifted = '_'; unshifted = '-'; return true;
            case PhysicalKey.Equal: shifted = '+'; unshifted = '='; return true;
            case PhysicalKey.BracketLeft: shifted = '{'; unshifted = '['; return true;
            case PhysicalKey.BracketRight: shifted = '}'; unshifted = ']'; return true;
            case PhysicalKey.Backslash: shifted = '|'; unshifted = '\\'; return true;
            case PhysicalKey.Semicolon: shifted = ':'; unshifted = ';'; return true;
            case PhysicalKey.Quote: shifted = '"'; unshifted = '\''; return true;
            case PhysicalKey.Comma: shifted = '<'; unshifted = ','; return true;
            case PhysicalKey.Period: shifted = '>'; unshifted = '.'; return true;
            case PhysicalKey.Slash: shifted = '?'; unshifted = '/'; return true;
            case PhysicalKey.Backquote: shifted = '~'; unshifted = '`'; return true;
        }

        var name = key.ToString();
        // Letter keys have single-letter enum names, so PhysicalKey.A yields 'A' and 'a'.
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z')
        {
            shifted = name[0];
            unshifted = char.ToLowerInvariant(name[0]);
            return true;
        }

        shifted = '\0';
        unshifted = '\0';
        return false;
    }

    /// <summary>
    /// Returns true for an empty string; OnTextInput filters empty text out before calling it.
    /// </summary>
    private static bool IsVisibleAsciiText(string text)
    {
        foreach (var ch in text)
        {
            if (ch < ' ' || ch > '~')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// '\0' in PendingShifted means no pair is pending.
    /// </summary>
    private sealed class ShiftState
    {
        public char PendingShifted;
        public char PendingUnshifted;
    }
}

/*
 * Restricts an Avalonia TextBox to printable ASCII input through an attached bool property.
 * Turning the property on disables the input method and adds tunnelling KeyDown and TextInput
 * handlers to the box. Turning it off restores the input method, removes both handlers and drops
 * the box's state. TextInput discards any text that contains a character outside 0x20–0x7E.
 * KeyDown runs before TextInput: on an exact Shift press of a known key it records a US-layout
 * shifted/unshifted pair in per-box state. If the following TextInput delivers the unshifted
 * character, the handler substitutes the shifted one at the selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;

namespace GalvaRia.CompositeControl;

/// <summary>
/// Avalonia TextBox 专属密码输入硬约束。
/// </summary>
public sealed class AsciiPasswordInputBehavior
{
    /// <summary>
    /// Per-box pending pair, created lazily on the first KeyDown; the weak table does not keep a
    /// TextBox alive once it is otherwise unreferenced.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, ShiftState> _states = new();

    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<AsciiPasswordInputBehavior, TextBox, bool>(
            "IsEnabled", false);

    private AsciiPasswordInputBehavior() { }

    static AsciiPasswordInputBehavior()
    {
        // Registered once for the type, so a change of IsEnabled on any TextBox reaches
        // OnIsEnabledChanged.
        IsEnabledProperty.Changed.AddClassHandler<TextBox>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(TextBox element) => element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(TextBox element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(TextBox box, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is not bool enabled)
        {
            return;
        }

        if (enabled)
        {
            // Tunnel routing lets these handlers see keys and text before the TextBox does, so
            // setting Handled in OnTextInput stops its own insertion; disabling the input method
            // keeps composed text from arriving.
            InputMethod.SetIsInputMethodEnabled(box, false);
            box.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
            box.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
            return;
        }

        // Undoes each enable step and forgets the pending pair, so a later enable starts from
        // empty state.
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

        // Clearing on every key down means a recorded pair lives only until the next key;
        // read-only boxes and other modifiers leave it empty.
        var state = _states.GetOrCreateValue(box);
        state.PendingShifted = '\0';
        state.PendingUnshifted = '\0';

        // Only Shift alone qualifies; Shift+Ctrl or an unmodified key records nothing.
        if (box.IsReadOnly || e.KeyModifiers != KeyModifiers.Shift)
        {
            return;
        }

        // A layout whose Shift symbol is already the unshifted character keeps what it types.
        if (TryGetShiftPair(e.PhysicalKey, out var shifted, out var unshifted)
            && e.KeySymbol != unshifted.ToString())
        {
            // For example, Shift+Digit2 whose symbol is not "2" records '@' and '2'.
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

        // One bad character rejects the whole chunk; Handled keeps the TextBox from inserting any
        // of it.
        if (!IsVisibleAsciiText(e.Text))
        {
            e.Handled = true;
            return;
        }

        // No state means this box has seen no key down yet, so the text passes through unchanged.
        if (!_states.TryGetValue(box, out var state))
        {
            return;
        }

        if (state.PendingShifted != '\0')
        {
            // Only a single character equal to the unshifted one is rewritten: with ('@','2')
            // pending, "2" becomes '@' while "@" passes through. The pair is cleared either way,
            // so one key press rewrites at most one input.
            if (e.Text.Length == 1 && e.Text[0] == state.PendingUnshifted)
            {
                var expected = state.PendingShifted;
                e.Handled = true;
                InsertChar(box, expected);
            }

            state.PendingShifted = '\0';
            state.PendingUnshifted = '\0';
        }
    }

    private static void InsertChar(TextBox box, char ch)
    {
        var text = box.Text ?? string.Empty;
        // Normalises a backward selection: text "abcd", start 3, end 1 gives start 1, length 2,
        // result "a@d" with caret at 2.
        var selectionStart = Math.Min(box.SelectionStart, box.SelectionEnd);
        var selectionLength = Math.Abs(box.SelectionStart - box.SelectionEnd);
        // Clamping keeps Remove and Insert within the current text even if the selection indices
        // are stale.
        selectionStart = Math.Clamp(selectionStart, 0, text.Length);
        selectionLength = Math.Min(selectionLength, text.Length - selectionStart);
        if (selectionLength > 0)
        {
            text = text.Remove(selectionStart, selectionLength);
        }
        text = text.Insert(selectionStart, ch.ToString());
        box.Text = text;
        box.CaretIndex = selectionStart + 1;
    }

    /// <summary>
    /// Fixed US-layout pairs for digit and punctuation keys.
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
        // Letter keys are matched by their one-character enum name: A gives shifted 'A' and
        // unshifted 'a'.
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z')
        {
            shifted = name[0];
            unshifted = char.ToLowerInvariant(name[0]);
            return true;
        }

        // NUL in both outputs is what callers read as "no pair".
        shifted = '\0';
        unshifted = '\0';
        return false;
    }

    private static bool IsVisibleAsciiText(string text)
    {
        foreach (var ch in text)
        {
            // Allows space (0x20) through tilde (0x7E); control and non-ASCII characters fail.
            if (ch is < (char)0x20 or > (char)0x7E)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A NUL PendingShifted means nothing is pending.
    /// </summary>
    private sealed class ShiftState
    {
        public char PendingShifted;
        public char PendingUnshifted;
    }
}

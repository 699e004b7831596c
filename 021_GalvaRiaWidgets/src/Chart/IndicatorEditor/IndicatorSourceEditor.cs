using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// The formula source text box of the indicator editor. It keeps the TextBox look and template;
/// the window reads its text presenter for hover tips.
/// </summary>
internal sealed class IndicatorSourceEditor : TextBox
{
    protected override Type StyleKeyOverride => typeof(TextBox);

    /// <summary>
    /// True for the keys that would change the text: deleting, new lines and tabs, and the cut,
    /// paste, undo and redo shortcuts (Ctrl, or Cmd on macOS).
    /// </summary>
    internal static bool IsReadOnlyMutationKey(Key key, KeyModifiers modifiers)
    {
        switch (key)
        {
            case Key.Back:
            case Key.Delete:
            case Key.Enter:
            case Key.Tab:
                return true;
        }

        bool command = (modifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        if (command && key is Key.X or Key.V or Key.Z or Key.Y)
        {
            return true;
        }

        // Shift+Insert pastes and Shift+Delete cuts.
        return (modifiers & KeyModifiers.Shift) != 0 && key == Key.Insert;
    }
}

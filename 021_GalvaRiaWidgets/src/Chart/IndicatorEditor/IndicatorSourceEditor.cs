using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// The formula source text box of the indicator editor. It keeps the TextBox look and template;
/// the window reads its text presenter for hover tips. Line numbers here are 1-based, as the
/// engine reports them.
/// </summary>
internal sealed class IndicatorSourceEditor : TextBox
{
    private int _errorLine;

    protected override Type StyleKeyOverride => typeof(TextBox);

    /// <summary>
    /// True once the user has changed the text by typing, deleting or pasting.
    /// </summary>
    public bool IsDirty { get; private set; }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (!IsReadOnly && !string.IsNullOrEmpty(e.Text))
        {
            IsDirty = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var before = Text;
        base.OnKeyDown(e);
        if (!IsReadOnly && !string.Equals(before, Text, StringComparison.Ordinal))
        {
            IsDirty = true;
        }
    }

    /// <summary>
    /// Scrolls the line into view and puts the caret at its start.
    /// </summary>
    public new void ScrollToLine(int lineNumber)
    {
        var lineStarts = GetLineStarts(Text);
        int index = Math.Clamp(lineNumber - 1, 0, lineStarts.Count - 1);
        CaretIndex = lineStarts[index];
        base.ScrollToLine(index);
    }

    /// <summary>
    /// Scrolls to the line holding the formula text, taking the match nearest to the hint line;
    /// without a match it scrolls to the hint line.
    /// </summary>
    public void ScrollToFirstMatchingLine(string formula, int hintLineNumber)
    {
        string needle = (formula ?? string.Empty).Trim();
        string text = Text ?? string.Empty;
        var lineStarts = GetLineStarts(text);
        int best = -1;
        if (needle.Length > 0)
        {
            for (int i = 0; i < lineStarts.Count; i++)
            {
                int end = i + 1 < lineStarts.Count ? lineStarts[i + 1] : text.Length;
                if (text.AsSpan(lineStarts[i], end - lineStarts[i]).IndexOf(needle.AsSpan(), StringComparison.Ordinal) >= 0 &&
                    (best < 0 || Math.Abs(i + 1 - hintLineNumber) < Math.Abs(best + 1 - hintLineNumber)))
                {
                    best = i;
                }
            }
        }
        ScrollToLine(best >= 0 ? best + 1 : hintLineNumber);
    }

    /// <summary>
    /// Selects the error line and scrolls to it; 0 clears a highlight this editor made.
    /// </summary>
    public void HighlightErrorLine(int lineNumber)
    {
        string text = Text ?? string.Empty;
        var lineStarts = GetLineStarts(text);
        if (lineNumber <= 0 || lineNumber > lineStarts.Count)
        {
            if (_errorLine > 0)
            {
                _errorLine = 0;
                SelectionStart = SelectionEnd = CaretIndex;
            }
            return;
        }

        _errorLine = lineNumber;
        int start = lineStarts[lineNumber - 1];
        int end = lineNumber < lineStarts.Count ? lineStarts[lineNumber] : text.Length;
        while (end > start && (text[end - 1] == '\n' || text[end - 1] == '\r'))
        {
            end--;
        }
        base.ScrollToLine(lineNumber - 1);
        SelectionStart = start;
        SelectionEnd = end;
    }

    private static List<int> GetLineStarts(string? text)
    {
        var starts = new List<int> { 0 };
        if (text is null)
        {
            return starts;
        }
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                starts.Add(i + 1);
            }
        }
        return starts;
    }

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

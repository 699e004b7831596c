/*
 * Tags TextBlocks whose text reads as a number with the fx-number-text style class.
 * EnsureRegistered subscribes one shared observer to every TextBlock Text change, and each change
 * re-checks that block's text and sets or clears the class. Only changes made after registration
 * are seen. Text counts as numeric when, after trimming, it holds at least one digit and every
 * other character is whitespace or a listed sign, separator, percent, bracket or slash.
 */
using Avalonia;
using Avalonia.Controls;
using System;

namespace GalvaRia.UI;

public static class NumericTextFontAutoBinder
{
    public const string NumericTextClass = "fx-number-text";

    /// <summary>
    /// Set before subscribing, so repeated calls return early and do not add a second observer.
    /// </summary>
    private static bool _isRegistered;

    public static void EnsureRegistered()
    {
        if (_isRegistered)
        {
            return;
        }

        _isRegistered = true;

        TextBlock.TextProperty.Changed.Subscribe(TextChangedObserver.Instance);
    }

    private static void Refresh(TextBlock textBlock)
    {
        // Classes.Set adds or removes the class, so text changing from "12" to "abc" drops it
        // again.
        textBlock.Classes.Set(NumericTextClass, IsNumericDisplayText(textBlock.Text));
    }

    /// <summary>
    /// "-1,234.56" and "12.34%" give true; "12 kg" gives false because of 'k'; "%" alone gives
    /// false for lack of a digit.
    /// </summary>
    private static bool IsNumericDisplayText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        bool hasDigit = false;

        ReadOnlySpan<char> span = text.AsSpan().Trim();

        for (int i = 0; i < span.Length; i++)
        {
            char ch = span[i];

            if (char.IsDigit(ch))
            {
                hasDigit = true;
                continue;
            }

            // 数字正文区允许空格，方便匹配以下显示格式：
            // 1 234.56 / ￥1,234.56 / 12.34% / 1/234 / -1,234.56
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            if (!IsAllowedNumericSymbol(ch))
            {
                return false;
            }
        }

        return hasDigit;
    }

    private static bool IsAllowedNumericSymbol(char ch)
    {
        return ch switch
        {
            '+' or '-' or '–' or '—' or '−' or
            ',' or '.' or ':' or '，' or '：' or
            '%' or '‰' or '％' or
            '(' or ')' or '[' or ']' or
            '/' or '\\'
            => true,

            _ => false
        };
    }

    /// <summary>
    /// Forwards each Text change to Refresh; completion and errors are ignored.
    /// </summary>
    private sealed class TextChangedObserver : IObserver<AvaloniaPropertyChangedEventArgs<string>>
    {
        public static TextChangedObserver Instance { get; } = new();

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(AvaloniaPropertyChangedEventArgs<string> value)
        {
            if (value.Sender is TextBlock textBlock)
            {
                Refresh(textBlock);
            }
        }
    }
}

/*
 * Provides the text logic for function autocompletion in the indicator source editor.
 * TryGetTokenBeforeCaret takes the identifier run that ends at the caret. BuildCandidates ranks
 * function definitions against that text by exact, prefix or substring match. BuildInsertion then
 * returns the text to insert and the caret offset inside it for the chosen definition. Typing "("
 * is the only commit trigger, while any input containing a non-identifier character also reports
 * dismissal, so the caller decides which check applies first.
 */
namespace GalvaRia.Widgets.Chart.IndicatorEditor
{
    /// <summary>
    /// Start and Length locate the token in the source so a caller can replace that range, and Text
    /// is the matching substring.
    /// </summary>
    internal readonly record struct IndicatorSourceCompletionToken(int Start, int Length, string Text);

    /// <summary>
    /// MatchPriority is 3, 2 or 1 for an exact, prefix or contains match. Definitions scoring zero
    /// are dropped and never become candidates.
    /// </summary>
    internal sealed record IndicatorSourceCompletionCandidate(
        IndicatorFunctionDefinition Definition,
        int MatchPriority);

    internal static class IndicatorSourceCompletion
    {
        private const int ExactMatchPriority = 3;
        private const int PrefixMatchPriority = 2;
        private const int ContainsMatchPriority = 1;

        internal static bool TryGetTokenBeforeCaret(string source, int caretIndex, out IndicatorSourceCompletionToken token)
        {
            string value = source ?? string.Empty;
            // Clamping keeps out-of-range carets valid: a caret of -5 yields no token, and a caret
            // past the end scans back from the end.
            int safeCaretIndex = Math.Clamp(caretIndex, 0, value.Length);
            int start = safeCaretIndex;
            // Walks left over letters, digits and underscores. Example: for source "x+MA_5" with
            // caret 6, start stops at 2 after '+', giving token (2, 4, "MA_5").
            while (start > 0 && IsIdentifierCharacter(value[start - 1]))
            {
                start--;
            }

            int length = safeCaretIndex - start;
            // A caret at position 0, or right after a non-identifier character, yields no token.
            if (length == 0)
            {
                token = default;
                return false;
            }

            token = new IndicatorSourceCompletionToken(start, length, value.Substring(start, length));
            return true;
        }

        internal static IReadOnlyList<IndicatorSourceCompletionCandidate> BuildCandidates(
            IEnumerable<IndicatorFunctionDefinition> definitions,
            string searchText)
        {
            ArgumentNullException.ThrowIfNull(definitions);

            // An empty search text would prefix-match every name, so it returns no candidates
            // instead.
            if (string.IsNullOrEmpty(searchText))
            {
                return Array.Empty<IndicatorSourceCompletionCandidate>();
            }

            // Ties within a priority are sorted by name, ignoring case. Example: searching "ma"
            // ranks "MA" (exact), then "MACD" (prefix), then "EMA" (contains).
            return definitions
                .Select(definition => new IndicatorSourceCompletionCandidate(
                    definition,
                    ResolveMatchPriority(definition.Name, searchText)))
                .Where(candidate => candidate.MatchPriority > 0)
                .OrderByDescending(candidate => candidate.MatchPriority)
                .ThenBy(candidate => candidate.Definition.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        internal static (string Text, int CaretIndex) BuildInsertion(
            IndicatorFunctionDefinition definition,
            string? commitText = null)
        {
            ArgumentNullException.ThrowIfNull(definition);

            // Typing "(" always inserts the name with one pair of parentheses and the caret
            // between them, whatever BracketFunction is. This keeps the paren from being doubled,
            // e.g. "MA" gives ("MA()", 3).
            if (string.Equals(commitText, "(", StringComparison.Ordinal))
            {
                return (definition.Name + "()", definition.Name.Length + 1);
            }

            string text;
            int caretIndex;
            // A BracketFunction of 0 inserts the bare name. Any other value adds "()" and places
            // the caret inside.
            if (definition.BracketFunction == 0)
            {
                text = definition.Name;
                caretIndex = definition.Name.Length;
            }
            else
            {
                text = definition.Name + "()";
                caretIndex = definition.Name.Length + 1;
            }

            if (string.IsNullOrEmpty(commitText))
            {
                return (text, caretIndex);
            }

            // Any other commit text is appended after the insertion, with the caret placed past
            // it. Example: "MA()" plus "," gives ("MA(),", 5).
            return (text + commitText, text.Length + commitText.Length);
        }

        internal static bool ShouldCommitOnTextInput(string? input)
        {
            return string.Equals(input, "(", StringComparison.Ordinal);
        }

        internal static bool ShouldDismissOnTextInput(string? input)
        {
            // Returns true when the input contains any character that is not a letter, digit or
            // underscore, including "(". Null or empty input never dismisses.
            return !string.IsNullOrEmpty(input) && input.Any(character => !IsIdentifierCharacter(character));
        }

        /// <summary>
        /// Checks go from strongest to weakest so that an exact name is not ranked as a mere prefix
        /// match.
        /// </summary>
        private static int ResolveMatchPriority(string functionName, string searchText)
        {
            if (functionName.Equals(searchText, StringComparison.OrdinalIgnoreCase))
            {
                return ExactMatchPriority;
            }

            if (functionName.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
            {
                return PrefixMatchPriority;
            }

            return functionName.Contains(searchText, StringComparison.OrdinalIgnoreCase)
                ? ContainsMatchPriority
                : 0;
        }

        /// <summary>
        /// char.IsLetterOrDigit is Unicode-aware, so CJK characters also count as part of a token.
        /// </summary>
        private static bool IsIdentifierCharacter(char value)
        {
            return char.IsLetterOrDigit(value) || value == '_';
        }
    }
}

/*
 * Scans formula source once into a hover index, then answers which known function a text position
 * refers to. BuildHoverIndex walks the text left to right and skips brace comments, line comments
 * and quoted strings. Along the way it records each identifier and each parenthesis pair, plus the
 * identifier that names the pair when it is a call. TryResolve queries the finished index against
 * a set of function names: first the identifier under the position, then the calls enclosing it.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// Reads the formula source into tokens: identifiers and the argument lists of calls, leaving out
/// comments ({ ... } and // to the end of the line) and quoted strings.
/// </summary>
internal static class IndicatorSourceSyntaxHighlighter
{
    /// <summary>
    /// Example: "MA(C,5)" yields identifiers MA at 0 and C at 3, and one call (0, 2, 6) whose name
    /// is MA, whose '(' is at 2 and whose ')' is at 6. A null source gives an empty index.
    /// </summary>
    internal static HoverIndex BuildHoverIndex(string? source)
    {
        string text = source ?? string.Empty;
        var identifiers = new List<(int Start, int Length, string Text)>();
        var calls = new List<(int NameIndex, int Open, int Close)>();
        // Holds the call entries whose '(' is not closed yet; the top is the innermost, so each
        // ')' closes the most recent one.
        var openCalls = new Stack<int>();
        // Set by an identifier and kept across whitespace; any other character clears it, so only
        // a name followed by blanks and then '(' can own a call.
        int lastIdentifier = -1;
        int lastIdentifierEnd = -1;
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '{')
            {
                // An unclosed brace comment takes the rest of the text, as do an unclosed string
                // and a line comment on the last line.
                int end = text.IndexOf('}', i + 1);
                i = end < 0 ? text.Length : end + 1;
                continue;
            }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                int end = text.IndexOf('\n', i + 2);
                i = end < 0 ? text.Length : end + 1;
                continue;
            }
            if (c == '\'' || c == '"')
            {
                // A string ends at the next quote of the same kind; no escape is recognised, so a
                // quote inside ends it.
                int end = text.IndexOf(c, i + 1);
                i = end < 0 ? text.Length : end + 1;
                continue;
            }
            // Identifiers start with a letter or underscore, so 5 is not one. This branch
            // continues before the reset below, which leaves lastIdentifier set for a following
            // '('.
            if (IsIdentifierStart(c))
            {
                int start = i;
                while (i < text.Length && IsIdentifierPart(text[i]))
                {
                    i++;
                }
                identifiers.Add((start, i - start, text.Substring(start, i - start)));
                lastIdentifier = identifiers.Count - 1;
                lastIdentifierEnd = i;
                continue;
            }
            if (c == '(')
            {
                // A call is a name followed, after blanks only, by an opening parenthesis.
                bool isCall = lastIdentifier >= 0 && IsBlank(text, lastIdentifierEnd, i);
                // Every '(' gets an entry, grouping ones with name index -1, so the stack stays
                // balanced and each ')' closes the right entry.
                calls.Add((isCall ? lastIdentifier : -1, i, -1));
                openCalls.Push(calls.Count - 1);
            }
            else if (c == ')' && openCalls.Count > 0)
            {
                // A ')' with nothing open is ignored; a '(' that is never closed keeps Close at
                // -1.
                int index = openCalls.Pop();
                calls[index] = (calls[index].NameIndex, calls[index].Open, i);
            }
            if (!char.IsWhiteSpace(c))
            {
                lastIdentifier = -1;
            }
            i++;
        }

        return new HoverIndex(identifiers, calls, text.Length);
    }

    /// <summary>
    /// Also true for an empty range, as in "MA(" where the name ends right at the parenthesis.
    /// </summary>
    private static bool IsBlank(string text, int start, int end)
    {
        for (int i = start; i < end; i++)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsIdentifierStart(char c) => char.IsLetter(c) || c == '_';

    private static bool IsIdentifierPart(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// The tokens of one version of the source; a new one is built on every text change.
    /// </summary>
    internal sealed class HoverIndex
    {
        private readonly List<(int Start, int Length, string Text)> _identifiers;
        private readonly List<(int NameIndex, int Open, int Close)> _calls;
        /// <summary>
        /// Serves as the end of an unclosed call, whose argument list then runs to the end of the
        /// text.
        /// </summary>
        private readonly int _textLength;

        internal HoverIndex(
            List<(int Start, int Length, string Text)> identifiers,
            List<(int NameIndex, int Open, int Close)> calls,
            int textLength)
        {
            _identifiers = identifiers;
            _calls = calls;
            _textLength = textLength;
        }

        /// <summary>
        /// A known function name under the position wins; otherwise the innermost call to a known
        /// function whose argument list holds the position.
        /// </summary>
        internal bool TryResolve(int textPosition, IReadOnlySet<string> functionNames, out IndicatorSourceHoverTarget target)
        {
            target = default;
            if (textPosition < 0 || functionNames is null || functionNames.Count == 0)
            {
                return false;
            }

            // Identifiers never overlap, so at most one holds the position. If that one is not a
            // known function, the search stops here and moves on to the calls.
            foreach (var identifier in _identifiers)
            {
                if (textPosition >= identifier.Start && textPosition < identifier.Start + identifier.Length)
                {
                    if (functionNames.Contains(identifier.Text))
                    {
                        target = new IndicatorSourceHoverTarget(identifier.Text, false, identifier.Start);
                        return true;
                    }
                    break;
                }
            }

            // Calls are listed by the position of their '(', so each later match lies inside the
            // earlier ones and replaces it. Example: in "MA(EMA(C,3),5)" a position on 3 matches
            // MA, then EMA, and EMA wins. A position on 5 lies past EMA's close at 10 and resolves
            // to MA.
            int bestOpen = -1;
            foreach (var call in _calls)
            {
                // The range starts after the '(' and includes the ')'. Hovering the opening
                // parenthesis gives no call; hovering the closing one does.
                int close = call.Close < 0 ? _textLength : call.Close;
                if (call.NameIndex < 0 || textPosition <= call.Open || textPosition > close || call.Open <= bestOpen)
                {
                    continue;
                }

                var name = _identifiers[call.NameIndex];
                if (!functionNames.Contains(name.Text))
                {
                    continue;
                }

                bestOpen = call.Open;
                target = new IndicatorSourceHoverTarget(name.Text, true, name.Start);
            }

            return bestOpen >= 0;
        }
    }
}

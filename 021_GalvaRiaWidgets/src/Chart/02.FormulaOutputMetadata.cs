/*
 * Extracts output metadata from formula source text. Comments, quoted strings and brace blocks are
 * first blanked out, and the result is split into statements on ';'. Each statement that declares
 * an output yields a name, a draw type and two display flags. A statement is an output when it has
 * a top-level ':' or '：' not followed by '=', or a top-level ',' after a bare name; text after
 * that is read as a comma list of attributes. Outputs come back in source order, and repeated
 * names are kept.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Describes one declared formula output.
/// </summary>
internal readonly record struct FormulaOutputMetadata(
    string Name,
    IndicatorDrawType DrawType,
    bool ShowInTitle,
    bool IsDashed)
{
    /// <summary>
    /// Example: "MA5:MA(CLOSE,5),NODRAW,DOTLINE" gives name MA5, NotDraw, shown in the title and
    /// dashed. "X:=C*2" is skipped as a variable, and "MA5" alone, with no top-level ':' or ',', is
    /// not reported.
    /// </summary>
    internal static IReadOnlyList<FormulaOutputMetadata> Parse(string source)
    {
        var outputs = new List<FormulaOutputMetadata>();
        // Masking turns any ';' inside a comment or string into a space, so it cannot split a
        // statement.
        var masked = MaskCommentsAndStrings(source);
        foreach (var rawStatement in masked.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var statement = rawStatement.AsSpan().Trim();
            var separator = FindTopLevelSeparator(statement, includeColon: true);
            // -1 means no separator was found; 0 means the statement starts with one and so has no
            // name.
            if (separator <= 0)
                continue;

            var name = statement[..separator].Trim();
            var suffix = statement[(separator + 1)..].TrimStart();
            // Only a colon marks an assigned output; a comma means a bare name followed by
            // attributes.
            var hasAssignment = statement[separator] is ':' or '：';
            // ':=' declares an intermediate variable, not an output.
            if (hasAssignment && suffix.StartsWith("=", StringComparison.Ordinal))
                continue;

            // Rejects names such as "A+B" in "A+B,COLORRED", because they are expressions.
            if (!hasAssignment && !IsBareOutputName(name))
                continue;

            var drawType = IndicatorDrawType.Curve;
            var showInTitle = true;
            var isDashed = false;
            if (hasAssignment)
            {
                // The assigned expression ends at the first comma outside parentheses, so commas
                // between call arguments stay part of it.
                var callSeparator = FindTopLevelSeparator(suffix, includeColon: false);
                var callText = callSeparator >= 0 ? suffix[..callSeparator] : suffix;
                var openParen = callText.IndexOf('(');
                // Only a call form such as NAME(...) yields a function name; a plain expression
                // leaves it empty and the draw type stays Curve.
                var functionName = openParen >= 0
                    ? callText[..openParen].Trim()
                    : ReadOnlySpan<char>.Empty;
                if (functionName.Equals("STICKLINE".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    functionName.Equals("STICKLINE1".AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    drawType = IndicatorDrawType.StickLine;
                }

                // Whatever follows the expression is the attribute list.
                suffix = callSeparator >= 0 ? suffix[(callSeparator + 1)..] : ReadOnlySpan<char>.Empty;
            }

            while (!suffix.IsEmpty)
            {
                var attrSeparator = FindTopLevelSeparator(suffix, includeColon: false);
                // Each attribute is trimmed; an empty one, as from a trailing comma, matches
                // nothing.
                var attribute = (attrSeparator >= 0 ? suffix[..attrSeparator] : suffix).Trim();
                ApplyAttribute(attribute, ref drawType, ref showInTitle, ref isDashed);
                suffix = attrSeparator >= 0 ? suffix[(attrSeparator + 1)..] : ReadOnlySpan<char>.Empty;
            }

            outputs.Add(new FormulaOutputMetadata(name.ToString(), drawType, showInTitle, isDashed));
        }

        return outputs;
    }

    /// <summary>
    /// Attributes apply left to right, and unrecognised ones such as colours or widths change
    /// nothing. Once NODRAW is set, a later COLORSTICK, VOLSTICK or COLUMN is ignored, but one
    /// given before NODRAW is overwritten by it. These three also replace a StickLine type taken
    /// from the call.
    /// </summary>
    private static void ApplyAttribute(
        ReadOnlySpan<char> attribute,
        ref IndicatorDrawType drawType,
        ref bool showInTitle,
        ref bool isDashed)
    {
        if (attribute.Equals("NODRAW".AsSpan(), StringComparison.OrdinalIgnoreCase))
            drawType = IndicatorDrawType.NotDraw;
        else if (attribute.Equals("NOTEXT".AsSpan(), StringComparison.OrdinalIgnoreCase))
            showInTitle = false;
        else if (attribute.Equals("DOTLINE".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                 attribute.Equals("DOTTED".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                 attribute.Equals("DASH".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                 attribute.Equals("DASHLINE".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                 attribute.Equals("DASHDOT".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                 attribute.Equals("DASHDOTDOT".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            isDashed = true;
        }
        else if (drawType is not IndicatorDrawType.NotDraw)
        {
            if (attribute.Equals("COLORSTICK".AsSpan(), StringComparison.OrdinalIgnoreCase))
                drawType = IndicatorDrawType.ColorStick;
            else if (attribute.Equals("VOLSTICK".AsSpan(), StringComparison.OrdinalIgnoreCase))
                drawType = IndicatorDrawType.VolStick;
            else if (attribute.Equals("COLUMN".AsSpan(), StringComparison.OrdinalIgnoreCase))
                drawType = IndicatorDrawType.Column;
        }
    }

    /// <summary>
    /// Returns the index of the first ',' at parenthesis depth 0, or also of ':' or '：' when
    /// includeColon is set, else -1. Example: in "MA(C,5),NODRAW" the comma at index 4 is inside
    /// parentheses, so 7 is returned.
    /// </summary>
    private static int FindTopLevelSeparator(ReadOnlySpan<char> text, bool includeColon)
    {
        var depth = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var current = text[index];
            if (current == '(')
            {
                depth++;
                continue;
            }
            if (current == ')')
            {
                depth--;
                continue;
            }
            if (depth == 0 && (current == ',' || (includeColon && current is ':' or '：')))
                return index;
        }

        return -1;
    }

    /// <summary>
    /// True only for a non-empty span with no whitespace and none of the listed operator
    /// characters; digits, underscores and non-ASCII letters pass.
    /// </summary>
    private static bool IsBareOutputName(ReadOnlySpan<char> name)
    {
        foreach (var character in name)
        {
            if (char.IsWhiteSpace(character) || "()+-*/=<>!&|:".Contains(character))
                return false;
        }

        return !name.IsEmpty;
    }

    private static string MaskCommentsAndStrings(string source)
    {
        var buffer = source.ToCharArray();
        var index = 0;
        while (index < source.Length)
        {
            var start = index;
            var current = source[index];
            if (current is '"' or '\'')
            {
                var quote = current;
                index++;
                while (index < source.Length)
                {
                    var stringCharacter = source[index++];
                    if (stringCharacter == '\\' && index < source.Length)
                        index++;
                    else if (stringCharacter == quote)
                        break;
                }
            }
            else if (current == '/' && index + 1 < source.Length && source[index + 1] == '/')
            {
                // The line break itself is not blanked.
                var lineEnd = source.IndexOfAny(['\r', '\n'], index + 2);
                index = lineEnd >= 0 ? lineEnd : source.Length;
            }
            else if (current == '/' && index + 1 < source.Length && source[index + 1] == '*')
            {
                var blockEnd = source.IndexOf("*/", index + 2, StringComparison.Ordinal);
                index = blockEnd >= 0 ? blockEnd + 2 : source.Length;
            }
            else if (current == '{')
            {
                // Brace blocks do not nest: the first '}' ends the block.
                var close = source.IndexOf('}', index + 1);
                index = close >= 0 ? close + 1 : source.Length;
            }
            else
            {
                index++;
                continue;
            }

            // Everything from start up to the new index is overwritten with spaces.
            Array.Fill(buffer, ' ', start, index - start);
        }

        return new string(buffer);
    }
}

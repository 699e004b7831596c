/*
 * Normalizes CRLF to LF, drops empty lines, and returns the last maxLines lines joined with the
 * platform newline.
 */
using System;
using System.Linq;

namespace GalvaRia.UI;

public static class DiagnosticLogTextFormatter
{
    public static string TakeTailLines(string value, int maxLines)
    {
        var lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return lines.Length <= maxLines ? string.Join(Environment.NewLine, lines) : string.Join(Environment.NewLine, lines[^maxLines..]);
    }
}

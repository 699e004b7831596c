namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Keeps diagnostic values on one line of at most 128 characters.
/// </summary>
internal static class IndicatorDiagnosticText
{
    internal static string SanitizeDiagnosticValue(string? value)
    {
        var sanitized = (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
        // Longer text is cut to its first 128 characters; null becomes empty.
        return sanitized.Length <= 128
            ? sanitized
            : sanitized[..128];
    }
}

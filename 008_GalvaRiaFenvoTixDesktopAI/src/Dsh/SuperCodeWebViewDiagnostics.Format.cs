using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed partial class SuperCodeWebViewDiagnostics
{
    /// <summary>
    /// One log line for a page diagnostic: the message must be a JSON object, and its text is
    /// sanitized and capped at MaximumLogLength. Anything else logs nothing.
    /// </summary>
    static string? Format(string message)
    {
        try
        {
            using var document = JsonDocument.Parse(message);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? Sanitize(document.RootElement.GetRawText(), MaximumLogLength)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

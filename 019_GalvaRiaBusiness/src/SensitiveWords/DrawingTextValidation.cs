using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Business.SensitiveWords;

/// <summary>
/// Validates the text payload of drawing and diagram persistence blobs before local cache or cloud save.
/// </summary>
public static class DrawingTextValidation
{
    /// <summary>
    /// Validates a JSON fragment that carries user-entered drawing text in a top-level <c>text</c> property.
    /// An absent property or blank text remains allowed; sensitive content is rejected.
    /// </summary>
    public static async Task<bool> ValidateAsync(string json, CancellationToken token)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var textProperties = new System.Collections.Generic.List<JsonProperty>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Names match "text" ignoring case, so "Text" and "TEXT" count too.
                if (string.Equals(property.Name, "text", StringComparison.OrdinalIgnoreCase))
                {
                    textProperties.Add(property);
                }
            }

            if (textProperties.Count == 0)
            {
                return true;
            }

            // Two or more case variants of "text" are ambiguous, so the payload is rejected rather
            // than one of them being picked.
            if (textProperties.Count != 1)
            {
                return false;
            }
            // Non-string values, JSON null, and text longer than 4096 UTF-16 characters are
            // rejected without calling the service.
            if (textProperties[0].Value.ValueKind != JsonValueKind.String ||
                textProperties[0].Value.GetString() is not { } content ||
                content.Length > 4096)
            {
                return false;
            }
            // Blank text is allowed without a network call.
            if (string.IsNullOrWhiteSpace(content))
            {
                return true;
            }
            var message = await SensitiveWordCheckClient
                .CheckAsync(SensitiveWordCheckAppId.DrawLineText, content)
                .WaitAsync(token)
                .ConfigureAwait(false);
            // A cancel that arrives after the check finished still throws instead of returning a
            // verdict. OperationCanceledException is not caught here.
            token.ThrowIfCancellationRequested();

            return string.IsNullOrEmpty(message);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

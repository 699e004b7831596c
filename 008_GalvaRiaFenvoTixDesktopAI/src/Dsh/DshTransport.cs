using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// A frame the host starts on its own, such as a notify. On the wire it has the same shape as the
/// capabilities notify: type, api and parameters.
/// </summary>
internal sealed record DshRequest
{
    [JsonPropertyName("type")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("api")]
    public string Method { get; init; } = "";

    [JsonPropertyName("parameters")]
    public object? Parameters { get; init; }
}

internal static class DshTransport
{
    /// <summary>Writes one host frame to the plugin connection.</summary>
    internal static async Task SendAsync(DshFramedConnection connection, DshRequest request, CancellationToken token) =>
        await connection.WriteAsync(JsonSerializer.SerializeToElement(request), token).ConfigureAwait(false);
}

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Settings of HostControlHttpTransport, registered as one shared instance.
/// </summary>
public sealed class HostControlHttpOptions
{
    /// <summary>
    /// JSON requests that may run at once; the transport accepts 1 to 32.
    /// </summary>
    public int MaxConcurrency { get; init; } = 8;

    /// <summary>
    /// The HTTPS origins (host and port) that get the account cookie; every other destination is
    /// called without it. Defaults to the agent's dialog storage.
    /// </summary>
    public IReadOnlyList<Uri> CookieOrigins { get; init; } = [new Uri("https://agent.tradedesk.example:8443/")];
}

/*
 * Holds init-only values for a daemon's base address and its reported version data, fixed once
 * constructed.
 */
namespace GalvaRia.Interface.AI.CallaTro.Models;

public sealed class CallaTroDaemonEndpoint
{
    public string BaseUrl { get; init; } = string.Empty;
}

public sealed class CallaTroVersionInfo
{
    public string Version { get; init; } = string.Empty;

    public int ApiVersion { get; init; }

    public string Header { get; init; } = string.Empty;
}

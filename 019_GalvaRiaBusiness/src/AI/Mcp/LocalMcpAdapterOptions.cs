using System.Text.Json;

namespace GalvaRia.Business.AI.Mcp;

/// <summary>
/// Settings for one start of the local MCP adapter. Everything risky is off by default: the adapter
/// itself, mutating tools and sensitive reads. ConfiguredToken is the Bearer token every request
/// must carry; Port 0 lets the system choose a free loopback port.
/// </summary>
public sealed class LocalMcpAdapterOptions
{
    public bool Enabled { get; set; }

    public int Port { get; set; }

    public string? ConfiguredToken { get; set; }

    public bool AllowMutatingTools { get; set; }

    public bool AllowSensitiveReads { get; set; }

    /// <summary>
    /// When set, only these tools are listed and callable, under their external names. Null keeps
    /// every catalog tool under its own name.
    /// </summary>
    public IReadOnlyList<LocalMcpToolExport>? ToolExports { get; set; }

    /// <summary>
    /// False turns resources/list and resources/read into unknown methods.
    /// </summary>
    public bool ExposeResourceMethods { get; set; } = true;

    /// <summary>
    /// Identifies the host invocation this endpoint serves.
    /// </summary>
    public string? InvocationScopeId { get; set; }

    /// <summary>
    /// Zero or below means no cap on requests handled at once.
    /// </summary>
    public int MaxConcurrentRequests { get; set; } = 4;

    public TimeSpan RequestSlotAcquireTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public int MaxRequestBodyBytes { get; set; } = 1024 * 1024;

    public int MaxBatchItems { get; set; } = 16;

    public int MaxRequestsPerMinute { get; set; } = 60;

    public int MaxSensitiveRequestsPerMinute { get; set; } = 10;
}

/// <summary>
/// One catalog tool exported under another name. ProjectInputSchema turns the tool's input schema
/// into the schema that tools/list shows; ValidateArguments checks call arguments against the
/// tool's original input schema and returns an error message, or null when they are valid.
/// </summary>
public sealed record LocalMcpToolExport(string ExternalName, string InternalName)
{
    public Func<string, string>? ProjectInputSchema { get; init; }

    public Func<string, JsonElement, string?>? ValidateArguments { get; init; }
}

namespace GalvaRia.Interface.AI;

/// <summary>
/// Result of one assistant tool call. ErrorCode is null on success; Artifact and ArtifactPackage
/// are set only by tools that produce an artifact.
/// </summary>
public sealed class AICommandResult
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    public string? ErrorCode { get; set; }

    public object? Data { get; set; }

    public AIArtifactDescriptor? Artifact { get; set; }

    public AIArtifactPackage? ArtifactPackage { get; set; }

    /// <summary>
    /// The state context of a successful capability answer (freshness, effective time), when the
    /// tool had one.
    /// </summary>
    public GalvaRia.Interface.Capabilities.CapabilityContextMetadata? ContextMetadata { get; set; }

    public static AICommandResult Ok(string? message = null, object? data = null,
        GalvaRia.Interface.Capabilities.CapabilityContextMetadata? metadata = null) =>
        new() { Success = true, Message = message, Data = data, ContextMetadata = metadata };

    public static AICommandResult Fail(string errorCode, string? message = null, object? data = null) =>
        new() { Success = false, ErrorCode = errorCode, Message = message, Data = data };
}

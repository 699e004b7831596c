namespace GalvaRia.Interface.AI;

/// <summary>
/// What reading a resource returns: Data, and Text serialized from the same data.
/// </summary>
public sealed class AIResourceContent
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public object? Data { get; set; }

    public string? Text { get; set; }

    public AIOutputSafetyInfo? Safety { get; set; }

    public AIArtifactDescriptor? Artifact { get; set; }

    public AIArtifactPackage? ArtifactPackage { get; set; }
}

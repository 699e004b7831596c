namespace GalvaRia.Interface.AI;

/// <summary>
/// Describes an artifact a tool returns: its kind, the renderer suggested for it, the blocks it
/// shows and a manifest pointing into the result data.
/// </summary>
public sealed class AIArtifactDescriptor
{
    public string Kind { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string? SuggestedRenderer { get; set; }

    public IReadOnlyList<string> Blocks { get; set; } = Array.Empty<string>();

    public object? Manifest { get; set; }
}

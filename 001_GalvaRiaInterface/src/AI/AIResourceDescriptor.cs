namespace GalvaRia.Interface.AI;

/// <summary>
/// A readable assistant resource; Name is the resource uri, such as "system/runtime-state".
/// </summary>
public sealed class AIResourceDescriptor
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}

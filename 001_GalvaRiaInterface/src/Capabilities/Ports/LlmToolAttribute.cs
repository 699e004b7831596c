namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Marks a port method as a tool the assistant may call. Description is the text the tool shows;
/// Parameters names, in order, the method parameters the tool exposes (empty when it takes none).
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public sealed class LlmToolAttribute : Attribute
{
    public string Description { get; init; } = string.Empty;

    public string[] Parameters { get; init; } = [];
}

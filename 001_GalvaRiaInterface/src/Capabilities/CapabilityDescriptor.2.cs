namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// GalvaRia 일반 기능의 목록화 정보다.
/// </summary>
public sealed record CapabilityDescriptor(
    string Id,
    string DisplayName,
    string Category,
    CapabilityRisk Risk,
    bool RequiresConfirmation,
    string Description,
    IReadOnlyList<string>? Examples = null,
    string? OutputSchema = null);

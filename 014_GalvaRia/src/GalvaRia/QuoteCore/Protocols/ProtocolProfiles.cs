/*
 * Plain immutable data describing a user-input event: keyboard modifiers and value, mouse action
 * and wheel, and an event record with sequence, time, kind, path, optional extra fields and client
 * context strings. Every member is set once through init or the positional constructor, and
 * nothing here validates or derives values.
 */
namespace GalvaRia.QuoteCore.Protocols;

public readonly record struct ProtocolCbasKeyInput(bool Ctrl, bool Shift, bool Alt, string Value);

public readonly record struct ProtocolCbasMouseInput(
    ProtocolCbasMouseAction Action,
    ProtocolCbasWheelDirection Wheel,
    bool RightClick);

public sealed class ProtocolCbasEvent
{
    public int Sequence { get; init; }
    public long OccurredAtSeconds { get; init; }
    public ProtocolCbasEventKind Kind { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, unlike ExtraFields, which stays null unless
    /// set.
    /// </summary>
    public IReadOnlyList<string> PathSegments { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string>? ExtraFields { get; init; }
    public ProtocolCbasKeyInput KeyInput { get; init; }
    public ProtocolCbasMouseInput MouseInput { get; init; }
    /// <summary>
    /// Context strings default to empty, so unset values read as "" rather than null.
    /// </summary>
    public string Theme { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string Qsid { get; init; } = string.Empty;
    public string OperatingSystem { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string ProductMark { get; init; } = string.Empty;
}

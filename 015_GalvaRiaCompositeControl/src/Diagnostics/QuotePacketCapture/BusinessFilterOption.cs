/*
 * Immutable filter entry pairing a kind with a numeric id, shown in lists through DisplayText.
 */
namespace GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture;

public sealed class BusinessFilterOption
{
    public BusinessFilterKind Kind { get; init; }

    public uint Id { get; init; }

    public string DisplayText { get; init; } = string.Empty;

    public override string ToString() => DisplayText;
}

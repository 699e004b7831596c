/*
 * Models research evidence as receipts that group leaf values, each with unit, period and source,
 * under a kind and owner; a lookup pairs a receipt with an unavailability reason.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record ResearchEvidenceLeaf(
    string Locator,
    string Value,
    string Unit,
    string Period,
    string EffectiveAt,
    string Instrument,
    string Source);

public sealed record ResearchEvidenceReceipt(
    string Kind,
    string Owner,
    IReadOnlyList<ResearchEvidenceLeaf> Leaves);

public sealed record ResearchEvidenceLookup(
    ResearchEvidenceReceipt Receipt,
    string UnavailableReason);

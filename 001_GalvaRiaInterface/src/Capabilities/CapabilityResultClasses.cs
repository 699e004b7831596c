namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Stable result-class vocabulary for transport status and workspace projection.
/// Capabilities choose how successful-but-empty preserves prior domain data,
/// while invalid requests fail before any variant-specific reader or refresh
/// mutation.
/// </summary>
public static class CapabilityResultClasses
{
    /// <summary>
    /// Consumers compare these labels as exact strings.
    /// </summary>
    public const string VolatileState = "volatile_state";
    public const string ImmutableEvent = "immutable_event";
    public const string DurableFact = "durable_fact";
    public const string EphemeralEvidence = "ephemeral_evidence";
}

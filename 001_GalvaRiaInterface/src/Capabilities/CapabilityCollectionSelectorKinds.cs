namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Stable capability-event vocabulary for ways a UI action can identify the
/// market collection whose full descriptor audit snapshot was retrieved.
/// </summary>
public static class CapabilityCollectionSelectorKinds
{
    /// <summary>
    /// Tells whether the audited collection came from the watch list or was named explicitly.
    /// </summary>
    public const string WatchList = "watchlist";
    public const string Explicit = "explicit";
}

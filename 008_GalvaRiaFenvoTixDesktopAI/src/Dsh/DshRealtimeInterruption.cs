namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Quote-connection events that break a realtime subscription's continuity; the subscriber
/// re-reads its snapshot after any of them.
/// </summary>
internal enum DshRealtimeInterruption
{
    Offlined,
    Onlined,
    ResumeRecovered,
    MarketInitial
}

/*
 * Outcome of a watch list query, from success through credential, transport and staleness
 * failures.
 */
namespace GalvaRia.Interface.WatchList;

public enum WatchListQueryStatus
{
    Success,
    MissingCredential,
    TransportError,
    InvalidResponse,
    NotLoaded,
    Stale,
}

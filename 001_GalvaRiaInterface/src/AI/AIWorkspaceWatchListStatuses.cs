/*
 * Three watch-list status strings: ready, unavailable and failed.
 */
namespace GalvaRia.Interface.AI;

public static class AIWorkspaceWatchListStatuses
{
    public const string Ready = "ready";
    public const string Unavailable = "unavailable";
    public const string Failed = "failed";
}

/*
 * Immutable records: a command status with optional message, daemon environment settings, and a
 * snapshot pairing them with resolved GMS, URL, connection and acceptance state.
 */
namespace GalvaRia.Model.Gms;

public sealed record HdpCommandOutcome(string Status, string Message = "");

public sealed record HdpDaemonEnvironment(
    bool TestMode,
    string Domain,
    string Port,
    string TestQueryUrl = "",
    string TestCacheUrl = "");

public sealed record HdpDaemonEnvironmentSnapshot(
    HdpDaemonEnvironment Configuration,
    string GmsHost,
    string GmsPort,
    string QueryUrl,
    string CacheUrl,
    bool GmsConnected,
    string EnvironmentKey,
    bool Accepted,
    string Error);

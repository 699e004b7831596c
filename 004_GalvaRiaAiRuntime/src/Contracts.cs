/*
 * Records for a launched process's identity and for one inbound host control request, whose
 * payload stays raw JSON.
 */
namespace GalvaRia.Ai.Runtime;

public sealed record HostControlLaunchIdentity(
    string ProcessId,
    long AccountEpoch,
    string AccountKey);

public sealed record HostControlRequest(
    string Schema,
    string ProcessId,
    long AccountEpoch,
    string RequestId,
    string Type,
    long? Revision,
    System.Text.Json.JsonElement Payload);

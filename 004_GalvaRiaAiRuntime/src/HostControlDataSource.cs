/*
 * Declares the contract for host-control data requests: a string type plus a JSON payload, scoped
 * to an account key and epoch. It also declares the records that carry results, workspace listings
 * and import descriptions.
 */
namespace GalvaRia.Ai.Runtime;

public sealed record HostControlWorkspaceEntry(string Id, string Name);

public sealed record HostControlWorkspaceSnapshot(IReadOnlyList<HostControlWorkspaceEntry> Entries, string CurrentId);

public interface IHostControlData
{
    Task<HostControlDataResult> ExecuteAsync(
        string type,
        System.Text.Json.JsonElement payload,
        string accountKey,
        long accountEpoch,
        CancellationToken cancellationToken);

    void RevokeEpoch(string accountKey, long accountEpoch);

    /// <summary>
    /// Default implementation reports no capabilities, so implementers need not override it.
    /// </summary>
    IReadOnlyList<string> Capabilities => Array.Empty<string>();

    void DiscardImport(string accountKey, long accountEpoch, string importId);
}

public sealed record HostControlDataResult(
    object Payload,
    HostControlErrorCode? Error = null)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so a reason is attached with an object
    /// initializer.
    /// </summary>
    public string? Reason { get; init; }
}

public sealed record HostControlImportPayload(
    string ImportId,
    string Name,
    string MediaType,
    int Bytes);

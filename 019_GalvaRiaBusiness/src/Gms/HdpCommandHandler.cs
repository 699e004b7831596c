using GalvaRia.Business.Paths;
using GalvaRia.Interface.Gms;
using GalvaRia.Interface.Network;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Network;
using GalvaRia.Model.Gms;
using GalvaRia.Util;

namespace GalvaRia.Business.Gms;

/// <summary>
/// Runs one HDP remote command. A "BASE_" key runs the same command as the plain key. Shown
/// messages, cache clearing, log collection and the DNS emergency route are carried out through
/// the services handed in; every outcome is success, failed or cancelled.
/// </summary>
public sealed class HdpCommandHandler : IHdpCommandHandler
{
    /// <summary>
    /// A remote update that can only be confirmed after the restart it causes. The host settles it
    /// from this record (file at <see cref="PendingUpdatePath"/>) once the new version runs, the
    /// installer reports failure, or a day has passed.
    /// </summary>
    public sealed class PendingUpdate
    {
        public string Version { get; set; } = string.Empty;

        public DateTimeOffset CreatedAt { get; set; }

        public string UserId { get; set; } = string.Empty;

        public string CommandId { get; set; } = string.Empty;
    }

    public static string PendingUpdatePath => Path.Combine(AppPaths.ConfigDir, "hdp", "pending-update.json");

    private readonly IUpdateFlowCoordinator _updateFlow;
    private readonly IQuoteMarketCacheInvalidationService _cacheInvalidation;
    private readonly Func<string, CancellationToken, Task<bool>> _showMessage;
    private readonly Func<string?, CancellationToken, Task<bool>> _collectLogs;
    private readonly IWebViewDohService _dohService;

    public HdpCommandHandler(
        IUpdateFlowCoordinator updateFlow,
        IQuoteMarketCacheInvalidationService cacheInvalidation,
        Func<string, CancellationToken, Task<bool>> showMessage,
        Func<string?, CancellationToken, Task<bool>> collectLogs,
        IWebViewDohService dohService)
    {
        _updateFlow = updateFlow ?? throw new ArgumentNullException(nameof(updateFlow));
        _cacheInvalidation = cacheInvalidation ?? throw new ArgumentNullException(nameof(cacheInvalidation));
        _showMessage = showMessage ?? throw new ArgumentNullException(nameof(showMessage));
        _collectLogs = collectLogs ?? throw new ArgumentNullException(nameof(collectLogs));
        _dohService = dohService ?? throw new ArgumentNullException(nameof(dohService));
    }

    public async Task<HdpCommandOutcome> ExecuteAsync(string key, string? extra, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var command = key.StartsWith("BASE_", StringComparison.Ordinal) ? key["BASE_".Length..] : key;
        LogHelper.Quote.LogInfo($"[HdpCommand] execute key={key}");
        switch (command)
        {
            case "SHOW_MSG":
                if (string.IsNullOrWhiteSpace(extra))
                    return Failed("message is empty");
                return await _showMessage(extra, cancellationToken).ConfigureAwait(false)
                    ? Success("message shown")
                    : Failed("no window to show the message");
            case "CLEAR_CACHE":
                return ClearCache(extra);
            case "SALVAGE_LOG":
                return await _collectLogs(extra, cancellationToken).ConfigureAwait(false)
                    ? Success("log collection accepted")
                    : Failed("log collection was not accepted");
            case "DNS_EMERGENCY":
                return await ApplyDnsEmergencyAsync(extra, cancellationToken).ConfigureAwait(false);
            case "UPDATE_VERSION":
                // The handler is given neither the command id nor its user, which the pending
                // record needs to settle the command after the restart.
                return Failed(_updateFlow.IsSupported
                    ? "remote update needs the command identity, which the handler does not receive"
                    : "self update is not supported by this build");
            case "BACK_VERSION":
                return Failed("rolling back to an earlier version is not supported");
            case "RUN_BAT":
                return Failed("running remote scripts is not supported on this platform");
            default:
                return Failed("unknown command " + key);
        }
    }

    /// <summary>
    /// extra lists the two-letter market ids to reload, separated by commas.
    /// </summary>
    private HdpCommandOutcome ClearCache(string? extra)
    {
        var markets = (extra ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(market => market.Length == 2)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (markets.Length == 0)
            return Failed("no market to clear");
        foreach (var market in markets)
        {
            _cacheInvalidation.InvalidateMarketCache(market);
        }

        return Success("cleared " + string.Join(",", markets));
    }

    /// <summary>
    /// extra carries the DoH policy (command id, hosts, start and end time, HDP route scope) as
    /// JSON.
    /// </summary>
    private async Task<HdpCommandOutcome> ApplyDnsEmergencyAsync(string? extra, CancellationToken cancellationToken)
    {
        var policy = string.IsNullOrWhiteSpace(extra)
            ? null
            : JsonHelper.DeserializeObjectByString<WebViewDohPolicyReceivedEvent>(extra);
        if (policy is null || string.IsNullOrWhiteSpace(policy.CommandId) || policy.Hosts.Count == 0)
            return Failed("malformed DNS emergency policy");
        return await _dohService.ApplyCommandAsync(policy, cancellationToken).ConfigureAwait(false)
            ? Success("DNS emergency route active")
            : Failed("DNS emergency route not applied");
    }

    private static HdpCommandOutcome Success(string message) => new("success", message);

    private static HdpCommandOutcome Failed(string message) => new("failed", message);
}

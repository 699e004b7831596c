/*
 * Changes the stock watch list on behalf of the host. Adds and removes go through the AI tool
 * invoker as the watchlist_add and watchlist_remove tools, while reordering calls the watch-list
 * service directly. The source is available only when both resolvers return non-null, and a lazily
 * created watcher polls that condition. Each operation first checks that the service allows stock
 * watch-list mutation, and it returns a failure outcome instead of throwing when a check fails.
 * Tool results are mapped to add or remove outcomes.
 */
using System.Text.Json;
using GalvaRia.Capabilities.WatchList;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshWatchlistWriteSource(
    Func<IToolInvoker?> resolveInvoker,
    Func<IWatchListService?> resolveWatchList) : IDshWatchlistWriteSource
{
    /// <summary>
    /// A failed add's message is searched for this ordinal substring to tell a full watch list
    /// apart from other failures.
    /// </summary>
    private const string CapacityMessageMarker = "自选数量已达上限";
    private readonly Lazy<DshAvailabilityWatcher> _availability = new(() =>
        new DshAvailabilityWatcher(() => Probe(resolveInvoker, resolveWatchList)));

    public IDisposable ObserveAvailability(Action changed) => _availability.Value.Observe(changed);

    public bool IsAvailable => Probe(resolveInvoker, resolveWatchList);

    public bool CanReorder => true;

    public Task<WatchListMutationResult> ReorderAsync(
        IReadOnlyList<DshWatchlistCandidate> items,
        WatchListPlacement placement,
        DshWatchlistCandidate? anchor,
        Func<bool> isCurrent,
        CancellationToken token)
    {
        // A stale session, a missing service or a list that cannot be mutated is reported as
        // Rejected without calling the service.
        if (!isCurrent() ||
            resolveWatchList() is not { } watchList ||
            !watchList.CanMutate(WatchListType.StockWatchList))
        {
            return Task.FromResult(WatchListMutationResult.Failure(WatchListMutationStatus.Rejected));
        }

        // The array keeps the items in the order given, each converted to a Security from its
        // market string and code.
        Security[] securities = [.. items.Select(item =>
            new Security(Market.Parse(item.Market), item.Code))];
        Security? position = anchor is null
            ? null
            : new Security(Market.Parse(anchor.Market), anchor.Code);
        return watchList.MoveManyAsync(
            securities, WatchListType.StockWatchList, placement, position, token, isCurrent);
    }

    private static bool Probe(
        Func<IToolInvoker?> invoker,
        Func<IWatchListService?> watchList)
    {
        try { return invoker() is not null && watchList() is not null; }
        catch (Exception) { return false; }
    }

    public async Task<DshWatchlistAddOutcome> AddAsync(
        DshWatchlistCandidate candidate,
        bool confirmed,
        CancellationToken token)
    {
        if (resolveInvoker() is not { } invoker || resolveWatchList() is not { } watchList)
            return DshWatchlistAddOutcome.Failed;
        // A market string that parses to BadMarket stops the call before the tool runs.
        if (Market.Parse(candidate.Market) == Market.BadMarket)
            return DshWatchlistAddOutcome.Failed;
        if (!watchList.CanMutate(WatchListType.StockWatchList))
            return DshWatchlistAddOutcome.Failed;

        // The tool input is JSON of the form {"code":…,"market_id":…}, with the market passed as
        // the original string.
        string input = JsonSerializer.Serialize(new
        {
            code = candidate.Code,
            market_id = candidate.Market
        });
        // Mutating tools are allowed and the caller's confirmation flag is passed through; each
        // call gets a fresh 32-hex-digit trace id.
        var context = new AIExecutionContext
        {
            UserId = "dsh-host",
            TraceId = Guid.NewGuid().ToString("N"),
            AllowMutatingTools = true,
            IsUserConfirmed = confirmed
        };
        AICommandResult result = await invoker
            .InvokeAsync("watchlist_add", input, context, token)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            // A null message counts as a plain failure.
            return (result.Message?.Contains(CapacityMessageMarker, StringComparison.Ordinal) ?? false)
                ? DshWatchlistAddOutcome.CapacityExceeded
                : DshWatchlistAddOutcome.Failed;
        }

        // Only an add result with status NoChange means already present; any other success,
        // including one without that data, counts as Added.
        return result.Data is AddWatchListCapabilityResult { Status: "NoChange" }
            ? DshWatchlistAddOutcome.AlreadyExists
            : DshWatchlistAddOutcome.Added;
    }

    public async Task<DshWatchlistRemoveOutcome> RemoveAsync(
        DshWatchlistCandidate candidate,
        bool confirmed,
        CancellationToken token)
    {
        if (resolveInvoker() is not { } invoker || resolveWatchList() is not { } watchList)
            return DshWatchlistRemoveOutcome.Failed;
        if (Market.Parse(candidate.Market) == Market.BadMarket)
            return DshWatchlistRemoveOutcome.Failed;
        if (!watchList.CanMutate(WatchListType.StockWatchList))
            return DshWatchlistRemoveOutcome.Failed;

        string input = JsonSerializer.Serialize(new
        {
            code = candidate.Code,
            market_id = candidate.Market
        });
        var context = new AIExecutionContext
        {
            UserId = "dsh-host",
            TraceId = Guid.NewGuid().ToString("N"),
            AllowMutatingTools = true,
            IsUserConfirmed = confirmed
        };
        AICommandResult result = await invoker
            .InvokeAsync("watchlist_remove", input, context, token)
            .ConfigureAwait(false);
        // Removal has no capacity case, so every failure maps to Failed.
        if (!result.Success)
            return DshWatchlistRemoveOutcome.Failed;

        // NoChange means the security was not in the list; any other success counts as Removed.
        return result.Data is RemoveWatchListCapabilityResult { Status: "NoChange" }
            ? DshWatchlistRemoveOutcome.NotInWatchlist
            : DshWatchlistRemoveOutcome.Removed;
    }
}

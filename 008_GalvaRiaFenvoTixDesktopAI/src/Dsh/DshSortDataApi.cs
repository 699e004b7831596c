/*
 * Handles a host request for one page of a block's securities sorted by a chosen field. It
 * validates every parameter, confirms the block exists in the source's block list, and then either
 * asks the source for the page directly or, when one exclusion block is given, builds the page
 * itself by filtering. Invalid input, an unknown block and an unsupported combination return
 * separate failure codes. Any other non-cancellation exception is logged and returned as
 * host_sort_failed.
 */
using System.Text.Json;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Exposes sorted pages of a block's securities to host requests.
/// </summary>
internal sealed class DshSortDataApi : IDshHostRequestApi
{
    private IDshBlockSource source;
    /// <summary>
    /// Only these sortField values are accepted; any other value fails validation.
    /// </summary>
    private static readonly HashSet<int> Fields = [6, 10, 13, 19, 48, 68758, 68762, 199112, 1771976, 1968584];
    private static readonly HashSet<int> Orders = [0, 1];
    private const int AuctionExclusionBlock = 55301;
    private const int MaxAuctionScan = 10000;
    public DshSortDataApi(IDshBlockSource source)
    {
        this.source = source;
    }

    public string Name => "RequestSortDataAsync";

    public bool IsAvailable() => this.source.IsAvailable;

    public async Task<object> HandleAsync(JsonElement parameters, CancellationToken token)
    {
        // Unknown property names also fail here. The last check rejects any offset where offset +
        // count would overflow int, for example offset = int.MaxValue - 5 with count 10.
        if (!DshBlockParameters.Only(parameters, "block", "sortField", "sortOrder", "offset", "count", "excludeBlocks")
            || !DshBlockParameters.Int(parameters, "block", out var block) || block <= 0
            || !DshHostApi.TryReadEnumInt(parameters, "sortField", Fields, out var field)
            || !DshHostApi.TryReadEnumInt(parameters, "sortOrder", Orders, out var order)
            || !DshBlockParameters.Int(parameters, "offset", out var offset) || offset < 0
            || !DshBlockParameters.Int(parameters, "count", out var count) || count < 1 || offset > int.MaxValue - count)
            return DshHostApi.Fail("host_sort_invalid_request");
        if (count > 100)
            return DshHostApi.Fail("host_sort_limit_exceeded");
        var auctionExclusion = false;
        // excludeBlocks is optional, and an empty array means no exclusion. Every element must be
        // a positive Int32 before the combination is checked.
        if (parameters.TryGetProperty("excludeBlocks", out var excludeBlocks))
        {
            if (excludeBlocks.ValueKind != JsonValueKind.Array)
                return DshHostApi.Fail("host_sort_invalid_request");
            foreach (var item in excludeBlocks.EnumerateArray())
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var excludedBlock) || excludedBlock <= 0)
                    return DshHostApi.Fail("host_sort_invalid_request");
            auctionExclusion = excludeBlocks.GetArrayLength() > 0;
            // Since && binds tighter than ||, each clause applies only when exclusion is on.
            // Exclusion requires exactly one AuctionExclusionBlock entry, block 14, one of two
            // fields, and offset + count ≤ MaxAuctionScan, so offset 9901 with count 100 is
            // rejected.
            if (auctionExclusion && excludeBlocks.GetArrayLength() != 1
                || auctionExclusion && excludeBlocks[0].GetInt32() != AuctionExclusionBlock
                || auctionExclusion && block != 14 || auctionExclusion && field is not (68758 or 68762)
                || auctionExclusion && offset > MaxAuctionScan - count)
                return DshHostApi.Fail("host_sort_unsupported_combination");
        }
        try
        {
            token.ThrowIfCancellationRequested();
            var blocks = await this.source.GetBlocksAsync(token).ConfigureAwait(false);
            if (!blocks.Any(item => item.Id == block))
                return DshHostApi.Fail("host_sort_unknown_block");
            var page = auctionExclusion
                ? await this.SortAuctionAsync(block, field, order, offset, count, token).ConfigureAwait(false)
                : await this.source.SortAsync(block, field, order, offset, count, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A source that returns more than count securities raises an exception, which is
            // reported as host_sort_failed.
            if (page.Securities.Count > count)
                throw new InvalidOperationException();
            return new
            {
                success = true,
                securities = page.Securities,
                total = page.Total
            };
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Exceptions are converted only while the token is not cancelled, so cancellation
            // still propagates to the caller.
            DshHostApi.LogFailure(this.Name, "host_sort_failed");
            return DshHostApi.Fail("host_sort_failed");
        }
    }

    /// <summary>
    /// Collects the excluded block's securities in pages of 100, then pages through the
    /// requested block, skipping them until the requested page is filled.
    /// </summary>
    private async Task<DshSortedBlockPage> SortAuctionAsync(
        int block,
        int field,
        int order,
        int offset,
        int count,
        CancellationToken token)
    {
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        for (var start = 0; start < MaxAuctionScan; start += 100)
        {
            token.ThrowIfCancellationRequested();
            // The excluded block is read with a fixed field and order only so its pages are
            // consistent; sort order does not affect membership.
            var page = await this.source.SortAsync(AuctionExclusionBlock, 10, 0, start, 100, token).ConfigureAwait(false);
            excluded.UnionWith(page.Securities);
            if (page.Securities.Count < 100 || page.Total <= start + page.Securities.Count)
                break;
            // If 100 full pages arrive without reaching the end, the exclusion set would be
            // incomplete, so the request fails.
            if (start + 100 == MaxAuctionScan)
                throw new InvalidOperationException();
        }
        var result = new List<string>(count);
        var matched = 0;
        // The limit allows offset + count ≤ MaxAuctionScan kept entries plus every excluded entry
        // that may be interleaved among them.
        for (var start = 0; start < MaxAuctionScan + excluded.Count; start += 100)
        {
            token.ThrowIfCancellationRequested();
            var page = await this.source.SortAsync(block, field, order, start, 100, token).ConfigureAwait(false);
            foreach (var security in page.Securities)
            {
                // matched increments only for non-excluded entries because of short-circuiting.
                // With offset 2, count 2 and list A,X,B,C,D where X is excluded, A and B are
                // skipped and C,D are returned.
                if (excluded.Contains(security) || matched++ < offset)
                    continue;
                result.Add(security);
                // A filled page reports a null total because the scan stopped early.
                if (result.Count == count)
                    return new DshSortedBlockPage(result, null);
            }
            // At the end of the list, matched equals the number of non-excluded securities, so it
            // serves as the total.
            if (page.Securities.Count < 100 || page.Total <= start + page.Securities.Count)
                return new DshSortedBlockPage(result, matched);
        }
        throw new InvalidOperationException();
    }
}

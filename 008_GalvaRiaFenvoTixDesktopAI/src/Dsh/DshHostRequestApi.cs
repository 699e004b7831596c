/*
 * Answers the SearchBlocksAsync host request by filtering the blocks of an IDshBlockSource by
 * name. Parameters are checked first, then the full block list is fetched and filtered, and the
 * reply is an anonymous object of scalar values.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using GalvaRia.Http;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record DshSortedBlockPage(IReadOnlyList<string> Securities, int? Total);

internal sealed class DshSearchBlocksApi(IDshBlockSource source) : IDshHostRequestApi
{
    public string Name => "SearchBlocksAsync";

    public bool IsAvailable() => source.IsAvailable;

    public async Task<object?> HandleAsync(JsonElement parameters, CancellationToken token)
    {
        // Only keyword and limit are accepted; keyword must be non-blank, and limit, 50 when
        // absent, must lie between 1 and 200.
        if (!DshBlockParameters.Only(parameters, new[] { "keyword", "limit" })
            || !DshHostApi.TryReadString(parameters, "keyword", 64, out var keyword)
            || string.IsNullOrWhiteSpace(keyword)
            || !DshHostApi.TryReadOptionalInt(parameters, "limit", 50, out var limit)
            || limit is < 1 or > 200)
            return DshHostApi.Fail("host_blocks_invalid_request");

        try
        {
            token.ThrowIfCancellationRequested();
            // Matching is a case-insensitive substring test on the trimmed keyword, and among
            // blocks sharing an Id the first is kept.
            var matches = (await source.GetBlocksAsync(token).ConfigureAwait(false))
                .Where(block => block.Name.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase))
                .DistinctBy(block => block.Id)
                .ToArray();
            token.ThrowIfCancellationRequested();
            // total counts every distinct match while items holds at most limit of them; code is
            // the Id in uppercase hex, so Id 255 gives FF.
            return new
            {
                ok = true,
                items = matches.Take(limit).Select(block => new
                {
                    id = DshHostApi.Scalar(block.Id),
                    code = DshHostApi.Scalar(block.Id.ToString("X", CultureInfo.InvariantCulture)),
                    name = DshHostApi.Scalar(block.Name)
                }).ToArray(),
                total = DshHostApi.Scalar(matches.Length)
            };
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Exceptions raised once cancellation is requested propagate; any other failure is
            // logged and reported as host_blocks_failed.
            DshHostApi.LogFailure(Name, "host_blocks_failed");
            return DshHostApi.Fail("host_blocks_failed");
        }
    }
}

/*
 * Fetches two JSON documents at the same time and folds them into a DailySignSnapshot of four
 * trimmed strings. A section becomes an empty string rather than an error if its root lacks a code
 * of "0", if it failed to load, or if the value is not a plain string.
 */
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.MarketClassification;

public sealed class DailySignService : IDailySignService
{
    public async Task<DailySignSnapshot> GetTodayAsync(CancellationToken cancellationToken = default)
    {
        Task<JsonObject?> contentTask = ReadAsync(UrlType.DailySignContentUrl, cancellationToken);
        Task<JsonObject?> trendTask = ReadAsync(UrlType.DailySignTrendUrl, cancellationToken);
        // Both requests run at once, and if either throws, including on cancellation, the whole
        // call throws.
        await Task.WhenAll(contentTask, trendTask).ConfigureAwait(false);
        JsonObject? root = await contentTask.ConfigureAwait(false);
        JsonObject? trendRoot = await trendTask.ConfigureAwait(false);
        return Parse(root, trendRoot);
    }

    internal static DailySignSnapshot Parse(JsonObject? contentRoot, JsonObject? trendRoot)
    {
        return new DailySignSnapshot(
            trendRoot?["code"]?.ToString() == "0" ? Text(trendRoot["data"]) : string.Empty,
            Fortune(contentRoot?["code"]?.ToString() == "0" ? contentRoot["data"] as JsonObject : null, "good"),
            Fortune(contentRoot?["code"]?.ToString() == "0" ? contentRoot["data"] as JsonObject : null, "bad"),
            Text(contentRoot?["code"]?.ToString() == "0" ? (contentRoot["data"] as JsonObject)?["daily"] : null));
    }

    private static async Task<JsonObject?> ReadAsync(UrlType endpoint, CancellationToken token)
    {
        var result = await HttpHelper.GetAsync(
            HttpEndpoints.Resolve(endpoint),
            contentType: "application/x-www-form-urlencoded",
            timeout: 8_000,
            cancellationToken: token,
            maxResponseBytes: 256 * 1024).ConfigureAwait(false);
        // A response that completes after cancellation is discarded by throwing. A non-success
        // result yields null, which Parse turns into empty fields.
        token.ThrowIfCancellationRequested();
        return result.IsSuccess ? JsonHelper.ParseObject(result.GetString()) : null;
    }

    private static string Fortune(JsonObject? root, string key)
    {
        if (root?[key] is not JsonObject node)
            return string.Empty;
        // A node whose type is "1" carries an object whose industry_name is used, and any other
        // type treats data itself as the text.
        return node["type"]?.ToString() == "1"
            ? Text((node["data"] as JsonObject)?["industry_name"])
            : Text(node["data"]);
    }

    /// <summary>
    /// Only string JSON values count; numbers, objects, arrays and null all give an empty string.
    /// </summary>
    private static string Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue(out string? text) ? text.Trim() : string.Empty;
}

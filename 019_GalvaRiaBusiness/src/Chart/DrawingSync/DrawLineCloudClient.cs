/*
 * Calls the draw-line cloud endpoints for metadata, new line ids, add, update, delete and
 * download, and maps each JSON reply onto a typed response. Every call serializes its request body
 * first, then goes through SendAuthenticatedAsync. That method hands a cookie-taking sender to the
 * retry policy together with the status-code selector, the cached-cookie supplier and the
 * rejected-cookie refresher. The reply is then deserialized, or the call throws on invalid JSON.
 * EnsureBusinessSuccess turns any nonzero status_code into a protocol exception. All requests
 * share the static Headers dictionary, built once when the type initializes. Cancellation is
 * checked before sending and again after each reply, so a cancelled token wins over a result that
 * has already arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart.DrawingSync;

/// <summary>
/// HTTP client for the draw-line cloud API.
/// </summary>
internal sealed class DrawLineCloudClient : IDrawLineCloudClient
{
    /// <summary>
    /// Request timeout passed to every HttpHelper call, in milliseconds: 8000 is eight seconds.
    /// </summary>
    private const int TimeoutMilliseconds = 8000;
    /// <summary>
    /// A metadata reply carrying this status code is treated as an empty result instead of a
    /// failure.
    /// </summary>
    private const int EmptyMetadataCode = 10001;
    private const string JsonContentType = "application/json";

    public async Task<IReadOnlyList<MetadataGroup>> GetMetadataAsync(
        string market,
        string code,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var url = HttpEndpoints.Resolve(
            UrlType.DrawLineMetadataUrl,
            market,
            code);
        // The lambda gets the cookie from the retry policy, so each attempt sends whichever cookie
        // the policy currently holds.
        var response = await SendAuthenticatedAsync<MetadataResponse>(
            cookie => HttpHelper.GetStringAsync(
                url,
                "application/x-www-form-urlencoded",
                timeout: TimeoutMilliseconds,
                cookie: cookie,
                headers: Headers,
                cancellationToken: cancellationToken),
            "metadata",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before EnsureBusinessSuccess; otherwise the nonzero code 10001 would throw.
        if (response.StatusCode == EmptyMetadataCode)
        {
            return Array.Empty<MetadataGroup>();
        }
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "metadata");
        // A reply with status 0 and no data array still gives an empty list, never null.
        return response.Data ?? Array.Empty<MetadataGroup>();
    }

    public async Task<IReadOnlyList<long>> GetIdsAsync(
        int count,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The requested count goes into URL resolution rather than a request body.
        var url = HttpEndpoints.Resolve(UrlType.DrawLineIdsUrl, count);
        var response = await SendAuthenticatedAsync<IdResponse>(
            cookie => HttpHelper.GetStringAsync(
                url,
                "application/x-www-form-urlencoded",
                timeout: TimeoutMilliseconds,
                cookie: cookie,
                headers: Headers,
                cancellationToken: cancellationToken),
            "id",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "id");
        return response.Data ?? Array.Empty<long>();
    }

    /// <summary>
    /// Add and update build the same body and differ only in the endpoint and in the HTTP verb
    /// chosen in SendUploadAsync.
    /// </summary>
    public Task<IReadOnlyDictionary<long, string>> AddAsync(
        string market,
        string code,
        string deviceId,
        IReadOnlyList<UploadLine> lines,
        CancellationToken cancellationToken)
    {
        var request = new UploadRequest
        {
            Market = market,
            Code = code,
            DeviceId = deviceId,
            Lines = lines
        };
        return SendUploadAsync(
            UrlType.DrawLineAddUrl,
            request,
            isUpdate: false,
            cancellationToken);
    }

    public Task<IReadOnlyDictionary<long, string>> UpdateAsync(
        string market,
        string code,
        string deviceId,
        IReadOnlyList<UploadLine> lines,
        CancellationToken cancellationToken)
    {
        var request = new UploadRequest
        {
            Market = market,
            Code = code,
            DeviceId = deviceId,
            Lines = lines
        };
        return SendUploadAsync(
            UrlType.DrawLineUpdateUrl,
            request,
            isUpdate: true,
            cancellationToken);
    }

    public async Task<bool> DeleteAsync(
        string market,
        string code,
        string deviceId,
        DrawLineCloudScope scope,
        IReadOnlyList<long> ids,
        CancellationToken cancellationToken)
    {
        // All ids go into one group under the scope's period and page, so a single call deletes
        // within only one period and page.
        var request = new DeleteRequest
        {
            Market = market,
            Code = code,
            DeviceId = deviceId,
            Lines =
            [
                new DeleteGroup
                {
                    Period = scope.Period,
                    Page = scope.Page,
                    LineIds = ids
                }
            ]
        };
        // Serialized before the cancellation check, so a serialization error surfaces even for an
        // already-cancelled token.
        var json = JsonHelper.SerializeObjectByModelOrThrow(request);
        cancellationToken.ThrowIfCancellationRequested();
        var response = await SendAuthenticatedAsync<BoolResponse>(
            cookie => HttpHelper.DeleteStringAsync(
                HttpEndpoints.Resolve(UrlType.DrawLineDeleteUrl),
                json,
                JsonContentType,
                timeout: TimeoutMilliseconds,
                cookie: cookie,
                headers: Headers,
                cancellationToken: cancellationToken),
            "delete",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "delete");
        // Returns the server's data flag as is; a false here is not turned into an exception.
        return response.Data;
    }

    public async Task<IReadOnlyList<DownloadLine>> DownloadAsync(
        string market,
        string code,
        IReadOnlyList<long> ids,
        CancellationToken cancellationToken)
    {
        // An empty id list returns at once with no network call.
        if (ids.Count == 0)
        {
            return [];
        }
        var request = new DownloadRequest
        {
            Market = market,
            Code = code,
            LineIds = ids
        };
        var json = JsonHelper.SerializeObjectByModelOrThrow(request);
        cancellationToken.ThrowIfCancellationRequested();
        var response = await SendAuthenticatedAsync<DownloadResponse>(
            cookie => HttpHelper.PostStringAsync(
                HttpEndpoints.Resolve(UrlType.DrawLineDownloadUrl),
                json,
                JsonContentType,
                timeout: TimeoutMilliseconds,
                cookie: cookie,
                headers: Headers,
                cancellationToken: cancellationToken),
            "download",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "download");
        // Both a missing data object and a missing line_list give an empty result.
        return response.Data?.Lines ?? [];
    }

    private static async Task<IReadOnlyDictionary<long, string>> SendUploadAsync(
        UrlType endpoint,
        UploadRequest request,
        bool isUpdate,
        CancellationToken cancellationToken)
    {
        var json = JsonHelper.SerializeObjectByModelOrThrow(request);
        cancellationToken.ThrowIfCancellationRequested();
        // The operation label names the call in invalid-JSON and protocol-exception messages.
        var operation = isUpdate ? "update" : "add";
        var response = await SendAuthenticatedAsync<VersionsResponse>(
            cookie => isUpdate
                ? HttpHelper.PutStringAsync(
                    HttpEndpoints.Resolve(endpoint),
                    json,
                    JsonContentType,
                    timeout: TimeoutMilliseconds,
                    cookie: cookie,
                    headers: Headers,
                    cancellationToken: cancellationToken)
                : HttpHelper.PostStringAsync(
                    HttpEndpoints.Resolve(endpoint),
                    json,
                    JsonContentType,
                    timeout: TimeoutMilliseconds,
                    cookie: cookie,
                    headers: Headers,
                    cancellationToken: cancellationToken),
            operation,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, operation);
        // Maps line id to the version the server assigned. A reply listing the same line_id twice
        // makes ToDictionary throw ArgumentException.
        return (response.Data ?? Array.Empty<LineVersion>())
            .ToDictionary(item => item.LineId, item => item.Version);
    }

    private static Task<TResponse> SendAuthenticatedAsync<TResponse>(
        Func<string, Task<string>> sender,
        string operation,
        CancellationToken cancellationToken)
        where TResponse : ResponseBase
    {
        // The policy reads the status code through the selector. The cookie refresh is bound to
        // the token via WaitAsync, so cancellation stops the wait without waiting on the refresh
        // itself.
        return DrawLineCloudAuthenticationRetryPolicy.ExecuteAsync(
            async cookie =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var response = await sender(cookie).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // Runs inside the policy, so an invalid-JSON exception raised here happens before
                // the policy sees any status code.
                return DeserializeRequired<TResponse>(response, operation);
            },
            response => response.StatusCode,
            () => CookieManager.GetCachedCookie(),
            cookie => CookieManager.RefreshRejectedCookie(cookie)
                .WaitAsync(cancellationToken));
    }

    private static T DeserializeRequired<T>(string json, string operation)
        where T : class
    {
        // A null deserialization result, such as for the literal null, becomes an
        // InvalidOperationException naming the operation.
        var response = JsonHelper.DeserializeObjectByString<T>(json);
        return response is null
            ? throw new InvalidOperationException($"draw-line {operation} returned invalid JSON")
            : response;
    }

    private static void EnsureBusinessSuccess(
        int statusCode,
        string statusMessage,
        string operation)
    {
        // Only 0 counts as success. Every other code, including the metadata empty code when it
        // reaches here, throws.
        if (statusCode != 0)
        {
            throw new DrawLineCloudProtocolException(operation, statusCode, statusMessage ?? string.Empty);
        }
    }

    private static string BuildSourceHeader()
    {
        return FormatSourceHeader(ApplicationHelper.GetExeVersion());
    }

    /// <summary>
    /// Internal so the header format can be checked with a given version string, without reading
    /// the executable's version.
    /// </summary>
    internal static string FormatSourceHeader(string version)
    {
        return ClientProductIdentity.FormatVersionedSource(version);
    }

    internal sealed class MetadataGroup
    {
        [JsonPropertyName("period")]
        public string Period { get; init; } = string.Empty;
        [JsonPropertyName("page")]
        public string Page { get; init; } = string.Empty;
        [JsonPropertyName("lines")]
        public IReadOnlyList<MetadataLine> Lines { get; init; }
            = Array.Empty<MetadataLine>();
    }

    internal sealed class MetadataLine
    {
        [JsonPropertyName("line_id")]
        public long LineId { get; init; }
        [JsonPropertyName("source")]
        public int Source { get; init; }
        [JsonPropertyName("version")]
        public string Version { get; init; } = string.Empty;
    }

    internal sealed class UploadLine
    {
        [JsonPropertyName("line_id")]
        public long LineId { get; init; }
        [JsonPropertyName("period")]
        public string Period { get; init; } = string.Empty;
        [JsonPropertyName("page")]
        public string Page { get; init; } = string.Empty;
        [JsonPropertyName("line_type")]
        public int LineType { get; init; }
        [JsonPropertyName("line_data")]
        public string LineXmlData { get; init; } = string.Empty;
        /// <summary>
        /// When null, source and version are left out of the JSON entirely instead of being written
        /// as null, so the server sees an absent field.
        /// </summary>
        [JsonPropertyName("source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Source { get; init; }
        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Version { get; init; }
    }

    internal sealed class DownloadLine
    {
        [JsonPropertyName("line_id")]
        public long LineId { get; init; }
        [JsonPropertyName("version")]
        public string Version { get; init; } = string.Empty;
        [JsonPropertyName("line_data")]
        public string LineXmlData { get; init; } = string.Empty;
    }

    /// <summary>
    /// Shared envelope: every reply type adds only its own data field on top of status_code and
    /// status_msg.
    /// </summary>
    private abstract class ResponseBase
    {
        [JsonPropertyName("status_code")]
        public int StatusCode { get; init; }
        [JsonPropertyName("status_msg")]
        public string StatusMessage { get; init; } = string.Empty;
    }

    private sealed class MetadataResponse : ResponseBase
    {
        [JsonPropertyName("data")]
        public IReadOnlyList<MetadataGroup>? Data { get; init; }
    }

    private sealed class IdResponse : ResponseBase
    {
        [JsonPropertyName("data")]
        public IReadOnlyList<long>? Data { get; init; }
    }

    private sealed class VersionsResponse : ResponseBase
    {
        [JsonPropertyName("data")]
        public IReadOnlyList<LineVersion>? Data { get; init; }
    }

    private sealed class BoolResponse : ResponseBase
    {
        /// <summary>
        /// Non-nullable, so a reply without data reads as false.
        /// </summary>
        [JsonPropertyName("data")]
        public bool Data { get; init; }
    }

    private sealed class DownloadResponse : ResponseBase
    {
        [JsonPropertyName("data")]
        public DownloadData? Data { get; init; }
    }

    private sealed class LineVersion
    {
        [JsonPropertyName("line_id")]
        public long LineId { get; init; }
        [JsonPropertyName("version")]
        public string Version { get; init; } = string.Empty;
    }

    /// <summary>
    /// The download reply nests its lines under data.line_list, unlike the other replies, whose
    /// data is the payload itself.
    /// </summary>
    private sealed class DownloadData
    {
        [JsonPropertyName("line_list")]
        public IReadOnlyList<DownloadLine> Lines { get; init; }
            = Array.Empty<DownloadLine>();
    }

    private sealed class UploadRequest
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;
        [JsonPropertyName("hq_code")]
        public string Code { get; init; } = string.Empty;
        [JsonPropertyName("device_id")]
        public string DeviceId { get; init; } = string.Empty;
        [JsonPropertyName("lines")]
        public IReadOnlyList<UploadLine> Lines { get; init; }
            = Array.Empty<UploadLine>();
    }

    private sealed class DeleteRequest
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;
        [JsonPropertyName("hq_code")]
        public string Code { get; init; } = string.Empty;
        [JsonPropertyName("device_id")]
        public string DeviceId { get; init; } = string.Empty;
        [JsonPropertyName("lines")]
        public IReadOnlyList<DeleteGroup> Lines { get; init; }
            = Array.Empty<DeleteGroup>();
    }

    private sealed class DeleteGroup
    {
        [JsonPropertyName("period")]
        public string Period { get; init; } = string.Empty;
        [JsonPropertyName("page")]
        public string Page { get; init; } = string.Empty;
        [JsonPropertyName("line_ids")]
        public IReadOnlyList<long> LineIds { get; init; } = Array.Empty<long>();
    }

    private sealed class DownloadRequest
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;
        [JsonPropertyName("hq_code")]
        public string Code { get; init; } = string.Empty;
        [JsonPropertyName("line_list")]
        public IReadOnlyList<long> LineIds { get; init; } = Array.Empty<long>();
    }

    /// <summary>
    /// Keys compare ignoring case. Being the only static field that needs an initializer, it runs
    /// BuildSourceHeader once, and every request reuses the same instance.
    /// </summary>
    private static readonly Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["source"] = BuildSourceHeader()
    };
}

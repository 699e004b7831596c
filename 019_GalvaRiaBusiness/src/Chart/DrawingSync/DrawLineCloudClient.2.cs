/*
 * Wraps the draw-line cloud endpoints for metadata lookup, id allocation, and adding, updating,
 * deleting and downloading lines. Each network-bound method resolves a URL and, for body requests,
 * serializes a request model to JSON. It then hands a sender lambda to SendAuthenticatedAsync,
 * which runs it through the authentication retry policy and deserializes the body into a
 * ResponseBase subtype. EnsureBusinessSuccess turns any nonzero status_code into
 * DrawLineCloudProtocolException. Null data payloads are returned as empty collections. Every
 * request shares the static source header and the same timeout value.
 */
using System.Text.Json.Serialization;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Util;

namespace GalvaRia.Business.Chart.DrawingSync;

internal sealed class DrawLineCloudClient : IDrawLineCloudClient
{
    private const int TimeoutMilliseconds = 8000;
    /// <summary>
    /// A metadata status_code that GetMetadataAsync treats as an empty result rather than as an
    /// error.
    /// </summary>
    private const int EmptyMetadataCode = 10001;
    private const string JsonContentType = "application/json";
    /// <summary>
    /// Built once, when the class is first used. Every request shares this one instance, so
    /// changing it would change the headers of all later calls. The comparer makes the header-name
    /// key case-insensitive.
    /// </summary>
    private static readonly Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["source"] = BuildSourceHeader()
    };

    public async Task<IReadOnlyList<MetadataGroup>> GetMetadataAsync(string market, string code, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string url = HttpEndpoints.Resolve(UrlType.DrawLineCloudMetadata, market, code);
        // The lambda can run twice: once with the cached cookie and once with a refreshed one. The
        // URL is resolved outside it so both attempts hit the same address.
        MetadataResponse response = await SendAuthenticatedAsync<MetadataResponse>(
            cookie => HttpHelper.GetStringAsync(
                url,
                contentType: "application/x-www-form-urlencoded",
                timeout: TimeoutMilliseconds,
                encoding: null,
                cookie: cookie,
                headers: Headers,
                ct: cancellationToken),
            "metadata",
            cancellationToken).ConfigureAwait(false);
        // Checked again after the await, so a cancellation that arrives during the request
        // surfaces as an exception instead of a result.
        cancellationToken.ThrowIfCancellationRequested();
        // This must run before EnsureBusinessSuccess, because that method would otherwise throw
        // for 10001.
        if (response.StatusCode == EmptyMetadataCode)
        {
            return [];
        }

        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "metadata");
        // A status of 0 with a missing data field yields an empty list rather than null.
        return response.Data ?? [];
    }

    public async Task<IReadOnlyList<long>> GetIdsAsync(int count, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The requested count is put into the URL, and the request itself has no body.
        string url = HttpEndpoints.Resolve(UrlType.DrawLineCloudGetId, count);
        IdResponse response = await SendAuthenticatedAsync<IdResponse>(
            cookie => HttpHelper.GetStringAsync(
                url,
                contentType: "application/x-www-form-urlencoded",
                timeout: TimeoutMilliseconds,
                encoding: null,
                cookie: cookie,
                headers: Headers,
                ct: cancellationToken),
            "id",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "id");
        return response.Data ?? [];
    }

    public Task<IReadOnlyDictionary<long, string>> AddAsync(
        string market,
        string code,
        string deviceId,
        IReadOnlyList<UploadLine> lines,
        CancellationToken cancellationToken)
    {
        // AddAsync and UpdateAsync build identical requests. They differ only in endpoint and in
        // HTTP verb, which SendUploadAsync chooses from isUpdate.
        UploadRequest request = new()
        {
            Market = market,
            Code = code,
            DeviceId = deviceId,
            Lines = lines
        };
        return SendUploadAsync(UrlType.DrawLineCloudAdd, request, isUpdate: false, cancellationToken);
    }

    public Task<IReadOnlyDictionary<long, string>> UpdateAsync(
        string market,
        string code,
        string deviceId,
        IReadOnlyList<UploadLine> lines,
        CancellationToken cancellationToken)
    {
        UploadRequest request = new()
        {
            Market = market,
            Code = code,
            DeviceId = deviceId,
            Lines = lines
        };
        return SendUploadAsync(UrlType.DrawLineCloudUpdate, request, isUpdate: true, cancellationToken);
    }

    public async Task<bool> DeleteAsync(
        string market,
        string code,
        string deviceId,
        DrawLineCloudScope scope,
        IReadOnlyList<long> ids,
        CancellationToken cancellationToken)
    {
        // Every id is sent inside one group tagged with the scope's period and page, so a single
        // call deletes within one scope only.
        DeleteRequest request = new()
        {
            Market = market,
            Code = code,
            DeviceId = deviceId,
            Lines =
            [
                new DeleteGroup { Period = scope.Period, Page = scope.Page, LineIds = ids }
            ]
        };
        // Serialized once before sending, so a retried attempt replays the same body. A
        // serialization failure throws before any network call.
        string json = JsonHelper.SerializeObjectByModelOrThrow(request);
        cancellationToken.ThrowIfCancellationRequested();
        BoolResponse response = await SendAuthenticatedAsync<BoolResponse>(
            cookie => HttpHelper.DeleteStringAsync(
                HttpEndpoints.Resolve(UrlType.DrawLineCloudDelete),
                json,
                JsonContentType,
                TimeoutMilliseconds,
                null,
                cookie,
                Headers,
                cancellationToken),
            "delete",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "delete");
        // Returns the server's boolean. A missing data field deserializes to false.
        return response.Data;
    }

    public async Task<IReadOnlyList<DownloadLine>> DownloadAsync(
        string market,
        string code,
        IReadOnlyList<long> ids,
        CancellationToken cancellationToken)
    {
        // An empty id list returns immediately, with no cookie lookup and no request.
        if (ids.Count == 0)
        {
            return [];
        }

        DownloadRequest request = new()
        {
            Market = market,
            Code = code,
            LineIds = ids
        };
        string json = JsonHelper.SerializeObjectByModelOrThrow(request);
        cancellationToken.ThrowIfCancellationRequested();
        DownloadResponse response = await SendAuthenticatedAsync<DownloadResponse>(
            cookie => HttpHelper.PostStringAsync(
                HttpEndpoints.Resolve(UrlType.DrawLineCloudDownload),
                json,
                JsonContentType,
                TimeoutMilliseconds,
                null,
                cookie,
                Headers,
                cancellationToken),
            "download",
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, "download");
        // A missing data object or line_list yields an empty list.
        return response.Data?.Lines ?? [];
    }

    private static async Task<IReadOnlyDictionary<long, string>> SendUploadAsync(
        UrlType endpoint,
        UploadRequest request,
        bool isUpdate,
        CancellationToken cancellationToken)
    {
        string json = JsonHelper.SerializeObjectByModelOrThrow(request);
        cancellationToken.ThrowIfCancellationRequested();
        // This name appears in exception messages from both deserialization and the status check.
        string operation = isUpdate ? "update" : "add";
        VersionsResponse response = await SendAuthenticatedAsync<VersionsResponse>(
            cookie =>
                isUpdate
                    ? HttpHelper.PutStringAsync(
                        HttpEndpoints.Resolve(endpoint),
                        json,
                        JsonContentType,
                        TimeoutMilliseconds,
                        null,
                        cookie,
                        Headers,
                        cancellationToken)
                    : HttpHelper.PostStringAsync(
                        HttpEndpoints.Resolve(endpoint),
                        json,
                        JsonContentType,
                        TimeoutMilliseconds,
                        null,
                        cookie,
                        Headers,
                        cancellationToken),
            operation,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        EnsureBusinessSuccess(response.StatusCode, response.StatusMessage, operation);
        // Maps each returned line_id to its new version, e.g. [{line_id:7, version:"a"}] becomes
        // {7:"a"}. If the same line_id appears twice, ToDictionary throws ArgumentException.
        return (response.Data ?? [])
            .ToDictionary(item => item.LineId, item => item.Version);
    }

    /// <summary>
    /// Cookie 被接口确认拒绝时只刷新并重放一次。
    /// </summary>
    private static Task<TResponse> SendAuthenticatedAsync<TResponse>(
        Func<string, Task<string>> sender,
        string operation,
        CancellationToken cancellationToken)
        where TResponse : ResponseBase
    {
        // The retry decision reads status_code from the deserialized JSON body, not an HTTP
        // status. A body that fails to deserialize therefore throws before any retry can happen.
        return DrawLineCloudAuthenticationRetryPolicy.ExecuteAsync(
            async cookie =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // When no usable cookie is cached, the policy passes null. The ! only silences the
                // nullable warning, so the sender receives null in that case.
                string json = await sender(cookie!).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return DeserializeRequired<TResponse>(json, operation);
            },
            response => response.StatusCode,
            CookieManager.GetCachedCookie,
            cookie => CookieManager.RefreshRejectedCookie(cookie).WaitAsync(cancellationToken));
    }

    private static T DeserializeRequired<T>(string json, string operation) where T : class
    {
        T? response = JsonHelper.DeserializeObjectByString<T>(json);
        // A null result from the helper becomes an InvalidOperationException that names the
        // operation.
        return response ?? throw new InvalidOperationException($"draw-line {operation} returned invalid JSON");
    }

    private static void EnsureBusinessSuccess(int statusCode, string statusMessage, string operation)
    {
        // Only 0 counts as success; every other code, negative ones included, throws.
        if (statusCode != 0)
        {
            // Guards against a null message, e.g. when the JSON carries "status_msg": null.
            throw new DrawLineCloudProtocolException(operation, statusCode, statusMessage ?? string.Empty);
        }
    }

    /// <summary>
    /// Evaluated once from the executable version, through the static Headers initializer.
    /// </summary>
    private static string BuildSourceHeader() => FormatSourceHeader(ApplicationHelper.GetExeVersion());

    internal static string FormatSourceHeader(string? version) =>
        ClientProductIdentity.FormatVersionedSource(version);

    internal sealed class MetadataGroup
    {
        [JsonPropertyName("period")]
        public string Period { get; init; } = string.Empty;

        [JsonPropertyName("page")]
        public string Page { get; init; } = string.Empty;

        [JsonPropertyName("lines")]
        public IReadOnlyList<MetadataLine> Lines { get; init; } = [];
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

    /// <summary>
    /// Source and Version are left out of the JSON when null. The other fields are always written,
    /// with empty strings as their defaults.
    /// </summary>
    internal sealed class UploadLine
    {
        [JsonPropertyName("line_id")]
        public long LineId { get; init; }

        [JsonPropertyName("line_type")]
        public int LineType { get; init; }

        [JsonPropertyName("source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Source { get; init; }

        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Version { get; init; }

        [JsonPropertyName("period")]
        public string Period { get; init; } = string.Empty;

        [JsonPropertyName("page")]
        public string Page { get; init; } = string.Empty;

        /// <summary>
        /// Sent under line_data as a plain JSON string.
        /// </summary>
        [JsonPropertyName("line_data")]
        public string LineXmlData { get; init; } = string.Empty;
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
    /// The common response envelope. SendAuthenticatedAsync constrains TResponse to it so that the
    /// retry policy and EnsureBusinessSuccess can read status_code.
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

    private sealed class LineVersion
    {
        [JsonPropertyName("line_id")]
        public long LineId { get; init; }

        [JsonPropertyName("version")]
        public string Version { get; init; } = string.Empty;
    }

    private sealed class BoolResponse : ResponseBase
    {
        [JsonPropertyName("data")]
        public bool Data { get; init; }
    }

    private sealed class DownloadResponse : ResponseBase
    {
        [JsonPropertyName("data")]
        public DownloadData? Data { get; init; }
    }

    /// <summary>
    /// The download payload nests its lines one level deeper, under data.line_list.
    /// </summary>
    private sealed class DownloadData
    {
        [JsonPropertyName("line_list")]
        public IReadOnlyList<DownloadLine> Lines { get; init; } = [];
    }

    private sealed class UploadRequest
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;

        /// <summary>
        /// The stock code is sent under hq_code here and in the delete and download requests.
        /// </summary>
        [JsonPropertyName("hq_code")]
        public string Code { get; init; } = string.Empty;

        [JsonPropertyName("device_id")]
        public string DeviceId { get; init; } = string.Empty;

        [JsonPropertyName("lines")]
        public IReadOnlyList<UploadLine> Lines { get; init; } = [];
    }

    private sealed class DeleteRequest
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;

        [JsonPropertyName("hq_code")]
        public string Code { get; init; } = string.Empty;

        [JsonPropertyName("device_id")]
        public string DeviceId { get; init; } = string.Empty;

        /// <summary>
        /// Unlike uploads, delete's lines array holds scope groups of ids rather than line objects.
        /// </summary>
        [JsonPropertyName("lines")]
        public IReadOnlyList<DeleteGroup> Lines { get; init; } = [];
    }

    private sealed class DeleteGroup
    {
        [JsonPropertyName("period")]
        public string Period { get; init; } = string.Empty;

        [JsonPropertyName("page")]
        public string Page { get; init; } = string.Empty;

        [JsonPropertyName("line_ids")]
        public IReadOnlyList<long> LineIds { get; init; } = [];
    }

    private sealed class DownloadRequest
    {
        [JsonPropertyName("market")]
        public string Market { get; init; } = string.Empty;

        [JsonPropertyName("hq_code")]
        public string Code { get; init; } = string.Empty;

        /// <summary>
        /// In the request, line_list holds only ids; in the response, the same key holds full
        /// lines.
        /// </summary>
        [JsonPropertyName("line_list")]
        public IReadOnlyList<long> LineIds { get; init; } = [];
    }
}

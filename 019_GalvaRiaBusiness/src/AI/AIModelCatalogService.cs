/*
 * Fetches a provider's model list over HTTP and returns its distinct model ids. GetModelsAsync
 * derives the URL with BuildModelListEndpoint from the provider's base URL, sends a GET with the
 * trimmed key as a bearer token, and reads the JSON body's data array of id entries. A non-success
 * status, a missing data array or a list with no usable ids each throw. Instances built without a
 * client share one static client.
 */
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using GalvaRia.Http;
using GalvaRia.Util;

namespace GalvaRia.Business.AI;

public sealed class AIModelCatalogService
{
    /// <summary>
    /// Static, so every service created without an injected client reuses this single client
    /// instead of making its own.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = HttpCaptureDiagnostics.CreateClient(
        "AI模型目录",
        TimeSpan.FromSeconds(15));
    private readonly HttpClient _httpClient;

    public AIModelCatalogService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? SharedHttpClient;
    }

    public async Task<IReadOnlyList<string>> GetModelsAsync(
        AIProviderDefinition provider,
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);

        string endpoint = BuildModelListEndpoint(provider.BaseUrl);
        using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"获取模型列表失败，状态 {(int)response.StatusCode}。", null, response.StatusCode);
        }

        AIModelListResponse? payload = JsonHelper.DeserializeObjectByString<AIModelListResponse>(responseBody);
        if (payload?.Data == null)
        {
            throw new InvalidDataException("模型列表响应缺少 data 字段。");
        }

        List<string> models = new(payload.Data.Count);
        // Case-insensitive, so "Model-A" and "model-a" both count as one model; the first spelling
        // wins and response order is kept.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (AIModelListItem item in payload.Data)
        {
            // Null or blank ids become empty and are skipped by the length check.
            string id = item.Id?.Trim() ?? string.Empty;
            if (id.Length > 0 && seen.Add(id))
            {
                models.Add(id);
            }
        }

        if (models.Count == 0)
        {
            throw new InvalidDataException("模型列表响应没有可用模型。");
        }

        return models;
    }

    public static string BuildModelListEndpoint(string? baseUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        // Strips a trailing chat or messages path so the models path sits beside it:
        // "base/v1/chat/completions/" becomes "base/v1/models", and "base/v1" also becomes
        // "base/v1/models".
        string endpoint = baseUrl.Trim().TrimEnd('/');
        if (endpoint.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = endpoint[..^"/chat/completions".Length];
        }
        else if (endpoint.EndsWith("/messages", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = endpoint[..^"/messages".Length];
        }

        return endpoint + "/models";
    }

    /// <summary>
    /// Only data and each entry's id are mapped; the JSON payload's other fields have no property
    /// here.
    /// </summary>
    private sealed class AIModelListResponse
    {
        [JsonPropertyName("data")]
        public List<AIModelListItem>? Data { get; set; }
    }

    private sealed class AIModelListItem
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }
    }
}

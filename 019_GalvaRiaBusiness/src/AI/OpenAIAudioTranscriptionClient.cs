/*
 * Uploads an audio stream as multipart form data to an OpenAI-style transcription endpoint and
 * returns the recognized text. Each call re-resolves settings through the settings manager and
 * resolver, so configuration changes take effect on the next call. The HttpClient created once in
 * the constructor is reused for every request.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using GalvaRia.Http;
using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI;

public sealed class OpenAIAudioTranscriptionClient : IAudioTranscriptionClient
{
    private readonly AIClientSettingsManager _settingsManager;
    private readonly HttpClient _httpClient;

    public OpenAIAudioTranscriptionClient(AIClientSettingsManager settingsManager)
    {
        _settingsManager = settingsManager;
        _httpClient = HttpCaptureDiagnostics.CreateClient("语音转写");
    }

    public async Task<string> TranscribeAsync(string fileName, string mimeType, Stream audioStream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(mimeType);
        ArgumentNullException.ThrowIfNull(audioStream);

        var settings = AIClientSettingsResolver.Resolve(_settingsManager.GetCurrent());
        // A missing base URL or key throws before any network traffic.
        if (string.IsNullOrWhiteSpace(settings.EffectiveTranscriptionBaseUrl) || string.IsNullOrWhiteSpace(settings.EffectiveTranscriptionApiKey))
        {
            throw new InvalidOperationException("语音转写配置（BaseUrl 或 ApiKey）不完整。");
        }

        // Trailing slashes are trimmed, so a base URL ending in "/" still yields a single
        // separator before the path.
        using var request = new HttpRequestMessage(HttpMethod.Post, settings.EffectiveTranscriptionBaseUrl.TrimEnd('/') + "/v1/audio/transcriptions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.EffectiveTranscriptionApiKey);

        var multipart = new MultipartFormDataContent();
        var fileContent = new StreamContent(audioStream);
        // MediaTypeHeaderValue.Parse throws a FormatException on a malformed MIME type, before the
        // request is sent.
        fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
        multipart.Add(fileContent, "file", fileName);
        multipart.Add(new StringContent(settings.TranscriptionModel), "model");
        request.Content = multipart;

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException without reading the body.
        response.EnsureSuccessStatusCode();

        using var document = GalvaRia.Util.JsonHelper.ParseDocument(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // A response without a "text" property, or with a null value there, yields an empty string
        // rather than an error.
        if (document.RootElement.TryGetProperty("text", out var textElement))
        {
            return textElement.GetString() ?? string.Empty;
        }

        return string.Empty;
    }
}

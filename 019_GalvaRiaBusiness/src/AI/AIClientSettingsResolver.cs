/*
 * Turns saved AIClientSettings into AIClientRuntimeSettings by trying three sources in order: the
 * saved settings, then GALVARIA_AI_* environment variables, then an offline result with empty
 * endpoint, key and model. A source is accepted only when it has a base URL and either an API key
 * or an auth mode of none. The saved-settings path also needs a model. When the saved provider id
 * or base URL matches a catalog provider, that provider's defaults replace the saved API style,
 * auth mode and base URL.
 */
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Business.AI;

/// <summary>
/// AI 客户端配置解析器。
/// 优先级链：应用内配置（API Key 来自安全存储）→ 环境变量 → 未配置。
/// </summary>
public static class AIClientSettingsResolver
{
    public static AIClientRuntimeSettings Resolve(AIClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Lookup by id comes first. The base URL is only a fallback for settings without a
        // recognized id.
        var provider = AIProviderCatalog.FindById(settings.ProviderId)
                       ?? AIProviderCatalog.FindByBaseUrl(settings.BaseUrl);
        var apiStyle = provider is null
            ? AIProtocolCatalog.NormalizeApiStyle(settings.ApiStyle)
            : AIProtocolCatalog.NormalizeApiStyle(provider.DefaultApiStyle);
        var authMode = provider is null
            ? AIProtocolCatalog.NormalizeAuthMode(settings.AuthMode, apiStyle)
            : AIProviderCatalog.GetDefaultAuthMode(provider, apiStyle);
        var baseUrl = provider is null ? settings.BaseUrl : AIProviderCatalog.GetDefaultBaseUrl(provider, apiStyle);
        // Without a provider, a blank model becomes gpt-4o-mini and any other value is trimmed, so
        // this path always has a model. With a provider, the catalog decides.
        var model = provider is null
            ? string.IsNullOrWhiteSpace(settings.Model) ? "gpt-4o-mini" : settings.Model.Trim()
            : AIProviderCatalog.ResolveModel(provider, settings.Model);

        if (!string.IsNullOrWhiteSpace(baseUrl) &&
            !string.IsNullOrWhiteSpace(model) &&
            (authMode == "none" || !string.IsNullOrWhiteSpace(settings.ApiKey)))
        {
            // Zero or negative context sizes become null here, and a blank transcription model
            // becomes whisper-1.
            return new AIClientRuntimeSettings
            {
                Mode = "本地配置在线模型",
                BaseUrl = baseUrl,
                ProviderId = provider?.Id ?? settings.ProviderId ?? string.Empty,
                ApiStyle = apiStyle,
                AuthMode = authMode,
                ApiKey = settings.ApiKey,
                Model = model,
                ContextWindowTokens = NormalizeContextWindowTokens(settings.ContextWindowTokens),
                TranscriptionBaseUrl = settings.TranscriptionBaseUrl ?? string.Empty,
                TranscriptionModel = string.IsNullOrWhiteSpace(settings.TranscriptionModel) ? "whisper-1" : settings.TranscriptionModel,
                TranscriptionApiKey = settings.TranscriptionApiKey ?? string.Empty
            };
        }

        // 回退到环境变量
        var envApiKey = Environment.GetEnvironmentVariable("GALVARIA_AI_API_KEY");
        // Environment values are used untrimmed. API style and auth mode go through the same
        // normalizers as the saved settings.
        var envBaseUrl = Environment.GetEnvironmentVariable("GALVARIA_AI_BASE_URL");
        var envApiStyle = AIProtocolCatalog.NormalizeApiStyle(Environment.GetEnvironmentVariable("GALVARIA_AI_API_STYLE"));
        var envAuthMode = AIProtocolCatalog.NormalizeAuthMode(Environment.GetEnvironmentVariable("GALVARIA_AI_AUTH_MODE"), envApiStyle);

        // The environment path needs no model; an unset GALVARIA_AI_MODEL becomes gpt-4o-mini.
        if (!string.IsNullOrWhiteSpace(envBaseUrl) &&
            (envAuthMode == "none" || !string.IsNullOrWhiteSpace(envApiKey)))
        {
            // ProviderId is taken straight from GALVARIA_AI_PROVIDER, with no catalog lookup on
            // this path. A context window of "128000" gives 128000, while "0" or "abc" give null.
            return new AIClientRuntimeSettings
            {
                Mode = "环境变量在线模型",
                BaseUrl = envBaseUrl,
                ProviderId = Environment.GetEnvironmentVariable("GALVARIA_AI_PROVIDER") ?? string.Empty,
                ApiStyle = envApiStyle,
                AuthMode = envAuthMode,
                ApiKey = envApiKey ?? string.Empty,
                Model = Environment.GetEnvironmentVariable("GALVARIA_AI_MODEL") ?? "gpt-4o-mini",
                ContextWindowTokens = ParseContextWindowTokens(Environment.GetEnvironmentVariable("GALVARIA_AI_CONTEXT_WINDOW_TOKENS")),
                TranscriptionBaseUrl = Environment.GetEnvironmentVariable("GALVARIA_AI_TRANSCRIPTION_BASE_URL") ?? string.Empty,
                TranscriptionModel = Environment.GetEnvironmentVariable("GALVARIA_AI_TRANSCRIPTION_MODEL") ?? "whisper-1",
                TranscriptionApiKey = Environment.GetEnvironmentVariable("GALVARIA_AI_TRANSCRIPTION_API_KEY") ?? string.Empty
            };
        }

        // ProviderId, ApiStyle, AuthMode and the transcription fields keep the class defaults in
        // this result.
        return new AIClientRuntimeSettings
        {
            Mode = "未配置在线模型",
            BaseUrl = string.Empty,
            ApiKey = string.Empty,
            Model = string.Empty
        };
    }

    /// <summary>
    /// int.TryParse rejects null and non-numeric text, so an unset variable maps to null without an
    /// exception.
    /// </summary>
    private static int? ParseContextWindowTokens(string? value) =>
        int.TryParse(value, out var parsed) ? NormalizeContextWindowTokens(parsed) : null;

    /// <summary>
    /// Keeps only positive values: 8192 stays, while 0 and -1 become null, and null stays null.
    /// </summary>
    private static int? NormalizeContextWindowTokens(int? value) =>
        value is > 0 ? value : null;
}

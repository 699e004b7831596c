/*
 * Turns provider choices into protocol settings for AI calls. AIProtocolCatalog reduces free-text
 * API styles and auth modes to fixed constants and builds chat endpoint URLs. AIProviderCatalog
 * keeps a static list of known providers, each with an OpenAI-style base URL and, for most, an
 * Anthropic-style URL and auth mode. Lookups by id or base URL, default URL and auth choice, and
 * model helpers all read that list, with styles normalized through AIProtocolCatalog so unknown
 * styles act as OpenAI. Every listed provider has an empty model list, so the default model is an
 * empty string unless one is configured.
 */
namespace GalvaRia.Business.AI;

public static class AIProtocolCatalog
{
    public const string OpenAi = "openai";
    public const string Anthropic = "anthropic";
    public const string Bearer = "bearer";
    public const string XApiKey = "x_api_key";
    public const string None = "none";

    /// <summary>
    /// Only "anthropic" (any case, spaces trimmed) yields Anthropic; null, blank or any other text
    /// yields OpenAi.
    /// </summary>
    public static string NormalizeApiStyle(string? apiStyle)
    {
        return string.Equals(apiStyle?.Trim(), Anthropic, StringComparison.OrdinalIgnoreCase)
            ? Anthropic
            : OpenAi;
    }

    /// <summary>
    /// A recognised mode wins, with the hyphenated "x-api-key" accepted as x_api_key; an empty or
    /// unknown mode falls back by style, e.g. ("garbage", "Anthropic") gives "x_api_key" and (null,
    /// null) gives "bearer".
    /// </summary>
    public static string NormalizeAuthMode(string? authMode, string? apiStyle)
    {
        string normalized = authMode?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized == "x-api-key")
        {
            return XApiKey;
        }
        if (normalized is Bearer or XApiKey or None)
        {
            return normalized;
        }

        return NormalizeApiStyle(apiStyle) == Anthropic ? XApiKey : Bearer;
    }

    /// <summary>
    /// Appends the style's path unless it is already there. OpenAI: "base/v4" becomes
    /// "base/v4/chat/completions". Anthropic: "base/v1" gets "/messages", while any other base gets
    /// "/v1/messages", so "base/anthropic" becomes "base/anthropic/v1/messages".
    /// </summary>
    public static string BuildMessagesEndpoint(string? baseUrl, string? apiStyle)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        string endpoint = baseUrl.Trim().TrimEnd('/');
        string normalizedApiStyle = NormalizeApiStyle(apiStyle);
        string suffix = normalizedApiStyle == Anthropic ? "/messages" : "/chat/completions";
        if (endpoint.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return endpoint;
        }

        if (normalizedApiStyle == Anthropic &&
            endpoint.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            return endpoint + suffix;
        }

        return endpoint + (normalizedApiStyle == Anthropic ? "/v1/messages" : suffix);
    }
}

/// <summary>
/// BaseUrl serves the OpenAI style; AnthropicBaseUrl and AnthropicAuthMode, when set, replace the
/// URL and auth mode for the Anthropic style.
/// </summary>
public sealed record AIProviderDefinition(
    string Id,
    string DisplayName,
    string BaseUrl,
    IReadOnlyList<string> Models,
    string DefaultApiStyle = AIProtocolCatalog.OpenAi,
    string? AnthropicBaseUrl = null,
    string? AnthropicAuthMode = null);

public static class AIProviderCatalog
{
    /// <summary>
    /// List order sets the display order exposed through All and decides which entry FindById and
    /// FindByBaseUrl return first; glm has no Anthropic URL or mode, so its Anthropic-style
    /// defaults fall back to its general URL and the style's default auth mode.
    /// </summary>
    private static readonly IReadOnlyList<AIProviderDefinition> Providers =
    [
        new AIProviderDefinition(
            "deepseek",
            "DeepSeek",
            "https://api.deepseek.com",
            [],
            AIProtocolCatalog.OpenAi,
            "https://api.deepseek.com/anthropic",
            AIProtocolCatalog.XApiKey),
        new AIProviderDefinition(
            "minimax",
            "MiniMax",
            "https://api.minimaxi.com/v1",
            [],
            AIProtocolCatalog.Anthropic,
            "https://api.minimaxi.com/anthropic",
            AIProtocolCatalog.XApiKey),
        new AIProviderDefinition(
            "kimi-coding-plan",
            "Kimi Coding Plan",
            "https://api.kimi.com/coding/v1",
            [],
            AIProtocolCatalog.OpenAi,
            "https://api.kimi.com/coding/",
            AIProtocolCatalog.XApiKey),
        new AIProviderDefinition(
            "glm",
            "智谱 GLM（通用 API）",
            "https://open.bigmodel.cn/api/paas/v4",
            []),
        new AIProviderDefinition(
            "glm-coding-plan",
            "智谱 GLM Coding Plan",
            "https://open.bigmodel.cn/api/coding/paas/v4",
            [],
            AIProtocolCatalog.OpenAi,
            "https://open.bigmodel.cn/api/anthropic",
            AIProtocolCatalog.XApiKey)
    ];

    public static IReadOnlyList<AIProviderDefinition> All => Providers;

    /// <summary>
    /// Trims and compares case-insensitively; null or blank returns null without searching.
    /// </summary>
    public static AIProviderDefinition? FindById(string? providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return null;
        }

        foreach (AIProviderDefinition provider in Providers)
        {
            if (string.Equals(provider.Id, providerId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return provider;
            }
        }

        return null;
    }

    /// <summary>
    /// A blank id gives a generic id chosen by style; the two coding-plan ids collapse to their
    /// base provider ("glm-coding-plan" gives "glm"); any other id comes back trimmed with its
    /// original casing.
    /// </summary>
    public static string NormalizeCallaTroProviderId(string? providerId, string? apiStyle)
    {
        string normalizedApiStyle = AIProtocolCatalog.NormalizeApiStyle(apiStyle);
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return normalizedApiStyle == AIProtocolCatalog.Anthropic
                ? "anthropic_compatible"
                : "openai_compatible";
        }

        string normalizedProvider = providerId.Trim().ToLowerInvariant();
        return normalizedProvider switch
        {
            "kimi-coding-plan" => "kimi",
            "glm-coding-plan" => "glm",
            _ => providerId.Trim()
        };
    }

    /// <summary>
    /// Compares against both URLs of each provider after NormalizeBaseUrl, so a stored URL with
    /// "/chat/completions" or "/v1/messages" appended, or with a trailing slash, still finds its
    /// provider.
    /// </summary>
    public static AIProviderDefinition? FindByBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        string normalized = NormalizeBaseUrl(baseUrl);
        foreach (AIProviderDefinition provider in Providers)
        {
            if (string.Equals(NormalizeBaseUrl(provider.BaseUrl), normalized, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(NormalizeBaseUrl(provider.AnthropicBaseUrl), normalized, StringComparison.OrdinalIgnoreCase))
            {
                return provider;
            }
        }

        return null;
    }

    /// <summary>
    /// For the Anthropic style the provider's Anthropic URL is used when present; otherwise, as for
    /// glm or any OpenAI style, the general BaseUrl is returned trimmed.
    /// </summary>
    public static string GetDefaultBaseUrl(AIProviderDefinition provider, string? apiStyle)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return AIProtocolCatalog.NormalizeApiStyle(apiStyle) == AIProtocolCatalog.Anthropic &&
               !string.IsNullOrWhiteSpace(provider.AnthropicBaseUrl)
            ? provider.AnthropicBaseUrl.Trim()
            : provider.BaseUrl.Trim();
    }

    /// <summary>
    /// With the Anthropic style and a stored mode, that mode is normalized; otherwise the style
    /// default applies, x_api_key for Anthropic and bearer for OpenAI. The style only changes the
    /// stored-mode result when that mode is unrecognised.
    /// </summary>
    public static string GetDefaultAuthMode(AIProviderDefinition provider, string? apiStyle)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return AIProtocolCatalog.NormalizeApiStyle(apiStyle) == AIProtocolCatalog.Anthropic &&
               !string.IsNullOrWhiteSpace(provider.AnthropicAuthMode)
                   ? AIProtocolCatalog.NormalizeAuthMode(provider.AnthropicAuthMode, apiStyle)
                   : AIProtocolCatalog.NormalizeAuthMode(null, apiStyle);
    }

    /// <summary>
    /// Both sides go through NormalizeBaseUrl, so a trailing slash or endpoint path on the given
    /// URL still counts as the default; blank input never does.
    /// </summary>
    public static bool IsDefaultBaseUrl(AIProviderDefinition provider, string? baseUrl, string? apiStyle)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return !string.IsNullOrWhiteSpace(baseUrl) &&
               string.Equals(
                   NormalizeBaseUrl(baseUrl),
                   NormalizeBaseUrl(GetDefaultBaseUrl(provider, apiStyle)),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps input order, so names[i] is always the display name of providers[i].
    /// </summary>
    public static string[] GetDisplayNames(IReadOnlyList<AIProviderDefinition> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        string[] names = new string[providers.Count];
        for (int i = 0; i < providers.Count; i++)
        {
            names[i] = providers[i].DisplayName;
        }

        return names;
    }

    public static IReadOnlyList<string> CreateModelOptions(AIProviderDefinition provider, string? selectedModel)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return CreateModelOptions(provider.Models, selectedModel);
    }

    /// <summary>
    /// Copies the list and prepends the trimmed selection only when no entry matches it
    /// case-insensitively: (["a","b"], " c ") gives ["c","a","b"], while (["a"], "A") gives ["a"];
    /// the input list is left unchanged.
    /// </summary>
    public static IReadOnlyList<string> CreateModelOptions(
        IReadOnlyList<string> availableModels,
        string? selectedModel)
    {
        ArgumentNullException.ThrowIfNull(availableModels);
        List<string> options = [.. availableModels];
        if (!string.IsNullOrWhiteSpace(selectedModel) && FindModelIndex(options, selectedModel) < 0)
        {
            options.Insert(0, selectedModel.Trim());
        }

        return options;
    }

    /// <summary>
    /// First model trimmed, or empty when the list is empty or its first entry is blank.
    /// </summary>
    public static string GetDefaultModel(AIProviderDefinition provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return provider.Models.Count <= 0 || string.IsNullOrWhiteSpace(provider.Models[0])
            ? string.Empty
            : provider.Models[0].Trim();
    }

    /// <summary>
    /// A non-blank configured model wins after trimming; otherwise the provider default, which is
    /// empty for every listed provider.
    /// </summary>
    public static string ResolveModel(AIProviderDefinition provider, string? configuredModel)
    {
        ArgumentNullException.ThrowIfNull(provider);
        return string.IsNullOrWhiteSpace(configuredModel)
            ? GetDefaultModel(provider)
            : configuredModel.Trim();
    }

    /// <summary>
    /// Linear case-insensitive search on the trimmed model; list entries are not trimmed, so " a"
    /// in the list does not match "a". Blank or missing gives -1.
    /// </summary>
    public static int FindModelIndex(IReadOnlyList<string> models, string? model)
    {
        ArgumentNullException.ThrowIfNull(models);
        if (string.IsNullOrWhiteSpace(model))
        {
            return -1;
        }

        for (int i = 0; i < models.Count; i++)
        {
            if (string.Equals(models[i], model.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Removes trailing slashes and one "/chat/completions" or "/v1/messages" suffix; a bare
    /// "/messages" suffix is kept, and null becomes empty.
    /// </summary>
    private static string NormalizeBaseUrl(string? value)
    {
        string normalized = value?.Trim().TrimEnd('/') ?? string.Empty;
        if (normalized.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            return normalized[..^"/chat/completions".Length];
        }
        if (normalized.EndsWith("/v1/messages", StringComparison.OrdinalIgnoreCase))
        {
            return normalized[..^"/v1/messages".Length];
        }
        return normalized;
    }
}

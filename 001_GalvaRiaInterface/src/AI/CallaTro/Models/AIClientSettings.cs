/*
 * A mutable settings object for one AI provider connection. By default the strings are empty,
 * ApiStyle is "openai" and AuthMode is "bearer", and speech transcription has its own endpoint,
 * model and key.
 */
namespace GalvaRia.Interface.AI.CallaTro.Models;

public sealed class AIClientSettings
{
    public string ProviderId { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiStyle { get; set; } = "openai";
    public string AuthMode { get; set; } = "bearer";
    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    /// <summary>
    /// Both of these are nullable, so a setting left unset stays distinct from false or 0.
    /// </summary>
    public bool? McpEnabled { get; set; }
    public int? ContextWindowTokens { get; set; }
    public string TranscriptionBaseUrl { get; set; } = string.Empty;
    public string TranscriptionModel { get; set; } = string.Empty;
    public string TranscriptionApiKey { get; set; } = string.Empty;

    /// <summary>
    /// This returns the same object as new(), so its defaults come only from the property
    /// initializers.
    /// </summary>
    public static AIClientSettings CreateDefault() => new();
}

/*
 * Holds the resolved connection settings for the online model and for speech transcription. The
 * transcription endpoint and key each fall back to the chat gateway's values when their own field
 * is blank. Both availability checks are recomputed from the current property values on every
 * read, so they change as soon as a setter runs.
 */
namespace GalvaRia.Business.AI;

/// <summary>
/// 应用内置在线模型配置；界面输入优先，其次环境变量，最后离线模式。
/// </summary>
public sealed class AIClientRuntimeSettings
{
    public const string DefaultReasoningEffort = "max";
    /// <summary>
    /// This is the same label the resolver uses when neither the in-app settings nor environment
    /// variables yield an online model.
    /// </summary>
    public string Mode { get; set; } = "未配置在线模型";
    public string BaseUrl { get; set; } = string.Empty;
    public string ProviderId { get; set; } = string.Empty;
    public string ApiStyle { get; set; } = "openai";
    public string AuthMode { get; set; } = "bearer";
    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// 服务商返回或明确配置的上下文上限。未知值保持为空。
    /// </summary>
    public int? ContextWindowTokens { get; set; }

    /// <summary>
    /// 语音转写网关 Base URL（OpenAI 风格 /v1/audio/transcriptions）。
    /// 留空则复用当前对话网关。
    /// </summary>
    public string TranscriptionBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// 语音转写模型名，如 whisper-1。
    /// </summary>
    public string TranscriptionModel { get; set; } = "whisper-1";

    /// <summary>
    /// 语音转写专用网关 API Key。留空则复用对话网关 Key。
    /// </summary>
    public string TranscriptionApiKey { get; set; } = string.Empty;

    /// <summary>
    /// 实际生效的转写 Base URL：优先专用字段，其次对话网关。
    /// </summary>
    public string EffectiveTranscriptionBaseUrl =>
        string.IsNullOrWhiteSpace(TranscriptionBaseUrl) ? BaseUrl : TranscriptionBaseUrl;

    /// <summary>
    /// 实际生效的转写 API Key：优先专用字段，其次对话网关。
    /// </summary>
    public string EffectiveTranscriptionApiKey =>
        string.IsNullOrWhiteSpace(TranscriptionApiKey) ? ApiKey : TranscriptionApiKey;

    /// <summary>
    /// True when both effective values are non-blank. For example, a blank TranscriptionBaseUrl
    /// with BaseUrl and ApiKey set still counts as available.
    /// </summary>
    public bool IsTranscriptionAvailable =>
        !string.IsNullOrWhiteSpace(EffectiveTranscriptionBaseUrl) &&
        !string.IsNullOrWhiteSpace(EffectiveTranscriptionApiKey);

    /// <summary>
    /// Repeats the resolver's acceptance test and re-normalizes AuthMode against ApiStyle. An auth
    /// mode that normalizes to none lets a blank ApiKey pass.
    /// </summary>
    public bool IsOnline =>
        !string.IsNullOrWhiteSpace(BaseUrl) &&
        !string.IsNullOrWhiteSpace(Model) &&
        (AIProtocolCatalog.NormalizeAuthMode(AuthMode, ApiStyle) == "none" ||
         !string.IsNullOrWhiteSpace(ApiKey));
}

/*
 * Sends text to a remote sensitive-word check service and turns the reply into a message. An empty
 * string allows the text, and RejectedMessage blocks it. Only a successful response whose
 * data.result is false blocks. Transport errors, a failed status, unparsable JSON and a missing
 * verdict all allow the text and log a warning. Blank content is allowed without any request.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.SensitiveWords;

/// <summary>
/// Sensitive-word check client. Fail-open policy matches the WPF implementation: request
/// failures always allow entry.
/// </summary>
public static class SensitiveWordCheckClient
{
    /// <summary>
    /// This limit is passed to each POST, in milliseconds.
    /// </summary>
    private const int TimeoutMilliseconds = 1000;

    /// <summary>
    /// Standardized user-facing copy for blocked content. Localization carriers must use this exact text.
    /// </summary>
    public const string RejectedMessage = "您的输入包含敏感词汇，请调整后再试";

    /// <summary>
    /// Requests the check result. An empty result allows entry; otherwise it is blocked.
    /// Callers always become allowed on any other exception, matching WPF behavior.
    /// </summary>
    public static async Task<string> CheckAsync(SensitiveWordCheckAppId appId, string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        try
        {
            // Any exception thrown while building the payload or sending the request falls to the
            // catch below and allows the text.
            var response = await HttpHelper.PostAsync(
                HttpEndpoints.Resolve(UrlType.IndicatorSensitiveWordCheckUrl),
                BuildRequestPayload(appId, content),
                "application/json",
                TimeoutMilliseconds).ConfigureAwait(false);

            return GetError(response);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"SensitiveWordCheckClient: request failed ({ex.GetType().Name}); allow per WPF policy.");
            return string.Empty;
        }
    }

    internal static byte[] BuildRequestPayload(SensitiveWordCheckAppId appId, string content)
    {
        // The app id is sent as its integer value, and the text is sent under Params.
        return JsonHelper.SerializeToUtf8BytesOrThrow(new
        {
            appId = (int)appId,
            Params = content
        });
    }

    //返回值为空，则允许操作，否则，返回错误提示
    internal static string GetError(HttpRequestResult response)
    {
        // A failed request is treated like an unreachable service and allows the text.
        if (!response.IsSuccess)
        {
            LogHelper.Quote.LogWarn("SensitiveWordCheckClient: request failed; allow per WPF policy.");
            return string.Empty;
        }

        try
        {
            var result = JsonHelper.DeserializeObjectByString<CheckResponse>(response.GetString());
            // Only an explicit false rejects. True, a null result or a missing data object all
            // fall through to allow.
            if (result?.Data?.Result == false)
            {
                LogHelper.Quote.LogInfo("SensitiveWordCheckClient: text rejected.");
                return RejectedMessage;
            }

            // Warns only when the verdict is absent. An explicit true passes without logging.
            if (result is not { Data.Result: not null })
            {
                LogHelper.Quote.LogWarn("SensitiveWordCheckClient: no verdict; allow per WPF policy.");
            }
        }
        catch (Exception ex)
        {
            // Parse errors, including any thrown while reading the response text, are caught here
            // and allow the text.
            LogHelper.Quote.LogWarn(
                $"SensitiveWordCheckClient: response parse failed ({ex.GetType().Name}); allow per WPF policy.");
            return string.Empty;
        }

        return string.Empty;
    }

    private sealed class CheckResponse
    {
        /// <summary>
        /// Maps the reply's data object; it is nullable so that a missing object is treated as no
        /// verdict.
        /// </summary>
        [JsonPropertyName("data")]
        public CheckData? Data { get; set; }
    }

    private sealed class CheckData
    {
        /// <summary>
        /// Nullable, so that a missing result is told apart from an explicit false.
        /// </summary>
        [JsonPropertyName("result")]
        public bool? Result { get; set; }
    }
}

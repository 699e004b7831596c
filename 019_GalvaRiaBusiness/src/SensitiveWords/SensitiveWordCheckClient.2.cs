/*
 * Posts text and an application ID as JSON to a resolved endpoint, then turns the reply into a
 * message for the caller: RejectedMessage when the service rules the text out, otherwise an empty
 * string. CheckAsync builds the body with BuildRequestPayload and reads the reply with GetError. A
 * thrown exception, an unsuccessful reply, unparsable JSON and a missing verdict each log a
 * warning and end in the empty string.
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
/// Sends text to the sensitive-word API. Null, empty or whitespace text
/// never leaves the client. Failures and missing verdicts let the text pass.
/// </summary>
public static class SensitiveWordCheckClient
{
    /// <summary>
    /// Passed to HttpHelper as the request timeout, so a reply gets one second.
    /// </summary>
    private const int TimeoutMilliseconds = 1000;
    public const string RejectedMessage = "您的输入包含敏感词汇，请调整后再试";

    /// <summary>
    /// Checks one text value with the supplied application ID.
    /// </summary>
    public static async Task<string> CheckAsync(SensitiveWordCheckAppId appId, string content)
    {
        // Blank text gets the same empty result as passing text, without any request being sent.
        if (string.IsNullOrWhiteSpace(content))
            return string.Empty;

        try
        {
            // Payload building runs inside the try, so a serialization error is also caught and
            // lets the text pass. ConfigureAwait(false) means GetError may run away from the
            // caller's context.
            var response = await HttpHelper.PostAsync(
                HttpEndpoints.Resolve(UrlType.SensitiveWordCheck),
                BuildRequestPayload(appId, content),
                "application/json",
                TimeoutMilliseconds).ConfigureAwait(false);

            return GetError(response);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"{nameof(SensitiveWordCheckClient)}: request failed "
                + $"({ex.GetType().Name}); allow per WPF policy.");
            return string.Empty;
        }
    }

    internal static byte[] BuildRequestPayload(
        SensitiveWordCheckAppId appId,
        string content)
    {
        var body = new SensitiveWordCheckRequest
        {
            AppId = (int)appId,
            Content = content
        };
        return JsonHelper.SerializeToUtf8BytesOrThrow(body);
    }

    internal static string GetError(HttpRequestResult response)
    {
        if (!response.IsSuccess)
        {
            LogHelper.Quote.LogWarn(
                $"{nameof(SensitiveWordCheckClient)}: request failed; allow per WPF policy.");
            return string.Empty;
        }

        CheckResponse result;
        try
        {
            // An exception from reading the body or from bad JSON is caught right here.
            result = JsonHelper.DeserializeObjectByString<CheckResponse>(response.GetString());
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"{nameof(SensitiveWordCheckClient)}: response parse failed "
                + $"({ex.GetType().Name}); allow per WPF policy.");
            return string.Empty;
        }

        // Only an explicit false rejects. Example: {"data":{"result":false}} gives
        // RejectedMessage, while true, null, a missing result or no data gives an empty string.
        if (result != null && result.Data?.Result == false)
        {
            LogHelper.Quote.LogInfo(
                $"{nameof(SensitiveWordCheckClient)}: text rejected.");
            return RejectedMessage;
        }

        // A true verdict passes silently. Only a null reply or a missing result is logged.
        if (result == null || result.Data?.Result == null)
            LogHelper.Quote.LogWarn(
                $"{nameof(SensitiveWordCheckClient)}: no verdict; allow per WPF policy.");
        return string.Empty;
    }

    private sealed class CheckResponse
    {
        [JsonPropertyName("data")]
        public CheckData Data { get; set; }
    }

    private sealed class CheckData
    {
        /// <summary>
        /// Nullable, so an absent field stays separate from an explicit false.
        /// </summary>
        [JsonPropertyName("result")]
        public bool? Result { get; set; }
    }
}

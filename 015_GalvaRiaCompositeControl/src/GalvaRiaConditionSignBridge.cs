/*
 * Gives pages a SendQuestion call that turns a finished questionnaire into a
 * ConditionSign.Completed event for the host. BuildBootstrapScript first patches window.external
 * and the CefSharp helpers so the page's old binding code can run. Calls named SendQuestion or
 * external.SendQuestion go to HandleSendQuestionAsync. It reads the answer and interval through
 * TryReadAnswer and TryReadAnswerFromObject, then passes them as a GalvaRiaConditionSignPayload to
 * the event handler taken from the context options. The call returns 0 when the event is raised
 * and -1 when parsing fails or no handler is configured.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 条件单签署页桥接：页面调用 <c>window.external.SendQuestion(jsonString)</c>，
/// 用户完成问卷后该方法向宿主发送事件。
/// </summary>
internal sealed class GalvaRiaConditionSignWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// Ignores case, and is the only host this object reports through AllowedRootHosts.
    /// </summary>
    private static readonly HashSet<string> AllowedHostsList = new(StringComparer.OrdinalIgnoreCase)
    {
        "comment.finportal.example"
    };

    private const string SignProductCode = "qht_pc";
    private const string SignClientVersion = "E028.80.90.0000";
    private const string AnswerFieldName = "answer";
    private const string IntervalTimeFieldName = "intervaltime";

    public override string Name => "ConditionSign";

    /// <summary>
    /// A new bootstrap value is built on every read of this property. The second argument is always
    /// null.
    /// </summary>
    protected override GalvaRiaLegacyBridgeBootstrap LegacyBootstrap =>
        new(SignProductCode, null, SignClientVersion);

    protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

    protected override IEnumerable<string> AdditionalExternalMethodNames
    {
        get { yield return "SendQuestion"; }
    }

    /// <summary>
    /// Both the prefixed and the bare method name go to the same handler, so a page may call it
    /// either way.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
    {
        get
        {
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>("external.SendQuestion", HandleSendQuestionAsync);
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>("SendQuestion", HandleSendQuestionAsync);
        }
    }

    /// <summary>
    /// For any name containing "external" in any case, createObject returns window.external itself.
    /// Other names fall back to the page's own createObject if it had one, and otherwise to the
    /// global of that name or an empty object. Each CefSharp function is added only when missing
    /// and resolves to true, so binding calls succeed without a real object repository.
    /// </summary>
    protected override string BuildBootstrapScript()
        => """
        (function () {
          // 页面用 CefSharp 的 JavascriptObjectRepository.Register("external", ...) 拿对象，
          // 这里补齐 createObject 与 CefSharp 三件套，让旧页面的绑定流程能走通。
          if (window.external && typeof window.external === 'object') {
            var externalObject = window.external;
            var originalCreateObject = typeof externalObject.createObject === 'function'
              ? externalObject.createObject.bind(externalObject)
              : null;
            externalObject.createObject = function (name) {
              if (/external/i.test(name)) { return externalObject; }
              return originalCreateObject ? originalCreateObject(name) : (window[name] || {});
            };
          }
          window.CefSharp = window.CefSharp && typeof window.CefSharp === 'object' ? window.CefSharp : {};
          window.CefSharp.BindObjectAsync = window.CefSharp.BindObjectAsync || function () { return Promise.resolve(true); };
          window.CefSharp.DeleteBoundObject = window.CefSharp.DeleteBoundObject || function () { return Promise.resolve(true); };
          window.CefSharp.RemoveObjectFromCache = window.CefSharp.RemoveObjectFromCache || function () { return Promise.resolve(true); };
        })();
        """;

    private Task<object?> HandleSendQuestionAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
    {
        return RunOnUiThreadAsync(() =>
        {
            // A parse failure is logged and returns -1 without raising any event.
            if (!TryReadAnswer(request.Parameters, out var answer, out var intervalTime))
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("GalvaRiaConditionSignBridge.SendQuestion: 无法解析问卷结果");
                return (object)(-1);
            }

            // BridgeCallbacks itself may be null, and a missing callbacks object and a missing
            // handler give the same -1 result.
            var eventHandler = context.Options.BridgeCallbacks?.EventHandler;
            if (eventHandler is null)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("GalvaRiaConditionSignBridge.CallbackMissing: event=ConditionSign.Completed");
                return (object)(-1);
            }

            // The log records only whether an answer was present, never its text.
            GalvaRia.Logging.LogHelper.Trade.LogInfo($"GalvaRiaConditionSignBridge.SendQuestion: answerSet={!string.IsNullOrEmpty(answer)}, intervalTime={intervalTime}");
            eventHandler.Invoke(new GalvaRiaBrowserBridgeEvent(
                "ConditionSign.Completed",
                new GalvaRiaConditionSignPayload(answer, intervalTime)));

            return (object)0;
        });
    }

    /// <summary>
    /// Parameters may be a JSON object or a string holding JSON. For example, the string
    /// {"answer":"A","intervaltime":"12"} is parsed and yields answer "A" and intervalTime 12.
    /// Null, blank strings and malformed JSON return false.
    /// </summary>
    private static bool TryReadAnswer(JsonElement? parameters, out string answer, out int intervalTime)
    {
        // The outputs are reset first, so every false return leaves an empty answer and a zero
        // interval.
        answer = string.Empty;
        intervalTime = 0;

        if (parameters is not JsonElement parametersValue)
        {
            return false;
        }

        if (parametersValue.ValueKind == JsonValueKind.String)
        {
            var json = parametersValue.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                // The document is disposed when the block ends. This works because
                // TryReadAnswerFromObject copies everything out as a string and an int before
                // that.
                using var doc = JsonDocument.Parse(json);
                return TryReadAnswerFromObject(doc.RootElement, out answer, out intervalTime);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        // Every other kind is passed on unchanged, and arrays and other non-objects then fail the
        // object check.
        return TryReadAnswerFromObject(parametersValue, out answer, out intervalTime);
    }

    private static bool TryReadAnswerFromObject(JsonElement value, out string answer, out int intervalTime)
    {
        answer = string.Empty;
        intervalTime = 0;

        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        answer = ReadString(value, AnswerFieldName);

        // intervaltime is optional and may be a JSON integer or a numeric string. A fraction such
        // as 12.5, an out-of-range number or non-numeric text leaves it at 0 without failing the
        // read.
        if (value.TryGetProperty(IntervalTimeFieldName, out var intervalElement))
        {
            if (intervalElement.ValueKind == JsonValueKind.Number && intervalElement.TryGetInt32(out var n))
            {
                intervalTime = n;
            }
            else if (intervalElement.ValueKind == JsonValueKind.String
                     && int.TryParse(intervalElement.GetString(), out var parsed))
            {
                intervalTime = parsed;
            }
        }

        // Success depends only on a non-empty answer, so an object with just intervaltime still
        // returns false.
        return !string.IsNullOrEmpty(answer);
    }
}

/// <summary>
/// 条件单签署问卷结果事件负载。
/// </summary>
public sealed record GalvaRiaConditionSignPayload(string Answer, int IntervalTime);

/*
 * Builds JavaScript snippets that GalvaRia runs in the CloudWarn WebView to call functions the
 * page defines on window, looked up by name. Each public builder first normalizes route, theme or
 * trigger values and serializes every argument as a JSON literal. It then fills one of two
 * templates. The first calls the function once and does nothing if it is absent. The second tries
 * immediately and again at 300 ms and 1200 ms until it succeeds. Theme changes use a separate
 * retrying template. The class holds no state, so builders can be called in any order.
 */
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Util;
using System;
using System.Text.Json;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 维护 GalvaRia 与 CloudWarn 页面约定的运行时 JS API 名称。
    /// </summary>
    public static class GalvaRiaCloudWarnRuntimeProtocol
    {
        /// <summary>
        /// Public key for callers; none of the script builders in this class reads it.
        /// </summary>
        public const string WindowReuseKey = "CloudWarn";

        /// <summary>
        /// Names of the global functions the CloudWarn page is expected to define on window. Each
        /// is JSON-serialized before being spliced in, so the script looks it up as window["name"].
        /// </summary>
        private const string ThemeCallbackName = "handleThemeColorChanged";
        private const string TriggerMessageCallbackName = "triggerMessage";
        private const string SwitchContractCallbackName = "switchContract";
        private const string ChangePageRouterCallbackName = "changePageRouter";
        private const string OpenAddWarnCallbackName = "openAddWarn";
        private const string AlterMessageCallbackName = "alterMessage";
        private const string UpdateDrawLineWarningCallbackName = "updateDrawLineWarning";
        private const string CloseAlertDialogCallbackName = "closeAlertDialog";
        /// <summary>
        /// Both timers are scheduled at the same moment, so these delays count from script start
        /// rather than from the previous attempt: retries land at about 300 ms and 1200 ms.
        /// </summary>
        private const int CallbackFirstRetryDelayMilliseconds = 300;
        private const int CallbackSecondRetryDelayMilliseconds = 1200;

        /// <summary>
        /// The theme is reduced to "dark" or "white" before serializing. Unlike
        /// BuildRetryingInvokeScript, this template keeps no done flag, so once the first call
        /// fails, both timed retries run; if the 300 ms retry succeeds, the handler is called again
        /// at 1200 ms with the same theme.
        /// </summary>
        public static string BuildThemeChangedScript(string themeMode)
        {
            string serializedTheme = SerializeArgument(NormalizeThemeMode(themeMode));
            string serializedCallbackName = SerializeArgument(ThemeCallbackName);

            return $$"""
                (function () {
                  var callbackName = {{serializedCallbackName}};
                  var theme = {{serializedTheme}};
                  var notify = function () {
                    try {
                      var callback = window[callbackName];
                      if (typeof callback === 'function') {
                        callback.call(window, theme);
                        return true;
                      }
                    } catch (error) {
                      console.warn('[GalvaRiaCloudWarn] handleThemeColorChanged failed', error);
                    }
                    return false;
                  };
                  if (notify()) {
                    return;
                  }
                  [{{CallbackFirstRetryDelayMilliseconds}}, {{CallbackSecondRetryDelayMilliseconds}}].forEach(function (delay) {
                    window.setTimeout(notify, delay);
                  });
                })();
                """;
        }

        /// <summary>
        /// An unrecognized type throws before any script is built, so callers never get a script
        /// carrying an invalid type.
        /// </summary>
        public static string BuildTriggerMessageScript(string triggerType)
        {
            string normalizedTriggerType = NormalizeTriggerType(triggerType);
            return BuildInvokeScript(TriggerMessageCallbackName, SerializeArgument(normalizedTriggerType));
        }

        /// <summary>
        /// Single-attempt variant: if the page has not yet defined switchContract, the call is
        /// silently dropped. All four values are JSON-encoded, so quotes inside a name cannot break
        /// the script.
        /// </summary>
        public static string BuildSwitchContractScript(string code, string marketId, string name, string marketCode)
        {
            return BuildInvokeScript(
                SwitchContractCallbackName,
                SerializeArgument(code),
                SerializeArgument(marketId),
                SerializeArgument(name),
                SerializeArgument(marketCode));
        }

        /// <summary>
        /// 生成切换合约回调脚本，页面回调尚未注入时按统一退避重试。
        /// </summary>
        public static string BuildSwitchContractWhenReadyScript(string code, string marketId, string name, string marketCode)
        {
            // Same four arguments in the same order as BuildSwitchContractScript; only the
            // template differs.
            return BuildRetryingInvokeScript(
                SwitchContractCallbackName,
                SerializeArgument(code),
                SerializeArgument(marketId),
                SerializeArgument(name),
                SerializeArgument(marketCode));
        }

        /// <summary>
        /// 生成切换页面路由回调脚本，支持首帧桥接尚未注入时的统一退避重试。
        /// </summary>
        /// <param name="routePath">目标路由路径，会规范化为 manage 或 history。</param>
        public static string BuildChangePageRouterScript(string routePath)
        {
            // Example: "#/history/" normalizes to "history", while "orders" falls back to "manage"
            // before it is sent.
            return BuildRetryingInvokeScript(ChangePageRouterCallbackName, SerializeArgument(NormalizeRouteName(routePath)));
        }

        /// <summary>
        /// 判断路由是否为云预警历史提醒页。
        /// </summary>
        /// <param name="routePath">页面路由路径。</param>
        /// <returns>是历史提醒页返回 true；管理页或空路由返回 false。</returns>
        public static bool IsHistoryRoute(string routePath)
        {
            // Compares the normalized name, so "/history" and "#history" count as history, but
            // "History" does not, because normalization is case-sensitive.
            return NormalizeRouteName(routePath) == "history";
        }

        /// <summary>
        /// No arguments, so the generated call is callback.call(window) with no parameters.
        /// </summary>
        public static string BuildOpenAddWarnScript()
        {
            return BuildRetryingInvokeScript(OpenAddWarnCallbackName);
        }

        /// <summary>
        /// This builder and the next two use the single-attempt template; the call is lost if the
        /// page function does not exist yet.
        /// </summary>
        public static string BuildAlterMessageScript()
        {
            return BuildInvokeScript(AlterMessageCallbackName);
        }

        public static string BuildUpdateDrawLineWarningScript()
        {
            return BuildInvokeScript(UpdateDrawLineWarningCallbackName);
        }

        public static string BuildCloseAlertDialogScript()
        {
            return BuildInvokeScript(CloseAlertDialogCallbackName);
        }

        /// <summary>
        /// Example: serialized arguments ["\"a\"", "1"] make arguments equal ", \"a\", 1", so the
        /// script calls callback.call(window, "a", 1). With none, arguments is empty and the script
        /// calls callback.call(window). An exception thrown by the callback is not caught in this
        /// template.
        /// </summary>
        private static string BuildInvokeScript(string callbackName, params string[] serializedArguments)
        {
            string serializedCallbackName = SerializeArgument(callbackName);
            string arguments = serializedArguments.Length == 0
                ? string.Empty
                : ", " + string.Join(", ", serializedArguments);
            return $"(function () {{ var callback = window[{serializedCallbackName}]; if (typeof callback === 'function') {{ callback.call(window{arguments}); }} }})();";
        }

        /// <summary>
        /// 生成带退避重试的 WebView 回调脚本，避免脚本执行早于页面回调注入导致调用失效。
        /// </summary>
        private static string BuildRetryingInvokeScript(string callbackName, params string[] serializedArguments)
        {
            string serializedCallbackName = SerializeArgument(callbackName);
            string arguments = serializedArguments.Length == 0
                ? string.Empty
                : ", " + string.Join(", ", serializedArguments);

            // The done flag stops the 1200 ms attempt once the 300 ms attempt has succeeded, so
            // the function runs at most once per script. A callback that throws is logged and
            // counts as a failure, so it is tried again. After both retries fail, nothing further
            // happens.
            return $$"""
                (function () {
                  var callbackName = {{serializedCallbackName}};
                  var invoke = function () {
                    try {
                      var callback = window[callbackName];
                      if (typeof callback === 'function') {
                        callback.call(window{{arguments}});
                        return true;
                      }
                    } catch (error) {
                      console.warn('[GalvaRiaCloudWarn] ' + callbackName + ' failed', error);
                    }
                    return false;
                  };
                  if (invoke()) {
                    return;
                  }
                  var done = false;
                  [{{CallbackFirstRetryDelayMilliseconds}}, {{CallbackSecondRetryDelayMilliseconds}}].forEach(function (delay) {
                    window.setTimeout(function () {
                      if (!done) {
                        done = invoke();
                      }
                    }, delay);
                  });
                })();
                """;
        }

        /// <summary>
        /// 将内部主题值规范化为 CloudWarn 约定的主题字符串。
        /// </summary>
        /// <param name="themeMode">主题模式，兼容 dark/white/light。</param>
        /// <returns>dark 表示深色主题；其他值统一返回 white，表示浅色主题。</returns>
        private static string NormalizeThemeMode(string themeMode)
        {
            // Case-insensitive match: "DARK" gives "dark"; null, "light" and any other value give
            // "white".
            return string.Equals(themeMode, "dark", StringComparison.OrdinalIgnoreCase)
                ? "dark"
                : "white";
        }

        /// <summary>
        /// 将 CloudWarn 页面传入的触发类型规范化为协议值。
        /// </summary>
        /// <param name="triggerType">页面传入的触发类型。</param>
        /// <returns>规范化后的触发器类型。</returns>
        private static string NormalizeTriggerType(string triggerType)
        {
            // Parses and then re-emits, so the page receives the protocol's canonical value rather
            // than the caller's spelling.
            if (CloudWarnTriggerTypeProtocol.TryParse(triggerType, out CloudWarnTriggerType normalizedTriggerType))
            {
                return CloudWarnTriggerTypeProtocol.ToProtocolValue(normalizedTriggerType);
            }

            throw new ArgumentException("triggerMessage 的 type 只支持 BASIC、FORMULA 或 ABNORMAL。", nameof(triggerType));
        }

        /// <summary>
        /// 将前端传入的页面路由规范化为约定的短路由名。
        /// 入参兼容空值、hash 路由和历史记录路由；未知路由默认落到管理页。
        /// </summary>
        /// <param name="routePath">页面路由，可包含前导路径分隔符或 # 前缀。</param>
        /// <returns>仅包含 manage 或 history 的规范化路由名。</returns>
        private static string NormalizeRouteName(string routePath)
        {
            // Null becomes empty. TrimStart removes any run of leading '#' and '/' characters
            // after outer whitespace is trimmed. Example: "  #/history/ " becomes "history", but
            // "# history" keeps its inner space and does not match.
            string normalizedRoute = (routePath ?? string.Empty)
                .Trim()
                .TrimStart('#', '/')
                .TrimEnd('/');

            // The match is exact and case-sensitive; an empty string or any unknown value falls
            // back to "manage".
            return normalizedRoute switch
            {
                "manage" => "manage",
                "history" => "history",
                _ => "manage",
            };
        }

        /// <summary>
        /// 使用默认 JSON 序列化器把桥接参数转为页面可解析的字面量。
        /// 字符串会自动包含双引号。
        /// </summary>
        /// <param name="value">桥接参数。</param>
        /// <returns>适合直接拼入注入脚本的 JSON 字符串。</returns>
        private static string SerializeArgument(object value)
        {
            // The result is inserted verbatim into script source, which is why callback names also
            // pass through here instead of being concatenated raw.
            return JsonHelper.SerializeObjectByModelOrThrow(value);
        }
    }
}

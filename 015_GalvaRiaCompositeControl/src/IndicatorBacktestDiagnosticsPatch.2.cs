/*
 * Adds opt-in logging of backtest run requests on the futures back-calculate pages. The injected
 * script wraps XMLHttpRequest open and send, and window.fetch. Only requests whose URL contains
 * the run endpoint path are reported, each as a start record and a completion or error record sent
 * through the bridge's native poster as a diagnosticLog call. All other requests go to the
 * original functions unchanged. The same script is returned for both injection points, and the
 * page-side flags decide whether it installs.
 */
using System;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 为回测请求提供按需诊断。页面启用诊断后，
    /// 它仅观察 `/back-calculate/` 页面中回测端点的返回状态与错误字段。
    /// </summary>
    internal sealed class IndicatorBacktestDiagnosticsPatch : CalreVioWebPagePatch
    {
        private const string FuturesPageHost = "fupage.10jqka.com.cn";
        private const string BacktestPagePath = "/back-calculate/";

        public string Name
        {
            get { return "indicator.backtest-diagnostics"; }
        }

        public bool Matches(Uri uri)
        {
            // Requires https, the exact futures host, and a path starting with the backtest
            // prefix, so /back-calculate/x matches but /back-calculate without the trailing slash
            // does not. The injected script repeats the same test against window.location.
            return uri != null
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, FuturesPageHost, StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.StartsWith(BacktestPagePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For XHR, open stores the method and URL on the instance and send reads them back, so a
        /// request is reported only when its open ran through the wrapper. The completion record
        /// hangs on loadend with once, so it fires for success, error and abort alike, and ok is
        /// true for statuses 200 to 299.
        /// </summary>
        public string BuildDocumentStartScript()
        {
            return BuildInjectionScript();
        }

        /// <summary>
        /// For fetch, the URL comes from a Request's url or else the input itself, and the method
        /// from init.method, else GET. The completion record reads a clone of the response, leaving
        /// the body readable for the page; a rejected fetch posts fetch-error and rethrows.
        /// </summary>
        public string BuildNavigationCompletedScript()
        {
            return BuildInjectionScript();
        }

        /// <summary>
        /// The script does nothing unless the page has already set __galvariaDiagEnabled to true
        /// when it runs. If the flag is first set between document start and navigation completed,
        /// the second injection installs the hooks. The installed flag stops XHR and fetch from
        /// being wrapped twice.
        /// </summary>
        private static string BuildInjectionScript()
        {
            // Logged values are trimmed: safeText cuts to 180 characters, and safeUrl keeps only
            // origin and path, so a run URL with ?token=x is logged without its query.
            // readResponse takes code, plus the first present of message, msg, error_message or
            // error, from a JSON body; non-JSON gives both empty. Each record id joins the current
            // time with six random base-36 characters. Posting is skipped when the bridge or its
            // native poster is absent, and each helper swallows its own errors, so the page's
            // request still proceeds.
            return "(function () {\n" +
                   "  try {\n" +
                   "    var page = window.location;\n" +
                   "    if (!page || page.protocol !== 'https:' || page.hostname.toLowerCase() !== 'fupage.10jqka.com.cn'\n" +
                   "        || !page.pathname.toLowerCase().startsWith('/back-calculate/')) { return; }\n" +
                   "    if (window.__galvariaDiagEnabled !== true) { return; }\n" +
                   "    if (window.__galvariaBacktestDiagnosticsInstalled) { return; }\n" +
                   "    window.__galvariaBacktestDiagnosticsInstalled = true;\n" +
                   "\n" +
                   "    var runPath = '/futgwapi/api/back_calculate/back_calc/v1/run';\n" +
                   "    function safeText(value) {\n" +
                   "      try { return value == null ? '' : String(value).slice(0, 180); } catch (error) { return ''; }\n" +
                   "    }\n" +
                   "    function safeUrl(value) {\n" +
                   "      try {\n" +
                   "        var parsed = new URL(String(value || ''), location.origin);\n" +
                   "        return parsed.origin + parsed.pathname;\n" +
                   "      } catch (error) { return ''; }\n" +
                   "    }\n" +
                   "    function isRunRequest(value) {\n" +
                   "      try { return String(value || '').indexOf(runPath) >= 0; } catch (error) { return false; }\n" +
                   "    }\n" +
                   "    function readResponse(text) {\n" +
                   "      try {\n" +
                   "        var parsed = JSON.parse(String(text || ''));\n" +
                   "        return {\n" +
                   "          code: parsed && parsed.code != null ? parsed.code : '',\n" +
                   "          message: parsed && (parsed.message || parsed.msg || parsed.error_message || parsed.error) || ''\n" +
                   "        };\n" +
                   "      } catch (error) {\n" +
                   "        return { code: '', message: '' };\n" +
                   "      }\n" +
                   "    }\n" +
                   "    function post(stage, data) {\n" +
                   "      try {\n" +
                   "        if (!window.__galvariaBridge\n" +
                   "            || typeof window.__galvariaBridge.__nativePoster !== 'function') {\n" +
                   "          return;\n" +
                   "        }\n" +
                   "        data = data || {};\n" +
                   "        window.__galvariaBridge.__nativePoster({\n" +
                   "          id: 'galvaria_backtest_diag_' + Date.now() + '_' + Math.random().toString(36).slice(2, 8),\n" +
                   "          method: 'GalvaRia.diagnosticLog',\n" +
                   "          params: {\n" +
                   "            kind: 'indicator-backtest-run',\n" +
                   "            stage: stage,\n" +
                   "            method: safeText(data.method),\n" +
                   "            url: safeUrl(data.url),\n" +
                   "            status: data.status == null ? '' : String(data.status),\n" +
                   "            ok: data.ok == null ? '' : String(data.ok),\n" +
                   "            responseCode: data.responseCode == null ? '' : safeText(data.responseCode),\n" +
                   "            responseMessage: safeText(data.responseMessage),\n" +
                   "            error: safeText(data.error)\n" +
                   "          }\n" +
                   "        });\n" +
                   "      } catch (error) {}\n" +
                   "    }\n" +
                   "\n" +
                   "    if (window.XMLHttpRequest && window.XMLHttpRequest.prototype) {\n" +
                   "      var xhrOpen = window.XMLHttpRequest.prototype.open;\n" +
                   "      var xhrSend = window.XMLHttpRequest.prototype.send;\n" +
                   "      window.XMLHttpRequest.prototype.open = function (method, url) {\n" +
                   "        try {\n" +
                   "          this.__galvariaBacktestMethod = method;\n" +
                   "          this.__galvariaBacktestUrl = url;\n" +
                   "        } catch (error) {}\n" +
                   "        return xhrOpen.apply(this, arguments);\n" +
                   "      };\n" +
                   "      window.XMLHttpRequest.prototype.send = function () {\n" +
                   "        if (isRunRequest(this.__galvariaBacktestUrl)) {\n" +
                   "          var xhr = this;\n" +
                   "          post('xhr-start', { method: xhr.__galvariaBacktestMethod, url: xhr.__galvariaBacktestUrl });\n" +
                   "          xhr.addEventListener('loadend', function () {\n" +
                   "            var result = readResponse(xhr.responseText);\n" +
                   "            post('xhr-complete', {\n" +
                   "              method: xhr.__galvariaBacktestMethod,\n" +
                   "              url: xhr.__galvariaBacktestUrl,\n" +
                   "              status: xhr.status,\n" +
                   "              ok: xhr.status >= 200 && xhr.status < 300,\n" +
                   "              responseCode: result.code,\n" +
                   "              responseMessage: result.message\n" +
                   "            });\n" +
                   "          }, { once: true });\n" +
                   "        }\n" +
                   "        return xhrSend.apply(this, arguments);\n" +
                   "      };\n" +
                   "    }\n" +
                   "\n" +
                   "    if (typeof window.fetch === 'function') {\n" +
                   "      var originalFetch = window.fetch;\n" +
                   "      window.fetch = function (input, init) {\n" +
                   "        var url = input && input.url ? input.url : input;\n" +
                   "        if (!isRunRequest(url)) { return originalFetch.apply(this, arguments); }\n" +
                   "        var method = init && init.method ? init.method : 'GET';\n" +
                   "        post('fetch-start', { method: method, url: url });\n" +
                   "        return originalFetch.apply(this, arguments).then(function (response) {\n" +
                   "          try {\n" +
                   "            response.clone().text().then(function (text) {\n" +
                   "              var result = readResponse(text);\n" +
                   "              post('fetch-complete', {\n" +
                   "                method: method,\n" +
                   "                url: url,\n" +
                   "                status: response.status,\n" +
                   "                ok: response.ok,\n" +
                   "                responseCode: result.code,\n" +
                   "                responseMessage: result.message\n" +
                   "              });\n" +
                   "            });\n" +
                   "          } catch (error) {}\n" +
                   "          return response;\n" +
                   "        }, function (error) {\n" +
                   "          post('fetch-error', { method: method, url: url, error: error && error.message });\n" +
                   "          throw error;\n" +
                   "        });\n" +
                   "      };\n" +
                   "    }\n" +
                   "  } catch (error) {}\n" +
                   "})();";
        }
    }
}

/*
 * Injects a diagnostic hook into backtest pages that reports the outcome of one run API call to
 * the host bridge without changing the request. The script wraps XMLHttpRequest open and send and
 * window.fetch. open stores the method and URL on the xhr so that send can pick out run requests.
 * Each run request posts a start entry and then a completion or error entry through
 * window.__galvariaBridge.__nativePoster as a GalvaRia.diagnosticLog message. Other requests pass
 * straight to the saved originals.
 */
using System;

namespace GalvaRia.CompositeControl;

/// <summary>
/// 在指标回测网页安装诊断桥，只记录 run 请求结果而不改变业务请求。
/// <para>注意：这里只记录请求地址的来源与路径，不记录查询串、请求头或完整响应体。</para>
/// </summary>
internal sealed class IndicatorBacktestDiagnosticsPatch : CalreVioWebPagePatch
{
    /// <summary>
    /// The script checks the https scheme, this host and this path prefix again against
    /// window.location, lower-casing host and path, so it stays inert in any other page.
    /// </summary>
    private const string FuturesPageHost = "fupage.10jqka.com.cn";
    private const string BacktestPagePath = "/back-calculate/";
    public string Name => "indicator.backtest-diagnostics";

    /// <summary>
    /// Needs https, the fixed host and a path that starts with the prefix, all compared
    /// case-insensitively; for example, "/Back-Calculate/index.html" on that host matches, while an
    /// http URL does not.
    /// </summary>
    public bool Matches(Uri? uri)
        => uri is not null
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, FuturesPageHost, StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.StartsWith(BacktestPagePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both hooks inject the same script. Once the hooks are in place, the installed flag makes a
    /// later run do nothing. If the enable flag was not yet true at document start, the
    /// navigation-completed run can still install the hooks.
    /// </summary>
    public string BuildDocumentStartScript() => BuildInjectionScript();
    /// <summary>
    /// Each posted entry gets an id built from Date.now() and six random base-36 characters. Status
    /// and ok are sent as strings, empty when absent; for XHR, ok is true for status 200 through
    /// 299. readResponse takes code and the first non-empty of message, msg, error_message or
    /// error, and gives empty strings when the text is not JSON.
    /// </summary>
    public string BuildNavigationCompletedScript() => BuildInjectionScript();

    /// <summary>
    /// Does nothing unless __galvariaDiagEnabled is exactly true when the script runs; setting it
    /// later has no effect until the next injection. A run request is any URL containing runPath.
    /// Logged URLs keep only origin and path, and texts are cut to 180 characters. The fetch body
    /// is read from a clone, so the page can still consume the response. A rejected fetch is
    /// rethrown unchanged. Logging errors are swallowed and never reach the page.
    /// </summary>
    private static string BuildInjectionScript()
        => """
(function () {
  try {
    var page = window.location;
    if (!page || page.protocol !== 'https:' || page.hostname.toLowerCase() !== 'fupage.10jqka.com.cn'
        || !page.pathname.toLowerCase().startsWith('/back-calculate/')) { return; }
    if (window.__galvariaDiagEnabled !== true) { return; }
    if (window.__galvariaBacktestDiagnosticsInstalled) { return; }
    window.__galvariaBacktestDiagnosticsInstalled = true;

    var runPath = '/futgwapi/api/back_calculate/back_calc/v1/run';
    function safeText(value) {
      try { return value == null ? '' : String(value).slice(0, 180); } catch (error) { return ''; }
    }
    function safeUrl(value) {
      try {
        var parsed = new URL(String(value || ''), location.origin);
        return parsed.origin + parsed.pathname;
      } catch (error) { return ''; }
    }
    function isRunRequest(value) {
      try { return String(value || '').indexOf(runPath) >= 0; } catch (error) { return false; }
    }
    function readResponse(text) {
      try {
        var parsed = JSON.parse(String(text || ''));
        return {
          code: parsed && parsed.code != null ? parsed.code : '',
          message: parsed && (parsed.message || parsed.msg || parsed.error_message || parsed.error) || ''
        };
      } catch (error) {
        return { code: '', message: '' };
      }
    }
    function post(stage, data) {
      try {
        if (!window.__galvariaBridge
            || typeof window.__galvariaBridge.__nativePoster !== 'function') {
          return;
        }
        data = data || {};
        window.__galvariaBridge.__nativePoster({
          id: 'galvaria_backtest_diag_' + Date.now() + '_' + Math.random().toString(36).slice(2, 8),
          method: 'GalvaRia.diagnosticLog',
          params: {
            kind: 'indicator-backtest-run',
            stage: stage,
            method: safeText(data.method),
            url: safeUrl(data.url),
            status: data.status == null ? '' : String(data.status),
            ok: data.ok == null ? '' : String(data.ok),
            responseCode: data.responseCode == null ? '' : safeText(data.responseCode),
            responseMessage: safeText(data.responseMessage),
            error: safeText(data.error)
          }
        });
      } catch (error) {}
    }

    if (window.XMLHttpRequest && window.XMLHttpRequest.prototype) {
      var xhrOpen = window.XMLHttpRequest.prototype.open;
      var xhrSend = window.XMLHttpRequest.prototype.send;
      window.XMLHttpRequest.prototype.open = function (method, url) {
        try {
          this.__galvariaBacktestMethod = method;
          this.__galvariaBacktestUrl = url;
        } catch (error) {}
        return xhrOpen.apply(this, arguments);
      };
      window.XMLHttpRequest.prototype.send = function () {
        if (isRunRequest(this.__galvariaBacktestUrl)) {
          var xhr = this;
          post('xhr-start', { method: xhr.__galvariaBacktestMethod, url: xhr.__galvariaBacktestUrl });
          xhr.addEventListener('loadend', function () {
            var result = readResponse(xhr.responseText);
            post('xhr-complete', {
              method: xhr.__galvariaBacktestMethod,
              url: xhr.__galvariaBacktestUrl,
              status: xhr.status,
              ok: xhr.status >= 200 && xhr.status < 300,
              responseCode: result.code,
              responseMessage: result.message
            });
          }, { once: true });
        }
        return xhrSend.apply(this, arguments);
      };
    }

    if (typeof window.fetch === 'function') {
      var originalFetch = window.fetch;
      window.fetch = function (input, init) {
        var url = input && input.url ? input.url : input;
        if (!isRunRequest(url)) { return originalFetch.apply(this, arguments); }
        var method = init && init.method ? init.method : 'GET';
        post('fetch-start', { method: method, url: url });
        return originalFetch.apply(this, arguments).then(function (response) {
          try {
            response.clone().text().then(function (text) {
              var result = readResponse(text);
              post('fetch-complete', {
                method: method,
                url: url,
                status: response.status,
                ok: response.ok,
                responseCode: result.code,
                responseMessage: result.message
              });
            });
          } catch (error) {}
          return response;
        }, function (error) {
          post('fetch-error', { method: method, url: url, error: error && error.message });
          throw error;
        });
      };
    }
  } catch (error) {}
})();
""";
}

/*
 * Tells the host when an indicator is installed or uninstalled from the indicator square pages,
 * reporting only requests the server confirms. The injected script wraps XMLHttpRequest and fetch
 * and recognises the install POST and uninstall GET on the indicator origin. It tracks each
 * in-flight request per indicator id, and on a success status calls the bridge's
 * indicator.squareInstallChanged with the id and the new state. Other requests pass through
 * untouched, and an installed flag stops a second injection from wrapping again.
 */
using System;
using System.Collections.Concurrent;

namespace GalvaRia.CompositeControl
{
    /// <summary>指标广场详情页只在安装/卸载请求确认成功后通知宿主，展示本身仍以官方页为准。</summary>
    internal sealed class IndicatorSquareSubscriptionPatch : CalreVioWebPagePatch
    {
        public string Name
        {
            get { return "indicator.square-subscription"; }
        }

        public bool Matches(Uri uri)
        {
            // Matches any https page under the front-end prefix on either host; the script itself
            // decides which requests to report.
            return uri != null
                && uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
                && (uri.Host.Equals("indicator.10jqka.com.cn", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.Equals("fupage.10jqka.com.cn", StringComparison.OrdinalIgnoreCase))
                && uri.AbsolutePath.StartsWith(
                    "/jalsavan-indicator-square-front/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// identify needs the exact origin, path and method, so an uninstall POST or an install GET
        /// is ignored. begin takes the id from the URL query; for installs without one, it parses a
        /// string body as JSON and reads its id. A missing, non-string or blank id means no
        /// tracking, and ids are trimmed, so ' 42 ' and '42' share one state.
        /// </summary>
        public string BuildDocumentStartScript()
        {
            return BuildInjectionScript();
        }

        /// <summary>
        /// Each tracked request gets a global rising sequence number. A success is reported only if
        /// its sequence is not below the latest success already reported for that id. So if install
        /// (seq 1) and uninstall (seq 2) overlap and the uninstall succeeds first, the later
        /// install success is dropped and the host keeps the uninstalled state. Success means a
        /// parsed body whose status_code is 0 or '0'.
        /// </summary>
        public string BuildNavigationCompletedScript()
        {
            return BuildInjectionScript();
        }

        /// <summary>
        /// complete runs at most once per change through its completed flag. Its finally block
        /// always decrements the pending count and deletes the id's state at zero, even when the
        /// result is rejected. For XHR, a send that throws removes the loadend listener, completes
        /// with null and rethrows. Otherwise loadend parses the response only for 2xx statuses,
        /// using response directly when responseType is json.
        /// </summary>
        private static string BuildInjectionScript()
        {
            // For fetch, the method comes from init, then a Request's method, then GET, and only
            // init.body is offered to begin. A non-ok response, a body that is not JSON, or a
            // rejected fetch all complete with null, which releases the pending count without
            // notifying the host. The page always receives the original promise, and reading a
            // clone keeps the body available to it.
            return "(function () {\n" +
                   "  var page = window.location;\n" +
                   "  if (!page || page.protocol !== 'https:'\n" +
                   "      || !['indicator.10jqka.com.cn', 'fupage.10jqka.com.cn'].includes(page.hostname.toLowerCase())\n" +
                   "      || !page.pathname.toLowerCase().startsWith('/jalsavan-indicator-square-front/')) { return; }\n" +
                   "  if (window.__galvariaSquareSubscriptionInstalled) { return; }\n" +
                   "  window.__galvariaSquareSubscriptionInstalled = true;\n" +
                   "\n" +
                   "  var sequence = 0;\n" +
                   "  var pendingById = new Map();\n" +
                   "  function identify(method, url) {\n" +
                   "    try {\n" +
                   "      var parsed = new URL(String(url), page.href);\n" +
                   "      if (parsed.origin !== 'https://indicator.10jqka.com.cn') { return null; }\n" +
                   "      method = String(method || 'GET').toUpperCase();\n" +
                   "      var path = '/indicator/square/api/indicator_install/v1/';\n" +
                   "      if (method === 'GET' && parsed.pathname === path + 'uninstall') {\n" +
                   "        return { url: parsed, installed: false };\n" +
                   "      }\n" +
                   "      if (method === 'POST' && parsed.pathname === path + 'install') {\n" +
                   "        return { url: parsed, installed: true };\n" +
                   "      }\n" +
                   "    } catch (error) {}\n" +
                   "    return null;\n" +
                   "  }\n" +
                   "  function begin(change, body) {\n" +
                   "    if (!change) { return null; }\n" +
                   "    try {\n" +
                   "      var id = change.url.searchParams.get('id');\n" +
                   "      if (!id && change.installed && typeof body === 'string') {\n" +
                   "        id = JSON.parse(body).id;\n" +
                   "      }\n" +
                   "      if (typeof id !== 'string' || !id.trim()) { return null; }\n" +
                   "      id = id.trim();\n" +
                   "      var state = pendingById.get(id);\n" +
                   "      if (!state) {\n" +
                   "        state = { pending: 0, latestSuccess: 0 };\n" +
                   "        pendingById.set(id, state);\n" +
                   "      }\n" +
                   "      state.pending++;\n" +
                   "      return { id: id, installed: change.installed, sequence: ++sequence, state: state, completed: false };\n" +
                   "    } catch (error) { return null; }\n" +
                   "  }\n" +
                   "  function complete(change, result) {\n" +
                   "    if (!change || change.completed) { return; }\n" +
                   "    change.completed = true;\n" +
                   "    try {\n" +
                   "      if (!result || (result.status_code !== 0 && result.status_code !== '0')\n" +
                   "          || change.sequence < change.state.latestSuccess) { return; }\n" +
                   "      change.state.latestSuccess = change.sequence;\n" +
                   "      var bridge = window.__galvariaBridge;\n" +
                   "      if (bridge && typeof bridge.call === 'function') {\n" +
                   "        Promise.resolve(bridge.call('indicator.squareInstallChanged', {\n" +
                   "          indicatorId: change.id, installed: change.installed\n" +
                   "        })).catch(function () {});\n" +
                   "      }\n" +
                   "    } catch (error) {\n" +
                   "    } finally {\n" +
                   "      // 只保留在途请求的顺序状态，窗口长期打开也不会累计已操作的指标 ID。\n" +
                   "      if (--change.state.pending === 0) { pendingById.delete(change.id); }\n" +
                   "    }\n" +
                   "  }\n" +
                   "\n" +
                   "  if (window.XMLHttpRequest && window.XMLHttpRequest.prototype) {\n" +
                   "    var xhrInfo = new WeakMap();\n" +
                   "    var xhrOpen = window.XMLHttpRequest.prototype.open;\n" +
                   "    var xhrSend = window.XMLHttpRequest.prototype.send;\n" +
                   "    window.XMLHttpRequest.prototype.open = function (method, url) {\n" +
                   "      xhrInfo.set(this, identify(method, url));\n" +
                   "      return xhrOpen.apply(this, arguments);\n" +
                   "    };\n" +
                   "    window.XMLHttpRequest.prototype.send = function (body) {\n" +
                   "      var change = begin(xhrInfo.get(this), body);\n" +
                   "      if (!change) { return xhrSend.apply(this, arguments); }\n" +
                   "      var xhr = this;\n" +
                   "      function onComplete() {\n" +
                   "        var result = null;\n" +
                   "        try {\n" +
                   "          if (xhr.status >= 200 && xhr.status < 300) {\n" +
                   "            result = xhr.responseType === 'json' ? xhr.response : JSON.parse(xhr.responseText);\n" +
                   "          }\n" +
                   "        } catch (error) {}\n" +
                   "        complete(change, result);\n" +
                   "      }\n" +
                   "      xhr.addEventListener('loadend', onComplete, { once: true });\n" +
                   "      try { return xhrSend.apply(this, arguments); }\n" +
                   "      catch (error) {\n" +
                   "        xhr.removeEventListener('loadend', onComplete);\n" +
                   "        complete(change, null);\n" +
                   "        throw error;\n" +
                   "      }\n" +
                   "    };\n" +
                   "  }\n" +
                   "\n" +
                   "  if (typeof window.fetch === 'function') {\n" +
                   "    var originalFetch = window.fetch;\n" +
                   "    window.fetch = function (input, init) {\n" +
                   "      var url = input && input.url ? input.url : input;\n" +
                   "      var method = init && init.method || input && input.method || 'GET';\n" +
                   "      var change = begin(identify(method, url), init && init.body);\n" +
                   "      var pending;\n" +
                   "      try { pending = originalFetch.apply(this, arguments); }\n" +
                   "      catch (error) { complete(change, null); throw error; }\n" +
                   "      if (change) {\n" +
                   "        pending.then(function (response) {\n" +
                   "          try {\n" +
                   "            if (!response.ok) { complete(change, null); return; }\n" +
                   "            response.clone().json().then(function (result) {\n" +
                   "              complete(change, result);\n" +
                   "            }, function () { complete(change, null); });\n" +
                   "          } catch (error) { complete(change, null); }\n" +
                   "        }, function () { complete(change, null); });\n" +
                   "      }\n" +
                   "      return pending;\n" +
                   "    };\n" +
                   "  }\n" +
                   "})();";
        }
    }
}

/*
 * Injects one script into the alert page that replaces two login-trigger methods on window.Util
 * with functions forwarding to the host bridge's call method. The script returns early unless the
 * path matches and a bridge with a call function exists. It then redefines window.Util as an
 * accessor: reads return the patched object, and a later assignment by the page is merged in key
 * by key, skipping keys the object already owns. As a result, the two installed methods survive
 * the page setting Util. The same script serves both injection points.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// fu-pc-alert 的登录入口协议补齐。它只接管 Util 中的登录触发方法，
    /// 其余已有的 Util 成员保持不变。
    /// </summary>
    internal sealed class CloudWarnLoginProtocolPatch : CalreVioWebPagePatch
    {
        private const string CloudWarnPagePath = "/alert-web/fu-pc-alert.html";
        /// <summary>
        /// Bridge payloads: no arguments send null, one argument sends that value, and more send an
        /// array, so (a, b) becomes [a, b]. If defineProperty throws, Util is assigned directly,
        /// and a later page assignment replaces it.
        /// </summary>
        private const string LoginProtocolScript = "(function () {\n  try {\n    if (!location\n        || String(location.pathname || '').toLowerCase() !== '/alert-web/fu-pc-alert.html') {\n      return;\n    }\n    var bridge = window.__galvariaBridge;\n    if (!bridge || typeof bridge.call !== 'function') { return; }\n\n    var util = window.Util || {};\n    function toPayload(args) {\n      if (!args || args.length === 0) { return null; }\n      if (args.length === 1) { return args[0]; }\n      return Array.prototype.slice.call(args);\n    }\n    function invoke(method, args) {\n      return bridge.call(method, toPayload(args));\n    }\n    function install(methodName, method) {\n      method.__galvariaCloudWarnLoginProtocol = true;\n      util[methodName] = method;\n    }\n\n    install('showReLoginWindow', function () {\n      return invoke('Util.showReLoginWindow', arguments);\n    });\n    install('ReLoginAndShowSmsLogin', function () {\n      return invoke('Util.ReLoginAndShowSmsLogin', arguments);\n    });\n\n    function merge(value) {\n      if (!value || typeof value !== 'object' || value === util) { return; }\n      for (var key in value) {\n        if (Object.prototype.hasOwnProperty.call(value, key)\n            && !Object.prototype.hasOwnProperty.call(util, key)) {\n          util[key] = value[key];\n        }\n      }\n    }\n\n    try {\n      Object.defineProperty(window, 'Util', {\n        configurable: true,\n        enumerable: true,\n        get: function () { return util; },\n        set: function (value) { merge(value); }\n      });\n    } catch (e) {\n      window.Util = util;\n    }\n  } catch (e) {}\n})();";

        public string Name
        {
            get { return "cloud-warn.login-protocol"; }
        }

        public bool Matches(Uri uri)
        {
            // Any subdomain ending in the suffix matches, but the bare domain does not, because
            // the suffix begins with a dot.
            return uri != null
                && uri.Host.EndsWith(".10jqka.com.cn", StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.Equals(CloudWarnPagePath, StringComparison.OrdinalIgnoreCase);
        }

        public string BuildDocumentStartScript()
        {
            return LoginProtocolScript;
        }

        public string BuildNavigationCompletedScript()
        {
            return LoginProtocolScript;
        }
    }
}

/*
 * Restyles one fixed disclosure page by injecting a style element that forces a white background
 * and hides two page elements by id. The same CSS body is wrapped two ways: the document-start
 * script first checks the live location, while the navigation-completed script has no location
 * check. The injected apply function reuses an existing style element found by its id, so repeated
 * injection updates one element rather than adding more. If neither head nor root element exists
 * yet, it retries on DOMContentLoaded.
 */
using System;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 隐藏/清除云服务风险披露页面中的默认背景和横幅，保留页面本身的内容结构。
    /// </summary>
    internal sealed class CloudServiceRiskDisclosurePatch : CalreVioWebPagePatch
    {
        private const string DisclosureHost = "mams.10jqka.com.cn";
        private const string DisclosurePath = "/new/server/html/51829.html";
        private const string PatchBody = "  var styleId = 'galvaria-cloud-service-risk-disclosure-patch';\n  var css = [\n    'html, body { background-color: #ffffff !important; }',\n    '#backBanner { display: none !important; }',\n    '#backWashNavBtn { display: none !important; }'\n  ].join('\\n');\n  function apply() {\n    var root = document.head || document.documentElement;\n    if (!root) { return false; }\n    var style = document.getElementById(styleId);\n    if (!style) {\n      style = document.createElement('style');\n      style.id = styleId;\n      root.appendChild(style);\n    }\n    if (style.textContent !== css) { style.textContent = css; }\n    return true;\n  }\n  if (!apply()) {\n    document.addEventListener('DOMContentLoaded', apply);\n  }";

        public string Name
        {
            get { return "trade-risk-tip.cloud-service-risk-disclosure"; }
        }

        public bool Matches(Uri uri)
        {
            // Host and path compare case-insensitively, and the query and fragment are not part of
            // AbsolutePath, so the page matches with any query string.
            return uri != null
                && uri.Host.Equals(DisclosureHost, StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.Equals(DisclosurePath, StringComparison.OrdinalIgnoreCase);
        }

        public string BuildDocumentStartScript()
        {
            return BuildInjectionScript(guardByLocation: true);
        }

        public string BuildNavigationCompletedScript()
        {
            return BuildInjectionScript(guardByLocation: false);
        }

        private static string BuildInjectionScript(bool guardByLocation)
        {
            // The guard repeats the host and path constants as lowercase literals, so changing
            // DisclosureHost or DisclosurePath also needs this string changed.
            string locationGuard = guardByLocation
                ? "  if (location.host.toLowerCase() !== 'mams.10jqka.com.cn' || location.pathname.toLowerCase() !== '/new/server/html/51829.html') { return; }\n"
                : string.Empty;
            return "(function () {\n"
                + locationGuard
                + PatchBody
                + "\n})();";
        }
    }
}

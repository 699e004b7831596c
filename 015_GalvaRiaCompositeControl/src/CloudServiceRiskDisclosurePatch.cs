/*
 * Recognises one risk-disclosure page by host and path, ignoring case. For that page it supplies a
 * script that adds a single style element, or refreshes it, to force a white page background and
 * hide two elements by id. The document-start variant repeats the page check inside the script,
 * while the navigation-completed variant relies on Matches alone. Because the style element is
 * found again by its fixed id, running both scripts on one page keeps one element and does not add
 * a second.
 */
namespace GalvaRia.CompositeControl;

/// <summary>
/// 云服务风险揭示书页面补丁。
/// </summary>
internal sealed class CloudServiceRiskDisclosurePatch : CalreVioWebPagePatch
{
    /// <summary>
    /// 获取补丁名称。
    /// </summary>
    public string Name => "trade-risk-tip.cloud-service-risk-disclosure";

    /// <summary>
    /// 判断地址是否为云服务风险揭示书页面。
    /// </summary>
    public bool Matches( Uri? uri )
        => uri != null
            && uri.Host.Equals( DisclosureHost, StringComparison.OrdinalIgnoreCase )
            && uri.AbsolutePath.Equals( DisclosurePath, StringComparison.OrdinalIgnoreCase );

    /// <summary>
    /// 构建文档起始阶段脚本。
    /// </summary>
    public string BuildDocumentStartScript() => BuildInjectionScript( true );

    /// <summary>
    /// 构建导航完成后补充安装脚本。
    /// </summary>
    public string BuildNavigationCompletedScript() => BuildInjectionScript( false );

    /// <summary>
    /// With guardByLocation true, the script first returns early on any other page; with false it
    /// runs wherever it is executed.
    /// </summary>
    private static string BuildInjectionScript( bool guardByLocation )
    {
        // The guard lowercases location.host and location.pathname before comparing them, so the
        // literals here must stay lowercase and equal to DisclosureHost and DisclosurePath.
        var locationGuard = guardByLocation
            ? "  if (location.host.toLowerCase() !== 'mams.vendor.example' || location.pathname.toLowerCase() !== '/new/server/html/51829.html') { return; }\n"
            : string.Empty;
        // Wrapping the body in an immediately invoked function keeps its var declarations and
        // apply() out of the page's global scope.
        return "(function () {\n" + locationGuard + PatchBody + "\n})();";
    }

    /// <summary>
    /// Also written inline in the location guard; a change here has to be made there too.
    /// </summary>
    private const string DisclosureHost = "mams.vendor.example";
    private const string DisclosurePath = "/new/server/html/51829.html";
    /// <summary>
    /// If neither head nor the root element exists yet, apply() returns false and is retried once
    /// on DOMContentLoaded.
    /// </summary>
    private const string PatchBody = """
  var styleId = 'galvaria-cloud-service-risk-disclosure-patch';
  var css = [
    'html, body { background-color: #ffffff !important; }',
    '#backBanner { display: none !important; }',
    '#backWashNavBtn { display: none !important; }'
  ].join('\n');
  function apply() {
    var root = document.head || document.documentElement;
    if (!root) { return false; }
    var style = document.getElementById(styleId);
    if (!style) {
      style = document.createElement('style');
      style.id = styleId;
      root.appendChild(style);
    }
    if (style.textContent !== css) { style.textContent = css; }
    return true;
  }
  if (!apply()) {
    document.addEventListener('DOMContentLoaded', apply);
  }
""";
}

/*
 * Connects pages on the discovery hosts to the owning browser view. Link and question-dialog calls
 * either hand the URL to OpenUrlAsync or navigate the GalvaRiaBrowserView in place, and skin
 * queries return one of two skin names. The skin mode is read once from GalvaRiaBrowserOptions at
 * construction. It drives both GetDiscoverySkinName and whether BuildRuntimeAugmentationScript
 * returns the light-theme repair script. IsDiscoveryHost is static and checks the same host set
 * that AllowedRootHosts returns, so callers can classify a URL without an instance. Navigation
 * parameters may come as a named object or as a positional array.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl;

internal sealed class GalvaRiaDiscoveryWebBridgeObject : GalvaRiaWebBridgeObjectBase
{
    /// <summary>
    /// Compared ignoring case. IsDiscoveryHost also matches any subdomain of these entries.
    /// </summary>
    private static readonly HashSet<string> AllowedHostsList = new(StringComparer.OrdinalIgnoreCase)
    {
        "news.finportal.example", "goodsfu.finportal.example", "fupage.finportal.example", "finportal.example"
    };

    private const string DiscoveryProductCode = "qht_pc";

    /// <summary>
    /// Fixed for the object's lifetime, so a later change to the options does not affect an
    /// existing bridge.
    /// </summary>
    private readonly GalvaRiaDiscoverySkinMode _skinMode;

    public GalvaRiaDiscoveryWebBridgeObject(GalvaRiaBrowserOptions options)
    {
        _skinMode = options.DiscoverySkinMode;
    }

    public override string Name => "Discovery";

    /// <summary>
    /// A null, relative or unparseable URL gives false instead of throwing, because Uri.TryCreate
    /// fails first.
    /// </summary>
    internal static bool IsDiscoveryHost(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && IsDiscoveryHost(uri);

    internal static bool IsDiscoveryHost(Uri uri)
    {
        foreach (var host in AllowedHostsList)
        {
            // The leading dot in the suffix test means only true subdomains match: "x." followed
            // by a listed host passes, but a host that just ends with the same letters without the
            // dot does not.
            if (uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike the condition-sign bridge, no client version is supplied here.
    /// </summary>
    protected override GalvaRiaLegacyBridgeBootstrap LegacyBootstrap =>
        new(DiscoveryProductCode, null, null);

    protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;

    protected override IEnumerable<string> AdditionalExternalMethodNames
    {
        get { yield return "getSkinName"; }
    }

    /// <summary>
    /// The three navigation names share one handler. The two skin-name entries answer at once
    /// without reading the request.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>> ExtraHandlers
    {
        get
        {
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.openURL", (request, context) => HandleInlineNavigateAsync(request, context));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.openURL2", (request, context) => HandleInlineNavigateAsync(request, context));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.OpenQuestionDlg", (request, context) => HandleInlineNavigateAsync(request, context));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "Util.getSkinName", (_, _) => Task.FromResult<object?>(GetDiscoverySkinName()));
            yield return new KeyValuePair<string, Func<GalvaRiaWebBridgeRequest, GalvaRiaWebBridgeContext, Task<object?>>>(
                "external.getSkinName", (_, _) => Task.FromResult<object?>(GetDiscoverySkinName()));
        }
    }

    /// <summary>
    /// An empty string is returned for every mode other than ForceLight, so no repair script is
    /// added then.
    /// </summary>
    protected override string BuildRuntimeAugmentationScript()
        => _skinMode == GalvaRiaDiscoverySkinMode.ForceLight ? BuildForceLightRuntimeRepairScript() : string.Empty;

    protected override bool IsBaseEntryDiagnosticEnabled => false;

    private string GetDiscoverySkinName()
    {
        // ForceLight always reports the light skin name, whatever the current application theme
        // is.
        if (_skinMode == GalvaRiaDiscoverySkinMode.ForceLight)
        {
            return "白色风格";
        }

        // Without forcing, the answer follows the theme id that ThemeManager holds at the moment
        // of each call, so it can differ between calls.
        return GalvaRia.UI.ThemeNameIds.IsLightTheme(GalvaRia.UI.ThemeManager.Current.CurrentThemeId) ? "白色风格" : "核新风格";
    }

    private static Task<object?> HandleInlineNavigateAsync(GalvaRiaWebBridgeRequest request, GalvaRiaWebBridgeContext context)
    {
        var url = ReadUrlFromParameters(request.Parameters);
        // Only http and https URLs pass. Any other value makes the returned task fault before any
        // mode is read.
        if (!IsHttpUrl(url))
        {
            throw new InvalidOperationException("只允许打开 http/https 链接。");
        }

        // Popup mode "0" comes from the "mode" property or from the second array item. For
        // example, parameters ["url", 0] give "0" through ReadArrayItem and go to OpenUrlAsync.
        // Any other or missing mode navigates the owning view in place.
        if (string.Equals(ReadPopupMode(request.Parameters), "0", StringComparison.OrdinalIgnoreCase))
        {
            return OpenUrlAsync(request);
        }

        return RunOnUiThreadAsync(() =>
        {
            // If the owner is not an GalvaRiaBrowserView, the exception surfaces through the
            // returned task, not as a return value.
            if (context.Owner is GalvaRiaBrowserView browserView)
            {
                browserView.Navigate(url);
                return true;
            }

            throw new InvalidOperationException("发现页 bridge 未绑定到 GalvaRiaBrowserView。");
        });
    }

    /// <summary>
    /// 白色风格 runtime 最后一道低频修正。
    /// 这里只保留日志会用到的排障字段：
    /// - href / readyState / title 用于确认是不是主发现页生命周期；
    /// - html/body 类名、theme/skin 与背景色用于确认白色风格最终是否真正落地。
    /// 不再采样业务元素几何或尺寸信息，避免日志反过来影响发现页的真实渲染结论。
    /// </summary>
    private static string BuildForceLightRuntimeRepairScript()
    {
        // The script applies the white theme four times: right away, then at 300, 1200 and 3000
        // ms, so styling the page sets later is overwritten again. Each pass adds a single style
        // tag, strips dark class tokens, sets the data-theme and data-skin attributes, inline
        // colors and the localStorage theme and skin keys. Only two things report: an exception
        // inside a pass, and the 3000 ms check when a class or attribute still holds a dark
        // marker. postDiag stays silent when __galvariaDiagEnabled is false or no native poster
        // exists. Line endings are normalized to LF.
        return """
        (function () {
          var diagnosticsVersion = 'discovery-light-runtime-v2';
          function safeText(value) {
            try { return value == null ? '' : String(value).slice(0, 160); } catch (e) { return ''; }
          }
          function postDiag(stage, payload) {
            try {
              if (window.__galvariaDiagEnabled === false) { return; }
              if (!window.__galvariaBridge || typeof window.__galvariaBridge.__nativePoster !== 'function') { return; }
              window.__galvariaBridge.__nativePoster({
                id: 'galvaria_discovery_diag_' + Date.now() + '_' + Math.random().toString(36).slice(2, 8),
                method: 'GalvaRia.diagnosticLog',
                params: {
                  kind: 'discovery-light-runtime',
                  stage: stage,
                  url: location && location.href ? String(location.href).slice(0, 240) : '',
                  payload: JSON.stringify(payload || {})
                }
              });
            } catch (e) {}
          }
          function containsDarkMarker(text) {
            try {
              var lower = String(text || '').toLowerCase();
              return lower.indexOf('dark') >= 0
                || lower.indexOf('night') >= 0
                || lower.indexOf('black') >= 0
                || lower.indexOf('核新风格') >= 0;
            } catch (e) {
              return false;
            }
          }
          function normalizeRootClasses(node) {
            try {
              if (!node || !node.classList) { return; }
              ['dark', 'night', 'theme-dark', 'skin-dark', 'black'].forEach(function (token) {
                try { node.classList.remove(token); } catch (e) {}
              });
            } catch (eOuter) {}
          }
          function ensureLightStyleTag() {
            var style = document.getElementById('__galvariaDiscoveryLightStyle');
            if (style) { return style; }
            style = document.createElement('style');
            style.id = '__galvariaDiscoveryLightStyle';
            style.textContent =
              'html,body{background:#ffffff !important;color:#1f2329 !important;color-scheme:light !important;}' +
              'body,#app,#root,.container,.wrapper,.wrap,.layout,.page,.main,.content,.content-wrap,.article-wrap,.article-box,.left-side,.right-side,.sidebar,.side-bar,.header-wrap,.nav-wrap,.news-wrap,.news-box,.news-list,.list-wrap,.main-wrap{background:#ffffff !important;color:#1f2329 !important;}' +
              '.dark,.night,.theme-dark,[data-theme="dark"],[data-skin="核新风格"]{background:#ffffff !important;color:#1f2329 !important;}' +
              '.left-nav,.menu,.channel-nav,.sub-nav,.top-nav,.header,.topbar,.right-tool,.aside,.float-box{background:#ffffff !important;color:#1f2329 !important;}' +
              'a,span,p,div,li,h1,h2,h3,h4,h5,h6{border-color:rgba(31,35,41,0.12) !important;}';
            (document.head || document.documentElement || document.body).appendChild(style);
            return style;
          }
          function snapshot() {
            var html = document.documentElement;
            var body = document.body;
            var htmlStyle = html ? window.getComputedStyle(html) : null;
            var bodyStyle = body ? window.getComputedStyle(body) : null;
            return {
              version: diagnosticsVersion,
              href: safeText(location && location.href),
              readyState: safeText(document && document.readyState),
              title: safeText(document && document.title),
              htmlClass: safeText(html && html.className),
              bodyClass: safeText(body && body.className),
              htmlTheme: safeText(html && html.getAttribute && html.getAttribute('data-theme')),
              htmlSkin: safeText(html && html.getAttribute && html.getAttribute('data-skin')),
              bodyTheme: safeText(body && body.getAttribute && body.getAttribute('data-theme')),
              bodySkin: safeText(body && body.getAttribute && body.getAttribute('data-skin')),
              htmlBg: safeText(htmlStyle && htmlStyle.backgroundColor),
              bodyBg: safeText(bodyStyle && bodyStyle.backgroundColor),
              bodyColor: safeText(bodyStyle && bodyStyle.color),
              themeLs: safeText((function () { try { return window.localStorage && localStorage.getItem('theme'); } catch (e) { return ''; } })()),
              skinLs: safeText((function () { try { return window.localStorage && localStorage.getItem('skin'); } catch (e) { return ''; } })())
            };
          }
          function shouldReportMismatch(state) {
            if (!state) { return false; }
            return containsDarkMarker(state.htmlClass)
              || containsDarkMarker(state.bodyClass)
              || containsDarkMarker(state.htmlTheme)
              || containsDarkMarker(state.bodyTheme)
              || containsDarkMarker(state.htmlSkin)
              || containsDarkMarker(state.bodySkin);
          }
          function applyWhiteTheme(reason, shouldReport) {
            try {
              var html = document.documentElement;
              var body = document.body;
              if (!html) { return; }
              ensureLightStyleTag();
              normalizeRootClasses(html);
              normalizeRootClasses(body);
              try { html.setAttribute('data-theme', 'light'); html.setAttribute('data-skin', '白色风格'); } catch (e1) {}
              try {
                if (body) {
                  body.setAttribute('data-theme', 'light');
                  body.setAttribute('data-skin', '白色风格');
                }
              } catch (e2) {}
              try {
                html.style.backgroundColor = '#ffffff';
                html.style.color = '#1f2329';
                html.style.colorScheme = 'light';
              } catch (e3) {}
              try {
                if (body) {
                  body.style.backgroundColor = '#ffffff';
                  body.style.color = '#1f2329';
                }
              } catch (e4) {}
              try { if (window.localStorage) { localStorage.setItem('theme', 'light'); localStorage.setItem('skin', '白色风格'); } } catch (e5) {}
              if (shouldReport) {
                postDiag(reason, snapshot());
              }
            } catch (error) {
              postDiag(reason + '-error', { message: safeText(error && error.message), stack: safeText(error && error.stack) });
            }
          }
          function reportIfStillMismatched(reason) {
            try {
              var state = snapshot();
              if (shouldReportMismatch(state)) {
                postDiag(reason, state);
              }
            } catch (error) {
              postDiag(reason + '-error', { message: safeText(error && error.message), stack: safeText(error && error.stack) });
            }
          }

          // Discovery 白色组现在只保留低频排障日志：
          // 1. applyWhiteTheme 自身异常；
          // 2. 最后一轮修复后页面仍残留 dark 标记时的 mismatch 快照。
          applyWhiteTheme('navigation-completed', false);
          setTimeout(function () { applyWhiteTheme('timeout-300', false); }, 300);
          setTimeout(function () { applyWhiteTheme('timeout-1200', false); }, 1200);
          setTimeout(function () {
            applyWhiteTheme('timeout-3000', false);
            reportIfStillMismatched('final-mismatch');
          }, 3000);
        })();
        """.Replace("\r\n", "\n");
    }

    /// <summary>
    /// A non-blank named "mode" wins. Otherwise the second positional item is used, and a missing
    /// one gives an empty string.
    /// </summary>
    private static string ReadPopupMode(JsonElement? parameters)
    {
        var mode = ReadString(parameters, "mode");
        if (!string.IsNullOrWhiteSpace(mode))
        {
            return mode;
        }

        return ReadArrayItem(parameters, 1);
    }

    private static string ReadArrayItem(JsonElement? parameters, int index)
    {
        // A null value or any non-array kind gives an empty string, so object parameters without
        // "mode" fall back to in-place navigation.
        if (parameters is not JsonElement element || element.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var currentIndex = 0;
        foreach (var item in element.EnumerateArray())
        {
            // The counter advances on every item, including skipped ones, so the item returned is
            // the one at zero-based position index.
            if (currentIndex++ != index)
            {
                continue;
            }

            // A string item is returned unquoted. Any other kind comes back as its JSON text, so
            // the number 0 also yields "0".
            return item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.ToString();
        }

        // Reached when the array is shorter than index plus one.
        return string.Empty;
    }
}

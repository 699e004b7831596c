/*
 * Recolors up and down marks in a chart page whose SVG writes red and green straight into inline
 * fill attributes. The navigation script installs a page function that stores rise and fall colors
 * in a window state object and rescans every [fill] element. It also installs a MutationObserver
 * that reapplies the colors to changed fill attributes and to added nodes. The static helpers
 * build short scripts that call that page function again when the host theme or palette changes;
 * these do nothing while the function is undefined. Only the navigation hook is implemented, so
 * the document-start script is the interface's empty default.
 */
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl;

/// <summary>在期货产业链页面加载完成后，把 SVG 中的标准红绿涨跌色替换为宿主的涨跌资源颜色。</summary>
/// <remarks>
/// 只做显示替换，不改业务数据与交互逻辑。
/// 页面图表由 D3 直接写入内联 fill 属性，静态样式表无法覆盖。本补丁监听 fill 属性变化与新增节点，
/// 把命中标准红绿的旧值改写为原生运行时的涨跌资源颜色。
/// </remarks>
internal sealed class FuturesProductChainsPalettePatch : CalreVioWebPagePatch
{
    /// <summary>
    /// Exposed to the page as __fenveNorductChainsPalettePatchVersion.
    /// </summary>
    private const string PatchVersion = "2026.07.11.1";
    /// <summary>
    /// Host and path are compared case-insensitively, and the path must match exactly, so a
    /// trailing slash or another file in the same directory does not match.
    /// </summary>
    private const string ProductChainsHost = "fupage.10jqka.com.cn";
    private const string ProductChainsPath = "/projects/m/glpz/view/pc-index.html";

    public string Name => "futures-product-chains.palette";

    public bool Matches(Uri? uri)
        => uri != null
        && uri.Host.Equals(ProductChainsHost, StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.Equals(ProductChainsPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Values are spliced in with Replace, so the JS braces need no escaping. A known red or green
    /// marks the element with data-galvaria-price-direction. After its fill has been rewritten,
    /// later palette changes still know which way it points. A previous observer is disconnected
    /// first, so re-injection does not stack observers. Rewriting fill fires the attribute observer
    /// again, but applyElement skips setAttribute once fill equals the target, which ends the loop.
    /// </summary>
    public string BuildNavigationCompletedScript()
    {
        // Either value can be an empty string when no brush is found. The page function then
        // rejects the pair and stores no state, so no fill is rewritten until a later call passes
        // two valid six-digit colors.
        var initialRise = ResolveCssRgb("Brush.DataRise");
        var initialFall = ResolveCssRgb("Brush.DataFall");
        // Fills are trimmed and lower-cased before they are compared with the four known colors.
        // Host colors arrive uppercase from ToCssRgb; isCssRgb accepts either case, and
        // normalizeColor lowercases them before the equality check.
        return """
            (function () {
              var patchVersion = '__PATCH_VERSION__';
              var initialRise = '__INITIAL_RISE__';
              var initialFall = '__INITIAL_FALL__';
              var upColors = { '#dd0916': true, '#ff3d3d': true };
              var downColors = { '#137200': true, '#10cc55': true };

              function normalizeColor(value) {
                return String(value || '').trim().toLowerCase();
              }

              function isCssRgb(value) {
                return /^#[0-9a-f]{6}$/i.test(String(value || ''));
              }

              function applyElement(element) {
                if (!element || !element.getAttribute || !element.setAttribute) { return; }
                var fill = normalizeColor(element.getAttribute('fill'));
                var direction = element.getAttribute('data-galvaria-price-direction') || '';
                if (upColors[fill]) {
                  direction = 'up';
                } else if (downColors[fill]) {
                  direction = 'down';
                }
                if (!direction) { return; }
                if (element.getAttribute('data-galvaria-price-direction') !== direction) {
                  element.setAttribute('data-galvaria-price-direction', direction);
                }
                var state = window.__fenveNorductChainsPaletteState || {};
                var target = direction === 'up' ? state.rise : state.fall;
                if (isCssRgb(target) && fill !== normalizeColor(target)) {
                  element.setAttribute('fill', target);
                }
              }

              function scan(root) {
                if (!root) { return; }
                if (root.nodeType === 1 && root.hasAttribute && root.hasAttribute('fill')) {
                  applyElement(root);
                }
                if (!root.querySelectorAll) { return; }
                var elements = root.querySelectorAll('[fill]');
                for (var i = 0; i < elements.length; i += 1) {
                  applyElement(elements[i]);
                }
              }

              window.__galvariaApplyProductChainsPalette = function (rise, fall) {
                if (!isCssRgb(rise) || !isCssRgb(fall)) { return; }
                window.__fenveNorductChainsPaletteState = { rise: rise, fall: fall };
                scan(document);
              };

              if (window.__fenveNorductChainsPaletteObserver) {
                try { window.__fenveNorductChainsPaletteObserver.disconnect(); } catch (e0) {}
              }
              if (typeof MutationObserver === 'function') {
                var observer = new MutationObserver(function (mutations) {
                  for (var i = 0; i < mutations.length; i += 1) {
                    var mutation = mutations[i];
                    if (mutation.type === 'attributes') {
                      applyElement(mutation.target);
                    }
                    for (var j = 0; j < mutation.addedNodes.length; j += 1) {
                      scan(mutation.addedNodes[j]);
                    }
                  }
                });
                observer.observe(document.documentElement || document, {
                  subtree: true,
                  childList: true,
                  attributes: true,
                  attributeFilter: ['fill']
                });
                window.__fenveNorductChainsPaletteObserver = observer;
              }

              window.__fenveNorductChainsPalettePatchVersion = patchVersion;
              window.__galvariaApplyProductChainsPalette(initialRise, initialFall);
            })();
            """
            .Replace("__PATCH_VERSION__", PatchVersion)
            .Replace("__INITIAL_RISE__", initialRise)
            .Replace("__INITIAL_FALL__", initialFall);
    }

    /// <summary>按当前宿主涨跌色生成重绘产品链 SVG 涨跌符号的脚本。</summary>
    /// <remarks>
    /// 产品链图表在 SVG 内把涨/跌直接写到了 fill 属性里，既不用 class，
    /// 也不读取 CSS 变量，因此只能围绕 fill 属性做替换。
    /// </remarks>
    internal static string BuildCurrentPaletteApplyScript()
        => BuildPaletteApplyScript(
            ResolveCssRgb("Brush.DataRise"),
            ResolveCssRgb("Brush.DataFall"));

    /// <summary>先通知页面自身切换浅色/深色主题，再按当前宿主涨跌色重写 SVG 填充。</summary>
    /// <remarks>theme 不是 white 时一律按 dark 处理。</remarks>
    internal static string BuildThemeAndPaletteApplyScript(string theme)
    {
        // Normalizing also keeps arbitrary text out of the quoted JavaScript argument: "WHITE"
        // gives 'white', while "light", null or an empty string all give 'dark'.
        var normalized = string.Equals(theme, "white", StringComparison.OrdinalIgnoreCase) ? "white" : "dark";
        // The theme call is emitted before the palette call, and each is guarded by a typeof
        // check, so either page function may be absent.
        return
            $"if (typeof window.handleThemeColorChanged === 'function') {{ window.handleThemeColorChanged('{normalized}'); }}\n"
            + BuildCurrentPaletteApplyScript();
    }

    /// <summary>
    /// The colors are placed inside single quotes without escaping, so callers pass six-digit hex
    /// or empty strings from ResolveCssRgb. The page function ignores any value that is not #
    /// followed by six hex digits.
    /// </summary>
    internal static string BuildPaletteApplyScript(string riseColor, string fallColor)
        => $"if (typeof window.__galvariaApplyProductChainsPalette === 'function') {{ window.__galvariaApplyProductChainsPalette('{riseColor}', '{fallColor}'); }}";

    /// <summary>在宿主 UI 调色板里读取 #RRGGBB 供 JS 注入，并带 Themes 的兜底。</summary>
    private static string ResolveCssRgb(string brushKey)
    {
        // Lookup order is the live resource map, then the Themes.Brushes table, then an empty
        // string.
        if (ResourceMap.TryFindResourceQuiet<SolidColorBrush>(brushKey, out var brush) && brush != null)
        {
            return ToCssRgb(brush.Color);
        }
        // Reached only when the resource map has no usable SolidColorBrush. A table entry of any
        // other type also falls through to the empty string.
        if (Themes.Brushes[brushKey] is ISolidColorBrush themeBrush)
        {
            return ToCssRgb(themeBrush.Color);
        }
        return string.Empty;
    }

    /// <summary>
    /// Alpha is dropped because the page accepts only six hex digits; for example, an opaque color
    /// with R=0, G=170, B=85 gives "#00AA55".
    /// </summary>
    private static string ToCssRgb(Avalonia.Media.Color color)
        => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}

/*
 * Recolours price-direction fills on one product-chain page to the host's current rise and fall
 * brushes. The navigation-completed script installs a global apply function that stores the
 * colours in a window state object and scans every element carrying a fill attribute. It also
 * keeps a MutationObserver that re-applies on added nodes and fill changes, and a re-injection
 * disconnects the previous observer first. The static builders produce short scripts the host can
 * run later, after a theme or palette change; these call that global function only if it exists.
 * Colours come from application resources, falling back to the theme brush table, rendered as
 * #RRGGBB.
 */
using System;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl
{
    /// <summary>匹配期货品种产业链页，在官方走势图写入固定涨跌色后归一为当前用户配色偏好。</summary>
    internal sealed class FuturesProductChainsPalettePatch : CalreVioWebPagePatch
    {
        /// <summary>
        /// Exposed in the page as __fenveNorductChainsPalettePatchVersion.
        /// </summary>
        private const string PatchVersion = "2026.07.11.1";
        private const string ProductChainsHost = "fupage.10jqka.com.cn";
        private const string ProductChainsPath = "/projects/m/glpz/view/pc-index.html";

        public string Name
        {
            get { return "futures-product-chains.palette"; }
        }

        public bool Matches(Uri uri)
        {
            return uri != null
                && uri.Host.Equals(ProductChainsHost, StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.Equals(ProductChainsPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only this script is supplied; at document start the interface default applies, an empty
        /// string. Writing a fill triggers the observer again, and the check that fill already
        /// equals the target ends that loop on the second pass.
        /// </summary>
        public string BuildNavigationCompletedScript()
        {
            // If either brush cannot be resolved, the empty string fails isCssRgb in the page. The
            // initial apply then stores nothing and fills keep the page's colours until a later
            // apply call passes two valid values.
            string rise = ResolveCssRgb("Brush.DataRise");
            string fall = ResolveCssRgb("Brush.DataFall");
            // A fill is classified by the page's fixed colours. The result is stored in
            // data-galvaria-price-direction because a recoloured fill no longer matches those sets.
            // For example, fill #ff3d3d is tagged up and becomes the rise colour, say #e53935.
            // Later scans then read the tag to keep the element on the rise colour. The observer
            // watches only fill changes and added nodes.
            return "(function () {\n"
                + "  var patchVersion = '" + PatchVersion + "';\n"
                + "  var initialRise = '" + rise + "';\n"
                + "  var initialFall = '" + fall + "';\n"
                + "  var upColors = { '#dd0916': true, '#ff3d3d': true };\n"
                + "  var downColors = { '#137200': true, '#10cc55': true };\n"
                + "\n"
                + "  function normalizeColor(value) {\n"
                + "    return String(value || '').trim().toLowerCase();\n"
                + "  }\n"
                + "\n"
                + "  function isCssRgb(value) {\n"
                + "    return /^#[0-9a-f]{6}$/i.test(String(value || ''));\n"
                + "  }\n"
                + "\n"
                + "  function applyElement(element) {\n"
                + "    if (!element || !element.getAttribute || !element.setAttribute) { return; }\n"
                + "    var fill = normalizeColor(element.getAttribute('fill'));\n"
                + "    var direction = element.getAttribute('data-galvaria-price-direction') || '';\n"
                + "    if (upColors[fill]) {\n"
                + "      direction = 'up';\n"
                + "    } else if (downColors[fill]) {\n"
                + "      direction = 'down';\n"
                + "    }\n"
                + "    if (!direction) { return; }\n"
                + "    if (element.getAttribute('data-galvaria-price-direction') !== direction) {\n"
                + "      element.setAttribute('data-galvaria-price-direction', direction);\n"
                + "    }\n"
                + "    var state = window.__fenveNorductChainsPaletteState || {};\n"
                + "    var target = direction === 'up' ? state.rise : state.fall;\n"
                + "    if (isCssRgb(target) && fill !== normalizeColor(target)) {\n"
                + "      element.setAttribute('fill', target);\n"
                + "    }\n"
                + "  }\n"
                + "\n"
                + "  function scan(root) {\n"
                + "    if (!root) { return; }\n"
                + "    if (root.nodeType === 1 && root.hasAttribute && root.hasAttribute('fill')) {\n"
                + "      applyElement(root);\n"
                + "    }\n"
                + "    if (!root.querySelectorAll) { return; }\n"
                + "    var elements = root.querySelectorAll('[fill]');\n"
                + "    for (var i = 0; i < elements.length; i += 1) {\n"
                + "      applyElement(elements[i]);\n"
                + "    }\n"
                + "  }\n"
                + "\n"
                + "  window.__galvariaApplyProductChainsPalette = function (rise, fall) {\n"
                + "    if (!isCssRgb(rise) || !isCssRgb(fall)) { return; }\n"
                + "    window.__fenveNorductChainsPaletteState = { rise: rise, fall: fall };\n"
                + "    scan(document);\n"
                + "  };\n"
                + "\n"
                + "  if (window.__fenveNorductChainsPaletteObserver) {\n"
                + "    try { window.__fenveNorductChainsPaletteObserver.disconnect(); } catch (e0) {}\n"
                + "  }\n"
                + "  if (typeof MutationObserver === 'function') {\n"
                + "    var observer = new MutationObserver(function (mutations) {\n"
                + "      for (var i = 0; i < mutations.length; i += 1) {\n"
                + "        var mutation = mutations[i];\n"
                + "        if (mutation.type === 'attributes') {\n"
                + "          applyElement(mutation.target);\n"
                + "        }\n"
                + "        for (var j = 0; j < mutation.addedNodes.length; j += 1) {\n"
                + "          scan(mutation.addedNodes[j]);\n"
                + "        }\n"
                + "      }\n"
                + "    });\n"
                + "    observer.observe(document.documentElement || document, {\n"
                + "      subtree: true,\n"
                + "      childList: true,\n"
                + "      attributes: true,\n"
                + "      attributeFilter: ['fill']\n"
                + "    });\n"
                + "    window.__fenveNorductChainsPaletteObserver = observer;\n"
                + "  }\n"
                + "\n"
                + "  window.__fenveNorductChainsPalettePatchVersion = patchVersion;\n"
                + "  window.__galvariaApplyProductChainsPalette(initialRise, initialFall);\n"
                + "})();";
        }

        /// <summary>
        /// Reads the brushes at call time, so running its script after a palette change pushes the
        /// new colours into a page that already ran the navigation script.
        /// </summary>
        internal static string BuildCurrentPaletteApplyScript()
        {
            return BuildPaletteApplyScript(
                ResolveCssRgb("Brush.DataRise"),
                ResolveCssRgb("Brush.DataFall"));
        }

        /// <summary>
        /// Any theme other than white, including null, maps to dark, so WHITE gives white and light
        /// gives dark. The page's own theme handler runs before the palette is reapplied.
        /// </summary>
        internal static string BuildThemeAndPaletteApplyScript(string theme)
        {
            string normalized = string.Equals(theme, "white", StringComparison.OrdinalIgnoreCase)
                ? "white"
                : "dark";
            return "if (typeof window.handleThemeColorChanged === 'function') { window.handleThemeColorChanged('"
                + normalized + "'); }\n" + BuildCurrentPaletteApplyScript();
        }

        /// <summary>
        /// The page-side function rejects any value not shaped like #RRGGBB, so an empty colour
        /// from ResolveCssRgb leaves the fills untouched.
        /// </summary>
        internal static string BuildPaletteApplyScript(string riseColor, string fallColor)
        {
            return "if (typeof window.__galvariaApplyProductChainsPalette === 'function') { window.__galvariaApplyProductChainsPalette('"
                + riseColor + "', '" + fallColor + "'); }";
        }

        /// <summary>
        /// Looks up the key in application resources first; that result counts only when it is a
        /// non-null SolidColorBrush. Otherwise the theme brush table is tried, and an empty string
        /// is returned if neither yields a solid colour brush.
        /// </summary>
        private static string ResolveCssRgb(string brushKey)
        {
            SolidColorBrush brush;
            if (ResourceMap.TryFindResourceQuiet(brushKey, out brush) && brush != null)
            {
                return ToCssRgb(brush.Color);
            }

            ISolidColorBrush fallback = Themes.Brushes[brushKey] as ISolidColorBrush;
            if (fallback != null)
            {
                return ToCssRgb(fallback.Color);
            }

            return string.Empty;
        }

        private static string ToCssRgb(Color color)
        {
            // Alpha is dropped and each channel prints as two uppercase hex digits, so R=229,
            // G=57, B=53 gives #E53935. The page lowercases both sides before comparing.
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }
    }
}

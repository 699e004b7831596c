/*
 * Seeds the host theme palette into allowed pages at document start, so the root element is
 * painted before the page's own scripts run. The C# side serializes the current palette, or only
 * the theme id and color scheme when the palette is unavailable, and passes it with a platform tag
 * into the script. The script writes data attributes, color-scheme and --galvaria-* custom
 * properties on the root element. It also keeps the palette in sessionStorage and in
 * window.__galvariaBridgeBootstrap. Later palettes arrive through the
 * galvaria-theme-palette-changed event and are applied unless their revision is lower.
 */
namespace GalvaRia.CompositeControl;

/// <summary>在业务脚本加载前提供配色种子，避免暗色在线财务页先闪白。</summary>
/// <remarks>可信范围由调用方决定；当前配色不可用时，只以主题标识与明暗方案作为种子。</remarks>
internal sealed class GalvaRiaWebThemePalettePatch(Func<Uri?, bool> isAllowed) : CalreVioWebPagePatch
{
    public string Name => "host.theme-palette";
    /// <summary>
    /// Which URLs qualify is left to the isAllowed delegate; a null URI is rejected before the
    /// delegate is called.
    /// </summary>
    public bool Matches(Uri? uri) => uri != null && isAllowed(uri);

    public string BuildDocumentStartScript()
    {
        string seed;
        try
        {
            // Only InvalidOperationException is handled; any other exception propagates to the
            // caller. A null serializer result gives "{}", whose missing colorScheme makes the
            // script's apply step return, so nothing is painted.
            seed = GalvaRia.Util.JsonHelper.SerializeObjectByModel(GalvaRiaWebThemePaletteProtocol.GetCurrent()) ?? "{}";
        }
        catch (InvalidOperationException exception)
        {
            GalvaRia.Logging.LogHelper.Quote.LogWarn("[WebThemePalette] 首帧配色不可用：" + exception.Message);
            // This seed has no revision, so a stored palette never wins the revision comparison
            // against it. It also has no colors, so only the scheme, color-scheme and platform
            // values are set.
            var theme = GalvaRiaWebThemeProtocol.GetCurrent();
            seed = GalvaRia.Util.JsonHelper.SerializeObjectByModel(
                new { themeId = theme.ThemeId, colorScheme = theme.ColorScheme }) ?? "{}";
        }
        // Becomes the root element's data-platform value and is also copied into the bridge
        // bootstrap object.
        var platform = OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsWindows() ? "windows" : "other";
        // The script runs only in the top frame, once per window. A palette saved in
        // sessionStorage wins only with a strictly higher safe-integer revision. Color keys become
        // kebab-case custom properties, e.g. surfacePrimary becomes --galvaria-surface-primary. If
        // documentElement does not exist yet, an observer repaints until it does.
        return $$"""
            (function (seed, platform) {
              if (window !== window.top || window.__galvariaThemePaletteBootstrapInstalled) return;
              window.__galvariaThemePaletteBootstrapInstalled = true;
              const storageKey = 'galvaria-theme-palette';
              let current = seed;
              try {
                const saved = JSON.parse(sessionStorage.getItem(storageKey) || 'null');
                if (saved && Number.isSafeInteger(saved.revision) && saved.revision > seed.revision) current = saved;
              } catch (_) {}
              function paint() {
                const root = document.documentElement;
                if (!root) return false;
                root.dataset.platform = platform;
                root.dataset.scheme = current.colorScheme;
                root.style.colorScheme = current.colorScheme;
                const colors = current.colors || {};
                for (const [key, value] of Object.entries(colors)) {
                  if (typeof value === 'string' && CSS.supports('color', value)) {
                    root.style.setProperty('--galvaria-' + key.replace(/[A-Z]/g, c => '-' + c.toLowerCase()), value);
                  }
                }
                // 在线财务页的 theme-pending 使用 !important 透明底，首帧仍需明确露出宿主配色。
                if (CSS.supports('color', colors.surfacePrimary)) root.style.setProperty('background-color', colors.surfacePrimary, 'important');
                return true;
              }
              function apply(palette) {
                if (!palette || !['dark', 'light'].includes(palette.colorScheme)) return;
                if (Number.isSafeInteger(current.revision) && palette.revision < current.revision) return;
                current = palette;
                const bootstrap = window.__galvariaBridgeBootstrap || {};
                bootstrap.themePalette = palette;
                bootstrap.platform = platform;
                window.__galvariaBridgeBootstrap = bootstrap;
                try { sessionStorage.setItem(storageKey, JSON.stringify(palette)); } catch (_) {}
                paint();
              }
              apply(current);
              if (!document.documentElement) {
                const observer = new MutationObserver(() => { if (paint()) observer.disconnect(); });
                observer.observe(document, { childList: true, subtree: true });
              }
              window.addEventListener('galvaria-theme-palette-changed', event => apply(event.detail));
            })({{seed}}, '{{platform}}');
            """;
    }
}

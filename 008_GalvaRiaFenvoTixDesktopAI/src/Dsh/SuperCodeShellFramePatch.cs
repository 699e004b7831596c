/*
 * A web page patch that injects a script setting two CSS custom properties, for the shell backdrop
 * and outline colors, on the configured page's origin. Matches compares only scheme, host and
 * port, and the same script runs at document start and after navigation completes. The script does
 * nothing inside frames, in windows whose role is not main, or on other origins. If the root
 * element does not exist yet, it applies the colors once DOMContentLoaded fires.
 */
using System.Text.Json;
using Avalonia.Media;
using GalvaRia.CompositeControl;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class SuperCodeShellFramePatch : CalreVioWebPagePatch
{
    readonly System.Uri _page;
    readonly (Color Backdrop, Color Outline) _colors;

    public SuperCodeShellFramePatch(System.Uri page, (Color Backdrop, Color Outline) colors)
    {
        _page = page;
        _colors = colors;
    }

    public string Name => "supercode.shell-frame";

    /// <summary>
    /// A null uri yields null, which never equals the page authority string, so it does not match.
    /// </summary>
    public bool Matches(System.Uri uri) =>
        uri?.GetLeftPart(System.UriPartial.Authority) == _page.GetLeftPart(
            System.UriPartial.Authority);

    public string BuildDocumentStartScript() => BuildNavigationCompletedScript();

    public string BuildNavigationCompletedScript() =>
        $$"""
(() => {
    if (window.top !== window || window.galvariaWindowRole !== 'main' ||
        location.origin !== {{JsonSerializer.Serialize(_page.GetLeftPart(
            System.UriPartial.Authority))}}) return;
    const apply = () => {
        const style = document.documentElement.style;
        style.setProperty('--galvaria-shell-backdrop', '{{CssColor(_colors.Backdrop)}}');
        style.setProperty('--galvaria-shell-outline', '{{CssColor(_colors.Outline)}}');
    };
    if (document.documentElement) apply();
    else document.addEventListener('DOMContentLoaded', apply, { once: true });
})();
""";

    /// <summary>
    /// Alpha is dropped and each channel becomes two lowercase hex digits; for example R=255,
    /// G=128, B=0 gives #ff8000.
    /// </summary>
    static string CssColor(Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";
}

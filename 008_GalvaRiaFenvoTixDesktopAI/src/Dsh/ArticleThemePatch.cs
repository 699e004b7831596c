using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Tells a loaded article page which colour scheme the app shows, so the page can follow the
/// light or dark theme without a reload.
/// </summary>
internal sealed class ArticleThemePatch(bool dark)
{
    public string BuildNavigationCompletedScript() => $$"""
        (() => {
            const root = document.documentElement;
            if (!root) return false;
            root.style.colorScheme = {{JsonSerializer.Serialize(dark ? "dark" : "light")}};
            root.dataset.theme = {{JsonSerializer.Serialize(dark ? "dark" : "light")}};
            return true;
        })()
        """;
}

/*
 * Describes the current application theme to web pages and builds the script that announces a
 * theme change. GetCurrent reads the theme id and reduces it to a "light" or "dark" color scheme
 * plus a display name. BuildThemeChangedScript serializes that snapshot into a self-invoking
 * script which calls the page's onGalvaRiaThemeChanged callback if one is defined and dispatches a
 * galvaria-theme-changed DOM event whose detail is the snapshot.
 */
using System.Text.Json.Serialization;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

internal static class GalvaRiaWebThemeProtocol
{
    public const string GetThemeMethod = "GalvaRia.getTheme";
    public const string ThemeChangedTraceMethod = "GalvaRia.themeChanged";
    public const string ThemeChangedEventName = "galvaria-theme-changed";

    public static GalvaRiaWebThemeSnapshot GetCurrent()
    {
        var themeId = ThemeManager.Current.CurrentThemeId;
        var isLight = ThemeNameIds.IsLightTheme(themeId);
        // Any theme not recognized as light is reported as dark, along with its matching display
        // name.
        return new GalvaRiaWebThemeSnapshot(themeId, isLight ? "light" : "dark", isLight ? "白色风格" : "黑色风格");
    }

    public static string BuildThemeChangedScript(GalvaRiaWebThemeSnapshot snapshot)
    {
        // If serialization yields null, the page still receives an empty object rather than a
        // script error.
        var payload = JsonHelper.SerializeObjectByModel(snapshot) ?? "{}";
        // The payload is passed as a JS object literal. Each notification path has its own try
        // block, so a throwing page callback does not stop the DOM event. Warnings are suppressed
        // only when the page sets __galvariaDiagEnabled to false.
        return $$"""
                 (function (theme) {
                   function warn(error) {
                     if (window.__galvariaDiagEnabled !== false && window.console && typeof window.console.warn === 'function') {
                       window.console.warn('[GalvaRiaTheme] notify failed', error);
                     }
                   }
                   try {
                     if (typeof window.onGalvaRiaThemeChanged === 'function') {
                       window.onGalvaRiaThemeChanged(theme);
                     }
                   } catch (error) {
                     warn(error);
                   }
                   try {
                     if (typeof window.dispatchEvent === 'function' && typeof window.CustomEvent === 'function') {
                       window.dispatchEvent(new CustomEvent('{{ThemeChangedEventName}}', { detail: theme }));
                     }
                   } catch (error) {
                     warn(error);
                   }
                 })({{payload}});
                 """;
    }
}

/// <summary>
/// The property attributes fix the JSON keys that page scripts read as themeId, colorScheme and
/// skinName, whatever the C# names are.
/// </summary>
internal sealed record GalvaRiaWebThemeSnapshot(
    [property: JsonPropertyName("themeId")] string ThemeId,
    [property: JsonPropertyName("colorScheme")] string ColorScheme,
    [property: JsonPropertyName("skinName")] string SkinName);

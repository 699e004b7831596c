/*
 * Turns the current theme id into a snapshot with a colour scheme of light or dark and a matching
 * skin name. It also builds a script that pushes such a snapshot to a page through
 * window.onGalvaRiaThemeChanged and a galvaria-theme-changed CustomEvent. The AI F10 page patch
 * listens for that event and reads detail.colorScheme. The palette protocol takes its theme fields
 * from GetCurrent here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// GalvaRia 网页主题协议。
/// </summary>
internal static class GalvaRiaWebThemeProtocol
{
    /// <summary>
    /// 获取当前主题快照的方法。
    /// </summary>
    public const string GetThemeMethod = "GalvaRia.getTheme";

    /// <summary>
    /// 主题变化轨迹方法名。
    /// </summary>
    public const string ThemeChangedTraceMethod = "GalvaRia.themeChanged";

    /// <summary>
    /// 主题变化回调事件名。
    /// </summary>
    public const string ThemeChangedEventName = "galvaria-theme-changed";

    /// <summary>
    /// 获取当前网页主题快照。
    /// </summary>
    public static GalvaRiaWebThemeSnapshot GetCurrent()
    {
        var themeId = ThemeManager.Current.CurrentThemeId;
        // Any id that IsLightTheme rejects is reported as dark, with the dark skin name.
        var isLight = ThemeNameIds.IsLightTheme( themeId );
        return new GalvaRiaWebThemeSnapshot(
            themeId,
            isLight ? "light" : "dark",
            isLight ? "白色风格" : "黑色风格"
        );
    }

    /// <summary>
    /// 生成主题变化回调脚本。
    /// </summary>
    public static string BuildThemeChangedScript( GalvaRiaWebThemeSnapshot snapshot )
    {
        // A null serialization result becomes an empty object, so the page then receives a theme
        // without a colorScheme.
        var json = JsonHelper.SerializeObjectByModel( snapshot ) ?? "{}";
        // Unlike the palette script, failures are written to the console unless
        // window.__galvariaDiagEnabled is explicitly false.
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
})({{json}});
""";
    }
}

/// <summary>
/// 网页主题快照。
/// </summary>
internal sealed record GalvaRiaWebThemeSnapshot(
    [property: JsonPropertyName( "themeId" )] string ThemeId,
    [property: JsonPropertyName( "colorScheme" )] string ColorScheme,
    [property: JsonPropertyName( "skinName" )] string SkinName
)
{
}

/*
 * Builds a snapshot of named CSS colours read from the application's brush resources, together
 * with the theme id, colour scheme and skin name from GalvaRiaWebThemeProtocol. It also builds a
 * script that hands a snapshot to the page. GetCurrent must run on the UI thread. It caches the
 * last snapshot in static state and returns that same instance when nothing has changed, so the
 * revision number only rises when the theme or a colour really differs. The delivery script calls
 * a global callback and then dispatches a CustomEvent, and it drops any error silently.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

/// <summary>
/// GalvaRia web theme palette protocol.
/// </summary>
internal static class GalvaRiaWebThemePaletteProtocol
{
    /// <summary>
    /// Gets the palette snapshot method.
    /// </summary>
    public const string GetPaletteMethod = "GalvaRia.getThemePalette";

    /// <summary>
    /// Gets the palette change trace method name.
    /// </summary>
    public const string PaletteChangedTraceMethod = "GalvaRia.themePaletteChanged";

    /// <summary>
    /// Gets the palette change callback event name.
    /// </summary>
    public const string PaletteChangedEventName = "galvaria-theme-palette-changed";

    /// <summary>
    /// Each pair maps a key in the snapshot's colors to a brush resource key. Several keys may
    /// share one resource; for example, scrollbarThumb and textTertiary both read
    /// Brush.TextTertiary. The keys must stay distinct because GetCurrent adds them with Add.
    /// </summary>
    private static readonly (string Key, string Resource)[] ColorBindings =
    [
        ( "surfacePrimary", "Brush.SurfacePrimary" ),
        ( "surfaceSecondary", "Brush.SurfaceSecondary" ),
        ( "surfaceTertiary", "Brush.SurfaceTertiary" ),
        ( "surfaceHover", "Brush.SurfaceHover" ),
        ( "surfaceActive", "Brush.SurfaceActive" ),
        ( "textPrimary", "Brush.TextPrimary" ),
        ( "textSecondary", "Brush.TextSecondary" ),
        ( "textTertiary", "Brush.TextTertiary" ),
        ( "textDisabled", "Brush.TextDisable" ),
        ( "textOnColor", "Brush.TextOnColor" ),
        ( "textBrand", "Brush.TextBrand" ),
        ( "textBrandEmphasis", "Brush.TextBrandEmphasis" ),
        ( "border", "Brush.Border12" ),
        ( "divider", "Brush.Divider08" ),
        ( "focusRing", "Brush.Interactive.FocusRing" ),
        ( "brandPrimary", "Brush.BrandPrimary" ),
        ( "buttonPrimary", "Brush.SurfaceButtonBrand" ),
        ( "buttonPrimaryPressed", "Brush.SurfaceButtonBrandActive" ),
        ( "buttonPrimaryDisabled", "Brush.SurfaceButtonBrandDisable" ),
        ( "statusSuccess", "Brush.StatusSuccess100" ),
        ( "statusWarning", "Brush.StatusWarning100" ),
        ( "statusError", "Brush.StatusError100" ),
        ( "statusInfo", "Brush.StatusInfo100" ),
        ( "dataRise", "Brush.DataRise" ),
        ( "dataFall", "Brush.DataFall" ),
        ( "dataUnchanged", "Brush.DataUnchanged" ),
        ( "chartLine", "Brush.DataTrendLine" ),
        ( "chartGrid", "Brush.Divider04" ),
        ( "chartCrosshair", "Brush.VisualizationCross" ),
        ( "chartTooltip", "Brush.SurfaceInverse" ),
        ( "chartTooltipText", "Brush.TextInverse" ),
        ( "scrollbarThumb", "Brush.TextTertiary" ),
        ( "scrollbarThumbHover", "Brush.TextSecondary" ),
    ];
    /// <summary>
    /// Holds no lock, so it is read and written only behind the UI-thread check in GetCurrent.
    /// </summary>
    private static GalvaRiaWebThemePaletteSnapshot? _lastSnapshot;
    /// <summary>
    /// Pre-incremented before use, so the first snapshot built has revision 1.
    /// </summary>
    private static long _revision;

    /// <summary>
    /// Gets the current abstract palette snapshot.
    /// </summary>
    public static GalvaRiaWebThemePaletteSnapshot GetCurrent()
    {
        // Throws when called off the UI thread, which keeps both the resource lookups and the
        // static cache on one thread.
        Dispatcher.UIThread.VerifyAccess();

        var theme = GalvaRiaWebThemeProtocol.GetCurrent();
        var colors = new Dictionary<string, string>( StringComparer.Ordinal );
        foreach ( var (key, resource) in ColorBindings )
        {
            // A missing resource or a null brush aborts the whole call with the resource name, so
            // no partial palette is ever returned.
            if ( !ResourceMap.TryFindResourceQuiet<ISolidColorBrush>( resource, out var brush ) || brush is null )
            {
                throw new InvalidOperationException( $"网页配色资源不可用：{resource}" );
            }

            colors.Add( key, ToCssColor( brush ) );
        }

        // Every field except Revision is compared. An unchanged palette therefore keeps its
        // earlier revision, which lets the page skip duplicate updates.
        if ( _lastSnapshot is { } previous
            && previous.ThemeId == theme.ThemeId
            && previous.ColorScheme == theme.ColorScheme
            && previous.SkinName == theme.SkinName
            && AreColorsEqual( previous.Colors, colors ) )
        {
            return previous;
        }

        // The local dictionary is wrapped rather than copied; it is not used anywhere else
        // afterwards.
        _lastSnapshot = new GalvaRiaWebThemePaletteSnapshot(
            theme.ThemeId,
            theme.ColorScheme,
            theme.SkinName,
            ++_revision,
            new ReadOnlyDictionary<string, string>( colors )
        );
        return _lastSnapshot;
    }

    /// <summary>
    /// Converts an Avalonia solid brush to a CSS color.
    /// </summary>
    internal static string ToCssColor( ISolidColorBrush brush )
    {
        var color = brush.Color;
        // Effective alpha combines the colour's own alpha with the brush opacity. For example, A =
        // 128 and Opacity = 0.5 give 128 / 255 × 0.5 ≈ 0.250980, which the format below writes as
        // 0.25098.
        var alpha = (color.A / 255.0) * brush.Opacity;
        // Invariant culture keeps a dot as the decimal separator, so the CSS stays valid in every
        // locale. An opaque red brush with opacity 1 yields rgba(255, 0, 0, 1).
        return string.Create(
            CultureInfo.InvariantCulture,
            $"rgba({color.R}, {color.G}, {color.B}, {alpha:0.######})"
        );
    }

    private static bool AreColorsEqual( IReadOnlyDictionary<string, string> previous, Dictionary<string, string> current )
    {
        // Equal counts plus a match for every key of current mean both dictionaries hold exactly
        // the same keys and values.
        if ( previous.Count != current.Count )
        {
            return false;
        }

        foreach ( var (key, value) in current )
        {
            if ( !previous.TryGetValue( key, out var previousValue ) || previousValue != value )
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the palette change callback script.
    /// </summary>
    public static string BuildChangedScript( GalvaRiaWebThemePaletteSnapshot snapshot )
    {
        // If serialization returns null, an empty object is sent in its place.
        var json = JsonHelper.SerializeObjectByModel( snapshot ) ?? "{}";
        // The double-dollar raw string leaves single braces as JavaScript and interpolates only
        // the doubled ones. The JSON is embedded as a literal argument. The callback and the event
        // each run in their own try, so a failing callback does not stop the event.
        return $$"""
(function (palette) {
  try {
    if (typeof window.onGalvaRiaThemePaletteChanged === 'function') {
      window.onGalvaRiaThemePaletteChanged(palette);
    }
  } catch (_) {}
  try {
    if (typeof window.dispatchEvent === 'function' && typeof window.CustomEvent === 'function') {
      window.dispatchEvent(new CustomEvent('{{PaletteChangedEventName}}', { detail: palette }));
    }
  } catch (_) {}
})({{json}});
""";
    }
}

/// <summary>
/// Abstract GalvaRia web theme color snapshot.
/// </summary>
internal sealed record GalvaRiaWebThemePaletteSnapshot(
    [property: JsonPropertyName("themeId")] string ThemeId,
    [property: JsonPropertyName("colorScheme")] string ColorScheme,
    [property: JsonPropertyName("skinName")] string SkinName,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("colors")] IReadOnlyDictionary<string, string> Colors
)
{
}

using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace GalvaRia.UI;

public interface IThemeManager
{
    /// <summary>
    /// Three separate events let listeners react only to theme, font or token changes.
    /// </summary>
    event EventHandler? ThemeChanged;
    event EventHandler? FontChanged;
    event EventHandler? TokenChanged;

    string CurrentThemeId { get; }
    FontFamily CurrentFontFamily { get; }
    string CurrentFontFamilyValue { get; }
    /// <summary>
    /// A second font family is tracked separately from the main font and set by its own method.
    /// </summary>
    FontFamily CurrentJALSAVANJinRongTiFontFamily { get; }
    string CurrentJALSAVANJinRongTiFontFamilyValue { get; }
    /// <summary>
    /// A multiplier applied to the GlobalFont base sizes.
    /// </summary>
    double FontScale { get; }

    IReadOnlyCollection<ThemeDefinition> RegisteredThemes { get; }

    /// <summary>
    /// Dispose the returned handle to end deferral; batch several changes inside it.
    /// </summary>
    IDisposable DeferNotifications();
    void Initialize(Application application, string defaultThemeId = "ThemeDark");
    /// <summary>
    /// The boolean results report whether the theme registry changed.
    /// </summary>
    bool RegisterTheme(ThemeDefinition definition);
    bool RemoveTheme(string themeId);
    bool SetTheme(string themeId);
    void SetFontFamily(string fontFamily);
    void SetJALSAVANJinRongTiFontFamily(string fontFamily);
    void SetFontScale(double scale);
    /// <summary>
    /// Token overrides are keyed by resource key and undone with RemoveTokenOverride.
    /// </summary>
    void SetMetricToken(string resourceKey, double value);
    void SetFontFamilyToken(string resourceKey, string fontFamily);
    void SetStringToken(string resourceKey, string value);
    bool RemoveTokenOverride(string resourceKey);
    /// <summary>
    /// The brush key is optional and is removed alongside when passed to RemoveColorTokenOverride.
    /// </summary>
    void SetColorToken(string colorResourceKey, Color color, string? brushResourceKey = null);
    bool RemoveColorTokenOverride(string colorResourceKey, string? brushResourceKey = null);

    /// <summary>
    /// Overrides a named GlobalFont base size (the CSS <c>--text-*-base</c> token, not yet multiplied by
    /// <see cref="FontScale"/>) and re-fires <see cref="FontChanged"/>. Ignored for an unknown <paramref name="fontKey"/>.
    /// </summary>
    void SetBaseFontSize(string fontKey, double size);

    /// <summary>
    /// Restores one GlobalFont base size to its built-in default and re-fires <see cref="FontChanged"/>. Ignores an unknown
    /// <paramref name="fontKey"/>. See <see cref="ResetBaseFontSizes"/> to restore the whole set at once.
    /// </summary>
    void ResetBaseFontSize(string fontKey);

    /// <summary>
    /// Restores every GlobalFont base size to its built-in default and re-fires <see cref="FontChanged"/> once,
    /// so a host can revert any prior <see cref="SetBaseFontSize"/> before applying a saved state.
    /// </summary>
    void ResetBaseFontSizes();

    /// <summary>
    /// Takes the Application so the manager can reorder its resource dictionaries.
    /// </summary>
    void EnsureManagedResourcePriority(Application application);
}

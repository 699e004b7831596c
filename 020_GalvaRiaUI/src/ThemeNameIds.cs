/*
 * Names the theme identifiers as string constants and classifies which of them count as light
 * themes.
 */
using System;

namespace GalvaRia.UI;

public class ThemeNameIds
{
    public const string ThemeClassic = "ThemeClassic";
    public const string ThemeLight = "ThemeLight";
    public const string ThemeSkyBlue = "ThemeSkyBlue";
    public const string ThemeDark = "ThemeDark";
    public const string ThemeFresh = "ThemeFresh";
    public const string ThemeBlueBlack = "ThemeBlueBlack";
    public const string ThemeTradingGreen = "ThemeTradingGreen";
    public const string ThemeNeutralGray = "ThemeNeutralGray";
    public const string ThemeTest = "ThemeTest";
    /// <summary>
    /// The follow-system aliases are the same strings as ThemeLight and ThemeDark, so a stored
    /// value cannot tell them apart.
    /// </summary>
    public const string FollowSystemLightTheme = ThemeLight;
    public const string FollowSystemDarkTheme = ThemeDark;
    /// <summary>
    /// Comparison is case-insensitive; Classic, Dark, BlueBlack, NeutralGray, Test, null and
    /// unknown ids all return false.
    /// </summary>
    public static bool IsLightTheme(string themeId)
    {
        return string.Equals(themeId, ThemeLight, StringComparison.OrdinalIgnoreCase)
               || string.Equals(themeId, ThemeSkyBlue, StringComparison.OrdinalIgnoreCase)
               || string.Equals(themeId, ThemeFresh, StringComparison.OrdinalIgnoreCase)
               || string.Equals(themeId, ThemeTradingGreen, StringComparison.OrdinalIgnoreCase);
    }
}

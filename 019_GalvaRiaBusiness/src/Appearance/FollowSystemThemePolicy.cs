namespace GalvaRia.Business.Appearance;

/// <summary>
/// 「跟随系统」主题解析策略。
/// </summary>
internal static class FollowSystemThemePolicy
{
    /// <summary>
    /// 根据当前系统明暗解析应应用的主题 ID：亮色系统使用 ThemeLight，暗色系统使用 ThemeDark。
    /// </summary>
    public static string Resolve(bool isSystemLight)
        => isSystemLight ? "ThemeLight" : "ThemeDark";

    /// <summary>
    /// 判断系统主题发生变化时是否需要重新应用主题。
    /// 只有开启跟随系统且当前主题 ID 与解析结果不一致时才需要重新应用。
    /// </summary>
    public static bool ShouldReapplyOnSystemChange(bool followSystem, string currentThemeId, bool isSystemLight)
        => followSystem && !string.Equals(currentThemeId, Resolve(isSystemLight), StringComparison.OrdinalIgnoreCase);
}

namespace GalvaRia.CompositeControl.Settings.Sections.General;

/// <summary>
/// 返回风格预览缩略图类型。
/// </summary>
internal enum ThemePreviewKind
{
    /// <summary>
    /// 深色风格。
    /// </summary>
    Dark,

    /// <summary>
    /// 浅色风格。
    /// </summary>
    Light,

    /// <summary>
    /// 跟随系统风格。
    /// </summary>
    FollowSystem
}

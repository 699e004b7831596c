namespace GalvaRia.CompositeControl.Settings.Shell;

/// <summary>
/// 一级设置模块稳定身份。
/// </summary>
public enum SettingsSectionId
{
    /// <summary>
    /// 常规设置。
    /// </summary>
    General,

    /// <summary>
    /// K 线图设置。
    /// </summary>
    Chart,

    /// <summary>
    /// 行情设置。
    /// </summary>
    Quote,

    /// <summary>
    /// 交易设置。
    /// </summary>
    Trade,

    /// <summary>
    /// 组件库。
    /// </summary>
    ComponentLibrary = 5
}

namespace GalvaRia.CompositeControl;

/// <summary>
/// 浏览器子窗口的统一标题栏样式。标准窗口用于常规网页容器；对话窗口使用树列表新窗口
/// 同款的圆形关闭按钮，用于颜色或对象选择等临时操作。
/// </summary>
public enum GalvaRiaBrowserWindowChromeStyle
{
    /// <summary>
    /// Standard is first, so an unset value gets the regular title bar.
    /// </summary>
    Standard,
    Dialog,
}

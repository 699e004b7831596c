namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// Default is zero, so an unset mode creates the origin tab.
/// </summary>
public enum WorkbenchInitializationMode
{
    /// <summary>
    /// 默认初始化：创建原点标签页
    /// </summary>
    Default,

    /// <summary>
    /// 自定义初始化：使用传入的布局
    /// </summary>
    Custom
}

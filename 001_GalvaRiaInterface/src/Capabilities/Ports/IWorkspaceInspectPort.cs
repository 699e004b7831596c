using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 工作空间检视端口：用于工具检视当前布局、组件附属状态与工作空间截图。
/// </summary>
public interface IWorkspaceInspectPort
{
    /// <summary>
    /// 读取当前工作空间布局的 JSON 表示。
    /// </summary>
    [LlmTool(Description = "Read the current workspace layout JSON.")]
    string GetCurrentLayoutJson();

    /// <summary>
    /// 读取当前已经展示处于激活状态的组件（可见）及其附属属性的 JSON 表示。
    /// </summary>
    [LlmTool(Description = "Read active displayed component state JSON.")]
    string GetDisplayedWidgetStateJson();

    /// <summary>
    /// 读取工作空间当前窗口截图的 JSON 表示（失败时包含错误信息）。
    /// </summary>
    [LlmTool(Description = "Render the workspace window snapshot JSON.")]
    string GetWorkspaceScreenshotJson();
}

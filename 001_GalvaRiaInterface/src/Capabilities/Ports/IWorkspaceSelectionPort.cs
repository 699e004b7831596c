/*
 * Declares selection tools for workspace cells and canvas blocks. It also declares the result
 * records shared by layout operations.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 工作空间选择端口：由 ViewModel 实现，内部端口函数通过该端口驱动当前选择与控件状态；
/// 端口方法返回被选中项的保存 JSON，内部端口函数封装 JSON 后经主人工具统一返回。
/// </summary>
public interface IWorkspaceSelectionPort
{
    [LlmTool(Description = "Select or deselect a cell in the current workspace or a canvas block.", Parameters = [nameof(grid), nameof(row), nameof(column), nameof(selected)])]
    WorkspaceLayoutMutationResult Select(int grid, int row, int column, bool selected);

    [LlmTool(Description = "Read the saved JSON for the currently selected cell or block.")]
    string ReadSelectedCell();

    [LlmTool(Description = "Read the saved JSON for the currently selected title bar.")]
    string ReadSelectedTitleBar();
}

/// <summary>
/// ResultJson is nullable, so a result may carry only Success and Message.
/// </summary>
public sealed record WorkspaceLayoutMutationResult(
    bool Success,
    string Message,
    string? ResultJson);

/// <summary>
/// Each JSON part is nullable and may be absent independently.
/// </summary>
public sealed record WorkspaceLayoutInspectResult(
    string? LayoutJson,
    string? DisplayedWidgetsJson,
    string? ScreenshotJson);

public sealed record WorkspaceSecuritySelectionResult(
    bool Success,
    string Message);

/*
 * This part of the partial layout port marks its mutation methods as LLM tools. Each tool
 * description states when the model may call it. Every method reports its outcome as a
 * WorkspaceLayoutMutationResult, not by throwing.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public partial interface IWorkspaceLayoutPort
{
    /// <summary>
    /// Split, Expand and Merge share one parameter shape: a direction string plus grid, row and
    /// column coordinates. Each description limits use to an explicit user request for that action.
    /// </summary>
    [LlmTool(Description = "Split a cell in the workspace or canvas grid. Use only when the user explicitly asks to divide, split, or rebalance a cell.", Parameters = [nameof(direction), nameof(grid), nameof(row), nameof(column)])]
    WorkspaceLayoutMutationResult Split(string direction, int grid, int row, int column);
    [LlmTool(Description = "Expand a cell in the workspace or canvas grid. Use only when the user explicitly asks to expand or maximize a cell.", Parameters = [nameof(direction), nameof(grid), nameof(row), nameof(column)])]
    WorkspaceLayoutMutationResult Expand(string direction, int grid, int row, int column);
    [LlmTool(Description = "Merge a cell in the workspace or canvas grid. Use only when the user explicitly asks to merge cells.", Parameters = [nameof(direction), nameof(grid), nameof(row), nameof(column)])]
    WorkspaceLayoutMutationResult Merge(string direction, int grid, int row, int column);
    /// <summary>
    /// Parameters are listed with nameof, so the tool's parameter names follow the C# names. The
    /// capitalized Name is therefore exposed as is. Per the description, grid counts cells
    /// row-major from 0, and -1 targets the active cell or canvas.
    /// </summary>
    [LlmTool(Description = "Insert a predefined layout preset into the current workspace, cell, or canvas. Name is required: trend, trade, quote, finance, analysis, sector. Scope is required: workspace, cell, or canvas. grid indexes cells by row-major position starting at 0; use -1 for the active cell or canvas. When targeting an existing cell or canvas, split consumes the cell's existing workspace first and then appends remaining preset widgets rather than replacing the current layout.", Parameters = [nameof(Name), nameof(scope), nameof(grid)])]
    WorkspaceLayoutMutationResult InsertPreset(string Name, string scope, int grid);
}

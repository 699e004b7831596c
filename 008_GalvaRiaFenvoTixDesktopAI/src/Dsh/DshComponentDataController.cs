/*
 * Declares immutable records that carry component identity, layout outcomes, tab-stacking and
 * floating-window-close plans, and component data results.
 */
using GalvaRia.Interface.AI;
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record DshComponentNode(string ComponentId, string WidgetKey, string Name);

internal sealed record DshLayoutOutcome(string Error, string? ComponentName = null);

/// <summary>
/// Page is typed as object, and PanelOrder holds panel Guids while the source and target panels are
/// named by string ids.
/// </summary>
internal sealed record DshComponentTabStackPlan(
    object Page,
    AIWorkspaceWorkbenchLayout Layout,
    IReadOnlyList<Guid> PanelOrder,
    string SourcePanelId,
    string TargetPanelId,
    string TargetCaption,
    IReadOnlyList<string> SourceTabCaptions);

internal sealed record DshFloatingClosePlan(
    DshComponentNode Component,
    object Window,
    IReadOnlyList<object> Tabs,
    IReadOnlyList<string> TabNames);

/// <summary>
/// Only Error has to be given, and every other member defaults to null.
/// </summary>
internal sealed record DshComponentDataResult(string Error, object? Data = null, string? ComponentId = null,
    string? ComponentName = null, string? WidgetKey = null, string? Module = null, JsonElement? DataConfig = null,
    string? DataStatus = null);

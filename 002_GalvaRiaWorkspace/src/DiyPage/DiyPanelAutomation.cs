using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia.Media;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// Phase of a panel's content automation as the host reports it: the phase name with its UI-safe
/// message. Two phases are equal when both name and message match.
/// </summary>
public readonly record struct DiyPanelAutomationBindingPhase(string Name, string Message);

/// <summary>Running state of one automation binding.</summary>
public readonly record struct DiyPanelAutomationRunningState(string AutomationBindingId, DiyPanelAutomationBindingPhase Phase);

/// <summary>
/// Runtime states of the content automation bindings, keyed by binding id. DiyPage hands on each
/// set the host reports; a binding counts as running while its reported state can run.
/// </summary>
public static class DiyPanelAutomation
{
    private static readonly ConcurrentDictionary<string, WorkspaceCompositionBindingRuntimeState> States = new(System.StringComparer.Ordinal);

    public static void ReplaceRuntimeStates(IReadOnlyList<WorkspaceCompositionBindingRuntimeState> states)
    {
        States.Clear();
        foreach (var state in states)
        {
            States[state.AutomationBindingId] = state;
        }
    }

    public static bool TryGetRunningState(string? bindingId, out DiyPanelAutomationRunningState state)
    {
        if (bindingId != null && States.TryGetValue(bindingId, out var runtime) && runtime.CanRun)
        {
            state = new DiyPanelAutomationRunningState(bindingId, new DiyPanelAutomationBindingPhase(runtime.Phase, runtime.Message));
            return true;
        }

        state = default;
        return false;
    }
}

/// <summary>Text shown on the composition status bar for a phase.</summary>
public static class DiyPanelAutomationDisplay
{
    public static string? GetPublicStatusCopy(DiyPanelAutomationBindingPhase phase) => phase.Message;
}

/// <summary>Colours of the composition status bar while automation runs, from the current theme.</summary>
public sealed record DiyPanelAutomationPresentationTheme(string Tone, IBrush? BackgroundBrush)
{
    public static DiyPanelAutomationPresentationTheme Resolve() =>
        new("Brush.TextSecondary", ResourceMap.TryFindResourceQuiet<IBrush>("Brush.SurfaceSecondary", out var brush) ? brush : null);
}

/// <summary>Sets a control's text colour from a brush key (its tone).</summary>
internal static class FxControlExtension
{
    public static void SetTone(FxTextBlock textBlock, string tone) => TextBlockExtension.SetForegroundKey(textBlock, tone);
}

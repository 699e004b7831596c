/* 职责：保存 DSH AI 面板的不可变状态，并校验、提交状态变更。
   边界：只处理 DSH 状态，不碰窗口句柄；布局标识取值为 split、ai-expanded 与 native-expanded，停靠侧默认为左侧。*/
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// DockSide defaults to "left"; with default record equality, two states with the same values
/// compare equal, which the no-op check in ObserveShell relies on.
/// </summary>
internal sealed record DshPanelState(string Layout, double SidebarWidthDip, long Revision, DshPanelSidebar HistorySidebar, bool AiContentVisible, bool WorkspaceCopilotVisible = false, string DockSide = "left", bool HomeHistoryPeek = false);

internal sealed class DshPanelStateMachine {
    internal sealed record CommitResult(bool Ok, DshPanelState State);
    /// <summary>
    /// The initial state is split layout, zero width, revision 0, AI content visible and copilot
    /// hidden, which passes the checks in ObserveShell.
    /// </summary>
    internal DshPanelState Current { get; private set; } = new("split", 0d, 0L, new DshPanelSidebar(false), true, false);

    internal CommitResult ObserveShell(Func<DshPanelState, DshPanelState> update) {
        // Revision is reset to the current value, so the callback cannot change it, and the
        // equality check below ignores any revision it set.
        var proposed = update(Current) with { Revision = Current.Revision };
        var dimensionsValid = proposed.Layout is "split" or "ai-expanded" or "native-expanded" && double.IsFinite(proposed.SidebarWidthDip) && proposed.SidebarWidthDip is >= 0d and <= 8192d;
        // AI content must be visible exactly when the layout is not native-expanded, and the
        // copilot only in ai-expanded; for example, native-expanded with AiContentVisible true
        // throws.
        var visibilityValid = proposed.AiContentVisible == (proposed.Layout != "native-expanded") && (!proposed.WorkspaceCopilotVisible || proposed.Layout == "ai-expanded");
        if (!dimensionsValid || !visibilityValid) throw new ArgumentException("Invalid DSH panel state.", nameof(update));
        // An unchanged state counts as success without bumping the revision.
        if (proposed == Current) return new CommitResult(true, Current);
        // Once the revision reaches this ceiling, changes are refused with Ok false and the state
        // is kept.
        if (Current.Revision == 9007199254740991L) return new CommitResult(false, Current);
        Current = proposed with { Revision = Current.Revision + 1 };
        return new CommitResult(true, Current);
    }

    /// <summary>
    /// Maps camelCase mode names to the hyphenated layout ids that ObserveShell accepts; any other
    /// input throws.
    /// </summary>
    internal static string MapMode(string mode) => mode switch {
        "split" => "split", "aiExpanded" => "ai-expanded", "nativeExpanded" => "native-expanded", _ => throw new ArgumentException("Invalid layout mode.", nameof(mode))
    };
}

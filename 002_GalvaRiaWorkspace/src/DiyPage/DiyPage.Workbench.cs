/*
 * Manages the default workbench tab of the DIY page and the page's reaction to entering and
 * leaving the visual tree. UpdateFixedTabComponentContent validates incoming web-component props
 * and stores them. It then rebuilds only the panels whose active tab shows a changed component.
 * TryReplaceWorkbenchLayout swaps the workbench tab's layout for a system template with layout
 * saving deferred, and rolls back to a captured snapshot if any step fails. Both public operations
 * first confirm that the workbench target still matches the caller's workspace page id, so a stale
 * caller gets an error instead of editing a different page.
 */
using GalvaRia.Interface.DiyPage;
using Avalonia;
using Avalonia.Controls;
using System.Linq;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Model;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.AI;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.Business;
using GalvaRia.UI;
using System.Text.Json;
using System.Text.Json.Serialization;
using DiyLayoutPersistenceTab = GalvaRia.Workspace.DiyPage.DiyLayoutPersistenceService.PersistenceTab;

namespace GalvaRia.Workspace.DiyPage;

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost, IDisposable
{
    /// <summary>
    /// 按当前默认工作台里的 Web 组件键刷新展示参数。
    /// </summary>
    public int UpdateFixedTabComponentContent(Guid workspacePageId, IReadOnlyDictionary<string, string> components)
    {
        var target = DefaultWorkbenchTab;
        // A stale or missing target throws here, while an empty or unmatched request further down
        // just returns 0.
        if (!HasWorkbenchPolicy || target == null || target.WorkspacePageId != workspacePageId)
            throw new InvalidOperationException("工作页目标已变化，请重新绑定工作台。");
        // Empty input returns 0 before validation, so nothing is stored and no panel is touched.
        if (components.Count == 0)
            return 0;

        foreach (var component in components)
        {
            // Every component is validated before any state changes, so one invalid entry aborts
            // the whole batch with no partial update. If no validator is configured, the
            // null-conditional call yields null and the entry passes.
            var message = _options.ValidateWorkbenchComponent?.Invoke(new DiyPanelTabEntry(string.Empty, component.Key)
            {
                ContentKind = DiyPanelContentKind.WebComponent,
                WebComponentKey = component.Key,
                WebComponentPropsJson = component.Value
            });
            if (!string.IsNullOrWhiteSpace(message))
                throw new ArgumentException(message);
        }

        var bindings = new List<(DiyLayoutNode Node, DiyPanelTabEntry Tab)>();
        // Only the active tab of each container is matched; a hidden tab with a requested key is
        // ignored. The same key in two containers produces two bindings.
        foreach (var node in target.Root.EnumerateContainers())
        {
            var activeTab = GetActiveTab(node);
            var key = activeTab?.WebComponentKey;
            if (key != null && components.ContainsKey(key))
                bindings.Add((node, activeTab!));
        }
        if (bindings.Count == 0)
            return 0;

        // The changed set must be computed before the stored props are overwritten below, or every
        // comparison would see equal values. Example: stored "{\"a\":1}", incoming "{\"a\":2}"
        // puts the key in the set. A key never stored reads as null and differs from any non-null
        // value.
        var changed = bindings
            .Where(item => _fixedTabComponentDisplayProps.GetValueOrDefault(item.Tab.WebComponentKey) != components[item.Tab.WebComponentKey])
            .Select(item => item.Tab.WebComponentKey)
            .ToHashSet(StringComparer.Ordinal);
        // Props are stored for every binding, including unchanged ones.
        foreach (var binding in bindings) _fixedTabComponentDisplayProps[binding.Tab.WebComponentKey] = components[binding.Tab.WebComponentKey];
        if (changed.Count == 0)
            return 0;

        var refreshed = 0;
        foreach (var binding in bindings)
        {
            var node = binding.Node;
            var tab = binding.Tab;
            // The count is per panel, so two containers showing the same changed key add 2.
            if (!changed.Contains(tab.WebComponentKey)) continue;
            // The cached widget is disposed first so that RefreshPanel builds a new one with the
            // new props instead of reusing the old instance.
            DisposeCachedWidget(node);
            // 修改参数后必须重建组件。
            if (RefreshPanel(node, false, true)) refreshed++;
        }
        return refreshed;
    }

    public bool TryReplaceWorkbenchLayout(Guid workspacePageId, string expectedLayoutHash, out string message)
    {
        var target = DefaultWorkbenchTab;
        // The layout hash acts as an optimistic concurrency check: the caller passes the hash of
        // the layout it inspected, and any edit since then makes the hashes differ and rejects the
        // call.
        if (!HasWorkbenchPolicy ||
            WorkbenchPolicy == null ||
            target == null ||
            target.WorkspacePageId != workspacePageId ||
            !string.Equals(ComputeWorkbenchLayoutHash(target.Root), expectedLayoutHash, StringComparison.Ordinal))
        {
            message = "工作台布局已变化，请重新检查后重试。";
            return false;
        }

        // 替换期间推迟组合布局保存，失败时回滚到原布局。
        if (!_templateService.TryGetTemplate(
                WorkbenchPolicy.WorkbenchTemplateName,
                DiyPageTemplateCategory.System,
                out var template,
                false) || template == null)
        {
            message = "工作台系统模板不存在。";
            return false;
        }

        // Captures everything the rollback in the catch block needs to restore the tab and
        // selection.
        var previousRoot = target.Root;
        var previousName = target.Name;
        var previousTemplateName = target.BoundTemplateName;
        var previousTemplateSource = target.BoundTemplateSource;
        var previousIndex = _tabControl.SelectedIndex;
        var previousInitializationConsumed = target.WorkbenchInitializationConsumed;
        // The earlier defer flag is kept and put back in finally rather than forced to false, so
        // an outer caller that was already deferring keeps deferring.
        var previousDefer = _deferCompositionLayoutSave;
        _deferCompositionLayoutSave = true;
        try
        {
            ReplaceWorkbenchLayout(target, template);
            // A failed tab selection is treated like any other failure and triggers the rollback.
            if (!TrySelectTab(target, out _))
                throw new InvalidOperationException("工作台页面切换失败。");
            // Set before saving so the saved layout records it; the catch block restores the
            // captured value.
            target.WorkbenchInitializationConsumed = true;
            if (!TrySaveLayout(out var saveMessage))
                throw new InvalidOperationException(saveMessage);
            message = "已恢复默认工作台。";
            return true;
        }
        catch (Exception ex)
        {
            target.WorkbenchInitializationConsumed = previousInitializationConsumed;
            RollbackCompositionMutation(
                false,
                _tabs.Count,
                target,
                previousRoot,
                previousName,
                previousTemplateName,
                previousTemplateSource,
                previousIndex);
            // The exception is logged, but the caller only receives a generic message through the
            // out parameter.
            LogHelper.Quote.LogError("[DiyPage] Replace workbench layout failed: " + ex);
            message = "默认工作台保存失败，原布局已保留，请重试。";
            return false;
        }
        finally
        {
            _deferCompositionLayoutSave = previousDefer;
        }
    }

    /// <summary>
    /// Writes indented JSON and matches property names without regard to case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions AiLayoutJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Covers only group ids "1" through "9"; any other id has no entry in this table.
    /// </summary>
    private static readonly Dictionary<string, string> GroupBrushKeys = new()
    {
        ["1"] = "Brush.Red1",
        ["2"] = "Brush.Orange1",
        ["3"] = "Brush.Yellow1",
        ["4"] = "Brush.Cyan1",
        ["5"] = "Brush.Cobalt1",
        ["6"] = "Brush.DarkBlue1",
        ["7"] = "Brush.Purple1",
        ["8"] = "Brush.Green1",
        ["9"] = "Brush.Emerald1"
    };

    /// <summary>
    /// Membership is checked ignoring case.
    /// </summary>
    private static readonly HashSet<string> QuoteTitleBlockedWidgetKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        WidgetKeys.OptionTQuote,
        WidgetKeys.TemporaryOptionQuote,
        WidgetKeys.QuoteRangeList,
        WidgetKeys.FutureSecurityList,
        WidgetKeys.FutureQuotationPageLeftItem,
        WidgetKeys.SecurityPaintGridAgent
    };

    private bool ShouldDisplayPanelHeaderQuote(DiyLayoutNode node)
    {
        // Resolving the widget may create it, so this check can have that side effect.
        return ShouldDisplayRuntimeQuoteInHeader(node, ResolveOrCreateWidget(node));
    }

    private void OnTabStripSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        RefreshPageTabStripLayout();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // 重新挂载时取消待执行的内容释放，并补齐当前页的默认标的。
        if (_disposed) return;
        // Cancels a content release scheduled by an earlier detach, so re-attached content is
        // kept.
        _fixedTabContentReleaseGate?.Cancel();
        // Posted instead of run inline, so seeding happens later on the UI thread at background
        // priority.
        Dispatcher.UIThread.Post(EnsureDefaultSecuritySeedsForCurrentTab, DispatcherPriority.Background);
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // 卸载时保存布局，安排内容宿主释放，并取消待执行的默认标的填充。
        if (_disposed) return;
        // The layout is saved before content hosts are scheduled for release and pending seeds are
        // cancelled.
        SaveLayout();
        ScheduleContentHostTabRelease();
        _panelLinkageController.CancelPendingDefaultSecuritySeeds();
    }

    /// <summary>
    /// Holds the persisted tab state for undo, plus an optional callback that restores the root
    /// leading pane width.
    /// </summary>
    private sealed record AiLayoutUndoSnapshot(
        IReadOnlyList<DiyLayoutPersistenceTab> Tabs)
    {
        public Action? RestoreRootLeadingPaneWidth { get; set; }
    }

    private sealed class AiLayoutValidationResult
    {
        public List<string> Errors { get; } = new();
        public List<string> Warnings { get; } = new();
    }

    private sealed class ComboChartWidgetConfig
    {
        /// <summary>
        /// The JSON names are fixed here, independent of the C# property names.
        /// </summary>
        [JsonPropertyName("preferenceScopeId")]
        public string PreferenceScopeId { get; set; } = string.Empty;

        /// <summary>
        /// Left out of the output when it holds the default value, which is null.
        /// </summary>
        [JsonPropertyName("preferenceCopySourceScopeId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? PreferenceCopySourceScopeId { get; set; }

        [JsonPropertyName("doubleClickNavigateToContractEnabled")]
        public bool? DoubleClickNavigateToContractEnabled { get; set; }

        [JsonPropertyName("initialPeriodKey")]
        public string InitialPeriodKey { get; set; } = string.Empty;

        /// <summary>
        /// Left out of the output when null, so an absent list stays distinct from an empty one.
        /// </summary>
        [JsonPropertyName("defaultCandleIndicatorIds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? DefaultCandleIndicatorIds { get; set; }

        [JsonPropertyName("uiState")]
        public WidgetUiStateSnapshot? UiState { get; set; }
    }

    /// <summary>
    /// Keeps the provider together with the exact handler delegates attached to it, so those same
    /// instances can be detached later.
    /// </summary>
    private sealed record PanelHeightRequestBinding(
        IDiyPanelHeightRequestProvider Provider,
        EventHandler<DiyPanelHeightRequestEventArgs> ExpandHandler,
        EventHandler RestoreHandler);

    private sealed record PanelHeightAdjustmentBinding(
        IDiyPanelHeightAdjustmentProvider Provider,
        EventHandler<DiyPanelHeightAdjustmentEventArgs> AdjustHandler);
}

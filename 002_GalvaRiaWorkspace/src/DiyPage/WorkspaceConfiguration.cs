/*
 * Carries the settings a host hands to the DIY workspace: delegates for layout and template paths,
 * dialogs, menus and surfaces, the system templates, and a workbench policy for fixed tabs.
 * WorkspaceWorkbenchPolicy matches tab keys and titles with exact, case-sensitive ordinal
 * comparison. Its LayoutHost is the tab whose key equals DefaultTabKey.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;
using Avalonia.Controls;

namespace GalvaRia.Workspace.DiyPage;

public sealed record WorkspaceConfiguration
{
    public Func<WorkspacePanelContext, IEnumerable<object>>? BuildPanelMenuItems { get; init; }
    public bool PersistWorkspacePageIds { get; init; }
    public Func<WorkspaceCompositionServices>? GetCompositionServices { get; init; }

    public required Func<string, string> GetLayoutPath { get; init; }

    public required Func<string> GetTemplatePath { get; init; }

    public Func<Security>? GetDefaultLinkageSecurity { get; init; }

    public required IReadOnlyList<DiyPageTemplateDefinition> SystemTemplates { get; init; }

    public required Func<Window, string, Func<string, bool>?, System.Threading.Tasks.Task<string?>> RenameAsync { get; init; }

    public required Func<Window, string, Func<string, bool>?, System.Threading.Tasks.Task<string?>> SaveTemplateAsync { get; init; }

    public required Func<Window, System.Threading.Tasks.Task<bool?>> ConfirmDeleteTemplateAsync { get; init; }

    public Action<Control>? ConfigureSurface { get; init; }

    public Func<string, bool>? UseTransparentBrush { get; init; }

    /// <summary>
    /// This is neither required nor initialized, so it stays null unless the host sets it.
    /// </summary>
    public WorkspaceWorkbenchPolicy WorkbenchPolicy { get; init; }

    public WorkspaceFixedTabContentFactory CreateFixedTabContent { get; init; }

    public DiyWebComponentRegistry WebComponents { get; init; }
}

/// <summary>
/// IsAlive and IsVisible are delegates, so each call reports the panel's state at that moment
/// rather than when the record was built.
/// </summary>
public sealed record WorkspacePanelContext(
	string Id,
	string Title,
	Control Widget,
	Func<bool> IsAlive,
	Func<bool> IsVisible);

public sealed record WorkspaceFixedTabDefinition(string Key, string Title, WorkspaceFixedTabKind Kind);

public sealed class WorkspaceWorkbenchPolicy
{
    public required IReadOnlyList<WorkspaceFixedTabDefinition> Tabs { get; init; }

    public TimeSpan ContentReleaseDelay { get; init; } = TimeSpan.FromSeconds(30);

    public required string DefaultTabKey { get; init; }

    public required string WorkbenchTemplateName { get; init; }

    public Func<IReadOnlyList<WorkspacePageCandidate>, Guid?>? SelectExistingPage { get; init; }

    /// <summary>
    /// A null, empty or whitespace key returns null before the scan. With duplicate keys the first
    /// tab in list order wins.
    /// </summary>
    public WorkspaceFixedTabDefinition? Find(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        foreach (var tab in Tabs)
        {
            if (string.Equals(tab.Key, key, StringComparison.Ordinal))
                return tab;
        }

        return null;
    }

    /// <summary>
    /// This is recomputed on every read and is null when DefaultTabKey names no tab in Tabs.
    /// </summary>
    public WorkspaceFixedTabDefinition? LayoutHost => Find(DefaultTabKey);

    /// <summary>
    /// A null title returns false unless some tab's Title is itself null.
    /// </summary>
    public bool IsPresetTitle(string? title)
    {
        foreach (var tab in Tabs)
        {
            if (string.Equals(tab.Title, title, StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}

public sealed record FixedTabSnapshot(
    string Key,
    string Title,
    string? ContentKind,
    bool IsFixed,
    bool IsActive,
    Guid WorkspacePageId);

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Appearance;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Equality compares ResourceKeys by reference, not by its elements.
    /// </summary>
    private sealed record ComponentFontFamilyTarget(
        string DisplayName,
        string Description,
        string PreviewText,
        string PreviewResourceKey,
        string[] ResourceKeys);

    private sealed record WorkspaceNavigationItem(
        string Title,
        string Description,
        string IconKey,
        int Index);

    /// <summary>
    /// Record equality compares these dictionaries by reference, so two snapshots with identical
    /// contents are unequal unless they share the same instances. Each pending override keeps its
    /// colour value and brush key together.
    /// </summary>
    private sealed record WorkbenchSnapshot(
        AppearanceSettingsConfig Config,
        Dictionary<string, string> LocalColorTokenValues,
        Dictionary<string, (string Hex, string? RefKey)> PendingColorOverrides,
        string SelectedPreviewTokenName,
        string SelectedPreviewTokenDescription);

    /// <summary>
    /// Holds the state on both sides of one labelled change.
    /// </summary>
    private sealed record WorkbenchHistoryEntry(
        string Label,
        WorkbenchSnapshot Before,
        WorkbenchSnapshot After);

    private sealed record TokenDiagnosticItem(
        string Level,
        string Title,
        string Detail,
        string AccentKey);

    private sealed partial record ClientImpactItem(
        string Scene,
        string Detail,
        int WorkspaceIndex,
        string IconKey);
}

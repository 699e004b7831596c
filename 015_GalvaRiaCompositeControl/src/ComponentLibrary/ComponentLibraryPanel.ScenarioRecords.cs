/*
 * Declares the data shapes the panel uses: records for interaction token rows, scenario search
 * entries, client page slices, toolbench run results, name/value preview rows, icon size choices
 * and font family choices, plus one class for checklist items. The records compare by value and
 * cannot be changed after construction, while the checklist class compares by reference and has a
 * settable check flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    private sealed partial record ComponentDecisionGuideItem;

    private sealed record InteractionBehaviorTokenItem(
        string Title,
        string Scope,
        string CurrentRule,
        string TokenSuggestion,
        string Risk,
        int WorkspaceIndex,
        string IconKey);

    private sealed record ScenarioSearchItem(
        string Query,
        string Title,
        string Detail,
        string Target,
        int WorkspaceIndex,
        string IconKey);

    private sealed record ClientPageSliceItem(
        string Title,
        string ClientPage,
        string Detail,
        string Evidence,
        string TokenFocus,
        int WorkspaceIndex,
        string IconKey);

    /// <summary>
    /// Uses a class rather than a record, so two items with the same text are still separate
    /// objects, and only the check state can change after construction.
    /// </summary>
    private sealed class GovernanceChecklistItem(string title, string detail, string iconKey, bool isChecked = false)
    {
        public string Title { get; } = title;
        public string Detail { get; } = detail;
        public string IconKey { get; } = iconKey;
        /// <summary>
        /// Starts as false unless the constructor is given true.
        /// </summary>
        public bool IsChecked { get; set; } = isChecked;
    }

    private sealed record ToolbenchRunResult(
        int ExitCode,
        string Output,
        string Error);

    private sealed record PreviewRow(string Name, string Value);

    private sealed record IconPreviewSizeOption(IconSizePattern Pattern, double Size)
    {
        /// <summary>
        /// The cast drops the fraction, so an option with a size of 24.9 shows as "24" after the
        /// pattern name.
        /// </summary>
        public override string ToString()
            => $"{Pattern} = {(int)Size}";
    }

    private sealed partial record ComponentFontFamilyOption(
        string DisplayName,
        string FontFamily,
        bool IsDefault = false,
        bool IsCustom = false);
}

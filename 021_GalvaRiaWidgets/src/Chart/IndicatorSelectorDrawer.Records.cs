/*
 * Declares small immutable records, nested in the indicator selector drawer, that carry per-item,
 * per-section and per-tab data. One record exposes fifteen values through an explicit Deconstruct
 * so callers can unpack it by position. The others pair section states with header controls or
 * vertical offsets, tab enums with display titles, and item actions with an icon key, tooltip and
 * enabled flag. As records, they compare field by field, though list-typed fields compare by
 * reference.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Model.Indicator;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer : Grid
{
    internal sealed partial record IndicatorSelectorItemState : IIndicatorOrderingItem
    {
        /// <summary>
        /// The out parameters follow a fixed order that positional patterns and tuple
        /// deconstruction bind against, so reordering them would silently swap values of the same
        /// type, such as the several bool flags.
        /// </summary>
        public void Deconstruct(
            out string IndicatorId,
            out string DisplayName,
            out bool IsMain,
            out bool IsActive,
            out bool CanOpenSettings,
            out bool IsSelectable,
            out string StatusLabel,
            out IndicatorCatalogSource Source,
            out IReadOnlyList<IndicatorItemActionState> Actions,
            out bool IsCloudSynced,
            out IndicatorCatalogModelState ModelState,
            out string Category,
            out bool IsUploadedToSquare,
            out bool IsDraft,
            out IReadOnlyList<string> RelatedIndicatorIds)
        {
            IndicatorId = this.IndicatorId;
            DisplayName = this.DisplayName;
            IsMain = this.IsMain;
            IsActive = this.IsActive;
            CanOpenSettings = this.CanOpenSettings;
            IsSelectable = this.IsSelectable;
            StatusLabel = this.StatusLabel;
            Source = this.Source;
            Actions = this.Actions;
            IsCloudSynced = this.IsCloudSynced;
            ModelState = this.ModelState;
            Category = this.Category;
            IsUploadedToSquare = this.IsUploadedToSquare;
            IsDraft = this.IsDraft;
            RelatedIndicatorIds = this.RelatedIndicatorIds;
        }
    }

    /// <summary>
    /// Holds the controls of one rendered indicator row together with whether that row can be
    /// selected.
    /// </summary>
    private sealed record IndicatorItemVisualState(
        FxBorder Row,
        Border CheckboxHost,
        FxTextBlock NameText,
        Control ActionHost,
        IReadOnlyList<FxButton> ActionButtons,
        bool IsSelectable);

    private sealed record IndicatorSectionHeaderAnchor(
        IndicatorSelectorSectionState Section,
        Control Header);

    /// <summary>
    /// Unlike the header anchor above, this records the header's top position as a number instead
    /// of holding the header control itself.
    /// </summary>
    private sealed record IndicatorVirtualizedSectionAnchor(
        IndicatorSelectorSectionState Section,
        double HeaderTop);

    private sealed record IndicatorLibraryPrimaryTabItem(
        IndicatorLibraryPrimaryTab Tab,
        string Title);

    private sealed record IndicatorLibraryProfileTabItem(
        ChartIndicatorProfileKind ProfileKind,
        string Title);

    /// <summary>
    /// Each source tab carries two filters at once: a favorite-source filter and a catalog source.
    /// </summary>
    private sealed record IndicatorLibrarySourceTabItem(
        string Title,
        IndicatorLibrarySourceFilter FavoriteSource,
        IndicatorCatalogSource IndicatorSource);

    internal sealed partial record IndicatorItemActionState(
        IndicatorItemAction Action,
        string IconKey,
        string Tooltip,
        bool IsEnabled,
        string IconFillColorKey = null);
}

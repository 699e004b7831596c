using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Reactive;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart
{
   public partial class IndicatorSelectorDrawer : Grid
   {
      /// <summary>
      /// Gives Custom when the item's source is Custom, otherwise the item's own source, and System
      /// when the item is null.
      /// </summary>
      private static IndicatorCatalogSource ResolveCatalogSource(IndicatorCatalogItem? catalogItem) =>
         catalogItem?.Source == IndicatorCatalogSource.Custom
            ? IndicatorCatalogSource.Custom
            : catalogItem?.Source ?? IndicatorCatalogSource.System;

      /// <summary>
      /// Each of the three named filters maps to the catalog source of the same name; any other
      /// filter value falls back to System.
      /// </summary>
      private static IndicatorCatalogSource ToCatalogSource(IndicatorLibrarySourceFilter source) =>
         source switch
         {
            IndicatorLibrarySourceFilter.Custom => IndicatorCatalogSource.Custom,
            IndicatorLibrarySourceFilter.System => IndicatorCatalogSource.System,
            IndicatorLibrarySourceFilter.Square => IndicatorCatalogSource.Square,
            _ => IndicatorCatalogSource.System
         };

      /// <summary>
      /// Set a flag that swallows item taps, then clear it later instead of right away.
      /// </summary>
      private void SuppressItemTapForCurrentGesture()
      {
         _suppressNextItemTap = true;
         // Background priority runs after input work already queued, so the flag stays set while
         // the rest of the current gesture is handled.
         Dispatcher.UIThread.Post(
            () => _suppressNextItemTap = false,
            DispatcherPriority.Background);
      }

      /// <summary>
      /// Keeps the clear button, the text margin and the border colour in step with the search
      /// box's text and focus.
      /// </summary>
      private void UpdateSearchChrome()
      {
         // Whitespace-only text counts as empty, so typing only spaces keeps the clear button
         // hidden.
         var hasText = !string.IsNullOrWhiteSpace(_searchBox.Text);
         var isFocused = _searchBox.IsFocused;
         _clearSearchButton.IsVisible = hasText;
         if (_searchShell.Child is Grid searchLayout)
         {
            // The Contains check lets this run on every update without adding the button to the
            // grid twice.
            if (!searchLayout.Children.Contains(_clearSearchButton))
               searchLayout.Children.Add(_clearSearchButton);
            Grid.SetColumnSpan(_clearSearchButton, 3);
         }

         // The 20-pixel right margin keeps typed text from running under the clear button while it
         // is visible.
         _searchBox.Margin = hasText
            ? new Thickness(0, 0, 20, 0)
            : new Thickness(0);
         BorderExtension.SetBorderBrushKey(_searchShell, isFocused ? "Brush.BorderActive" : "Brush.Border12");
      }

      /// <summary>
      /// Built once per type, with ordinal comparison, so indicator ids match only when the case is
      /// the same.
      /// </summary>
      private static readonly IReadOnlySet<string> TickOnlyIndicatorIds =
         IndicatorConfigManager.Instance.GetTickIndicators().ToHashSet(StringComparer.Ordinal);

      void ClearTextSearch()
      {
         // Focus is set again so the user can type right after clearing.
         _searchBox.Text = string.Empty;
         _searchBox.Focus();
      }

      /// <summary>
      /// One row of the shown list; Kind sets its role, and the divider and spacing flags set how
      /// it is drawn.
      /// </summary>
      private sealed record IndicatorListEntry(
         IndicatorListEntryKind Kind,
         IndicatorSelectorSectionState? Section = null,
         IndicatorSelectorItemState? Item = null,
         bool HasTopDivider = false,
         bool HasSectionSpacingAfter = false);

      /// <summary>
      /// Record equality compares Items by reference, so two states that hold different list
      /// objects with the same contents are not equal.
      /// </summary>
      internal sealed record IndicatorSelectorSectionState(
         string Title,
         bool IsMain,
         bool IsExpanded,
         IReadOnlyList<IndicatorSelectorItemState> Items,
         bool IsEmpty = false,
         string GroupKey = "",
         bool IsCustomGroup = false,
         bool CanManageGroup = false,
         bool IsChartAreaGroup = false)
      {
      }

      internal sealed partial record IndicatorSelectorItemState(
         string IndicatorId,
         string DisplayName,
         bool IsMain,
         bool IsActive,
         bool CanOpenSettings,
         bool IsSelectable = true,
         string? StatusLabel = null,
         IndicatorCatalogSource Source = IndicatorCatalogSource.System,
         IReadOnlyList<IndicatorItemActionState>? Actions = null,
         bool IsCloudSynced = false,
         IndicatorCatalogModelState ModelState = IndicatorCatalogModelState.Unknown,
         string Category = "",
         bool IsUploadedToSquare = false,
         bool IsDraft = false,
         IReadOnlyList<string>? RelatedIndicatorIds = null) : IIndicatorOrderingItem;
   }
}

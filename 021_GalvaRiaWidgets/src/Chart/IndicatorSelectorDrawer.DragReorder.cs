/*
 * Lets the user drag indicator rows into a new order, and also holds helpers for fitting names,
 * highlighting search text and building small tags and placeholders. A press stores the row, its
 * host panel and the start point in shared fields. BeginFavoriteDragVisual puts a ghost copy on an
 * overlay canvas, dims the real row and captures the pointer. UpdateFavoriteDragGhost moves the
 * ghost, and MoveFavoriteDragRow uses FindFavoriteDropIndex to move the real row between hosts.
 * The panel order is then read back and saved as custom groups, favorites, or main/sub trend
 * order, and ResetFavoriteDragState clears the shared fields and undoes the visuals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart
{
    public partial class IndicatorSelectorDrawer : Grid
    {
        /// <summary>
        /// Acts only when custom-group reorder is on and a row is being dragged from _sectionsHost.
        /// If the press never became a drag, the state is just reset. For a real drag, the layout
        /// is read from the panels, the empty-group placeholders are refreshed, the state is
        /// cleared, and the save runs without being awaited. Save failures are reported inside
        /// CommitCustomIndicatorGroupLayoutAsync.
        /// </summary>
        private void OnCustomGroupsHostPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            if (!IsCustomIndicatorReorderEnabled || _favoriteDragRootHost != _sectionsHost || _favoriteDraggingRow == null)
            {
                return;
            }

            if (!_isFavoriteDragInProgress)
            {
                ResetFavoriteDragState();
                return;
            }

            (var groupNames, var indicatorIdsByGroup) = BuildCustomGroupLayoutFromVisualHosts();
            RefreshCustomGroupEmptyStates();
            ResetFavoriteDragState();
            _ = CommitCustomIndicatorGroupLayoutAsync(groupNames, indicatorIdsByGroup);
        }

        /// <summary>
        /// Cleans up only a press on this row that has not yet become a drag. A drag in progress is
        /// left to the sections-host handler.
        /// </summary>
        private void OnFavoriteItemPointerCaptureLost(FxBorder row)
        {
            if (_favoriteDraggingRow == row && !_isFavoriteDragInProgress)
            {
                ResetFavoriteDragState();
            }
        }

        /// <summary>
        /// Returns true when the event source is an FxButton or sits inside one. This lets callers
        /// tell a press on a row's action button from a press on the row itself.
        /// </summary>
        private static bool IsItemActionSource(object source)
        {
            if (source is not Visual visual)
            {
                return false;
            }

            return visual is FxButton
                || visual.FindAncestorOfType<FxButton>() != null;
        }

        /// <summary>
        /// Copies the fields needed for cleanup into locals before clearing them, so the steps
        /// below still know the ghost, the pointer and the dragged row. A pointer passed in takes
        /// the place of the stored one when capture is released.
        /// </summary>
        private void ResetFavoriteDragState(IPointer pointer = null)
        {
            var draggingRow = _favoriteDraggingRow;
            var draggingIndicatorId = _favoriteDraggingIndicatorId;
            var draggingItem = _favoriteDraggingItem;
            var dragGhost = _favoriteDragGhost;
            var activePointer = _favoriteDragPointer;

            _favoriteDraggingRow = null;
            _favoriteDraggingIndicatorId = null;
            _favoriteDraggingItem = null;
            _favoriteDraggingIsMain = null;
            _favoriteDraggingGroupKey = null;
            _favoriteDragStartPoint = null;
            _favoriteDragItemsHost = null;
            _favoriteDragRootHost = null;
            _isFavoriteDragInProgress = false;
            _favoriteDragGhost = null;
            _favoriteDragPointerOffset = default;
            _favoriteDragPointer = null;
            // The Contains check covers a ghost that was never added to the overlay or is already
            // gone.
            if (dragGhost != null && _favoriteDragOverlay.Children.Contains(dragGhost))
            {
                _favoriteDragOverlay.Children.Remove(dragGhost);
            }
            (pointer ?? activePointer)?.Capture(null);
            if (draggingRow != null
                && draggingIndicatorId != null
                && _itemVisualsByIndicatorId.TryGetValue(draggingIndicatorId, out var visual))
            {
                // Restores the row registered for the dragged id. Items that cannot be selected
                // and are not drafts go back to IndicatorUnavailableOpacity; all others go back to
                // full opacity.
                visual.Row.Opacity = draggingItem?.IsSelectable == false && !draggingItem.IsDraft
                    ? IndicatorUnavailableOpacity
                    : 1d;
                // Hover visuals are reapplied as hovered only if _hoveredIndicatorId still names
                // the dragged indicator.
                ApplyItemHoverVisuals(visual.Row, visual.ActionHost, visual.ActionButtons,
                    string.Equals(_hoveredIndicatorId, draggingIndicatorId, StringComparison.Ordinal),
                    false);
            }
        }

        /// <summary>
        /// Turns a pending press into a visible drag. It needs a source host, an id and an item,
        /// and the row must still be a child of that host. It stops if the row cannot be placed in
        /// _sectionsHost coordinates.
        /// </summary>
        private void BeginFavoriteDragVisual(FxBorder row,
            PointerEventArgs e)
        {
            if (_favoriteDragItemsHost is not { } itemsHost
                || _favoriteDraggingIndicatorId == null
                || _favoriteDraggingItem == null
                || !itemsHost.Children.Contains(row))
            {
                return;
            }

            if (row.TranslatePoint(new Point(0, 0), _sectionsHost) is not { } rowPositionInSections)
            {
                return;
            }

            // Uses the larger of the arranged and desired widths, then the host width, and gives
            // up rather than make a ghost with no width. Example: a row not yet arranged with
            // Bounds.Width 0 and DesiredSize.Width 240 gets a 240-wide ghost.
            var dragGhostWidth = Math.Max(row.Bounds.Width, row.DesiredSize.Width);
            if (dragGhostWidth <= 0d)
            {
                dragGhostWidth = itemsHost.Bounds.Width;
            }
            if (dragGhostWidth <= 0d)
            {
                return;
            }

            // The ghost is never shorter than 32, even if the row's arranged height is smaller.
            var dragGhostHeight = Math.Max(row.Bounds.Height, 32d);
            // The point within the row where the pointer grabbed it. UpdateFavoriteDragGhost
            // subtracts it so the ghost keeps the same offset under the pointer.
            _favoriteDragPointerOffset = e.GetPosition(row);
            var dragGhost = CreateFavoriteDragGhost(_favoriteDraggingItem, dragGhostWidth, dragGhostHeight);
            _favoriteDragGhost = dragGhost;
            // Both capture-lost handlers read this flag to tell a real drag from a plain press.
            _isFavoriteDragInProgress = true;
            _favoriteDragOverlay.Children.Add(dragGhost);
            ApplyFavoriteDraggingSourceVisual(row);
            // Capture goes to the root host when one is set, otherwise to the items host. This way
            // move events keep arriving after the pointer leaves the row.
            e.Pointer.Capture(_favoriteDragRootHost ?? itemsHost);
            // Positions the ghost once, before any further pointer move.
            UpdateFavoriteDragGhost(rowPositionInSections);
        }

        /// <summary>
        /// Builds the ghost with the same builder as a real row, then gives it an explicit size and
        /// top-left alignment so the Canvas.SetLeft and SetTop values place it. It is not
        /// hit-testable, so hit tests pass through to the hosts below, and its ZIndex of 100 keeps
        /// it above its siblings.
        /// </summary>
        private FxBorder CreateFavoriteDragGhost(IndicatorSelectorItemState item, double width, double height)
        {
            var ghost = BuildIndicatorItem(item, false);
            ghost.Width = width;
            ghost.Height = height;
            ghost.HorizontalAlignment = HorizontalAlignment.Left;
            ghost.VerticalAlignment = VerticalAlignment.Top;
            ghost.BorderThickness = new Thickness(1);
            ghost.Opacity = FavoriteDragGhostOpacity;
            ghost.IsHitTestVisible = false;
            ghost.ZIndex = 100;
            ghost.SetBackgroundKey("Brush.SurfaceHover");
            ghost.SetBorderBrushKey("Brush.Border12");
            return ghost;
        }

        /// <summary>
        /// Dims the source row to FavoriteDragPlaceholderOpacity, but only when the dragged id has
        /// registered visuals. ResetFavoriteDragState undoes this.
        /// </summary>
        private void ApplyFavoriteDraggingSourceVisual(FxBorder row)
        {
            if (_favoriteDraggingIndicatorId == null
                || !_itemVisualsByIndicatorId.TryGetValue(_favoriteDraggingIndicatorId, out _))
            {
                return;
            }

            row.Opacity = FavoriteDragPlaceholderOpacity;
        }

        /// <summary>
        /// Keeps the grab offset and clamps the ghost inside _sectionsHost. Example: host width 300
        /// and ghost width 240 give maxLeft 60. A pointer X of 250 with offset 20 gives 230, which
        /// is clamped to 60. A ghost wider than the host gives maxLeft 0.
        /// </summary>
        private void UpdateFavoriteDragGhost(Point pointerInSections)
        {
            if (_favoriteDragGhost == null)
            {
                return;
            }

            var ghostWidth = _favoriteDragGhost.Width;
            var ghostHeight = _favoriteDragGhost.Height;
            var maxLeft = Math.Max(0, _sectionsHost.Bounds.Width - ghostWidth);
            var maxTop = Math.Max(0, _sectionsHost.Bounds.Height - ghostHeight);
            Canvas.SetLeft(_favoriteDragGhost, Math.Clamp(pointerInSections.X - _favoriteDragPointerOffset.X, 0, maxLeft));
            Canvas.SetTop(_favoriteDragGhost, Math.Clamp(pointerInSections.Y - _favoriteDragPointerOffset.Y, 0, maxTop));
        }

        /// <summary>
        /// Moves the real dragged row into itemsHost at targetIndex, taking it out of its current
        /// host first, which may be a different panel. currentIndex is looked up in the target
        /// host, so it is -1 when the row lives elsewhere.
        /// </summary>
        private void MoveFavoriteDragRow(Panel itemsHost, int targetIndex)
        {
            if (_favoriteDraggingRow is not { } draggingRow)
            {
                return;
            }
            if (_favoriteDragItemsHost is not { } sourceHost)
            {
                return;
            }
            var currentIndex = itemsHost.Children.IndexOf(draggingRow);
            if (ReferenceEquals(sourceHost, itemsHost) && currentIndex == targetIndex)
            {
                return;
            }

            if (sourceHost.Children.Contains(draggingRow))
            {
                sourceHost.Children.Remove(draggingRow);
            }
            // The target is about to get a row, so its placeholder is removed from both the panel
            // and the tracking dictionary.
            if (_customGroupEmptyStates.Remove(itemsHost, out var targetEmptyState))
            {
                itemsHost.Children.Remove(targetEmptyState);
            }
            // The clamp uses the child count after the removals above. Example: index 5 into a
            // host that now has 3 children inserts at 3, the end.
            targetIndex = Math.Clamp(targetIndex, 0, itemsHost.Children.Count);
            itemsHost.Children.Insert(targetIndex, draggingRow);
            // The new host and its group key become the drag's source. Later moves and the commit
            // then treat this host as where the row lives.
            _favoriteDragItemsHost = itemsHost;
            if (_reorderGroupKeys.TryGetValue(itemsHost, out var groupKey))
            {
                _favoriteDraggingGroupKey = groupKey;
            }
        }

        /// <summary>
        /// Returns the insertion index among the children other than the dragged row, which matches
        /// the indices after MoveFavoriteDragRow removes that row. pointerY must be in the host's
        /// child coordinates. Example: non-dragged children at tops 0 and 80, each 40 high, with
        /// pointerY 70: the midpoint 20 is passed, 100 is not, so the result is 1.
        /// </summary>
        private int FindFavoriteDropIndex(Panel itemsHost, double pointerY)
        {
            var sectionCount = 0;
            foreach (var child in itemsHost.Children)
            {
                if (child == _favoriteDraggingRow)
                {
                    continue;
                }

                var childMid = child.Bounds.Top + child.Bounds.Height / 2d;
                if (pointerY < childMid)
                {
                    return sectionCount;
                }

                sectionCount++;
            }

            return sectionCount;
        }

        /// <summary>
        /// Collects the ids of registered indicator rows in visual order. Placeholders and any
        /// other children are skipped.
        /// </summary>
        private List<string> BuildFavoriteSectionOrder(Panel itemsHost)
        {
            var ids = new List<string>();
            foreach (var child in itemsHost.Children)
            {
                if (_indicatorIdsByRow.TryGetValue(child, out var indicatorId))
                {
                    ids.Add(indicatorId);
                }
            }

            return ids;
        }

        /// <summary>
        /// For each reorder host, a host with at least one indicator row loses its placeholder. An
        /// empty host gets exactly one placeholder, recorded in _customGroupEmptyStates so repeated
        /// calls do not add more.
        /// </summary>
        private void RefreshCustomGroupEmptyStates()
        {
            foreach (var itemsHost in _reorderGroupKeys.Keys)
            {
                var hasIndicator = itemsHost.Children.Any(_indicatorIdsByRow.ContainsKey);
                if (hasIndicator)
                {
                    if (_customGroupEmptyStates.Remove(itemsHost, out var staleEmpty))
                    {
                        itemsHost.Children.Remove(staleEmpty);
                    }
                    continue;
                }

                if (_customGroupEmptyStates.ContainsKey(itemsHost))
                {
                    continue;
                }

                var emptyState = BuildCustomGroupEmptyState();
                itemsHost.Children.Add(emptyState);
                _customGroupEmptyStates[itemsHost] = emptyState;
            }
        }

        /// <summary>
        /// Favorite reorder is checked first and saved asynchronously. Otherwise trend reorder
        /// needs isMain to pick the main or sub list. The visible order is merged into the stored
        /// list, then normalized against the available ids of the same kind.
        /// </summary>
        private void CommitIndicatorOrder(IReadOnlyList<string> orderedSectionIds, bool isReorderEnabled, bool? isMain)
        {
            if (!isReorderEnabled)
            {
                return;
            }

            if (IsFavoriteReorderEnabled)
            {
                _ = CommitFavoriteIndicatorOrderAsync(orderedSectionIds);
                return;
            }

            if (!IsTrendReorderEnabled || isMain is not { } isMainIndicator)
            {
                return;
            }

            var storedOrder = isMainIndicator ? _mainIndicatorOrderIds : _viceIndicatorOrderIds;
            var visibleOrder = IndicatorOrderingPolicy.MergeVisibleIndicatorOrder(storedOrder, orderedSectionIds);
            var indicatorIds = _availableIndicatorIds
                .Where(id => IndicatorConfig.IsMainIndicator(id) == isMainIndicator)
                .ToList();
            var normalizedOrder = IndicatorOrderingPolicy.NormalizeIndicatorOrder(
                    visibleOrder,
                    storedOrder,
                    indicatorIds)
                .ToList();
            // Nothing changes when at most one item is visible or the normalized order already
            // equals the stored one.
            if (orderedSectionIds.Count <= 1 || storedOrder.SequenceEqual(normalizedOrder, StringComparer.Ordinal))
            {
                return;
            }

            // The stored list is changed in place and copies of both lists are passed to
            // IndicatorOrderChanged. If any handler throws, the previous order is put back, a
            // warning is logged and the error status is shown.
            var previousOrder = storedOrder.ToList();
            try
            {
                storedOrder.Clear();
                storedOrder.AddRange(normalizedOrder);
                IndicatorOrderChanged?.Invoke(_mainIndicatorOrderIds.ToList(), _viceIndicatorOrderIds.ToList());
            }
            catch (Exception ex)
            {
                storedOrder.Clear();
                storedOrder.AddRange(previousOrder);
                LogHelper.Quote.LogWarn($"[IndicatorSelectorDrawer] 指标排序同步失败: error={ex.Message}");
                ShowStatus(SortSaveFailedMessage, GalvaRiaOverlayTone.Error);
            }
        }

        /// <summary>
        /// Keeps the favorites, which are the shortcut ids, that match the requested main or sub
        /// kind, in shortcut order.
        /// </summary>
        private IReadOnlyList<string> GetFavoriteSectionOrder(bool isMain)
        {
            return _shortcutIndicatorIds
                .Where(indicatorId => IsFavoriteIndicatorMain(indicatorId) == isMain)
                .ToList();
        }

        /// <summary>
        /// Checks the catalog item first, then the IndicatorConfig lookup by id, then
        /// IndicatorConfig.IsMainIndicator.
        /// </summary>
        private bool IsFavoriteIndicatorMain(string indicatorId)
        {
            return _catalogItemsById.TryGetValue(indicatorId, out var catalogItem)
                ? catalogItem.IsMain
                : IndicatorConfig.GetIndicatorById(indicatorId)?.IsMain ?? IndicatorConfig.IsMainIndicator(indicatorId);
        }

        /// <summary>
        /// Callers discard the task, so every exception is caught here. The visible ids are
        /// expanded against the shortcuts and the system catalog groups, then merged into the full
        /// shortcut list, and the list is saved only if it changed. ConfigureAwait(true) resumes on
        /// the captured context before ShowStatus runs.
        /// </summary>
        private async Task CommitFavoriteIndicatorOrderAsync(IReadOnlyList<string> orderedSectionIds)
        {
            try
            {
                if (_catalogService == null || orderedSectionIds.Count <= 1)
                {
                    return;
                }

                var expandedSectionIds = IndicatorSystemCatalogProjection.ExpandStoredOrder(
                    orderedSectionIds,
                    _shortcutIndicatorIds,
                    _systemCatalogGroups);
                var mergedSectionIds = IndicatorOrderingPolicy.MergeVisibleIndicatorOrder(
                    _shortcutIndicatorIds,
                    expandedSectionIds);
                if (_shortcutIndicatorIds.SequenceEqual(mergedSectionIds, StringComparer.Ordinal))
                {
                    return;
                }

                var saved = await _catalogService.SaveShortcutIndicatorIdsAsync(
                    mergedSectionIds,
                    "indicator-library-favorite-reorder",
                    default)
                    .ConfigureAwait(true);
                // A save that returns false shows the error status but writes no log entry, unlike
                // a thrown exception.
                if (!saved)
                {
                    ShowStatus(SortSaveFailedMessage, GalvaRiaOverlayTone.Error);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[IndicatorSelectorDrawer] 收藏指标顺序保存失败: error={ex.Message}");
                ShowStatus(SortSaveFailedMessage, GalvaRiaOverlayTone.Error);
            }
        }

        /// <summary>
        /// Available width is the container width minus the leading control, the trailing controls
        /// and one gap per non-null trailing control plus one more. Example: container 300, leading
        /// 24, trailing 40 and 30, gap 4: 300 − 24 − 70 − 12 = 194. Nothing happens before layout
        /// or for a blank name.
        /// </summary>
        private static void UpdateIndicatorNameLayout(FxTextBlock name, string fullName, Control container, Control leadingControl, params Control[] trailingControls)
        {
            if (container.Bounds.Width <= 0 || string.IsNullOrWhiteSpace(fullName))
            {
                return;
            }

            var trailingWidth = trailingControls
                .Where(control => control != null)
                .Sum(control => Math.Max(control.Bounds.Width, control.DesiredSize.Width));
            var visibleTrailingCount = trailingControls.Count(control => control != null) + 1;
            var maxWidth = Math.Max(0, container.Bounds.Width
                - leadingControl.Bounds.Width
                - trailingWidth
                - (IndicatorItemInnerGap * visibleTrailingCount));
            var normalNameWidth = MeasureIndicatorNameWidth(name, fullName, Themes.Fonts[FontKeys.Smaller]);
            var compactNameWidth = MeasureIndicatorNameWidth(name, fullName, Themes.Fonts[FontKeys.Smallest]);
            var (fontSizeKey, needsToolTip) = ResolveIndicatorNameLayoutDecision(
                normalNameWidth,
                compactNameWidth,
                maxWidth);
            var fontSize = Themes.Fonts[fontSizeKey];
            // The font key is applied only when the size differs by more than 0.01, so a key for
            // the same size is not set again.
            if (Math.Abs(name.FontSize - fontSize) > 0.01)
            {
                name.SetFontSizeKey(fontSizeKey);
            }
            // MaxWidth is always updated. The tooltip carries the full name only when the chosen
            // size still overflows, and null clears it.
            name.MaxWidth = maxWidth;
            SetIndicatorToolTip(name, needsToolTip ? fullName : null);
        }

        /// <summary>
        /// Measures with the label's own family, style, weight and stretch, using the default
        /// family if none is set. The width includes trailing whitespace.
        /// </summary>
        private static double MeasureIndicatorNameWidth(FxTextBlock name, string fullName, double fontSize)
        {
            var fontFamily = name.FontFamily ?? Themes.Fonts.DefaultFontFamily;
            var typeface = new Typeface(fontFamily, name.FontStyle, name.FontWeight, name.FontStretch);
            return GalvaRia.Util.FormattedTextHelpers.MakeFormattedText(fullName, Brushes.Transparent, fontSize, typeface)
                .WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Works in two steps. The compact font is used when the normal-size width overflows. Then
        /// the tooltip is needed only if the width at the chosen size still overflows. A name that
        /// fits in compact form therefore shrinks without a tooltip.
        /// </summary>
        internal static (string FontSizeKey, bool NeedsToolTip) ResolveIndicatorNameLayoutDecision(
            double normalNameWidth,
            double compactNameWidth,
            double availableWidth)
        {
            var useCompactFont = ShouldShowIndicatorNameToolTip(normalNameWidth, availableWidth);
            var effectiveNameWidth = useCompactFont ? compactNameWidth : normalNameWidth;
            return (
                useCompactFont ? FontKeys.Smallest : FontKeys.Smaller,
                ShouldShowIndicatorNameToolTip(effectiveNameWidth, availableWidth));
        }

        /// <summary>
        /// A name overflows only when it is strictly wider than the available width plus
        /// NameOverflowTolerance.
        /// </summary>
        internal static bool ShouldShowIndicatorNameToolTip(double fullNameWidth, double availableWidth)
        {
            return fullNameWidth > availableWidth + NameOverflowTolerance;
        }

        /// <summary>
        /// Tests the pointer against each host's rectangle in _sectionsHost coordinates. The
        /// rectangle is at least 32 high and 1 wide, so an empty or collapsed group can still be a
        /// target. The first match in enumeration order wins, and null means no host.
        /// </summary>
        private Panel FindCustomReorderHost(Point pointerInSections)
        {
            foreach (var (itemsHost, groupName) in _reorderGroupKeys)
            {
                if (itemsHost.TranslatePoint(new Point(0, 0), _sectionsHost) is not { } hostPosition)
                {
                    continue;
                }

                var itemsHeight = Math.Max(itemsHost.Bounds.Height, 32d);
                if (pointerInSections.X < hostPosition.X
                    || pointerInSections.X > hostPosition.X + Math.Max(itemsHost.Bounds.Width, 1d)
                    || pointerInSections.Y < hostPosition.Y
                    || pointerInSections.Y > hostPosition.Y + itemsHeight)
                {
                    continue;
                }

                return itemsHost;
            }

            return null;
        }

        /// <summary>
        /// Group names come only from the committed snapshot, or the empty layout when there is
        /// none. A group with a live host takes its ids from that host's rows. Otherwise it uses a
        /// copy of the saved ids, or an empty list. Hosts whose group is not in the committed
        /// layout are left out.
        /// </summary>
        private (IReadOnlyList<string> GroupNames, IReadOnlyDictionary<string, IReadOnlyList<string>> IndicatorIdsByGroup)
            BuildCustomGroupLayoutFromVisualHosts()
        {
            var committedLayout = _catalogSnapshot?.CustomIndicatorGroups ?? IndicatorCustomGroupLayout.Empty;
            var indicatorIdsByGroup = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var groupName in committedLayout.GroupNames)
            {
                var itemsHost = _reorderGroupKeys
                    .FirstOrDefault(pair => string.Equals(pair.Value, groupName, StringComparison.Ordinal))
                    .Key;
                indicatorIdsByGroup[groupName] = itemsHost != null
                    ? BuildFavoriteSectionOrder(itemsHost)
                    : committedLayout.IndicatorIdsByGroup.TryGetValue(groupName, out var saved)
                        ? saved.ToArray()
                        : Array.Empty<string>();
            }

            return (
                committedLayout.GroupNames.ToArray(),
                indicatorIdsByGroup);
        }

        /// <summary>
        /// When _catalogService is null the save counts as failed and the error status is shown.
        /// Exceptions are logged and shown, never rethrown.
        /// </summary>
        private async Task CommitCustomIndicatorGroupLayoutAsync(
            IReadOnlyList<string> groupNames,
            IReadOnlyDictionary<string, IReadOnlyList<string>> indicatorIdsByGroup)
        {
            try
            {
                var saved = _catalogService != null
                    && await _catalogService
                        .SaveCustomIndicatorGroupLayoutAsync(
                            groupNames,
                            indicatorIdsByGroup,
                            default)
                        .ConfigureAwait(true);
                if (!saved)
                {
                    ShowStatus(SortSaveFailedMessage, GalvaRiaOverlayTone.Error);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[IndicatorSelectorDrawer] 自编指标分组顺序保存失败: error={ex.Message}");
                ShowStatus(SortSaveFailedMessage, GalvaRiaOverlayTone.Error);
            }
        }

        /// <summary>
        /// Custom groups get the generic placeholder. Other sections get a message chosen by
        /// IsMain.
        /// </summary>
        private static GalvaRiaEmptyStatePanel BuildSectionEmptyState(IndicatorSelectorSectionState section)
        {
            if (section.IsCustomGroup)
            {
                return BuildCustomGroupEmptyState();
            }

            return BuildSectionEmptyState(section.IsMain ? "暂无主图指标" : "暂无副图指标");
        }

        private static GalvaRiaEmptyStatePanel BuildCustomGroupEmptyState()
        {
            return BuildSectionEmptyState("暂无指标");
        }

        /// <summary>
        /// Every placeholder has the fixed SectionEmptyStateHeight and 8 of vertical padding.
        /// </summary>
        private static GalvaRiaEmptyStatePanel BuildSectionEmptyState(string message)
        {
            var result = new GalvaRiaEmptyStatePanel(message);
            result.Height = SectionEmptyStateHeight;
            result.Padding = new(0, 8, 0, 8);
            return result;
        }

        /// <summary>
        /// One specific label gets the orange brushes, and every other label gets the error
        /// brushes.
        /// </summary>
        private static FxTag BuildIndicatorStatusTag(string statusLabel)
        {
            var isCloud = string.Equals(statusLabel, "云端", StringComparison.Ordinal);
            var foregroundKey = isCloud ? "Brush.Orange1" : "Brush.StatusError100";
            var backgroundKey = isCloud ? "Brush.Orange9" : "Brush.StatusError10";
            return BuildIndicatorMiniTag(statusLabel, foregroundKey, backgroundKey);
        }

        /// <summary>
        /// Only non-system sources with a non-blank label get a status tag.
        /// </summary>
        internal static bool ShouldShowIndicatorStatusTag(
            IndicatorCatalogSource source,
            string statusLabel)
        {
            return source != IndicatorCatalogSource.System
                && !string.IsNullOrWhiteSpace(statusLabel);
        }

        private static FxTag BuildIndicatorTypeTag(bool isMain)
        {
            var content = isMain ? "主图" : "副图";
            var foregroundKey = "Brush.Primary1";
            var backgroundKey = "Brush.Primary10";
            return BuildIndicatorMiniTag(content, foregroundKey, backgroundKey);
        }

        /// <summary>
        /// Tags take no hit tests or keyboard focus, and their border brush is transparent.
        /// </summary>
        private static FxTag BuildIndicatorMiniTag(string content, string foregroundBrushKey, string backgroundBrushKey)
        {
            var tag = new FxTag
            {
                Variant = FxTagVariant.Label12,
                Content = content,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                IsTabStop = false
            };
            tag.SetForegroundKey(foregroundBrushKey);
            tag.SetBackgroundKey(backgroundBrushKey);
            tag.SetBorderBrushKey("Brush.Transparent");
            return tag;
        }

        /// <summary>
        /// Highlights each case-insensitive match of the trimmed search text in the brand brush and
        /// the rest in the primary brush. A disabled label uses the disabled brush throughout.
        /// Example: "MACD Cross" with "c" gives runs "MA", "C", "D ", "C", "ross". A null or blank
        /// search sets plain Text.
        /// </summary>
        private static void SetIndicatorNameText(FxTextBlock label, string text, string searchText, bool isDisabled = false)
        {
            label.Inlines?.Clear();

            var keyword = (searchText ?? string.Empty).Trim();
            if (keyword.Length == 0)
            {
                label.Text = text;
                return;
            }

            // Text is cleared so that only the inline runs show.
            label.Text = string.Empty;
            var index = 0;
            var matchIndex = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
            while (matchIndex >= 0)
            {
                if (matchIndex > index)
                {
                    AddIndicatorNameRun(label,
                        text[index..matchIndex],
                        isDisabled ? "Brush.TextDisable" : "Brush.TextPrimary");
                }

                AddIndicatorNameRun(label,
                    text[matchIndex..(matchIndex + keyword.Length)],
                    isDisabled ? "Brush.TextDisable" : "Brush.TextBrand");
                // The search resumes after the match, so overlapping matches are not highlighted.
                index = matchIndex + keyword.Length;
                matchIndex = text.IndexOf(keyword, index, StringComparison.OrdinalIgnoreCase);
            }

            if (index < text.Length)
            {
                AddIndicatorNameRun(label,
                    text[index..],
                    isDisabled ? "Brush.TextDisable" : "Brush.TextPrimary");
            }
        }

        /// <summary>
        /// Empty pieces, such as those next to back-to-back matches, add no run.
        /// </summary>
        private static void AddIndicatorNameRun(FxTextBlock label, string text, string brushKey)
        {
            if (text.Length == 0)
            {
                return;
            }

            var run = new Run(text);
            run.SetForegroundKey(brushKey);
            label.Inlines?.Add(run);
        }

        /// <summary>
        /// The transparent background makes the whole fixed-size square hit-testable.
        /// UpdateIndicatorCheckboxHost then applies the checked and enabled state.
        /// </summary>
        private static Border CreateIndicatorCheckboxHost(bool isChecked, bool isEnabled)
        {
            var host = new Border
            {
                Width = IndicatorCheckboxHostSize,
                Height = IndicatorCheckboxHostSize,
                Background = Brushes.Transparent
            };
            UpdateIndicatorCheckboxHost(host, isChecked, isEnabled);
            return host;
        }
    }
}

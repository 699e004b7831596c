/*
 * Keeps a paint-based security grid's rows, columns and scrolling in step with its data provider
 * and drawing panel. Diagnostic logging for security-key fallbacks is capped by counters.
 * Security-name cells get their brush key and badges resolved, and only the affected rows are
 * replotted. Column drags and width changes rebuild the frozen-column layout and the total width.
 * Wheel and scroll-bar input becomes order offsets that are previewed on render frames.
 * Active-scroll snapshot requests are coalesced by pending, scheduled and in-flight flags around a
 * timer.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia;
using GalvaRia.Business.Api;
using GalvaRia.Business.Alarm;
using GalvaRia.Business.Export;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Note;
using GalvaRia.Business.Rendering;
using GalvaRia.Business.Rendering.Scales.Cells;
using GalvaRia.Business.SecurityDetail;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Symbol;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface.Api;
using GalvaRia.Interface.SecurityDetail;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.GridLinkage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Theme;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Model.Note;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Trading;
using GalvaRia.Widgets.Dialogs;
using GalvaRia.Widgets.Tabs;
using GalvaRia.Business.WatchList.Managers;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.UI.MenuEx;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver, ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig
    {
        /// <summary>
        /// Writes one info line with the alias lists of both securities. The counter is shared
        /// across threads and nothing here resets it, so only the first five calls on this instance
        /// produce output.
        /// </summary>
        private void LogOptionKeyFallback(Security displayedSecurity, Security repliedSecurity)
        {
            // Interlocked.Increment returns the new value, so calls 1 through 5 log and the sixth
            // and later return silently.
            if (System.Threading.Interlocked.Increment(ref _optionKeyFallbackLogCount) > 5)
            {
                return;
            }

            LogHelper.Quote.LogInfo(
                $"[{GetType().Name}] Option key fallback: displayed={displayedSecurity} reply={repliedSecurity} " +
                $"displayAliases={string.Join("/", GetOptionCodeAliases(displayedSecurity))} " +
                $"replyAliases={string.Join("/", GetOptionCodeAliases(repliedSecurity))}");
        }

        /// <summary>
        /// Option markets on either side go to the option logger, so they draw on its own budget
        /// and never use this counter.
        /// </summary>
        private void LogSecurityKeyFallback(Security displayedSecurity, Security repliedSecurity)
        {
            if (MarketTypeExtension.IsOption(displayedSecurity.Market) || MarketTypeExtension.IsOption(repliedSecurity.Market))
            {
                LogOptionKeyFallback(displayedSecurity, repliedSecurity);
                return;
            }

            // Same capped pattern as the option logger, but the cap is the value of
            // FrozenColumnCountMaximum, not a separate limit.
            if (System.Threading.Interlocked.Increment(ref _securityKeyFallbackLogCount) > FrozenColumnCountMaximum)
            {
                return;
            }

            LogHelper.Quote.LogInfo(
                $"[{GetType().Name}] Security key fallback: displayed={displayedSecurity} reply={repliedSecurity} " +
                $"displayAliases={string.Join("/", GetSecurityCodeAliases(displayedSecurity))} " +
                $"replyAliases={string.Join("/", GetSecurityCodeAliases(repliedSecurity))}");
        }

        /// <summary>
        /// Logs a reply whose security differs from the one requested, with the same counter cap as
        /// the non-option key fallback.
        /// </summary>
        private void LogRealtimeReplyNormalization(Security requestedSecurity, Security repliedSecurity)
        {
            if (System.Threading.Interlocked.Increment(ref _realtimeReplyNormalizationLogCount) > FrozenColumnCountMaximum)
            {
                return;
            }

            LogHelper.Quote.LogInfo(
                $"[{GetType().Name}] Realtime reply normalized: requested={requestedSecurity} reply={repliedSecurity} " +
                $"requestedAliases={string.Join("/", GetSecurityCodeAliases(requestedSecurity))} " +
                $"replyAliases={string.Join("/", GetSecurityCodeAliases(repliedSecurity))}");
        }

        /// <summary>
        /// Compares position by position with the default Security comparer, so both lists need the
        /// same count and order; [A,B] against [B,A] is false. A null left list is false.
        /// </summary>
        private static bool SameSecuritySequence(IReadOnlyList<Security> left, IReadOnlyList<Security> right)
        {
            if (left == null || left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                if (!EqualityComparer<Security>.Default.Equals(left[i], right[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Brush caches on every displayed data cell and every header cell are cleared before the
        /// panel handles the theme change and the grid is replotted. That order makes the replot
        /// resolve brushes again instead of reusing ones from the old theme.
        /// </summary>
        private void RefreshThemeBrushes()
        {
            try
            {
                foreach (var security in _dataProvider.AllDisplayedData.Values)
                {
                    foreach (var cell in security.Values)
                    {
                        cell.InvalidateBrushCache();
                    }
                }

                foreach (var cell in _dataProvider.DisplayedColumnOrder.Values)
                {
                    cell.InvalidateBrushCache();
                }

                _dataGridPanel.HandleThemeColorChanged();
                ReplotDataGrid();
            }
            catch (Exception ex)
            {
                // Errors are reported and swallowed, so a theme change never throws out of this
                // method.
                APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(SecurityPaintWidget)}.RefreshThemeBrushes", $"SecurityPaintWidget.RefreshThemeBrushes error:" + ex.ToString());
            }
        }

        private void UpdateCellName(DataGridBaseEventArgs e)
        {
            // Only selection-type event args with at least one security trigger a refresh; other
            // args and empty selections do nothing.
            if (e is SelectedSecuritiesArgs args && args.SelectedSecurities != null && args.SelectedSecurities.Count > 0)
            {
                RefreshSecurityNameAppearance(args.SelectedSecurities);
            }
        }

        /// <summary>
        /// Re-resolves the name-cell appearance for the given securities and replots just their
        /// rows. Nothing happens when nothing is displayed or the grid has no security_name column.
        /// </summary>
        private void RefreshSecurityNameAppearance(IEnumerable<Security> securities)
        {
            if (securities == null || DisplayedSecurities == null || DisplayedSecurities.Count == 0)
                return;

            if (!_dataProvider.ColumnDefinitions.TryGetValue(QuoteFields.security_name, out var securityNameDef))
                return;

            var changedRows = new HashSet<int>();
            foreach (var security in securities)
            {
                if (Security.IsNullOrBad(security))
                    continue;

                // IndexOf relies on Security equality; securities not on the grid give -1 and are
                // skipped.
                int rowIndex = DisplayedSecurities.IndexOf(security);
                if (rowIndex < 0)
                    continue;

                // The row is recorded before the cell lookups, so a displayed row is still
                // replotted even when its cell data is missing. The set also collapses duplicate
                // securities to one row.
                changedRows.Add(rowIndex);

                if (!_dataProvider.AllDisplayedData.TryGetValue(security, out var rowData))
                    continue;

                if (!rowData.TryGetValue(QuoteFields.security_name.FieldID, out var cellDataModel))
                    continue;

                // A security with no cached field values passes null here;
                // ResolveSecurityNameBrushKey swaps in an empty dictionary.
                _securityFieldDataCache.TryGetValue(security, out Dictionary<QuoteField, object> fieldValues);
                ApplySecurityNameAppearance(security, cellDataModel, securityNameDef, fieldValues);
            }

            if (changedRows.Count > 0)
            {
                // Rows are handed over in ascending order, e.g. a set holding 7 and 2 becomes [2,
                // 7].
                var rowList = changedRows.ToList();
                rowList.Sort();
                ReplotSpecificRows(rowList);
            }
        }

        /// <summary>
        /// The name is formatted from the field values first. A placeholder result is replaced by
        /// the known text when that text is real, so a name already on screen keeps its colour
        /// while field values are missing. Placeholder text gets the secondary text brush.
        /// ProductBased colouring uses the product-based name key, and other colour modes go
        /// through the general converter. An empty or null key falls back to the code brush key.
        /// </summary>
        private string ResolveSecurityNameBrushKey(Security security, RelatedQuotationDefinition def, Dictionary<QuoteField, object> fieldValues, string knownDisplayText = null)
        {
            // Computed up front even though it is only used when the chosen key comes back empty.
            string codeBrushKey = ResolveSecurityCodeBrushKey(security);
            var safeFieldValues = fieldValues ?? new Dictionary<QuoteField, object>();
            string displayText = Business.Formatting.FieldTextConverter.Convert(
                security,
                QuoteFields.security_name,
                safeFieldValues,
                Business.Formatting.FieldValueFormat.None);
            if (Business.Formatting.FieldTextConverter.IsPlaceholderText(displayText)
                && !Business.Formatting.FieldTextConverter.IsPlaceholderText(knownDisplayText))
            {
                displayText = knownDisplayText;
            }

            string brushKey = Business.Formatting.FieldTextConverter.IsPlaceholderText(displayText)
                ? "Brush.TextSecondary"
                : def.m_color == Business.Formatting.FieldValueColor.ProductBased
                ? Business.Formatting.FieldColorKeyConverter.ResolveSecurityNameBrushKey(security, IsCurrentWatchListIdentitySource())
                : Business.Formatting.FieldColorKeyConverter.Convert(
                    security,
                    QuoteFields.security_name,
                    safeFieldValues,
                    def.m_color,
                    displayText,
                    IsCurrentWatchListIdentitySource());
            // The general and product-based converters can return nothing; the security-code
            // colour is then used so the cell always has a key.
            if (string.IsNullOrEmpty(brushKey))
            {
                brushKey = codeBrushKey;
            }

            return brushKey;
        }

        /// <summary>
        /// The cell's current DisplayText is passed as the known text, so a cell that already shows
        /// a name keeps it as the basis for colouring.
        /// </summary>
        private void ApplySecurityNameAppearance(Security security, CellDataModel cellDataModel, RelatedQuotationDefinition def, Dictionary<QuoteField, object> fieldValues)
        {
            var appearance = ResolveSecurityNameAppearance(security, def, fieldValues, cellDataModel.DisplayText);
            cellDataModel.ForegroundBrushKey = appearance.BrushKey;
            cellDataModel.SecurityNameNumberBadgeIndex = appearance.NumberBadgeIndex;
            cellDataModel.SecurityNameNoteBadgeText = appearance.NoteBadgeText;
        }

        private (string BrushKey, int NumberBadgeIndex, string NoteBadgeText) ResolveSecurityNameAppearance(Security security, RelatedQuotationDefinition def, Dictionary<QuoteField, object> fieldValues, string knownDisplayText = null)
        {
            // Without a quote mark service the number badge index is -1; without a note service a
            // null note goes to the badge formatter.
            int numberBadgeIndex = _quoteMarkService?.GetNumberMark(security) ?? -1;

            return (
                ResolveSecurityNameBrushKey(security, def, fieldValues, knownDisplayText),
                numberBadgeIndex,
                BuildSecurityNameNoteBadgeText(_noteService?.GetLatestNote(security)));
        }

        private static string BuildSecurityNameNoteBadgeText(NoteDataModel note)
        {
            return GalvaRia.Business.Formatting.SecurityNameNoteBadgeFormatter.BuildBadgeText(note, 4);
        }

        /// <summary>
        /// Every position change restarts the data feed.
        /// </summary>
        private void OnPositionChanged(object sender)
        {
            StartDataFeed();
        }

        /// <summary>
        /// Returns early while the widget is hidden, not loaded or under the minimum renderable
        /// size, since row counts from such bounds would be meaningless. In auto-height mode every
        /// row is laid out; otherwise the panel derives the visible row count from the drawing
        /// height. After that the drawing area, the previous panel size and the vertical scroll bar
        /// are updated, and the request list is flagged for recalculation.
        /// </summary>
        protected virtual void UpdateLayoutRows()
        {
            try
            {
                if (!IsVisible || !IsLoaded || Bounds.Height < MinimumRenderableSize || Bounds.Width < MinimumRenderableSize)
                    return;

                if (IsAutoHeightMode)
                {
                    // Auto height makes the page as tall as the data, so RowCount equals
                    // TotalCount and no vertical paging is left.
                    _dataProvider.RowCount = _dataProvider.TotalCount;
                    if (_dataProvider.RowHeight <= 0)
                    {
                        _dataProvider.RowHeight = 28;
                    }
                }
                else
                {
                    // The panel computes RowCount from _drawingHeight, and the scroll bar update
                    // below reads that RowCount, so this step must run first.
                    _dataGridPanel.CacluateCurrentVisibleRowCount(_drawingHeight);
                }

                SetDrawingArea();

                _dataGridPanel.PreActualHeight = _dataGridPanel.Bounds.Height;
                _dataGridPanel.PreActualWidth = _dataGridPanel.Bounds.Width;

                if (VerticalScrollbarIsVisible)
                {
                    // The viewport is sized from the RowCount just computed; the maximum is set
                    // only when there are local securities to scroll through.
                    SetScrollBarViewPortSize(_dataProvider.RowCount, false);
                    if (LocalSecurities != null && LocalSecurities.Count > 0)
                    {
                        SetScrollbarMaxValue(LocalSecurities.Count, false);
                    }
                }

                _isNeedCalcRequestList = true;
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(SecurityPaintWidget)}.UpdateLayoutRows", $"SecurityPaintWidget.UpdateLayoutRows error:" + ex.ToString());
            }
        }

        /// <summary>
        /// Flags the request list as stale before passing the current drawing size to the panel,
        /// because a new drawing area can change which cells need data.
        /// </summary>
        protected void SetDrawingArea()
        {
            _isNeedCalcRequestList = true;
            _dataGridPanel.SetDrawingArea(_drawingWidth, _drawingHeight);
        }

        /// <summary>
        /// Redraws grid lines and then data synchronously under _uiLock on the calling thread,
        /// unlike the row and recycle helpers, which queue their work on the UI dispatcher.
        /// </summary>
        protected void ReplotDataGrid()
        {
            try
            {
                lock (_uiLock)
                {
                    _dataGridPanel.ReplotGridLines(IsDrawGridHeaderLines, IsDrawGridDataLines);
                    _dataGridPanel.ReplotDataVisual();
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(SecurityPaintWidget)}.ReplotDataGrid", $"SecurityPaintWidget.ReplotDataGrid error:" + ex.ToString());
            }
        }

        /// <summary>
        /// Redraws only the data visual and leaves the grid lines untouched; the scroll frame and
        /// settled-scroll paths use this.
        /// </summary>
        private void ReplotDataOnly()
        {
            try
            {
                lock (_uiLock)
                {
                    _dataGridPanel.ReplotDataVisual();
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(SecurityPaintWidget)}.ReplotDataOnly", $"SecurityPaintWidget.ReplotDataOnly error:" + ex.ToString());
            }
        }

        private void InvalidateRowColumnCache()
        {
            _dataGridPanel.InvalidateRowColumnCache();
        }

        /// <summary>
        /// Recycling and ReplotSpecificRows share _pushUIOperation, so queueing either aborts
        /// whichever of them is still pending, and only the latest queued job runs.
        /// </summary>
        protected void RecycleAllVisuals()
        {
            try
            {
                lock (_uiLock)
                {
                    if (_pushUIOperation != null && _pushUIOperation.Status == DispatcherOperationStatus.Pending)
                        _pushUIOperation.Abort();

                    _pushUIOperation = Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _dataGridPanel.RecycleAllVisuals();
                    });
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, $"RecycleAllVisuals", "");
            }
        }

        /// <summary>
        /// Rows are copied to an array only when the dispatched job runs, so the list's contents at
        /// that moment are what gets replotted.
        /// </summary>
        protected void ReplotSpecificRows(List<int> rowIndexs)
        {
            try
            {
                lock (_uiLock)
                {
                    if (_pushUIOperation != null && _pushUIOperation.Status == DispatcherOperationStatus.Pending)
                        _pushUIOperation.Abort();
                    _pushUIOperation = Dispatcher.UIThread.InvokeAsync(new Action(() =>
                    {
                        var rowIndexsArr = rowIndexs.ToArray();
                        _dataGridPanel.ReplotSpecificRows(rowIndexsArr);
                    }));
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, $"{nameof(SecurityPaintWidget)}.ReplotSpecificRows", $"SecurityPaintWidget.ReplotSpecificRows error:" + ex.ToString());
            }
        }

        /// <summary>
        /// Column dragging works in two phases. While dragging, freezing is turned off: every
        /// column is marked unfrozen, the frozen count is saved and zeroed, and the frozen width is
        /// cleared. When the drag finishes, the column order and frozen flags are rebuilt from
        /// HeaderOrderedColumns. Both phases end by resetting the drawing area and requesting data
        /// for the displayed securities.
        /// </summary>
        protected void DragGridColumn(ColumnArgs args)
        {
            if (!args.DragFinished)
            {
                foreach (var column in _dataProvider.ColumnDefinitions)
                {
                    _dataProvider.ColumnBelongFixed[column.Key.FieldID] = false;
                }
            }

            PushStop();
            _isNeedCalcRequestList = true;
            if (args.DragFinished)
            {
                // The saved frozen count is put back only when the grid is scrolled horizontally;
                // at offset 0 this method does not restore it.
                if (_dataProvider.HorizontalOffset > 0)
                {
                    FrozenColumnCount = _tempFrozenColumnNumber;
                }

                _dataGridPanel.FrozonColumnWidth = 0;
                _dataProvider.DisplayedColumnOrder.Clear();
                _dataProvider.ColumnBelongFixed.Clear();
                int index = 0, fixedIndex = 0;
                // Hidden columns still get a slot in DisplayedColumnOrder, but they get no frozen
                // flag and do not advance fixedIndex.
                foreach (var column in _dataProvider.HeaderOrderedColumns)
                {
                    var cb = new CellDataModel(column, null);
                    cb.DisplayText = column.DisplayName;
                    _dataProvider.DisplayedColumnOrder.Add(index, cb);

                    if (!_dataProvider.HiddenColumns.Contains(column.FieldID))
                    {
                        // The zero-field column steps fixedIndex back so it does not take a frozen
                        // slot. With 2 frozen and visible columns [zero, A, B, C], zero is frozen
                        // at index -1, A at 0, B at 1 and C at 2 is not, so zero plus two columns
                        // stay frozen.
                        if (column.FieldID == QuoteFields.zero.FieldID)
                        {
                            fixedIndex--;
                        }

                        if (fixedIndex < _dataProvider.FrozenColumnCount)
                        {
                            _dataProvider.ColumnBelongFixed.Add(column.FieldID, true);
                            // The frozen width is the sum of the widths of the columns marked
                            // frozen, starting from the 0 set above.
                            _dataGridPanel.FrozonColumnWidth += _dataProvider.ColumnDefinitions[column].width;
                        }
                        else
                        {
                            _dataProvider.ColumnBelongFixed.Add(column.FieldID, false);
                        }

                        ++fixedIndex;
                    }

                    ++index;
                }
            }
            else
            {
                _tempFrozenColumnNumber = FrozenColumnCount;
                FrozenColumnCount = 0;
                _dataGridPanel.FrozonColumnWidth = 0;
            }
            SetDrawingArea();
            RequestDisplayedDataAsync(DisplayedSecurities, RequestFields);
        }

        /// <summary>
        /// Ignores null or unknown fields. The column index -1 is harmless because
        /// SetGridColumnWidth reads only the field and the width.
        /// </summary>
        public void SyncColumnWidthByField(QuoteField field, int width)
        {
            if (field == null || !_dataProvider.ColumnDefinitions.ContainsKey(field))
                return;

            var args = new ColumnArgs(field, -1)
            {
                ColumnWidth = width
            };
            SetGridColumnWidth(args);
        }

        /// <summary>
        /// Applies a new width as a difference. Going from 80 to 100 gives +20, so a total width of
        /// 500 becomes 520, and the frozen width also grows by 20 if the column is frozen. The
        /// re-request timer is stopped before the zero-difference check, so it stays stopped even
        /// when nothing changes.
        /// </summary>
        private void SetGridColumnWidth(ColumnArgs args)
        {
            if (args?.QuoteField == null || !_dataProvider.ColumnDefinitions.TryGetValue(args.QuoteField, out RelatedQuotationDefinition rqdef))
                return;

            _requestAgaintimer?.Stop();
            var oldWidth = rqdef.width;
            var widthDiff = args.ColumnWidth - oldWidth;

            if (widthDiff == 0)
                return;

            rqdef.width = args.ColumnWidth;
            _dataGridPanel.TotalWidth += widthDiff;

            // Cached row and column geometry depends on column widths and must be rebuilt before
            // the scroll bar maximum and the replot use them.
            InvalidateRowColumnCache();
            SetScrollbarMaxValue(_dataGridPanel.TotalWidth, true);
            // Only frozen columns change the frozen width, and that width changes the drawing
            // area, so SetDrawingArea runs only in that case.
            if (_dataProvider.ColumnBelongFixed.TryGetValue(args.QuoteField.FieldID, out bool belongFixed) && belongFixed)
            {
                _dataGridPanel.FrozonColumnWidth += widthDiff;
                SetDrawingArea();
            }
            ReplotDataGrid();
        }

        private string ResolveSecurityCodeBrushKey(Security security)
        {
            return Business.Formatting.FieldColorKeyConverter.ResolveSecurityCodeBrushKey(
                security,
                IsCurrentWatchListIdentitySource());
        }

        /// <summary>
        /// True when the current watch list is an option, security or index-futures list, or when
        /// the board type is one of the listed option boards. A missing config counts as
        /// WatchListType.All, which is true only when the board type matches.
        /// </summary>
        private bool IsCurrentWatchListIdentitySource()
        {
            var watchListType = CurrentSecurityGridConfig?.CurrentWatchListType ?? WatchListType.All;
            return watchListType == WatchListType.OptionList
                || watchListType == WatchListType.SecurityList
                || watchListType == WatchListType.IndexFuturesList
                || _mBoardType == board_type.option_overview
                || _mBoardType == board_type.option_sprd_outrights
                || _mBoardType == board_type.option_futures
                || _mBoardType == board_type.option_sprd_calendars
                || _mBoardType == board_type.option_sprd_new
                || _mBoardType == board_type.option_sprd_box
                || _mBoardType == board_type.future_listed_options;
        }

        /// <summary>
        /// Does nothing before the panel exists, so it has to be called again once the panel is
        /// created for the flag to take effect.
        /// </summary>
        private void UpdateIdentityBrushSource()
        {
            if (_dataGridPanel != null)
            {
                _dataGridPanel.UseWatchListIdentityBrush = IsCurrentWatchListIdentitySource();
            }
        }

        /// <summary>
        /// Empty hook for subclasses; it can change a cell and its background colour key before
        /// drawing.
        /// </summary>
        protected virtual void AdjustCellData(CellDataModel cellData, QuoteField field, ref string backGroundColorKey)
        {
        }

        /// <summary>
        /// Clears displayed data, the background timer event and the selection, and sets the
        /// selected row to -1. Visual recycling is queued on the dispatcher, so visuals are
        /// recycled after this method returns.
        /// </summary>
        protected virtual void EmptyGridData()
        {
            _dataProvider.AllDisplayedData.Clear();
            _backgroundTimerEvent = null;
            _dataProvider.SelectedSecurities.Clear();
            _dataGridPanel.SetSelectedRowIndex(-1);
            RecycleAllVisuals();
        }

        /// <summary>
        /// The offset is clamped first, and a clamped value equal to the current offset does
        /// nothing. With requestData the full SetHorizontalOffset path is taken; otherwise only the
        /// rendering offset is applied and the internal horizontal bar is hidden when needed, with
        /// no data request here.
        /// </summary>
        public void ApplyExternalHorizontalOffset(int value, bool requestData = true)
        {
            int targetOffset = ClampHorizontalOffset(value);
            if ((int)_dataProvider.HorizontalOffset == targetOffset)
            {
                return;
            }

            if (requestData)
            {
                SetHorizontalOffset(targetOffset);
                return;
            }

            ApplyHorizontalOffsetForRendering(targetOffset);
            HideInternalHorizontalScrollBarIfNeeded();
        }

        /// <summary>
        /// Tunnel routing with handledEventsToo lets the widget see press, release and capture loss
        /// even when the scroll bar's own parts have already handled them, so the pressed flag
        /// cannot get stuck.
        /// </summary>
        private void RegisterHoverScrollBarInteractions(ScrollBar scrollBar)
        {
            scrollBar.AddHandler<PointerPressedEventArgs>(PointerPressedEvent, OnScrollBarPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            scrollBar.AddHandler<PointerReleasedEventArgs>(PointerReleasedEvent, OnScrollBarPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            scrollBar.AddHandler<PointerCaptureLostEventArgs>(PointerCaptureLostEvent, OnScrollBarPointerCaptureLost, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        /// <summary>
        /// The hover flag and the pressed flag together drive UpdateScrollBarVisibility.
        /// </summary>
        private void SecurityPaintGridBaseWidget_PointerEntered(object sender, PointerEventArgs e)
        {
            _isPointerOverScrollHost = true;
            UpdateScrollBarVisibility();
        }

        private void SecurityPaintGridBaseWidget_PointerExited(object sender, PointerEventArgs e)
        {
            // Leaving the widget also clears the panel's hover highlight, so no row stays
            // highlighted.
            _isPointerOverScrollHost = false;
            _dataGridPanel.ClearMouseOverColor();
            UpdateScrollBarVisibility();
        }

        private void SecurityPaintGridBaseWidget_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            Focus(NavigationMethod.Unspecified);
        }

        private void OnScrollBarPointerPressed(object sender, PointerPressedEventArgs e)
        {
            _isScrollBarPointerPressed = true;
            UpdateScrollBarVisibility();
        }

        private void OnScrollBarPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            _isScrollBarPointerPressed = false;
            UpdateScrollBarVisibility();
        }

        /// <summary>
        /// Capture loss is treated like a release, because a release may never arrive once capture
        /// is gone.
        /// </summary>
        private void OnScrollBarPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            _isScrollBarPointerPressed = false;
            UpdateScrollBarVisibility();
        }

        /// <summary>
        /// The horizontal wheel helper is tried first. Vertical deltas are scaled by StepCount, at
        /// least 1, and accumulated; the whole part moves OrderBegin and the fraction is carried
        /// over. With step 3 and delta 0.4 the accumulator reaches 1.2, the grid moves 1 row up and
        /// 0.2 is kept. Positive deltas scroll toward the top.
        /// </summary>
        private void _dataGridPanel_PointerWheelChanged(object sender, PointerWheelEventArgs e)
        {
            if (
                HorizontalScrollbarIsVisible &&
                _horizontalScrollBar.Maximum > 0 &&
                HorizontalWheelScrollBehavior.TryHandleHorizontalWheel(_horizontalScrollBar, e))
            {
                return;
            }

            if (!VerticalScrollbarIsVisible)
                return;

            var step = Math.Max(1, _dataProvider.StepCount);
            _wheelDeltaAccumulator += e.Delta.Y * step;

            // Truncates toward zero in both directions, so small opposite-signed movements cancel
            // in the accumulator instead of each moving a row.
            int wheelDelta = _wheelDeltaAccumulator > 0
                ? (int)Math.Floor(_wheelDeltaAccumulator)
                : (int)Math.Ceiling(_wheelDeltaAccumulator);
            if (wheelDelta == 0)
            {
                e.Handled = true;
                return;
            }

            _wheelDeltaAccumulator -= wheelDelta;
            Key key = wheelDelta < 0 ? Key.PageDown : Key.PageUp;

            int count = Math.Abs(wheelDelta);

            var supportSmallWindowGridScroll = false;
            // Wrap-around scrolling is enabled only for calls with a null sender when the config
            // allows small-window scrolling.
            if (sender == null && CurrentSecurityGridConfig.IsSupportSmallWindowGridScroll)
            {
                supportSmallWindowGridScroll = true;
            }

            // The last valid top row; with 100 rows and a page of 20 it is 80, and it never goes
            // below 0.
            int bottomOffset = Math.Max(0, _dataProvider.TotalCount - Math.Max(1, _dataProvider.RowCount));
            if (key == Key.PageUp)
            {
                if (_dataProvider.OrderBegin <= 0)
                {
                    // At the top with no wrap, or with nothing to wrap to, the wheel event is
                    // consumed without moving.
                    if (!supportSmallWindowGridScroll || bottomOffset <= 0)
                    {
                        e.Handled = true;
                        return;
                    }
                    else
                    {
                        SetScrollbarValue(bottomOffset, false);
                    }
                }
                else
                {
                    SetScrollbarValue(_dataProvider.OrderBegin - count, false);
                }
            }
            else if (key == Key.PageDown)
            {
                if (_dataProvider.OrderBegin >= bottomOffset)
                {
                    // Wrapping from the bottom jumps to row 0 and returns without marking the
                    // event handled.
                    if (supportSmallWindowGridScroll)
                    {
                        SetScrollbarValue(0, false);
                        return;
                    }

                    e.Handled = true;
                    return;
                }
                else
                {
                    SetScrollbarValue(_dataProvider.OrderBegin + count, false);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// A horizontal bar resize changes the visible columns, so the request list is flagged for
        /// recalculation.
        /// </summary>
        private void HorizontalScrollBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _isNeedCalcRequestList = true;
        }

        /// <summary>
        /// Ignores changes made by code (suppress flag), changes while the bar is hidden, and
        /// changes when no rows are shown. The grid scrolls at once through
        /// ApplyHorizontalOffsetForRendering, while the data request goes through the throttled
        /// path.
        /// </summary>
        private void HorizontalScrollBar_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_suppressHorizontalScrollValueChanged)
            {
                return;
            }

            if (!HorizontalScrollbarIsVisible)
            {
                return;
            }

            if (DisplayedSecurities == null || DisplayedSecurities.Count == 0)
                return;

            int targetOffset = ClampHorizontalOffset((int)_horizontalScrollBar.Value);
            // An unchanged offset is still applied when a recalculation is pending, so a stale
            // request list gets refreshed.
            if ((int)_dataProvider.HorizontalOffset == targetOffset && !_isNeedCalcRequestList)
            {
                return;
            }

            ApplyHorizontalOffsetForRendering(targetOffset);
            RaiseScrollRequestThrottled(SecuritiesRequestSource.ScrollBarChanged);
        }

        private void VerticalScrollBar_PreviewMouseDown()
        {
        }

        private void VerticalScrollBar_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_suppressVerticalScrollValueChanged)
            {
                return;
            }

            var newValue = (int)_verticalScrollBar.Value;
            // Skips values equal to the current top row, and a value equal to TotalCount, which
            // lies past the last valid top row.
            if (_dataProvider.OrderBegin == newValue || _verticalScrollBar.Value == _dataProvider.TotalCount)
                return;

            // The preview frame moves the rows on the next render, while the throttled request
            // fetches data for the new position.
            QueueScrollPreviewFrame(newValue);

            RaiseScrollRequestThrottled(SecuritiesRequestSource.ScrollBarChanged);
        }

        /// <summary>
        /// Clamps the target to [0, TotalCount - RowCount] before queueing; with 100 rows and 20
        /// visible, a target of 95 becomes 80. A frame is requested only when the scheduler's
        /// QueuePreview returns true.
        /// </summary>
        private void QueueScrollPreviewFrame(int targetOrderBegin)
        {
            int maxOrderBegin = Math.Max(0, _dataProvider.TotalCount - Math.Max(0, _dataProvider.RowCount));
            int clampedTargetOrderBegin = Math.Clamp(targetOrderBegin, 0, maxOrderBegin);
            if (_scrollRenderFrameScheduler.QueuePreview(clampedTargetOrderBegin))
            {
                RequestScrollAnimationFrame();
            }
        }

        private void RequestScrollAnimationFrame()
        {
            // Without a TopLevel there is no animation frame to hook, so the frame is posted to
            // the dispatcher at Render priority.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
            {
                Dispatcher.UIThread.Post(ApplyScrollRenderFrame, DispatcherPriority.Render);
                return;
            }

            topLevel.RequestAnimationFrame(_ =>
            {
                ApplyScrollRenderFrame();
            });
        }

        /// <summary>
        /// The frame is taken before the disposing check, so queued work is consumed even while the
        /// widget is going away. A preview sets OrderBegin and preview mode. If the preview handler
        /// has already replotted, no repaint follows; otherwise the cached list may supply the rows
        /// and force a repaint. A repaint request carried by the frame also triggers one.
        /// </summary>
        private void ApplyScrollRenderFrame()
        {
            ScrollRenderFrameWork frame = _scrollRenderFrameScheduler.TakeFrame();
            if (_isDisposing)
            {
                return;
            }

            bool skipRepaintBecauseAlreadyReplotted = false;
            bool repaintDataVisual = frame.RepaintRequested;
            if (frame.HasPreviewTarget)
            {
                _dataProvider.OrderBegin = frame.TargetOrderBegin;
                _dataProvider.IsScrollPreviewMode = true;
                if (TryHandleScrollPreviewFrame(frame.TargetOrderBegin))
                {
                    skipRepaintBecauseAlreadyReplotted = true;
                }
                else if (TryPrepareScrollPreviewFromCache())
                {
                    repaintDataVisual = true;
                }
            }

            if (!skipRepaintBecauseAlreadyReplotted && repaintDataVisual)
            {
                ReplotDataOnly();
            }
        }

        /// <summary>
        /// With row data held by index the cache is not used, and preview mode is switched off.
        /// Otherwise the local list is preferred and the cached full list is used when the local
        /// list is empty.
        /// </summary>
        private bool TryPrepareScrollPreviewFromCache()
        {
            if (_dataProvider.RowDataByIndex != null)
            {
                _dataProvider.IsScrollPreviewMode = false;
                return false;
            }

            var sourceSecurities = LocalSecurities != null && LocalSecurities.Count > 0
                ? LocalSecurities
                : _cachedFullSecurityList;

            if (sourceSecurities == null || sourceSecurities.Count == 0)
            {
                return false;
            }

            bool usesCachedFullList = ReferenceEquals(sourceSecurities, _cachedFullSecurityList)
                || (LocalSecurities != null && ReferenceEquals(sourceSecurities, LocalSecurities));

            if (ColumnSortable
                && _dataProvider.SortField.FieldID != 0
                && !_dataProvider.LocalSortFields.Contains(_dataProvider.SortField)
                && !_dataProvider.SortField.Equals(QuoteFields.full_code)
                && !_dataProvider.SortField.Equals(QuoteFields.original_code)
                && !usesCachedFullList)
            {
                return false;
            }

            var orderBegin = _dataProvider.OrderBegin;
            var pageCount = _dataProvider.RowCount;
            if (pageCount <= 0)
            {
                return false;
            }

            // Rows left from OrderBegin, capped at one page; 50 securities, OrderBegin 45 and a
            // page of 20 give 5. An OrderBegin past the end gives 0 and the method returns false.
            int count = Math.Max(0, Math.Min(sourceSecurities.Count - orderBegin, pageCount));
            if (count <= 0)
            {
                return false;
            }

            // Fills the displayed order with that slice, then warms the identity cache for it so
            // the repaint can draw identities before live data arrives.
            SetDisplayedDataOrderAndAliases(sourceSecurities, orderBegin, count);
            _dataProvider.WarmPreviewIdentityCache(_dataProvider.DisplayedDataOrder);
            return true;
        }

        /// <summary>
        /// Calls from other threads are re-posted to the UI thread at Render priority, because the
        /// scheduler and the frame request are only touched there. A frame is requested only when
        /// QueueRepaint returns true.
        /// </summary>
        private void QueueScrollDataRepaint()
        {
            if (_isDisposing)
            {
                return;
            }

            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(QueueScrollDataRepaint, DispatcherPriority.Render);
                return;
            }

            if (_scrollRenderFrameScheduler.QueueRepaint())
            {
                RequestScrollAnimationFrame();
            }
        }

        /// <summary>
        /// Calls ConsumePendingRepaint on the scheduler, then replots data directly instead of
        /// waiting for a frame.
        /// </summary>
        private void ReplotSettledScrollData()
        {
            _scrollRenderFrameScheduler.ConsumePendingRepaint();
            ReplotDataOnly();
        }

        /// <summary>
        /// Defaults to true; subclasses can override it to return false.
        /// </summary>
        protected virtual bool SupportsActiveScrollSnapshotFromCachedOrder => true;

        /// <summary>
        /// Three flags coordinate the snapshot request. Pending means a snapshot is wanted,
        /// scheduled means the timer is armed, and in flight means a request is running. Pending is
        /// set before the early return, so a scroll during a scheduled or running request is kept
        /// and served by a later execution. The delay is computed from the last snapshot tick and
        /// the interval, with a minimum of 1 ms.
        /// </summary>
        private void ScheduleActiveScrollSnapshotRequest()
        {
            if (_isDisposing)
            {
                return;
            }

            _activeScrollSnapshotPending = true;
            if (_activeScrollSnapshotScheduled || _activeScrollSnapshotRequestInFlight)
            {
                return;
            }

            _activeScrollSnapshotScheduled = true;
            int delayMs = ScrollSnapshotRequestScheduler.CalculateDelayMilliseconds(
                _lastActiveScrollSnapshotTick,
                Environment.TickCount64,
                ActiveScrollSnapshotIntervalMilliseconds);
            _activeScrollSnapshotTimer.Stop();
            _activeScrollSnapshotTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, delayMs));
            _activeScrollSnapshotTimer.Start();
        }

        /// <summary>
        /// Stopping the timer first makes it fire once per schedule.
        /// </summary>
        private void ActiveScrollSnapshotTimer_Tick(object sender, EventArgs e)
        {
            _activeScrollSnapshotTimer.Stop();
            ExecuteActiveScrollSnapshotRequest();
        }

        /// <summary>
        /// Clears the scheduled flag first so a later scroll can arm the timer again. The tick is
        /// recorded before the securities are built, so a failed build still counts toward the
        /// interval. The in-flight flag is set here and is not cleared in this method.
        /// </summary>
        private void ExecuteActiveScrollSnapshotRequest()
        {
            _activeScrollSnapshotScheduled = false;
            if (!_activeScrollSnapshotPending || _isDisposing)
            {
                return;
            }

            _activeScrollSnapshotPending = false;
            _lastActiveScrollSnapshotTick = Environment.TickCount64;
            if (!TryBuildActiveScrollSnapshotSecurities(out var securities))
            {
                return;
            }

            _activeScrollSnapshotRequestInFlight = true;
            RequestActiveScrollSnapshotAsync(securities);
        }

        /// <summary>
        /// Drops any wanted snapshot and disarms the timer; a request already in flight keeps its
        /// flag.
        /// </summary>
        private void CancelActiveScrollSnapshotSchedule()
        {
            _activeScrollSnapshotPending = false;
            _activeScrollSnapshotScheduled = false;
            _activeScrollSnapshotTimer.Stop();
        }
    }
}

/*
 * Implements the painting side of the security grid, which draws cells directly through a panel
 * rather than using per-cell controls. Theme, watch-list and name-badge changes are first written
 * into the cached cell models (brush keys, badge index, note text), and then one of the replot
 * paths redraws the whole grid, only the data, or selected rows. Full and data-only replots run
 * synchronously under `_uiLock`, while row replots and visual recycling are queued on the UI
 * thread through one shared `_pushUIOperation`. Column drag and resize rebuild the frozen-column
 * bookkeeping in `_dataProvider` before the drawing area is reset. Wheel and scrollbar input is
 * turned into integer `OrderBegin` values or horizontal offsets, and vertical preview frames are
 * coalesced through `_scrollRenderFrameScheduler` before data is requested.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Util;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalvaRia.Logging;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.WatchList;
using System.Net.Http;
using GalvaRia.Interface;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Model.Note;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 銘柄別グリッドのベースクラス（DrawingVisual直接描画版）
    /// </summary>
    public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver, ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridFirstRowScroll, ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig, IQuoteTableActions
    {
        private static void AddSecurityCodeAlias(HashSet<string> aliases, string code)
        {
            // Blank or null codes add nothing, so callers can pass optional code fields without
            // checking them first.
            if (string.IsNullOrWhiteSpace(code))
            {
                return;
            }

            string normalized = code.Trim();
            aliases.Add(normalized);

            string withoutAt = normalized.TrimStart('@');
            // A code made only of '@' characters trims to empty, and empty strings are never added
            // as aliases.
            if (!string.IsNullOrEmpty(withoutAt))
            {
                aliases.Add(withoutAt);
            }

            string safe = new string(withoutAt.Where(char.IsLetterOrDigit).ToArray());
            if (!string.IsNullOrEmpty(safe))
            {
                aliases.Add(safe);
            }
        }

        /// <summary>
        /// Builds the list sent for realtime quotes in display order; the shared `seen` set makes a
        /// security shown on several rows appear only once.
        /// </summary>
        private List<Security> BuildRealtimeRequestSecurities(IReadOnlyList<Security> displaySecurities)
        {
            List<Security> requestList = new(displaySecurities.Count);
            HashSet<Security> seen = new();

            foreach (Security displaySecurity in displaySecurities)
            {
                AddRealtimeRequestSecurity(requestList, seen, displaySecurity);
            }

            return requestList;
        }

        private static void AddRealtimeRequestSecurity(List<Security> requestList, HashSet<Security> seen, Security security)
        {
            // Null/bad securities, unsupported ones and any security already collected are
            // skipped; `seen.Add` both tests and records, so the first occurrence wins.
            if (Security.IsNullOrBad(security) ||
                security.isUnsurpport ||
                !seen.Add(security))
            {
                return;
            }

            requestList.Add(security);
        }

        private void LogOptionKeyFallback(Security displayedSecurity, Security repliedSecurity)
        {
            // `Interlocked.Increment` keeps the count correct when replies arrive on several
            // threads; only the first five option fallbacks are logged.
            if (Interlocked.Increment(ref _optionKeyFallbackLogCount) > 5)
            {
                return;
            }

            LogHelper.Quote.LogInfo(
                $"[{GetType().Name}] Option key fallback: displayed={displayedSecurity} reply={repliedSecurity} " +
                $"displayAliases={string.Join("/", GetOptionCodeAliases(displayedSecurity))} " +
                $"replyAliases={string.Join("/", GetOptionCodeAliases(repliedSecurity))}");
        }

        private void LogSecurityKeyFallback(Security displayedSecurity, Security repliedSecurity)
        {
            // Option securities on either side are routed to the option logger, which has its own
            // counter and its own cap.
            if (displayedSecurity.Market.IsOption() || repliedSecurity.Market.IsOption())
            {
                LogOptionKeyFallback(displayedSecurity, repliedSecurity);
                return;
            }

            // Non-option fallbacks stop being logged once the counter passes
            // `FrozenColumnCountMaximum`.
            if (Interlocked.Increment(ref _securityKeyFallbackLogCount) > FrozenColumnCountMaximum)
            {
                return;
            }

            LogHelper.Quote.LogInfo(
                $"[{GetType().Name}] Security key fallback: displayed={displayedSecurity} reply={repliedSecurity} " +
                $"displayAliases={string.Join("/", GetSecurityCodeAliases(displayedSecurity))} " +
                $"replyAliases={string.Join("/", GetSecurityCodeAliases(repliedSecurity))}");
        }

        private void LogRealtimeReplyNormalization(Security requestedSecurity, Security repliedSecurity)
        {
            // Same capped, thread-safe logging pattern, used when a realtime reply's key had to be
            // normalised to the requested security.
            if (Interlocked.Increment(ref _realtimeReplyNormalizationLogCount) > FrozenColumnCountMaximum)
            {
                return;
            }

            LogHelper.Quote.LogInfo(
                $"[{GetType().Name}] Realtime reply normalized: requested={requestedSecurity} reply={repliedSecurity} " +
                $"requestedAliases={string.Join("/", GetSecurityCodeAliases(requestedSecurity))} " +
                $"replyAliases={string.Join("/", GetSecurityCodeAliases(repliedSecurity))}");
        }

        /// <summary>
        /// テーマ切替時にレンダリングキャッシュを更新して公開面を再描画する
        /// </summary>
        private void RefreshThemeBrushes()
        {
            // Any failure is reported through APMException instead of propagating into the
            // theme-change caller.
            try
            {
                // 1. 全セルデータのブラシキャッシュを無効化
                foreach (var dataModel in _dataProvider.AllDisplayedData.Values)
                {
                    foreach (var cellData in dataModel.Values)
                    {
                        // Cells keep resolved brushes, so they must be invalidated before the
                        // replot or old-theme colours would be drawn again.
                        cellData.InvalidateBrushCache();
                    }
                }
                // 2. 列ヘッダーのキャッシュも無効化
                foreach (var headerCell in _dataProvider.DisplayedColumnOrder.Values)
                {
                    headerCell.InvalidateBrushCache();
                }
                // 3. グリッド外部描画状態をクリアしてから再描画
                _dataGridPanel.HandleThemeColorChanged();
                ReplotDataGrid();
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.RefreshThemeBrushes",
                    "SecurityPaintWidget.RefreshThemeBrushes error:" + ex.ToString());
            }
        }

        private void UpdateCellName(DataGridBaseEventArgs e)
        {
            // Only selection events carrying at least one security trigger a name refresh; other
            // event types and empty selections are ignored.
            if (e is not SelectedSecuritiesArgs selectedSecurities ||
                selectedSecurities.SelectedSecurities == null ||
                selectedSecurities.SelectedSecurities.Count == 0)
            {
                return;
            }

            RefreshSecurityNameAppearance(selectedSecurities.SelectedSecurities);
        }

        private void RefreshSecurityNameAppearance(IEnumerable<Security> securities)
        {
            // Nothing is done when there is no grid content or when the layout has no
            // security-name column to restyle.
            if (securities == null || DisplayedSecurities == null || DisplayedSecurities.Count == 0)
            {
                return;
            }

            if (!_dataProvider.ColumnDefinitions.TryGetValue(QuoteFields.security_name, out RelatedQuotationDefinition nameDefinition))
            {
                return;
            }

            HashSet<int> changedRows = new();
            foreach (Security security in securities)
            {
                if (Security.IsNullOrBad(security))
                {
                    continue;
                }

                // `IndexOf` gives the first row holding the security; securities not currently
                // displayed are skipped.
                int rowIndex = DisplayedSecurities.IndexOf(security);
                if (rowIndex < 0)
                {
                    continue;
                }

                // The row is recorded even when no name cell exists yet; the HashSet keeps rows
                // unique when the input repeats a security.
                changedRows.Add(rowIndex);
                if (_dataProvider.AllDisplayedData.TryGetValue(security, out ConcurrentDictionary<uint, CellDataModel> rowCells) &&
                    rowCells.TryGetValue(QuoteFields.security_name.FieldID, out CellDataModel nameCell))
                {
                    // Cached field values may be missing for a security; `cachedValues` is then
                    // null, and the resolver falls back to an empty dictionary.
                    _securityFieldDataCache.TryGetValue(security, out Dictionary<QuoteField, object> cachedValues);
                    ApplySecurityNameAppearance(security, nameCell, nameDefinition, cachedValues);
                }
            }

            if (changedRows.Count > 0)
            {
                // Rows are sorted ascending before the asynchronous row replot; for input rows {7,
                // 2, 7} this passes [2, 7].
                List<int> rowIndexes = changedRows.ToList();
                rowIndexes.Sort();
                ReplotSpecificRows(rowIndexes);
            }
        }

        /// <summary>
        /// ウォッチリストが既存セルを再利用している場合でも、銘柄名と銘柄コードの色を
        /// 現在のグリッド文脈で作り直す。名称色は入力優先度を保ったまま市場に解決する。
        /// </summary>
        private void RefreshWatchListAppearance()
        {
            // A missing name definition leaves `nameDefinition` null; code-column colours are
            // still refreshed in that case.
            _dataProvider.ColumnDefinitions.TryGetValue(QuoteFields.security_name, out RelatedQuotationDefinition nameDefinition);
            bool changed = false;
            foreach (var (security, rowCells) in _dataProvider.AllDisplayedData)
            {
                if (nameDefinition != null &&
                    rowCells.TryGetValue(QuoteFields.security_name.FieldID, out CellDataModel nameCell))
                {
                    _securityFieldDataCache.TryGetValue(security, out Dictionary<QuoteField, object> cachedValues);
                    // The cell's current `DisplayText` is passed as known text, so an empty field
                    // cache does not downgrade a readable name to the placeholder colour.
                    string nameKey = ResolveSecurityNameBrushKey(
                        security,
                        nameDefinition,
                        cachedValues,
                        nameCell.DisplayText);
                    // `changed` accumulates over all rows, so the grid is replotted at most once
                    // and only when some key actually differs. Badges are not touched here.
                    changed |= nameCell.ForegroundBrushKey != nameKey;
                    nameCell.ForegroundBrushKey = nameKey;
                }

                if (rowCells.TryGetValue(QuoteFields.full_code.FieldID, out CellDataModel codeCell))
                {
                    string codeKey = ResolveSecurityCodeBrushKey(security);
                    changed |= codeCell.ForegroundBrushKey != codeKey;
                    codeCell.ForegroundBrushKey = codeKey;
                }
            }

            if (changed)
            {
                ReplotDataGrid();
            }
        }

        private string ResolveSecurityNameBrushKey(
            Security security,
            RelatedQuotationDefinition def,
            Dictionary<QuoteField, object> fieldValues,
            string knownDisplayText = null)
        {
            // The code brush key is always computed because it is the fallback whenever the name
            // colour resolves to an empty key.
            string codeBrushKey = ResolveSecurityCodeBrushKey(security);
            Dictionary<QuoteField, object> values = fieldValues ?? new Dictionary<QuoteField, object>();
            string displayText = FieldTextConverter.Convert(
                security,
                QuoteFields.security_name,
                values,
                FieldValueFormat.text);
            // If the cache produces only placeholder text but the cell already shows real text,
            // the real text is used for the colour decision.
            if (FieldTextConverter.IsPlaceholderText(displayText) &&
                !FieldTextConverter.IsPlaceholderText(knownDisplayText))
            {
                displayText = knownDisplayText;
            }

            // Three cases in order: placeholder text gets the secondary text brush; `code_name`
            // colouring takes the market/watch-list name key; any other colour mode is converted
            // from the field values and display text.
            string nameBrushKey = FieldTextConverter.IsPlaceholderText(displayText)
                ? "Brush.TextSecondary"
                : def.m_color == FieldValueColor.code_name
                    ? FieldColorKeyConverter.ResolveSecurityNameBrushKey(security, IsCurrentWatchListIdentitySource())
                    : FieldColorKeyConverter.Convert(
                        security,
                        QuoteFields.security_name,
                        values,
                        def.m_color,
                        displayText,
                        IsCurrentWatchListIdentitySource());
            // An empty result falls back to the code colour, so a name cell never ends up with an
            // empty brush key.
            return string.IsNullOrEmpty(nameBrushKey)
                ? codeBrushKey
                : nameBrushKey;
        }

        private void ApplySecurityNameAppearance(
            Security security,
            CellDataModel cellDataModel,
            RelatedQuotationDefinition def,
            Dictionary<QuoteField, object> fieldValues)
        {
            (string brushKey, int numberBadgeIndex, string noteBadgeText) = ResolveSecurityNameAppearance(
                security,
                def,
                fieldValues,
                cellDataModel.DisplayText);
            // All three appearance values are written together so colour, number badge and note
            // badge stay consistent for the next paint.
            cellDataModel.ForegroundBrushKey = brushKey;
            cellDataModel.SecurityNameNumberBadgeIndex = numberBadgeIndex;
            cellDataModel.SecurityNameNoteBadgeText = noteBadgeText;
        }

        private (string brushKey, int numberBadgeIndex, string noteBadgeText) ResolveSecurityNameAppearance(
            Security security,
            RelatedQuotationDefinition def,
            Dictionary<QuoteField, object> fieldValues,
            string knownDisplayText = null)
        {
            string brushKey = ResolveSecurityNameBrushKey(security, def, fieldValues, knownDisplayText);
            // Without a quote-mark service the number badge index is -1; a missing note service
            // yields a null note for the badge formatter.
            int numberBadgeIndex = _quoteMarkService?.GetNumberMark(security) ?? -1;
            string noteBadgeText = BuildSecurityNameNoteBadgeText(_noteService?.GetLatestNote(security));
            return (brushKey, numberBadgeIndex, noteBadgeText);
        }

        private static string BuildSecurityNameNoteBadgeText(NoteDataModel note)
        {
            // The formatter is called with the fixed argument 4 for every note badge.
            return SecurityNameNoteBadgeFormatter.BuildBadgeText(note, 4);
        }

        private void OnPositionChanged(object sender)
        {
            // A position change restarts the data feed, which re-requests data for the current
            // grid.
            StartDataFeed();
        }



        /// <summary>
        /// 行数等のレイアウトを更新する（RequestSecurityグリッド用）
        /// </summary>
        protected virtual void UpdateLayoutRows()
        {
            // Layout errors are logged and swallowed so that a resize never throws out of the
            // layout pass.
            try
            {
                // The layout is skipped while hidden, not yet loaded, or smaller than
                // `MinimumRenderableSize` in either dimension, since visible row counts would be
                // meaningless then.
                if (!IsVisible || !IsLoaded || Bounds.Height < MinimumRenderableSize || Bounds.Width < MinimumRenderableSize)
                {
                    return;
                }

                // Auto-height mode shows every row at once, so `RowCount` equals `TotalCount`; a
                // row height that is not yet set defaults to 28.
                if (IsAutoHeightMode)
                {
                    _dataProvider.RowCount = _dataProvider.TotalCount;
                    if (_dataProvider.RowHeight <= 0)
                    {
                        _dataProvider.RowHeight = 28;
                    }
                }
                else
                {
                    // Otherwise the panel derives how many rows fit in `_drawingHeight`.
                    _dataGridPanel.CacluateCurrentVisibleRowCount(_drawingHeight);
                }

                SetDrawingArea();

                // The panel's current size is stored as its "previous" size, so later size checks
                // compare against this layout.
                _dataGridPanel.PreActualHeight = _dataGridPanel.Bounds.Height;
                _dataGridPanel.PreActualWidth = _dataGridPanel.Bounds.Width;

                if (VerticalScrollbarIsVisible)
                {
                    // The scrollbar viewport spans the visible rows, and its maximum follows the
                    // local security count when there is one.
                    SetScrollBarViewPortSize(_dataProvider.RowCount);
                    if (LocalSecurities != null && LocalSecurities.Count > 0)
                    {
                        SetScrollbarMaxValue(LocalSecurities.Count);
                    }
                }

                // The flag forces the next data request to recompute which securities and fields
                // are needed for the new layout.
                _isNeedCalcRequestList = true;
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.UpdateLayoutRows", "SecurityPaintWidget.UpdateLayoutRows error:" + ex.ToString());
            }
        }

        /// <summary>
        /// 描画領域を設定
        /// </summary>
        protected void SetDrawingArea()
        {
            // Resetting the drawing area also marks the request list for recalculation, because
            // the visible cells may have changed.
            _isNeedCalcRequestList = true;
            _dataGridPanel.SetDrawingArea(_drawingWidth, _drawingHeight);
        }

        /// <summary>
        /// グリッドの罫線とデータを再描画する
        /// </summary>
        protected void ReplotDataGrid()
        {
            try
            {
                // Grid lines are drawn before data while `_uiLock` is held; unlike the row replot,
                // this runs synchronously on the calling thread.
                lock (_uiLock)
                {
                    _dataGridPanel.ReplotGridLines(IsDrawGridHeaderLines, IsDrawGridDataLines);
                    _dataGridPanel.ReplotDataVisual(null);
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.ReplotDataGrid",
                    "SecurityPaintWidget.ReplotDataGrid error:" + ex.ToString());
            }
        }

        /// <summary>
        /// データ再描画のみ（罫線再描画なし）- ウォッチリスト切り替え等に使用
        /// </summary>
        private void ReplotDataOnly()
        {
            try
            {
                lock (_uiLock)
                {
                    // `refreshHeader: false` leaves the header and grid lines as they are, so only
                    // cell data is redrawn.
                    _dataGridPanel.ReplotDataVisual(null, refreshHeader: false);
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.ReplotDataOnly",
                    "SecurityPaintWidget.ReplotDataOnly error:" + ex.ToString());
            }
        }

        /// <summary>
        /// 行列キャッシュを無効化（ソート・列入替・ウォッチリスト切替時に使用）
        /// </summary>
        private void InvalidateRowColumnCache()
        {
            _dataGridPanel.InvalidateRowColumnCache();
        }

        /// <summary>
        /// 保留中の描画要求を破棄し、全ビジュアルをUIスレッドで再生成する。
        /// </summary>
        protected void RecycleAllVisuals()
        {
            try
            {
                lock (_uiLock)
                {
                    // `_pushUIOperation` is shared with `ReplotSpecificRows`, so a still-pending
                    // row replot or recycle is aborted and replaced by this one.
                    if (_pushUIOperation != null && _pushUIOperation.Status == DispatcherOperationStatus.Pending)
                    {
                        _pushUIOperation.Abort();
                    }
                    // The recycle runs later on the UI thread; the lock only guards swapping the
                    // pending operation.
                    _pushUIOperation = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _dataGridPanel.RecycleAllVisuals();
                    });
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "RecycleAllVisuals", "");
            }
        }
        /// <summary>
        /// 特定の行を再描画
        /// </summary>
        protected void ReplotSpecificRows(List<int> rowIndexs)
        {
            try
            {
                lock (_uiLock)
                {
                    // A pending operation of either kind is aborted first, so at most one queued
                    // UI push exists at a time.
                    if (_pushUIOperation != null && _pushUIOperation.Status == DispatcherOperationStatus.Pending)
                    {
                        _pushUIOperation.Abort();
                    }
                    _pushUIOperation = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                    () =>
                    {
                        // The list is copied to an array only when the UI thread runs the
                        // operation, so changes the caller makes to the list before then are
                        // included.
                        int[] rows = rowIndexs.ToArray();
                        _dataGridPanel.ReplotSpecificRows(rows);
                    });
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "SecurityPaintWidget.ReplotSpecificRows",
                    "SecurityPaintWidget.ReplotSpecificRows error:" + ex.ToString());
            }
        }

        /// <summary>
        /// 列ドラッグで列を入れ替えた時の方法
        /// </summary>
        protected void DragGridColumn(ColumnArgs args)
        {
            // While a drag is in progress every column is marked unfixed, so the dragged column
            // can move freely across the frozen boundary.
            if (!args.DragFinished)
            {
                foreach (var kvp in _dataProvider.ColumnDefinitions)
                {
                    _dataProvider.ColumnBelongFixed[kvp.Key.FieldID] = false;
                }
            }

            // The push is stopped and the request list flagged, because column positions, and with
            // them the visible fields, are changing.
            PushStop();
            _isNeedCalcRequestList = true;

            if (args.DragFinished)
            {
                // When the grid is horizontally scrolled, the frozen count saved at drag start is
                // written back through `FrozenColumnCount`.
                if (_dataProvider.HorizontalOffset > 0)
                {
                    //水平スクロール済状態だと、列固定の考慮が適切でなくなるため、水平スクロールを無効化する
                    FrozenColumnCount = _tempFrozenColumnNumber;
                }

                // On drop, the header order and fixed-column map are rebuilt from
                // `HeaderOrderedColumns`, and the frozen width is summed again from zero.
                _dataGridPanel.FrozonColumnWidth = 0;
                _dataProvider.DisplayedColumnOrder.Clear();
                _dataProvider.ColumnBelongFixed.Clear();
                // `i` indexes every header, hidden ones included; `j` counts only visible columns
                // and decides which of them fall inside the frozen count.
                int i = 0, j = 0;
                foreach (QuoteField field in _dataProvider.HeaderOrderedColumns)
                {
                    CellDataModel header = new(field, null)
                    {
                        DisplayText = field.DisplayName
                    };
                    _dataProvider.DisplayedColumnOrder.Add(i, header);
                    if (!_dataProvider.HiddenColumns.Contains(field.FieldID))
                    {
                        if (field.FieldID == QuoteFields.zero.FieldID)
                        {
                            //0列まで固定列になると（表示非表示に対しても固定枠が変わらなくて不自然。
                            //0列固定させるようなケースもないので計算の都合上表示非表示に影響しない0列を固定とみなさないこと
                            j--;
                        }
                        if (j < _dataProvider.FrozenColumnCount)
                        {
                            _dataProvider.ColumnBelongFixed.Add(field.FieldID, true);
                            // Only fixed columns add their width to `FrozonColumnWidth`; hidden
                            // columns get a header entry but no fixed flag.
                            _dataGridPanel.FrozonColumnWidth += _dataProvider.ColumnDefinitions[field].width;
                        }
                        else
                        {
                            _dataProvider.ColumnBelongFixed.Add(field.FieldID, false);
                        }
                        j++;
                    }
                    i++;
                }
            }
            else
            {
                // On drag start the current frozen count is saved and set to zero, and the frozen
                // width is cleared.
                _tempFrozenColumnNumber = FrozenColumnCount;
                FrozenColumnCount = 0;
                _dataGridPanel.FrozonColumnWidth = 0;
            }

            SetDrawingArea();
            // Data is re-requested for the current securities and fields after the columns were
            // reordered.
            RequestDisplayedDataAsync(DisplayedSecurities, RequestFields, false, true, true, false);
        }

        /// <summary>
        /// 列識別子に対応する表示列の幅を同期させる。
        /// </summary>
        public void SyncColumnWidthByField(QuoteField field, int width)
        {
            if (field == null || !_dataProvider.ColumnDefinitions.ContainsKey(field))
            {
                return;
            }

            // The width is applied through the same path as an interactive resize; the column
            // index is passed as -1.
            ColumnArgs args = new(field, -1)
            {
                ColumnWidth = width,
            };

            SetGridColumnWidth(args);
        }

        /// <summary>
        /// 指定した列幅の設定
        /// </summary>
        private void SetGridColumnWidth(ColumnArgs args)
        {
            // Unknown or null fields are ignored, so synchronising a width for a column this grid
            // lacks does nothing.
            if (args?.QuoteField == null || !_dataProvider.ColumnDefinitions.TryGetValue(args.QuoteField, out RelatedQuotationDefinition column))
            {
                return;
            }

            // The re-request timer is stopped before the width check, so even an unchanged width
            // cancels a pending re-request.
            _requestAgaintimer?.Stop();

            // The delta drives every total: resizing from 80 to 100 gives +20 to `TotalWidth` and,
            // for a fixed column, +20 to `FrozonColumnWidth`.
            int changeWidth = args.ColumnWidth - column.width;

            if (changeWidth == 0)
            {
                return;
            }

            column.width = args.ColumnWidth;
            _dataGridPanel.TotalWidth += changeWidth;
            // Cached row/column geometry depends on column widths, so it must be invalidated
            // before the replot.
            InvalidateRowColumnCache();

            // 水平スクロールバー最大値
            SetScrollbarMaxValue(_dataGridPanel.TotalWidth, true);

            // 列が固定列であるか
            if(_dataProvider.ColumnBelongFixed.TryGetValue(args.QuoteField.FieldID, out bool fieldIsFixed) && fieldIsFixed)
            {
                // A wider fixed area shrinks the scrollable region, so the drawing area is
                // recalculated only in that case.
                _dataGridPanel.FrozonColumnWidth += changeWidth;
                SetDrawingArea();
            }
            ReplotDataGrid();

            return;
        }

        /// <summary>
        /// 銘柄コードの文字色キーを解決する
        /// </summary>
        private string ResolveSecurityCodeBrushKey(Security security)
        {
            // Code colour depends on whether the current grid counts as a watch-list source.
            return FieldColorKeyConverter.ResolveSecurityCodeBrushKey(
                security,
                IsCurrentWatchListIdentitySource());
        }

        /// <summary>
        /// 現在表示中の行データが、空状態では解決できないウォッチリスト由来の優先度を
        /// 持つかを判定する。表示対象が0件でもウォッチリストタブを選択する間は保持する。
        /// </summary>
        private bool IsCurrentWatchListIdentitySource()
        {
            // A stock watch-list config counts as a watch-list source even when it shows zero
            // rows.
            if (CurrentSecurityGridConfig?.CurrentWatchListType == WatchListType.StockWatchList)
            {
                return true;
            }

            // The self-stock board and the five watch-list board types are treated the same way;
            // every other board type returns false.
            if (_mBoardType == board_type.selfstock_type ||
                _mBoardType == board_type.WatchList_CFD ||
                _mBoardType == board_type.WatchList_IDX ||
                _mBoardType == board_type.WatchList_BIN ||
                _mBoardType == board_type.WatchList_FEX ||
                _mBoardType == board_type.WatchList_GHB)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// ウォッチリストの種類に応じた名称色と市場色の読み取り順を、
        /// 再描画前にレンダラーへ明示的に伝える。
        /// </summary>
        private void UpdateIdentityBrushSource()
        {
            if (_dataGridPanel != null)
            {
                // The flag is pushed to the renderer before a redraw so it resolves name and
                // market colours in the watch-list order; without a panel nothing is set.
                _dataGridPanel.UseWatchListIdentityBrush =
                    IsCurrentWatchListIdentitySource();
            }
        }

        /// <summary>
        /// セルのポップアウト表示
        /// </summary>
        protected virtual void AdjustCellData(CellDataModel cellData, QuoteField field, ref string backGroundColorKey)
        {
        }

        /// <summary>
        /// 価格データの削除
        /// </summary>
        protected virtual void EmptyGridData()
        {
            // Clearing the data also drops the background timer event and the selection, and sets
            // the selected row index to -1, so no stale row stays highlighted.
            _dataProvider.AllDisplayedData.Clear();
            _backgroundTimerEvent = null;

            _dataProvider.SelectedSecurities.Clear();
            _dataGridPanel.SetSelectedRowIndex(-1, true, SecuritySelectionSource.PageInternalSelection);
            // Visuals are recycled asynchronously on the UI thread through the shared
            // pending-operation slot.
            RecycleAllVisuals();
        }

        /// <summary>
        /// 外部スクロールバーと同期された横オフセットを反映する。
        /// 表示がまだ固まっていなければ再描画要求を継続し、
        /// 固まっている場合は同期経路を再発火させずに再描画する。
        /// </summary>
        /// <param name="value">横オフセット値。</param>
        /// <param name="requestData">true で通常の水平再描画要求を継続する。</param>
        public void ApplyExternalHorizontalOffset(int value, bool requestData = true)
        {
            // The value is clamped first; an offset equal to the current one ends the call without
            // a redraw or request.
            int clampedValue = ClampHorizontalOffset(value);
            if ((int)_dataProvider.HorizontalOffset == clampedValue)
            {
                return;
            }

            if (requestData)
            {
                // With `requestData` the normal horizontal path runs, including its data request.
                SetHorizontalOffset(clampedValue);
                return;
            }

            // Otherwise only the rendering offset changes, and the internal bar is hidden if
            // needed, so the external scrollbar sync is not fired again.
            ApplyHorizontalOffsetForRendering(clampedValue);
            HideInternalHorizontalScrollBarIfNeeded();
        }

        #region EventInit

        private void RegisterHoverScrollBarInteractions(ScrollBar scrollBar)
        {
            // Tunnel routing with `handledEventsToo` lets these handlers see presses the ScrollBar
            // itself handles, so the bar's pressed state is still tracked.
            scrollBar.AddHandler(
                InputElement.PointerPressedEvent,
                OnScrollBarPointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            scrollBar.AddHandler(
                InputElement.PointerReleasedEvent,
                OnScrollBarPointerReleased,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            scrollBar.AddHandler(
                InputElement.PointerCaptureLostEvent,
                OnScrollBarPointerCaptureLost,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
        }

        private void SecurityPaintGridBaseWidget_PointerEntered(object sender, PointerEventArgs e)
        {
            // Hover and press flags together decide scrollbar visibility, so the bar stays shown
            // while a drag continues outside the host.
            _isPointerOverScrollHost = true;
            UpdateScrollBarVisibility();
        }

        private void SecurityPaintGridBaseWidget_PointerExited(object sender, PointerEventArgs e)
        {
            _isPointerOverScrollHost = false;
            // Leaving the widget clears the hover highlight; otherwise the last hovered row would
            // stay tinted.
            _dataGridPanel.ClearMouseOverColor();
            UpdateScrollBarVisibility();
        }

        private void SecurityPaintGridBaseWidget_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Clicking anywhere in the widget takes keyboard focus, so later key input reaches the
            // grid.
            Focus();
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

        private void OnScrollBarPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            // Losing pointer capture ends the press like a release, so the bar is not left stuck
            // in the pressed state.
            _isScrollBarPointerPressed = false;
            UpdateScrollBarVisibility();
        }

        private void _dataGridPanel_PointerWheelChanged(object sender, PointerWheelEventArgs e)
        {
            // Horizontal wheel input is handled first when the horizontal bar is shown and has
            // range; if the helper takes it, vertical scrolling is skipped.
            if (HorizontalScrollbarIsVisible &&
                _horizontalScrollBar.Maximum > 0 &&
                HorizontalWheelScrollBehavior.TryHandleHorizontalWheel(_horizontalScrollBar, e))
            {
                return;
            }

            if (!VerticalScrollbarIsVisible)
                return;
            // スクロールは整数で受け渡しする（OrderBegin、IntegerUpDown.Value など）。
            // 小数デルタをそのまま int へ代入すると途中値が欠落するため、
            // 小数分を _wheelDeltaAccumulator で保持し1行単位の目盛りだけ適用する。
            int wheelStepMultiplier = Math.Max(1, _dataProvider.StepCount);
            // Example: `StepCount` 3 and `Delta.Y` 0.4 give an accumulator of 1.2, so one step is
            // applied and 0.2 is carried over; -0.5 truncates to 0 and is only kept.
            _wheelDeltaAccumulator += e.Delta.Y * wheelStepMultiplier;
            int wheelSteps = _wheelDeltaAccumulator > 0
                ? (int)Math.Floor(_wheelDeltaAccumulator)
                : (int)Math.Ceiling(_wheelDeltaAccumulator);
            // Sub-step input is marked handled so parent scroll viewers do not act on it.
            if (wheelSteps == 0)
            {
                // 1目盛り未満の入力は端数保持のみ。クアンタム分、多段入力前提で吸収させる。
                e.Handled = true;
                return;
            }
            _wheelDeltaAccumulator -= wheelSteps;
            // Positive steps map to PageUp, which decreases `OrderBegin`; negative steps map to
            // PageDown.
            Key wheelActKey = wheelSteps < 0 ? Key.PageDown : Key.PageUp;
            int wheelStepSize = Math.Abs(wheelSteps);
            bool wheelCycleScroll = false;
            //CustomRankingGridWidgetからシミュレートしてるキーの場合、最終行を上にスクロールしたら最上部に移動する
            if (sender == null && CurrentSecurityGridConfig.IsSupportSmallWindowGridScroll)
            {
                wheelCycleScroll = true;
            }
            // Last valid first row: with 100 securities and 20 visible rows the maximum is 80, and
            // at least one row is assumed visible.
            int maxOrderBegin = Math.Max(0, _dataProvider.TotalCount - Math.Max(1, _dataProvider.RowCount));
            if (wheelActKey == Key.PageUp)
            {
                if (_dataProvider.OrderBegin <= 0)
                {
                    // At the top without cycling, or with nothing to scroll, the input is
                    // swallowed; with cycling the grid jumps to the last page.
                    if (!wheelCycleScroll || maxOrderBegin <= 0)
                    {
                        e.Handled = true;
                        return;
                    }
                    SetScrollbarValue(maxOrderBegin);
                }
                else
                {
                    // 端まで残りが少ない場合も clamp 側で handler 再入を避けるため、
                    // ここでは段数分の対象値をそのまま渡して SetScrollbarValue 側に揃える。
                    SetScrollbarValue(_dataProvider.OrderBegin - wheelStepSize);
                }
            }
            else if (wheelActKey == Key.PageDown)
            {
                // At the bottom with cycling the grid wraps to row 0; that path returns without
                // marking the event handled.
                if (_dataProvider.OrderBegin >= maxOrderBegin)
                {
                    if (wheelCycleScroll)
                    {
                        SetScrollbarValue(0);
                        return;
                    }
                    else
                    {
                        e.Handled = true;
                        return;
                    }
                }
                else
                {
                    SetScrollbarValue(_dataProvider.OrderBegin + wheelStepSize);
                }
            }

            e.Handled = true;
        }

        private void HorizontalScrollBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _isNeedCalcRequestList = true;
        }

        /// <summary>
        /// 水平スクロールバー値変更
        /// </summary>
        private void HorizontalScrollBar_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // プログラムによる初期化・同期は抑止し、ユーザー操作だけを描画要求へ渡す。
            if (_suppressHorizontalScrollValueChanged)
            {
                return;
            }

            if (!HorizontalScrollbarIsVisible)
                return;

            // Nothing is requested while there are no displayed securities.
            if (DisplayedSecurities == null || DisplayedSecurities.Count == 0)
                return;

            int clampedValue = ClampHorizontalOffset((int)_horizontalScrollBar.Value);
            // An unchanged offset still continues when the request list is flagged for
            // recalculation, so a pending layout change gets its data.
            if ((int)_dataProvider.HorizontalOffset == clampedValue && !_isNeedCalcRequestList)
            {
                return;
            }

            ApplyHorizontalOffsetForRendering(clampedValue);
            // Requests are throttled and marked horizontal-only, so scrolling does not re-request
            // every row.
            RaiseScrollRequestThrottled(SecuritiesRequestSource.ScrollBarChanged, horizontalOnly: true);
        }

        private void VerticalScrollBar_PreviewMouseDown()
        {
        }
        /// <summary>
        /// 垂直スクロールバー値変更
        /// </summary>
        private void VerticalScrollBar_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // 初期化と行一覧動的更新の書き戻しは、銘柄要求へ流さずに抑止する。
            if (_suppressVerticalScrollValueChanged)
            {
                return;
            }

            int targetOrderBegin = (int)_verticalScrollBar.Value;
            // A value equal to the current first row, or equal to `TotalCount`, is ignored.
            if (_dataProvider.OrderBegin == targetOrderBegin ||
                _verticalScrollBar.Value == _dataProvider.TotalCount)
            {
                return;
            }

            // A cheap preview frame is queued before the throttled data request, so the grid moves
            // at once while data catches up.
            QueueScrollPreviewFrame(targetOrderBegin);
            RaiseScrollRequestThrottled(SecuritiesRequestSource.ScrollBarChanged);
        }

        private void QueueScrollPreviewFrame(int targetOrderBegin)
        {
            // The target is clamped to [0, `TotalCount` - `RowCount`]; a new frame is requested
            // only when `QueuePreview` returns true.
            int maxOrderBegin = Math.Max(0, _dataProvider.TotalCount - Math.Max(0, _dataProvider.RowCount));
            int clampedTarget = Math.Clamp(targetOrderBegin, 0, maxOrderBegin);
            if (_scrollRenderFrameScheduler.QueuePreview(clampedTarget))
            {
                RequestScrollAnimationFrame();
            }
        }

        private void RequestScrollAnimationFrame()
        {
            TopLevel topLevel = TopLevel.GetTopLevel(this);
            // Without a TopLevel (not attached) there is no animation frame source, so the work is
            // posted at Render priority instead.
            if (topLevel == null)
            {
                Dispatcher.UIThread.Post(
                    ApplyScrollRenderFrame,
                    DispatcherPriority.Render);
                return;
            }

            topLevel.RequestAnimationFrame(_ => ApplyScrollRenderFrame());
        }

        private void ApplyScrollRenderFrame()
        {
            // The frame is taken before the dispose check, so queued work is consumed even if the
            // widget is being torn down.
            ScrollRenderFrameWork frame = _scrollRenderFrameScheduler.TakeFrame();
            if (_isDisposing)
            {
                return;
            }

            bool repaintRequested = frame.RepaintRequested;
            bool repaintAlreadyCompleted = false;
            if (frame.HasPreviewTarget)
            {
                // The preview target becomes the first row at once, and preview mode tells later
                // drawing that real data may not have arrived yet.
                _dataProvider.OrderBegin = frame.TargetOrderBegin;
                _dataProvider.IsScrollPreviewMode = true;

                if (TryHandleScrollPreviewFrame(frame.TargetOrderBegin))
                {
                    // 一致するキャッシュ帯の高速描画では、メタデータ準備と描画一致性検証まで完了している。
                    repaintAlreadyCompleted = true;
                }
                else if (TryPrepareScrollPreviewFromCache())
                {
                    repaintRequested = true;
                }
            }

            // A data-only replot runs only when the frame asked for a repaint and the fast path
            // has not already drawn it; a cache-prepared preview also counts as a repaint request.
            if (!repaintAlreadyCompleted && repaintRequested)
            {
                ReplotDataOnly();
            }
        }
        #endregion EventInit
    }
}

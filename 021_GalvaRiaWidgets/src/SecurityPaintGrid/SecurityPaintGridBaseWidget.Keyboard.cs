/*
 * Handles part of a security quote grid. It throttles basis-data requests, applies real-time
 * pushes to the displayed rows, builds the column list, handles keyboard and hotkey navigation,
 * opens a single-security quotation page, and replaces the local security list. Pushed data flows
 * through DoSubScribeReply, which updates field values and replots the changed rows. For most sort
 * fields it also requests the data again, because the order can change. Header changes stop the
 * push subscription, rebuild the column definitions through SetHeaderList and, once loaded,
 * request the displayed data again. Changes to the local list bump SecuritiesSourceVersion and
 * clear CachedFullSecurityList, so earlier full-list snapshots are treated as stale.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.UI;
using GalvaRia.UI.Controls;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Runtime.CompilerServices;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Interface;
using OFlags = System.Reflection.BindingFlags;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable,
        ISecuritySelectionReceiver,
        ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridFirstRowScroll,
        ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig, IQuoteTableActions
    {
        /// <summary>
        /// Basis data is requested only when the fields include futures_price_diff or
        /// futures_spot_price. Any other field set returns without doing anything.
        /// </summary>
        private async Task RequestHttpFieldDataAsync(ICollection<QuoteField> quoteFields)
        {
            if (quoteFields.Contains(QuoteFields.futures_price_diff) ||
                quoteFields.Contains(QuoteFields.futures_spot_price))
            {
                DateTime nowUtc = DateTime.UtcNow;
                // Calls are throttled to one per 500 ms. If the last request was at t and now is
                // t+300 ms, then 300 < 500 and the call returns. At t+600 ms it proceeds.
                if ((nowUtc - _lastBasisDataRequestUtc).TotalMilliseconds < 500)
                {
                    return;
                }

                // The timestamp is stored before the await. A second call that arrives while the
                // request is still running is therefore throttled too.
                _lastBasisDataRequestUtc = nowUtc;
                await SpotDataManager.Instance.RequestBasisDataAsync();
            }
        }

        /// <summary>
        /// 停止推送接口
        /// </summary>
        public virtual void PushStop()
        {
            // Header and local-list changes call this before they rebuild their columns or
            // securities.
            _viewportSubscriptions.Stop();
        }
        /// <summary>
        /// Applies one push batch. Each dictionary holds one security's fields keyed by QuoteField,
        /// with the security itself stored under full_code. A row is collected only when the value
        /// update reports a change and the security currently has a displayed row index.
        /// </summary>
        protected virtual void DoSubScribeReply(IPushJob<IRealTimePushData> pushJob, IRealTimePushData realTimePushData)
        {
            try
            {
                List<int> updatedRowIndexes = new List<int>();
                List<Security> updatedSecurities = new List<Security>();
                // The cast requires data to be a List of field dictionaries. Any other shape
                // throws, and the catch below logs it.
                foreach (var item in (List<Dictionary<QuoteField, object>>)realTimePushData.data)
                {
                    Security sec = (Security)item[QuoteFields.full_code];
                    // The pushed security and the key its row is displayed under may differ. The
                    // value update uses the pushed security, while the row lookup and background
                    // replot use the resolved displayed one.
                    Security displayedSec = ResolveDisplayedSecurityKey(sec);
                    var changeSet = realTimePushData as IRealTimeFieldMetadata;
                    // When the push data does not implement IRealTimeFieldMetadata, changeSet is
                    // null, and null is passed for both the explicit clears and the context
                    // fields.
                    var filteredData = MarkExplicitFieldClears(sec, item, changeSet?.ExplicitFieldClears);
                    // The && short-circuits, so the displayed-row lookup runs only after an update
                    // that reports a change.
                    if (UpdateSecurityFieldValue(
                            sec,
                            filteredData,
                            isPush: true,
                            contextFields: changeSet?.ContextFields) &&
                        _dataProvider.TryGetDisplayedRowIndex(displayedSec, out int rowIndex))
                    {
                        updatedRowIndexes.Add(rowIndex);
                        updatedSecurities.Add(displayedSec);
                    }
                }

                if (updatedRowIndexes.Count > 0)
                {
                    // Row contents are replotted at once. Background visuals are posted to the UI
                    // thread, so they can draw after this method has returned.
                    ReplotSpecificRows(updatedRowIndexes);
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _dataGridPanel.ReplotBackgroundVisual(updatedSecurities);
                    });
                }

                // && binds tighter than ||, so this reads: (the sort field is none of full_code,
                // original_code or zero) OR the board is AgreementFutures. Sorting by full_code on
                // an ordinary board skips the repeat request. Sorting by a price-like field
                // triggers it.
                if (!_dataProvider.SortField.Equals(QuoteFields.full_code) &&
                    !_dataProvider.SortField.Equals(QuoteFields.original_code) &&
                    !_dataProvider.SortField.Equals(QuoteFields.zero) ||
                    _mBoardType == board_type.AgreementFutures)
                {
                    DoRequestAgain();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed. Values updated before the failure stay
                // updated, but the rows collected so far are not replotted.
                APMException.AddQuoteExceptionAndLocal(ex, "DoSubScribeReply");
            }
        }
        /// <summary>
        /// Returns null when the grid is hidden, has no request fields or shows no securities.
        /// Otherwise it returns a copy of RequestFields with nulls dropped, plus pre_settlement and
        /// the rise/fall display fields.
        /// </summary>
        private List<QuoteField>? GetPushFields()
        {
            var requestFields = new List<QuoteField>(RequestFields);
            if (!IsVisible || requestFields.Count == 0 || DisplayedSecurities.Count == 0)
            {
                return null;
            }

            var returnFields = new List<QuoteField>();
            foreach (var item in requestFields)
            {
                if (item != null)
                {
                    returnFields.Add(item);
                }
            }

            // pre_settlement is always part of the push set, whether or not a column shows it. The
            // Contains check stops it being added twice.
            if (!returnFields.Contains(QuoteFields.pre_settlement))
            {
                returnFields.Add(QuoteFields.pre_settlement);
            }

            // A set of the fields already present is passed along with the list that receives the
            // additions.
            AddRiseFallModeDisplayFields(returnFields, new HashSet<QuoteField>(returnFields));

            return returnFields;
        }
        public board_type GetBordType()
        {
            return _mBoardType;
        }

        /// <summary>
        /// SetBoardType also resyncs the frozen columns. The explicit list stored afterwards
        /// replaces the scheme list in SetHeaderList whenever it is non-empty.
        /// </summary>
        public void SetBoardType(board_type type,List<RelatedQuotationDefinition> headerList)
        {
            SetBoardType(type);
            _outDefineHeaderList = headerList;
        }

        public void SetBoardType(board_type type)
        {
            _mBoardType = type;
            // The frozen column count depends on the board, so every board change recomputes it.
            SyncHeaderSchemeFrozenColumnCount();
        }

        private void SyncHeaderSchemeFrozenColumnCount()
        {
            // Only configs that support column header settings take their frozen count from the
            // scheme. A null config also returns here, leaving FrozenColumnCount unchanged.
            if (CurrentSecurityGridConfig?.IsSupportColumnHeaderSetting != true)
            {
                return;
            }

            // The scheme is looked up under the edit board type that the manager maps from the
            // current board, not under the current board itself.
            board_type editBoardType = GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(_mBoardType);
            // The bool result is not checked. FrozenColumnCount takes the out value either way.
            GridHeaderSchemeManager.Instance.TryGetBoardFrozonCount(editBoardType, true, out int frozenCount);
            FrozenColumnCount = frozenCount;
        }

        /// <summary>
        /// The current sort and the default sort are set to the same field and order. Row reorder
        /// capability is then recomputed for that sort.
        /// </summary>
        public void SetDefaultFields(QuoteField field, SortOrder order)
        {
            _dataProvider.SortField = field;
            _dataProvider.SortOrderType = order;
            _dataProvider.DefaultSortField = field;
            _dataProvider.DefaultSortOrderType = order;
            UpdateRowReorderCapability();
        }

        public IReadOnlySet<uint> HiddenColumnFieldIds
        {
            get { return _hiddenColumnFieldIds; }
            set
            {
                // Null becomes an empty set. Any other value is copied into a new HashSet, so
                // later edits to the caller's set do not reach the grid.
                _hiddenColumnFieldIds = value == null
                    ? new HashSet<uint>()
                    : new HashSet<uint>(value);
                // The scheme board string is passed so that the board check in
                // OnUpdateGridHeaderAsync matches. The call is fire-and-forget.
                OnUpdateGridHeaderAsync(ResolveSchemeBoardType().ToString(), FrozenColumnCount);
            }
        }

        /// <summary>
        /// Maps each field to the system definition whose id equals its FieldID for the current
        /// board. Fields with no match are dropped. A null or empty list returns before push is
        /// stopped, so the columns stay as they are.
        /// </summary>
        public void SetGridColumnHeader(List<QuoteField> headerFields,bool needSave, bool isUpdate)
        {
            if (headerFields == null || headerFields.Count == 0)
            {
                return;
            }
            // Pushes are stopped before the column set changes.
            PushStop();
            var totalDefines = GridHeaderSchemeManager.Instance.GetSystemItemsDefs(_mBoardType);
            var selectedDefines = new List<RelatedQuotationDefinition>();
            foreach (var field in headerFields)
            {
                // Uses a linear Find for each field. A field that appears twice in headerFields
                // adds its definition twice.
                var define = totalDefines.Find(x => x.id == field.FieldID);
                if (define != null)
                {
                    selectedDefines.Add(define);
                }
            }
            _outDefineHeaderList = selectedDefines;
            SetHeaderList();
            // When isUpdate is false, only the columns are rebuilt. Nothing is requested or saved,
            // even if needSave is true.
            if (isUpdate)
            {
                _isNeedCalcRequestList = true;
                if (IsLoaded)
                {
                    // The request runs only once the control is loaded, and its task is not
                    // awaited.
                    RequestDisplayedDataAsync(DisplayedSecurities,RequestFields,false,true,true,false);
                }

                if (needSave)
                {
                    SaveScheme();
                }
            }
        }

        /// <summary>
        /// This is async void, so exceptions are caught here because no caller could observe them.
        /// A hidden grid, or an event for a different scheme board, is ignored.
        /// </summary>
        private async void OnUpdateGridHeaderAsync(string boardTypeStr, int frozenColumnCount)
        {
            try
            {
                // The event's board string must equal this grid's scheme board string. For
                // example, an event for another board leaves FrozenColumnCount untouched.
                if (!IsVisible || boardTypeStr != ResolveSchemeBoardType().ToString())
                {
                    return;
                }

                FrozenColumnCount = frozenColumnCount;
                _isNeedCalcRequestList = true;
                await UpdateHeaderAsync();
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "Security Paint Grid OnUpdateColumnEventAsync error:" + ex.ToString());
            }
        }

        /// <summary>
        /// Follows the same order as SetGridColumnHeader: stop pushes, rebuild the headers, then
        /// request displayed data again only when loaded.
        /// </summary>
        private async Task UpdateHeaderAsync()
        {
            PushStop();
            SetHeaderList();
            if (IsLoaded)
            {
                await RequestDisplayedDataAsync(DisplayedSecurities,RequestFields,false,true,true,false);
            }
        }
        /// <summary>
        /// Builds the columns in stages. It starts from the scheme list for the scheme board, which
        /// is replaced by the explicit list if one is set. Hidden ids are then removed, percentage
        /// headers are replaced for the current board, and the TransformHeaderList hook runs. The
        /// row/column cache is invalidated first, before anything is rebuilt.
        /// </summary>
        protected void SetHeaderList()
        {
            InvalidateRowColumnCache();
            var headerList = GridHeaderSchemeManager.Instance.GetHeaderDefinitionListByType(ResolveSchemeBoardType());
            if(_outDefineHeaderList!=null && _outDefineHeaderList.Count>0)
            {
                //过滤掉境外主营业务数据（暂时执行这个需求）
                headerList = _outDefineHeaderList.Where(definition => definition.id != 920428).ToList();
            }
            // Ids are cast to uint to match the hidden set. For example, a hidden set of {5}
            // removes the definition with id 5.
            if (_hiddenColumnFieldIds.Count > 0)
            {
                headerList = headerList
                    .Where(item => !_hiddenColumnFieldIds.Contains((uint)item.id))
                    .ToList();
            }
            List<RelatedQuotationDefinition> outputList = GridHeaderSchemeManager.Instance.ReplacePercentageHeaders(headerList, _mBoardType);
            // If the replacement returns null, nothing is applied and the previous columns remain.
            if (outputList != null)
            {
                outputList = TransformHeaderList(outputList);
                _dataGridPanel.SetColumnFieldDefintions(outputList);
                // The scrollbar maximum is reset from the new total column width. This call passes
                // true, whereas the row-count calls elsewhere pass false.
                SetScrollbarMaxValue(_dataGridPanel.TotalWidth,true);
            }
        }
        /// <summary>
        /// A subclass hook that runs after all filtering. The base version returns the list
        /// unchanged.
        /// </summary>
        protected virtual List<RelatedQuotationDefinition> TransformHeaderList(List<RelatedQuotationDefinition> list)
        {
            return list;
        }

        /// <summary>
        /// Up and Down do not return, so the checks below still run, but none of them match those
        /// keys. Enter and F5 are marked handled only when a valid security is selected; otherwise
        /// they keep propagating.
        /// </summary>
        private void SecurityPaintGridBaseWidget_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.Up)
            {
                HandleKeyDownUpEvent(e, true);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                HandleKeyDownUpEvent(e, false);
                e.Handled = true;
            }
            if (e.Key == Key.Left)
            {
                HandleKeyLeftRightEvent(true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Right)
            {
                HandleKeyLeftRightEvent(false);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.PageUp)
            {
                HandlePageUpDown(true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.PageDown)
            {
                HandlePageUpDown(false);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter || e.Key == Key.F5)
            {
                if (!Security.IsNullOrBad(_selectedFirstSecurity))
                {
                    DispatchGoToQuotationPage(_selectedFirstSecurity);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Dispatches by hotkey command instead of physical key. The movement cases mark the event
        /// handled here, and the block, note and grouping helpers mark it themselves. A hotkey with
        /// no case leaves e untouched.
        /// </summary>
        public void PreviewKeyDownHandler(HotkeyEnum hotkeyEnum,
            object obj, KeyEventArgs e)
        {
            switch (hotkeyEnum)
            {
                case HotkeyEnum.MoveUp:
                    {
                        HandleKeyDownUpEvent(e, true);
                        e.Handled = true;
                        break;
                    }
                case HotkeyEnum.MoveDown:
                    {
                        HandleKeyDownUpEvent(e, false);
                        e.Handled = true;
                        break;
        
                    }
                case HotkeyEnum.BelongBlock:
                    {
                        BelongBlockHotKey(obj,e);
                        break;
                    }
                case HotkeyEnum.SecurityNote:
                    {
                        SecurityNoteHotKey(obj,e);
                        break;
                    }
                case HotkeyEnum.MoveRight:
                    {
                        HandleKeyLeftRightEvent(false);
                        e.Handled = true;
                        break;
                    }
                case HotkeyEnum.MoveLeft:
                    {
                        HandleKeyLeftRightEvent(true);
                        e.Handled = true;
                        break;
                    }
                case HotkeyEnum.PageUp:
                    {
                        HandlePageUpDown(true);
                        e.Handled = true;
                        break;
                    }
                case HotkeyEnum.PageDown:
                    {
                        HandlePageUpDown(false);
                        e.Handled = true;
                        break;
                    }
                case HotkeyEnum.InsertFavouritePage:
                    {
                        InsertFavouritePageHotKey(obj,e);
                        break;
                    }
                case HotkeyEnum.DeleteFavouritePage:
                    {
                        DeleteFavouritePageHotKey(obj,e);
                        break;
                    }
                case HotkeyEnum.GroupMultipleOf4:
                    {
                        GroupMultipleOf4HotKey(obj,e);
                        break;
                    }
                case HotkeyEnum.GroupMultipleOf9:
                    {
                        GroupMultipleOf9HotKey(obj,e);
                        break;
                    }
                case HotkeyEnum.GroupMultipleOf16:
                    {
                        GroupMultipleOf16HotKey(obj,e);
                        break;
                    }
                case HotkeyEnum.GroupMultipleOf25:
                    {
                        GroupMultipleOf25HotKey(obj,e);
                        break;
                    }
            }
        }
        /// <summary>
        /// 键盘上下处理事件
        /// </summary>
        /// <param name="e"></param>
        /// <param name="isUp"></param>
        protected virtual void HandleKeyDownUpEvent(KeyEventArgs e, bool isUp)
        {
            // Navigation skips entries that are null, bad or flagged isUnsurpport. With no current
            // selection, the first displayed entry is selected and the key press ends there.
            if (DisplayedSecurities == null || DisplayedSecurities.Count <= 0)
            {
                return;
            }
            // Both the security and the index must be unset for that shortcut. A valid index with
            // a bad security still goes on to the stepping below.
            if (Security.IsNullOrBad(_selectedFirstSecurity) && _selectedIndex < 0)
            {
                var security = DisplayedSecurities.FirstOrDefault();
                if (security != null)
                {
                    SetSelectedSecurity(security, -1);
                }

                return;
            }
            int index = _selectedIndex;
            if (isUp)
            {
                bool find = false;
                // Stepping up scans backwards. From index 3, with row 2 bad and row 1 good, the
                // index goes to 2 and then 1, and row 1 is selected. With no usable row above, the
                // index ends at -1.
                if (index > 0)
                {
                    index--;
                    while (index >= 0 && (Security.IsNullOrBad(DisplayedSecurities[index]) ||
                                          DisplayedSecurities[index].isUnsurpport))
                    {
                        index--;
                    }

                    if (index >= 0)
                    {
                        SetSelectedSecurity(DisplayedSecurities[index], -1);
                        find = true;
                    }
                }

                // If nothing above can be selected and the window is not at the top, it scrolls up
                // one row and targets visible row 0. The target is scheduled before the scrollbar
                // moves.
                if (!find && _dataProvider.OrderBegin > 0) //try scrollbar up                   
                {
                    int newB = _dataProvider.OrderBegin - 1;
                    ScheduleKeyboardScrollSelection(newB, 0);
                    SetScrollbarValue(newB, false);
                }
            }
            else
            {
                // Stepping down scans forward from the next row. If the scan runs past the visible
                // list, it scrolls down one row instead and targets the last visible row.
                index = index + 1;
                while (index < DisplayedSecurities.Count && (Security.IsNullOrBad(DisplayedSecurities[index]) ||
                                                             DisplayedSecurities[index].isUnsurpport))
                {
                    index++;
                }

                if (index < DisplayedSecurities.Count)
                {
                    SetSelectedSecurity(DisplayedSecurities[index], -1);
                }
                else if ((_dataProvider.OrderBegin < _dataProvider.TotalCount - _dataProvider.RowCount)) //scrollbar down
                {
                    // Scrolling down is allowed only while OrderBegin < TotalCount - RowCount.
                    // With 100 securities and 20 rows, OrderBegin can reach 80.
                    int newB = _dataProvider.OrderBegin + 1;
                    ScheduleKeyboardScrollSelection(newB, _dataProvider.RowCount - 1);
                    SetScrollbarValue(newB, false);
                }
            }
        }

        /// <summary>
        /// Chooses between deferred and immediate preparation of the selection to apply after the
        /// scroll. Both callers call this before SetScrollbarValue.
        /// </summary>
        private void ScheduleKeyboardScrollSelection(int targetOrderBegin, int targetVisibleRowIndex)
        {
            if (RequiresDeferredKeyboardScrollSelection())
            {
                PrepareDeferredKeyboardScrollSelection(targetOrderBegin, targetVisibleRowIndex);
                return;
            }

            PrepareKeyboardScrollSelection(targetOrderBegin, targetVisibleRowIndex);
        }

        /// <summary>
        /// Pages by StepCount and clamps to 0 and Maximum. For example, Value 15 with StepCount 20
        /// on PageUp gives max(0, -5) = 0. With StepCount 0 or less nothing moves, and the
        /// selection is never changed here.
        /// </summary>
        private void HandlePageUpDown(bool isPageUp)
        {
            if (isPageUp)
            {
                if (_dataProvider.StepCount > 0)
                {
                    _verticalScrollBar.Value = Math.Max(0, _verticalScrollBar.Value - _dataProvider.StepCount);

                }
            }
            else
            {
                if (_dataProvider.StepCount > 0)
                {
                    _verticalScrollBar.Value = Math.Min(_verticalScrollBar.Maximum,
                        _verticalScrollBar.Value + _dataProvider.StepCount);
                }
            }
        }

        private void HandleKeyLeftRightEvent(bool isLeft)
        {
            // Moves by one viewport width, clamped to the range 0 to Maximum. It requires both a
            // positive viewport size and IsLeftRightHotKeyEnable.
            if (_horizontalScrollBar.ViewportSize > 0 &&
                IsLeftRightHotKeyEnable) //根据可见宽度进行调整,因为隐藏列不影响可见宽度，所以这里合计可见宽度的移动
            {
                if (isLeft)
                {

                    _horizontalScrollBar.Value = Math.Max(0, _horizontalScrollBar.Value - _horizontalScrollBar.ViewportSize);

                }
                else
                {

                    _horizontalScrollBar.Value = Math.Min(_horizontalScrollBar.Maximum, _horizontalScrollBar.Value + _horizontalScrollBar.ViewportSize);
                   
                }
            }


        }
        private void InsertFavouritePageHotKey(object o, KeyEventArgs e)
        {
   
        }
        private void DeleteFavouritePageHotKey(object o, KeyEventArgs e)
        {
            
        }

        /// <summary>
        /// Each grouping hotkey raises GotoMultiStockPage with its group size (4, 9, 16 or 25) and
        /// marks the key handled.
        /// </summary>
        private void GroupMultipleOf4HotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.GotoMultiStockPage, new MultiStockPageArgs(4));
            e.Handled = true;
        }

        private void GroupMultipleOf9HotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.GotoMultiStockPage, new MultiStockPageArgs(9));
            e.Handled = true;
        }

        private void GroupMultipleOf16HotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.GotoMultiStockPage, new MultiStockPageArgs(16));
            e.Handled = true;
        }

        private void GroupMultipleOf25HotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.GotoMultiStockPage, new MultiStockPageArgs(25));
            e.Handled = true;
        }

        /// <summary>
        /// Raises SetBelongBlock with null arguments and marks the key handled.
        /// </summary>
        private void BelongBlockHotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.SetBelongBlock, null);
            e.Handled = true;
        }
        private void SecurityNoteHotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.RequestSecurityDetailInfo, null);
            e.Handled = true;
        }
        /// <summary>
        /// 跳转到个股看盘界面
        /// </summary>
        public void GotoQuotationPage()
        {
            DispatchGoToQuotationPage(_selectedFirstSecurity);
        }

        /// <summary>
        /// Builds a main-page selection request. The GoToQuotationPage event is raised only when no
        /// dispatcher is set or Dispatch does not return true.
        /// </summary>
        private void DispatchGoToQuotationPage(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            Block sourceBlock = ResolveQuotationNavigationSourceBlock();
            QuoteField sourceSortField = _dataProvider.SortField;
            SortOrder sourceSortOrder = _dataProvider.SortOrderType;

            // A sort is sent only together with a source block, and only when the field is valid
            // and is not the plain full_code order with SortOrder.None. Without a block, a
            // snapshot of the source securities is sent instead.
            SecuritySelectionRequest request = new SecuritySelectionRequest
            {
                SourceControl = this,
                Security = security,
                PreferredScope = SecuritySelectionScopeKind.MainPage,
                SelectionSource = SecuritySelectionSource.UserInteraction,
                SourceBlock = sourceBlock,
                SourceSort = sourceBlock == null || sourceSortField.IsBad ||
                             (sourceSortField == QuoteFields.full_code && sourceSortOrder == SortOrder.None)
                    ? null
                    : (sourceSortField, sourceSortOrder),
                SourceSecurities = sourceBlock == null ? CreateQuotationNavigationSourceSnapshot() : null,
                SourceTitle = ResolveQuotationNavigationSourceTitle()
            };

            if (_securitySelectionDispatcher?.Dispatch(request) == true)
            {
                return;
            }

            RaiseNotifyCustomizedEvent(
                PaintGridEventType.GoToQuotationPage,
                new QuotationPageSecurityArgs(security));
        }

        /// <summary>
        /// The current block is returned only if it is valid and not a local, multi-market,
        /// my_recent, my_favourite or industry_type block. For those, null makes the caller send a
        /// snapshot.
        /// </summary>
        private Block? ResolveQuotationNavigationSourceBlock()
        {
            if (!GridBlock.IsBad &&
                !GridBlock.IsLocalSecuritiesBlock() &&
                !GridBlock.IsMultiMarketsBlock() &&
                !(GridBlock == Blocks.my_recent) &&
                !(GridBlock == Blocks.my_favourite) &&
                !(GridBlock == Blocks.industry_type))
            {
                return GridBlock;
            }

            return null;
        }

        /// <summary>
        /// Keeps only good securities and returns null instead of an empty list. The request
        /// therefore carries either a non-empty list or nothing.
        /// </summary>
        private IReadOnlyList<Security>? CreateQuotationNavigationSourceSnapshot()
        {
            var source = ResolveQuotationNavigationSourceSecurities();
            if (source == null || source.Count == 0)
            {
                return null;
            }

            var snapshot = source.Where(Security.IsGood).ToList();
            return snapshot.Count == 0 ? null : snapshot;
        }

        /// <summary>
        /// Order of preference: the cached full list, then the local securities, each used only
        /// when non-empty. DisplayedSecurities is the fallback and may be empty or null; the caller
        /// checks for both.
        /// </summary>
        protected virtual IReadOnlyList<Security>? ResolveQuotationNavigationSourceSecurities()
        {
            var cachedFullSecurityList = CachedFullSecurityList;
            if (cachedFullSecurityList != null && cachedFullSecurityList.Count > 0)
            {
                return cachedFullSecurityList;
            }

            if (LocalSecurities != null && LocalSecurities.Count > 0)
            {
                return LocalSecurities;
            }

            return DisplayedSecurities;
        }

        /// <summary>
        /// Prefers DisplayName, then the block name. Whitespace-only values count as missing, and
        /// null is returned if neither is usable.
        /// </summary>
        private string? ResolveQuotationNavigationSourceTitle()
        {
            if (!string.IsNullOrWhiteSpace(DisplayName))
            {
                return DisplayName;
            }

            if (!GridBlock.IsBad && !string.IsNullOrWhiteSpace(GridBlock.name))
            {
                return GridBlock.name;
            }

            return null;
        }

        /// <summary>
        /// This public overload always requests data immediately.
        /// </summary>
        public void OutSetLocalSecurities(List<Security> securities)
        {
            OutSetLocalSecurities(securities, true);
        }

        internal void OutSetLocalSecurities(List<Security> securities, bool requestImmediately)
        {   
            
            // Marks the request list for recalculation before the securities are replaced.
            _isNeedCalcRequestList = true;
            SetLocalSecurities(securities, requestImmediately);
        }

        /// <summary>
        /// Reorders without a new data request. The local and displayed fields become the same list
        /// instance, both main-market caches are rebuilt, and only cached data is replotted. Null
        /// is treated as an empty list.
        /// </summary>
        public void OutUpdateLocalSecurityOrder(List<Security> securities)
        {
            if (securities == null)
            {
                securities = new List<Security>();
            }

            // Bumping the version and clearing the cached full list mark earlier full-list data as
            // stale.
            SecuritiesSourceVersion++;
            CachedFullSecurityList = null;
            _localSecurities = securities;
            _displayedSecurities = securities;
            RebuildMainMarketCache(securities, _localMainMarkets);
            RebuildMainMarketCache(securities, _displayedMainMarkets);
            _dataProvider.TotalCount = securities.Count;
            // Auto-height mode shows every row: begin is 0, RowCount equals the list size, the
            // data order is applied directly and the layout is remeasured.
            if (IsAutoHeightMode)
            {
                _dataProvider.OrderBegin = 0;
                _dataProvider.RowCount = securities.Count;
                SetDisplayedDataOrderAndAliases(securities);
                RestoreSelectionAfterLocalReorder(securities);
                InvalidateMeasure();
                SetScrollbarMaxValue(securities.Count, false);
                ReplotDataOnly();
                return;
            }

            // Clamps the top row so the window stays full. For example, with 50 securities, 20
            // rows and OrderBegin 40, OrderBegin becomes 30. With fewer securities than rows, the
            // maximum is 0.
            int maxOrderBegin = Math.Max(0, securities.Count - Math.Max(0, _dataProvider.RowCount));
            if (_dataProvider.OrderBegin > maxOrderBegin)
            {
                _dataProvider.OrderBegin = maxOrderBegin;
            }

            SetScrollbarMaxValue(securities.Count, false);
            // The replot runs only when the preview can be prepared from cache. Otherwise the rows
            // are not replotted here.
            if (TryPrepareScrollPreviewFromCache())
            {
                ReplotDataOnly();
            }
            // On this path the selection is restored after the scroll clamp. On the auto-height
            // path it is restored before the remeasure.
            RestoreSelectionAfterLocalReorder(securities);
        }

        /// <summary>
        /// Applies an incremental change, taking the full new list plus the changed securities.
        /// Data for removed securities is purged and the selection kept before the counts change,
        /// and a fresh security request is raised at the end. An empty list goes through
        /// OutSetLocalSecurities instead.
        /// </summary>
        public void OutApplyLocalSecurities(List<Security> securities,
            IReadOnlyList<Security> added,
            IReadOnlyList<Security> removed)
        {
            if (securities == null)
            {
                securities = new List<Security>();
            }

            if (securities.Count == 0)
            {
                OutSetLocalSecurities(securities);
                return;
            }

            _isNeedCalcRequestList = true;
            SecuritiesSourceVersion++;
            CachedFullSecurityList = null;
            // Pushes are stopped before the list changes, and the request is raised at the end of
            // this method.
            PushStop();

            _localSecurities = securities;
            RebuildMainMarketCache(securities, _localMainMarkets);
            PurgeRemovedDisplayedData(removed);
            PreserveSelectionForLocalApply(securities);

            // Only _localSecurities is replaced here. _displayedSecurities is not assigned on this
            // path.
            if (IsAutoHeightMode)
            {
                _dataProvider.OrderBegin = 0;
                _dataProvider.TotalCount = securities.Count;
                _dataProvider.RowCount = securities.Count;
                InvalidateMeasure();
            }
            else
            {
                _dataProvider.TotalCount = securities.Count;
                // This is the same clamp as in OutUpdateLocalSecurityOrder: OrderBegin is capped
                // at the list size minus RowCount, with a floor of 0.
                int maxOrderBegin = Math.Max(0, securities.Count - Math.Max(0, _dataProvider.RowCount));
                if (_dataProvider.OrderBegin > maxOrderBegin)
                {
                    _dataProvider.OrderBegin = maxOrderBegin;
                }
            }

            SetScrollbarMaxValue(securities.Count, false);
            // Unlike the reorder path, this path raises a new security request, with an
            // unspecified source.
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        }
    }
}

/*
 * Requests, caches and refreshes quote data for the securities shown in a paint-based security
 * grid, and also handles column headers and keyboard navigation. A realtime request fetches a
 * reply and maps its keys back to the requested securities. It caches those values, then merges
 * cached extra data limited to what the reply covered. Option argument fields and futures basis
 * data are fetched through separate paths. Pushed updates change cached values, redraw only the
 * visible rows that changed, and ask for the data again when the sort order may depend on them.
 * Header changes stop the push feed, rebuild the columns and then request the displayed data
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using GalvaRia.Business.Mask;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Managers;
using GalvaRia.Id;
using GalvaRia.Model;
using GalvaRia.Model.AlgorithmItem;
using GalvaRia.Model.Models;
using GalvaRia.Model.QuoteParam;
using GalvaRia.Resource.Display;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Challenge.Quote;
using GalvaRia.Resource.UI;
using LayoutManager = GalvaRia.Business.Hall.Layout.CommonLayoutManager;
using LogHelper = GalvaRia.Logging.LogHelper;
using GalvaRia.Util.Extensions;
using GalvaRia.Trade.Quotes;
using GalvaRia.Business.Managers.Ipo;
using GalvaRia.Business.Managers.Conditional;
using Avalonia.Threading;
using System.Collections.Concurrent;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData.Models;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget : Widget,
        Interface.SecurityPaintGrid.ISecurityGrid,
        Interface.Selection.ISecuritySettable,
        Interface.Selection.ISecuritySelectionReceiver,
        Interface.SecurityPaintGrid.ISecurityGridSelectionInterface,
        Interface.SecurityPaintGrid.ISecurityGridViewInterface,
        Interface.SecurityPaintGrid.ISecurityGridScrollBar,
        Interface.SecurityPaintGrid.ISecurityGridEventNotifier,
        IDisposable,
        Business.SecurityGrid.Definitions.IBoardTypeSettable,
        Interface.SecurityPaintGrid.IPaintGridBusinessConfig
    {
        /// <summary>
        /// Builds a string that identifies a displayed-data request, so two calls with the same
        /// inputs give equal keys. Securities keep their given order because row order matters.
        /// Fields are sorted by FieldID, so fields with IDs 7 and 3 give the same field part in
        /// either order.
        /// </summary>
        private string BuildDisplayedDataRequestKey(
            IEnumerable<Security>? securities,
            IEnumerable<QuoteField>? fields,
            bool forceRealtimeRequest,
            bool requestOtherData,
            bool rebuildSubscription,
            bool isScrollRequest,
            ScrollSnapshotPhase scrollSnapshotPhase)
        {
            // Bad securities are dropped, and a null collection gives an empty part, so a null
            // list and an all-bad list give the same key.
            string securityKey = securities == null
                ? string.Empty
                : string.Join("|", securities
                    .Where(security => !Security.IsNullOrBad(security))
                    .Select(security => $"{security.Market}:{security.Code}"));
            string fieldKey = fields == null
                ? string.Empty
                : string.Join(",", fields
                    .Where(field => field != null && !field.IsBad)
                    .Select(field => field.FieldID)
                    .OrderBy(fieldId => fieldId));
            // The offset is rounded so that sub-pixel scroll differences do not change the key;
            // for example, 12.4 and 11.6 both become 12.
            int horizontalOffset = (int)Math.Round(_dataProvider.HorizontalOffset);

            // The parts are joined with semicolons, and the booleans appear as True or False, so
            // any change in a flag changes the key.
            return $"{horizontalOffset};{forceRealtimeRequest};{requestOtherData};{rebuildSubscription};{isScrollRequest};{scrollSnapshotPhase};{securityKey};{fieldKey}";
        }

        /// <summary>
        /// Wraps the trade-related request so that any exception is reported through APMException
        /// and swallowed, and awaiting this task does not fault.
        /// </summary>
        private async Task RequestOtherDataAsync(IEnumerable<Security> requestSecurities, ICollection<QuoteField> quoteFields)
        {
            try
            {
                await RequestTradeRelateDataAsync(requestSecurities, quoteFields).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "SecurityPaintWidget.RequestOtherDataAsync", "SecurityPaintWidget.RequestOtherDataAsync error:" + e.ToString());
            }
        }

        /// <summary>
        /// Drops null, bad and unsupported securities, with null input giving an empty list. It
        /// requests realtime values, caches the reply, and then caches extra data limited to the
        /// reply's coverage. When isCurrentRequest returns false, the method returns before
        /// caching, so an outdated request does not write its values.
        /// </summary>
        private async Task RequestRealtimeDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> quoteFields, bool cacheExtraAfterRequest = true, Func<bool>? isCurrentRequest = null)
        {
            var activeSecurities = securities?.Where(sec => !Security.IsNullOrBad(sec) && !sec.isUnsurpport).ToList() ?? new List<Security>();
            // The same list is used to build the request securities and to map reply keys back, so
            // both steps see the same securities.
            var requestList = activeSecurities;
            var requestSecurities = BuildRealtimeRequestSecurities(requestList);

            // ConfigureAwait(false) means the rest of this method may run off the UI thread.
            var response = await GetRealtimeReplyDataAsync(requestSecurities, quoteFields).ConfigureAwait(false);
            var responseData = response?.data;
            // Checked after the await because another request may have replaced this one while the
            // call was in flight.
            if (isCurrentRequest != null && !isCurrentRequest())
            {
                return;
            }

            // Reply keys are mapped against the requested list before caching, so cached entries
            // are keyed by the securities the grid asked for.
            var normalizedResponseData = NormalizeRealtimeReplyKeys(responseData, requestList);
            CacheRealtimeReplyData(normalizedResponseData, cacheCommonAttributes: false);

            if (cacheExtraAfterRequest)
            {
                // Checked again before the extra data is merged, so an outdated request also skips
                // the second cache write.
                if (isCurrentRequest != null && !isCurrentRequest())
                {
                    return;
                }

                // ExtraRealtimeData may be null. The filter uses the normalized reply, so only
                // securities covered by this reply get extra values merged.
                var extraReplyData = FilterExtraReplyByRealtimeCoverage(ExtraRealtimeData?.data, normalizedResponseData);
                CacheRealtimeReplyData(extraReplyData, cacheCommonAttributes: false);
            }
        }

        /// <summary>
        /// Runs only when the fields include option argument IDs and at least one valid, supported
        /// option-market security is given. Errors are logged and not rethrown, and a result for an
        /// outdated request is dropped after the await.
        /// </summary>
        private async Task RequestOptionArgumentDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> quoteFields, Func<bool>? isCurrentRequest = null)
        {
            var optionArgumentFields = GetOptionArgumentRequestFields(quoteFields);
            if (optionArgumentFields.Count == 0)
            {
                return;
            }

            // Distinct removes repeated securities by Security equality, so each option is
            // requested once.
            var optionSecurities = securities?
                .Where(security => !Security.IsNullOrBad(security) && !security.isUnsurpport && security.Market.IsOption())
                .Distinct()
                .ToList() ?? new List<Security>();
            if (optionSecurities.Count == 0)
            {
                return;
            }

            try
            {
                var response = await _quoteCoreCenter
                    .RequestOptionArg(optionSecurities, optionArgumentFields)
                    .ConfigureAwait(false);
                if (isCurrentRequest != null && !isCurrentRequest())
                {
                    return;
                }

                CacheRealtimeReplyData(response.data, cacheCommonAttributes: false);
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"[{GetType().Name}] RequestOptionArgumentDataAsync failed: securities={optionSecurities.Count} fields={optionArgumentFields.Count} {exception}");
            }
        }

        /// <summary>
        /// Keeps the valid fields whose IDs are in OptionArgumentFieldIds, one per ID, taking the
        /// first of each group. For example, two fields with the same allowed ID plus one field
        /// with another ID give just the first field; null input gives an empty list.
        /// </summary>
        private static List<QuoteField> GetOptionArgumentRequestFields(IEnumerable<QuoteField>? quoteFields)
        {
            return quoteFields?
                .Where(field => field != null && !field.IsBad && OptionArgumentFieldIds.Contains(field.FieldID))
                .GroupBy(field => field.FieldID)
                .Select(group => group.First())
                .ToList() ?? new List<QuoteField>();
        }

        /// <summary>
        /// Returns the securities that still need an initial request. With no cached extra data,
        /// the input list itself is returned. Otherwise a security is kept if it is absent from the
        /// cache or any requested field lacks a usable value, and input order is kept.
        /// </summary>
        private List<Security> FilterSecuritiesMissingInitialData(
            List<Security> securities,
            List<QuoteField> quoteFields)
        {
            var cachedData = ExtraRealtimeData?.data;
            if (cachedData == null || cachedData.Count == 0)
            {
                return securities;
            }

            var missingSecurities = new List<Security>();
            foreach (var security in securities)
            {
                if (!cachedData.TryGetValue(security, out var fields))
                {
                    missingSecurities.Add(security);
                    continue;
                }

                List<QuoteField>? missingFields = null;
                foreach (var field in quoteFields)
                {
                    if (!HasUsableInitialField(fields, field, security))
                    {
                        missingFields ??= new List<QuoteField>();
                        missingFields.Add(field);
                    }
                }

                // The security is added once here, after all its fields are checked, even if
                // several fields fail.
                if (missingFields != null)
                {
                    missingSecurities.Add(security);
                }
            }

            return missingSecurities;
        }

        /// <summary>
        /// A field is usable when it has a value that is not bad and whose text is not blank or
        /// "--". A missing, null, bad or placeholder value is still accepted when the field is an
        /// optional option field. For example, "--" on such a field for an option security returns
        /// true, but returns false for a non-option security.
        /// </summary>
        private static bool HasUsableInitialField(
            IReadOnlyDictionary<QuoteField, object> fields,
            QuoteField field,
            Security security)
        {
            if (!fields.TryGetValue(field, out var value) || value == null)
            {
                return IsOptionalInitialOptionField(field, security);
            }

            if (value.IsBad())
            {
                return IsOptionalInitialOptionField(field, security);
            }

            // A FieldValue is checked for its own IsBad flag before its text is read.
            if (value is FieldValue fieldValue)
            {
                if (fieldValue.IsBad)
                {
                    return IsOptionalInitialOptionField(field, security);
                }

                return IsUsableInitialText(fieldValue.ValueAsString()) ||
                       IsOptionalInitialOptionField(field, security);
            }

            if (IsUsableInitialText(value.ValueAsString()))
            {
                return true;
            }

            return IsOptionalInitialOptionField(field, security);
        }

        /// <summary>
        /// "--" is treated as a placeholder with no value, like null, empty or whitespace text.
        /// </summary>
        private static bool IsUsableInitialText(string? text)
        {
            return !string.IsNullOrWhiteSpace(text) && text != "--";
        }

        /// <summary>
        /// Both conditions must hold: the security trades in an option market and the field ID is
        /// in OptionalInitialOptionFieldIds.
        /// </summary>
        private static bool IsOptionalInitialOptionField(QuoteField field, Security security)
        {
            return security.Market.IsOption() && OptionalInitialOptionFieldIds.Contains(field.FieldID);
        }

        /// <summary>
        /// Forwards to the quote center's RequestRealtimeV2. The result is nullable, and callers
        /// read data through a null check.
        /// </summary>
        protected async Task<Interface.QuoteResponse.IRealTimeReplyData?> GetRealtimeReplyDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> quoteFields)
        {
            return await _quoteCoreCenter.RequestRealtimeV2(securities, quoteFields).ConfigureAwait(false);
        }

        private Task RequestTradeRelateDataAsync(IEnumerable<Security> securities, ICollection<QuoteField> quoteFields)
        {
            // 历史报价表格重构后不再包含交易持仓业务列，这里保留原有异步接口形态但不再请求交易业务数据。
            return Task.CompletedTask;
        }

        /// <summary>
        /// Requests basis data only when a futures price-diff or spot-price field is requested, at
        /// most once every 500 ms. For example, calls at 0 ms and 300 ms request once, and a call
        /// at 600 ms requests again. The timestamp is set before the await, so calls made while a
        /// request is pending are also skipped.
        /// </summary>
        private async Task RequestHttpFieldDataAsync(ICollection<QuoteField> quoteFields)
        {
            if (quoteFields.Contains(QuoteFields.futures_price_diff) || quoteFields.Contains(QuoteFields.futures_spot_price))
            {
                var requestUtc = DateTime.UtcNow;
                if ((requestUtc - _lastBasisDataRequestUtc).TotalMilliseconds < 500)
                {
                    return;
                }

                _lastBasisDataRequestUtc = requestUtc;
                await SpotDataManager.Instance.RequestBasisDataAsync();
            }
        }

        /// <summary>
        /// Stops every push feed and clears the subscribed set under _pushStopLocker, so the next
        /// subscription starts from nothing. The background refresh timer is stopped outside the
        /// lock.
        /// </summary>
        public virtual void PushStop()
        {
            lock (_pushStopLocker)
            {
                _feedScope.StopAll();
                _subscribedSecurities = null;
            }
            _backgroundRefreshTimer?.Stop();
        }

        /// <summary>
        /// For each pushed row, reads the security from full_code, maps it to its displayed key and
        /// updates its cached values. Changed rows that are on screen get redrawn. Exceptions are
        /// reported and swallowed, so a bad push does not break the feed handler.
        /// </summary>
        protected virtual void DoSubScribeReply(IPushJob<IRealTimePushData> pushJob, IRealTimePushData realTimePushData)
        {
            List<Security>? updatedSecurities = null;
            try
            {
                var updatedRows = new List<int>();
                updatedSecurities = new List<Security>();

                for (int i = 0; i < realTimePushData.data.Count; i++)
                {
                    var data = realTimePushData.data[i];
                    Security? security = (Security?)data[QuoteFields.full_code];
                    Security displayedSecurity = ResolveDisplayedSecurityKey(security);
                    // The row lookup runs only when the update reports a change. The cache is
                    // updated even for securities that are not displayed.
                    if (UpdateSecurityFieldValue(security, data, true) && _dataProvider.TryGetDisplayedRowIndex(displayedSecurity, out int displayedRowIndex))
                    {
                        updatedRows.Add(displayedRowIndex);
                        updatedSecurities.Add(displayedSecurity);
                    }
                }

                if (updatedRows.Count > 0)
                {
                    ReplotSpecificRows(updatedRows);
                    // The background redraw is posted to the UI thread without waiting for it, and
                    // it captures the list of updated securities.
                    _ = Dispatcher.UIThread.InvokeAsync(() => _dataGridPanel.ReplotBackgroundVisual(updatedSecurities));
                }

                // && binds tighter than ||. A request is made again when the sort field is none of
                // full_code, original_code or zero, or always on the index theme board, because a
                // pushed value may change the row order.
                if (!_dataProvider.SortField.Equals(QuoteFields.full_code) && !_dataProvider.SortField.Equals(QuoteFields.original_code) && !_dataProvider.SortField.Equals(QuoteFields.zero) || _mBoardType == board_type.board_type_index_theme)
                {
                    DoRequestAgain();
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "DoSubScribeReply", "");
            }
        }

        /// <summary>
        /// Copies RequestFields and returns null when the grid is hidden or has no fields or
        /// displayed rows. Null entries are skipped, pre_settlement is added if absent, and
        /// rise/fall mode display fields are appended, with a set of the fields already present
        /// passed along.
        /// </summary>
        private List<QuoteField> GetPushFields()
        {
            var fields = new List<QuoteField>(RequestFields);
            if (!IsVisible || fields.Count == 0 || DisplayedSecurities.Count == 0)
            {
                return null;
            }
            var pushFields = new List<QuoteField>();
            foreach (var field in fields)
            {
                if (field is not null)
                {
                    pushFields.Add(field);
                }
            }
            if (!pushFields.Contains(QuoteFields.pre_settlement))
            {
                pushFields.Add(QuoteFields.pre_settlement);
            }
            AddRiseFallModeDisplayFields(pushFields, new HashSet<QuoteField>(pushFields));
            return pushFields;
        }

        /// <summary>
        /// Returns the board type set by SetBoardType.
        /// </summary>
        public GalvaRia.Business.SecurityGrid.Definitions.board_type GetBordType()
        {
            return _mBoardType;
        }

        /// <summary>
        /// Applies the board type and frozen column sync first, then stores the caller's header
        /// list for SetHeaderList to use instead of the scheme's headers.
        /// </summary>
        public void SetBoardType(board_type type, List<Business.SecurityGrid.Definitions.RelatedQuotationDefinition> headerList)
        {
            SetBoardType(type);
            _outDefineHeaderList = headerList;
        }

        public void SetBoardType(board_type type)
        {
            _mBoardType = type;
            SyncHeaderSchemeFrozenColumnCount();
        }

        /// <summary>
        /// Does nothing unless the current config supports column header settings. Otherwise it
        /// maps the board type to its header-editing board type, gets that board's frozen column
        /// count (creating an entry if missing) and applies it.
        /// </summary>
        private void SyncHeaderSchemeFrozenColumnCount()
        {
            if (CurrentSecurityGridConfig?.IsSupportColumnHeaderSetting != true)
            {
                return;
            }

            var headerBoardType = Business.Managers.GridHeaderSchemeManager.Instance.GetEditHeaderBoardType(_mBoardType);
            Business.Managers.GridHeaderSchemeManager.Instance.TryGetBoardFrozonCount(headerBoardType, createIfMissing: true, out var frozenColumnCount);
            FrozenColumnCount = frozenColumnCount;
        }

        /// <summary>
        /// Sets both the current and the default sort, then updates whether rows can be reordered,
        /// since that depends on the sort.
        /// </summary>
        public void SetDefaultFields(QuoteField field, SortOrder order)
        {
            _dataProvider.SortField = field;
            _dataProvider.SortOrderType = order;
            _dataProvider.DefaultSortField = field;
            _dataProvider.DefaultSortOrderType = order;
            UpdateRowReorderCapability();
        }

        /// <summary>
        /// Ignores null or empty input. Each field is matched by ID to a system definition for the
        /// board, and fields with no match are dropped while order is kept. The result becomes the
        /// custom header list. needSave takes effect only when isUpdate is true.
        /// </summary>
        public void SetGridColumnHeader(List<QuoteField> headerFields, bool needSave, bool isUpdate)
        {
            if (headerFields is null || headerFields.Count == 0)
            {
                return;
            }

            // Push is stopped before the columns change, so pushed updates do not arrive for the
            // old column set.
            PushStop();
            var availableDefs = Business.Managers.GridHeaderSchemeManager.Instance.GetSystemItemsDefs(_mBoardType);
            var newHeaderDefs = new List<Business.SecurityGrid.Definitions.RelatedQuotationDefinition>();
            foreach (var headerField in headerFields)
            {
                var def = availableDefs.Find(x => x.id == (long)headerField.FieldID);
                if (def is not null)
                {
                    newHeaderDefs.Add(def);
                }
            }
            _outDefineHeaderList = newHeaderDefs;

            SetHeaderList();
            if (isUpdate)
            {
                // Flags the request field list for recalculation, since the columns changed.
                _isNeedCalcRequestList = true;
                if (IsLoaded)
                {
                    // Called without awaiting, so the request runs on after this method returns.
                    RequestDisplayedDataAsync(DisplayedSecurities, RequestFields, false, true, true, false);
                }
                if (needSave)
                {
                    SaveScheme();
                }
            }
        }

        /// <summary>
        /// Handles a header update event for the board given as a string. It is ignored while
        /// hidden or when the string differs from the current scheme board type. Everything runs
        /// inside try because exceptions thrown from an async void method cannot be caught by the
        /// caller.
        /// </summary>
        private async void OnUpdateGridHeaderAsync(string boardTypeStr, int frozenColumnCount)
        {
            try
            {
                if (IsVisible)
                {
                    if (boardTypeStr != ResolveSchemeBoardType().ToString())
                    {
                        return;
                    }
                    FrozenColumnCount = frozenColumnCount;
                    _isNeedCalcRequestList = true;
                    await UpdateHeaderAsync();
                }
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "Security Paint Grid OnUpdateColumnEventAsync error:" + ex.ToString(), "");
            }
        }

        /// <summary>
        /// Stops push, rebuilds the columns and, when loaded, awaits a new request for the
        /// displayed rows.
        /// </summary>
        private async Task UpdateHeaderAsync()
        {
            PushStop();
            SetHeaderList();
            if (IsLoaded)
            {
                await RequestDisplayedDataAsync(DisplayedSecurities, RequestFields, false, true, true, false);
            }
        }

        /// <summary>
        /// Clears the row and column cache, then takes the scheme's header definitions for the
        /// board. A non-empty custom list replaces them, leaving out the definition with id 920428.
        /// Percentage headers are replaced and the subclass transform runs. If the result is null,
        /// the panel and scrollbar are left unchanged.
        /// </summary>
        private void SetHeaderList()
        {
            InvalidateRowColumnCache();
            var defs = Business.Managers.GridHeaderSchemeManager.Instance.GetHeaderDefinitionListByType(ResolveSchemeBoardType());
            if (_outDefineHeaderList != null && _outDefineHeaderList.Count > 0)
            {
                defs = _outDefineHeaderList.Where(definition => definition.id != 920428).ToList();
            }
            var headerList = Business.Managers.GridHeaderSchemeManager.Instance.ReplacePercentageHeaders(defs, _mBoardType);
            if (headerList != null)
            {
                headerList = TransformHeaderList(headerList);
                _dataGridPanel.SetColumnFieldDefintions(headerList);
                // The horizontal scrollbar range follows the panel's new total column width.
                SetScrollbarMaxValue(_dataGridPanel.TotalWidth, true);
            }
        }

        /// <summary>
        /// Hook that lets subclasses change the header list before it reaches the panel; by default
        /// it returns the list unchanged.
        /// </summary>
        protected virtual List<Business.SecurityGrid.Definitions.RelatedQuotationDefinition> TransformHeaderList(List<Business.SecurityGrid.Definitions.RelatedQuotationDefinition> list) => list;

        /// <summary>
        /// Up/Down move the selection, Left/Right scroll horizontally and PageUp/PageDown scroll
        /// vertically, and all of them are marked handled. Enter or F5 opens the quotation page
        /// only when the first selected security is valid; otherwise the key is left unhandled.
        /// </summary>
        private void SecurityPaintGridBaseWidget_PreviewKeyDown(object? sender, KeyEventArgs e)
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
            }
            else if (e.Key == Key.Right)
            {
                HandleKeyLeftRightEvent(false);
                e.Handled = true;
            }

            if (e.Key == Key.PageUp)
            {
                HandlePageUpDown(true);
                e.Handled = true;
            }
            else if (e.Key == Key.PageDown)
            {
                HandlePageUpDown(false);
                e.Handled = true;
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
        /// MoveUp and MoveDown are handled in the first switch and every other hotkey in the
        /// second. The circle, note, favourite and group hotkeys leave Handled to their own
        /// handlers.
        /// </summary>
        public void PreviewKeyDownHandler(HotkeyEnum hotkeyEnum, object obj, KeyEventArgs e)
        {
            switch (hotkeyEnum)
            {
                case HotkeyEnum.MoveUp:
                    HandleKeyDownUpEvent(e, true);
                    e.Handled = true;
                    break;
                case HotkeyEnum.MoveDown:
                    HandleKeyDownUpEvent(e, false);
                    e.Handled = true;
                    break;
            }

            switch (hotkeyEnum)
            {
                case HotkeyEnum.Circles:
                    BelongBlockHotKey(obj, e);
                    break;
                case HotkeyEnum.Note:
                    SecurityNoteHotKey(obj, e);
                    break;
                case HotkeyEnum.MoveRight:
                    HandleKeyLeftRightEvent(false);
                    e.Handled = true;
                    break;
                case HotkeyEnum.MoveLeft:
                    HandleKeyLeftRightEvent(true);
                    e.Handled = true;
                    break;
                case HotkeyEnum.MoveTopDown:
                    HandlePageUpDown(true);
                    e.Handled = true;
                    break;
                case HotkeyEnum.MovebottomDown:
                    HandlePageUpDown(false);
                    e.Handled = true;
                    break;
                case HotkeyEnum.InsertFavouritePage:
                    InsertFavouritePageHotKey(obj, e);
                    break;
                case HotkeyEnum.RemoveFavouritePage:
                    DeleteFavouritePageHotKey(obj, e);
                    break;
                case HotkeyEnum.GroupMultipleOf4:
                    GroupMultipleOf4HotKey(obj, e);
                    break;
                case HotkeyEnum.GroupMultipleOf9:
                    GroupMultipleOf9HotKey(obj, e);
                    break;
                case HotkeyEnum.GroupMultipleOf16:
                    GroupMultipleOf16HotKey(obj, e);
                    break;
                case HotkeyEnum.GroupMultipleOf25:
                    GroupMultipleOf25HotKey(obj, e);
                    break;
            }
        }

        /// <summary>
        /// Does nothing with no rows. With no valid selection and a negative index, it selects the
        /// first row. Otherwise it moves to the nearest row above or below, skipping bad or
        /// unsupported ones. If none is found, it scrolls by one row and schedules the selection of
        /// the edge row.
        /// </summary>
        protected virtual void HandleKeyDownUpEvent(KeyEventArgs e, bool isUp)
        {
            if (DisplayedSecurities == null || DisplayedSecurities.Count <= 0)
            {
                return;
            }

            if (Security.IsNullOrBad(_selectedFirstSecurity) && _selectedIndex < 0)
            {
                var defaultSelected = DisplayedSecurities.FirstOrDefault();
                if (defaultSelected is not null)
                {
                    SetSelectedSecurity(defaultSelected, -1);
                }
                return;
            }

            var selectedIndex = _selectedIndex;
            if (isUp)
            {
                bool hasSelected = false;
                // At index 0 there is no row above, so the code goes straight to the scroll-up
                // step.
                if (selectedIndex > 0)
                {
                    selectedIndex--;
                    while (selectedIndex >= 0 && (Security.IsNullOrBad(DisplayedSecurities[selectedIndex]) || DisplayedSecurities[selectedIndex].isUnsurpport))
                    {
                        selectedIndex--;
                    }
                    if (selectedIndex >= 0)
                    {
                        SetSelectedSecurity(DisplayedSecurities[selectedIndex], -1);
                        hasSelected = true;
                    }
                }

                // Scrolls up only when rows are hidden above. The new top row becomes visible row
                // 0 and is then selected.
                if (!hasSelected && _dataProvider.OrderBegin > 0)
                {
                    int orderBegin = _dataProvider.OrderBegin - 1;
                    ScheduleKeyboardScrollSelection(orderBegin, 0);
                    SetScrollbarValue(orderBegin, false);
                }
            }
            else
            {
                selectedIndex++;
                while (selectedIndex < DisplayedSecurities.Count && (Security.IsNullOrBad(DisplayedSecurities[selectedIndex]) || DisplayedSecurities[selectedIndex].isUnsurpport))
                {
                    selectedIndex++;
                }
                if (selectedIndex < DisplayedSecurities.Count)
                {
                    SetSelectedSecurity(DisplayedSecurities[selectedIndex], -1);
                    return;
                }

                // Scrolls down only when rows remain below. For example, with 100 rows and 20
                // visible, an OrderBegin of 0 moves to 1 and targets visible row 19, while an
                // OrderBegin of 80 does not move.
                if (_dataProvider.OrderBegin < _dataProvider.TotalCount - _dataProvider.RowCount)
                {
                    int orderBegin = _dataProvider.OrderBegin + 1;
                    ScheduleKeyboardScrollSelection(orderBegin, _dataProvider.RowCount - 1);
                    SetScrollbarValue(orderBegin, false);
                }
            }
        }

        /// <summary>
        /// Chooses between deferred and immediate preparation of the target row before the
        /// scrollbar moves, so the selection lands on the right row after the scroll.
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
        /// Moves the vertical scrollbar by StepCount, clamped to 0 and Maximum; a StepCount of 0
        /// does nothing. For example, a Value of 5 with a step of 20 goes to 0 on page up.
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
                    _verticalScrollBar.Value = Math.Min(_verticalScrollBar.Maximum, _verticalScrollBar.Value + _dataProvider.StepCount);
                }
            }
        }

        /// <summary>
        /// Scrolls horizontally by one viewport width, clamped to the range, only when the viewport
        /// is positive and left/right hotkeys are enabled. For example, a Value of 300 with a
        /// viewport of 400 goes to 0 on left.
        /// </summary>
        private void HandleKeyLeftRightEvent(bool isLeft)
        {
            if (_horizontalScrollBar.ViewportSize > 0 && IsLeftRightHotKeyEnable)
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

        private void InsertFavouritePageHotKey(object? o, KeyEventArgs e)
        {
        }
    }
}

/*
 * Holds part of the security paint grid widget: hotkeys that raise layout and note notifications,
 * navigation to a quotation page, changes to the local security list, saving the header column
 * scheme, and storing quote replies in the cell cache. Snapshot prefetch replies can be trimmed
 * against existing cells or against a realtime reply, so they fill only fields that are still
 * empty. Replied securities are mapped back to requested or displayed securities through code
 * aliases, which are computed once per security and cached. SetDisplayedDataOrderAndAliases must
 * run before replies for new rows arrive, because ResolveDisplayedSecurityKey matches aliases only
 * against the map it builds.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Block;
using GalvaRia.Business.PaintGrid;
using GalvaRia.Business.QuoteDB;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.SecurityGrid.Data;
using GalvaRia.Business.SFOption;
using GalvaRia.Business.SFOption.Data;
using GalvaRia.Business.SFOption.Abstraction;
using GalvaRia.Business.SFOption.Service;
using GalvaRia.Interface;
using GalvaRia.Interface.Event;
using GalvaRia.Interface.Block;
using GalvaRia.Interface.BlockPicker;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Util;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Logging;
using GalvaRia.WidgetsInterface.ChartData;
using GalvaRia.WidgetsInterface.SecurityPaintGrid.QuotationPage;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalvaRia.Business.Managers;
using GalvaRia.Business.Services;
using GalvaRia.Business.Services.Interfaces;
using GalvaRia.Widgets.SecurityPaintGrid.Converter;
using GalvaRia.Widgets.SecurityPaintGrid.Services;
using GalvaRia.Widgets.SecurityPaintGrid.Utils;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget : Widget, ISecurityGrid, ISecuritySettable, ISecuritySelectionReceiver, ISecurityGridSelectionInterface, ISecurityGridViewInterface, ISecurityGridScrollBar, ISecurityGridEventNotifier, IDisposable, IBoardTypeSettable, IPaintGridBusinessConfig
    {
        private void DeleteFavouritePageHotKey(object o, KeyEventArgs e)
        {
        }

        private void GroupMultipleOf4HotKey(object o, KeyEventArgs e)
        {
            // The count in MultiStockPageArgs is the only difference among the 4, 9, 16 and 25
            // handlers. Setting Handled stops routed handlers further along from processing the
            // key by default.
            RaiseNotifyCustomizedEvent(PaintGridEventType.SetMultiStockPageLayout, new MultiStockPageArgs(4));
            e.Handled = true;
        }

        private void GroupMultipleOf9HotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.SetMultiStockPageLayout, new MultiStockPageArgs(9));
            e.Handled = true;
        }

        private void GroupMultipleOf16HotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.SetMultiStockPageLayout, new MultiStockPageArgs(16));
            e.Handled = true;
        }

        private void GroupMultipleOf25HotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.SetMultiStockPageLayout, new MultiStockPageArgs(25));
            e.Handled = true;
        }

        private void BelongBlockHotKey(object o, KeyEventArgs e)
        {
            // ShowBelongBlock and ShowSecurityNote send no arguments; listeners get only the event
            // type.
            RaiseNotifyCustomizedEvent(PaintGridEventType.ShowBelongBlock, null);
            e.Handled = true;
        }

        private void SecurityNoteHotKey(object o, KeyEventArgs e)
        {
            RaiseNotifyCustomizedEvent(PaintGridEventType.ShowSecurityNote, null);
            e.Handled = true;
        }

        public void GotoQuotationPage()
        {
            // Navigates with the first selected security; if that is null or bad,
            // DispatchGoToQuotationPage returns without doing anything.
            DispatchGoToQuotationPage(_selectedFirstSecurity);
        }

        private void DispatchGoToQuotationPage(Security security)
        {
            if (Security.IsNullOrBad(security))
                return;

            // The request carries the grid's context, so the receiver can offer the surrounding
            // list: the source block, a snapshot of the valid securities, and a title. Each of
            // these may be null.
            var request = new SecuritySelectionRequest
            {
                SourceControl = this,
                Security = security,
                PreferredScope = SecuritySelectionScopeKind.Multi,
                SelectionSource = SecuritySelectionSource.Quotation,
                SourceBlock = ResolveQuotationNavigationSourceBlock(),
                SourceSecurities = CreateQuotationNavigationSourceSnapshot(),
                SourceTitle = ResolveQuotationNavigationSourceTitle(),
            };

            // With no dispatcher, or a dispatcher that returns false, the result is not true, so
            // control falls through to the SetQuotationPageSecurity notification.
            var dispatchResult = _securitySelectionDispatcher?.Dispatch(request);
            if (dispatchResult == true)
                return;

            RaiseNotifyCustomizedEvent(PaintGridEventType.SetQuotationPageSecurity, new QuotationPageSecurityArgs(security));
        }

        private Block ResolveQuotationNavigationSourceBlock()
        {
            // Returns null for a bad block, for local-securities and multi-market blocks, and for
            // the recent, favourite and industry-type blocks. Only other blocks are passed on as
            // the navigation source.
            if (GridBlock.IsBad)
                return null;

            if (GridBlock.IsLocalSecuritiesBlock() || GridBlock.IsMultiMarketsBlock())
                return null;

            if (GridBlock == Blocks.my_recent || GridBlock == Blocks.my_favourite || GridBlock == Blocks.industry_type)
                return null;

            return GridBlock;
        }

        private IReadOnlyList<Security> CreateQuotationNavigationSourceSnapshot()
        {
            var source = ResolveQuotationNavigationSourceSecurities();
            if (source == null || source.Count == 0)
                return null;

            // Bad entries are filtered out. If nothing valid remains, the method returns null
            // rather than an empty list, so "no source" and "no valid securities" look the same to
            // the receiver.
            var snapshot = source.Where(Security.IsGood).ToList();
            return snapshot.Count > 0 ? snapshot : null;
        }

        protected virtual IReadOnlyList<Security> ResolveQuotationNavigationSourceSecurities()
        {
            // A non-empty local list takes precedence; otherwise the displayed list is used.
            // Subclasses can override this to supply a different list.
            return LocalSecurities is { Count: > 0 } ? LocalSecurities : DisplayedSecurities;
        }

        private string ResolveQuotationNavigationSourceTitle()
        {
            // The title is DisplayName first, then the block's name for a good block, and
            // otherwise null.
            if (!string.IsNullOrWhiteSpace(DisplayName))
                return DisplayName;
            if (!GridBlock.IsBad && !string.IsNullOrWhiteSpace(GridBlock.name))
                return GridBlock.name;
            return null;
        }

        public void OutSetLocalSecurities(List<Security> securities)
        {
            OutSetLocalSecurities(securities, true);
        }

        internal void OutSetLocalSecurities(List<Security> securities, bool requestImmediately)
        {
            // The flag is set before SetLocalSecurities so the request list is recomputed for the
            // new securities. The public overload always requests immediately.
            _isNeedCalcRequestList = true;
            SetLocalSecurities(securities, requestImmediately);
        }

        public void OutUpdateLocalSecurityOrder(List<Security> securities)
        {
            // Applies a new order without requesting data again; a null list is treated as empty.
            if (securities == null)
            {
                securities = new List<Security>();
            }

            // Both fields receive the same list reference, and both main-market caches are rebuilt
            // from it.
            _localSecurities = securities;
            _displayedSecurities = securities;
            RebuildMainMarketCache(securities, _localMainMarkets);
            RebuildMainMarketCache(securities, _displayedMainMarkets);
            _dataProvider.TotalCount = securities.Count;

            // In auto-height mode every row is shown: the window starts at 0, RowCount equals the
            // total, and the displayed order is rebuilt from the whole list. Measure is
            // invalidated because the control's height depends on the row count.
            if (IsAutoHeightMode)
            {
                _dataProvider.OrderBegin = 0;
                _dataProvider.RowCount = securities.Count;

                SetDisplayedDataOrderAndAliases(securities);

                RestoreSelectionAfterLocalReorder(securities);

                InvalidateMeasure();

                SetScrollbarMaxValue(securities.Count, requestData: false);
                ReplotDataOnly();
                return;
            }

            // The start index is clamped so the last page stays full. For example, with 100
            // securities and RowCount 20 the largest start is 80, so an OrderBegin of 90 becomes
            // 80. When RowCount is at least the count, the start becomes 0.
            int currentOrderBegin = Math.Max(0, securities.Count - Math.Max(0, _dataProvider.RowCount));
            if (_dataProvider.OrderBegin > currentOrderBegin)
            {
                _dataProvider.OrderBegin = currentOrderBegin;
            }

            SetScrollbarMaxValue(securities.Count, requestData: false);
            // The grid is replotted only when a preview can be prepared from cached data.
            // Selection is restored in either case, after any replot.
            if (TryPrepareScrollPreviewFromCache())
            {
                ReplotDataOnly();
            }
            RestoreSelectionAfterLocalReorder(securities);
        }

        public void OutApplyLocalSecurities(List<Security> securities, IReadOnlyList<Security> added, IReadOnlyList<Security> removed)
        {
            if (securities == null)
                securities = new List<Security>();

            // The recalculation flag is set and pushes are stopped before the lists are swapped,
            // so pushes are not applied to the old list while it changes.
            _isNeedCalcRequestList = true;
            PushStop();

            _localSecurities = securities;
            RebuildMainMarketCache(securities, _localMainMarkets);

            // Cached cells and selection entries for removed securities are dropped before
            // selection is preserved against the new list.
            PurgeRemovedDisplayedData(removed);
            PreserveSelectionForLocalApply(securities);

            // An empty list clears the displayed securities and returns early, with no scrollbar
            // update and no data request.
            if (securities.Count <= 0)
            {
                DisplayedSecurities = new List<Security>();
                return;
            }

            // Auto-height mode shows every row from index 0. Otherwise only TotalCount changes,
            // and OrderBegin is clamped the same way as in OutUpdateLocalSecurityOrder.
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
                int currentOrderBegin = Math.Max(0, securities.Count - Math.Max(0, _dataProvider.RowCount));
                if (_dataProvider.OrderBegin > currentOrderBegin)
                {
                    _dataProvider.OrderBegin = currentOrderBegin;
                }
            }
            // The scrollbar is updated without its own data request, because the single request
            // below covers the new list.
            SetScrollbarMaxValue(securities.Count, requestData: false);
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        }

        private void PurgeRemovedDisplayedData(IReadOnlyList<Security> removed)
        {
            // Null or empty input does nothing. Null or bad entries are skipped, and securities
            // that are not cached are ignored by TryRemove.
            if (removed == null || removed.Count == 0)
                return;

            foreach (var sec in removed)
            {
                if (Security.IsNullOrBad(sec)) continue;
                _dataProvider.AllDisplayedData.TryRemove(sec, out _);
                _dataProvider.SelectedSecurities.Remove(sec);
            }
        }

        public void OutSetReferenceRowIndexes(IEnumerable<int> rowIndexes)
        {
            // The previous references are cleared first, so a null argument removes all reference
            // rows. Negative indexes are dropped, and a full replot then shows the result.
            _dataProvider.ReferenceRowIndexes.Clear();
            if (rowIndexes != null)
            {
                foreach (var index in rowIndexes)
                {
                    if (index >= 0)
                        _dataProvider.ReferenceRowIndexes.Add(index);
                }
            }

            ReplotDataGrid();
        }

        private void SaveScheme()
        {
            // The save goes through the debouncer under SAVE_SCHEME_KEY with a 500 ms delay
            // instead of writing on every header change.
            _debouncer.Debounce(SAVE_SCHEME_KEY, () => ExecuteSaveSchemeAsync(), TimeSpan.FromMilliseconds(500));
        }

        private async Task ExecuteSaveSchemeAsync()
        {
            // Builds column definitions in header display order; keys with no entry in
            // ColumnDefinitions are skipped.
            var orderedColumnDefs = new List<RelatedQuotationDefinition>();
            foreach (var key in _dataProvider.HeaderOrderedColumns)
            {
                if (_dataProvider.ColumnDefinitions.TryGetValue(key, out var def))
                {
                    orderedColumnDefs.Add(def);
                }
            }

            // The scheme is stored under the board type returned by ResolveSchemeBoardType. The
            // await on a completed task only satisfies the async signature; the work itself is
            // synchronous.
            GridHeaderSchemeManager.Instance.InsertData(ResolveSchemeBoardType(), orderedColumnDefs);
            await Task.CompletedTask;
        }

        private List<Security> BuildSnapshotRequestPlan(IReadOnlyList<Security> visibleSecurities, IReadOnlyList<Security> orderedSource, int orderBegin, int pageSize, bool isScrollRequest)
        {
            // The lock makes updating the prefetch state and building the request list one step,
            // so concurrent callers cannot mix states.
            lock (_snapshotPrefetchGate)
            {
                _snapshotPrefetchState = SnapshotRequestPlanner.ResolveState(_snapshotPrefetchState, orderBegin, pageSize, isScrollRequest);
                return SnapshotRequestPlanner.BuildRequestSecurities(visibleSecurities, orderedSource, orderBegin, pageSize, _snapshotPrefetchState);
            }
        }

        private void ResetSnapshotPrefetchState()
        {
            lock (_snapshotPrefetchGate)
            {
                // The prefetch state is reset to its initial values, and scroll coverage is reset
                // under the same lock so the two stay consistent.
                _snapshotPrefetchState = new SnapshotPrefetchState(-1, 1, 1);
                _activeScrollSnapshotCoverage.Reset();
            }
        }

        /// <summary>
        /// Filters extra prefetch reply data, keeping only fields where the target cell
        /// is empty (no data yet). This prevents delayed snapshot prefetch responses from
        /// overwriting field values that the realtime channel has already populated.
        /// </summary>
        private Dictionary<Security, Dictionary<QuoteField, object>> FilterExtraReplyAgainstExistingCells(
            Dictionary<Security, Dictionary<QuoteField, object>> extraReply)
        {
            if (extraReply == null || extraReply.Count == 0)
                return extraReply;

            // The loop enumerates a shallow copy of the outer dictionary, not the caller's
            // dictionary itself.
            var snapshotData = new Dictionary<Security, Dictionary<QuoteField, object>>(extraReply);
            var result = new Dictionary<Security, Dictionary<QuoteField, object>>();
            foreach (var (sec, fieldsDic) in snapshotData)
            {
                // A security with no cached cells keeps every field from the reply.
                if (!_dataProvider.AllDisplayedData.TryGetValue(sec, out var existingCells))
                {
                    result[sec] = fieldsDic;
                    continue;
                }

                Dictionary<QuoteField, object> filtered = null;
                foreach (var kvp in fieldsDic)
                {
                    var field = kvp.Key;
                    // A field is kept when it has no cell, its text is empty, or its text is the
                    // "--" placeholder. For example, with latest showing "12.3" and volume showing
                    // "--", a reply with both keeps only volume.
                    if (!existingCells.TryGetValue(field.FieldID, out var cellData)
                        || string.IsNullOrEmpty(cellData.DisplayText)
                        || cellData.DisplayText == "--")
                    {
                        filtered ??= new Dictionary<QuoteField, object>();
                        filtered[field] = kvp.Value;
                    }
                }

                // The result may be empty even when the input was not, because securities whose
                // cells are all filled are dropped.
                if (filtered != null)
                    result[sec] = filtered;
                // If filtered == null, all fields already have data — skip this security
            }
            return result;
        }

        private static Dictionary<Security, Dictionary<QuoteField, object>> FilterExtraReplyByRealtimeCoverage(
            Dictionary<Security, Dictionary<QuoteField, object>> extraReply,
            Dictionary<Security, Dictionary<QuoteField, object>> realtimeReply)
        {
            // With no realtime reply there is nothing to compare against, so the extra reply is
            // returned unchanged.
            if (extraReply == null || extraReply.Count == 0)
                return extraReply;

            if (realtimeReply == null || realtimeReply.Count == 0)
                return extraReply;

            var result = new Dictionary<Security, Dictionary<QuoteField, object>>();
            foreach (var (sec, fieldsDic) in extraReply)
            {
                if (!realtimeReply.TryGetValue(sec, out var realtimeFields))
                {
                    result[sec] = fieldsDic;
                    continue;
                }

                Dictionary<QuoteField, object> filtered = null;
                foreach (var kvp in fieldsDic)
                {
                    var field = kvp.Key;
                    // A field is kept only if the realtime reply lacks it or holds a null or bad
                    // value for it, so realtime values take precedence over prefetched ones.
                    if (!realtimeFields.TryGetValue(field, out var realtimeValue)
                        || realtimeValue == null
                        || realtimeValue.IsBad())
                    {
                        filtered ??= new Dictionary<QuoteField, object>();
                        filtered[field] = kvp.Value;
                    }
                }

                if (filtered != null)
                    result[sec] = filtered;
            }

            return result;
        }

        private Dictionary<Security, Dictionary<QuoteField, object>> NormalizeRealtimeReplyKeys(
            Dictionary<Security, Dictionary<QuoteField, object>> replyData,
            IReadOnlyList<Security> requestedSecurities)
        {
            // Returns the input unchanged when there is nothing to map or nothing to map against.
            if (replyData == null || replyData.Count == 0 || requestedSecurities == null || requestedSecurities.Count == 0)
                return replyData;

            var normalized = new Dictionary<Security, Dictionary<QuoteField, object>>();
            foreach (var (repliedSecurity, fieldsDic) in replyData)
            {
                // Several replied keys can resolve to the same requested security. The first one's
                // fields are copied, so the merge never writes into the reply's own inner
                // dictionary, and later entries overwrite earlier ones field by field.
                var snapshotKey = ResolveRequestedSecurityKey(requestedSecurities, repliedSecurity);
                if (!normalized.TryGetValue(snapshotKey, out var mergedFields))
                {
                    normalized[snapshotKey] = new Dictionary<QuoteField, object>(fieldsDic);
                }
                else
                {
                    foreach (var kvp in fieldsDic)
                    {
                        mergedFields[kvp.Key] = kvp.Value;
                    }
                }

                // A log entry is written only when the key was remapped.
                if (snapshotKey != repliedSecurity)
                {
                    LogRealtimeReplyNormalization(snapshotKey, repliedSecurity);
                }
            }

            return normalized;
        }

        private Security ResolveRequestedSecurityKey(IReadOnlyList<Security> requestedSecurities, Security repliedSecurity)
        {
            // An exact match (by Equals) is preferred. Otherwise the first valid, supported
            // requested security with an equivalent key wins; failing that, the replied security
            // is kept as is.
            if (requestedSecurities.Contains(repliedSecurity))
                return repliedSecurity;

            foreach (var requested in requestedSecurities)
            {
                if (Security.IsNullOrBad(requested) || requested.isUnsurpport)
                    continue;

                if (IsEquivalentSecurityKey(requested, repliedSecurity))
                    return requested;
            }

            return repliedSecurity;
        }

        protected bool CacheRealtimeReplyData(Dictionary<Security, Dictionary<QuoteField, object>> replyData, bool isPush)
        {
            // The |= operator does not short-circuit, so every security is updated even after one
            // has already asked for a replot.
            bool shouldReplot = false;
            if (replyData == null)
                return shouldReplot;

            foreach (var kvp in replyData)
            {
                shouldReplot |= UpdateSecurityFieldValue(kvp.Key, kvp.Value, isPush);
            }

            return shouldReplot;
        }

        protected virtual bool UpdateSecurityFieldValue(Security repliedSecurity, Dictionary<QuoteField, object> fieldsDic, bool isPush)
        {
            bool shouldReplot = false;
            if (!Security.IsNullOrBad(repliedSecurity) && !repliedSecurity.isUnsurpport)
            {
                // The write lock covers the key lookup, cache creation and cell updates together.
                // The finally block releases it on the early return as well.
                _dataUpdateLock.EnterWriteLock();
                try
                {
                    var displayedSecurity = ResolveDisplayedSecurityKey(repliedSecurity);
                    if (!_dataProvider.AllDisplayedData.TryGetValue(displayedSecurity, out var securityCacheData))
                    {
                        // A push for a security with no cache is ignored, so pushes never add
                        // rows. Only non-push replies create a cache entry.
                        if (isPush)
                        {
                            return false;
                        }

                        securityCacheData = new ConcurrentDictionary<uint, CellDataModel>();
                        _dataProvider.AllDisplayedData[displayedSecurity] = securityCacheData;
                    }

                    foreach (var (fieldKey, fieldValue) in fieldsDic)
                    {
                        // Fields with no column definition are not cached.
                        if (!_dataProvider.ColumnDefinitions.TryGetValue(fieldKey, out var relatedCache))
                            continue;

                        var quoteField = fieldKey;
                        if (!securityCacheData.TryGetValue(quoteField.FieldID, out var cellData))
                        {
                            cellData = new CellDataModel(quoteField, displayedSecurity);
                            securityCacheData[quoteField.FieldID] = cellData;
                            // Only the latest-price cell subscribes to the background timer event.
                            // The subscription happens when the cell is created, so each such cell
                            // subscribes once.
                            if (quoteField.FieldID == QuoteFields.latest.FieldID)
                            {
                                _backgroundTimerEvent += cellData.SecurityPaintGirdWidget_BackgroundTimerEvent;
                            }
                        }

                        // UpdateCellData receives the whole field dictionary, not just this
                        // field's value, so it can read other fields of the same reply.
                        shouldReplot |= UpdateCellData(displayedSecurity, cellData, quoteField, fieldsDic, relatedCache);
                    }
                }
                finally
                {
                    _dataUpdateLock.ExitWriteLock();
                }
            }

            return shouldReplot;
        }

        private Security ResolveDisplayedSecurityKey(Security repliedSecurity)
        {
            // The exact displayed security is used when present. Otherwise the first alias whose
            // market-qualified key is in the alias map decides the match, and the fallback is
            // logged.
            if (_dataProvider.DisplayedDataOrder.Contains(repliedSecurity))
                return repliedSecurity;

            var aliases = repliedSecurity.Market.IsOption()
                ? GetOptionCodeAliases(repliedSecurity)
                : GetSecurityCodeAliases(repliedSecurity);

            foreach (var alias in aliases)
            {
                if (_displayedSecurityAliasMap.TryGetValue(BuildSecurityAliasKey(repliedSecurity.Market, alias), out var matchedSecurity))
                {
                    LogSecurityKeyFallback(matchedSecurity, repliedSecurity);
                    return matchedSecurity;
                }
            }

            return repliedSecurity;
        }

        protected void SetDisplayedDataOrderAndAliases(List<Security> displayedSecurities)
        {
            // The alias map is rebuilt from DisplayedDataOrder after it is set, so alias lookups
            // match the current rows. This overload also warms the preview identity cache.
            _dataProvider.SetDisplayedDataOrder(displayedSecurities);
            _dataProvider.WarmPreviewIdentityCache(_dataProvider.DisplayedDataOrder);
            RebuildDisplayedSecurityAliasMap(_dataProvider.DisplayedDataOrder);
        }

        protected void SetDisplayedDataOrderAndAliases(IReadOnlyList<Security> source, int startIndex, int count)
        {
            // If the range copy fails, the alias map is cleared so aliases of rows no longer
            // displayed cannot match.
            if (!_dataProvider.SetDisplayedDataOrderFrom(source, startIndex, count))
            {
                _displayedSecurityAliasMap.Clear();
                return;
            }

            RebuildDisplayedSecurityAliasMap(_dataProvider.DisplayedDataOrder);
        }

        private void RebuildDisplayedSecurityAliasMap(IEnumerable<Security> displayedSecurities)
        {
            // TryAdd keeps the first displayed security that claims an alias. If two rows share a
            // compacted code, replies for it resolve to the earlier row.
            _displayedSecurityAliasMap.Clear();
            if (displayedSecurities == null)
                return;

            foreach (var security in displayedSecurities)
            {
                if (Security.IsNullOrBad(security) || security.isUnsurpport)
                    continue;

                string[] aliases = security.Market.IsOption()
                    ? GetOptionCodeAliases(security)
                    : GetSecurityCodeAliases(security);
                foreach (var alias in aliases)
                {
                    var aliasKey = BuildSecurityAliasKey(security.Market, alias);
                    // An empty key comes from a null market or a blank alias, and is not stored.
                    if (!string.IsNullOrEmpty(aliasKey))
                    {
                        _displayedSecurityAliasMap.TryAdd(aliasKey, security);
                    }
                }
            }
        }

        private static string BuildSecurityAliasKey(Market market, string alias)
        {
            if (market == null || string.IsNullOrWhiteSpace(alias))
                return string.Empty;

            // Aliases are qualified by the market's string form, so equal codes in different
            // markets do not collide. Surrounding whitespace is trimmed.
            return $"{market}:{alias.Trim()}";
        }

        private bool IsEquivalentSecurityKey(Security displayedSecurity, Security repliedSecurity)
        {
            // If either security is an option, the option comparison decides, and it returns false
            // unless both are options. Otherwise the markets must be equal and any alias pair must
            // match, ignoring case.
            if (displayedSecurity.Market.IsOption() || repliedSecurity.Market.IsOption())
            {
                return IsEquivalentOptionSecurity(displayedSecurity, repliedSecurity);
            }

            if (displayedSecurity.Market != repliedSecurity.Market)
                return false;

            var displayAliases = GetSecurityCodeAliases(displayedSecurity);
            var replyAliases = GetSecurityCodeAliases(repliedSecurity);
            return displayAliases.Any(alias =>
                replyAliases.Any(replyAlias => string.Equals(alias, replyAlias, StringComparison.OrdinalIgnoreCase)));
        }

        private bool IsEquivalentOptionSecurity(Security displayedSecurity, Security repliedSecurity)
        {
            if (!displayedSecurity.Market.IsOption() || !repliedSecurity.Market.IsOption())
                return false;

            var displayAliases = GetOptionCodeAliases(displayedSecurity);
            var replyAliases = GetOptionCodeAliases(repliedSecurity);

            foreach (var displayAlias in displayAliases)
            {
                foreach (var replyAlias in replyAliases)
                {
                    if (string.Equals(displayAlias, replyAlias, StringComparison.OrdinalIgnoreCase))
                    {
                        // In the IndexOption market, aliases that match only when case is ignored
                        // produce a warning but still count as equivalent.
                        if (displayedSecurity.Market == Markets.IndexOption && !string.Equals(displayAlias, replyAlias, StringComparison.Ordinal))
                        {
                            LogHelper.Quote.LogWarn($"[SPG] Option key potential case conflict: displayed={displayedSecurity} reply={repliedSecurity} alias={displayAlias}/{replyAlias}");
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        private string[] GetSecurityCodeAliases(Security security)
        {
            // Aliases are computed once per security and cached. They are the raw code plus the
            // code model's Code, DisplayCode and TradeCode, looked up by code and market with a
            // fallback to code alone. The set ignores case, so variants that differ only in case
            // collapse.
            return _securityCodeAliasCache.GetOrAdd(security, sec =>
            {
                var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddSecurityCodeAlias(aliases, sec.Code.ToString());

                var codeModel = CodeDBManager.GetCodeModel(sec.Code.ToString(), sec.Market)
                    ?? CodeDBManager.GetCodeModelByCode(sec.Code.ToString());
                if (codeModel != null)
                {
                    AddSecurityCodeAlias(aliases, codeModel.Code);
                    AddSecurityCodeAlias(aliases, codeModel.DisplayCode);
                    AddSecurityCodeAlias(aliases, codeModel.TradeCode);
                }

                return aliases.ToArray();
            });
        }

        private string[] GetOptionCodeAliases(Security security)
        {
            // Option aliases are the raw code, the option display code and the option trade code,
            // each normalized by AddOptionCodeAlias and cached per security.
            return _optionCodeAliasCache.GetOrAdd(security, sec =>
            {
                var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddOptionCodeAlias(aliases, sec.Code.ToString());
                AddOptionCodeAlias(aliases, CodeDBManager.GetOptionDisplayCode(sec));
                AddOptionCodeAlias(aliases, CodeDBManager.GetOptionTradeCode(sec));
                return aliases.ToArray();
            });
        }

        private static void AddOptionCodeAlias(HashSet<string> aliases, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return;

            // Adds the trimmed code and a form with letters and digits only. For example, " AB-12
            // " adds "AB-12" and "AB12".
            var normalized = code.Trim();
            aliases.Add(normalized);

            var alphaNumericOnly = new string(normalized.Where(char.IsLetterOrDigit).ToArray());
            if (!string.IsNullOrEmpty(alphaNumericOnly))
            {
                aliases.Add(alphaNumericOnly);
            }
        }

        private static void AddSecurityCodeAlias(HashSet<string> aliases, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return;

            // Adds the trimmed code, the code with leading '@' removed, and that code reduced to
            // letters and digits. For example, "@XY.1" adds "@XY.1", "XY.1" and "XY1". A code made
            // only of '@' adds just itself.
            var normalized = code.Trim();
            aliases.Add(normalized);

            var alphaNumericOnly = normalized.TrimStart('@');
            if (!string.IsNullOrEmpty(alphaNumericOnly))
            {
                aliases.Add(alphaNumericOnly);
            }

            var compactAlphaNumeric = new string(alphaNumericOnly.Where(char.IsLetterOrDigit).ToArray());
            if (!string.IsNullOrEmpty(compactAlphaNumeric))
            {
                aliases.Add(compactAlphaNumeric);
            }
        }

        private List<Security> BuildRealtimeRequestSecurities(IReadOnlyList<Security> displaySecurities)
        {
            // Expects a non-null list. Duplicates are removed while keeping first-occurrence
            // order, and null, bad or unsupported securities are skipped.
            var requestList = new List<Security>(displaySecurities.Count);
            var seen = new HashSet<Security>();

            foreach (Security security in displaySecurities)
            {
                AddRealtimeRequestSecurity(requestList, seen, security);
            }

            return requestList;
        }

        private static void AddRealtimeRequestSecurity(List<Security> requestList, HashSet<Security> seen, Security security)
        {
            if (Security.IsNullOrBad(security) || security.isUnsurpport)
                return;

            // HashSet.Add returns false for a security already seen, which is how repeats are
            // skipped.
            if (!seen.Add(security))
                return;

            requestList.Add(security);
        }

    }
}

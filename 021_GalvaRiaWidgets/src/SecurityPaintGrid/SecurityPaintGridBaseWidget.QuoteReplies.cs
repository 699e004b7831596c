/*
 * Merges quote replies into the grid's per-row cell models and keeps rows from being overwritten
 * by out-of-date data. Reply dictionaries keyed by Security are first remapped onto the requested
 * or displayed securities through code aliases. They can be filtered against cells or realtime
 * data that already hold values, and are then merged field by field under the write lock of
 * _dataUpdateLock. For each row, _quoteFieldsByRow records a version and value for every accepted
 * field, so an older reply cannot replace a newer field. Invalidating a market stamps it with a
 * fresh version from the shared _quoteUpdateVersion counter, which makes replies requested before
 * that point be dropped. An alias map over the displayed order is rebuilt every time that order is
 * set, and it lets push replies whose codes are written differently find their canonical row. The
 * file also debounces saving the column scheme, keeps snapshot prefetch planning state under its
 * own lock, and sets the reference rows.
 */
using System.Drawing;
using DrawingColor = System.Drawing.Color;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Instruments;
using SkiaSharp;
using System.Collections;
using Avalonia.Threading;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public partial class SecurityPaintGridBaseWidget : GalvaRia.Business.Layout.Widget, 
        ISecurityGrid,
        ISecuritySettable,
        ISecuritySelectionReceiver,
        ISecurityGridSelectionInterface,
        ISecurityGridViewInterface,
        ISecurityGridScrollBar,
        ISecurityGridFirstRowScroll,
        ISecurityGridEventNotifier,
        IDisposable,
        GalvaRia.Business.SecurityGrid.Definitions.IBoardTypeSettable,
        GalvaRia.Interface.SecurityPaintGrid.IPaintGridBusinessConfig,
        IQuoteTableActions
    {
        #region SampleQuotation

        /// <summary>
        /// Drops cached cell data and the selection entry for each security removed from the
        /// source. A null or empty list does nothing, and null or bad entries are skipped.
        /// TryRemove simply returns false for a security that never had a cached row.
        /// </summary>
        private void PurgeRemovedDisplayedData(System.Collections.Generic.IReadOnlyList<Security> removed)
        {
            if (removed is null || removed.Count == 0)
            {
                return;
            }

            foreach (var security in removed)
            {
                if (Security.IsNullOrBad(security))
                {
                    continue;
                }

                _dataProvider.AllDisplayedData.TryRemove(security, out _);
                _dataProvider.SelectedSecurities.Remove(security);
            }
        }

        public void OutSetReferenceRowIndexes(System.Collections.Generic.IEnumerable<int> rowIndexes)
        {
            // The set is cleared before anything is added, so a null or empty argument leaves no
            // reference rows. For example, [-1, 3, 5] keeps 3 and 5 and drops the negative index.
            _dataProvider.ReferenceRowIndexes.Clear();
            if (rowIndexes is not null)
            {
                foreach (int index in rowIndexes)
                {
                    if (index >= 0)
                    {
                        _dataProvider.ReferenceRowIndexes.Add(index);
                    }
                }
            }
            ReplotDataGrid();
        }

        private void SaveScheme()
        {
            // 本地快照模式（简易表）不保存列关联，避免污染报价表方案
            if (CurrentSecurityGridConfig?.UseLocalQuoteSnapshot == true)
                return;

            // The save is handed to the debouncer under SAVE_SCHEME_KEY with a 500 ms delay.
            // Following ordinary debouncing, a burst of column edits collapses into one scheme
            // write.
            _debouncer.Debounce(
                SAVE_SCHEME_KEY,
                ExecuteSaveSchemeAsync,
                TimeSpan.FromMilliseconds(500d));
        }
        private async Task ExecuteSaveSchemeAsync()
        {
            // The header list is built in the current display order. A column with no entry in
            // ColumnDefinitions is skipped, so the saved scheme holds only defined columns, in the
            // order they now appear.
            List<RelatedQuotationDefinition> headers = new();
            foreach (var col in _dataProvider.HeaderOrderedColumns)
            {
                if (_dataProvider.ColumnDefinitions.TryGetValue(col, out RelatedQuotationDefinition? def))
                    headers.Add(def);
            }

            GridHeaderSchemeManager.Instance.InsertData(ResolveSchemeBoardType(), headers);
            await Task.CompletedTask;
        }

        private List<Security> BuildSnapshotRequestPlan(
            IReadOnlyList<Security> visibleSecurities,
            IReadOnlyList<Security> orderedSource,
            int orderBegin,
            int pageSize,
            bool isScrollRequest)
        {
            // The new state is resolved and then used to build the plan inside the same lock. This
            // way the plan always uses the state just computed, and a concurrent scroll request
            // cannot interleave between the two steps.
            lock (_snapshotPrefetchGate)
            {
                _snapshotPrefetchState = SnapshotRequestPlanner.ResolveState(
                    _snapshotPrefetchState,
                    orderBegin,
                    pageSize,
                    isScrollRequest);
                return SnapshotRequestPlanner.BuildRequestSecurities(
                    visibleSecurities,
                    orderedSource,
                    orderBegin,
                    pageSize,
                    _snapshotPrefetchState);
            }
        }

        private void ResetSnapshotPrefetchState()
        {
            lock (_snapshotPrefetchGate)
            {
                // Restores the initial prefetch state and clears both scroll coverage trackers
                // under the same gate. Planning after a reset then starts without coverage left
                // over from the previous scroll.
                _snapshotPrefetchState = new SnapshotPrefetchState(-1, 1, 1);
                _activeScrollSnapshotCoverage.Reset();
                _activeScrollReplyCoverage.Reset();
            }
        }

        private void InvalidateMarketQuoteFields(string market)
        {
            _dataUpdateLock.EnterWriteLock();
            try
            {
                // Stamps the market with a new global version. Any non-push reply for that market
                // whose requestVersion is lower is then refused in UpdateSecurityFieldValue. For
                // example, a request sent at version 7 and an invalidation that yields 8 means the
                // reply carrying 7 returns false.
                _marketQuoteVersions[market] = Interlocked.Increment(ref _quoteUpdateVersion);
                foreach (var (security, rowData) in _dataProvider.AllDisplayedData)
                {
                    // Forgets the accepted-field records of that market's rows. The next accepted
                    // reply then starts from an empty record instead of being compared with
                    // versions from before the invalidation.
                    if (MatchesQuoteMarket(security, market))
                        _quoteFieldsByRow.Remove(rowData);
                }
            }
            finally
            {
                _dataUpdateLock.ExitWriteLock();
            }
        }

        private static bool MatchesQuoteMarket(Security security, string market)
        {
            // A market counts as a match when it matches the main market name, or when its string
            // form equals the name ignoring case.
            return security.Market.IsMatchMainMarketName(market)
                || string.Equals(security.Market.ToString(), market, StringComparison.OrdinalIgnoreCase);
        }

        private Dictionary<Security, Dictionary<QuoteField, object>> FilterExtraReplyAgainstExistingCells(
            Dictionary<Security, Dictionary<QuoteField, object>> extraReply)
        {
            // A null or empty reply is returned as the same object.
            if (extraReply == null || extraReply.Count == 0)
                return extraReply;

            // 先在无锁状态下快照 extraReply 的键和值
            var extraReplySnapshot = new Dictionary<Security, Dictionary<QuoteField, object>>(extraReply);
            var result = new Dictionary<Security, Dictionary<QuoteField, object>>();

            // A security with no displayed row passes through with all of its fields. For a
            // displayed row, only fields whose cell is missing, empty or showing "--" are kept. A
            // security whose fields all already show text is left out of the result entirely.
            foreach (var (security, fields) in extraReplySnapshot)
            {
                if (!_dataProvider.AllDisplayedData.TryGetValue(security, out var cellData))
                {
                    result[security] = fields;
                    continue;
                }

                Dictionary<QuoteField, object> filteredFields = null;
                foreach (var (fieldType, value) in fields)
                {
                    if (!cellData.TryGetValue(fieldType.FieldID, out var cellModel) ||
                        string.IsNullOrEmpty(cellModel.DisplayText) ||
                        cellModel.DisplayText == "--")
                    {
                        if (filteredFields == null)
                        {
                            filteredFields = new Dictionary<QuoteField, object>();
                        }
                        filteredFields[fieldType] = value;
                    }
                }

                if (filteredFields != null)
                {
                    result[security] = filteredFields;
                }
            }

            return result;
        }

        private static Dictionary<Security, Dictionary<QuoteField, object>> FilterExtraReplyByRealtimeCoverage(
            Dictionary<Security, Dictionary<QuoteField, object>> extraReply,
            Dictionary<Security, Dictionary<QuoteField, object>> realtimeReply)
        {
            // If either side is null or empty, the extra reply is returned unchanged.
            if (extraReply == null || extraReply.Count == 0 ||
                realtimeReply == null || realtimeReply.Count == 0)
            {
                return extraReply;
            }

            var result = new Dictionary<Security, Dictionary<QuoteField, object>>();
            foreach (var (security, fields) in extraReply)
            {
                if (!realtimeReply.TryGetValue(security, out var realtimeFields))
                {
                    result[security] = fields;
                    continue;
                }

                Dictionary<QuoteField, object> filteredFields = null;
                foreach (var (quoteField, value) in fields)
                {
                    // An extra field survives only where the realtime reply lacks that field,
                    // holds null, or holds a value reporting IsBad. A realtime value that is
                    // present and good always wins over the extra one.
                    if (!realtimeFields.TryGetValue(quoteField, out var realtimeValue) ||
                        realtimeValue == null ||
                        realtimeValue.IsBad())
                    {
                        filteredFields ??= new Dictionary<QuoteField, object>();
                        filteredFields[quoteField] = value;
                    }
                }

                if (filteredFields != null)
                {
                    result[security] = filteredFields;
                }
            }

            return result;
        }

        private Dictionary<Security, Dictionary<QuoteField, object>> NormalizeRealtimeReplyKeys(
            Dictionary<Security, Dictionary<QuoteField, object>> replyData,
            IReadOnlyList<Security> requestedSecurities,
            IReadOnlySet<(Security Security, QuoteField Field)> explicitClears = null)
        {
            // A null or empty reply, or an empty request list, is returned as-is with no rekeying.
            // In that case even replies that match no request are kept.
            if (replyData == null || replyData.Count == 0 ||
                requestedSecurities == null || requestedSecurities.Count == 0)
            {
                return replyData;
            }

            var normalized = new Dictionary<Security, Dictionary<QuoteField, object>>();
            foreach (var (repliedSecurity, fields) in replyData)
            {
                // A replied security that resolves to no requested security is dropped, together
                // with all of its fields.
                var requestedSecurity = ResolveRequestedSecurityKey(requestedSecurities, repliedSecurity);
                if (requestedSecurity is null)
                {
                    continue;
                }

                // Clears are marked using the replied identity, not the requested one, so the
                // entries in explicitClears must carry the identity the servicer sent back.
                var protectedFields = MarkExplicitFieldClears(repliedSecurity, fields, explicitClears);
                if (!normalized.TryGetValue(requestedSecurity, out var normalizedFields))
                {
                    normalized[requestedSecurity] = new Dictionary<QuoteField, object>(protectedFields);
                }
                else
                {
                    // When several replied aliases resolve to one requested row, a later value is
                    // written if it is present, if the field is absent, or if the stored value is
                    // missing. For example, a first alias brings latest=10.5 and a second brings
                    // NaN: 10.5 stays. If the second brings 10.6, it replaces 10.5.
                    foreach (var (field, value) in protectedFields)
                    {
                        // A later mismatched alias must never displace a value already
                        // accepted for the same canonical selected row.
                        if (!IsMissingQuoteValue(value) ||
                            !normalizedFields.TryGetValue(field, out var existing) ||
                            IsMissingQuoteValue(existing))
                        {
                            normalizedFields[field] = value;
                        }
                    }
                }

                // Logs only when the key was actually remapped to a different requested security.
                if (requestedSecurity != repliedSecurity)
                {
                    LogRealtimeReplyNormalization(requestedSecurity, repliedSecurity);
                }
            }

            return normalized;
        }

        private Security ResolveRequestedSecurityKey(
            IReadOnlyList<Security> requestedSecurities,
            Security repliedSecurity)
        {
            // An exact match is tried first. After that, the first equivalent requested security
            // in list order wins, skipping null, bad and unsupported entries. Null means nothing
            // matched.
            if (requestedSecurities.Contains(repliedSecurity))
            {
                return repliedSecurity;
            }

            foreach (var requestedSecurity in requestedSecurities)
            {
                if (!Security.IsNullOrBad(requestedSecurity) &&
                    !requestedSecurity.isUnsurpport &&
                    IsEquivalentSecurityKey(requestedSecurity, repliedSecurity))
                {
                    return requestedSecurity;
                }
            }

            return null;
        }

        protected bool CacheRealtimeReplyData(
            Dictionary<Security, Dictionary<QuoteField, object>> replyData,
            bool isPush = false,
            long? requestVersion = null)
        {
            // Returns true when any entry caused a cell change; a null reply returns false. The |=
            // operator does not short-circuit, so every security is processed even after one has
            // already reported an update.
            bool updated = false;
            if (replyData == null)
                return updated;

            foreach (var kvp in replyData)
            {
                bool shouldUpdate = UpdateSecurityFieldValue(kvp.Key, kvp.Value, isPush, requestVersion);
                updated |= shouldUpdate;
            }
            return updated;
        }

        protected virtual bool UpdateSecurityFieldValue(
            Security repliedSecurity,
            Dictionary<QuoteField, object> fieldsDic,
            bool isPush,
            long? requestVersion = null,
            IReadOnlySet<(Security Security, QuoteField Field)> contextFields = null)
        {
            bool updated = false;
            // A null, bad or unsupported security returns false without taking the lock.
            if (!Security.IsNullOrBad(repliedSecurity) && !repliedSecurity.isUnsurpport)
            {
                _dataUpdateLock.EnterWriteLock();
                try
                {
                    // Push replies are identity aliases for the row already
                    // selected in this viewport. Use that canonical row rather
                    // than re-deriving a requested identity from the servicer,
                    // which can change by A/SZ or leading zeroes.
                    var cacheSecurity = isPush
                        ? ResolveDisplayedSecurityKey(repliedSecurity)
                        : repliedSecurity;
                    // A requested reply is refused as a whole if any matching market was
                    // invalidated after the request's version. Replies without a requestVersion
                    // skip this check, and push replies always come in that way through
                    // CacheRealtimeReplyData.
                    if (requestVersion.HasValue &&
                        _marketQuoteVersions.Any(pair =>
                            pair.Value > requestVersion.Value &&
                            MatchesQuoteMarket(cacheSecurity, pair.Key)))
                    {
                        return false;
                    }

                    if (!_dataProvider.AllDisplayedData.TryGetValue(cacheSecurity, out var cellData))
                    {
                        // When no row exists, a non-push reply creates an empty one in
                        // AllDisplayedData. A push reply returns false instead.
                        if (isPush)
                        {
                            // Never forge a row identity from a user-driven
                            // push. The canonical snapshot stream is the only
                            // source allowed to establish a new visible row.
                            return false;
                        }

                        cellData = new ConcurrentDictionary<uint, CellDataModel>();
                        _dataProvider.AllDisplayedData[cacheSecurity] = cellData;
                    }

                    // A push takes a fresh version, so it ranks above every request issued before
                    // it. A request reply uses its own version, or 0 when it has none. For
                    // example, after a push stamped 12, a request reply stamped 10 cannot replace
                    // the fields the push set.
                    var updateVersion = isPush
                        ? Interlocked.Increment(ref _quoteUpdateVersion)
                        : requestVersion.GetValueOrDefault();
                    // The record is keyed by the row's cell dictionary object. A row whose
                    // dictionary is replaced in AllDisplayedData therefore starts with an empty
                    // record.
                    var acceptedFields = _quoteFieldsByRow.GetOrCreateValue(cellData);
                    // 增量合并：只替换本包实际带回的字段，保留既有字段，
                    // 避免推送/补包后把成功列清空成 "--"。
                    var mergedFields = MergeQuoteFields(
                        repliedSecurity,
                        fieldsDic,
                        acceptedFields,
                        updateVersion,
                        contextFields,
                        out var fieldsToKeep);
                    // Only fields carried by this reply are visited. Fields that MergeQuoteFields
                    // put in fieldsToKeep are not pushed to their cells, and a cell is created or
                    // updated only for fields that have a column definition.
                    foreach (var fieldType in fieldsDic.Keys)
                    {
                        if (fieldsToKeep?.Contains(fieldType) == true)
                            continue;
                        bool shouldPropagate = false;
                        if (_dataProvider.ColumnDefinitions.TryGetValue(fieldType, out var columnDef))
                        {
                            if (!cellData.TryGetValue(fieldType.FieldID, out var cellModel))
                            {
                                cellModel = new CellDataModel(fieldType, cacheSecurity);
                                cellData[fieldType.FieldID] = cellModel;
                                // Only the cell for the latest field subscribes to the background
                                // timer event, and only at the moment that cell is first created.
                                if (fieldType.FieldID == QuoteFields.latest.FieldID)
                                {
                                    _backgroundTimerEvent += cellModel.SecurityPaintGirdWidget_BackgroundTimerEvent;
                                }
                            }

                            // 显式 nil 置空（如停牌时现价"--"），否则会残留旧值
                            if (Equals(fieldsDic[fieldType], ExplicitQuoteFieldClear))
                                cellModel.SourceData = double.NaN;

                            // UpdateCellData receives mergedFields, which can include accepted
                            // values for fields this reply did not carry. The method's result is
                            // returned only when some cell reports a change.
                            shouldPropagate = UpdateCellData(cacheSecurity, cellModel, fieldType, mergedFields, columnDef);
                            updated |= shouldPropagate;
                        }
                    }
                }
                finally
                {
                    _dataUpdateLock.ExitWriteLock();
                }
            }
            return updated;
        }

        /// <summary>
        /// Timestamped row field writer. When the version wins, this exact reply
        /// is written verbatim and missing fields survive from the row snapshot.
        /// Stale replies may supply fields still missing from the winner; older
        /// same-field values are stripped without being cached with an old
        /// timestamp that could reject the winner later.
        /// </summary>
        private static Dictionary<QuoteField, object> MergeQuoteFields(
            Security security,
            Dictionary<QuoteField, object> incoming,
            Dictionary<QuoteField, (long Version, object Value)> accepted,
            long updateVersion,
            IReadOnlySet<(Security Security, QuoteField Field)> contextFields,
            out HashSet<QuoteField> fieldsToKeep)
        {
            fieldsToKeep = null;
            // Sparse clear/push frames replace the complete display context.
            // Their main-context UI (such as main_thrend) must survive even
            // when the new frame omits it.
            foreach (var (fieldType, value) in incoming)
            {
                // A context field for this security is always kept as it is, whatever value
                // arrived and whatever its version.
                if (contextFields != null &&
                    contextFields.Contains((security, fieldType)))
                {
                    (fieldsToKeep ??= new HashSet<QuoteField>()).Add(fieldType);
                    continue;
                }

                var isClear = Equals(value, ExplicitQuoteFieldClear);
                var hasValue = isClear || !IsMissingQuoteValue(value);
                // A non-clear rise_limit_count that is not finite or is negative is kept
                // unchanged. For example, -1 or NaN never replaces a count that was accepted
                // earlier.
                if (fieldType == QuoteFields.rise_limit_count &&
                    !isClear &&
                    (!double.IsFinite(FieldValueExtension.ValueAsDouble(value)) ||
                        FieldValueExtension.ValueAsDouble(value) < 0d))
                {
                    (fieldsToKeep ??= new HashSet<QuoteField>()).Add(fieldType);
                    continue;
                }
                // The field is kept when a record exists and either this reply carries no usable
                // value or the record is strictly newer. For example, a field accepted at version
                // 9 keeps its value against a reply at 7, but a reply also at 9 replaces it.
                if (accepted.TryGetValue(fieldType, out var state) &&
                    (!hasValue || state.Version > updateVersion))
                {
                    (fieldsToKeep ??= new HashSet<QuoteField>()).Add(fieldType);
                    continue;
                }
                if (hasValue)
                {
                    // A clear is recorded as DBNull.Value, so later merges carry DBNull for that
                    // field. A missing value is never recorded, so it cannot stamp the field with
                    // its version.
                    accepted[fieldType] = (updateVersion, isClear ? DBNull.Value : value);
                }
            }

            Dictionary<QuoteField, object> merged = null;
            // The result is a copy of the reply in which every recorded value is substituted
            // wherever it differs. Because the values are objects, != compares them by reference.
            // When nothing differs, the reply itself is returned.
            foreach (var (fieldType, state) in accepted)
            {
                if (!incoming.TryGetValue(fieldType, out var value) || value != state.Value)
                    (merged ??= new Dictionary<QuoteField, object>(incoming))[fieldType] = state.Value;
            }
            return merged ?? incoming;
        }

        private static bool IsMissingQuoteValue(object value)
        {
            // FieldValue wrappers are unwrapped first. After that, null, DBNull, non-finite or
            // double.MinValue doubles, non-finite floats and placeholder text all count as
            // missing.
            if (value is FieldValue wrapped) value = wrapped.value;
            return value is null
                || value is DBNull
                || value is double d && (!double.IsFinite(d) || d == double.MinValue)
                || value is float f && !float.IsFinite(f)
                || value is string s && FieldTextConverter.IsPlaceholderText(s);
        }

        /// <summary>
        /// Suspension/no-match clears use a sentinel instead of DBNull. A
        /// whole-reply stale identity may replace its row, dependency or reply
        /// shape, but it cannot erase a scalar quote that arrived later.
        /// </summary>
        private static Dictionary<QuoteField, object> MarkExplicitFieldClears(
            Security security,
            Dictionary<QuoteField, object> fields,
            IReadOnlySet<(Security Security, QuoteField Field)> explicitClears)
        {
            // With no clear set, the input dictionary is returned untouched.
            if (explicitClears is null || explicitClears.Count <= 0)
            {
                return fields;
            }

            Dictionary<QuoteField, object> protectedFields = null;
            foreach (var (fieldType, value) in fields)
            {
                // Only DBNull values whose (security, field) pair appears in the set are turned
                // into the sentinel. The copy is made on the first hit, so the caller's dictionary
                // is never changed.
                if (value is DBNull &&
                    explicitClears.Contains((security, fieldType)))
                {
                    (protectedFields ??= new Dictionary<QuoteField, object>(fields))[fieldType] = ExplicitQuoteFieldClear;
                }
            }

            return protectedFields ?? fields;
        }

        private Security ResolveDisplayedSecurityKey(Security repliedSecurity)
        {
            // A security already in the displayed order is its own key, and no alias lookup is
            // done.
            if (_dataProvider.DisplayedDataOrder.Contains(repliedSecurity))
            {
                return repliedSecurity;
            }

            var aliases = repliedSecurity.Market.IsOption()
                ? GetOptionCodeAliases(repliedSecurity)
                : GetSecurityCodeAliases(repliedSecurity);

            // The field is read once into a local. A rebuild that assigns a new map in the
            // meantime therefore cannot change the map partway through this loop.
            var aliasMap = _displayedSecurityAliasMap;
            foreach (var alias in aliases)
            {
                // The key combines the replied security's market with each alias in turn, and the
                // first hit wins. If nothing hits, the replied security is returned as it is. For
                // a push reply, that then finds no row and is dropped.
                if (aliasMap.TryGetValue(BuildSecurityAliasKey(repliedSecurity.Market, alias), out var match))
                {
                    LogSecurityKeyFallback(match, repliedSecurity);
                    return match;
                }
            }

            return repliedSecurity;
        }

        protected void SetDisplayedDataOrderAndAliases(List<Security> displayedSecurities)
        {
            // The order has to be set before the map is rebuilt, because the rebuild walks
            // DisplayedDataOrder.
            _dataProvider.SetDisplayedDataOrder(displayedSecurities);
            _dataProvider.WarmPreviewIdentityCache(_dataProvider.DisplayedDataOrder);
            RebuildDisplayedSecurityAliasMap();
        }

        protected void SetDisplayedDataOrderAndAliases(
            IReadOnlyList<Security> source,
            int startIndex,
            int count,
            bool cachedAliasesOnly)
        {
            if (!_dataProvider.SetDisplayedDataOrderFrom(source, startIndex, count))
            {
                // When the displayed order could not be set from the source, the map is emptied,
                // so push replies cannot resolve to a stale alias.
                _displayedSecurityAliasMap = FrozenDictionary<string, Security>.Empty;
                return;
            }
            RebuildDisplayedSecurityAliasMap(cachedAliasesOnly);
        }

        private void RebuildDisplayedSecurityAliasMap(bool cachedAliasesOnly = false)
        {
            var map = new Dictionary<string, Security>(StringComparer.OrdinalIgnoreCase);
            foreach (var security in _dataProvider.DisplayedDataOrder)
            {
                if (Security.IsNullOrBad(security) || security.isUnsurpport)
                {
                    continue;
                }

                var isOption = security.Market.IsOption();
                string[] aliases;
                // This path avoids CodeDBManager lookups by using only aliases that are already
                // cached. A security with no cached aliases is mapped under its raw code alone.
                if (cachedAliasesOnly)
                {
                    var cache = isOption ? _optionCodeAliasCache : _securityCodeAliasCache;
                    if (!cache.TryGetValue(security, out aliases))
                    {
                        map.TryAdd(
                            BuildSecurityAliasKey(security.Market, security.Code.ToString()),
                            security);
                        continue;
                    }
                }
                else
                {
                    aliases = isOption
                        ? GetOptionCodeAliases(security)
                        : GetSecurityCodeAliases(security);
                }
                foreach (var alias in aliases)
                {
                    var key = BuildSecurityAliasKey(security.Market, alias);
                    if (!string.IsNullOrEmpty(key))
                    {
                        // TryAdd makes the first displayed security that claims an alias keep it;
                        // later securities with the same key are ignored.
                        map.TryAdd(key, security);
                    }
                }
            }

            // The whole new dictionary replaces the old one in a single assignment, so a reader
            // holding the old map keeps a consistent view.
            _displayedSecurityAliasMap = map;
        }

        private static string BuildSecurityAliasKey(Market market, string alias)
        {
            // A null market or a blank alias gives an empty key, which
            // RebuildDisplayedSecurityAliasMap skips. Otherwise the alias is trimmed, so alias "
            // ABC " under market M becomes "M:ABC".
            if (market == null || string.IsNullOrWhiteSpace(alias))
            {
                return string.Empty;
            }

            return $"{market}:{alias.Trim()}";
        }

        private bool IsEquivalentSecurityKey(Security displayedSecurity, Security repliedSecurity)
        {
            // If either side is an option, the option comparison decides. Otherwise the two
            // markets must be equal and the securities must share at least one alias, compared
            // ignoring case.
            if (displayedSecurity.Market.IsOption() || repliedSecurity.Market.IsOption())
            {
                return IsEquivalentOptionSecurity(displayedSecurity, repliedSecurity);
            }

            if (displayedSecurity.Market != repliedSecurity.Market)
            {
                return false;
            }

            var displayedAliases = GetSecurityCodeAliases(displayedSecurity);
            var repliedAliases = GetSecurityCodeAliases(repliedSecurity);

            foreach (var displayedAlias in displayedAliases)
            {
                foreach (var repliedAlias in repliedAliases)
                {
                    if (string.Equals(displayedAlias, repliedAlias, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool IsEquivalentOptionSecurity(Security displayedSecurity, Security repliedSecurity)
        {
            // Both sides must be options. Their markets are not compared here, and any shared
            // alias, ignoring case, counts as a match.
            if (!displayedSecurity.Market.IsOption() || !repliedSecurity.Market.IsOption())
            {
                return false;
            }

            var displayedAliases = GetOptionCodeAliases(displayedSecurity);
            var repliedAliases = GetOptionCodeAliases(repliedSecurity);

            foreach (var displayedAlias in displayedAliases)
            {
                foreach (var repliedAlias in repliedAliases)
                {
                    if (string.Equals(displayedAlias, repliedAlias, StringComparison.OrdinalIgnoreCase))
                    {
                        // In the IndexOption market, aliases that match only when case is ignored
                        // still count as a match, but a warning is logged.
                        if (displayedSecurity.Market == Markets.IndexOption &&
                            !string.Equals(displayedAlias, repliedAlias, StringComparison.Ordinal))
                        {
                            LogHelper.Quote.LogWarn(
                                $"[SPG] Option key potential case conflict: displayed={displayedSecurity} reply={repliedSecurity} alias={displayedAlias}/{repliedAlias}");
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        private string[] GetSecurityCodeAliases(Security security)
        {
            // Aliases are computed once per security and then served from the cache. They are the
            // raw code plus the code model's code, display code and trade code. The model is
            // looked up by code and market, and then by code alone if that fails.
            return _securityCodeAliasCache.GetOrAdd(security, sec =>
            {
                var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddSecurityCodeAlias(aliases, sec.Code.ToString());

                var codeModel = CodeDBManager.GetCodeModel(sec.Code.ToString(), sec.Market)
                    ?? CodeDBManager.GetCodeModelByCode(sec.Code.ToString());
                if (codeModel is not null)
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
            // Option aliases come from the raw code, the display code and the trade code, each
            // passed through AddOptionCodeAlias. Blank sources add nothing.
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
            {
                return;
            }

            // Each code adds its trimmed form and a compact form made only of letters and digits.
            // For example, " AB-12 C " adds "AB-12 C" and "AB12C".
            var alias = code.Trim();
            aliases.Add(alias);

            var compact = new string(alias.Where(char.IsLetterOrDigit).ToArray());
            if (!string.IsNullOrEmpty(compact))
            {
                aliases.Add(compact);
            }
        }
        #endregion
    }
}

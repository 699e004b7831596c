/*
 * Loads option-chain data into the T-board, either for a single option kind or for near-expiry
 * options across markets, and prepares the data for the first screen. Each load unloads the
 * previous securities and increments _loadVersion. After every await it compares the version it
 * captured, so a newer load makes older ones return without touching shared state. Chain builds
 * fill _chainContextBySecurity before BuildBoardFromChainsAsync builds the groups. The helpers
 * below pick request fields, seed and merge _dataCache, and choose a window of pairs around an
 * anchor strike for the initial snapshot. Near-expiry source rows are cached under
 * _temporaryCacheLock for a TTL and cloned on both store and read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.Business.Managers;
using GalvaRia.Business.Options;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
namespace GalvaRia.Widgets.OptionT;

public sealed partial class OptionTBoard : UserControl
{
    /// <summary>
    /// True once at least one expiry group is present in _groups.
    /// </summary>
    public bool HasData => _groups.Count > 0;

    public event Action<IReadOnlyList<string>, string, string>? MonthListChanged;
    public event Action<IReadOnlyList<ExpiryGroup>>? GroupsChanged;

    /// <summary>
    /// Only the next LoadByOptionKindAsync reads this value, and it resets it; a null month becomes
    /// empty, which that load treats as nothing to restore.
    /// </summary>
    internal void RestoreSelectedExpiryOnNextLoad(string? month)
    {
        _pendingSelectedExpiryRestore = month ?? string.Empty;
    }

    /// <summary>
    /// 接收外部导航传入的证券作为页面焦点。
    ///
    /// <para>
    /// <paramref name="security"/> 传 null 或无效证券时清除遗留焦点。
    /// </para>
    /// </summary>
    public void SetExternalFocusSecurity(Security? security)
    {
        // An explicit focus cancels the pending post-navigation publish and the initial
        // auto-selection, so auto-selection cannot override the requested security.
        _publishInitialSelectionAfterNavigation = false;
        _externalFocusSecurity = Security.IsGood(security) ? security! : Security.BadSecurity;
        _initialAutoSelectionPending = false;

        if (Security.IsNullOrBad(_externalFocusSecurity))
        {
            ClearSelectionForExternalFocusReset();
            return;
        }

        // With no month panels built yet, the focus is only recorded; a later load reads it when
        // choosing auto-selection and the snapshot anchor.
        if (_monthPanels.Count == 0)
            return;

        // If the month filter switches to the focused security's month, that path handles the
        // selection; otherwise the selection is reconciled against the current rows.
        if (TryApplyExternalFocusMonthFilter())
            return;

        ReconcileSelectionAfterVisibleRowsChanged();
    }

    /// <summary>
    /// Returns true only for a good security outside option markets, such as an underlying, for
    /// which only the option kind is linked.
    /// </summary>
    internal static bool ShouldLinkOptionKindOnly(Security security)
    {
        return Security.IsGood(security) && !MarketTypeExtension.IsOption(security.Market);
    }

    /// <summary>
    /// 根据指定的期权类型加载并构建期权
    /// </summary>
    public async Task LoadByOptionKindAsync(OptionKind kind, bool publishInitialSelection = false)
    {
        UnloadSecurities();

        // The pending restore is consumed before the null-kind check, so even a load with a null
        // kind discards it.
        var restoreExpiry = _pendingSelectedExpiryRestore;
        _pendingSelectedExpiryRestore = string.Empty;
        if (!string.IsNullOrWhiteSpace(restoreExpiry))
            _selectedExpiry = restoreExpiry;

        // The version is bumped before the null check, so a null kind still cancels any load
        // already in flight and leaves the board unloaded.
        var loadVersion = ++_loadVersion;
        if (kind is null)
        {
            return;
        }
        _publishInitialSelectionAfterNavigation = publishInitialSelection;
        // Auto-selection is armed only when it is enabled and no valid external focus exists.
        _initialAutoSelectionPending = _autoSelectOnLoad && Security.IsNullOrBad(_externalFocusSecurity);
        _currentKind = kind;

        try
        {
            var marketCode = Market.Parse(kind.market_code ?? string.Empty);
            var buildResult = await OptionChainCatalog.BuildAsync(kind, marketCode);

            // A newer load started during the await, so this result is dropped.
            if (loadVersion != _loadVersion)
                return;

            // The map is copied with an ordinal comparer; an empty result becomes a fresh empty
            // map rather than a shared reference.
            _codeDbExpiryMap = buildResult.CodeDbExpiryMap.Count > 0
                ? new Dictionary<string, string>(buildResult.CodeDbExpiryMap, StringComparer.Ordinal)
                : [];

            // Contexts are written by key and not cleared here, so they are merged into whatever
            // the dictionary already holds.
            foreach (var pair in buildResult.ContextBySecurity)
                _chainContextBySecurity[pair.Key] = pair.Value;

            if (buildResult.Chains.Count == 0)
            {
                ShowEmpty("暂无合约数据，请确认已连接服务器并等待行情数据初始化");
                return;
            }

            await BuildBoardFromChainsAsync(loadVersion);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionTBoard] LoadByOptionKindAsync 失败: {ex}");
            // Only the current load may show the failure, so a stale error cannot blank a newer
            // board.
            if (loadVersion == _loadVersion)
            {
                _publishInitialSelectionAfterNavigation = false;
                ShowEmpty("加载失败，请重试");
            }
        }
    }

    /// <summary>
    /// 加载临期期权，默认使用短时缓存，<paramref name="forceRefresh"/> 为 true 时重新请求。
    /// </summary>
    public async Task LoadTemporaryOptionsAsync(bool forceRefresh = false)
    {
        UnloadSecurities();

        var loadVersion = ++_loadVersion;
        // Selection publishing and build visuals stay suppressed until the build completes. The
        // empty and error exits turn them off again, while success leaves them on for
        // ScheduleCompleteTemporaryInitialBuild.
        _isTemporaryMode = true;
        _selectedExpiry = AllMonthsLabel;
        _suppressTemporarySelectionPublish = true;
        SetTemporaryBuildVisualSuppressed(true);

        try
        {
            await RefreshTemporaryTradeDateAsync(loadVersion);
            // Stale exits leave the suppression flags as they are, because the newer load owns
            // them.
            if (loadVersion != _loadVersion)
                return;

            var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
            var source = await GetTemporarySourceAsync(quoteCore, forceRefresh);
            if (loadVersion != _loadVersion)
                return;

            var rows = source.Rows;
            if (rows.Count == 0)
            {
                _suppressTemporarySelectionPublish = false;
                SetTemporaryBuildVisualSuppressed(false);
                ShowEmpty("暂无临期期权数据");
                // Listeners are notified even when nothing was found, so they see the current
                // groups.
                GroupsChanged?.Invoke(_groups);
                return;
            }

            // The rows are kept as a separate copy so InitializeStaticDataCache can later seed
            // _dataCache from them.
            _temporaryInitialRows = CloneTemporaryRows(rows);
            await BuildTemporaryOptionChainsAsync(rows, source.Kinds, loadVersion);
            if (loadVersion != _loadVersion)
                return;

            // Rows can exist and still yield no chain context, which is treated the same as having
            // no rows.
            if (_chainContextBySecurity.Count == 0)
            {
                _suppressTemporarySelectionPublish = false;
                SetTemporaryBuildVisualSuppressed(false);
                ShowEmpty("暂无临期期权数据");
                GroupsChanged?.Invoke(_groups);
                return;
            }

            await BuildBoardFromChainsAsync(loadVersion);
            if (loadVersion != _loadVersion)
                return;

            // The all-months selection is set again after the board build, before the deferred
            // completion is scheduled.
            _selectedExpiry = AllMonthsLabel;
            ScheduleCompleteTemporaryInitialBuild(loadVersion);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionTBoard] LoadTemporaryOptionsAsync 失败: {ex}");
            if (loadVersion == _loadVersion)
            {
                _suppressTemporarySelectionPublish = false;
                SetTemporaryBuildVisualSuppressed(false);
                ShowEmpty("加载失败，请重试");
                GroupsChanged?.Invoke(_groups);
            }
        }
    }

    /// <summary>
    /// Returns cloned cached data with FromCache true when the cache is fresh. Otherwise it fetches
    /// option kinds and the market security list in parallel and refreshes the cache.
    /// </summary>
    private async Task<(Dictionary<Security, Dictionary<QuoteField, object>> Rows, List<OptionKind> Kinds, bool FromCache)>
        GetTemporarySourceAsync(IQuoteDataCore quoteCore, bool forceRefresh)
    {
        lock (_temporaryCacheLock)
        {
            // A hit needs forceRefresh off, both caches present and an age within
            // TemporarySourceCacheTtl; the lock is released before any await.
            if (!forceRefresh && _temporarySourceRowsCache != null &&
                _temporaryOptionKindsCache != null &&
                DateTime.UtcNow - _temporarySourceCacheUtc <= TemporarySourceCacheTtl)
            {
                return (CloneTemporaryRows(_temporarySourceRowsCache), [.. _temporaryOptionKindsCache], true);
            }
        }

        var optionKindsTask = OptionKindClass.Getinstance().GetOptionKindList();
        // Requests rows from offset 0 up to TemporarySourceFetchCap, sorted ascending by exercise
        // day.
        var replyTask = quoteCore.RequestMarketsSecurityListV2Async(
            GetTemporaryOptionMarkets(),
            0,
            TemporarySourceFetchCap,
            QuoteFields.option_exercise_day,
            SortOrder.Ascending);
        await Task.WhenAll(optionKindsTask, replyTask);

        // A null reply or kind list becomes empty, so the caller's empty-row check handles it.
        var rows = replyTask.Result?.AsSecurityDic() ?? [];
        var kinds = optionKindsTask.Result ?? [];

        lock (_temporaryCacheLock)
        {
            // A clone is stored, so a caller changing the returned rows cannot alter the cache.
            _temporarySourceRowsCache = CloneTemporaryRows(rows);
            _temporaryOptionKindsCache = [.. kinds];
            _temporarySourceCacheUtc = DateTime.UtcNow;
        }

        return (rows, kinds, false);
    }

    /// <summary>
    /// Copies each security's field dictionary; the field values themselves are shared with the
    /// source.
    /// </summary>
    private static Dictionary<Security, Dictionary<QuoteField, object>> CloneTemporaryRows(
        Dictionary<Security, Dictionary<QuoteField, object>> rows)
    {
        return rows.ToDictionary(
            static item => item.Key,
            static item => new Dictionary<QuoteField, object>(item.Value));
    }

    /// <summary>
    /// Temporary mode returns its fixed field list. Otherwise ReqFields and the numeric ids of the
    /// call-option header definitions are merged, keyed by FieldID, so a later field with the same
    /// id replaces an earlier one.
    /// </summary>
    private List<QuoteField> BuildInitialRequestFields()
    {
        if (_isTemporaryMode)
            return TemporaryInitialRequestFields;

        var fieldsById = new Dictionary<uint, QuoteField>();
        foreach (var field in ReqFields)
        {
            if (field != null && !field.IsBad)
                fieldsById[field.FieldID] = field;
        }

        foreach (var definition in GridHeaderSchemeManager.Instance.GetHeaderDefinitionListByType(board_type.calloption_hq_type))
        {
            // Header ids are converted to text and parsed, and any id that is not an unsigned
            // integer is skipped.
            var rawId = Convert.ToString(definition.id, CultureInfo.InvariantCulture) ?? string.Empty;
            if (!uint.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fieldId))
                continue;

            var field = DataModelConstants.GetQuoteField(fieldId, 1);
            if (field != null && !field.IsBad)
                fieldsById[field.FieldID] = field;
        }

        return fieldsById.Values.ToList();
    }

    /// <summary>
    /// Keeps only the fields in InitialOptionArgFields, deduplicated by FieldID, with the first
    /// occurrence kept.
    /// </summary>
    private static List<QuoteField> GetInitialOptionArgFields(IEnumerable<QuoteField> initialRequestFields)
    {
        return initialRequestFields
            .Where(static field => field != null && InitialOptionArgFields.Contains(field))
            .GroupBy(static field => field.FieldID)
            .Select(static group => group.First())
            .ToList();
    }

    /// <summary>
    /// Logs only when implied or historical volatility was requested. The requested count covers
    /// good option-market securities, so a value like implied=12/20 means 12 of 20 rows carried a
    /// meaningful value.
    /// </summary>
    private static void LogInitialOptionArgCoverage(
        IReadOnlyCollection<Security> requestedSecurities,
        IReadOnlyCollection<QuoteField> requestedFields,
        Dictionary<Security, Dictionary<QuoteField, object>>? optionArgData,
        string scope = "initial-window")
    {
        var hasImplied = requestedFields.Any(static field => field.Equals(QuoteFields.implied_volatility));
        var hasHistory = requestedFields.Any(static field => field.Equals(QuoteFields.history_volatility));
        if (!hasImplied && !hasHistory)
            return;

        var requestedCount = requestedSecurities.Count(static security =>
            !Security.IsNullOrBad(security) && MarketTypeExtension.IsOption(security.Market));
        var repliedRows = optionArgData?.Count ?? 0;
        var implied = hasImplied
            ? $"{CountMeaningfulOptionArgRows(optionArgData, QuoteFields.implied_volatility)}/{requestedCount}"
            : "n/a";
        var history = hasHistory
            ? $"{CountMeaningfulOptionArgRows(optionArgData, QuoteFields.history_volatility)}/{requestedCount}"
            : "n/a";

        LogHelper.Quote.LogInfo(
            $"[OptionTBoard] Initial OptionArg volatility coverage: scope={scope} requested={requestedCount} repliedRows={repliedRows} implied={implied} history={history}");
    }

    private static int CountMeaningfulOptionArgRows(
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>>? optionArgData,
        QuoteField field)
    {
        // Null or empty data counts as zero rows.
        if (optionArgData == null || optionArgData.Count == 0)
            return 0;

        return optionArgData.Values.Count(fields => HasMeaningfulField(fields, field));
    }

    /// <summary>
    /// Requests volatility fields for every security in all groups that was not already requested.
    /// It returns null when there are no volatility fields, no new securities, or the request
    /// throws; failures are logged and not rethrown.
    /// </summary>
    private async Task<Dictionary<Security, Dictionary<QuoteField, object>>?> RequestInitialVolatilityOptionArgDataAsync(
        IQuoteDataCore quoteCore,
        IReadOnlyCollection<Security> alreadyRequestedSecurities,
        IReadOnlyCollection<QuoteField> optionArgFields)
    {
        var volatilityFields = GetInitialVolatilityOptionArgFields(optionArgFields);
        if (volatilityFields.Count == 0)
            return null;

        var alreadyRequested = new HashSet<Security>(alreadyRequestedSecurities);
        // EnumerateGroupSecurities can yield a security more than once, hence the Distinct;
        // unsupported securities are excluded.
        var requestSecurities = EnumerateGroupSecurities(_groups)
            .Where(security => !Security.IsNullOrBad(security) && !security.isUnsurpport && !alreadyRequested.Contains(security))
            .Distinct()
            .ToList();
        if (requestSecurities.Count == 0)
            return null;

        try
        {
            var reply = await quoteCore.RequestOptionArg(requestSecurities, volatilityFields);
            var data = reply.data;
            LogInitialOptionArgCoverage(requestSecurities, volatilityFields, data, "all-groups-supplement");
            return data;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[OptionTBoard] Initial volatility OptionArg supplement failed: securities={requestSecurities.Count} fields={volatilityFields.Count} {ex}");
            return null;
        }
    }

    private static List<QuoteField> GetInitialVolatilityOptionArgFields(IEnumerable<QuoteField> optionArgFields)
    {
        return optionArgFields
            .Where(static field => field.Equals(QuoteFields.implied_volatility) || field.Equals(QuoteFields.history_volatility))
            .GroupBy(static field => field.FieldID)
            .Select(static group => group.First())
            .ToList();
    }

    /// <summary>
    /// Rebuilds _dataCache from scratch. Each security is seeded with a copy of its initial
    /// near-expiry row in temporary mode, or an empty dictionary otherwise, and then the
    /// code-database static and expiry fields are injected.
    /// </summary>
    private void InitializeStaticDataCache(IEnumerable<Security> securities)
    {
        _dataCache.Clear();
        foreach (var security in securities)
        {
            Dictionary<QuoteField, object>? fields = null;
            if (_isTemporaryMode && _temporaryInitialRows != null &&
                _temporaryInitialRows.TryGetValue(security, out var temporaryFields))
            {
                fields = new Dictionary<QuoteField, object>(temporaryFields);
            }

            _dataCache[security] = fields ?? [];
        }

        InjectCodeDbOptionStaticFields(_dataCache);
        InjectCodeDbExpiryFields(_dataCache);
    }

    private bool IsInitialLightDataMissing(Security security)
    {
        // A security with no cache entry counts as missing.
        if (!_dataCache.TryGetValue(security, out var fields))
            return true;

        // Light data counts as missing when the strike, the call/put flag or a readable expiry
        // date is absent.
        var missing = !HasMeaningfulField(fields, QuoteFields.option_exercise_price)
            || !HasMeaningfulField(fields, QuoteFields.option_callput_flag)
            || !TryGetExpireDate(fields, out _);
        return missing;
    }

    /// <summary>
    /// Securities not yet cached get a copy of their fields. For cached ones, incoming fields
    /// overwrite by key and fields absent from the source are kept.
    /// </summary>
    private void MergeIntoDataCache(Dictionary<Security, Dictionary<QuoteField, object>>? source)
    {
        if (source == null || source.Count == 0)
            return;

        foreach (var (security, fields) in source)
        {
            if (!_dataCache.TryGetValue(security, out var cached))
            {
                _dataCache[security] = new Dictionary<QuoteField, object>(fields);
                continue;
            }

            foreach (var (field, value) in fields)
                cached[field] = value;
        }
    }

    /// <summary>
    /// Lazily yields the call and then the put of each pair, skipping bad securities.
    /// </summary>
    private static IEnumerable<Security> EnumerateGroupSecurities(IEnumerable<ExpiryGroup> groups)
    {
        foreach (var group in groups)
        {
            foreach (var pair in group.Pairs)
            {
                if (!Security.IsNullOrBad(pair.CallSecurity))
                    yield return pair.CallSecurity;

                if (!Security.IsNullOrBad(pair.PutSecurity))
                    yield return pair.PutSecurity;
            }
        }
    }

    private List<ExpiryGroup> BuildInitialSnapshotGroups()
    {
        // Keeps the groups visible under the main-month filter; temporary mode then keeps at most
        // the first 8.
        var groups = _groups
            .Where(group => IsGroupVisibleByFilter(group, _mainMonthExpiry))
            .ToList();

        if (_isTemporaryMode)
            groups = groups.Take(8).ToList();

        // If the filter hides every group, the first group is used so the first screen is never
        // empty while groups exist.
        if (groups.Count == 0 && _groups.Count > 0)
            groups.Add(_groups[0]);

        return groups;
    }

    private List<Security> BuildInitialSnapshotSecurities()
    {
        var securities = new List<Security>();
        foreach (var group in BuildInitialSnapshotGroups())
        {
            foreach (var pair in BuildInitialSnapshotPairs(group))
            {
                if (!Security.IsNullOrBad(pair.CallSecurity))
                    securities.Add(pair.CallSecurity);

                if (!Security.IsNullOrBad(pair.PutSecurity))
                    securities.Add(pair.PutSecurity);
            }
        }

        return securities;
    }

    /// <summary>
    /// 首屏快照只取锚点附近的 <see cref="InitialSnapshotPairWindow"/> 对合约（不含参考行）。
    /// </summary>
    private List<OptionPairData> BuildInitialSnapshotPairs(ExpiryGroup group)
    {
        // Reference rows are dropped first, and groups no larger than the window are returned
        // whole.
        var pairs = group.Pairs.Where(static pair => !pair.IsReferenceRow).ToList();
        if (pairs.Count <= InitialSnapshotPairWindow)
            return pairs;

        var anchorIndex = ResolveInitialSnapshotAnchorIndex(group, pairs);
        // The window is centred on the anchor and shifted back to fit the list. If the window were
        // 10 with 30 pairs and anchor 28, then half is 5, start is 23 and end is 29, and start is
        // moved back to 20, giving pairs 20 to 29. With anchor 2, start is 0 and end is 9.
        var halfWindow = Math.Max(1, InitialSnapshotPairWindow / 2);
        var start = Math.Max(0, anchorIndex - halfWindow);
        var end = Math.Min(pairs.Count - 1, start + InitialSnapshotPairWindow - 1);
        start = Math.Max(0, end - InitialSnapshotPairWindow + 1);
        return pairs.GetRange(start, end - start + 1);
    }

    /// <summary>
    /// 锚点优先取外部焦点合约；否则取第一个行权价不低于标的价的行，
    /// 没有时取最接近标的价的行；无标的价时取中间行。
    /// </summary>
    private int ResolveInitialSnapshotAnchorIndex(ExpiryGroup group, IReadOnlyList<OptionPairData> pairs)
    {
        // A focused security found in these pairs wins over any price-based anchor.
        if (TryFindPairIndexBySecurity(pairs, _externalFocusSecurity, out var focusIndex))
            return focusIndex;

        // With strikes 2.5, 2.6 and 2.7 and a price of 2.63, the first strike at or above the
        // price is at index 2. The nearest index is used only when every strike is below the
        // price, and on equal distances the strict comparison keeps the earlier index.
        if (TryGetCachedUnderlyingSnapshot(group, out var snapshot) && snapshot.Price > 0d)
        {
            var firstAtOrAboveIndex = -1;
            var nearestDistance = double.MaxValue;
            var nearestIndex = 0;
            for (var i = 0; i < pairs.Count; i++)
            {
                var strike = pairs[i].StrikePrice;
                if (firstAtOrAboveIndex < 0 && strike >= snapshot.Price)
                    firstAtOrAboveIndex = i;

                var distance = Math.Abs(strike - snapshot.Price);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = i;
                }
            }

            return firstAtOrAboveIndex < 0 ? nearestIndex : firstAtOrAboveIndex;
        }

        // Without a positive underlying price the middle pair is used, for example index 3 of 7.
        return pairs.Count / 2;
    }

    /// <summary>
    /// Returns the index of the first pair whose call or put equals the security, or -1 with false
    /// when it is bad or absent.
    /// </summary>
    private static bool TryFindPairIndexBySecurity(IReadOnlyList<OptionPairData> pairs, Security security, out int index)
    {
        index = -1;
        if (Security.IsNullOrBad(security))
            return false;

        for (var i = 0; i < pairs.Count; i++)
        {
            var pair = pairs[i];
            if ((Security.IsGood(pair.CallSecurity) && pair.CallSecurity.Equals(security))
                || (Security.IsGood(pair.PutSecurity) && pair.PutSecurity.Equals(security)))
            {
                index = i;
                return true;
            }
        }

        return false;
    }

    private bool TryGetCachedUnderlyingSnapshot(ExpiryGroup group, out UnderlyingQuoteSnapshot snapshot)
    {
        // The snapshot dictionary is read under its lock, so the lookup does not race with other
        // code holding the same lock.
        lock (_underlyingQuoteCacheLock)
        {
            return _lastUnderlyingQuoteByGroup.TryGetValue(group, out snapshot);
        }
    }
}

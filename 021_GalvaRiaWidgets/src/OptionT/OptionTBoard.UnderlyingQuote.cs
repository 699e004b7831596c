/*
 * Covers three jobs: building the month filter, keeping underlying (futures) quotes current for
 * each expiry group, and driving scroll and visibility helpers. Each expiry group becomes a
 * context that resolves its underlying security, subscribes a realtime push job and may request an
 * immediate snapshot. Pushes and snapshots both end in ApplyUnderlyingQuote, which caches the
 * latest snapshot under a lock and posts ATM updates to the matching panels on the UI thread. The
 * load version captured at the start is checked again after every await and in every posted UI
 * job, so work from a superseded load is dropped. The scroll helpers post at Loaded priority and
 * clamp the target offset to the scrollable range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// 期权T型报价面板根控件（UserControl）。
/// </summary>
public sealed partial class OptionTBoard : UserControl
{
    #region 系列与筛选辅助

    /// <summary>
    /// Serial option groups get SerialMonthSuffix appended, so a serial and a regular group in the
    /// same month give two separate filter keys.
    /// </summary>
    private static string GetMonthFilterKey(ExpiryGroup group)
    {
        var baseKey = GetRawMonthKey(group);
        return group.IsSerialOption ? baseKey + SerialMonthSuffix : baseKey;
    }

    /// <summary>
    /// Empty keys are dropped and duplicate keys are merged case-insensitively, keeping the first
    /// group. Keys are ordered by the normalized raw month, then serial before regular within a
    /// month (descending on a bool puts true first), then by key text.
    /// </summary>
    private List<string> BuildMonthFilterList()
    {
        return _groups
            .Select(g => new MonthFilterItem(
                GetMonthFilterKey(g),
                GetRawMonthKey(g),
                g.IsSerialOption))
            .Where(x => !string.IsNullOrEmpty(x.Key))
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(x => NormalizeMonthSortKey(x.RawMonth), StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(x => x.IsSerial)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Key)
            .ToList();
    }

    /// <summary>
    /// A blank MonthKey falls back to the expiry date as yyyyMM, so every group yields some raw
    /// month key.
    /// </summary>
    private static string GetRawMonthKey(ExpiryGroup group)
    {
        return string.IsNullOrWhiteSpace(group.MonthKey)
            ? group.ExpireDate.ToString("yyyyMM")
            : group.MonthKey;
    }

    /// <summary>
    /// Only the digits are kept, left-padded to 8 characters so the ordinal sort follows numeric
    /// order: "2024-06" becomes "00202406". Text with no digits is returned unchanged, and blank
    /// input returns empty, which sorts first.
    /// </summary>
    private static string NormalizeMonthSortKey(string month)
    {
        if (string.IsNullOrWhiteSpace(month))
            return string.Empty;

        var digits = new string(month.Where(char.IsDigit).ToArray());
        return string.IsNullOrEmpty(digits) ? month : digits.PadLeft(8, '0');
    }

    #endregion

    private async Task PrimeUnderlyingQuotesForInitialSnapshotAsync(IQuoteDataCore quoteCore, int loadVersion)
    {
        // Priming is limited to the groups in the initial snapshot; contexts are matched to them
        // by set membership.
        var initialGroups = BuildInitialSnapshotGroups();
        if (initialGroups.Count == 0)
            return;

        var groupSet = new HashSet<ExpiryGroup>(initialGroups);
        var contexts = BuildUnderlyingQuoteContexts(loadVersion)
            .Where(context => groupSet.Contains(context.Group))
            .ToList();
        if (contexts.Count == 0)
            return;

        // All requests run at once. Each one catches and logs its own failure, so one bad
        // underlying does not fault the WhenAll.
        await Task.WhenAll(contexts.Select(context => PrimeUnderlyingQuoteAsync(quoteCore, context, loadVersion)));
    }

    private async Task PrimeUnderlyingQuoteAsync(
        IQuoteDataCore quoteCore,
        UnderlyingQuoteContext context,
        int loadVersion)
    {
        // The version is checked both before and after the await, so a reload that happens while a
        // request is in flight discards the reply.
        if (loadVersion != _loadVersion)
            return;

        try
        {
            var reply = await quoteCore.RequestRealtimeV2(context.UnderlyingSecurity, UnderlyingFields);
            if (loadVersion != _loadVersion)
                return;

            if (TryGetFirstRealtimeRow(reply, out var row))
                ApplyUnderlyingQuote(context, row, forceUiUpdate: true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionTBoard] Prime underlying snapshot failed: {context.UnderlyingSecurity} {ex}");
        }
    }

    private void QueueSubscribeUnderlyingForGroups(IEnumerable<ExpiryGroup> groups, string reason)
    {
        // Groups that are null or already marked are filtered out, and duplicates are removed
        // using ExpiryGroup's equality.
        var missingGroups = groups
            .Where(group => group is not null && !_underlyingSubscribedGroups.Contains(group))
            .Distinct()
            .ToList();
        if (missingGroups.Count == 0)
            return;

        // Groups are marked before the async work starts, so a second call made while the first is
        // still running does not subscribe them again. They stay marked even if the subscription
        // later fails.
        foreach (var group in missingGroups)
            _underlyingSubscribedGroups.Add(group);

        var loadVersion = _loadVersion;
        // Fire-and-forget: SubscribeUnderlyingForGroupsAsync catches and logs its own exceptions.
        _ = SubscribeUnderlyingForGroupsAsync(missingGroups, loadVersion, reason);
    }

    private async Task SubscribeUnderlyingForGroupsAsync(
        IReadOnlyCollection<ExpiryGroup> groups,
        int loadVersion,
        string reason)
    {
        try
        {
            var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
            await SubscribeUnderlyingAsync(quoteCore, loadVersion, groups: groups);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionTBoard] Underlying subscribe failed reason={reason}: {ex}");
        }
    }

    /// <summary>
    /// Contexts are processed one at a time: subscribe, register the push job, then possibly fetch
    /// a snapshot. A null restartVersion means a normal load. A value means a restart, which also
    /// becomes stale once _underlyingQuoteRestartVersion moves on.
    /// </summary>
    private async Task SubscribeUnderlyingAsync(
        IQuoteDataCore quoteCore,
        int loadVersion,
        int? restartVersion = null,
        IReadOnlyCollection<ExpiryGroup>? groups = null)
    {
        // In temporary mode the groups are also marked as subscribed here, which covers callers
        // that skip QueueSubscribeUnderlyingForGroups.
        if (_isTemporaryMode && groups is not null)
        {
            foreach (var group in groups)
                _underlyingSubscribedGroups.Add(group);
        }

        var contexts = BuildUnderlyingQuoteContexts(loadVersion, groups);
        var subscriptionIndex = 0;
        foreach (var context in contexts)
        {
            if (loadVersion != _loadVersion || IsUnderlyingRestartStale(restartVersion))
                return;

            try
            {
                // The local function captures this iteration's context, so each push is routed to
                // its own group.
                void OnPushed(GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IRealTimePushData> _,
                    GalvaRia.Interface.QuoteResponse.IRealTimePushData data)
                {
                    OnUnderlyingPushed(context, data);
                }

                var job = quoteCore.SubscribeRealtimeV2(context.UnderlyingSecurity, UnderlyingFields);
                // A job that turns stale between subscribing and registering is stopped at once,
                // so it is not left running unregistered.
                if (loadVersion != _loadVersion || IsUnderlyingRestartStale(restartVersion))
                {
                    job.Stop();
                    return;
                }

                _underlyingFeedScope.TryRegisterPushJob(
                    BuildUnderlyingFeedKey(context, subscriptionIndex),
                    context.UnderlyingSecurity,
                    job,
                    OnPushed);
                // The index advances only when subscribe and register complete without throwing.
                // Together with the expiry date and security, it keeps feed keys distinct.
                subscriptionIndex++;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTBoard] Subscribe underlying failed: {context.UnderlyingSecurity} {ex}");
            }

            // On a normal load, a group that already has a cached snapshot skips the extra
            // request. A restart always requests a fresh one.
            if (restartVersion is null && TryGetCachedUnderlyingSnapshot(context.Group, out _))
                continue;

            // 启动后立即补一次 snapshot，避免只等推送才渲染第一条
            try
            {
                // The awaited request paces the loop, so the next subscription starts only after
                // this snapshot returns or fails.
                var reply = await quoteCore.RequestRealtimeV2(context.UnderlyingSecurity, UnderlyingFields);
                if (loadVersion != _loadVersion || IsUnderlyingRestartStale(restartVersion))
                    return;
                if (TryGetFirstRealtimeRow(reply, out var row))
                    ApplyUnderlyingQuote(context, row, forceUiUpdate: true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTBoard] Request underlying snapshot failed: {context.UnderlyingSecurity} {ex}");
            }
        }
    }

    /// <summary>
    /// The key has the form prefix:index:yyyyMMdd:security and uses the invariant culture. A
    /// default expiry date becomes "unknown-expire".
    /// </summary>
    private static string BuildUnderlyingFeedKey(UnderlyingQuoteContext context, int index)
    {
        var expire = context.Group.ExpireDate == default
            ? "unknown-expire"
            : context.Group.ExpireDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        return $"{UnderlyingFeedKeyPrefix}:{index}:{expire}:{context.UnderlyingSecurity}";
    }

    /// <summary>
    /// A null restartVersion is never stale. Volatile.Read makes sure an increment done on another
    /// thread is seen.
    /// </summary>
    private bool IsUnderlyingRestartStale(int? restartVersion)
    {
        return restartVersion is int expected
               && expected != Volatile.Read(ref _underlyingQuoteRestartVersion);
    }

    /// <summary>
    /// Groups whose underlying cannot be resolved are skipped. The display name comes from the
    /// group's UnderlyingName, then the Chinese name of the target contract, then the raw code. The
    /// load version is stamped on each context for later checks.
    /// </summary>
    private List<UnderlyingQuoteContext> BuildUnderlyingQuoteContexts(
        int loadVersion,
        IReadOnlyCollection<ExpiryGroup>? groups = null)
    {
        var contexts = new List<UnderlyingQuoteContext>();
        foreach (var group in groups ?? _groups)
        {
            if (!TryResolveUnderlyingSecurity(group, out var underlyingSecurity))
                continue;

            var target = group.TargetSecurity;
            var codeF = new GalvaRia.ServiceBase.Instruments.Code_F(target.Code.ToString(), target.Market);
            contexts.Add(new UnderlyingQuoteContext
            {
                Group = group,
                UnderlyingSecurity = underlyingSecurity,
                Code = target.Code.ToString(),
                Name = !string.IsNullOrWhiteSpace(group.UnderlyingName)
                    ? group.UnderlyingName
                    : codeF.TargetContract?.GetChineseName() ?? target.Code.ToString(),
                LoadVersion = loadVersion
            });
        }

        return contexts;
    }

    /// <summary>
    /// The exchange is mapped through MarketFutDic to a futures market. A missing or empty mapping
    /// falls back to the target's own market. The result pairs that market with the target's code,
    /// and false is returned if the target or the result is null or bad.
    /// </summary>
    private static bool TryResolveUnderlyingSecurity(ExpiryGroup group, out Security underlyingSecurity)
    {
        underlyingSecurity = Security.BadSecurity;
        if (group.TargetSecurity is null || Security.IsNullOrBad(group.TargetSecurity))
            return false;

        var target = group.TargetSecurity;
        var codeF = new GalvaRia.ServiceBase.Instruments.Code_F(target.Code.ToString(), target.Market);
        if (!GalvaRia.ServiceBase.SecurityData.QuerySupport.MarketFutDic.TryGetValue(
                codeF.Exchange,
                out var futureMarket)
            || string.IsNullOrEmpty(futureMarket))
        {
            futureMarket = target.Market.ToString();
        }

        underlyingSecurity = new Security(futureMarket, new GalvaRia.Model.Code(target.Code.ToString()));
        return !Security.IsNullOrBad(underlyingSecurity);
    }

    /// <summary>
    /// Only the first entry of the reply is used. The data is cast to the security-keyed
    /// dictionary, so any other type throws, and callers catch that. When nothing is found, an
    /// empty row is returned so the out value is never null.
    /// </summary>
    private static bool TryGetFirstRealtimeRow(
        GalvaRia.Interface.QuoteResponse.IRealTimeReplyData reply,
        out Dictionary<QuoteField, object> row)
    {
        if (reply?.data is not null)
        {
            foreach (var kv in (Dictionary<Security, Dictionary<QuoteField, object>>)reply.data)
            {
                row = kv.Value;
                return true;
            }
        }

        row = new Dictionary<QuoteField, object>();
        return false;
    }

    private void OnUnderlyingPushed(UnderlyingQuoteContext context, GalvaRia.Interface.QuoteResponse.IRealTimePushData data)
    {
        // Empty pushes, and pushes with no row for this context's security, are ignored.
        if (data?.data is null || data.data.Count == 0)
            return;

        var row = data.FindDataBySecurity(context.UnderlyingSecurity);
        if (row is null || row.Count == 0)
            return;
        ApplyUnderlyingQuote(context, row);
    }

    /// <summary>
    /// Steps run in order: version check, price check, then rise values. The snapshot is cached
    /// before the dedupe check, so a replay sees the newest change values even when the price has
    /// not moved. Only after that can a price within UnderlyingPriceEpsilon of the last one end the
    /// call, unless the update is forced.
    /// </summary>
    private void ApplyUnderlyingQuote(
        UnderlyingQuoteContext context,
        Dictionary<QuoteField, object> row,
        bool forceUiUpdate = false)
    {
        if (context.LoadVersion != _loadVersion)
            return;

        if (!TryGetUnderlyingPrice(row, out var price))
            return;

        var rise = GetDisplayRiseFallValue(context.UnderlyingSecurity, row, GalvaRia.ServiceBase.MarketData.QuoteFields.rise_amount);
        var riseFallPercent = GetDisplayRiseFallValue(context.UnderlyingSecurity, row, GalvaRia.ServiceBase.MarketData.QuoteFields.rise_percentage);
        var snapshot = new UnderlyingQuoteSnapshot(price, context.Code, context.Name, rise, riseFallPercent);

        lock (_underlyingQuoteCacheLock)
            _lastUnderlyingQuoteByGroup[context.Group] = snapshot;

        if (_lastUnderlyingPriceByGroup.TryGetValue(context.Group, out var previousPrice)
            && Math.Abs(price - previousPrice) <= UnderlyingPriceEpsilon
            && !forceUiUpdate)
        {
            return;
        }

        _lastUnderlyingPriceByGroup[context.Group] = price;
        // These shared fields hold whichever group updated most recently, not a per-group value.
        _underlyingPrice = price;
        _underlyingCode = context.Code;
        _underlyingName = context.Name;

        Dispatcher.UIThread.Post(() =>
        {
            // The version is checked again because a reload may happen before the dispatcher runs
            // this job.
            if (context.LoadVersion != _loadVersion)
                return;

            foreach (var panel in _monthPanels)
            {
                if (ReferenceEquals(panel.Group, context.Group))
                {
                    panel.UpdateAtm(price, context.Code, context.Name, rise, riseFallPercent);
                    // The initial centering happens once, on the first visible panel that receives
                    // a quote, and the flag is cleared before centering.
                    if (_pendingInitialReferenceCenter && panel.IsVisible)
                    {
                        _pendingInitialReferenceCenter = false;
                        CenterReferenceRowAsync(panel);
                    }
                }
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// ResolveDisplayField picks the field actually read for this security. A missing or
    /// unparseable value yields 0.
    /// </summary>
    private static double GetDisplayRiseFallValue(
        Security security,
        Dictionary<QuoteField, object> row,
        QuoteField field)
    {
        var displayField = GalvaRia.ServiceBase.MarketData.RiseFallReferenceResolver.ResolveDisplayField(security, field);
        return TryGetDouble(row, displayField, out var value)
            ? value
            : 0.0;
    }

    /// <summary>
    /// The latest price is used when it is positive; otherwise the previous close is used. For
    /// example, latest 0 with prev_close 3500 gives 3500. If neither is positive, false is returned
    /// and the quote is ignored.
    /// </summary>
    private static bool TryGetUnderlyingPrice(
        IReadOnlyDictionary<QuoteField, object> row,
        out double price)
    {
        if (TryGetDouble(row, GalvaRia.ServiceBase.MarketData.QuoteFields.latest, out price) && price > 0)
            return true;

        return TryGetDouble(row, GalvaRia.ServiceBase.MarketData.QuoteFields.prev_close, out price) && price > 0;
    }

    /// <summary>
    /// Panels that have just become visible show the cached quote straight away, without waiting
    /// for the next push.
    /// </summary>
    private void ReplayUnderlyingQuoteForVisiblePanels()
    {
        foreach (var panel in _monthPanels)
        {
            if (!panel.IsVisible)
                continue;

            ReplayUnderlyingQuoteForPanel(panel);
        }
    }

    private void ReplayUnderlyingQuoteForPanel(MonthGroupPanel panel)
    {
        UnderlyingQuoteSnapshot snapshot;
        // The same lock as the writer guards the cache read. UpdateAtm is called after the lock is
        // released.
        lock (_underlyingQuoteCacheLock)
        {
            if (!_lastUnderlyingQuoteByGroup.TryGetValue(panel.Group, out snapshot!))
                return;
        }

        panel.UpdateAtm(
            snapshot.Price,
            snapshot.Code,
            snapshot.Name,
            snapshot.Change,
            snapshot.ChangePct);
    }

    private void CenterFirstVisibleReferenceRowAsync()
    {
        if (_monthPanels.FirstOrDefault(p => p.IsVisible && p.HasReferenceRow) is { } panel)
            CenterReferenceRowAsync(panel);
    }

    /// <summary>
    /// A true return means centering was scheduled, not done. Centering clamps the row's Y minus
    /// half the viewport to between 0 and extent minus viewport. For example, row 900, viewport 400
    /// and extent 1000 give 700, which is clamped to 600.
    /// </summary>
    private bool CenterReferenceRowAsync(MonthGroupPanel panel)
    {
        if (!panel.IsVisible || !panel.HasReferenceRow)
            return false;

        Dispatcher.UIThread.Post(() =>
        {
            // The conditions are checked again because visibility or the reference row may change
            // before the Loaded-priority job runs.
            if (!panel.IsVisible || !panel.HasReferenceRow)
                return;

            var translated = panel.TranslatePoint(new Point(0, panel.ReferenceRowCenterY), _monthsHost);
            if (translated is null)
                return;

            // Before the first layout, Viewport and Extent can be zero, so Bounds heights are used
            // instead. If both are zero, centering is skipped.
            var viewport = _scroll.Viewport.Height > 0
                ? _scroll.Viewport.Height
                : _scroll.Bounds.Height;
            if (viewport <= 0)
                return;

            var extent = _scroll.Extent.Height > 0 ? _scroll.Extent.Height : _monthsHost.Bounds.Height;
            var maxOffset = Math.Max(0, extent - viewport);
            var targetY = Math.Max(0, Math.Min(maxOffset, translated.Value.Y - viewport / 2d));
            _scroll.Offset = new Vector(_scroll.Offset.X, targetY);
        }, DispatcherPriority.Loaded);

        return true;
    }

    /// <summary>
    /// Same centering as CenterReferenceRowAsync, but for a caller-supplied row Y. A negative Y
    /// means there is no row.
    /// </summary>
    private bool CenterPanelRowAsync(MonthGroupPanel panel, double rowCenterY)
    {
        if (!panel.IsVisible || rowCenterY < 0)
            return false;

        Dispatcher.UIThread.Post(() =>
        {
            var translated = panel.TranslatePoint(new Point(0, rowCenterY), _monthsHost);
            if (translated is null)
                return;

            var viewport = _scroll.Viewport.Height > 0
                ? _scroll.Viewport.Height
                : _scroll.Bounds.Height;
            if (viewport <= 0)
                return;

            var extent = _scroll.Extent.Height > 0 ? _scroll.Extent.Height : _monthsHost.Bounds.Height;
            var maxOffset = Math.Max(0, extent - viewport);
            var targetY = Math.Max(0, Math.Min(maxOffset, translated.Value.Y - viewport / 2d));
            _scroll.Offset = new Vector(_scroll.Offset.X, targetY);
        }, DispatcherPriority.Loaded);

        return true;
    }

    /// <summary>
    /// The panel's top is aligned with the top of the viewport and clamped to the scrollable range.
    /// The match is by reference, and an unknown group does nothing.
    /// </summary>
    public void ScrollToGroup(ExpiryGroup group)
    {
        if (group is null)
            return;

        var panel = _monthPanels.FirstOrDefault(p => ReferenceEquals(p.Group, group));
        if (panel is null)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            if (!panel.IsVisible)
                return;

            var translated = panel.TranslatePoint(new Point(0, 0), _monthsHost);
            if (translated is null)
                return;

            var viewport = _scroll.Viewport.Height > 0
                ? _scroll.Viewport.Height
                : _scroll.Bounds.Height;
            var contentExtent = _scroll.Extent.Height > 0 ? _scroll.Extent.Height : _monthsHost.Bounds.Height;
            // There is no zero-viewport check here. If the viewport is 0, maxOffset equals the
            // full extent.
            var maxOffset = Math.Max(0, contentExtent - viewport);
            var targetY = Math.Max(0, Math.Min(maxOffset, translated.Value.Y));

            _scroll.Offset = new Vector(_scroll.Offset.X, targetY);
        }, DispatcherPriority.Loaded);
    }

    public void SelectFirstVisibleInGroupAndScroll(ExpiryGroup group)
    {
        if (group is null)
            return;

        var panel = _monthPanels.FirstOrDefault(p => ReferenceEquals(p.Group, group));
        if (panel is null && _isTemporaryMode)
            panel = EnsureTemporaryPanelForGroup(group, "anchor-select");
        if (panel is null)
            return;

        ScrollToGroup(group);

        // This job is posted after ScrollToGroup's at the same Loaded priority. It loads any
        // deferred rows before the first visible security is selected.
        Dispatcher.UIThread.Post(() =>
        {
            if (!panel.IsVisible)
                return;
            panel.FlushDeferredLoadIfVisible();

            // 选中第一条可见合约行
            TrySelectPanelFirstVisibleSecurity(panel);
        }, DispatcherPriority.Loaded);
    }

    
    #region 情景辅助方法

    /// <summary>
    /// Suppression hides the scroll area and both headers. Lifting it restores only the scroll area
    /// and column header, and only when the empty hint is not showing.
    /// </summary>
    private void SetTemporaryBuildVisualSuppressed(bool suppressed)
    {
        _suppressTemporaryBuildVisual = suppressed;
        if (suppressed)
        {
            _scroll.IsVisible = false;
            _sharedColumnHeaderHost.IsVisible = false;
            _stickySectionHeader.IsVisible = false;
            return;
        }

        if (_emptyHint.IsVisible) return;
        _scroll.IsVisible = true;
        _sharedColumnHeaderHost.IsVisible = true;
        if (_pendingInitialHorizontalSync)
            SchedulePendingInitialHorizontalSync();
    }

    private void ShowEmpty(string text)
    {
        // Showing the empty hint clears suppression, so a later HideEmpty reveals the content.
        _suppressTemporaryBuildVisual = false;
        _emptyHint.Text = text;
        _emptyHint.IsVisible = true;
        _scroll.IsVisible = false;
        _sharedColumnHeaderHost.IsVisible = false;
    }

    private void HideEmpty()
    {
        _emptyHint.IsVisible = false;
        // HideEmpty keeps the content hidden while a temporary build is suppressing visuals.
        if (_suppressTemporaryBuildVisual)
        {
            _scroll.IsVisible = false;
            _sharedColumnHeaderHost.IsVisible = false;
            return;
        }

        _scroll.IsVisible = true;
        _sharedColumnHeaderHost.IsVisible = true;
        if (_pendingInitialHorizontalSync)
            SchedulePendingInitialHorizontalSync();
    }

    /// <summary>
    /// After trimming, "C", "1" and "true" (case-insensitive except "1") count as call. Anything
    /// else, including "P", does not.
    /// </summary>
    private static bool IsCallFlag(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return false;
        raw = raw.Trim();
        return string.Equals(raw, "C", StringComparison.OrdinalIgnoreCase)
               || string.Equals(raw, "1", StringComparison.Ordinal)
               || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetDouble(
        IReadOnlyDictionary<QuoteField, object> fields,
        QuoteField key,
        out double result)
    {
        result = 0.0;
        // A missing key and an unparseable value both return false with a result of 0.
        return fields.TryGetValue(key, out var raw) && TryParseDouble(raw, out result);
    }

    private static bool TryParseDouble(object? value, out double result)
    {
        result = 0.0;
        if (value is null)
            return false;
        // The value is parsed from its string form with the invariant culture and
        // NumberStyles.Any, so "1,234.5" gives 1234.5.
        if (!double.TryParse(value.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out result))
        {
            return false;
        }

        // NaN and infinities count as failures, even when they parsed.
        return !double.IsNaN(result) && !double.IsInfinity(result);
    }

    /// <summary>
    /// Fills static option fields from the code database into each option row, changing the
    /// dictionaries in place. Non-option securities and those missing from the database are
    /// skipped. Existing meaningful values are never overwritten.
    /// </summary>
    private static void InjectCodeDbOptionStaticFields(
        Dictionary<Security, Dictionary<QuoteField, object>> dataCache)
    {
        var injected = 0;
        var missingDbInfo = 0;
        var skippedNonOption = 0;

        foreach (var (security, fields) in dataCache)
        {
            if (!security.Market.IsOption())
            {
                skippedNonOption++;
                continue;
            }

            var detail = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
            if (detail is null)
            {
                missingDbInfo++;
                continue;
            }

            injected++;
            // The strike price is filled only when the database value is positive.
            if (!HasMeaningfulField(fields, GalvaRia.ServiceBase.MarketData.QuoteFields.option_exercise_price) && detail.ExecutePrice > 0)
                fields[GalvaRia.ServiceBase.MarketData.QuoteFields.option_exercise_price] = detail.ExecutePrice;
            if (!HasMeaningfulField(fields, GalvaRia.ServiceBase.MarketData.QuoteFields.option_callput_flag))
                fields[GalvaRia.ServiceBase.MarketData.QuoteFields.option_callput_flag] =
                    detail.OptionSide == OptionSide.Call ? "C" : "P";
            // The expiry is filled only when neither the expire day nor the exercise day is
            // present.
            if (!HasMeaningfulField(fields, GalvaRia.ServiceBase.MarketData.QuoteFields.option_expire_day)
                && !HasMeaningfulField(fields, GalvaRia.ServiceBase.MarketData.QuoteFields.option_exercise_day)
                && !string.IsNullOrWhiteSpace(detail.ExpiryDate))
            {
                fields[GalvaRia.ServiceBase.MarketData.QuoteFields.option_expire_day] = detail.ExpiryDate;
            }
            if (!HasMeaningfulField(fields, GalvaRia.ServiceBase.MarketData.QuoteFields.security_name)
                && !string.IsNullOrWhiteSpace(detail.Name))
            {
                fields[GalvaRia.ServiceBase.MarketData.QuoteFields.security_name] = detail.Name;
            }
        }
    }
    #endregion
}

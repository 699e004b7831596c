/*
 * Keeps two in-memory caches of futures main continuous contract data: a list of main securities
 * with lookup maps, and a list of detail records. Each cache is fetched from a remote endpoint,
 * parsed from JSON and held in an immutable snapshot that expires one hour after its refresh.
 * Several public getters read the current snapshot without waiting and only schedule a background
 * refresh when it is empty or stale. Others go through the Ensure/Refresh pair, which does a
 * locked, double-checked fetch. Each cache's foreground and background paths share one refresh
 * lock, a one-at-a-time scheduling flag and a one-minute failure backoff, and a failed or empty
 * fetch leaves the previous snapshot in place.
 */
using GalvaRia.Logging;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model;
using GalvaRia.Util;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalvaRia.ServiceBase.Instruments
{
    /// <summary>
    /// Only one instance is created, by the static field below, because the constructor is private;
    /// Getinstance returns it, so all callers share the same two snapshots, locks and backoff
    /// state.
    /// </summary>
    public class MainContractClass
    {
        #region 单例
        /// <summary>
        /// Built during type initialization, so the constructor and its event subscription run once
        /// for the shared instance.
        /// </summary>
        static readonly MainContractClass _instance = new MainContractClass();

        /// <summary>
        /// 主连快照默认有效期。
        /// </summary>
        private static readonly TimeSpan MainContractSnapshotTtl = TimeSpan.FromHours(1);

        /// <summary>
        /// 主连详情快照默认有效期。
        /// </summary>
        private static readonly TimeSpan MainContractDetailSnapshotTtl = TimeSpan.FromHours(1);

        /// <summary>
        /// 刷新失败后的退避时间，避免后台刷新异常时每次行情回压都立刻重试。
        /// </summary>
        private static readonly TimeSpan RefreshFailureRetryInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// 主力连续合约快照。
        /// </summary>
        private MainContractSnapshot _mainContractSnapshot = MainContractSnapshot.Empty;

        /// <summary>
        /// 主力连续详情快照。
        /// </summary>
        private MainContractDetailSnapshot _mainContractDetailSnapshot = MainContractDetailSnapshot.Empty;

        /// <summary>
        /// 主力连续刷新锁，确保多个订阅入口并发时只有一个请求真正刷新远端。
        /// </summary>
        private readonly AsyncLock _mainContractLock = new AsyncLock();

        /// <summary>
        /// 主力连续详情刷新锁。
        /// </summary>
        private readonly AsyncLock _mainContractDetailLock = new AsyncLock();

        /// <summary>
        /// 主连刷新失败后的重试截止时间，期间热点行情不再重复触发刷新。
        /// </summary>
        private long _mainContractRefreshRetryUntilTicks;

        /// <summary>
        /// 主连详情刷新失败后的重试截止时间，期间热点行情不再重复触发刷新。
        /// </summary>
        private long _mainContractDetailRefreshRetryUntilTicks;

        /// <summary>
        /// 主连后台刷新调度标记，避免频繁行情下时间跨天后重复堆叠请求。
        /// </summary>
        private int _mainContractRefreshScheduled;

        /// <summary>
        /// 主连详情后台刷新调度标记。
        /// </summary>
        private int _mainContractDetailRefreshScheduled;

        private MainContractClass()
        {
            // Every time change reported by DateTimeService reaches the handler below, which may
            // start background refreshes; the subscription is kept for the life of the instance.
            DateTimeService.DataTimeChange += DateTimeService_DataTimeChange;
        }
        public static MainContractClass Getinstance()
        {
            return _instance;
        }

        #endregion

        #region 交易日区间变更

        /// <summary>
        /// Gives each cache a chance to refresh when the reported time moves, using the snapshots
        /// as they stand at that moment; the handler does not await the refreshes it starts.
        /// </summary>
        private void DateTimeService_DataTimeChange(DateTime dateTime)
        {
            ScheduleMainContractRefreshIfNeeded(_mainContractSnapshot, dateTime);
            // Unlike the main list, the detail cache is refreshed from here only when it already
            // holds data and has expired; an empty detail snapshot waits for
            // InitMainContractDetail or a warm-up triggered by a reader.
            ScheduleMainContractDetailRefreshIfNeeded(_mainContractDetailSnapshot, dateTime);
        }

        #endregion

        /// <summary>
        /// 确保主力连续快照可用，必要时主动刷新。
        /// </summary>
        /// <param name="forceRefresh">是否强制忽略缓存。</param>
        /// <returns>主力连续快照。</returns>
        private async Task<MainContractSnapshot> EnsureMainContractSnapshotAsync(bool forceRefresh)
        {
            // The field is read once into a local so the checks below and the returned value refer
            // to the same snapshot, even if a refresh swaps the field meanwhile.
            var currentSnapshot = _mainContractSnapshot;
            var now = DateTimeService.ServerTime;

            // Fast path without the lock: a non-empty snapshot refreshed less than an hour ago is
            // returned as is, unless the caller forces a refresh.
            if (!forceRefresh && currentSnapshot.HasData && !currentSnapshot.IsExpired(now))
            {
                return currentSnapshot;
            }

            // Empty, expired or forced cases go through the locked refresh, which may still return
            // the old snapshot if the fetch fails.
            return await RefreshMainContractSnapshotAsync(forceRefresh).ConfigureAwait(false);
        }

        /// <summary>
        /// 刷新主力连续快照并做最小依赖组装。
        /// </summary>
        /// <param name="forceRefresh">是否强制忽略缓存。</param>
        /// <returns>主力连续快照。</returns>
        private async Task<MainContractSnapshot> RefreshMainContractSnapshotAsync(bool forceRefresh)
        {
            // The lock is held across the remote fetch and the publish, so refreshes of the main
            // list run one at a time; background and foreground callers share it.
            using (await _mainContractLock.LockAsync().ConfigureAwait(false))
            {
                var currentSnapshot = _mainContractSnapshot;
                var currentTime = DateTimeService.ServerTime;
                // Checked again under the lock, so a caller that waited while another refresh
                // finished gets that fresh snapshot instead of fetching again; with forceRefresh
                // true this check is skipped and every forced call fetches.
                if (!forceRefresh && currentSnapshot.HasData && !currentSnapshot.IsExpired(currentTime))
                {
                    return currentSnapshot;
                }

                try
                {
                    // Reads the main contract list as a raw string; any exception from the request
                    // or the parsing is handled by the catch below.
                    var response = await FuturesWebDataHelper.GetFuturesDataAsStringAsync(
                        HttpEndpoints.Resolve(UrlType.MaincontractUrl),
                        FuturesDataType.MAINCONTRACT).ConfigureAwait(false);
                    var securities = ParseInfoObjToSecurities(response);
                    // An empty parse result (blank body, a code other than 0, a missing array or
                    // no usable items) counts as a failure: the one-minute backoff starts and the
                    // previous snapshot, possibly the empty one, stays in place.
                    if (securities.Length == 0)
                    {
                        MarkMainContractRefreshFailed(currentTime);
                        return currentSnapshot;
                    }

                    // The variety list is used only to build display names; it may come back null,
                    // which yields an empty name map and leaves every name key equal to the raw
                    // contract code.
                    var kindInfos = await RequestFutureVarietyV2().ConfigureAwait(false);
                    var refreshedSnapshot = BuildMainContractSnapshot(
                        securities,
                        kindInfos,
                        currentTime);
                    // Publishing is a single reference assignment of a fully built snapshot, so
                    // lock-free readers see either the old one or the new one.
                    _mainContractSnapshot = refreshedSnapshot;
                    // Success resets the backoff deadline, so scheduling is allowed again as soon
                    // as this snapshot expires.
                    ClearMainContractRefreshRetry();
                    LogHelper.Quote.LogInfo($"Loading main contract success, count={refreshedSnapshot.Securities.Length}");
                    return refreshedSnapshot;
                }
                catch (Exception e)
                {
                    // Any failure records a retry deadline one minute after the refresh start and
                    // returns the snapshot held before the attempt.
                    MarkMainContractRefreshFailed(currentTime);
                    APMException.AddQuoteExceptionAndLocal(e, "MainContractClass.RefreshMainContractSnapshotAsync", "");
                    return currentSnapshot;
                }
            }
        }

        /// <summary>
        /// 构建主力连续的纯内存快照。
        /// </summary>
        /// <param name="securities">主力连续证券列表。</param>
        /// <param name="kindInfos">品种映射列表。</param>
        /// <param name="refreshTime">刷新时间。</param>
        /// <returns>主力连续快照对象。</returns>
        private MainContractSnapshot BuildMainContractSnapshot(
            Security[] securities,
            List<KindInfo> kindInfos,
            DateTime refreshTime)
        {
            // Builds two lookups in one pass over the securities: nameMap is keyed by the contract
            // code with its variety code replaced by the variety name, and varietyMap is keyed by
            // variety code for GetMainSecurity and GetMainSecurityByKind.
            var kindNameMap = BuildKindNameMap(kindInfos);
            var nameMap = new Dictionary<string, Security>(StringComparer.Ordinal);
            // Variety lookups ignore case, so a lowercase stored code still matches an uppercase
            // query; name keys must match exactly.
            var varietyMap = new Dictionary<string, Security>(StringComparer.OrdinalIgnoreCase);

            foreach (var security in securities)
            {
                var originCode = security.Code.ToString();
                // The variety code comes from the local code database; a security not found there
                // gets no varietyMap entry and keeps its raw code as the name key.
                var varietyCode = CodeDBManager.GetCodeModel(originCode, security.Market)?.VarietyCode;
                if (!string.IsNullOrWhiteSpace(varietyCode))
                {
                    // If two securities share a variety code, the later one in the response
                    // replaces the earlier one.
                    varietyMap[varietyCode] = security;
                }

                var mappedCode = originCode;
                if (!string.IsNullOrWhiteSpace(varietyCode) &&
                    kindNameMap.TryGetValue(varietyCode, out var varietyName) &&
                    !string.IsNullOrWhiteSpace(varietyName))
                {
                    // Example: raw code ab9999 with variety ab and kind name Xy becomes Xy9999;
                    // the replacement ignores case and replaces every occurrence of the variety
                    // code in the raw code.
                    mappedCode = originCode.Replace(varietyCode, varietyName, StringComparison.OrdinalIgnoreCase);
                }

                // Unlike varietyMap, the first security to produce a given name keeps it, and
                // later duplicates are dropped.
                if (!nameMap.ContainsKey(mappedCode))
                {
                    nameMap.Add(mappedCode, security);
                }
            }

            return new MainContractSnapshot(
                securities,
                nameMap,
                varietyMap,
                refreshTime);
        }

        /// <summary>
        /// 将品种列表转换为代码到名称的快速查询表。
        /// </summary>
        /// <param name="kindInfos">品种映射列表。</param>
        /// <returns>品种名称映射表。</returns>
        private static Dictionary<string, string> BuildKindNameMap(List<KindInfo> kindInfos)
        {
            // Keys ignore case, so types cased per exchange in RequestFutureVarietyV2 still match
            // variety codes from the code database; a null list gives an empty map.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (kindInfos == null) return map;

            foreach (var item in kindInfos)
            {
                // Null entries and entries missing a type or name are skipped, so no blank key or
                // value enters the map.
                if (string.IsNullOrWhiteSpace(item?.Type) || string.IsNullOrWhiteSpace(item.Name))
                {
                    continue;
                }

                // A repeated type keeps the last name seen.
                map[item.Type] = item.Name;
            }

            return map;
        }

        /// <summary>
        /// 确保主力连续详情快照可用，必要时主动刷新。
        /// </summary>
        /// <param name="forceRefresh">是否强制忽略缓存。</param>
        /// <returns>主力连续详情快照。</returns>
        private async Task<MainContractDetailSnapshot> EnsureMainContractDetailSnapshotAsync(bool forceRefresh)
        {
            // Same read-once pattern as the main list: the local copy is checked and, if usable,
            // returned without taking the detail lock.
            var currentSnapshot = _mainContractDetailSnapshot;
            var now = DateTimeService.ServerTime;

            if (!forceRefresh && currentSnapshot.HasData && !currentSnapshot.IsExpired(now))
            {
                return currentSnapshot;
            }

            return await RefreshMainContractDetailSnapshotAsync(forceRefresh).ConfigureAwait(false);
        }

        /// <summary>
        /// 刷新主力连续详情快照。
        /// </summary>
        /// <param name="forceRefresh">是否强制忽略缓存。</param>
        /// <returns>主力连续详情快照。</returns>
        private async Task<MainContractDetailSnapshot> RefreshMainContractDetailSnapshotAsync(bool forceRefresh)
        {
            // This lock is separate from the main list's, so a detail refresh and a main refresh
            // can run at the same time while each is serialized on its own.
            using (await _mainContractDetailLock.LockAsync().ConfigureAwait(false))
            {
                var currentSnapshot = _mainContractDetailSnapshot;
                var currentTime = DateTimeService.ServerTime;
                // Double check under the lock, skipped only when forceRefresh is true; every call
                // in this class passes false, so a waiting caller reuses the snapshot built by the
                // one before it.
                if (!forceRefresh && currentSnapshot.HasData && !currentSnapshot.IsExpired(currentTime))
                {
                    return currentSnapshot;
                }

                try
                {
                    var response = await FuturesWebDataHelper.GetFuturesDataAsStringAsync(
                        HttpEndpoints.Resolve(UrlType.MaincontractDetatilUrl),
                        FuturesDataType.MAINCONTRACTDETAIL).ConfigureAwait(false);
                    // Items that deserialize to null are dropped while the rest of the list is
                    // kept.
                    var details = ParseInfoObjToContractDetatil(response);
                    // An empty detail list is treated like an error: the backoff starts and the
                    // old snapshot remains.
                    if (details.Length == 0)
                    {
                        MarkMainContractDetailRefreshFailed(currentTime);
                        return currentSnapshot;
                    }

                    // The constructor builds the Variety lookup used by GetQuoteVarietyCode, so
                    // the snapshot is complete before it is published on the next line.
                    var refreshedSnapshot = new MainContractDetailSnapshot(details, currentTime);
                    _mainContractDetailSnapshot = refreshedSnapshot;
                    ClearMainContractDetailRefreshRetry();
                    LogHelper.Quote.LogInfo($"Loading main contract detail success, count={refreshedSnapshot.Details.Length}");
                    return refreshedSnapshot;
                }
                catch (Exception e)
                {
                    MarkMainContractDetailRefreshFailed(currentTime);
                    APMException.AddQuoteExceptionAndLocal(e, "MainContractClass.EnsureMainContractDetailSnapshotAsync", "");
                    return currentSnapshot;
                }
            }
        }

        /// <summary>
        /// 热点字典查询发现主连快照过期时，调度后台刷新，当前订阅请求继续使用旧快照。
        /// </summary>
        /// <param name="snapshot">订阅请求拿到的主连快照。</param>
        /// <param name="currentTime">当前服务端时间。</param>
        private void ScheduleMainContractRefreshIfNeeded(MainContractSnapshot snapshot, DateTime currentTime)
        {
            // Returns while the snapshot has data and is less than an hour old. An empty snapshot
            // always passes this check, so readers of an empty cache keep trying to schedule a
            // refresh, subject to the backoff and flag below.
            if (snapshot.HasData && !snapshot.IsExpired(currentTime))
            {
                return;
            }

            // No refresh is scheduled inside the backoff window after a failure. Example: a
            // failure at 10:00:00 sets the deadline to 10:01:00, so a call at 10:00:30 returns
            // here and a call at 10:01:00 may schedule again.
            if (currentTime.Ticks < Interlocked.Read(ref _mainContractRefreshRetryUntilTicks))
            {
                return;
            }

            // The flag moves from 0 to 1 for exactly one caller and everyone else returns, so a
            // burst of calls starts at most one background refresh at a time.
            if (Interlocked.CompareExchange(ref _mainContractRefreshScheduled, 1, 0) != 0)
            {
                return;
            }

            // Fire and forget: the task is discarded, and the background method clears the flag
            // when it ends, whether the refresh succeeded or not.
            _ = RefreshMainContractSnapshotInBackgroundAsync();
        }

        /// <summary>
        /// 仅在已有主连详情快照且已过期时调度后台刷新。
        /// </summary>
        /// <param name="snapshot">当前可用快照。</param>
        /// <param name="currentTime">当前服务端时间。</param>
        private void ScheduleMainContractDetailRefreshIfNeeded(MainContractDetailSnapshot snapshot, DateTime currentTime)
        {
            // Returns unless the snapshot both has data and has expired, so an empty detail cache
            // is never refreshed from here.
            if (!snapshot.HasData || !snapshot.IsExpired(currentTime))
            {
                return;
            }

            // Delegates so that the backoff and the scheduling flag are shared with the warm-up
            // triggered by readers.
            ScheduleMainContractDetailWarmupIfNeeded(snapshot, currentTime);
        }

        /// <summary>
        /// 后台预热主连详情快照，复用同一刷新锁和失败退避状态。
        /// </summary>
        /// <param name="snapshot">当前可用快照。</param>
        /// <param name="currentTime">当前服务端时间。</param>
        private void ScheduleMainContractDetailWarmupIfNeeded(MainContractDetailSnapshot snapshot, DateTime currentTime)
        {
            // Also reached directly from readers holding an empty snapshot; an empty snapshot
            // passes this check and may start the first load.
            if (snapshot.HasData && !snapshot.IsExpired(currentTime))
            {
                return;
            }

            if (currentTime.Ticks < Interlocked.Read(ref _mainContractDetailRefreshRetryUntilTicks))
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _mainContractDetailRefreshScheduled, 1, 0) != 0)
            {
                return;
            }

            // The flag is cleared by RefreshMainContractDetailSnapshotInBackgroundAsync in its
            // finally block.
            _ = RefreshMainContractDetailSnapshotInBackgroundAsync();
        }

        /// <summary>
        /// 后台刷新主力连续快照。
        /// </summary>
        private async Task RefreshMainContractSnapshotInBackgroundAsync()
        {
            try
            {
                // Uses the non-forced path, so if a foreground call already refreshed the snapshot
                // under the lock, this call returns without fetching.
                await RefreshMainContractSnapshotAsync(false).ConfigureAwait(false);
            }
            finally
            {
                // Cleared in finally so a failed refresh cannot leave the flag set and block all
                // later scheduling; the backoff deadline, not this flag, is what delays the retry.
                Interlocked.Exchange(ref _mainContractRefreshScheduled, 0);
            }
        }

        /// <summary>
        /// 后台刷新主连详情快照。
        /// </summary>
        private async Task RefreshMainContractDetailSnapshotInBackgroundAsync()
        {
            try
            {
                await RefreshMainContractDetailSnapshotAsync(false).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref _mainContractDetailRefreshScheduled, 0);
            }
        }

        /// <summary>
        /// 记录主连刷新失败时间，退避窗口内避免热点行情持续触发刷新。
        /// </summary>
        /// <param name="currentTime">当前服务端时间。</param>
        private void MarkMainContractRefreshFailed(DateTime currentTime)
        {
            // The deadline is the refresh start time plus one minute, stored as ticks so
            // Interlocked can read and write it atomically from any thread.
            Interlocked.Exchange(ref _mainContractRefreshRetryUntilTicks, currentTime.Add(RefreshFailureRetryInterval).Ticks);
        }

        /// <summary>
        /// 记录主连详情刷新失败时间，退避窗口内避免推送热点行情持续触发刷新。
        /// </summary>
        /// <param name="currentTime">当前服务端时间。</param>
        private void MarkMainContractDetailRefreshFailed(DateTime currentTime)
        {
            Interlocked.Exchange(ref _mainContractDetailRefreshRetryUntilTicks, currentTime.Add(RefreshFailureRetryInterval).Ticks);
        }

        /// <summary>
        /// 主连刷新成功后清除失败退避状态。
        /// </summary>
        private void ClearMainContractRefreshRetry()
        {
            // DateTime.MinValue has zero ticks, so every current time is past the deadline.
            Interlocked.Exchange(ref _mainContractRefreshRetryUntilTicks, DateTime.MinValue.Ticks);
        }

        /// <summary>
        /// 主连详情刷新成功后清除失败退避状态。
        /// </summary>
        private void ClearMainContractDetailRefreshRetry()
        {
            Interlocked.Exchange(ref _mainContractDetailRefreshRetryUntilTicks, DateTime.MinValue.Ticks);
        }

        /// <summary>
        /// 请求期货品种映射列表。
        /// </summary>
        /// <returns>品种映射列表。</returns>
        private async Task<List<KindInfo>> RequestFutureVarietyV2()
        {
            try
            {
                List<KindInfo> kindInfos = new List<KindInfo>();
                // Returns null when variety initialization reports failure; the caller then builds
                // names from an empty kind map.
                if (!await VarietyManager.InitVariety().ConfigureAwait(false))
                {
                    return null;
                }
                foreach (var variety in VarietyManager.VarietyInfos.Values)
                {
                    if (variety.ProductClass == ProductClass.Futures)
                    {
                        // Variety types from CZCE and CFFEX are upper-cased, and all others
                        // lower-cased, before being used as kind map keys.
                        var type = variety.Market == Exchange_F.CZCE || variety.Market == Exchange_F.CFFEX ? variety.Type.ToUpperInvariant() : variety.Type.ToLowerInvariant();
                        kindInfos.Add(new KindInfo { Type = type, Name = variety.Name });
                    }
                }
                return kindInfos;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into null, so a variety failure never fails
                // the main contract refresh.
                LogHelper.Trade.LogError("Request varietyV2 Exception: " + ex);
                return null;
            }
        }

        /// <summary>
        /// 将主连合约接口响应转换为证券对象数组。
        /// </summary>
        /// <param name="response">主连合约接口响应。</param>
        /// <returns>解析后的证券数组。</returns>
        private static Security[] ParseInfoObjToSecurities(string response)
        {
            // A blank body yields an empty array, which the caller treats as a failed refresh.
            if (string.IsNullOrWhiteSpace(response))
            {
                return Array.Empty<Security>();
            }

            var root = JsonHelper.ParseObject(response);
            if (root == null)
            {
                return Array.Empty<Security>();
            }

            // ToJsonString of the JSON number 0 is the text 0, so only a numeric zero code passes;
            // a string zero keeps its quotes and fails, and a missing code gives null and fails
            // too.
            var code = root["code"]?.ToJsonString();
            if (code != "0")
            {
                LogHelper.Trade.LogError("parse maincontract error:" + root["msg"]?.ToString());
                return Array.Empty<Security>();
            }

            // Items are read from data.result; a missing or empty array gives an empty result.
            var result = root["data"]?["result"]?.AsArray();
            if (result == null || result.Count == 0)
            {
                return Array.Empty<Security>();
            }

            var securities = new List<Security>(result.Count);
            foreach (var item in result)
            {
                // Items without a contract code or a market are skipped, and so are those whose
                // market cannot be parsed.
                var securityCode = item?["contractCode"]?.ToString();
                var marketId = item?["market"]?.ToString();
                if (string.IsNullOrWhiteSpace(securityCode) || string.IsNullOrWhiteSpace(marketId))
                {
                    continue;
                }

                var market = ParseMainContractMarket(marketId);
                if (Market.IsNullOrBad(market))
                {
                    continue;
                }

                // Each kept item is mapped to the contract's local identity, which may differ in
                // market or code from what the response sent.
                securities.Add(NormalizeMainContractSecurity(securityCode, market));
            }

            return securities.ToArray();
        }

        /// <summary>
        /// 解析主力连续合约接口返回的市场 ID。
        /// </summary>
        /// <param name="marketId">主连合约接口返回的市场 ID。</param>
        /// <returns>解析后的市场对象。</returns>
        private static Market ParseMainContractMarket(string marketId)
        {
            // The market ID is tried first as an old-style ID, and parsed as a current market ID
            // only when that gives a null or bad market.
            var market = MarketEx.ParseFromOldID(marketId);
            if (!Market.IsNullOrBad(market))
            {
                return market;
            }

            return Market.Parse(marketId);
        }

        /// <summary>
        /// 将主连合约接口返回的 contractCode + market 规范化为本地证券身份。
        /// </summary>
        /// <param name="securityCode">主连合约接口返回的合约代码。</param>
        /// <param name="market">接口当前返回的市场。</param>
        /// <returns>规范化后的证券身份。</returns>
        private static Security NormalizeMainContractSecurity(string securityCode, Market market)
        {
            // Looks up the code under the given market first, then by code alone; with no match,
            // the response values are used unchanged.
            var codeModel = CodeDBManager.GetCodeModel(securityCode, market)
                            ?? CodeDBManager.GetCodeModelByCode(securityCode);
            if (codeModel == null)
            {
                return new Security(market, securityCode);
            }

            // The database's market code wins when it parses, and a bad one falls back to the
            // response market; likewise a blank database code falls back to the response code.
            var normalizedMarket = Market.Parse(codeModel.MarketCode);
            if (Market.IsNullOrBad(normalizedMarket))
            {
                normalizedMarket = market;
            }

            var normalizedCode = string.IsNullOrWhiteSpace(codeModel.Code) ? securityCode : codeModel.Code;
            return new Security(normalizedMarket, normalizedCode);
        }

        /// <summary>
        /// 将主连详情接口响应转换为详情对象数组。
        /// </summary>
        /// <param name="response">主连详情接口响应。</param>
        /// <returns>主力连续详情数组。</returns>
        private static MainContractDetail[] ParseInfoObjToContractDetatil(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return Array.Empty<MainContractDetail>();
            }

            var root = JsonHelper.ParseObject(response);
            if (root == null)
            {
                return Array.Empty<MainContractDetail>();
            }

            var code = root["code"]?.ToJsonString();
            if (code != "0")
            {
                LogHelper.Trade.LogError("parse maincontractdetail error:" + root["msg"]?.ToString());
                return Array.Empty<MainContractDetail>();
            }

            var result = root["data"]?["result"]?.AsArray();
            if (result == null || result.Count == 0)
            {
                return Array.Empty<MainContractDetail>();
            }

            var details = new List<MainContractDetail>(result.Count);
            foreach (var item in result)
            {
                // Each item is serialized back to JSON text and deserialized into
                // MainContractDetail on its own.
                var detail = JsonHelper.DeserializeObjectByString<MainContractDetail>(item?.ToJsonString());
                if (detail != null)
                {
                    details.Add(detail);
                }
            }

            return details.ToArray();
        }
        /// <summary>
        /// 显式调用服务端接口，拉取最新主连列表。
        /// </summary>
        public async Task<List<Security>> GetLastestMainContractSecutiry()
        {
            // Forces a remote fetch under the lock even when a fresh snapshot exists, and does not
            // consult the failure backoff; on failure it returns the previous list.
            var snapshot = await EnsureMainContractSnapshotAsync(true).ConfigureAwait(false);
            // A new list is returned so callers cannot change the array held by the shared
            // snapshot.
            return new List<Security>(snapshot.Securities);
        }

        /// <summary>
        /// 显式初始化主连列表；若缓存已存在则直接复用，过期时调度后台刷新。
        /// </summary>
        public async Task<List<Security>> GetCacheMainContractSecutiry()
        {
            var snapshot = _mainContractSnapshot;
            // Only an empty cache makes the caller wait for a fetch; an existing snapshot is
            // returned at once, even when stale.
            if (!snapshot.HasData)
            {
                snapshot = await EnsureMainContractSnapshotAsync(false).ConfigureAwait(false);
            }
            else if (snapshot.IsExpired(DateTimeService.ServerTime))
            {
                // The stale snapshot is still returned below, while the refresh runs in the
                // background.
                ScheduleMainContractRefreshIfNeeded(snapshot, DateTimeService.ServerTime);
            }

            return new List<Security>(snapshot.Securities);
        }

        /// <summary>
        /// 显式初始化主连详情；若缓存已存在且未过期则直接复用。
        /// </summary>
        public async Task InitMainContractDetail()
        {
            // Loads the detail cache on first use; later calls within the hour return without
            // fetching.
            await EnsureMainContractDetailSnapshotAsync(false).ConfigureAwait(false);
        }
        /// <summary>
        /// 读取当前可用的主连详情缓存快照，不在查询时主动拉取远端数据。
        /// </summary>
        /// <returns>主力连续详情集合。</returns>
        public List<MainContractDetail> GetCacheMainContractDetail()
        {
            var snapshot = _mainContractDetailSnapshot;
            var currentTime = DateTimeService.ServerTime;
            if (!snapshot.HasData || snapshot.IsExpired(currentTime))
            {
                // Never waits: an empty or expired detail cache only schedules a warm-up, so the
                // first calls may return an empty list.
                ScheduleMainContractDetailWarmupIfNeeded(snapshot, currentTime);
            }

            // The field is read again here instead of using the local copy, so a refresh that
            // finished after the check above is already reflected.
            return new List<MainContractDetail>(_mainContractDetailSnapshot.Details);
        }

        /// <summary>
        /// 根据主连映射和市场信息反查行情所在的品种编码。
        /// </summary>
        /// <param name="code">证券代码。</param>
        /// <param name="market">市场对象。</param>
        /// <returns>行情品种编码；无法识别时返回去除数字后的代码。</returns>
        public string GetQuoteVarietyCode(string code, Market market)
        {
            // Stale or empty detail data still answers this call; a warm-up is only scheduled.
            var snapshot = _mainContractDetailSnapshot;
            var currentTime = DateTimeService.ServerTime;
            if (!snapshot.HasData || snapshot.IsExpired(currentTime))
            {
                ScheduleMainContractDetailWarmupIfNeeded(snapshot, currentTime);
            }

            var codeModel = CodeDBManager.GetCodeModel(code, market);
            // When the code database knows the contract, its original variety code is looked up in
            // the detail snapshot, ignoring case, and that detail's VarietyCode is returned.
            if (codeModel != null && snapshot.VarietyMap.TryGetValue(codeModel.OriVarietyCode, out var detail))
            {
                return detail.VarietyCode;
            }
            // Fallback when there is no detail match: the first run of ASCII letters is returned,
            // for example ab2405 gives ab.
            var matchs = Regex.Matches(code, "[a-zA-Z]+");
            if (matchs.Count > 0)
            {
                return matchs[0].Value;
            }
            // With no letters at all, the code is returned with its digits removed.
            return Regex.Replace(code, "[0-9]", "", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// 获取主力连续的名称映射表，用于按当前映射规则查询对应的合约对象。
        /// </summary>
        public async Task<Dictionary<string, Security>> GetMainContractNameDic()
        {
            // May wait for a fetch when the snapshot is empty or older than an hour; a failed
            // fetch returns the old, possibly empty, map.
            var snapshot = await EnsureMainContractSnapshotAsync(false).ConfigureAwait(false);
            // Copied with the same exact-match comparer as the snapshot, so callers can modify the
            // result without touching the cache.
            return new Dictionary<string, Security>(snapshot.NameMap, StringComparer.Ordinal);
        }
        /// <summary>
        /// 判断给定的合约代码是否是主力连续合约，只负责身份比较，不处理服务端转换
        /// </summary>
        /// <param name="security"></param>
        public bool IsMainContract(Security security)
        {
            // The snapshot is read once, so a refresh scheduled below does not change this call's
            // answer.
            var snapshot = _mainContractSnapshot;
            var currentTime = DateTimeService.ServerTime;
            if (!snapshot.HasData || snapshot.IsExpired(currentTime))
            {
                ScheduleMainContractRefreshIfNeeded(snapshot, currentTime);
            }

            // Membership is tested against the set built from the same security array, so an empty
            // or not yet loaded cache answers false.
            return snapshot.SecuritySet.Contains(security);
        }
        /// <summary>
        /// 显式根据映射服务端映射表，返回主连信息
        /// </summary>
        /// <param name="security"></param>
        public Security GetMainSecurity(Security security)
        {
            var snapshot = _mainContractSnapshot;
            var currentTime = DateTimeService.ServerTime;
            if (!snapshot.HasData || snapshot.IsExpired(currentTime))
            {
                ScheduleMainContractRefreshIfNeeded(snapshot, currentTime);
            }

            // The input's variety code, taken from the code database, selects the main contract;
            // unknown contracts or varieties give Security.BadSecurity.
            var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
            if (codeModel != null && codeModel.VarietyCode != null && snapshot.VarietyMap.TryGetValue(codeModel.VarietyCode, out var mainSecurity))
            {
                return mainSecurity;
            }
            return Security.BadSecurity;
        }
        /// <summary>
        /// 根据合约中代表品种的字符串，返回主连信息
        /// </summary>
        /// <param name="kind"></param>
        public Security GetMainSecurityByKind(string kind)
        {
            var snapshot = _mainContractSnapshot;
            var currentTime = DateTimeService.ServerTime;
            if (!snapshot.HasData || snapshot.IsExpired(currentTime))
            {
                ScheduleMainContractRefreshIfNeeded(snapshot, currentTime);
            }

            // The kind is matched against variety codes ignoring case, so ab and AB find the same
            // main contract; blank input gives Security.BadSecurity.
            if (!string.IsNullOrWhiteSpace(kind) && snapshot.VarietyMap.TryGetValue(kind, out var mainSecurity))
            {
                return mainSecurity;
            }
            return Security.BadSecurity;
        }
        /// <summary>
        /// Holds one successful main list fetch; its maps are built before publication and not
        /// changed afterwards, so lock-free readers can use them.
        /// </summary>
        private sealed class MainContractSnapshot
        {
            /// <summary>
            /// The initial value has no securities and a MinValue refresh time, so it counts as
            /// both empty and expired.
            /// </summary>
            public static readonly MainContractSnapshot Empty = new MainContractSnapshot(
                Array.Empty<Security>(),
                new Dictionary<string, Security>(StringComparer.Ordinal),
                new Dictionary<string, Security>(StringComparer.OrdinalIgnoreCase),
                DateTime.MinValue);

            /// <summary>
            /// 快照构造函数。
            /// </summary>
            /// <param name="securities">主力证券集合。</param>
            /// <param name="nameMap">品种名称映射表。</param>
            /// <param name="varietyMap">品种编码映射表。</param>
            /// <param name="refreshTime">刷新时间。</param>
            public MainContractSnapshot(
                Security[] securities,
                Dictionary<string, Security> nameMap,
                Dictionary<string, Security> varietyMap,
                DateTime refreshTime)
            {
                Securities = securities;
                // The set mirrors the array so IsMainContract can check membership in constant
                // time.
                SecuritySet = new HashSet<Security>(securities);
                NameMap = nameMap;
                VarietyMap = varietyMap;
                RefreshTime = refreshTime;
            }

            /// <summary>
            /// 原始主力证券集合。
            /// </summary>
            public Security[] Securities { get; }

            /// <summary>
            /// 主力证券集合，用于快速判断某个证券是否为主力连续。
            /// </summary>
            public HashSet<Security> SecuritySet { get; }

            /// <summary>
            /// 主力连续名称到证券的映射表。
            /// </summary>
            public Dictionary<string, Security> NameMap { get; }

            /// <summary>
            /// 品种编码到主力证券的映射表。
            /// </summary>
            public Dictionary<string, Security> VarietyMap { get; }

            /// <summary>
            /// 快照刷新时间。
            /// </summary>
            public DateTime RefreshTime { get; }

            /// <summary>
            /// 当前快照是否存在可用数据。
            /// </summary>
            public bool HasData => Securities.Length > 0;

            /// <summary>
            /// 判断快照是否已经按 1 小时口径过期。
            /// </summary>
            /// <param name="currentTime">当前服务端时间。</param>
            /// <returns>true 表示已经过期。</returns>
            public bool IsExpired(DateTime currentTime)
            {
                // A MinValue refresh time means the snapshot was never loaded; otherwise it
                // expires exactly one hour after refresh, so one refreshed at 09:00 is valid at
                // 09:59:59 and expired at 10:00.
                return RefreshTime == DateTime.MinValue ||
                       (currentTime - RefreshTime) >= MainContractSnapshotTtl;
            }
        }

        /// <summary>
        /// Holds one successful detail fetch, with a case-insensitive lookup by Variety built in
        /// the constructor.
        /// </summary>
        private sealed class MainContractDetailSnapshot
        {
            public static readonly MainContractDetailSnapshot Empty = new MainContractDetailSnapshot(
                Array.Empty<MainContractDetail>(),
                DateTime.MinValue);

            /// <summary>
            /// 主力连续详情快照构造函数。
            /// </summary>
            /// <param name="details">详情名称集合。</param>
            /// <param name="refreshTime">刷新时间。</param>
            public MainContractDetailSnapshot(MainContractDetail[] details, DateTime refreshTime)
            {
                Details = details;
                RefreshTime = refreshTime;
                VarietyMap = new Dictionary<string, MainContractDetail>(StringComparer.OrdinalIgnoreCase);
                foreach (var detail in details)
                {
                    if (string.IsNullOrWhiteSpace(detail?.Variety))
                    {
                        continue;
                    }

                    // Details with a blank Variety are left out of the lookup, and a repeated
                    // Variety keeps the last detail; all of them stay in Details.
                    VarietyMap[detail.Variety] = detail;
                }
            }

            /// <summary>
            /// 原始详情名称集合。
            /// </summary>
            public MainContractDetail[] Details { get; }

            public Dictionary<string, MainContractDetail> VarietyMap { get; }

            /// <summary>
            /// 详情快照刷新时间。
            /// </summary>
            public DateTime RefreshTime { get; }

            /// <summary>
            /// 当前快照是否存在可用数据。
            /// </summary>
            public bool HasData => Details.Length > 0;

            /// <summary>
            /// 判断详情快照是否已经按 1 小时口径过期。
            /// </summary>
            /// <param name="currentTime">当前服务端时间。</param>
            /// <returns>true 表示已经过期。</returns>
            public bool IsExpired(DateTime currentTime)
            {
                // Same rule as the main snapshot: a snapshot never loaded, or refreshed one hour
                // or more ago, is expired.
                return RefreshTime == DateTime.MinValue ||
                       (currentTime - RefreshTime) >= MainContractDetailSnapshotTtl;
            }
        }
    }

    /// <summary>
    /// One entry of the detail response's data.result array, with every value kept as a string;
    /// this class reads only Variety and VarietyCode, as the lookup key and the value returned by
    /// GetQuoteVarietyCode.
    /// </summary>
    public class MainContractDetail
    {
        public string Market { get; set; }
        public string Variety { get; set; }
        public string VarietyShortName { get; set; }
        public string VarietyCode { get; set; }
        public string VarietyName { get; set; }
        public string ContractCode { get; set; }
        public string IfindCode { get; set; }
        public string UnitNum { get; set; }
        public string DealUnit { get; set; }
        public string MinChange { get; set; }
        public string MarginRate { get; set; }
        public string ContractMultiple { get; set; }
        public string PlaceCode { get; set; }
        public string MarketCode { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string NewMarketId { get; set; }
        public string ContractName { get; set; }
    }

    public class UpdateData
    {
        public string Time { get; set; }
        public List<string> Add { get; set; }
        public List<string> Del { get; set; }
    }
}

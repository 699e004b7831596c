/*
 * Manages the securities overlaid on a trend chart. TrendOverlayCoordinator forwards data calls to
 * TrendDataSource, saves the active overlay list through OverlayConfigPersistenceService and keeps
 * one push subscription per overlay security in OverlayPushSubscriptionRegistry. The persistence
 * service keys each list as "scope:main security", caches every entry in memory, loads the file
 * lazily for the current account and rewrites the whole file on each save. The registry maps each
 * security to its push job under a lock. It hands the job to a feed scope when it has one, or
 * otherwise attaches the handler to the job directly. It makes its stop and register calls outside
 * the lock.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// Holds no state of its own beyond its collaborators; the same push handler is passed to every
    /// registry call, so the handler attached at registration is the one detached when a
    /// subscription stops.
    /// </summary>
    internal sealed class TrendOverlayCoordinator
    {
        private readonly TrendDataSource _dataSource;
        private readonly OverlayConfigPersistenceService _persistence;
        private readonly OverlayPushSubscriptionRegistry<ITrendPushData> _subscriptions;
        private readonly PushedEventHandler<ITrendPushData> _pushHandler;

        internal TrendOverlayCoordinator(
            TrendDataSource dataSource,
            Business.Layout.WidgetFeedScope feedScope,
            OverlayConfigPersistenceService persistence,
            PushedEventHandler<ITrendPushData> pushHandler)
        {
            _dataSource = dataSource;
            _persistence = persistence;
            _pushHandler = pushHandler;
            // Feed keys built by the registry take the form "trend:overlay:" followed by the
            // security.
            _subscriptions = new OverlayPushSubscriptionRegistry<ITrendPushData>(feedScope, "trend:overlay");
        }

        internal IReadOnlyList<TrendDataSource.OverlayMeta> GetMetas() => _dataSource.GetOverlayMetas();
        internal IEnumerable<Security> GetSecurities() => _dataSource.GetOverlaySecurities();
        /// <summary>
        /// Returns null when nothing is saved for the main security or when no saved entry parses.
        /// </summary>
        internal List<TrendDataSource.OverlayMeta>? GetSavedOverlays(Security mainSecurity) => _persistence.GetOverlays(mainSecurity);

        internal void AddOverlays(IReadOnlyList<TrendDataSource.OverlayTrendData> overlays) => _dataSource.AddOverlays(overlays);

        internal void AddSingleDay(Security security, DateTime date, List<TrendItem> items, double preClose)
            => _dataSource.AddOverlaySingleDay(security, date, items, preClose);
        
        internal void AddSingleOverlay(Security security, List<TrendItem> items, string colorKey, double preClose, DateTime tradeDate)
            => _dataSource.AddOverlay(security, items, colorKey, preClose, tradeDate);

        internal void ClearData() => _dataSource.ClearOverlays();

        internal void ClearDataSilently() => _dataSource.ClearOverlaysSilently();

        internal void Save(Security mainSecurity)
        {
            // Writes the data source's current overlay list, so saving with no overlays removes
            // the stored entry for this main security.
            if (mainSecurity != null && !Security.IsNullOrBad(mainSecurity))
                _persistence.SaveOverlays(mainSecurity, _dataSource.GetOverlayMetas());
        }

        internal void Remove(Security overlaySecurity, Security? mainSecurity)
        {
            // The push subscription is stopped before the overlay data is removed, and the saved
            // list is rewritten last so it no longer contains the removed security; a null main
            // security skips only the save.
            StopSubscription(overlaySecurity);
            _dataSource.RemoveOverlay(overlaySecurity);
            Save(mainSecurity);
        }

        /// <summary>
        /// Linear scan of the current metas using the Security equality operator.
        /// </summary>
        internal bool IsActive(Security security) => _dataSource.GetOverlayMetas().Any(meta => meta.Security == security);

        internal bool HasSubscription(Security security) => _subscriptions.HasSubscription(security);

        /// <summary>
        /// Returns false when the security is already subscribed; in that case the registry stops
        /// the job passed here and keeps the existing one.
        /// </summary>
        internal bool TryRegisterSubscription(Security security, IPushJob<ITrendPushData> pushJob)
            => _subscriptions.TryRegister(security, pushJob, _pushHandler);

        internal void StopSubscription(Security security) => _subscriptions.Stop(security, _pushHandler);

        internal void StopAllSubscriptions() => _subscriptions.StopAll(_pushHandler);

        /// <summary>
        /// Reverse lookup from a push job to its security by reference.
        /// </summary>
        internal bool TryResolveSubscription(IPushJob<ITrendPushData> pushJob, out Security security)
            => _subscriptions.TryResolve(pushJob, out security);
    }

    /// <summary>
    /// 叠加图持久化服务
    /// 独立于图表上下文，供任意主图管理叠加合约配置，基于 JSON 文件实现
    /// </summary>
    /// <remarks>
    /// 适用于 K 线和分时两种图表类型，
    /// 配置以 "作用域:主合约" 作为 key 存储在 JSON 文件中
    /// </remarks>
    public sealed class OverlayConfigPersistenceService
    {
        /// <summary>
        /// JSON 序列化选项：缩进输出、驼峰命名、枚举序列化为字符串
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>
        /// 配置 key 的作用域前缀
        /// </summary>
        private const string TrendConfigScope = "trend";
        /// <summary>
        /// The "trend" and "candle" prefixes keep both chart types' lists for the same main
        /// security under separate keys in one file.
        /// </summary>
        private const string CandleConfigScope = "candle";

        /// <summary>
        /// True only when the internal constructor set a fixed path; account-based path switching
        /// is then skipped.
        /// </summary>
        private readonly bool _useFixedConfigFilePath;
        /// <summary>
        /// Null until the first load, so the first call through EnsureLoadedForCurrentUser always
        /// loads.
        /// </summary>
        private string? _loadedAccountKey;
        private string _configFilePath = string.Empty;

        /// <summary>
        /// 运行时缓存，避免每次操作都读磁盘
        /// </summary>
        private Dictionary<string, List<OverlayMetaDto>> _cachedConfigs = [];

        /// <summary>
        /// 配置文件按当前登录用户账号在首次使用时加载。
        /// </summary>
        public OverlayConfigPersistenceService()
        {
        }

        /// <summary>
        /// Loads the given file at once, with no account lookup.
        /// </summary>
        internal OverlayConfigPersistenceService(string configFilePath)
        {
            _useFixedConfigFilePath = true;
            _configFilePath = configFilePath;
            LoadFromFile();
        }

        /// <summary>
        /// 保存指定主合约的叠加合约配置（分时图）
        /// 调用时机叠加操作（添加/删除）后
        /// </summary>
        public void SaveOverlays(Security mainSecurity, IEnumerable<TrendDataSource.OverlayMeta> overlays)
        {
            if (mainSecurity == null || Security.IsNullOrBad(mainSecurity))
                return;

            EnsureLoadedForCurrentUser();

            string key = BuildConfigKey(TrendConfigScope, mainSecurity);
            // OverlayMeta → DTO
            var overlayList = overlays.ToList();
            // An empty list removes the key rather than storing an empty entry; GetOverlays
            // returns null in both cases.
            if (overlayList.Count == 0)
                _cachedConfigs.Remove(key);
            else
                _cachedConfigs[key] = overlayList.Select(o => new OverlayMetaDto
                {
                    SecurityString = o.Security.ToString(),
                    ColorKey = o.ColorKey
                }).ToList();

            // Each save rewrites the file with the whole cache, including entries for other main
            // securities and for the candle scope.
            SaveToFile();
        }

        /// <summary>
        /// 保存指定主合约的叠加合约配置（K 线图）
        /// </summary>
        public void SaveOverlays(Security mainSecurity, IEnumerable<CandleDataSource.OverlayMeta> overlays)
        {
            if (mainSecurity == null || Security.IsNullOrBad(mainSecurity))
                return;

            EnsureLoadedForCurrentUser();

            // Same flow as the trend overload, but stored under the candle scope.
            string key = BuildConfigKey(CandleConfigScope, mainSecurity);
            var overlayList = overlays.ToList();
            if (overlayList.Count == 0)
                _cachedConfigs.Remove(key);
            else
                _cachedConfigs[key] = overlayList.Select(o => new OverlayMetaDto
                {
                    SecurityString = o.Security.ToString(),
                    ColorKey = o.ColorKey
                }).ToList();

            SaveToFile();
        }

        /// <summary>
        /// 获取指定主合约的叠加合约配置（分时图）
        /// </summary>
        /// <returns>叠加元数据列表</returns>
        public List<TrendDataSource.OverlayMeta>? GetOverlays(Security mainSecurity)
        {
            if (mainSecurity == null || Security.IsNullOrBad(mainSecurity))
                return null;

            EnsureLoadedForCurrentUser();

            string key = BuildConfigKey(TrendConfigScope, mainSecurity);
            // A missing key and an empty stored list are both reported as null.
            if (!_cachedConfigs.TryGetValue(key, out var dtos) || dtos.Count == 0)
                return null;

            var result = new List<TrendDataSource.OverlayMeta>();
            foreach (var dto in dtos)
            {
                // Entries whose security string fails to parse or whose color key is blank are
                // skipped; the cache itself is not changed, so the skipped entries stay in the
                // file until the next save for this key.
                if (TryParseSecurity(dto.SecurityString, out var security)
                    && IsValidColorKey(dto.ColorKey))
                {
                    result.Add(new TrendDataSource.OverlayMeta(security, dto.ColorKey));
                }
            }

            // Null also when every stored entry was skipped.
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// 获取指定主合约的叠加合约配置（K 线图）
        /// </summary>
        public List<CandleDataSource.OverlayMeta>? GetOverlaysCandle(Security mainSecurity)
        {
            if (mainSecurity == null || Security.IsNullOrBad(mainSecurity))
                return null;

            EnsureLoadedForCurrentUser();

            string key = BuildConfigKey(CandleConfigScope, mainSecurity);
            // Same lookup and filtering as GetOverlays, for the candle scope.
            if (!_cachedConfigs.TryGetValue(key, out var dtos) || dtos.Count == 0)
                return null;

            var result = new List<CandleDataSource.OverlayMeta>();
            foreach (var dto in dtos)
            {
                if (TryParseSecurity(dto.SecurityString, out var security)
                    && IsValidColorKey(dto.ColorKey))
                {
                    result.Add(new CandleDataSource.OverlayMeta(security, dto.ColorKey));
                }
            }

            return result.Count > 0 ? result : null;
        }

        // ──────────────────────────────────────────────
        // 内部方法
        // ──────────────────────────────────────────────

        private void EnsureLoadedForCurrentUser()
        {
            // A fixed-path instance never reloads after construction.
            if (_useFixedConfigFilePath)
                return;

            string accountKey = GetCurrentAccountKey();

            // Reloads only when the account key differs under ordinal comparison; on a switch the
            // cache is replaced by the new account's file.
            if (string.Equals(_loadedAccountKey, accountKey, StringComparison.Ordinal))
                return;

            _loadedAccountKey = accountKey;
            _configFilePath = Business.Paths.AppPaths.GetChartOverlayConfigPath(accountKey);
            LoadFromFile();
        }

        /// <summary>
        /// 从 JSON 文件加载配置到缓存
        /// </summary>
        private void LoadFromFile()
        {
            try
            {
                // A missing file gives an empty cache rather than an error.
                if (!File.Exists(_configFilePath))
                {
                    _cachedConfigs = new Dictionary<string, List<OverlayMetaDto>>();
                    return;
                }

                string json = File.ReadAllText(_configFilePath);
                var data = Util.JsonHelper.DeserializeObjectByString<Dictionary<string, List<OverlayMetaDto>>>(json, JsonOpts);
                _cachedConfigs = data ?? new Dictionary<string, List<OverlayMetaDto>>();
            }
            catch (Exception ex)
            {
                // Any read or parse failure leaves an empty cache; a later save then writes only
                // what has been added since.
                Logging.LogHelper.Quote.LogError($"[OverlayConfig] Load failed: {ex}");
                _cachedConfigs = [];
            }
        }

        /// <summary>
        /// 缓存写入 JSON 文件
        /// </summary>
        private void SaveToFile()
        {
            try
            {
                string? dir = Path.GetDirectoryName(_configFilePath);
                // Creates the target directory on first save; a path with no directory part skips
                // this.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string tempFile = _configFilePath + ".tmp";
                string json = Util.JsonHelper.SerializeObjectByModel(_cachedConfigs, JsonOpts);
                // The full JSON is written to a ".tmp" sibling first; the old file is deleted and
                // replaced only after that write succeeds, so a failed write leaves the previous
                // file in place.
                File.WriteAllText(tempFile, json);

                if (File.Exists(_configFilePath))
                    File.Delete(_configFilePath);
                File.Move(tempFile, _configFilePath);
            }
            catch (Exception ex)
            {
                // Save errors are logged, not thrown; the cache keeps the change.
                Logging.LogHelper.Quote.LogError($"[OverlayConfig] Save failed: {ex}");
            }
        }

        /// <summary>
        /// 安全解析 Security 字符串（"交易所:合约码", 例如 "SSE:KC01XXXX"）
        /// </summary>
        private static bool TryParseSecurity(string? securityString, out Security security)
        {
            // The out value is BadSecurity on every false return; strings shorter than 5
            // characters are rejected before the Security constructor runs, and constructor
            // exceptions also map to false.
            security = Security.BadSecurity;
            if (string.IsNullOrEmpty(securityString) || securityString.Length < 5)
                return false;

            try
            {
                security = new Security(securityString);
                return !Security.IsNullOrBad(security);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 校验颜色 key 非空
        /// </summary>
        private static bool IsValidColorKey(string? colorKey)
            => !string.IsNullOrWhiteSpace(colorKey);

        /// <summary>
        /// 构建配置 key："作用域:主合约"
        /// </summary>
        private static string BuildConfigKey(string scope, Security mainSecurity)
            => $"{scope}:{mainSecurity}";

        /// <summary>
        /// 获取当前登录用户账号。
        /// </summary>
        private static string GetCurrentAccountKey()
            => Business.Authentication.CurrentUserStorageIdentity.Require("OverlayConfigPersistenceService");

        // ──────────────────────────────────────────────
        // JSON 序列化 DTO（仅持久化合约与颜色 key）
        // ──────────────────────────────────────────────

        private sealed class OverlayMetaDto
        {
            /// <summary>
            /// Empty defaults mean an entry missing either JSON property fails the parse or color
            /// check on load.
            /// </summary>
            public string SecurityString { get; set; } = string.Empty;
            public string ColorKey { get; set; } = string.Empty;
        }
    }

    /// <summary>
    /// Tracks at most one push job per security. The lock guards only the dictionary, and
    /// feed-scope and job calls run outside it.
    /// </summary>
    internal sealed class OverlayPushSubscriptionRegistry<TPushData>
    {
        /// <summary>
        /// Null only through the parameterless constructor, in which case handlers are attached to
        /// jobs directly.
        /// </summary>
        private readonly Business.Layout.WidgetFeedScope? _feedScope;
        private readonly string _feedKeyPrefix;
        private readonly object _sync = new();
        private readonly Dictionary<Security, IPushJob<TPushData>> _pushJobs = new();

        public OverlayPushSubscriptionRegistry()
        {
            _feedKeyPrefix = string.Empty;
        }

        public OverlayPushSubscriptionRegistry(Business.Layout.WidgetFeedScope feedScope, string feedKeyPrefix)
        {
            // A scoped registry needs a non-blank prefix because it forms every feed key.
            _feedScope = feedScope ?? throw new ArgumentNullException(nameof(feedScope));
            if (string.IsNullOrWhiteSpace(feedKeyPrefix))
                throw new ArgumentException("叠加订阅诊断 key 前缀不能为空。", nameof(feedKeyPrefix));
            _feedKeyPrefix = feedKeyPrefix;
        }

        public bool HasSubscription(Security security)
        {
            lock (_sync)
                return _pushJobs.ContainsKey(security);
        }

        public bool TryRegister(Security security, IPushJob<TPushData> pushJob, PushedEventHandler<TPushData> pushedHandler)
        {
            bool registered = false;
            lock (_sync)
            {
                // The slot is reserved under the lock before any registration work, so two
                // concurrent calls for one security cannot both proceed.
                if (!_pushJobs.ContainsKey(security))
                {
                    _pushJobs[security] = pushJob;
                    registered = true;
                }
            }

            if (!registered)
            {
                // The losing job is detached and stopped directly because it was never handed to
                // the feed scope.
                StopUnregisteredJob(pushJob, pushedHandler);
                return false;
            }

            try
            {
                if (_feedScope != null)
                {
                    // If the feed scope refuses the job, the reserved slot is released and false
                    // is returned.
                    if (!_feedScope.TryRegisterPushJob(BuildFeedKey(security), security, pushJob, pushedHandler))
                    {
                        RemoveRegisteredJob(security, pushJob);
                        return false;
                    }
                }
                else
                {
                    pushJob.Pushed += pushedHandler;
                }

                return true;
            }
            catch
            {
                // On an exception the slot is released, and without a feed scope the job is also
                // stopped; the exception is then rethrown.
                RemoveRegisteredJob(security, pushJob);
                if (_feedScope == null)
                    StopUnregisteredJob(pushJob, pushedHandler);
                throw;
            }
        }

        /// <summary>
        /// Linear scan comparing jobs by reference; on a miss the out value is BadSecurity.
        /// </summary>
        public bool TryResolve(IPushJob<TPushData> pushJob, out Security security)
        {
            lock (_sync)
            {
                foreach (var pair in _pushJobs)
                {
                    if (ReferenceEquals(pair.Value, pushJob))
                    {
                        security = pair.Key;
                        return true;
                    }
                }
            }

            security = Security.BadSecurity;
            return false;
        }

        public void Stop(Security security, PushedEventHandler<TPushData> pushedHandler)
        {
            IPushJob<TPushData>? pushJob = null;
            lock (_sync)
            {
                // Removal happens under the lock and stopping happens after it; an unknown
                // security does nothing.
                if (_pushJobs.Remove(security, out var removed))
                    pushJob = removed;
            }

            if (pushJob != null)
                StopRegisteredJob(security, pushJob, pushedHandler);
        }

        public void StopAll(PushedEventHandler<TPushData> pushedHandler)
        {
            List<(Security Security, IPushJob<TPushData> PushJob)> jobs;
            lock (_sync)
            {
                if (_pushJobs.Count == 0)
                    return;

                // The jobs are copied and the map cleared under the lock, so new registrations
                // during the stop loop start from an empty map.
                jobs = _pushJobs.Select(pair => (pair.Key, pair.Value)).ToList();
                _pushJobs.Clear();
            }

            Exception? firstError = null;
            foreach (var (security, pushJob) in jobs)
            {
                try
                {
                    StopRegisteredJob(security, pushJob, pushedHandler);
                }
                catch (Exception ex)
                {
                    // Every job gets a stop attempt; only the first error is rethrown, after the
                    // loop.
                    firstError ??= ex;
                }
            }

            if (firstError != null)
                throw firstError;
        }

        private void RemoveRegisteredJob(Security security, IPushJob<TPushData> pushJob)
        {
            lock (_sync)
            {
                // Removes the entry only if it still holds this exact job, so a job registered for
                // the same security in the meantime is kept.
                if (_pushJobs.TryGetValue(security, out var current) && ReferenceEquals(current, pushJob))
                {
                    _pushJobs.Remove(security);
                }
            }
        }

        private void StopRegisteredJob(Security security, IPushJob<TPushData> pushJob, PushedEventHandler<TPushData> pushedHandler)
        {
            if (_feedScope != null)
            {
                // With a feed scope the job is stopped through its feed key rather than touched
                // directly.
                _feedScope.Stop(BuildFeedKey(security));
            }
            else
            {
                StopUnregisteredJob(pushJob, pushedHandler);
            }
        }

        /// <summary>
        /// With prefix "trend:overlay", the key is "trend:overlay:" followed by the security's
        /// string form.
        /// </summary>
        private string BuildFeedKey(Security security)
            => $"{_feedKeyPrefix}:{security}";

        private static void StopUnregisteredJob(IPushJob<TPushData> pushJob, PushedEventHandler<TPushData> pushedHandler)
        {
            // The handler is detached before Stop is called.
            pushJob.Pushed -= pushedHandler;
            pushJob.Stop();
        }
    }
}

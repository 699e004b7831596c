/*
 * Keeps one in-memory catalog of chart indicators from three sources: built-ins read once from the
 * indicator definition JSON file, user models, and cloud models held as published entries and
 * drafts. The built-in list and its id and key indexes load lazily on first use and stay until
 * Reload. Lookups check these sources in a fixed order, and a built-in can be overlaid or fully
 * replaced by a published cloud entry with the same id. All shared state is guarded by one lock,
 * and every public read returns a newly built list or a single stored instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 指标配置管理 - 统一管理内置指标和自定义指标
    /// 内置指标数据来源：IndicatorDefinition.json
    /// </summary>
    public static class IndicatorConfig
    {
        /// <summary>
        /// Guards every dictionary and cache below; C# lock is reentrant, so methods that already
        /// hold it can still call EnsureLoaded, which locks again.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// User-registered indicators keyed by id with ordinal, case-sensitive comparison;
        /// RegisterUserModel never adds a built-in id here.
        /// </summary>
        private static readonly Dictionary<string, IndicatorModel> _userModelIndex = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Published cloud entries by id, which can be bare summaries (not runtime-ready), full
        /// runtime-ready models, or local compatibility mappings that stand in for a built-in.
        /// </summary>
        private static readonly Dictionary<string, IndicatorModel> _cloudModelIndex = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Cloud drafts by id; a draft shadows the published entry with the same id in
        /// GetEffectiveCloudModels and is checked before it in GetIndicatorById.
        /// </summary>
        private static readonly Dictionary<string, IndicatorModel> _cloudDraftModelIndex = new(System.StringComparer.Ordinal);

        /// <summary>
        /// Built-in list in file order, including entries with duplicate or empty ids; null means
        /// not loaded yet, and a failed load leaves an empty list, not null.
        /// </summary>
        private static List<IndicatorModel>? _allIndicatorCache;
        /// <summary>
        /// Built-in id index; on a duplicate id the first file entry wins.
        /// </summary>
        private static Dictionary<string, IndicatorModel>? _idIndex;
        /// <summary>
        /// Built-in key index; on a duplicate key the first file entry wins, with no warning.
        /// </summary>
        private static Dictionary<string, IndicatorModel>? _keyIndex;

        /// <summary>
        /// Property names match case-insensitively, JSON comments are skipped, and null properties
        /// are left out when writing.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// 从 IndicatorDefinition.json 加载的反序列化模型
        /// </summary>
        private class IndicatorJsonModel
        {
            public string? Name { get; set; }
            public string? Category { get; set; }
            public bool IsMain { get; set; }
            public string? SourceCode { get; set; }
            public string? Params { get; set; }
            public string? Description { get; set; }
            public string? LineStyles { get; set; }
            public string? IndicatorKey { get; set; }
            public bool IsDraft { get; set; }
            public bool IsReadonly { get; set; }
            /// <summary>
            /// Kept as an integer flag here and copied unchanged into the model.
            /// </summary>
            public int IsCloudSync { get; set; }
            /// <summary>
            /// Stays at -1 when the JSON entry has no Digit property.
            /// </summary>
            public int Digit { get; set; } = -1;
            public string? ExtraYLines { get; set; }
        }

        #region 全量数据

        /// <summary>
        /// 获取所有指标列表（全量拷贝）
        /// </summary>
        public static List<IndicatorModel> GetAllIndicatorCache()
        {
            // ToList runs inside the lock because GetEffectiveCloudModels is a lazy query over the
            // live dictionaries.
            lock (_lock)
            {
                // Loads the built-ins on first use, and the lock is reentrant, so this nested lock
                // is allowed.
                EnsureLoaded();
                // Built-ins come first in file order, then user models, then cloud models whose id
                // is not a built-in id, since those already show through ResolveBuiltInModel. The
                // list is new, but user and cloud items are the stored instances.
                return _allIndicatorCache!
                    .Select(ResolveBuiltInModel)
                    .Concat(_userModelIndex.Values)
                    .Concat(GetEffectiveCloudModels()
                        .Where(model => !_idIndex!.ContainsKey(model.IndicatorId)))
                    .ToList();
            }
        }

        #endregion

        #region 按 ID 查询

        /// <summary>
        /// 按指标编号获取指标
        /// </summary>
        public static IndicatorModel? GetIndicatorById(string indicatorId)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // A local compatibility mapping wins even over a built-in with the same id. For
                // example, if id X is a built-in and the cloud index holds a mapping for X, the
                // mapping is returned.
                if (_cloudModelIndex.TryGetValue(indicatorId, out var localCompatibility)
                    && localCompatibility.IsLocalCompatibilityMapping)
                    return localCompatibility;

                // Next come built-ins with the cloud overlay applied, then user models, then
                // drafts, then published cloud entries, so a draft hides its published version.
                if (_idIndex!.TryGetValue(indicatorId, out var model))
                    return ResolveBuiltInModel(model);

                if (_userModelIndex.TryGetValue(indicatorId, out var userModel))
                    return userModel;

                if (_cloudDraftModelIndex.TryGetValue(indicatorId, out var draftModel))
                    return draftModel;

                return _cloudModelIndex.TryGetValue(indicatorId, out var cloudModel) ? cloudModel : null;
            }
        }

        /// <summary>
        /// 按指标标识获取指标
        /// </summary>
        public static IndicatorModel? GetIndicatorByKey(string indicatorKey)
        {
            lock (_lock)
            {
                EnsureLoaded();
                // Key lookup uses the built-in index directly, then scans user models linearly and
                // then effective cloud models; when several share a key, dictionary enumeration
                // order picks one.
                if (_keyIndex!.TryGetValue(indicatorKey, out var model))
                    return ResolveBuiltInModel(model);

                var userModel = _userModelIndex.Values.FirstOrDefault(item =>
                    string.Equals(item.IndicatorKey, indicatorKey, System.StringComparison.Ordinal));
                if (userModel != null)
                    return userModel;

                return GetEffectiveCloudModels().FirstOrDefault(item =>
                    string.Equals(item.IndicatorKey, indicatorKey, System.StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Returns only the built-ins, each passed through ResolveBuiltInModel, in file order.
        /// </summary>
        internal static IReadOnlyList<IndicatorModel> GetBuiltInIndicatorCache()
        {
            lock (_lock)
            {
                EnsureLoaded();
                return _allIndicatorCache!
                    .Select(ResolveBuiltInModel)
                    .ToList();
            }
        }

        /// <summary>
        /// True only for a built-in id that no local compatibility mapping in the published cloud
        /// index replaces.
        /// </summary>
        internal static bool UsesBuiltInDefinition(string indicatorId)
        {
            lock (_lock)
            {
                EnsureLoaded();
                return _idIndex!.ContainsKey(indicatorId)
                    && (!_cloudModelIndex.TryGetValue(indicatorId, out var loaded)
                        || !loaded.IsLocalCompatibilityMapping);
            }
        }

        /// <summary>
        /// Reads only the published cloud index, so it never loads the built-ins. For example, a
        /// runtime-ready, non-draft entry at Version 3 gives true for catalogVersion 3 and false
        /// for 4; a bare summary always gives false.
        /// </summary>
        internal static bool HasCurrentCloudDetails(string indicatorId, int catalogVersion)
        {
            lock (_lock)
            {
                return _cloudModelIndex.TryGetValue(indicatorId, out var loaded)
                    && loaded != null
                    && loaded.IsRuntimeReady
                    && !loaded.IsDraft
                    && loaded.Version >= catalogVersion;
            }
        }

        /// <summary>
        /// Runs only while the caller holds the lock. Independent built-ins and ids with no
        /// published cloud entry come back unchanged, and a local compatibility mapping replaces
        /// the built-in outright.
        /// </summary>
        private static IndicatorModel ResolveBuiltInModel(IndicatorModel model)
        {
            if (IndicatorAvailabilityPolicy.IsIndependentBuiltIn(model.IndicatorId))
                return model;

            if (!_cloudModelIndex.TryGetValue(model.IndicatorId, out var publishedCloudModel))
                return model;

            if (publishedCloudModel.IsLocalCompatibilityMapping)
                return publishedCloudModel;

            // The overlay goes onto the ShallowCopy result, so the cached built-in instance is
            // never written to.
            var resolved = model.ShallowCopy();
            // Cloud presence is published lifecycle state, distinct from per-user purchase fact.
            resolved.IsCloudSync = publishedCloudModel.IsCloudSync;
            // The cloud category replaces the built-in one, so GetIndicatorsByCategory groups a
            // published built-in under its cloud category.
            resolved.Category = publishedCloudModel.Category;
            // The built-in file owns Widget execution semantics. Cloud catalog metadata is
            // purchase/display state; replacing IsBacktesting with it can silently turn a
            // valid main-overlay indicator into a Widget-unexecutable sub-chart definition.
            if (publishedCloudModel.IsRuntimeReady)
                resolved.IsBacktesting = model.IsBacktesting;
            return resolved;
        }

        /// <summary>
        /// Lists effective cloud ids (drafts included) except built-in ids, though a local
        /// compatibility mapping is kept even when its id is a built-in.
        /// </summary>
        public static IReadOnlyList<string> GetCloudIndicatorIds()
        {
            lock (_lock)
            {
                EnsureLoaded();
                return GetEffectiveCloudModels()
                    .Where(model => !_idIndex!.ContainsKey(model.IndicatorId)
                        || model.IsLocalCompatibilityMapping)
                    .Select(model => model.IndicatorId)
                    .ToList();
            }
        }

        /// <summary>
        /// Null models and blank ids are ignored.
        /// </summary>
        public static void RegisterCloudSummary(IndicatorModel model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.IndicatorId))
                return;

            lock (_lock)
            {
                EnsureLoaded();
                // A matching draft takes only the square-upload flag, and it stays a draft.
                if (_cloudDraftModelIndex.TryGetValue(model.IndicatorId, out var draft))
                    draft.IsUploadedToSquare = model.IsUploadedToSquare;
                // A runtime-ready published entry keeps its details and takes only the upload
                // flag, so a lighter summary never replaces a full model.
                if (_cloudModelIndex.TryGetValue(model.IndicatorId, out var existing)
                    && existing.IsRuntimeReady)
                {
                    existing.IsUploadedToSquare = model.IsUploadedToSquare;
                    return;
                }

                // Otherwise the caller's own object is marked cloud-synced and stored, replacing
                // any earlier summary, and it stays not runtime-ready until a full model is
                // registered.
                model.IsCloudSync = 1;
                _cloudModelIndex[model.IndicatorId] = model;
            }
        }

        /// <summary>
        /// Null models and blank ids are ignored, and the same id replaces the earlier user model.
        /// </summary>
        public static void RegisterUserModel(IndicatorModel model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.IndicatorId))
                return;

            lock (_lock)
            {
                EnsureLoaded();
                // Built-in ids are silently refused, so a user model can never shadow a built-in.
                if (_idIndex!.ContainsKey(model.IndicatorId))
                    return;
                _userModelIndex[model.IndicatorId] = model;
            }
        }

        /// <summary>
        /// Blank ids return false without taking the lock.
        /// </summary>
        internal static bool IsRegisteredUserModel(string indicatorId)
        {
            if (string.IsNullOrWhiteSpace(indicatorId))
                return false;
            lock (_lock)
            {
                return _userModelIndex.ContainsKey(indicatorId);
            }
        }

        public static void RemoveUserModel(string indicatorId)
        {
            if (string.IsNullOrWhiteSpace(indicatorId))
                return;

            lock (_lock)
            {
                // The id is trimmed before removal.
                _userModelIndex.Remove(indicatorId.Trim());
            }
        }

        /// <summary>
        /// Marks the caller's object as cloud-synced and runtime-ready before locking, then
        /// overwrites any entry with the same id. IsDraft decides whether it goes to the draft or
        /// the published index.
        /// </summary>
        public static void RegisterCloudModel(IndicatorModel model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.IndicatorId))
                return;
            model.IsCloudSync = 1;
            model.IsRuntimeReady = true;
            lock (_lock)
            {
                EnsureLoaded();
                (model.IsDraft ? _cloudDraftModelIndex : _cloudModelIndex)[model.IndicatorId] = model;
            }
        }

        /// <summary>
        /// Like RegisterCloudModel, but it will not replace a newer or equal runtime-ready entry
        /// already in the target index.
        /// </summary>
        internal static void RegisterPersistedCloudModel(IndicatorModel model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.IndicatorId))
                return;
            model.IsCloudSync = 1;
            model.IsRuntimeReady = true;
            lock (_lock)
            {
                EnsureLoaded();
                // Current catalog metadata is authoritative once this row was fetched.
                var index = model.IsDraft ? _cloudDraftModelIndex : _cloudModelIndex;
                // For example, with a ready entry at Version 5, an incoming Version 4 or 5 is
                // dropped and Version 6 replaces it; a non-ready summary is always replaced.
                if (index.TryGetValue(model.IndicatorId, out var existing)
                    && existing.IsRuntimeReady
                    && existing.Version >= model.Version)
                    return;
                index[model.IndicatorId] = model;
            }
        }

        /// <summary>
        /// Returns a ShallowCopy of the draft, or null when there is none, without loading the
        /// built-ins.
        /// </summary>
        internal static IndicatorModel? GetCloudDraftIndicator(string indicatorId)
        {
            lock (_lock)
                return _cloudDraftModelIndex.GetValueOrDefault(indicatorId)?.ShallowCopy();
        }

        /// <summary>
        /// Returns a ShallowCopy of the published entry, or null, so callers don't get the stored
        /// instance itself.
        /// </summary>
        internal static IndicatorModel? GetPublishedCloudIndicator(string indicatorId)
        {
            lock (_lock)
                return _cloudModelIndex.GetValueOrDefault(indicatorId)?.ShallowCopy();
        }

        /// <summary>
        /// Removes only the draft, so any published entry with the same id becomes effective again.
        /// </summary>
        internal static void RemoveCloudDraftIndicator(string indicatorId)
        {
            lock (_lock) _cloudDraftModelIndex.Remove(indicatorId);
        }

        /// <summary>
        /// Private, and called only while the lock is held; the result is lazy, so callers must
        /// enumerate it before releasing the lock. Published entries with a draft of the same id
        /// are left out, and every draft is added.
        /// </summary>
        private static IEnumerable<IndicatorModel> GetEffectiveCloudModels()
        {
            return _cloudModelIndex.Values.Where(model => !_cloudDraftModelIndex.ContainsKey(model.IndicatorId))
                .Concat(_cloudDraftModelIndex.Values);
        }

        /// <summary>
        /// Drops published and draft cloud entries together; built-in and user data stay.
        /// </summary>
        public static void ClearCloudModels()
        {
            lock (_lock)
            {
                _cloudModelIndex.Clear();
                _cloudDraftModelIndex.Clear();
            }
        }

        /// <summary>
        /// Only user models are cleared; built-ins and cloud entries stay.
        /// </summary>
        public static void ClearUserModels()
        {
            lock (_lock)
            {
                _userModelIndex.Clear();
            }
        }

        /// <summary>
        /// Removes the trimmed id from both the published and draft indexes.
        /// </summary>
        public static void RemoveCloudModel(string indicatorId)
        {
            if (string.IsNullOrWhiteSpace(indicatorId))
                return;

            lock (_lock)
            {
                _cloudModelIndex.Remove(indicatorId.Trim());
                _cloudDraftModelIndex.Remove(indicatorId.Trim());
            }
        }

        #endregion

        #region 快捷查询

        /// <summary>
        /// 获取可叠加主图指标列表
        /// </summary>
        public static List<IndicatorModel> GetMainIndicators()
        {
            // Each quick query builds the full merged list under the lock and then filters it.
            return GetAllIndicatorCache().Where(m => m.IsMain).ToList();
        }

        /// <summary>
        /// 获取副图类指标列表
        /// </summary>
        public static List<IndicatorModel> GetViceIndicators()
        {
            return GetAllIndicatorCache().Where(m => !m.IsMain).ToList();
        }

        /// <summary>
        /// 判断指标是否为主图指标
        /// </summary>
        public static bool IsMainIndicator(string indicatorId)
        {
            // An unknown id gives false, using the same lookup order as GetIndicatorById.
            var indicator = GetIndicatorById(indicatorId);
            return indicator?.IsMain ?? false;
        }

        /// <summary>
        /// 获取指定分类下的指标列表
        /// </summary>
        public static List<IndicatorModel> GetIndicatorsByCategory(string category)
        {
            // String == is an exact ordinal match, and for overlaid built-ins the category
            // compared is the cloud one.
            return GetAllIndicatorCache().Where(m => m.Category == category).ToList();
        }

        #endregion

        #region 数据加载

        /// <summary>
        /// 强制重新加载（清除缓存后重新加载）
        /// </summary>
        public static void Reload()
        {
            // Only the built-in caches are dropped; user and cloud indexes stay.
            lock (_lock)
            {
                _allIndicatorCache = null;
                _idIndex = null;
                _keyIndex = null;
            }
            // Loading runs after the lock is released; if another thread loads first, the double
            // check in EnsureLoaded skips the second load.
            EnsureLoaded();
        }

        /// <summary>
        /// Double-checked loading: the unlocked check is the fast path, and the second check inside
        /// the lock stops two threads from both reading the file.
        /// </summary>
        private static void EnsureLoaded()
        {
            // Every failure path in LoadFromFile leaves empty non-null collections, so a failed
            // load is not retried until Reload.
            if (_allIndicatorCache != null)
                return;

            lock (_lock)
            {
                if (_allIndicatorCache != null)
                    return;
                // LoadFromFile assumes this lock is held because it writes all three caches.
                LoadFromFile();
            }
        }

        /// <summary>
        /// 从 JSON 加载指标配置
        /// </summary>
        private static void LoadFromFile()
        {
            var filePath = AppPaths.GetIndicatorDefinitionPath();

            if (!File.Exists(filePath))
            {
                // A missing file is logged and gives empty built-in collections, not an exception.
                LogHelper.Quote.LogError($"[IndicatorConfig] 配置文件不存在: {filePath}");
                _allIndicatorCache = new List<IndicatorModel>();
                _idIndex = new Dictionary<string, IndicatorModel>();
                _keyIndex = new Dictionary<string, IndicatorModel>();
                return;
            }

            try
            {
                var json = File.ReadAllText(filePath);
                // The file must hold a JSON array of entries; an array with no entries or a null
                // result is handled below the same way as a missing file.
                var list = JsonHelper.DeserializeObjectByString<List<IndicatorJsonModel>>(json, _jsonOptions);

                if (list == null || list.Count == 0)
                {
                    LogHelper.Quote.LogError("[IndicatorConfig] 配置文件解析为空");
                    _allIndicatorCache = new List<IndicatorModel>();
                    _idIndex = new Dictionary<string, IndicatorModel>();
                    _keyIndex = new Dictionary<string, IndicatorModel>();
                    return;
                }

                // The new collections are filled in locals and assigned only when the loop ends,
                // so an exception halfway never leaves a half-built cache.
                var allList = new List<IndicatorModel>(list.Count);
                var idIndex = new Dictionary<string, IndicatorModel>(list.Count);
                var keyIndex = new Dictionary<string, IndicatorModel>(list.Count);

                foreach (var item in list)
                {
                    // Missing strings become empty strings. AttachedType follows IsMain: 0 for
                    // main-chart entries, 2 for all others.
                    var model = new IndicatorModel
                    {
                        Name = item.Name ?? "",
                        Category = item.Category ?? "",
                        IsMain = item.IsMain,
                        AttachedType = item.IsMain ? 0 : 2,
                        SourceCode = item.SourceCode ?? "",
                        Params = item.Params ?? "",
                        Description = item.Description ?? "",
                        LineStyles = item.LineStyles ?? "",
                        IndicatorKey = item.IndicatorKey ?? "",
                        IsDraft = item.IsDraft,
                        IsReadonly = item.IsReadonly,
                        IsCloudSync = item.IsCloudSync,
                        Digit = item.Digit,
                        ExtraYLines = item.ExtraYLines ?? ""
                    };

                    // The id comes from the key and name, not from the file, so the same entry
                    // keeps the same id across runs.
                    model.IndicatorId = ResolveIndicatorId(model.IndicatorKey, model.Name);

                    // Every entry is listed, including one whose id or key clashes or is empty, so
                    // GetAllIndicatorCache can return more items than the indexes hold.
                    allList.Add(model);

                    if (!string.IsNullOrEmpty(model.IndicatorId))
                    {
                        // On an id clash the first entry stays indexed and the later one is only
                        // logged.
                        if (!idIndex.TryAdd(model.IndicatorId, model))
                        {
                            LogHelper.Quote.LogWarn($"[IndicatorConfig] IndicatorId 冲突: {model.IndicatorId} (Key={model.IndicatorKey}, Name={model.Name})");
                        }
                    }
                    if (!string.IsNullOrEmpty(model.IndicatorKey))
                    {
                        // On a key clash the first entry stays indexed, and nothing is logged.
                        keyIndex.TryAdd(model.IndicatorKey, model);
                    }
                }

                _allIndicatorCache = allList;
                _idIndex = idIndex;
                _keyIndex = keyIndex;
            }
            catch (System.Exception ex)
            {
                // Any read or parse exception is logged with its message, and the built-ins fall
                // back to empty collections.
                LogHelper.Quote.LogError($"[IndicatorConfig] 加载失败: {ex.Message}");
                _allIndicatorCache = new List<IndicatorModel>();
                _idIndex = new Dictionary<string, IndicatorModel>();
                _keyIndex = new Dictionary<string, IndicatorModel>();
            }
        }
        /// <summary>
        /// 根据 IndicatorKey 解析 IndicatorId。
        /// 预定义指标使用固定的 IndicatorId，其余指标按名称与标识生成编号。
        /// </summary>
        private static string ResolveIndicatorId(string key, string name)
        {
            string id;
            // String switch cases match exactly and case-sensitively, so a key that differs only
            // in case gets a hashed id.
            switch (key)
            {
                case "CandleMaPack": id = IndicatorIds.CandleMaIndicatorId; break;
                case "CandleBollPack": id = IndicatorIds.CandleBollIndicatorId; break;
                case "CandlePUBUPack": id = IndicatorIds.CandlePUBUIndicatorId; break;
                case "CandleMIPack": id = IndicatorIds.CandleMIIndicatorId; break;
                case "CandleDBCDPack": id = IndicatorIds.CandleDBCDIndicatorId; break;
                case "PositionPack": id = IndicatorIds.TrendPositionIndicatorId; break;
                case "YestodayVolumePack": id = IndicatorIds.TrendYesterdayVolumeIndicatorId; break;
                case "BigVolumePack": id = IndicatorIds.TrendBigVolumeIndicatorId; break;
                case "TickPack": id = IndicatorIds.TickIndicatorId; break;
                case "BeatPack": id = IndicatorIds.TrendBeatIndicatorId; break;
                case "Trend9ZhuanPack": id = IndicatorIds.Trend9ZhuanIndicatorId; break;
                case "FutureQZXVolumePack": id = IndicatorIds.TrendFutureQZXVolumeIndicatorId; break;
                case "TrendAndMaPack": id = IndicatorIds.TrendAverageIndicatorId; break;
                case "主力净额": id = IndicatorIds.CandleZLJEIndicatorId; break;
                case "SAR主图": id = IndicatorIds.CandleMainSarIndicatorId; break;
                case "CandleMacdPack": id = IndicatorIds.CandleMacdIndicatorId; break;
                case "CandleKDPack": id = IndicatorIds.CandleKDIndicatorId; break;
                case "CandleBbiPack": id = IndicatorIds.CandleBbiIndicatorId; break;
                case "CandleRsiPack": id = IndicatorIds.CandleRsiIndicatorId; break;
                case "CandleSLOWKDPack": id = IndicatorIds.CandleSLOWKDIndicatorId; break;
                case "CandleZLJCPack": id = IndicatorIds.CandleZLJCIndicatorId; break;
                case "CandleAsiPack": id = IndicatorIds.CandleAsiIndicatorId; break;
                case "CandleCciPack": id = IndicatorIds.CandleCciIndicatorId; break;
                case "CandleMIKEPack": id = IndicatorIds.CandleMIKEIndicatorId; break;
                case "CandleDkxPack": id = IndicatorIds.CandleDkxIndicatorId; break;
                case "CandleBiasPack": id = IndicatorIds.CandleBiasIndicatorId; break;
                case "CandleMFIPack": id = IndicatorIds.CandleMFIIndicatorId; break;
                case "CandleVRSIPack": id = IndicatorIds.CandleVRSIIndicatorId; break;
                case "CandleEnePack": id = IndicatorIds.CandleEneIndicatorId; break;
                case "CandleSRMIPack": id = IndicatorIds.CandleSRMIIndicatorId; break;
                case "CandleZDZBPack": id = IndicatorIds.CandleZDZBIndicatorId; break;
                case "CandleSPPack": id = IndicatorIds.CandleSPIndicatorId; break;
                case "CandleMICDPack": id = IndicatorIds.CandleMICDIndicatorId; break;
                case "CandleRCCDPack": id = IndicatorIds.CandleRCCDIndicatorId; break;
                case "CandleBasisPack": id = IndicatorIds.CandleBasisIndicatorId; break;
                case "CandleBBIBOLLPack": id = IndicatorIds.CandleBBIBOLLIndicatorId; break;
                case "CandleQHLSRPack": id = IndicatorIds.CandleQHLSRIndicatorId; break;
                case "CandleB3612Pack": id = IndicatorIds.CandleB3612IndicatorId; break;
                case "CandleCDPPack": id = IndicatorIds.CandleCDPIndicatorId; break;
                case "CandleCommodityPack": id = IndicatorIds.CandleCommodityIndicatorId; break;
                case "CandleFutureQZXPack": id = IndicatorIds.CandleFutureQZXIndicatorId; break;
                case "CandleLgtMoneyPack": id = IndicatorIds.CandleLgtMoneyIndicatorId; break;
                case "CandleLgtPositionPack": id = IndicatorIds.CandleLgtPositionIndicatorId; break;
                case "CandleLongLinePack": id = IndicatorIds.CandleLongLineIndicatorId; break;
                case "CandleMVPack": id = IndicatorIds.CandleMVIndicatorId; break;
                case "CandlePositionPack": id = IndicatorIds.CandlePositionIndicatorId; break;
                case "CandlePRICEOSCPack": id = IndicatorIds.CandlePRICEOSCIndicatorId; break;
                case "CandleShortLinePack": id = IndicatorIds.CandleShortLineIndicatorId; break;
                case "CandleSRDMPack": id = IndicatorIds.CandleSRDMIndicatorId; break;
                case "CandleWuXianPuPack": id = IndicatorIds.CandleWuXianPuIndicatorId; break;
                case "CandleWrPack": id = IndicatorIds.CandleWrIndicatorId; break;
                case "CandleRCPack": id = IndicatorIds.CandleRCIndicatorId; break;
                case "candle_volume_pack": id = IndicatorIds.CandleVolumeIndicatorId; break;
                case "candle_amount_pack": id = IndicatorIds.CandleAmountIndicatorId; break;
                case "VolumePack": id = IndicatorIds.TrendVolumeIndicatorId; break;
                case "CandleADPack": id = IndicatorIds.CandleADIndicatorId; break;
                case "CandleADTMPack": id = IndicatorIds.CandleADTMIndicatorId; break;
                case "CandleARBRPack": id = IndicatorIds.CandleARBRIndicatorId; break;
                case "CandleATRPack": id = IndicatorIds.CandleATRIndicatorId; break;
                case "CandleCRPack": id = IndicatorIds.CandleCRIndicatorId; break;
                case "CandleDDIPack": id = IndicatorIds.CandleDDIIndicatorId; break;
                case "BBI": id = IndicatorIds.CandleBBIViceIndicatorId; break;
                case "CandleVrPack": id = IndicatorIds.CandleVrIndicatorId; break;
                case "CandleHCLPack": id = IndicatorIds.CandleHCLIndicatorId; break;
                case "CandleExpmaPack": id = IndicatorIds.CandleExpmaIndicatorId; break;
                case "CandleENVPack": id = IndicatorIds.CandleENVIndicatorId; break;
                case "CandleKdjPack": id = IndicatorIds.CandleKdjIndicatorId; break;
                case "Candle9ZhuanPack": id = IndicatorIds.Candle9ZhuanIndicatorId; break;
                case "CandlePVTPack": id = IndicatorIds.CandlePVTIndicatorId; break;
                case "CandleWADPack": id = IndicatorIds.CandleWADIndicatorId; break;
                case "DMA": id = IndicatorIds.CandleDMAIndicatorId; break;
                case "TRIX": id = IndicatorIds.CandleTRIXIndicatorId; break;
                case "DPO": id = IndicatorIds.CandleDPOIndicatorId; break;
                case "CandleMTMPack": id = IndicatorIds.CandleMTMIndicatorId; break;
                case "CandleVixPack": id = IndicatorIds.CandleVIXIndicatorId; break;
                case "CandleVOSCPack": id = IndicatorIds.CandleVOSCIndicatorId; break;
                case "CandleMASSPack": id = IndicatorIds.CandleMASSIndicatorId; break;
                case "CandleZLMMPack": id = IndicatorIds.CandleZLMMIndicatorId; break;
                case "CandleVROCPack": id = IndicatorIds.CandleVROCIndicatorId; break;
                case "CandlePSYPack": id = IndicatorIds.CandlePSYIndicatorId; break;
                case "CandleROCPack": id = IndicatorIds.CandleROCIndicatorId; break;
                case "CandleWVADPack": id = IndicatorIds.CandleWVADIndicatorId; break;
                case "CandleDmiPack": id = IndicatorIds.CandleDmiIndicatorId; break;
                case "CandleOBV_Pack": id = IndicatorIds.CandleOBVIndicatorId; break;
                case "TickVolumePack": id = IndicatorIds.TickVolumeIndicatorId; break;
                default:
                    // The fallback id is a stable hash of the name and key, so an indicator
                    // without a fixed case keeps the same id on each run.
                    id = StableHash("custom_" + name + "_" + key).ToString("X");
                    break;
            }
            return id;
        }

        /// <summary>
        /// Hashes each UTF-16 char of the text: XOR it into the state, then multiply by a fixed
        /// prime. Unlike string.GetHashCode, the result is the same in every process.
        /// </summary>
        private static int StableHash(string text)
        {
            // Keeps the multiply wrapping modulo 2^32 even if the project turns on checked
            // arithmetic.
            unchecked
            {
                uint hash = 2166136261;
                foreach (var c in text)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                // The cast keeps the bits, so states of 2^31 and above become negative;
                // ToString("X") then prints two's complement with no padding, e.g. -1 gives
                // "FFFFFFFF", so ids have one to eight uppercase hex digits.
                return (int)hash;
            }
        }
        #endregion
    }
}

/*
 * Keeps number and color marks per security in memory, keyed case-insensitively by
 * Security.ToString(), and mirrors them to one JSON file per account. Each public entry point
 * takes _lock and calls EnsureLoadedForCurrentUserUnderLock first. When the current account key
 * differs from the loaded one, that call reloads the dictionary from that account's file, and
 * QuoteMarksReloaded fires once the lock is released. Writes go through UpdateMarksAsync:
 * validate, normalize the targets, mutate, and drop empty marks. The result is then saved via a
 * temp file, and a snapshot is restored if the save hits an IO or access error. QuoteMarkChanged
 * fires per changed security only after a successful save, outside the lock.
 */
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.QuoteMark;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Util;

namespace GalvaRia.Business.QuoteMark;

/// <summary>
/// 位置：GalvaRia.Business.QuoteMark
/// 类名称：QuoteMarkService
/// 文件名：QuoteMarkService.cs
/// 类说明：
/// 1. 提供行情标记的统一读取、修改、排序接口。
/// 2. 内部维护线程安全的 Security 映射表，避免并发修改问题。
/// 3. 当前阶段纯本地文件持久化。
/// </summary>
public sealed class QuoteMarkService : IQuoteMarkService
{
    /// <summary>
    /// 本地行情标记文件名。
    /// </summary>
    private const string StoreFileName = "security_marks.json";

    /// <summary>
    /// Json 序列化配置。
    /// 使用缩进输出，便于用户手工排查和备份。
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    /// <summary>
    /// 数字标记最大索引。
    /// </summary>
    private const int MaxNumberMarkIndex = 8;

    /// <summary>
    /// 颜色标记最大索引。
    /// </summary>
    private const int MaxColorMarkIndex = 8;

    /// <summary>
    /// 保护内部字典的异步锁。
    /// 不能使用同步 lock 包裹 await，因此统一使用 SemaphoreSlim。
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// 以完整证券标识为键的行情标记集合。
    /// 对外不暴露内部字典，避免调用方绕过服务直接修改。
    /// </summary>
    private readonly Dictionary<string, QuoteMarkModel> _marks = new Dictionary<string, QuoteMarkModel>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 最近一次已经加载到内存的用户隔离键。
    /// 账号空间隔绝时统一按当前登录用户切换，不能让旧用户标记在服务生命周期内继续生效。
    /// </summary>
    private string? _loadedAccountKey;

    /// <summary>
    /// 行情标记变化事件。
    /// </summary>
    public event Action<Security>? QuoteMarkChanged;

    /// <summary>
    /// 行情标记在切换用户隔离空间后完成了重新加载。
    /// </summary>
    public event Action? QuoteMarksReloaded;

    /// <summary>
    /// 获取指定 Security 的行情标记副本。
    /// </summary>
    public QuoteMarkModel GetMark(Security security)
    {
        // The reload flag is captured under the lock but acted on after release, so a reload
        // handler can call back into this service without blocking on the single-slot semaphore.
        bool needNotifyReload;
        QuoteMarkModel result;
        // Synchronous wait, so this blocks the calling thread while a writer holds the semaphore
        // during its file save.
        _lock.Wait();
        try
        {
            EnsureLoadedForCurrentUserUnderLock(out needNotifyReload);

            // A null or bad security still triggers the account check above, but it gets an empty
            // mark with an empty key.
            if (Security.IsNullOrBad(security))
            {
                result = CreateEmptyMark(string.Empty);
            }
            else if (_marks.TryGetValue(security.ToString(), out QuoteMarkModel? stored))
            {
                // Returns a sanitized copy, so callers cannot mutate the stored instance;
                // out-of-range values become -1 only in the copy.
                result = SanitizeMark(stored.Copy());
            }
            else
            {
                result = CreateEmptyMark(security.ToString());
            }
        }
        finally
        {
            _lock.Release();
        }

        if (needNotifyReload)
        {
            QuoteMarksReloaded?.Invoke();
        }

        return result;
    }

    /// <summary>
    /// 获取指定证券名称的数字标记。
    /// </summary>
    public int GetNumberMark(Security security)
    {
        // GetMark has already reset an out-of-range number index to -1, so -1 means no number
        // mark.
        return GetMark(security).NumberMarkIndex;
    }

    /// <summary>
    /// 获取指定证券的颜色标记索引。
    /// 颜色标记由索引转换为颜色值，无颜色标记返回 -1。
    /// </summary>
    public int GetColorMark(Security security)
    {
        int colorIndex = GetMark(security).ColorMarkIndex;
        if (!IsValidColorMarkIndex(colorIndex))
        {
            return -1;
        }

        return colorIndex;
    }

    /// <summary>
    /// 是否存在任何行情标记。
    /// </summary>
    public bool HasAnyMark()
    {
        bool needNotifyReload;
        bool hasAnyMark;
        _lock.Wait();
        try
        {
            EnsureLoadedForCurrentUserUnderLock(out needNotifyReload);

            // Count works as "has any mark" because writes and imports remove entries whose
            // HasAnyMark is false.
            hasAnyMark = _marks.Count > 0;
        }
        finally
        {
            _lock.Release();
        }

        if (needNotifyReload)
        {
            QuoteMarksReloaded?.Invoke();
        }

        return hasAnyMark;
    }

    /// <summary>
    /// 是否存在任何行情标记。
    /// </summary>
    public bool HasAnyMark(Security security)
    {
        return GetMark(security).HasAnyMark;
    }

    /// <summary>
    /// 根据证券名称对列表排序。
    /// </summary>
    public List<Security> SortByMark(IEnumerable<Security>? securities)
    {
        // Bad securities are filtered out before locking and do not appear in the returned list.
        List<Security> source = (securities ?? Enumerable.Empty<Security>())
            .Where(security => !Security.IsNullOrBad(security))
            .ToList();
        bool needNotifyReload;
        List<Security> result;
        _lock.Wait();
        try
        {
            EnsureLoadedForCurrentUserUnderLock(out needNotifyReload);

            // Sorts by weight descending, and the original position breaks ties, so unmarked
            // securities keep their input order at the end. GetMarkCore is read without copying
            // because the lock is held.
            result = source
                .Select((security, index) => new { Security = security, Index = index, Weight = ComputeWeight(GetMarkCore(security)) })
                .OrderByDescending(item => item.Weight)
                .ThenBy(item => item.Index)
                .Select(item => item.Security)
                .ToList();
        }
        finally
        {
            _lock.Release();
        }

        if (needNotifyReload)
        {
            QuoteMarksReloaded?.Invoke();
        }

        return result;
    }

    /// <summary>
    /// 批量设置或清除数字标记。
    /// </summary>
    public async Task SetNumberMarkAsync(IEnumerable<Security>? securities, int? markIndex)
    {
        // A null index clears the number mark by storing -1; the validator also accepts -1
        // directly.
        await UpdateMarksAsync(
            securities,
            (mark, value) => mark.NumberMarkIndex = value ?? -1,
            markIndex,
            ValidateNumberMarkIndex)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 批量设置或清除颜色标记。
    /// </summary>
    public async Task SetColorMarkAsync(IEnumerable<Security>? securities, int? markIndex)
    {
        await UpdateMarksAsync(
            securities,
            (mark, value) => mark.ColorMarkIndex = value ?? -1,
            markIndex,
            ValidateColorMarkIndex)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 批量清除行情标记。
    /// </summary>
    public async Task ClearMarkAsync(IEnumerable<Security>? securities)
    {
        // Clearing takes no index, so the validator is a no-op.
        await UpdateMarksAsync(
            securities,
            (mark, _) =>
            {
                mark.NumberMarkIndex = -1;
                mark.ColorMarkIndex = -1;
            },
            null,
            _ => { })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 批量刷新行情标记。
    /// 保存成功后才广播变化，避免 UI 暂时显示未落盘成功的标记。
    /// </summary>
    private async Task UpdateMarksAsync(
        IEnumerable<Security>? securities,
        Action<QuoteMarkModel, int?> updater,
        int? markIndex,
        Action<int?> validator)
    {
        // Validation runs before the lock is taken, so an out-of-range index throws without
        // loading or changing anything.
        validator(markIndex);

        List<Security> targets = NormalizeSecurities(securities);
        // An empty target list returns before the account check, so no reload event is raised from
        // this call.
        if (targets.Count == 0)
        {
            return;
        }

        string accountKey = string.Empty;
        List<Security> changedSecurities = new List<Security>();
        bool needNotifyReload = false;
        Dictionary<string, QuoteMarkModel>? previousMarksSnapshot = null;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            accountKey = EnsureLoadedForCurrentUserUnderLock(out needNotifyReload);

            // The snapshot copies each mark, so restoring it undoes the in-place changes the
            // updater makes below.
            previousMarksSnapshot = CloneMarksSnapshotCore();
            foreach (Security security in targets)
            {
                // Creates and inserts an empty mark if none exists. If the updater leaves it
                // empty, the mark is removed again, so clearing an unmarked security leaves the
                // dictionary unchanged and records no change.
                QuoteMarkModel mark = GetOrCreateMarkCore(security);
                int previousNumberMarkIndex = mark.NumberMarkIndex;
                int previousColorMarkIndex = mark.ColorMarkIndex;
                updater(mark, markIndex);
                if (!mark.HasAnyMark)
                {
                    _marks.Remove(mark.SecurityKey);
                }

                // Compares before and after for each security. Setting the value it already has
                // counts as no change, and if nothing changed, no file is written.
                if (previousNumberMarkIndex != mark.NumberMarkIndex ||
                    previousColorMarkIndex != mark.ColorMarkIndex)
                {
                    changedSecurities.Add(security);
                }
            }

            if (changedSecurities.Count == 0)
            {
                // Returning here still passes through finally, which raises the reload event when
                // this call caused a user switch.
                return;
            }

            try
            {
                // On an IO or access error, the snapshot is restored so memory matches the last
                // saved file, and the rethrow skips NotifyChanged.
                SaveToLocalFileCore(accountKey);
            }
            catch (IOException ex)
            {
                RestoreMarksSnapshotCore(previousMarksSnapshot);
                LogHelper.Quote.LogError($"[QuoteMarkService] Save local store failed: {accountKey}, {ex}");
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                RestoreMarksSnapshotCore(previousMarksSnapshot);
                LogHelper.Quote.LogError($"[QuoteMarkService] Save local store failed: {accountKey}, {ex}");
                throw;
            }
        }
        finally
        {
            // Runs on the early return and on rethrow too. The lock is released before the reload
            // event so handlers can re-enter the service.
            _lock.Release();
            if (needNotifyReload)
            {
                QuoteMarksReloaded?.Invoke();
            }
        }

        // Sits outside the try, so it is reached only after a successful save.
        NotifyChanged(changedSecurities);
    }

    /// <summary>
    /// 确保当前内存中的标记始终属于当前登录用户。
    /// 调用方必须持有 _lock。
    /// </summary>
    private string EnsureLoadedForCurrentUserUnderLock(out bool needNotifyReload)
    {
        // _loadedAccountKey is null until the first load, so the first call on any path loads the
        // file and reports a reload.
        string currentAccountKey = GetCurrentAccountKey();
        if (string.Equals(_loadedAccountKey, currentAccountKey, StringComparison.Ordinal))
        {
            needNotifyReload = false;
            return currentAccountKey;
        }

        // 切换用户前先清空内存；文件确实存在时再读取镜像，否则这是该账号的首次会话。
        LoadLocalStoreCore(currentAccountKey);
        _loadedAccountKey = currentAccountKey;
        needNotifyReload = true;
        return currentAccountKey;
    }

    private void LoadLocalStoreCore(string accountKey)
    {
        // Cleared first, so a missing, invalid or unreadable file yields an empty set rather than
        // the previous account's marks.
        _marks.Clear();

        string filePath = GetStoreFilePath(accountKey);
        if (!File.Exists(filePath))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(filePath);
            QuoteMarkStoreDto? store = JsonHelper.DeserializeObjectByString<QuoteMarkStoreDto>(json, JsonOptions);
            // A null deserialization result is logged as a warning and leaves the set empty.
            if (store == null)
            {
                LogHelper.Quote.LogWarn("[QuoteMarkService] Local store is invalid: " + filePath);
                return;
            }

            ImportStoreCore(store);
        }
        catch (JsonException ex)
        {
            // Read and parse failures are logged and swallowed. The caller still records this
            // account as loaded, so the file is not read again until the account key changes.
            LogHelper.Quote.LogError($"[QuoteMarkService] Read local store failed: {filePath}, {ex}");
        }
        catch (IOException ex)
        {
            LogHelper.Quote.LogError($"[QuoteMarkService] Read local store failed: {filePath}, {ex}");
        }
        catch (UnauthorizedAccessException ex)
        {
            LogHelper.Quote.LogError($"[QuoteMarkService] Read local store failed: {filePath}, {ex}");
        }
    }

    /// <summary>
    /// 内部同步保存本地标记文件。
    /// 必须在 _lock 已经持有的情况下调用。
    /// </summary>
    private void SaveToLocalFileCore(string accountKey)
    {
        // Only indices 0 through 8 are written and -1 is omitted, so a security with only a color
        // mark appears only in ColorMarks.
        QuoteMarkStoreDto store = new QuoteMarkStoreDto
        {
            NumberMarks = BuildPayloadCore(mark => mark.NumberMarkIndex, index => IsValidNumberMarkIndex(index)),
            ColorMarks = BuildPayloadCore(mark => mark.ColorMarkIndex, index => IsValidColorMarkIndex(index))
        };

        string filePath = GetStoreFilePath(accountKey);
        string directory = Path.GetDirectoryName(filePath)!;
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writes to a sibling .tmp file and then swaps it in, so a failure while writing leaves
        // the existing store file unchanged. File.Replace is used when a target exists, with no
        // backup; File.Move is used when none exists.
        string tmpPath = filePath + ".tmp";
        File.WriteAllText(tmpPath, JsonHelper.SerializeObjectByModel(store, JsonOptions)!);
        if (File.Exists(filePath))
        {
            File.Replace(tmpPath, filePath, null);
        }
        else
        {
            File.Move(tmpPath, filePath);
        }
    }

    /// <summary>
    /// 内部同步导入本地数据。
    /// 必须在 _lock 已经持有的情况下调用。
    /// </summary>
    private void ImportStoreCore(QuoteMarkStoreDto store)
    {
        // Number marks are applied first, then color marks merge onto the same object by key.
        // Entries whose index is outside 0 through 8 are skipped.
        foreach (var kv in store.NumberMarks)
        {
            string securityKey = kv.Key;
            int numberMarkIndex = kv.Value;
            if (!IsValidNumberMarkIndex(numberMarkIndex))
            {
                continue;
            }

            QuoteMarkModel mark = GetOrCreateMarkCore(securityKey);
            mark.NumberMarkIndex = numberMarkIndex;
        }

        foreach (var kv in store.ColorMarks)
        {
            string securityKey = kv.Key;
            int colorMarkIndex = kv.Value;
            if (!IsValidColorMarkIndex(colorMarkIndex))
            {
                continue;
            }

            QuoteMarkModel mark = GetOrCreateMarkCore(securityKey);
            mark.ColorMarkIndex = colorMarkIndex;
        }

        // Enforces the invariant that every stored entry carries at least one mark.
        RemoveEmptyMarksCore();
    }

    /// <summary>
    /// 从当前内存数据构建持久化载荷。
    /// 使用证券键（Security.ToString()）作为字典 key。
    /// </summary>
    private Dictionary<string, int> BuildPayloadCore(Func<QuoteMarkModel, int> selector, Func<int, bool> validator)
    {
        Dictionary<string, int> payload = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in _marks)
        {
            string securityKey = pair.Key;
            QuoteMarkModel mark = pair.Value;
            int markIndex = selector(mark);
            if (validator(markIndex))
            {
                // The payload key comes from the dictionary key, not from mark.SecurityKey.
                payload[securityKey] = markIndex;
            }
        }

        return payload;
    }

    /// <summary>
    /// 获取指定证券名称的完整行情标记。
    /// 找不到时返回不落库的临时对象。
    /// 适用场景：只读查询（SortByMark）。
    /// </summary>
    private QuoteMarkModel GetMarkCore(Security security)
    {
        // Returns the stored instance itself, not a copy, so callers must only read it and must
        // hold the lock.
        if (Security.IsNullOrBad(security))
        {
            return CreateEmptyMark(string.Empty);
        }

        string key = security.ToString();

        if (!_marks.TryGetValue(key, out QuoteMarkModel? existing))
        {
            return CreateEmptyMark(key);
        }

        return existing;
    }

    /// <summary>
    /// 获取可写的标记对象。
    /// 适用场景：写操作（SetNumberMark/SetColorMark/ClearMark），需要返回可被存入字典的可变对象。
    /// </summary>
    private QuoteMarkModel GetOrCreateMarkCore(Security security)
    {
        return GetOrCreateMarkCore(security.ToString());
    }

    private QuoteMarkModel GetOrCreateMarkCore(string securityKey)
    {
        if (!_marks.TryGetValue(securityKey, out QuoteMarkModel? existing))
        {
            existing = CreateEmptyMark(securityKey);
            // The new empty mark is stored immediately; callers that leave it empty are expected
            // to remove it.
            _marks[securityKey] = existing;
        }

        return existing;
    }

    /// <summary>
    /// 清理空标记对象，避免长期堆积无意义记录。
    /// </summary>
    private void RemoveEmptyMarksCore()
    {
        // Keys are materialized with ToList first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (string key in _marks
            .Where(pair => !pair.Value.HasAnyMark)
            .Select(pair => pair.Key)
            .ToList())
        {
            _marks.Remove(key);
        }
    }

    /// <summary>
    /// 复制当前标记状态，用于文件写入失败时恢复内存状态。
    /// </summary>
    private Dictionary<string, QuoteMarkModel> CloneMarksSnapshotCore()
    {
        // Copies each mark, so later in-place edits to live marks do not reach the snapshot.
        return _marks.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Copy(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 使用快照恢复标记状态。
    /// </summary>
    private void RestoreMarksSnapshotCore(Dictionary<string, QuoteMarkModel>? snapshot)
    {
        // Adopts the snapshot's own mark objects; a null snapshot leaves the set empty.
        _marks.Clear();
        if (snapshot == null)
        {
            return;
        }

        foreach (var pair in snapshot)
        {
            _marks[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// 标准化并去重 Security 列表。
    /// </summary>
    private static List<Security> NormalizeSecurities(IEnumerable<Security>? securities)
    {
        return SecurityListNormalizer.NormalizeSecurities(securities);
    }

    /// <summary>
    /// 校验数字标记索引。
    /// </summary>
    private static void ValidateNumberMarkIndex(int? markIndex)
    {
        // Accepts null and -1 (both meaning clear) and 0 through 8; anything else throws before
        // any state changes.
        if (markIndex != null && (markIndex > MaxNumberMarkIndex || markIndex < -1))
        {
            throw new ArgumentOutOfRangeException(nameof(markIndex), "标记索引必须位于 0 到 8 之间。");
        }
    }

    /// <summary>
    /// 校验颜色标记索引。
    /// </summary>
    private static void ValidateColorMarkIndex(int? markIndex)
    {
        if (markIndex != null && (markIndex > MaxColorMarkIndex || markIndex < -1))
        {
            throw new ArgumentOutOfRangeException(nameof(markIndex), "颜色标记索引必须位于 0 到 5 之间。");
        }
    }

    /// <summary>
    /// 校验数字标记索引是否可直接使用。
    /// </summary>
    private static bool IsValidNumberMarkIndex(int markIndex)
    {
        return markIndex >= 0 && markIndex <= MaxNumberMarkIndex;
    }

    /// <summary>
    /// 校验颜色标记索引是否可直接使用。
    /// </summary>
    private static bool IsValidColorMarkIndex(int markIndex)
    {
        return markIndex >= 0 && markIndex <= MaxColorMarkIndex;
    }

    /// <summary>
    /// 清洗读出来的标记值，避免脏值影响排序和 UI。
    /// </summary>
    private static QuoteMarkModel SanitizeMark(QuoteMarkModel mark)
    {
        if (!IsValidColorMarkIndex(mark.ColorMarkIndex))
        {
            mark.ColorMarkIndex = -1;
        }

        if (!IsValidNumberMarkIndex(mark.NumberMarkIndex))
        {
            mark.NumberMarkIndex = -1;
        }

        return mark;
    }

    /// <summary>
    /// 计算标记排序权重。
    /// </summary>
    private static int ComputeWeight(QuoteMarkModel mark)
    {
        // Lower indices rank higher. Number 0 plus color 0 gives 1000 + 100 = 1100, number 8 alone
        // gives 200, and color 3 alone gives 70. Any number mark (at least 200) therefore outranks
        // any color-only mark (at most 100), and the color breaks ties within one number index.
        int numberMarkPart = IsValidNumberMarkIndex(mark.NumberMarkIndex) ? (10 - mark.NumberMarkIndex) * 100 : 0;
        int colorMarkPart = IsValidColorMarkIndex(mark.ColorMarkIndex) ? (10 - mark.ColorMarkIndex) * 10 : 0;
        return numberMarkPart + colorMarkPart;
    }

    /// <summary>
    /// 在锁外广播变更事件，避免外部订阅回调挂住锁。
    /// </summary>
    private void NotifyChanged(IEnumerable<Security> changedSecurities)
    {
        foreach (Security security in changedSecurities)
        {
            // Handlers run one after another on the caller's thread, and an exception from one
            // stops the remaining notifications.
            QuoteMarkChanged?.Invoke(security);
        }
    }

    /// <summary>
    /// 创建一个空标记对象。
    /// </summary>
    private static QuoteMarkModel CreateEmptyMark(string securityKey)
    {
        // -1 is the "no mark" value throughout this class.
        return new QuoteMarkModel
        {
            SecurityKey = securityKey,
            NumberMarkIndex = -1,
            ColorMarkIndex = -1
        };
    }

    /// <summary>行情标记快照在当前用户自己的业务目录中保存。</summary>
    private static string GetStoreFilePath(string accountKey)
    {
        // Each account key maps to its own store file, which keeps users' marks apart.
        return AppPaths.GetQuoteMarkPath(accountKey);
    }

    /// <summary>读取所属用户隔离空间。</summary>
    private static string GetCurrentAccountKey()
    {
        return CurrentUserStorageIdentity.Require(nameof(QuoteMarkService));
    }

    /// <summary>
    /// 本地持久化结构。
    /// 仅保存数字标记和颜色标记两份字典，符合最小职责原则。
    /// </summary>
    private sealed class QuoteMarkStoreDto
    {
        /// <summary>
        /// 数字标记：完整证券标识（Security.ToString()）-> 标记索引。
        /// </summary>
        public Dictionary<string, int> NumberMarks { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 颜色标记：完整证券标识（Security.ToString()）-> 标记索引。
        /// </summary>
        public Dictionary<string, int> ColorMarks { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}

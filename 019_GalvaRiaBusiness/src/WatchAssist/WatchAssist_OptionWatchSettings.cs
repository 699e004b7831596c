/*
 * Holds the option-watch thresholds of the watch assistant and keeps one copy per signed-in
 * account on disk as JSON. The static manager caches the settings for the account key it loaded
 * them for. Current reloads when that key changes, Load always rereads the file, and Save writes
 * first and only then replaces the cache. All cache access goes under one lock, and every read
 * failure falls back to defaults instead of throwing.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Business.Authentication;
using GalvaRia.Logging;
using GalvaRia.Util;
using System.Text.Json;

namespace GalvaRia.Business.WatchAssist;

/// <summary>
/// 异动助手，期权监控设置
/// </summary>
public sealed class OptionWatchSettings
{
    public const double RiseFallLeftLimit = 0.10;
    public const double RiseFallRightLimit = 1.00;
    /// <summary>
    /// These defaults are used for a new object and whenever the file is missing or unreadable; the
    /// hand-versus-multiple flags default to false.
    /// </summary>
    private const double DefaultHand = 50.0;
    private const double DefaultMultiple = 5.0;
    private const double DefaultRiseFallLeft = 0.10;
    private const double DefaultRiseFallRight = 1.10;
    public bool BigBuyUseHand { get; set; }
    public bool BigSellUseHand { get; set; }
    public double BigBuyHand { get; set; } = DefaultHand;
    public double BigBuyMultiple { get; set; } = DefaultMultiple;
    public double BigSellHand { get; set; } = DefaultHand;
    public double BigSellMultiple { get; set; } = DefaultMultiple;
    public double RiseLeft { get; set; } = DefaultRiseFallLeft;
    public double RiseRight { get; set; } = DefaultRiseFallRight;
    public double FallLeft { get; set; } = DefaultRiseFallLeft;
    public double FallRight { get; set; } = DefaultRiseFallRight;
    /// <summary>
    /// Every property is a bool or a double, so Clone's memberwise copy is a full independent copy.
    /// </summary>
    public static OptionWatchSettings CreateDefault()
        => new OptionWatchSettings();

    /// <summary>
    /// 浅克隆当前设置对象（拷贝全部可写属性值）
    /// </summary>
    public OptionWatchSettings Clone()
        => (OptionWatchSettings)MemberwiseClone();
}

/// <summary>
/// 期权监控设置管理器
/// </summary>
public static class OptionWatchSettingsManager
{
    /// <summary>
    /// Evaluated on every access, so the path follows whichever account is current at that moment.
    /// </summary>
    private static string FilePath =>
        AppPaths.GetOptionWatchSettingsPath(GetCurrentAccountKey());
    // 用于线程同步的锁对象
    private static readonly object SyncLock = new object();
    // 当前缓存的设置对象
    private static OptionWatchSettings? _current;
    /// <summary>
    /// The account the cache belongs to. It is compared ordinally, so a change of account forces a
    /// reload.
    /// </summary>
    private static string? _loadedAccountKey;

    /// <summary>
    /// 获取Optionwatchsettings实例
    /// </summary>
    public static OptionWatchSettings Current
    {
        get
        {
            // Current hands out the cached instance itself, not a clone, so changes made through
            // it alter the cache without being saved.
            lock (SyncLock)
            {
                var currentAccountKey = GetCurrentAccountKey();
                // 1. 如果自定义有缓存，优先返回
                // 2. 如果没有缓存，从文件加载（Load 会顺便缓存结果）
                if (_current == null || !string.Equals(_loadedAccountKey, currentAccountKey, StringComparison.Ordinal))
                {
                    _current = LoadInternal();
                    _loadedAccountKey = currentAccountKey;
                }

                return _current;
            }
        }
    }

    /// <summary>
    /// 读取并解析设置文件（JSON）。若文件不存在或解析失败，返回默认设置对象
    /// </summary>
    /// <returns>当前生效的配置对象（新对象）</returns>
    public static OptionWatchSettings Load()
    {
        lock (SyncLock)
        {
            _current = LoadInternal();
            _loadedAccountKey = GetCurrentAccountKey();
            // Load returns a clone, so edits by the caller stay out of the cache until Save.
            return _current.Clone();
        }
    }

    /// <summary>
    /// 将设置对象序列化为 JSON 并保存到文件
    /// </summary>
    /// <param name="settings">要保存的设置对象</param>
    public static void Save(OptionWatchSettings settings)
    {
        lock (SyncLock)
        {
            try
            {
                // 使用 JsonHelper.SaveJsonFile 写入文件
                JsonHelper.SaveJsonFile(settings, FilePath);

                // 更新内存缓存，保证立即可读
                _current = settings.Clone();
                // If writing throws, the cache and its account key are left as they were.
                _loadedAccountKey = GetCurrentAccountKey();
            }
            catch (Exception ex)
            {
                // 记录异常但避免抛出，调用者可通过文件缺失或日志排查
                LogHelper.Quote.LogError($"[OptionWatchSettingsManager] 保存设置失败: {ex}");
            }
        }
    }

    /// <summary>
    /// 从文件读取设置（内部使用，调用方已持有锁）
    /// </summary>
    private static OptionWatchSettings LoadInternal()
    {
        // 文件不存在则直接返回默认配置
        if (!File.Exists(FilePath))
        {
            return OptionWatchSettings.CreateDefault();
        }

        try
        {
            // 使用 JsonHelper 读取并反序列化文件，readSuc 用于判断是否成功
            var data = JsonHelper.ReadJsonFileData<OptionWatchSettings>(FilePath, out var readSuc);
            // A failed read or a null result both yield defaults.
            if (readSuc == false || data == null)
            {
                // 反序列化失败则回退为默认配置
                return OptionWatchSettings.CreateDefault();
            }

            // 返回从文件读取到的配置（可能来自用户修改）
            return data;
        }
        catch (Exception ex)
        {
            // 读取异常时记录日志并返回默认配置，保证程序可用性
            LogHelper.Quote.LogError($"[OptionWatchSettingsManager] 读取设置异常: {ex}");
            return OptionWatchSettings.CreateDefault();
        }
    }

    private static string GetCurrentAccountKey()
        => CurrentUserStorageIdentity.Require(nameof(OptionWatchSettingsManager));
}

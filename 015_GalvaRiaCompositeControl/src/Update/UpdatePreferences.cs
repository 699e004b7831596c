/*
 * Holds the two update preferences, automatic background download and quiet during trading hours,
 * and keeps one cached copy of them behind a lock. Load reads the JSON file only on first use and
 * falls back to defaults when it is missing or unreadable. Update builds the new value from that
 * cached copy, writes it to disk, and only then replaces the cache.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Update;

/// <summary>
/// 自动更新偏好：自动下载开关、盘中免打扰开关。
/// 存放目录见 <see cref="AppPaths"/>。
/// </summary>
public sealed record UpdatePreferences
{
    /// <summary>启动后后台自动下载更新的开关（默认开）。</summary>
    public bool AutoBackgroundDownload { get; init; } = true;

    /// <summary>盘中免打扰：交易时段不弹更新提醒、由标题栏角标承接（默认开）。</summary>
    public bool TradingHoursQuiet { get; init; } = true;
}

/// <summary>
/// <see cref="UpdatePreferences"/> 的加载/保存，存于
/// <see cref="AppPaths.UpdateConfigDir"/>/update-preferences.json，经 <see cref="JsonHelper"/> 读写。
/// </summary>
public static class UpdatePreferencesStore
{
    private const string FileName = "update-preferences.json";
    /// <summary>
    /// Null until the first Load; after that it always holds a non-null value until the process
    /// ends.
    /// </summary>
    private static UpdatePreferences? _current;
    private static readonly Lock Gate = new();

    private static string FilePath => Path.Combine(AppPaths.UpdateConfigDir, FileName);

    /// <summary>读取偏好；文件缺失或解析失败时返回默认值。</summary>
    public static UpdatePreferences Load()
    {
        lock (Gate)
        {
            if (_current != null)
            {
                return _current;
            }

            _current = JsonHelper.ReadJsonFileData<UpdatePreferences>(FilePath, out bool ok);
            // A failed read or a JSON null both end up as a fresh record whose two switches are
            // true.
            if (!ok || _current == null)
            {
                _current = new UpdatePreferences();
            }

            return _current;
        }
    }

    /// <summary>用 change 生成的新偏好覆盖并落盘。</summary>
    public static void Update(Func<UpdatePreferences, UpdatePreferences> change)
    {
        lock (Gate)
        {
            // Load runs inside the same lock, so change always receives the cached or default
            // record and never null.
            UpdatePreferences next = change(Load());
            JsonHelper.SaveJsonFileAllType(next, FilePath);
            // The cache is replaced only after the save; if saving throws, the in-memory
            // preferences keep their previous value.
            _current = next;
        }
    }
}

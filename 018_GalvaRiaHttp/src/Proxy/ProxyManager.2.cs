/*
 * Holds the process-wide proxy settings, which are loaded from network/network-proxy.json under a
 * configuration directory and replaced by Apply. Initialize fixes the file path and calls Reload.
 * Before that, Reload and Save have no path, so Current stays a default ProxySettings and Apply
 * changes memory without writing a file. Reads of Current use Volatile.Read, each replacement uses
 * Interlocked.Exchange, and file reads and writes share one lock. Only Apply raises ProxyChanged.
 */
using System.Text.Json;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Http.Proxy;

/// <summary>
/// 全局代理配置管理器。
/// 启动阶段 Initialize(configDir) 后，从 {configDir}/network/network-proxy.json 读取；
/// 设置页写入会保存文件并覆盖 Current，并触发 ProxyChanged 通知订阅方。
/// </summary>
public static class ProxyManager
{
    private const string NetworkConfigDirectoryName = "network";
    private const string DefaultFileName = "network-proxy.json";

    private static string? _settingsFilePath;

    public static ProxySettings Current => Volatile.Read(ref _current);

    public static event Action<ProxySettings>? ProxyChanged;

    public static void Initialize(string configDirectory)
    {
        if (string.IsNullOrWhiteSpace(configDirectory))
        {
            LogHelper.Quote.LogWarn("ProxyManager.Initialize: configDirectory empty, skip.");
            return;
        }

        try
        {
            Directory.CreateDirectory(configDirectory);
            _settingsFilePath = Path.Combine(configDirectory, NetworkConfigDirectoryName, DefaultFileName);
            // A missing or unreadable file leaves Current as a default ProxySettings instead of
            // failing startup.
            Reload();
            LogHelper.Quote.LogInfo($"ProxyManager.Initialize: file={_settingsFilePath}, current={_current.ToMaskedLogString()}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"ProxyManager.Initialize failed: {ex.Message}");
        }
    }

    public static void Reload()
    {
        string? settingsFilePath = _settingsFilePath;
        // With no path or no file, Current is reset to defaults; reloads do not raise
        // ProxyChanged.
        if (string.IsNullOrEmpty(settingsFilePath) || !File.Exists(settingsFilePath))
        {
            Interlocked.Exchange(ref _current, new ProxySettings());
            return;
        }

        try
        {
            lock (_ioLock)
            {
                ProxySettings? settings = JsonHelper.ReadJsonFileData<ProxySettings>(settingsFilePath, out bool parsed, _jsonOptions);
                // An unparsed file and a null parse result both fall back to a fresh default
                // instance.
                Interlocked.Exchange(ref _current, parsed ? settings ?? new ProxySettings() : new ProxySettings());
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"ProxyManager.Reload failed, fallback empty: {ex.Message}");
            Interlocked.Exchange(ref _current, new ProxySettings());
        }
    }

    public static void Apply(ProxySettings? settings)
    {
        settings ??= new ProxySettings();
        // Cloning keeps later changes to the caller's object from altering Current.
        ProxySettings normalized = settings.Clone();

        ProxySettings previous = _current;
        // Identical settings, where null and empty strings count as equal, skip the swap, the save
        // and the event.
        if (Equal(previous, normalized))
        {
            return;
        }

        // Current is swapped before saving, so a failed Save is only logged and the new settings
        // stay in effect in memory.
        Interlocked.Exchange(ref _current, normalized);
        Save(normalized);
        LogHelper.Quote.LogInfo($"ProxyManager.Apply: previous={previous.ToMaskedLogString()}, current={normalized.ToMaskedLogString()}");

        try
        {
            // A throwing subscriber is logged instead of propagating out of Apply; subscribers
            // after it in the invocation list are not called.
            ProxyChanged?.Invoke(normalized);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"ProxyManager.ProxyChanged subscribers threw: {ex.Message}");
        }
    }

    private static void Save(ProxySettings settings)
    {
        string? settingsFilePath = _settingsFilePath;
        if (string.IsNullOrEmpty(settingsFilePath))
        {
            return;
        }

        try
        {
            lock (_ioLock)
            {
                JsonHelper.SaveJsonFile(settings, settingsFilePath, _jsonOptions);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"ProxyManager.Save failed: {ex.Message}");
        }
    }

    private static bool Equal(ProxySettings a, ProxySettings b)
    {
        // Comparison is case-sensitive, so changing only the case of the host or username counts
        // as a change and is saved.
        return a.Type == b.Type
               && string.Equals(a.Host ?? string.Empty, b.Host ?? string.Empty, StringComparison.Ordinal)
               && a.Port == b.Port
               && string.Equals(a.Username ?? string.Empty, b.Username ?? string.Empty, StringComparison.Ordinal)
               && string.Equals(a.Password ?? string.Empty, b.Password ?? string.Empty, StringComparison.Ordinal);
    }

    private static readonly object _ioLock = new();
    /// <summary>
    /// A null naming policy writes property names as declared, matching the PascalCase keys of the
    /// stored file.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null
    };
    private static ProxySettings _current = new();
}

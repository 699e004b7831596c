/*
 * Keeps the process-wide ProxySettings in one static reference: readers take it with Volatile.Read
 * and writers swap it whole with Interlocked.Exchange. Initialize sets the JSON file path and
 * loads it through Reload; Apply stores a clone, writes it back to the file and raises
 * ProxyChanged only when the settings differ in meaning. File reads and writes share one lock, and
 * read failures fall back to default settings with no proxy.
 */
using GalvaRia.Logging;
using GalvaRia.Util;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace GalvaRia.Http.Proxy
{
    /// <summary>
    /// 全局代理设置管理器。
    /// <para>
    /// 代理变化时通过 <see cref="ProxyChanged"/> 事件通知订阅方。
    /// </para>
    /// <para>
    /// 配置文件:
    /// <c>&lt;config-dir&gt;/network/network-proxy.json</c>。
    /// </para>
    /// </summary>
    public static class ProxyManager
    {
        private const string NetworkConfigDirectoryName = "network";
        private const string DefaultFileName = "network-proxy.json";

        private static readonly object _ioLock = new();
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = null,
        };

        /// <summary>
        /// Null until Initialize succeeds; Reload then resets to defaults and Save writes nothing,
        /// so Apply changes only the in-memory settings.
        /// </summary>
        private static string _settingsFilePath;

        /// <summary>
        /// Starts as a default instance with Type None, so Current is non-null before Initialize;
        /// every later assignment is also non-null.
        /// </summary>
        private static ProxySettings _current = new();

        /// <summary>
        /// 代理设置发生改变时触发。
        /// </summary>
        public static event Action<ProxySettings> ProxyChanged;

        /// <summary>
        /// 当前生效的代理设置 (引用稳定, 配合 volatile 读)。
        /// </summary>
        public static ProxySettings Current => Volatile.Read(ref _current);

        /// <summary>
        /// 仅初始化路径, 不触发 ProxyChanged, 避免启动期连锁重建。
        /// </summary>
        public static void Initialize(string configDirectory)
        {
            // A blank directory leaves the path and the current settings as they are.
            if (string.IsNullOrWhiteSpace(configDirectory))
            {
                LogHelper.Quote.LogWarn("ProxyManager.Initialize: configDirectory empty, skip.");
                return;
            }

            try
            {
                Directory.CreateDirectory(configDirectory);
                // The file is expected under a "network" subfolder of the given directory; Reload
                // runs at once so Current reflects the file when Initialize returns.
                _settingsFilePath = Path.Combine(configDirectory, NetworkConfigDirectoryName, DefaultFileName);
                Reload();

                LogHelper.Quote.LogInfo(
                    "ProxyManager.Initialize: file=" + _settingsFilePath +
                    ", current=" + _current.ToMaskedLogString());
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    HttpFailureLogFormatter.Format("proxy-config-initialize", string.Empty, ex));
            }
        }

        /// <summary>
        /// 从文件重新加载 (启动/热重载)。文件不存在 / 解析失败视为禁用代理。
        /// </summary>
        public static void Reload()
        {
            // Copied once into a local; a missing path or file resets to defaults instead of
            // keeping the previous settings.
            var path = _settingsFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Interlocked.Exchange(ref _current, new ProxySettings());
                return;
            }

            try
            {
                lock (_ioLock)
                {
                    // Runs under the lock Save uses, so a reload never interleaves with a save in
                    // this process; a null result or ok being false both fall back to defaults.
                    var loaded = JsonHelper.ReadJsonFileData<ProxySettings>(path, out var ok, _jsonOptions) ?? new ProxySettings();
                    Interlocked.Exchange(ref _current, ok ? loaded : new ProxySettings());
                }
            }
            catch (Exception ex)
            {
                // A failed read is logged and disables the proxy rather than leaving older
                // settings in place.
                LogHelper.Quote.LogError(
                    HttpFailureLogFormatter.Format("proxy-config-reload", string.Empty, ex));
                Interlocked.Exchange(ref _current, new ProxySettings());
            }
        }

        /// <summary>
        /// 设置代理 (管理员动作)。
        /// 仅当与当前设置不同时才触发事件、才需要重建。
        /// </summary>
        public static void Apply(ProxySettings settings)
        {
            // Cloning keeps later edits to the caller's object from reaching Current; a null
            // argument means no proxy.
            var next = (settings ?? new ProxySettings()).Clone();
            var prev = _current;

            // Because Equal treats null and empty strings alike, re-applying the same settings,
            // e.g. Username null versus "", causes no save, log or event.
            if (Equal(prev, next))
            {
                return;
            }

            // The new settings are visible before the file is written, and a failed Save is only
            // logged, so Current can differ from the file until a later save succeeds.
            Interlocked.Exchange(ref _current, next);
            Save(next);

            LogHelper.Quote.LogInfo(
                "ProxyManager.Apply: previous=" + prev.ToMaskedLogString() +
                ", current=" + next.ToMaskedLogString());

            try
            {
                // Handlers run synchronously on the caller's thread; an exception is logged
                // instead of leaving Apply, and handlers after the failing one in the invocation
                // list do not run.
                ProxyChanged?.Invoke(next);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    HttpFailureLogFormatter.Format("proxy-change-subscriber", string.Empty, ex));
            }
        }

        private static void Save(ProxySettings settings)
        {
            var path = _settingsFilePath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                lock (_ioLock)
                {
                    // Errors are logged and swallowed, so Apply still goes on to raise
                    // ProxyChanged.
                    JsonHelper.SaveJsonFile(settings, path, _jsonOptions);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    HttpFailureLogFormatter.Format("proxy-config-save", string.Empty, ex));
            }
        }

        /// <summary>
        /// 比较配置语义是否相等。
        /// 字符串字段先规整掉 null/empty 差异，避免“空字符串”和“null”在逻辑上无差别却触发重建风暴。
        /// </summary>
        private static bool Equal(ProxySettings a, ProxySettings b)
        {
            // Strings are compared ordinally, so a change only in the letter case of Host or
            // Username counts as different and triggers a save and event.
            return a.Type == b.Type
                   && string.Equals(a.Host ?? string.Empty, b.Host ?? string.Empty, StringComparison.Ordinal)
                   && a.Port == b.Port
                   && string.Equals(a.Username ?? string.Empty, b.Username ?? string.Empty, StringComparison.Ordinal)
                   && string.Equals(a.Password ?? string.Empty, b.Password ?? string.Empty, StringComparison.Ordinal);
        }
    }
}

/*
 * Loads CallaTro runtime settings from a JSON file once, caches them under a lock and writes
 * changes back. GetCurrent hands out the cached instance itself, so edits to it are seen by every
 * caller but reach disk only through Save; GetCopy and Save detach copies by a JSON round trip. A
 * missing or unreadable file yields defaults rather than an error.
 */
using GalvaRia.Interface.AI.CallaTro.Models;
using GalvaRia.Util;
using System.Text.Json;

namespace GalvaRia.Business.AI.CallaTro
{
    public sealed class CallaTroRuntimeSettingsManager
    {
        private readonly string _settingsPath;
        private readonly object _syncRoot = new();
        private CallaTroRuntimeSettings? _cached;

        public CallaTroRuntimeSettingsManager()
            : this(Paths.AppPaths.GetAiAgentRuntimeSettingsPath())
        {
        }

        internal CallaTroRuntimeSettingsManager(string settingsPath)
        {
            _settingsPath = settingsPath;
        }

        public static string SettingsPath => Paths.AppPaths.GetAiAgentRuntimeSettingsPath();

        public CallaTroRuntimeSettings GetCopy()
        {
            lock (_syncRoot)
            {
                _cached ??= Load();
                // If the copy's serialization comes back empty, defaults are returned instead of
                // null.
                return DeepCopy(_cached) ?? CallaTroRuntimeSettings.CreateDefault();
            }
        }

        public CallaTroRuntimeSettings GetCurrent()
        {
            lock (_syncRoot)
            {
                _cached ??= Load();
                return _cached;
            }
        }

        public void Save(CallaTroRuntimeSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);

            lock (_syncRoot)
            {
                // The cache receives a copy, so later edits to the caller's object change neither
                // cached nor saved settings.
                var normalized = DeepCopy(settings) ?? CallaTroRuntimeSettings.CreateDefault();
                _cached = normalized;

                // Falls back to the config directory when the path has no directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath) ?? Paths.AppPaths.ConfigDir);
                JsonHelper.SaveJsonFile(normalized, _settingsPath);
            }
        }

        private CallaTroRuntimeSettings Load()
        {
            if (!File.Exists(_settingsPath))
                return CallaTroRuntimeSettings.CreateDefault();

            var settings = JsonHelper.ReadJsonFileData<CallaTroRuntimeSettings>(_settingsPath, out var success);
            if (!success || settings is null)
                return CallaTroRuntimeSettings.CreateDefault();
            return settings;
        }

        private static CallaTroRuntimeSettings? DeepCopy(CallaTroRuntimeSettings settings)
        {
            var json = JsonHelper.SerializeObjectByModel(settings);
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonHelper.DeserializeObjectByString<CallaTroRuntimeSettings>(json);
        }
    }
}

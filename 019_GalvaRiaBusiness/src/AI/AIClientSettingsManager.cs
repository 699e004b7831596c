/*
 * Loads, caches and saves the AI client settings, keeping the API key out of the JSON file and in
 * AISecretStore under one fixed secret name. All access goes through a single lock. The first
 * GetCopy or GetCurrent loads from disk, and Save replaces the cache. Copies are made by a JSON
 * round trip, and a failed copy falls back to default settings.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Interface.AI.CallaTro.Models;
using GalvaRia.Util;

namespace GalvaRia.Business.AI;

/// <summary>
/// AI 客户端运行配置管理器。
/// API Key 不写入 JSON 设置文件，只交给 AISecretStore 保存。
/// </summary>
public sealed class AIClientSettingsManager
{
    private const string ApiKeySecretName = "ai.client.api_key";
    private readonly AISecretStore _secretStore;
    private readonly object _syncRoot = new();

    /// <summary>
    /// Null until first access. After that it holds the settings including the API key.
    /// </summary>
    private AIClientSettings? _cached;

    public AIClientSettingsManager(AISecretStore secretStore)
    {
        _secretStore = secretStore;
    }

    // 设置文件路径通过 AppPaths.GetAiClientSettingsPath() 获取。
    private static string SettingsPath => AppPaths.GetAiClientSettingsPath();

    public AIClientSettings GetCopy()
    {
        lock (_syncRoot)
        {
            _cached ??= Load();
            // Returns a detached copy, so callers can edit it without touching the cache until
            // they call Save.
            return DeepCopy(_cached) ?? AIClientSettings.CreateDefault();
        }
    }

    /// <summary>
    /// Hands out the cached instance itself. Edits to it change what later calls see but are not
    /// written to disk.
    /// </summary>
    public AIClientSettings GetCurrent()
    {
        lock (_syncRoot)
        {
            _cached ??= Load();
            return _cached;
        }
    }

    public void Save(AIClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        lock (_syncRoot)
        {
            var normalized = DeepCopy(settings) ?? AIClientSettings.CreateDefault();
            // The secret and the cache are updated before the JSON write, so if writing the file
            // throws, both already hold the new values.
            _secretStore.SaveSecret(ApiKeySecretName, normalized.ApiKey);

            var persisted = DeepCopy(normalized) ?? AIClientSettings.CreateDefault();
            // Only the persisted copy loses its key. The cached copy keeps it for callers in this
            // process.
            persisted.ApiKey = string.Empty;
            _cached = normalized;

            var directory = Path.GetDirectoryName(SettingsPath) ?? AppPaths.ConfigDir;
            Directory.CreateDirectory(directory);
            JsonHelper.SaveJsonFile(persisted, SettingsPath);
        }
    }

    private AIClientSettings Load()
    {
        if (!File.Exists(SettingsPath))
        {
            var defaults = AIClientSettings.CreateDefault();
            defaults.ApiKey = _secretStore.LoadSecret(ApiKeySecretName) ?? string.Empty;
            return defaults;
        }

        var settings = JsonHelper.ReadJsonFileData<AIClientSettings>(SettingsPath, out var success);
        if (!success || settings is null)
        {
            // Unreadable JSON yields plain defaults, and this branch does not read the stored key.
            return AIClientSettings.CreateDefault();
        }

        // A null BaseUrl from the file becomes empty. Any key found in the file is replaced by the
        // stored secret.
        settings.BaseUrl ??= string.Empty;
        settings.ApiKey = _secretStore.LoadSecret(ApiKeySecretName) ?? string.Empty;
        return settings;
    }

    private static AIClientSettings? DeepCopy(AIClientSettings settings)
    {
        var json = JsonHelper.SerializeObjectByModel(settings);
        return string.IsNullOrWhiteSpace(json)
            ? null
            : JsonHelper.DeserializeObjectByString<AIClientSettings>(json);
    }
}

/*
 * A string-keyed JSON configuration store with an Initialize call and IsInitialized flag,
 * whole-config and property-path reads and writes, and a change event.
 */
namespace GalvaRia.Interface.Configuration;

public interface IConfigService
{
    event Action<ConfigChangedEventArgs>? ConfigChanged;

    bool IsInitialized { get; }

    void Initialize();

    string GetConfigJson(string configKey);

    void SetConfigJson(string configKey, string configJson);

    /// <summary>
    /// The property path addresses a value inside the config named by configKey. Values go in and
    /// out as JSON text.
    /// </summary>
    string GetPropertyJson(string configKey, string propertyPath);

    void SetPropertyJson(string configKey, string propertyPath, string valueJson);

    /// <summary>驱逐多实例 inner 缓存中对应 configKey 的条目，供面板重建后释放内存</summary>
    void EvictInstanceConfig(string configKey);
}

/*
 * Stores configuration as JSON text, either whole configs by key or single properties by key and
 * property path. Initialize pairs with IsInitialized, ConfigChanged reports edits, and
 * EvictInstanceConfig takes one config key.
 */
using System;

namespace GalvaRia.Interface.Configuration;

public interface IConfigService
{
    event Action<ConfigChangedEventArgs>? ConfigChanged;

    bool IsInitialized { get; }

    void Initialize();

    string GetConfigJson(string configKey);

    void SetConfigJson(string configKey, string configJson);

    string GetPropertyJson(string configKey, string propertyPath);

    void SetPropertyJson(string configKey, string propertyPath, string valueJson);

    void EvictInstanceConfig(string configKey);
}

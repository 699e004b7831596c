/*
 * Collects persisters for fixed config types and factories for named instances during setup, then
 * resolves config keys to persisters once Freeze has run. Keys without an instance name are looked
 * up by simple type name in a table built once by Freeze. Keys with an instance name get a
 * persister from the single factory that accepts the key; it is checked against the key's type
 * name and cached until evicted. One lock guards registration, freezing, lookup and eviction, so
 * factory calls run while it is held.
 */
using GalvaRia.Interface.Configuration;

namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// 型名に対する Config 永続化アダプターの登録、検索、インスタンス アダプター生成を管理する。
/// </summary>
public sealed class ConfigPersisterRegistry
{
    private readonly object _syncRoot = new();
    private readonly List<IConfigPersister> _registeredPersisters = [];
    private readonly List<IConfigPersisterFactory> _registeredFactories = [];
    /// <summary>
    /// Both tables stay null until Freeze; GetPersister treats null as not initialized.
    /// </summary>
    private Dictionary<string, IConfigPersister>? _fixedPersisters;
    private Dictionary<string, IConfigPersister>? _dynamicPersisters;
    private bool _isFrozen;

    /// <summary>
    /// 固定型の永続化アダプターを登録する。
    /// </summary>
    /// <param name="persister">登録する永続化アダプター。</param>
    public void RegisterPersister(IConfigPersister persister)
    {
        ArgumentNullException.ThrowIfNull(persister);
        lock (_syncRoot)
        {
            ThrowIfFrozen();
            _registeredPersisters.Add(persister);
        }
    }

    /// <summary>
    /// インスタンス名付き Config 用アダプター生成工場を登録する。
    /// </summary>
    /// <param name="factory">登録する工場。</param>
    public void RegisterFactory(IConfigPersisterFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        lock (_syncRoot)
        {
            ThrowIfFrozen();
            _registeredFactories.Add(factory);
        }
    }

    internal void Freeze()
    {
        lock (_syncRoot)
        {
            // Repeat calls do nothing, so the tables are built only once.
            if (_isFrozen)
            {
                return;
            }

            var fixedPersisters = new Dictionary<string, IConfigPersister>(StringComparer.Ordinal);
            foreach (var persister in _registeredPersisters)
            {
                var configType = persister.ConfigType
                                 ?? throw new InvalidOperationException(
                                     "A registered config persister returned a null ConfigType.");
                // Keyed by simple type name to match the key format, so two types with the same
                // name in different namespaces cannot both be registered.
                if (!fixedPersisters.TryAdd(configType.Name, persister))
                {
                    throw new InvalidOperationException(
                        $"Multiple fixed config persisters use the simple type name '{configType.Name}'.");
                }
            }

            _fixedPersisters = fixedPersisters;
            _dynamicPersisters = new Dictionary<string, IConfigPersister>(StringComparer.Ordinal);
            _isFrozen = true;
        }
    }

    internal IConfigPersister GetPersister(string configKey)
    {
        // Parsed before taking the lock; a null or empty key, or one starting with ':', throws
        // ArgumentException.
        var typeName = ConfigKeyHelper.GetTypeName(configKey);
        lock (_syncRoot)
        {
            if (!_isFrozen || _fixedPersisters == null || _dynamicPersisters == null)
            {
                throw new InvalidOperationException("Config persister registry is not initialized.");
            }

            if (!ConfigKeyHelper.HasInstanceName(configKey))
            {
                // A key without an instance name is exactly the type name, so it is looked up
                // directly.
                return _fixedPersisters.TryGetValue(configKey, out var fixedPersister)
                    ? fixedPersister
                    : throw CreateMissingPersisterException(configKey);
            }

            if (_dynamicPersisters.TryGetValue(configKey, out var dynamicPersister))
            {
                return dynamicPersister;
            }

            IConfigPersisterFactory? matchingFactory = null;
            // Every factory is asked even after a match, so an ambiguous key fails instead of
            // being settled by registration order.
            foreach (var factory in _registeredFactories)
            {
                if (!factory.CanCreate(configKey))
                {
                    continue;
                }

                if (matchingFactory != null)
                {
                    throw new InvalidOperationException(
                        $"Multiple config persister factories match config key '{configKey}'.");
                }

                matchingFactory = factory;
            }

            if (matchingFactory == null)
            {
                throw CreateMissingPersisterException(configKey);
            }

            // Creation runs under the lock, so each key's persister is created once even when
            // lookups run concurrently.
            dynamicPersister = matchingFactory.Create(configKey)
                               ?? throw new InvalidOperationException(
                                   $"Config persister factory returned null for config key '{configKey}'.");
            var createdType = dynamicPersister.ConfigType
                              ?? throw new InvalidOperationException(
                                  $"Config persister factory returned a persister without ConfigType for '{configKey}'.");
            // Example: key "Db:primary" requires a persister whose ConfigType.Name is "Db".
            if (!string.Equals(createdType.Name, typeName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Persister created for config key '{configKey}' manages type " +
                    $"'{createdType.Name}', expected '{typeName}'.");
            }

            _dynamicPersisters.Add(configKey, dynamicPersister);
            return dynamicPersister;
        }
    }

    internal void EvictDynamicPersister(string configKey)
    {
        if (!ConfigKeyHelper.HasInstanceName(configKey))
        {
            throw new ArgumentException(
                $"Config key '{configKey}' has no instance name; fixed persisters cannot be evicted.",
                nameof(configKey));
        }

        lock (_syncRoot)
        {
            // Before Freeze the table is null and nothing happens; an evicted key gets a fresh
            // persister from its factory on the next lookup.
            _dynamicPersisters?.Remove(configKey);
        }
    }

    private static InvalidOperationException CreateMissingPersisterException(string configKey)
    {
        return new InvalidOperationException(
            $"No config persister is registered for config key '{configKey}'.");
    }

    private void ThrowIfFrozen()
    {
        // Always called under _syncRoot, so registration cannot overlap with Freeze.
        if (_isFrozen)
        {
            throw new InvalidOperationException(
                "Config persister registration is closed after ConfigService initialization.");
        }
    }
}

/*
 * Serves typed configuration objects as JSON, per config key, for one user identity that is fixed
 * when the service initializes. Reads go through a concurrent cache. On a miss, the object is
 * loaded from the registry's persister under _writeLock. Writes deserialize the input, save it
 * through the persister, replace the cache entry and queue a change event, all under _writeLock.
 * Events are dispatched afterwards, outside the write lock, by whichever thread first finds the
 * queue idle, so handlers run one at a time in queue order. Every public method except Initialize
 * throws InvalidOperationException until Initialize succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GalvaRia.Interface.Configuration;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// Returning false, or a blank identity, means no user identity is available yet; Initialize treats
/// both as not ready.
/// </summary>
internal delegate bool ConfigIdentityResolver(out string identity);

public sealed class ConfigService : IConfigService
{
    /// <summary>
    /// Property path reported in change events when SetConfigJson replaces the whole object rather
    /// than one property.
    /// </summary>
    private const string FullConfigPropertyPath = "*";

    private readonly ConfigPersisterRegistry _registry;
    private readonly ConfigIdentityResolver _identityResolver;

    /// <summary>
    /// Holds at most one loaded object per key, matched ordinally. The setters replace an entry
    /// rather than changing a cached object in place, and only EvictInstanceConfig removes one.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _configCache =
        new(StringComparer.Ordinal);

    private readonly object _initializationLock = new();
    /// <summary>
    /// Serializes every persister load and save together with its cache update, so this service
    /// never loads and saves the same key at once.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Guards _pendingChanges and _isDrainingChanges together, so the empty check and the flag
    /// change can't interleave with an enqueue.
    /// </summary>
    private readonly object _notificationLock = new();
    private readonly Queue<ConfigChangedEventArgs> _pendingChanges = new();

    /// <summary>
    /// Trimmed identity recorded by the first successful Initialize; later calls compare against it
    /// ordinally.
    /// </summary>
    private string? _boundIdentity;

    /// <summary>
    /// Volatile so EnsureInitialized can read it on any thread without taking _initializationLock.
    /// </summary>
    private volatile bool _isInitialized;

    /// <summary>
    /// True while some thread is inside DrainChanges; only that thread dequeues events.
    /// </summary>
    private bool _isDrainingChanges;

    public ConfigService(ConfigPersisterRegistry registry)
        : this(registry, UserStorageIdentity.TryResolve)
    {
    }

    internal ConfigService(
        ConfigPersisterRegistry registry,
        ConfigIdentityResolver identityResolver)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _identityResolver = identityResolver ??
            throw new ArgumentNullException(nameof(identityResolver));
    }

    public event Action<ConfigChangedEventArgs>? ConfigChanged;

    public bool IsInitialized => _isInitialized;

    /// <summary>
    /// A second call with the same trimmed identity returns early, and a different identity throws.
    /// The resolver runs on every call, so even a repeat call throws if no user is reported any
    /// more.
    /// </summary>
    public void Initialize()
    {
        lock (_initializationLock)
        {
            if (!_identityResolver(out string? identity) ||
                string.IsNullOrWhiteSpace(identity))
            {
                throw new InvalidOperationException(
                    "ConfigService cannot initialize before the current user identity is available.");
            }

            // Trimmed before comparison, so " user1 " and "user1" bind the same identity.
            identity = identity.Trim();

            if (_isInitialized)
            {
                if (string.Equals(_boundIdentity, identity, StringComparison.Ordinal))
                {
                    return;
                }

                throw new InvalidOperationException(
                    "ConfigService is already bound to another user. " +
                    "Restart the application to switch users.");
            }

            // Freeze runs before _isInitialized is set, so no method gets past EnsureInitialized
            // until the registry is frozen. If Freeze throws, the service stays uninitialized.
            _registry.Freeze();
            _boundIdentity = identity;
            _isInitialized = true;
        }
    }

    /// <summary>
    /// The first read of a key triggers a persister Load. Later reads serialize the cached object.
    /// </summary>
    public string GetConfigJson(string configKey)
    {
        EnsureInitialized();
        ValidateConfigKey(configKey);

        object config = GetConfigObject(configKey);
        return JsonHelper.SerializeObjectByModelOrThrow(config);
    }

    public void SetConfigJson(string configKey, string configJson)
    {
        EnsureInitialized();
        ValidateConfigKey(configKey);

        ArgumentException.ThrowIfNullOrEmpty(configJson);

        // Deserialization runs outside _writeLock, against the persister's ConfigType. A JSON
        // literal null is rejected by DeserializeRequired.
        IConfigPersister persister = _registry.GetPersister(configKey);

        object incomingConfig = DeserializeRequired(
            configJson,
            persister.ConfigType,
            $"config '{configKey}'");

        bool shouldNotify;

        // Save comes before the cache update. If Save throws, the cache keeps the previous object
        // and no event is queued.
        lock (_writeLock)
        {
            // 整体配置由调用方提交，不直接保存完整 JSON。
            // 这样可以统一默认规范化、模型校验和后续迁移逻辑。
            persister.Save(incomingConfig);

            _configCache[configKey] = incomingConfig;

            shouldNotify = EnqueueChange(new ConfigChangedEventArgs
            {
                ConfigKey = configKey,
                PropertyPath = FullConfigPropertyPath
            });
        }

        // Only the thread that EnqueueChange chose drains the queue. Any other thread returns with
        // its event still queued for that thread.
        if (shouldNotify)
        {
            DrainChanges();
        }
    }

    /// <summary>
    /// Reads one property of the current object and returns it as a JSON value literal.
    /// </summary>
    public string GetPropertyJson(string configKey, string propertyPath)
    {
        EnsureInitialized();
        ValidateConfigKey(configKey);
        ArgumentException.ThrowIfNullOrEmpty(propertyPath);

        object config = GetConfigObject(configKey);
        object? value = ConfigExpressionHelper.GetPropertyValue(
            config,
            propertyPath);

        return SerializeValue(value);
    }

    public void SetPropertyJson(
        string configKey,
        string propertyPath,
        string valueJson)
    {
        EnsureInitialized();
        ValidateConfigKey(configKey);
        ArgumentException.ThrowIfNullOrEmpty(propertyPath);
        ArgumentNullException.ThrowIfNull(valueJson);

        bool shouldNotify = false;

        lock (_writeLock)
        {
            // Everything from reading the current value to replacing the cache runs under
            // _writeLock. Two property writes to one key therefore can't both start from the same
            // old object and lose one update.
            IConfigPersister persister = _registry.GetPersister(configKey);
            object currentConfig = GetConfigObjectCore(configKey);

            object? currentValue = ConfigExpressionHelper.GetPropertyValue(
                currentConfig,
                propertyPath);

            // The target type comes from the declared ConfigType rather than from the current
            // value, so a property that is currently null still gets a typed value.
            Type propertyType = ConfigExpressionHelper.GetPropertyType(
                persister.ConfigType,
                propertyPath);

            object? incomingValue = DeserializeValue(
                valueJson,
                propertyType,
                $"property '{configKey}.{propertyPath}'");

            // 不靠循环检测任意跨属性联动。
            // 只有真正改变的属性才会继续规范化、保存和通知。
            if (Equals(currentValue, incomingValue))
            {
                // Equals compares boxed primitives and strings by value. Object-valued properties
                // without an Equals override compare by reference, so resending the same object
                // JSON still counts as a change. Returning here skips both the save and the
                // notification.
                return;
            }

            // Cloning by a JSON round trip leaves the cached object untouched until the new one is
            // saved. A reader that already holds the old instance keeps seeing the old state.
            object updatedConfig = DeepClone(
                currentConfig,
                persister.ConfigType,
                configKey);

            // 属性修改先作用于副本。
            // 规范化成功后再保存和替换缓存，避免通知中出现未保存状态。
            ConfigExpressionHelper.SetPropertyValue(
                updatedConfig,
                propertyPath,
                incomingValue);

            persister.Save(updatedConfig);

            _configCache[configKey] = updatedConfig;

            shouldNotify = EnqueueChange(new ConfigChangedEventArgs
            {
                ConfigKey = configKey,
                PropertyPath = propertyPath
            });
        }

        if (shouldNotify)
        {
            DrainChanges();
        }
    }

    /// <summary>
    /// Drops the cached object and the registry's dynamic persister for the key, so the next read
    /// resolves a persister again and reloads through it. No change event is raised.
    /// </summary>
    public void EvictInstanceConfig(string configKey)
    {
        EnsureInitialized();
        ValidateConfigKey(configKey);

        lock (_writeLock)
        {
            _configCache.TryRemove(configKey, out _);
            _registry.EvictDynamicPersister(configKey);
        }
    }

    /// <summary>
    /// A cache hit needs no lock. On a miss, GetConfigObjectCore checks again under _writeLock, so
    /// concurrent first reads of a key load it once and a load never overlaps a save.
    /// </summary>
    private object GetConfigObject(string configKey)
    {
        if (_configCache.TryGetValue(configKey, out object? cachedConfig))
        {
            return cachedConfig;
        }

        lock (_writeLock)
        {
            return GetConfigObjectCore(configKey);
        }
    }

    // 假设调用方已经持有 _writeLock。
    private object GetConfigObjectCore(string configKey)
    {
        if (_configCache.TryGetValue(configKey, out object? cachedConfig))
        {
            return cachedConfig;
        }

        // If Load throws, nothing is cached and the next read tries again.
        IConfigPersister persister = _registry.GetPersister(configKey);

        object loadedConfig = persister.Load() ??
            throw new InvalidOperationException(
                $"Config persister returned null while loading config key '{configKey}'.");

        // persister 的 ConfigType 必须和当前 key 兼容。
        // 这样能避免把错误类型的对象长期留在缓存里。
        if (!persister.ConfigType.IsInstanceOfType(loadedConfig))
        {
            throw new InvalidOperationException(
                $"Config persister for '{configKey}' loaded " +
                $"'{loadedConfig.GetType().Name}', " +
                $"expected '{persister.ConfigType.Name}'.");
        }

        _configCache[configKey] = loadedConfig;
        return loadedConfig;
    }

    /// <summary>
    /// Always queues the change, but returns true only to the caller that flips _isDrainingChanges
    /// from false, making it the drainer. Example: thread A's write queues event 1 and starts
    /// draining. Thread B writes during A's handler, queues event 2 and gets false. B returns
    /// before event 2 is delivered, and A delivers it next.
    /// </summary>
    private bool EnqueueChange(ConfigChangedEventArgs change)
    {
        lock (_notificationLock)
        {
            _pendingChanges.Enqueue(change);

            // 同一时间只允许一个线程负责排空通知队列，
            // 其他线程只追加事实，避免通知天然穿插。
            if (_isDrainingChanges)
            {
                return false;
            }

            _isDrainingChanges = true;
            return true;
        }
    }

    // 通知队列按出队顺序串行派发。
    // 如果订阅者在回调中追加新的变更，本循环也会继续向后排空。
    private void DrainChanges()
    {
        // The flag is cleared under the same lock as the empty check. An event queued after that
        // point finds the flag false and starts its own drain, so no event is stranded.
        while (true)
        {
            ConfigChangedEventArgs change;

            lock (_notificationLock)
            {
                if (_pendingChanges.Count == 0)
                {
                    _isDrainingChanges = false;
                    return;
                }

                change = _pendingChanges.Dequeue();
            }

            // Handlers run outside _notificationLock. A handler that writes config enqueues
            // without blocking, and this same loop delivers its event after the current one.
            NotifyConfigChanged(change);
        }
    }

    private void NotifyConfigChanged(ConfigChangedEventArgs change)
    {
        // Reading the event field once gives a stable snapshot; handlers added or removed during
        // dispatch affect only later changes.
        Action<ConfigChangedEventArgs>? handlers = ConfigChanged;

        if (handlers == null)
        {
            return;
        }

        // Each delegate is invoked separately, not as one multicast call, so a throwing handler
        // can be logged and skipped on its own.
        Delegate[] invocationList = handlers.GetInvocationList();

        foreach (Delegate handler in invocationList)
        {
            try
            {
                ((Action<ConfigChangedEventArgs>)handler)(change);
            }
            catch (Exception ex)
            {
                // 某个订阅者失败后，继续通知后续订阅者。
                // 单个配置订阅者不应拖垮全部业务通知链路。
                LogHelper.Quote.LogError(
                    $"[ConfigService] ConfigChanged callback failed. " +
                    $"key={change.ConfigKey}, path={change.PropertyPath}, " +
                    $"exceptionType={ex.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// The clone is a separate object graph and contains only what survives a serialize and
    /// deserialize round trip as configType.
    /// </summary>
    private static object DeepClone(
        object config,
        Type configType,
        string configKey)
    {
        string json = JsonHelper.SerializeObjectByModelOrThrow(config);

        object? clone = DeserializeRequired(
            json,
            configType,
            $"config clone '{configKey}'");

        return clone;
    }

    /// <summary>
    /// Accepts any JSON that deserializes to a non-null object. A literal null passes
    /// DeserializeValue and is rejected here with JsonException.
    /// </summary>
    private static object DeserializeRequired(
        string json,
        Type targetType,
        string description)
    {
        object? value = DeserializeValue(
            json,
            targetType,
            description);

        return value ??
            throw new System.Text.Json.JsonException(
                "JSON for " + description +
                " produced a null configuration object.");
    }

    /// <summary>
    /// Only JsonException and NotSupportedException are rewrapped with a description naming the key
    /// or property; other exceptions pass through. A literal null returns null, which
    /// SetPropertyJson accepts as a property value.
    /// </summary>
    private static object? DeserializeValue(
        string json,
        Type targetType,
        string description)
    {
        try
        {
            using System.Text.Json.JsonDocument document =
                JsonHelper.ParseDocument(json);

            return System.Text.Json.JsonSerializer.Deserialize(
                document.RootElement,
                targetType,
                JsonHelper.DefaultDeserializerOptions);
        }
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException or NotSupportedException)
        {
            throw new System.Text.Json.JsonException(
                $"JSON for {description} cannot be deserialized as '{targetType.Name}'.",
                ex);
        }
    }

    // 属性值可能是基础类型、null 或普通对象。
    // 统一输出 JSON literal，调用方直接拿到可传输的 JSON 值字符串。
    private static string SerializeValue(object? value)
    {
        System.Text.Json.JsonElement element =
            JsonHelper.SerializeToElement(value);

        // Undefined means no JSON value was produced at all. It is reported as a failure instead
        // of being returned as empty text.
        if (element.ValueKind == System.Text.Json.JsonValueKind.Undefined)
        {
            throw new System.Text.Json.JsonException(
                "Config property could not be serialized.");
        }

        // GetRawText returns the element's JSON text, so a string value comes back quoted and a
        // number comes back bare.
        return element.GetRawText();
    }

    private void EnsureInitialized()
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException(
                "ConfigService is not initialized. " +
                "Initialize it after the current user login succeeds.");
        }
    }

    /// <summary>
    /// Only the helper's checks matter here; its returned type name is discarded.
    /// </summary>
    private static void ValidateConfigKey(string configKey)
    {
        // 当前仍使用完整 key。
        // 完整 key 的校验，交给类型名解析 helper 统一处理。
        ConfigKeyHelper.GetTypeName(configKey);
    }
}

/*
 * Wraps an IConfigService with typed reads, writes and change subscriptions. Whole configs are
 * deserialized from JSON once per config key and cached. Single properties are read by reflection
 * from the cached object, or fetched as JSON when that fails. Writes are serialized and passed
 * straight to the service. Each ConfigChanged event from the service drops the cached object for
 * its key and raises that key's version counter so in-flight loads are discarded; it then runs the
 * single-path and multi-path subscribers whose paths match the change. Cache and subscription
 * tables have separate locks, and callbacks run only after the subscription lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.Json;
using GalvaRia.Interface.Configuration;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// ConfigService に対する強い型付きアクセスと粒度の高い購読を提供する。
/// </summary>
public sealed class ConfigAccessor : IConfigAccessor
{
    private readonly IConfigService _configService;
    private readonly object _cacheLock = new();
    /// <summary>
    /// Deserialized config objects keyed by config key (type name, optionally followed by ':' and
    /// an instance name); an entry is removed whenever that key changes or is evicted.
    /// </summary>
    private readonly Dictionary<string, object> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-key counter raised by each invalidation. Get compares it before and after its unlocked
    /// load, so a value read before a change is never stored after it. Entries stay after removal
    /// from _cache so the counter keeps rising.
    /// </summary>
    private readonly Dictionary<string, long> _cacheVersions = new(StringComparer.Ordinal);
    private readonly object _subscriptionLock = new();
    /// <summary>
    /// Single-property subscribers keyed by subscription path, which is the config key alone or the
    /// key plus '.' and a dotted property path; a list may hold the same callback more than once.
    /// </summary>
    private readonly Dictionary<string, List<Action>> _subscriptions = new(StringComparer.Ordinal);
    /// <summary>
    /// Multi-path subscriptions keyed by the callback delegate itself, so subscribing the same
    /// delegate again replaces its earlier path set.
    /// </summary>
    private readonly Dictionary<Action<IList<string>>, MultiPropertySubscription> _multiSubscriptions = new();
    /// <summary>
    /// 0 while live and 1 once Dispose has run; it is switched atomically so the disposal work
    /// happens only once.
    /// </summary>
    private int _disposeState;

    /// <summary>
    /// アクセサーを作成する。
    /// </summary>
    public ConfigAccessor(IConfigService configService)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        // The service keeps a reference to this accessor through the handler until Dispose
        // detaches it.
        _configService.ConfigChanged += OnConfigChanged;
    }

    /// <inheritdoc />
    public T Get<T>(string? instanceName = null) where T : class
    {
        ThrowIfDisposed();
        var configKey = ConfigKeyHelper.Create<T>(instanceName);

        // Loads outside the lock so slow service reads do not block other keys; the loop retries
        // whenever an invalidation lands during the load.
        while (true)
        {
            long cacheVersion;
            lock (_cacheLock)
            {
                if (_cache.TryGetValue(configKey, out var cachedValue))
                {
                    return (T)cachedValue;
                }

                // Snapshot of the key's version, taken while the miss is known; it is compared
                // again after the load.
                cacheVersion = GetCacheVersion(configKey);
            }

            // Unlocked fetch and deserialize; a JsonException propagates from here without
            // touching the cache.
            var value = DeserializeConfig<T>(_configService.GetConfigJson(configKey), configKey);
            lock (_cacheLock)
            {
                // A change or eviction for this key happened during the load, so the value just
                // read may be stale and is discarded. Example: version 3 is read before the load,
                // ConfigChanged raises it to 4 mid-load, this check fails and the next pass reads
                // again.
                if (GetCacheVersion(configKey) != cacheVersion)
                {
                    continue;
                }

                // Another thread loaded the same key first; its object is returned so all callers
                // share one cached instance.
                if (_cache.TryGetValue(configKey, out var currentValue))
                {
                    return (T)currentValue;
                }

                _cache.Add(configKey, value);
                return value;
            }
        }
    }

    /// <inheritdoc />
    public void Set<T>(T config, string? instanceName = null) where T : class
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(config);
        var configKey = ConfigKeyHelper.Create<T>(instanceName);

        // The whole object is sent as JSON. The cache is not touched here and is refreshed only
        // when the service raises ConfigChanged for this key.
        var json = JsonHelper.SerializeObjectByModelOrThrow(config);
        _configService.SetConfigJson(configKey, json);
    }

    /// <inheritdoc />
    public TValue GetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression)
        where TConfig : class
    {
        return GetPropertyCore(propertyExpression, instanceName: null);
    }

    /// <inheritdoc />
    public TValue GetProperty<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        string? instanceName)
        where TConfig : class
    {
        return GetPropertyCore(propertyExpression, instanceName);
    }

    /// <inheritdoc />
    public void SetProperty<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        TValue value)
        where TConfig : class
    {
        SetProperty(propertyExpression, value, instanceName: null);
    }

    /// <inheritdoc />
    public void SetProperty<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        TValue value,
        string? instanceName)
        where TConfig : class
    {
        // An empty path means the expression was the parameter itself (x => x); the whole config
        // has to be written through Set instead.
        var propertyPath = ConfigExpressionHelper.GetPropertyPath(propertyExpression);
        if (propertyPath.Length == 0)
        {
            throw new ArgumentException(
                "SetProperty requires a property expression, not the config root.",
                nameof(propertyExpression));
        }

        var configKey = ConfigKeyHelper.Create<TConfig>(instanceName);
        // Sends the serialized value for the dotted path, for example "Retry.Count"; cache
        // invalidation again waits for ConfigChanged.
        _configService.SetPropertyJson(configKey, propertyPath, SerializeValue(value));
    }

    /// <inheritdoc />
    public void Subscribe<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        Action callback)
        where TConfig : class
    {
        Subscribe(propertyExpression, callback, instanceName: null);
    }

    /// <inheritdoc />
    public void Subscribe<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        Action callback,
        string? instanceName)
        where TConfig : class
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(callback);
        // An x => x expression yields the bare config key, which is notified on every change of
        // that config.
        var subscriptionPath = CreateSubscriptionPath(propertyExpression, instanceName);

        lock (_subscriptionLock)
        {
            if (!_subscriptions.TryGetValue(subscriptionPath, out var callbacks))
            {
                // Duplicate registrations are kept, so a callback added twice runs twice per
                // change.
                callbacks = [];
                _subscriptions.Add(subscriptionPath, callbacks);
            }

            callbacks.Add(callback);
        }
    }

    /// <inheritdoc />
    public void Unsubscribe<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        Action callback)
        where TConfig : class
    {
        Unsubscribe(propertyExpression, callback, instanceName: null);
    }

    /// <inheritdoc />
    public void Unsubscribe<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        Action callback,
        string? instanceName)
        where TConfig : class
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(callback);
        var subscriptionPath = CreateSubscriptionPath(propertyExpression, instanceName);

        lock (_subscriptionLock)
        {
            if (!_subscriptions.TryGetValue(subscriptionPath, out var callbacks))
            {
                return;
            }

            // List.Remove drops only the first matching delegate, undoing one Subscribe call.
            callbacks.Remove(callback);
            // Empty lists are removed so the table only holds paths that still have callbacks.
            if (callbacks.Count == 0)
            {
                _subscriptions.Remove(subscriptionPath);
            }
        }
    }

    private static string CreateSubscriptionPath<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        string? instanceName)
        where TConfig : class
    {
        var configKey = ConfigKeyHelper.Create<TConfig>(instanceName);
        var propertyPath = ConfigExpressionHelper.GetPropertyPath(propertyExpression);
        return ConfigKeyHelper.ToSubscriptionPath(configKey, propertyPath);
    }

    /// <inheritdoc />
    public void SubscribeMany<TConfig>(
        Action<IList<string>> callback,
        params Expression<Func<TConfig, object?>>[] propertyExpressions)
        where TConfig : class
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(callback);
        if (propertyExpressions == null || propertyExpressions.Length == 0)
        {
            throw new ArgumentException(
                "At least one config property expression is required.",
                nameof(propertyExpressions));
        }

        // Multi-path subscriptions always use the key without an instance name, so changes to
        // named instances such as "T:name" are not delivered to them.
        var configKey = ConfigKeyHelper.Create<TConfig>(instanceName: null);
        var pathSet = new HashSet<string>(StringComparer.Ordinal);
        var paths = new List<string>(propertyExpressions.Length);

        foreach (var propertyExpression in propertyExpressions)
        {
            var propertyPath = ConfigExpressionHelper.GetPropertyPath(propertyExpression);
            var subscriptionPath = ConfigKeyHelper.ToSubscriptionPath(configKey, propertyPath);
            // Duplicate expressions collapse to one path while first-seen order is kept, so the
            // list later handed to the callback has no repeats.
            if (pathSet.Add(subscriptionPath))
            {
                paths.Add(subscriptionPath);
            }
        }

        lock (_subscriptionLock)
        {
            // Indexer assignment replaces any earlier subscription of the same delegate instead of
            // adding a second.
            _multiSubscriptions[callback] = new MultiPropertySubscription(configKey, callback, paths);
        }
    }

    /// <inheritdoc />
    public void UnsubscribeMany(Action<IList<string>> callback)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(callback);

        lock (_subscriptionLock)
        {
            _multiSubscriptions.Remove(callback);
        }
    }

    /// <inheritdoc />
    public void EvictInstance<T>(string instanceName) where T : class
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceName);

        var configKey = ConfigKeyHelper.Create<T>(instanceName);
        // The cache is dropped and the version raised before the service evicts, so a concurrent
        // Get discards what it loaded.
        InvalidateCache(configKey);
        _configService.EvictInstanceConfig(configKey);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Exchange lets only the first caller do the cleanup; later calls return at once.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        // Detached first so this service's ConfigChanged no longer reaches the handler while the
        // tables are cleared.
        _configService.ConfigChanged -= OnConfigChanged;

        lock (_cacheLock)
        {
            _cache.Clear();
            _cacheVersions.Clear();
        }

        lock (_subscriptionLock)
        {
            _subscriptions.Clear();
            _multiSubscriptions.Clear();
        }
    }

    private TValue GetPropertyCore<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression,
        string? instanceName)
        where TConfig : class
    {
        ThrowIfDisposed();
        var propertyPath = ConfigExpressionHelper.GetPropertyPath(propertyExpression);
        // An empty path (x => x) returns the whole config; the cast through object succeeds only
        // when TValue is TConfig or a type it derives from or implements.
        if (propertyPath.Length == 0)
        {
            return (TValue)(object)Get<TConfig>(instanceName);
        }

        var configKey = ConfigKeyHelper.Create<TConfig>(instanceName);
        // Fast path: the property is read by reflection from an already cached config.
        if (TryGetFromCache(configKey, propertyPath, out TValue cachedValue))
        {
            return cachedValue;
        }

        // Loads and caches the whole config so the second attempt can be served from it; the
        // returned object is ignored because the cache is read again by key.
        Get<TConfig>(instanceName);
        if (TryGetFromCache(configKey, propertyPath, out cachedValue))
        {
            return cachedValue;
        }

        // Fallback used when the cache gives no usable value: a null property or intermediate
        // object, a value that is not a TValue (for example a boxed int when TValue is long), or
        // an entry invalidated between the two attempts.
        var json = _configService.GetPropertyJson(configKey, propertyPath);
        // The "key.path" text is used only in the error message.
        return DeserializeValue<TValue>(json, configKey + "." + propertyPath);
    }

    private bool TryGetFromCache<TValue>(string configKey, string propertyPath, out TValue value)
    {
        value = default!;
        object? config;
        // Only the dictionary lookup is locked; the reflection walk runs on the shared cached
        // object outside the lock.
        lock (_cacheLock)
        {
            if (!_cache.TryGetValue(configKey, out config))
            {
                return false;
            }
        }

        if (!ConfigExpressionHelper.TryGetPropertyValue(config, propertyPath, out var propertyValue)
            || propertyValue is not TValue typedValue)
        {
            return false;
        }

        value = typedValue;
        return true;
    }

    private void OnConfigChanged(ConfigChangedEventArgs change)
    {
        // Invalidation comes first so a callback that calls Get reloads instead of seeing the old
        // cached object.
        InvalidateCache(change.ConfigKey);

        var callbacks = new List<Action>();
        var multiCallbacks = new List<(Action<IList<string>> Callback, IList<string> Paths)>();
        // Matching callbacks are copied into local lists under the lock and invoked after it is
        // released. Callbacks can therefore subscribe or unsubscribe without modifying a
        // collection that is being enumerated.
        lock (_subscriptionLock)
        {
            // "*" marks a change to the whole config: every subscriber under the key is notified,
            // and multi-path subscribers receive their full path list.
            if (string.Equals(change.PropertyPath, "*", StringComparison.Ordinal))
            {
                AddAllCallbacks(change.ConfigKey, callbacks);
                AddAllMultiCallbacks(change.ConfigKey, multiCallbacks);
            }
            else
            {
                // Otherwise only subscribers on the changed path or one of its ancestors are
                // notified. A subscriber on "App.Db.Port" is not notified of a change to "Db".
                AddHierarchyCallbacks(change.ConfigKey, change.PropertyPath, callbacks);
                AddMatchingMultiCallbacks(change.ConfigKey, change.PropertyPath, multiCallbacks);
            }
        }

        // All single-path callbacks run before any multi-path callback; each runs inside its own
        // try/catch, so one failure is logged and the rest still run.
        foreach (var callback in callbacks)
        {
            InvokeCallback(callback, change);
        }

        foreach (var (callback, paths) in multiCallbacks)
        {
            InvokeMultiCallback(callback, paths, change);
        }
    }

    private void InvalidateCache(string configKey)
    {
        lock (_cacheLock)
        {
            _cache.Remove(configKey);
            // An unseen key counts as version 0, so its first invalidation stores 1.
            _cacheVersions[configKey] = GetCacheVersion(configKey) + 1L;
        }
    }

    private long GetCacheVersion(string configKey)
    {
        return _cacheVersions.TryGetValue(configKey, out var version) ? version : 0L;
    }

    private void AddAllCallbacks(string configKey, List<Action> callbacks)
    {
        foreach (var (subscriptionPath, subscribedCallbacks) in _subscriptions)
        {
            // Matches the bare key or paths below it. The '.' suffix keeps key "Foo" from matching
            // "FooBar.X", and it also excludes named instances such as "Foo:a.X".
            if (string.Equals(subscriptionPath, configKey, StringComparison.Ordinal)
                || subscriptionPath.StartsWith(configKey + ".", StringComparison.Ordinal))
            {
                callbacks.AddRange(subscribedCallbacks);
            }
        }
    }

    private void AddHierarchyCallbacks(
        string configKey,
        string propertyPath,
        List<Action> callbacks)
    {
        // Example: key "App" and path "Db.Port" collect the callbacks on "App", "App.Db" and
        // "App.Db.Port", in that order.
        AddCallbacks(configKey, callbacks);
        var accumulated = string.Empty;
        foreach (var segment in propertyPath.Split('.'))
        {
            accumulated = accumulated.Length == 0 ? segment : $"{accumulated}.{segment}";
            AddCallbacks(ConfigKeyHelper.ToSubscriptionPath(configKey, accumulated), callbacks);
        }
    }

    private void AddCallbacks(string subscriptionPath, List<Action> callbacks)
    {
        if (_subscriptions.TryGetValue(subscriptionPath, out var subscribedCallbacks))
        {
            callbacks.AddRange(subscribedCallbacks);
        }
    }

    private void AddAllMultiCallbacks(
        string configKey,
        List<(Action<IList<string>> Callback, IList<string> Paths)> callbacks)
    {
        foreach (var subscription in _multiSubscriptions.Values)
        {
            if (string.Equals(subscription.ConfigKey, configKey, StringComparison.Ordinal))
            {
                // A copy of the path list is passed, so a callback that mutates it leaves the
                // stored subscription unchanged.
                callbacks.Add((subscription.Callback, new List<string>(subscription.PropertyPaths)));
            }
        }
    }

    private void AddMatchingMultiCallbacks(
        string configKey,
        string propertyPath,
        List<(Action<IList<string>> Callback, IList<string> Paths)> callbacks)
    {
        // Candidates are the bare key plus each ancestor of the changed path, the same set that
        // AddHierarchyCallbacks checks.
        var candidatePaths = new List<string> { ConfigKeyHelper.ToSubscriptionPath(configKey, string.Empty) };
        var accumulated = string.Empty;
        foreach (var segment in propertyPath.Split('.'))
        {
            accumulated = accumulated.Length == 0 ? segment : $"{accumulated}.{segment}";
            candidatePaths.Add(ConfigKeyHelper.ToSubscriptionPath(configKey, accumulated));
        }

        foreach (var subscription in _multiSubscriptions.Values)
        {
            if (!string.Equals(subscription.ConfigKey, configKey, StringComparison.Ordinal))
            {
                continue;
            }

            // Each subscriber gets only its own matched paths, in root-to-leaf order. A subscriber
            // on "App.Db" and "App.Log" receives ["App.Db"] when "Db.Port" changes.
            var matchedPaths = new List<string>();
            foreach (var candidatePath in candidatePaths)
            {
                if (subscription.PropertyPathSet.Contains(candidatePath))
                {
                    matchedPaths.Add(candidatePath);
                }
            }

            if (matchedPaths.Count > 0)
            {
                callbacks.Add((subscription.Callback, matchedPaths));
            }
        }
    }

    private static void InvokeCallback(Action callback, ConfigChangedEventArgs change)
    {
        try
        {
            callback();
        }
        catch (Exception exception)
        {
            LogCallbackFailure(change, exception);
        }
    }

    private static void InvokeMultiCallback(
        Action<IList<string>> callback,
        IList<string> paths,
        ConfigChangedEventArgs change)
    {
        try
        {
            callback(paths);
        }
        catch (Exception exception)
        {
            LogCallbackFailure(change, exception);
        }
    }

    private static void LogCallbackFailure(ConfigChangedEventArgs change, Exception exception)
    {
        // Only the exception's type name is logged, not its message or stack trace.
        LogHelper.Quote.LogError(
            $"[ConfigAccessor] Subscription callback failed. " +
            $"key={change.ConfigKey}, path={change.PropertyPath}, " +
            $"exceptionType={exception.GetType().Name}");
    }

    private static T DeserializeConfig<T>(string json, string configKey) where T : class
    {
        // A JSON literal null deserializes to null and is turned into a JsonException here, so Get
        // never caches null.
        return DeserializeValue<T>(json, configKey)
               ?? throw new JsonException(
                   $"Config JSON for '{configKey}' produced a null object.");
    }

    private static T DeserializeValue<T>(string json, string description)
    {
        try
        {
            // The parsed document is disposed when the method exits, after deserialization has
            // read from it.
            using var document = JsonHelper.ParseDocument(json);
            // A JSON null yields default(T), and the null-forgiving operator passes it on; only
            // DeserializeConfig rejects it.
            return JsonSerializer.Deserialize<T>(
                       document.RootElement,
                       JsonHelper.DefaultDeserializerOptions)!;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // JsonException and NotSupportedException are rethrown as a JsonException that names
            // the key or path, with the original kept as the inner exception; other exceptions
            // pass through unchanged.
            throw new JsonException(
                $"JSON for '{description}' cannot be deserialized as '{typeof(T).Name}'.",
                exception);
        }
    }

    private static string SerializeValue<T>(T value)
    {
        var element = JsonHelper.SerializeToElement(value);
        // An Undefined element is treated as a failed serialization; any other kind, including
        // JSON null, is sent as its raw text.
        if (element.ValueKind == JsonValueKind.Undefined)
        {
            throw new JsonException(
                $"Value of type '{typeof(T).Name}' could not be serialized.");
        }

        return element.GetRawText();
    }

    private void ThrowIfDisposed()
    {
        // The volatile read sees a disposal made on another thread without taking a lock.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
    }

    /// <summary>
    /// One SubscribeMany registration: the ordered, duplicate-free path list handed to callbacks on
    /// "*" changes, plus a set copy of it for fast matching.
    /// </summary>
    private sealed class MultiPropertySubscription
    {
        internal MultiPropertySubscription(
            string configKey,
            Action<IList<string>> callback,
            List<string> propertyPaths)
        {
            ConfigKey = configKey;
            Callback = callback;
            PropertyPaths = propertyPaths;
            PropertyPathSet = new HashSet<string>(propertyPaths, StringComparer.Ordinal);
        }

        internal string ConfigKey { get; }

        internal Action<IList<string>> Callback { get; }

        internal List<string> PropertyPaths { get; }

        internal HashSet<string> PropertyPathSet { get; }
    }
}

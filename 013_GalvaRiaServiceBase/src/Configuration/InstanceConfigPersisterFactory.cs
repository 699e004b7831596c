/*
 * Maps config keys of the form "TypeName:instance" to persister factories registered per type
 * name. A key matches when its text up to and including the first colon equals a registered rule
 * key, and the matching factory receives the rest of the key. Registration and lookup share one
 * lock, and factories are invoked outside it.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// 按完整 <c>ConfigType:InstanceId</c> key 动态提供实例配置持久化器。
/// 规则按通用包装类型名注册，不把任何业务模块的实例类型硬编码进 ServiceBase。
/// </summary>
public sealed class InstanceConfigPersisterFactory : IConfigPersisterFactory
{
    private readonly object _syncRoot = new();
    private readonly Dictionary<string, Func<string, IConfigPersister>> _rules =
        new(StringComparer.Ordinal);

    /// <summary>
    /// 注册某个实例配置包装类型的持久化器工厂。
    /// 工厂收到的参数是 key ':' 后面的实例标识，例如 "ServerName:192.0.2.1:8080"。
    /// </summary>
    public void Register<TConfig>(Func<string, IConfigPersister> persisterFactory)
        where TConfig : class
    {
        ArgumentNullException.ThrowIfNull(persisterFactory);

        // The rule key is the simple type name plus ":". Two types with the same name in different
        // namespaces collide, and the second registration throws.
        string ruleKey = typeof(TConfig).Name + ":";

        lock (_syncRoot)
        {
            if (!_rules.TryAdd(ruleKey, persisterFactory))
            {
                throw new InvalidOperationException(
                    $"An instance config persister rule is already registered for " +
                    $"'{typeof(TConfig).Name}'.");
            }
        }
    }

    public bool CanCreate(string configKey)
    {
        return TryGetRule(configKey, out _, out _);
    }

    public IConfigPersister Create(string configKey)
    {
        if (!TryGetRule(
                configKey,
                out Func<string, IConfigPersister>? persisterFactory,
                out string instanceName))
        {
            throw new InvalidOperationException(
                $"No instance config persister rule matches config key '{configKey}'.");
        }

        // 在 _syncRoot 之外调用工厂，避免持锁期间执行可能耗时的工厂。
        return persisterFactory!(instanceName) ??
            throw new InvalidOperationException(
                $"Instance config persister factory returned null for config key '{configKey}'.");
    }

    private bool TryGetRule(
        string? configKey,
        out Func<string, IConfigPersister>? persisterFactory,
        out string instanceName)
    {
        persisterFactory = null;
        instanceName = string.Empty;

        if (string.IsNullOrEmpty(configKey))
            return false;

        // Only the first colon splits the key, so "Foo:host:8080" matches rule "Foo:" with
        // instance "host:8080". A key that starts or ends with its first colon has no type or no
        // instance and never matches.
        int separatorIndex = configKey.IndexOf(':');
        if (separatorIndex <= 0 || separatorIndex == configKey.Length - 1)
            return false;

        string ruleKey = configKey.Substring(0, separatorIndex + 1);

        lock (_syncRoot)
        {
            if (!_rules.TryGetValue(ruleKey, out persisterFactory))
                return false;
        }

        instanceName = configKey.Substring(separatorIndex + 1);
        return true;
    }
}

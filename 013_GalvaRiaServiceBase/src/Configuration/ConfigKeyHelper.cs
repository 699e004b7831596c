/*
 * Builds and takes apart the string keys that identify a config: the simple type name alone, or
 * the type name, ':' and an instance name. Subscription paths add '.' and a dotted property path
 * to such a key.
 */
namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// Config キーの作成と分解を行います。
/// </summary>
internal static class ConfigKeyHelper
{
    /// <summary>
    /// 型名とインスタンス名から Config キーを作成します。
    /// </summary>
    internal static string Create<T>(string? instanceName)
    {
        // Uses the simple Name, so same-named types in different namespaces share a key; null and
        // empty instance names both give the bare type name.
        return string.IsNullOrEmpty(instanceName)
            ? typeof(T).Name
            : $"{typeof(T).Name}:{instanceName}";
    }

    /// <summary>
    /// Config キーから型名部分を取り出します。
    /// </summary>
    internal static string GetTypeName(string configKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(configKey);
        // Splits at the first ':', so the instance-name part may itself contain ':'.
        var separator = configKey.IndexOf(':');
        var typeName = separator < 0
            ? configKey
            : configKey[..separator];
        if (typeName.Length == 0)
        {
            throw new ArgumentException("Config key must start with a type name.", nameof(configKey));
        }

        return typeName;
    }

    /// <summary>
    /// Config キーにインスタンス名があるかどうかを判定します。
    /// </summary>
    internal static bool HasInstanceName(string configKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(configKey);
        return configKey.IndexOf(':') >= 0;
    }

    internal static string ToSubscriptionPath(string configKey, string? propertyPath)
    {
        return string.IsNullOrEmpty(propertyPath) ? configKey : $"{configKey}.{propertyPath}";
    }
}

/*
 * Defines the realtime quote contracts: a feed that reports online state, opens owner-named scopes
 * and serves one-off snapshots, and scopes whose subscriptions each return a disposable. Rows are
 * keyed by DshRealtimeSecurity.Key, and each row holds field ids as invariant-culture strings.
 * Complete and Filter reconcile a reply with the request and pass every kept value through
 * NormalizeValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal interface IDshRealtimeFeed
{
    bool IsOnline { get; }
    /// <summary>
    /// Defaults to false, matching IDshRealtimeScope.SubscribeTrend, which throws
    /// NotSupportedException unless an implementation overrides it.
    /// </summary>
    bool SupportsTrend => false;

    /// <summary>在线状态变化时触发。</summary>
    event Action? OnlineChanged;

    /// <summary>按所有者名称创建订阅作用域。</summary>
    IDshRealtimeScope CreateScope(string ownerName);

    /// <summary>一次性请求实时快照。</summary>
    Task<IReadOnlyDictionary<string, Dictionary<string, object?>>> RequestAsync(
        IReadOnlyList<DshRealtimeSecurity> securities, IReadOnlyList<uint> fields, CancellationToken token);
}

/// <summary>可释放的实时订阅作用域。</summary>
internal interface IDshRealtimeScope : IDisposable
{
    IDisposable Subscribe(string key, IReadOnlyList<DshRealtimeSecurity> securities,
        IReadOnlyList<uint> fields, Action<IReadOnlyDictionary<string, Dictionary<string, object?>>> onData,
        Action<DshRealtimeInterruption> onInterrupted);

    IDisposable SubscribeTrend(string key, DshRealtimeSecurity security, IReadOnlyList<uint> fields,
        Action<IReadOnlyList<IReadOnlyDictionary<string, object?>>> onData,
        Action<DshRealtimeInterruption> onInterrupted) => throw new NotSupportedException();
}

/// <summary>市场与代码共同构成键，避免不同市场的同名代码混淆。</summary>
internal sealed record DshRealtimeSecurity(string Market, string Code)
{
    /// <summary>
    /// Market "X" with code "1" gives key "X:1", and this key indexes every row dictionary in
    /// Complete and Filter.
    /// </summary>
    internal string Key => Market + ":" + Code;
}

internal static class DshRealtimeFeed
{
    /// <summary>取值经 DshHostApi.Scalar 规整。</summary>
    internal static object? NormalizeValue(object? value) => DshHostApi.Scalar(value);

    /// <summary>补齐请求中缺失的标的和字段；未请求的字段被忽略。</summary>
    internal static IReadOnlyDictionary<string, Dictionary<string, object?>> Complete(
        IReadOnlyList<DshRealtimeSecurity> securities, IReadOnlyList<uint> fields,
        IReadOnlyDictionary<string, Dictionary<string, object?>> rows)
    {
        Dictionary<string, Dictionary<string, object?>> result = new(StringComparer.Ordinal);
        // Distinct matters here: fields [3, 3, 5] give columns "3" and "5", and without it
        // ToDictionary would throw on the repeated key.
        string[] columns = fields.Select(id => id.ToString(CultureInfo.InvariantCulture)).Distinct().ToArray();
        foreach (DshRealtimeSecurity security in securities)
        {
            // Every requested security starts with every column set to null. A repeated security
            // simply overwrites its own row through the indexer.
            result[security.Key] = columns.ToDictionary(key => key, _ => (object?)null, StringComparer.Ordinal);
        }

        foreach ((string key, Dictionary<string, object?> source) in rows)
        {
            // Reply rows for securities that were not requested are skipped, and inside a kept
            // row, columns that were not requested are ignored.
            if (!result.TryGetValue(key, out Dictionary<string, object?>? target))
            {
                continue;
            }

            foreach ((string column, object? value) in source)
            {
                if (target.ContainsKey(column))
                {
                    target[column] = NormalizeValue(value);
                }
            }
        }

        return result;
    }

    /// <summary>只保留请求的标的和字段；不补齐缺失值，无字段的行被丢弃。</summary>
    internal static IReadOnlyDictionary<string, Dictionary<string, object?>> Filter(
        IReadOnlyList<DshRealtimeSecurity> securities, IReadOnlyList<uint> fields,
        IReadOnlyDictionary<string, Dictionary<string, object?>> rows)
    {
        // Unlike Complete, nothing is pre-filled, so a requested security that is missing from
        // rows is also missing from the result.
        HashSet<string> securitiesKey = securities.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
        HashSet<string> columns = fields.Select(id => id.ToString(CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);
        Dictionary<string, Dictionary<string, object?>> result = new(StringComparer.Ordinal);
        foreach ((string key, Dictionary<string, object?> source) in rows)
        {
            if (!securitiesKey.Contains(key))
            {
                continue;
            }

            Dictionary<string, object?> target = new(StringComparer.Ordinal);
            foreach ((string column, object? value) in source)
            {
                if (columns.Contains(column))
                {
                    target[column] = NormalizeValue(value);
                }
            }

            // A row left with no requested columns, such as one holding only field "7" when fields
            // are [3, 5], is dropped entirely.
            if (target.Count > 0)
            {
                result[key] = target;
            }
        }

        return result;
    }
}

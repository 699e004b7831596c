/*
 * Keeps a per-account, most-recent-first list of visited securities, capped at 30, stored as
 * strings in a JSON file. All access to the cached list goes through _lock, and EnsureLoaded
 * reloads from disk whenever the current account differs from the loaded one, so switching users
 * swaps lists without an explicit reset. AddSecurity updates the in-memory list, then saves a
 * snapshot on the thread pool and raises RecentSecuritiesChanged; RecentSecuritiesService exposes
 * GetSecurities through the interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.WatchList;

public sealed class RecentSecuritiesService : GalvaRia.Interface.WatchList.IRecentSecuritiesService
{
    public IReadOnlyList<Security> GetRecentSecurities() => RecentSecuritiesManager.GetSecurities();
}

/// <summary>
/// 最近访问证券持久化管理器
/// 
/// 最大存储: 30条
/// </summary>
public static class RecentSecuritiesManager
{
    private const int MaxCount = 30;
    private static readonly object _lock = new();
    private static List<string>? _securityStrings;
    private static string? _loadedAccount;

    public static event Action? RecentSecuritiesChanged;

    /// <summary>
    /// 获取最近访问的证券列表 (最新的在前面)
    /// </summary>
    public static List<Security> GetSecurities()
    {
        lock (_lock)
        {
            EnsureLoaded();
            // Entries that fail to parse or are bad are dropped here but stay in the stored list;
            // each call returns a new list.
            return _securityStrings!
                .Select(Security.FromString)
                .Where(s => !Security.IsNullOrBad(s!))
                .ToList()!;
        }
    }

    /// <summary>
    /// 添加/刷新最近访问证券
    /// - 如果已存在 → 移到最前面, 去重
    /// - 如果不存在 → 添加到最前面
    /// - 超出上限 → 移除最旧的记录
    /// </summary>
    public static void AddSecurity(Security security)
    {
        if (Security.IsNullOrBad(security)) return;

        var code = security.ToString();

        lock (_lock)
        {
            EnsureLoaded();

            var existingIndex = _securityStrings!.IndexOf(code);
            // This early return also skips the save and the RecentSecuritiesChanged event.
            if (existingIndex == 0) return; // 已是最新, 无需操作

            if (existingIndex > 0)
            {
                _securityStrings.RemoveAt(existingIndex);
            }

            _securityStrings.Insert(0, code);

            // At most one entry, the oldest at the end, is removed per call.
            if (_securityStrings.Count > MaxCount)
            {
                _securityStrings.RemoveAt(_securityStrings.Count - 1);
            }
        }

        // Both run after the lock is released; SaveFile takes its own snapshot under the lock, and
        // subscribers run on the calling thread.
        Task.Run(SaveFile);
        RecentSecuritiesChanged?.Invoke();
    }

    /// <summary>
    /// 清空缓存, 下次访问时重新加载
    /// </summary>
    public static void ResetCache()
    {
        lock (_lock)
        {
            // Raises no change event; the next access reloads from disk.
            _securityStrings = null;
            _loadedAccount = null;
        }
    }

    /// <summary>
    /// Callers must already hold _lock, since this reads and replaces the shared fields.
    /// </summary>
    private static void EnsureLoaded()
    {
        var account = GetAccount();
        if (_securityStrings is not null && string.Equals(_loadedAccount, account, StringComparison.Ordinal))
        {
            return;
        }

        _securityStrings = LoadFile(account);
        _loadedAccount = account;
    }

    private static List<string> LoadFile(string account)
    {
        try
        {
            var path = AppPaths.GetRecentSecuritiesPath(account);

            if (!File.Exists(path))
            {
                return new List<string>();
            }

            // A missing file, blank content, a null result or any exception all yield an empty
            // list; exceptions are also logged.
            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            return JsonHelper.DeserializeObjectByString<List<string>>(json) ?? new List<string>();
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "RecentSecuritiesManager.LoadFile", "");
            return new List<string>();
        }
    }

    private static void SaveFile()
    {
        try
        {
            string account;
            List<string> snapshot;
            lock (_lock)
            {
                // Uses the account the cached list belongs to, falling back to the current account
                // when the cache was reset.
                account = _loadedAccount ?? GetAccount();
                snapshot = _securityStrings is null
                    ? new List<string>()
                    : new List<string>(_securityStrings);
            }

            var path = AppPaths.GetRecentSecuritiesPath(account);
            var json = JsonHelper.SerializeObjectByModel(snapshot);
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "RecentSecuritiesManager.SaveFile", "");
        }
    }

    private static string GetAccount()
    {
        return CurrentUserStorageIdentity.Require(nameof(RecentSecuritiesManager));
    }
}

/*
 * Keeps one shared, in-memory copy of the current account's pinned-source list. It reads the list
 * from that account's JSON file the first time it is needed after the account key changes. Every
 * save writes the whole config back to that file. All public calls hold the static lock, and each
 * one first checks that the cached config belongs to the current account, so a user switch reloads
 * the list instead of reusing another user's pins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Util;

namespace GalvaRia.Widgets.FutureSecurityList;

/// <summary>
/// Persists pinned sources for futures security-list widgets per user account.
/// </summary>
public sealed class FutureSecurityListConfigManager
{
    /// <summary>
    /// Created lazily by Instance with double-checked locking; the same LockObject also serialises
    /// every config read and write.
    /// </summary>
    private static FutureSecurityListConfigManager? _instance;
    private static readonly object LockObject = new();
    private FutureSecurityListPersistentConfig? _config;
    private string? _loadedAccount;

    public static FutureSecurityListConfigManager Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (LockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new FutureSecurityListConfigManager();
                    }
                }
            }

            return _instance;
        }
    }

    /// <summary>
    /// Recomputed on each access, so it follows the current account key rather than the account the
    /// config was loaded for.
    /// </summary>
    private static string FilePath => AppPaths.GetFutureSecurityListPath(GetCurrentAccountKey());

    public IReadOnlyList<string> GetPinnedSources()
    {
        lock (LockObject)
        {
            EnsureConfigLoadedForCurrentUser();
            // Returns a copy so callers never touch the cached list outside the lock.
            return new List<string>(GetConfig().PinnedSources);
        }
    }

    public void SavePinnedSources(IEnumerable<string> pinnedSources)
    {
        lock (LockObject)
        {
            EnsureConfigLoadedForCurrentUser();
            var config = GetConfig();
            config.PinnedSources = new List<string>(pinnedSources);
            JsonHelper.SaveJsonFile(config, FilePath);
        }
    }

    private FutureSecurityListPersistentConfig GetConfig()
    {
        EnsureConfigLoadedForCurrentUser();
        return _config!;
    }

    private void EnsureConfigLoadedForCurrentUser()
    {
        var account = GetCurrentAccountKey();
        // The reload is skipped only when a config exists and was loaded for exactly this account,
        // compared ordinally.
        if (_config is not null && string.Equals(_loadedAccount, account, StringComparison.Ordinal))
            return;
        // A corrupt current-user file must not leave another user's pins in place.
        if (File.Exists(FilePath))
        {
            _config = JsonHelper.ReadJsonFileData<FutureSecurityListPersistentConfig>(FilePath, out var isValid);
            if (isValid && _config is not null)
            {
                _loadedAccount = account;
                return;
            }
        }

        // A missing or invalid file falls back to an empty config. It is still tagged with the
        // account, so the file is not reread on every call.
        _config = new FutureSecurityListPersistentConfig();
        _loadedAccount = account;
    }

    private static string GetCurrentAccountKey()
        => CurrentUserStorageIdentity.Require(nameof(FutureSecurityListConfigManager));
}

/*
 * Keeps per-account preference profiles, one TPreference per normalized scope id, in a single
 * versioned JSON file, and guards every read and write with one lock. Each public call first
 * checks that the in-memory file belongs to the current account identity, and reloads from the
 * path the options resolve when that identity changes; the fixed-path constructor skips this check
 * and loads once. Loaded and saved values pass through the options' normalize-and-clone delegate,
 * so the cache never shares instances with callers. A file newer than CurrentVersion, or a read
 * that throws, puts the store in a read-only state that blocks saves and copies until the account
 * changes.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Persistence;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.Persistence;

/// <summary>描述多作用域使用者偏好記憶體的功能身分與正規化行為。</summary>
public sealed class ScopedUserPreferenceStoreOptions<TPreference> where TPreference : class
{
    /// <summary>建立可依帳號切換配置檔的偏好記憶體選項。</summary>
    public ScopedUserPreferenceStoreOptions(
        string featureName,
        int currentVersion,
        string defaultScopeId,
        Func<string, string> resolveConfigFilePath,
        Func<TPreference, TPreference> normalizeAndClone,
        Func<TPreference, TPreference, bool> areEqual)
    {
        // Every argument is checked before any assignment, and featureName and defaultScopeId are
        // stored trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(featureName);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(currentVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultScopeId);
        ArgumentNullException.ThrowIfNull(resolveConfigFilePath);
        ArgumentNullException.ThrowIfNull(normalizeAndClone);
        ArgumentNullException.ThrowIfNull(areEqual);

        FeatureName = featureName.Trim();
        CurrentVersion = currentVersion;
        DefaultScopeId = defaultScopeId.Trim();
        ResolveConfigFilePath = resolveConfigFilePath;
        NormalizeAndClone = normalizeAndClone;
        AreEqual = areEqual;
    }

    /// <summary>偏好功能名稱，供錯誤記錄定位使用。</summary>
    public string FeatureName { get; }

    /// <summary>目前程式能安全解析的偏好檔版本。</summary>
    public int CurrentVersion { get; }

    /// <summary>缺少有效作用域時使用的預設作用域識別碼。</summary>
    public string DefaultScopeId { get; }

    /// <summary>依帳號識別碼解析偏好檔路徑的委派。</summary>
    public Func<string, string> ResolveConfigFilePath { get; }

    /// <summary>執行安全超集正規化並回傳副本的委派。</summary>
    public Func<TPreference, TPreference> NormalizeAndClone { get; }

    /// <summary>比較兩個已正規化偏好是否相同的委派。</summary>
    public Func<TPreference, TPreference, bool> AreEqual { get; }
}

/// <summary>提供具版本護欄、依帳號切換配置檔與來源複製能力的偏好記憶體。</summary>
public sealed class ScopedUserPreferenceStore<TPreference> : IScopedUserPreferenceStore<TPreference>
    where TPreference : class
{
    private readonly ScopedUserPreferenceStoreOptions<TPreference> _options;
    private readonly bool _useFixedConfigFilePath;
    private readonly object _syncRoot = new();
    private string _configFilePath = string.Empty;
    /// <summary>
    /// Compared ordinally with the resolved identity to decide whether _file must be reloaded.
    /// </summary>
    private string _loadedAccountKey = string.Empty;
    /// <summary>
    /// Set when the file on disk is newer than this code understands, or could not be read. All
    /// writes are then refused so the file on disk is not overwritten.
    /// </summary>
    private bool _isFutureVersionReadOnly;
    private ScopedPreferenceFile _file = new();

    /// <summary>建立目前使用者帳號對應的偏好記憶體。</summary>
    public ScopedUserPreferenceStore(ScopedUserPreferenceStoreOptions<TPreference> options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>建立固定配置檔路徑的偏好記憶體，供測試與明確注入使用情境保持同一正規化行為。</summary>
    public ScopedUserPreferenceStore(
        ScopedUserPreferenceStoreOptions<TPreference> options,
        string configFilePath)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentException.ThrowIfNullOrWhiteSpace(configFilePath);

        _useFixedConfigFilePath = true;
        _configFilePath = configFilePath;
        // This is only a placeholder: with a fixed path the account check is skipped, so this key
        // is never compared.
        _loadedAccountKey = _options.DefaultScopeId;
        // Loads at once, unlike the account-based constructor, which loads only when a call
        // resolves an identity different from the last one.
        _file = LoadFromFile();
    }

    /// <summary>讀取指定作用域的偏好。</summary>
    public TPreference? GetPreference(string scopeId)
    {
        lock (_syncRoot)
        {
            // Returns null when no account identity resolves, the same result as a missing scope.
            if (!EnsureLoadedForCurrentUserUnderLock())
            {
                return null;
            }

            string normalizedScopeId = NormalizeScopeId(scopeId);
            // A clone is returned so caller edits can't change the cached profile; a missing scope
            // gives null, and so does every scope after a future-version or failed load, because
            // the profiles are then empty.
            return _file.Profiles.TryGetValue(normalizedScopeId, out TPreference? preference)
                ? _options.NormalizeAndClone(preference)
                : null;
        }
    }

    /// <summary>保存已正規化的偏好，唯讀版本不會寫入。</summary>
    public void SavePreference(string scopeId, TPreference preference)
    {
        ArgumentNullException.ThrowIfNull(preference);

        lock (_syncRoot)
        {
            // Ignored silently when no account resolves or the store is read-only, so the file on
            // disk is left as it is.
            if (!EnsureLoadedForCurrentUserUnderLock() || _isFutureVersionReadOnly)
            {
                return;
            }

            string normalizedScopeId = NormalizeScopeId(scopeId);
            TPreference normalizedPreference = _options.NormalizeAndClone(preference);
            // Comparing the stored value with the normalized copy skips rewriting the file when
            // nothing would change.
            if (_file.Profiles.TryGetValue(normalizedScopeId, out TPreference? existing)
                && _options.AreEqual(existing, normalizedPreference))
            {
                return;
            }

            _file.Profiles[normalizedScopeId] = normalizedPreference;
            // The whole file is rewritten; if the write fails, the new value stays in memory only.
            SaveToFile();
        }
    }

    /// <summary>從明確來源作用域複製一次；目標已存在或來源無效時不會覆蓋或寫空檔。</summary>
    public bool CopyPreferenceIfMissing(string sourceScopeId, string targetScopeId)
    {
        lock (_syncRoot)
        {
            if (!EnsureLoadedForCurrentUserUnderLock() || _isFutureVersionReadOnly)
            {
                return false;
            }

            string normalizedSourceScopeId = NormalizeScopeId(sourceScopeId);
            string normalizedTargetScopeId = NormalizeScopeId(targetScopeId);
            // Returns false without writing when source and target normalize to the same id (two
            // blank ids both become the default), when the target already has a profile, or when
            // the source has none.
            if (string.Equals(normalizedSourceScopeId, normalizedTargetScopeId, StringComparison.Ordinal)
                || _file.Profiles.ContainsKey(normalizedTargetScopeId)
                || !_file.Profiles.TryGetValue(normalizedSourceScopeId, out TPreference? sourcePreference))
            {
                return false;
            }

            // The source is cloned so the two scopes never share one instance.
            _file.Profiles[normalizedTargetScopeId] = _options.NormalizeAndClone(sourcePreference);
            SaveToFile();
            return true;
        }
    }

    /// <summary>正規化作用域識別碼。</summary>
    public string NormalizeScopeId(string scopeId) => ScopedUserPreferenceScope.Normalize(scopeId, _options.DefaultScopeId);

    /// <summary>
    /// Makes _file match the current account and returns false only when no identity resolves,
    /// which every public method treats as 'do nothing'; it swaps _file and the path, so it runs
    /// inside the lock.
    /// </summary>
    private bool EnsureLoadedForCurrentUserUnderLock()
    {
        if (_useFixedConfigFilePath)
        {
            return true;
        }

        if (!CurrentUserStorageIdentity.TryResolve(out string accountIdentity))
        {
            return false;
        }

        if (string.Equals(_loadedAccountKey, accountIdentity, StringComparison.Ordinal))
        {
            return true;
        }

        _loadedAccountKey = accountIdentity;
        _configFilePath = _options.ResolveConfigFilePath(accountIdentity);
        // The flag is cleared before loading because LoadFromFile can only set it; without this,
        // one account's future-version file would keep the next account read-only.
        _isFutureVersionReadOnly = false;
        _file = LoadFromFile();
        return true;
    }

    /// <summary>
    /// Reads and normalizes the file at _configFilePath and doesn't let exceptions escape. A
    /// missing file gives an empty profile set at CurrentVersion. A file that doesn't parse also
    /// gives an empty set and logs an error. A thrown exception logs an error and also sets the
    /// read-only flag.
    /// </summary>
    private ScopedPreferenceFile LoadFromFile()
    {
        try
        {
            if (!File.Exists(_configFilePath))
            {
                return new ScopedPreferenceFile { Version = _options.CurrentVersion };
            }

            ScopedPreferenceFile? loaded = JsonHelper.ReadJsonFileData<ScopedPreferenceFile>(_configFilePath, out bool isLoaded);
            if (!isLoaded || loaded == null)
            {
                LogHelper.Quote.LogError($"[{_options.FeatureName}] Load failed: invalid preference file.");
                return new ScopedPreferenceFile { Version = _options.CurrentVersion };
            }

            // Example: with CurrentVersion 2, a file at version 3 is not read further; the
            // returned object keeps version 3 with no profiles, and the flag blocks every write.
            if (loaded.Version > _options.CurrentVersion)
            {
                _isFutureVersionReadOnly = true;
                LogHelper.Quote.LogError($"[{_options.FeatureName}] Load skipped: unsupported future preference version.");
                return new ScopedPreferenceFile { Version = loaded.Version };
            }

            // A file with no profiles yields an empty set instead of a null dictionary.
            loaded.Profiles ??= new Dictionary<string, TPreference>(StringComparer.Ordinal);
            Dictionary<string, TPreference> normalizedProfiles = new(StringComparer.Ordinal);
            // Keys are normalized again, so ids that differ only in GUID letter case or
            // surrounding spaces merge into one entry, and the one enumerated later wins; null
            // values are dropped.
            foreach ((string scopeId, TPreference? preference) in loaded.Profiles)
            {
                if (preference != null)
                {
                    normalizedProfiles[NormalizeScopeId(scopeId)] = _options.NormalizeAndClone(preference);
                }
            }

            // An older version is upgraded in memory only; the new version reaches disk on the
            // next save.
            loaded.Version = _options.CurrentVersion;
            loaded.Profiles = normalizedProfiles;
            return loaded;
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[{_options.FeatureName}] Load failed: {exception.GetType().Name}.");
            _isFutureVersionReadOnly = true;
            return new ScopedPreferenceFile { Version = _options.CurrentVersion };
        }
    }

    /// <summary>
    /// Stamps CurrentVersion and writes the whole file; errors are logged and swallowed, so callers
    /// get no sign of a failed write.
    /// </summary>
    private void SaveToFile()
    {
        try
        {
            _file.Version = _options.CurrentVersion;
            JsonHelper.SaveJsonFile(_file, _configFilePath);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[{_options.FeatureName}] Save failed: {exception.GetType().Name}.");
        }
    }

    /// <summary>
    /// Shape of the JSON on disk: a version number plus a map from scope id to preference, keyed
    /// ordinally.
    /// </summary>
    private sealed class ScopedPreferenceFile
    {
        public int Version { get; set; }

        public Dictionary<string, TPreference> Profiles { get; set; } = new(StringComparer.Ordinal);
    }
}

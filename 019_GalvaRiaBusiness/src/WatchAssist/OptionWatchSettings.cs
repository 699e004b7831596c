/*
 * Stores per-account thresholds for the option watch feature and keeps one cached copy for the
 * current account. OptionWatchSettingsManager guards all access with a single lock and reloads
 * from the account's JSON file whenever the account key differs from the one last loaded. It falls
 * back to defaults when the file is missing or cannot be read. Load and Save hand out or keep
 * clones, whereas Current returns the cached instance itself.
 */
using System;
using System.IO;
using System.Text.Json;
using GalvaRia.Logging;
using GalvaRia.Util;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;

namespace GalvaRia.Business.WatchAssist;

public sealed class OptionWatchSettings
{
    private const double DefaultHand = 50d;
    private const double DefaultMultiple = 5d;
    public const double RiseFallLeftLimit = 0.1d;
    public const double RiseFallRightLimit = 1d;
    private const double DefaultRiseFallLeft = 0.1d;
    private const double DefaultRiseFallRight = 1.1d;

    public double BigBuyHand { get; set; } = DefaultHand;

    public bool BigBuyUseHand { get; set; }

    public double BigBuyMultiple { get; set; } = DefaultMultiple;

    public double BigSellHand { get; set; } = DefaultHand;

    public bool BigSellUseHand { get; set; }

    public double BigSellMultiple { get; set; } = DefaultMultiple;

    public double RiseLeft { get; set; } = DefaultRiseFallLeft;

    public double RiseRight { get; set; } = DefaultRiseFallRight;

    public double FallLeft { get; set; } = DefaultRiseFallLeft;

    public double FallRight { get; set; } = DefaultRiseFallRight;

    public static OptionWatchSettings CreateDefault()
        => new();

    /// <summary>
    /// Every property is a double or a bool, so the shallow MemberwiseClone gives a fully
    /// independent copy.
    /// </summary>
    public OptionWatchSettings Clone()
        => (OptionWatchSettings)this.MemberwiseClone();
}

public static class OptionWatchSettingsManager
{
    private static readonly object SyncLock = new();
    private static OptionWatchSettings? _current;
    /// <summary>
    /// The account key the cached settings belong to; it is compared ordinally, so switching
    /// accounts forces a reload.
    /// </summary>
    private static string? _loadedAccountKey;

    /// <summary>
    /// Computed again on each access, so it always points at the current account's file.
    /// </summary>
    private static string FilePath => AppPaths.GetOptionWatchSettingsPath(GetCurrentAccountKey());

    public static OptionWatchSettings Current
    {
        get
        {
            lock (SyncLock)
            {
                var accountKey = GetCurrentAccountKey();
                // Example: after loading under key "a", a read under key "b" drops the cache and
                // loads the file for "b".
                if (_current == null || !string.Equals(_loadedAccountKey, accountKey, StringComparison.Ordinal))
                {
                    _current = LoadInternal();
                    _loadedAccountKey = accountKey;
                }

                // Returned without cloning: changes made to it alter the shared cache, but they
                // are not written to disk until Save is called.
                return _current;
            }
        }
    }

    public static OptionWatchSettings Load()
    {
        lock (SyncLock)
        {
            _current = LoadInternal();
            _loadedAccountKey = GetCurrentAccountKey();
            // Refreshes the cache from disk and returns a clone, so edits stay private until they
            // are saved.
            return _current.Clone();
        }
    }

    public static void Save(OptionWatchSettings settings)
    {
        lock (SyncLock)
        {
            try
            {
                JsonHelper.SaveJsonFile(settings, FilePath);
                // The cache is updated only after the file write succeeds; on failure the error is
                // logged and the previous cache stays in place.
                _current = settings.Clone();
                _loadedAccountKey = GetCurrentAccountKey();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[{nameof(OptionWatchSettingsManager)}] 保存设置失败: {ex}");
            }
        }
    }

    private static OptionWatchSettings LoadInternal()
    {
        if (!File.Exists(FilePath))
        {
            return OptionWatchSettings.CreateDefault();
        }

        try
        {
            var settings = JsonHelper.ReadJsonFileData<OptionWatchSettings>(FilePath, out var isSuccess);
            // A failed read and a null result both give defaults rather than an exception.
            return !isSuccess || settings == null
                ? OptionWatchSettings.CreateDefault()
                : settings;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(OptionWatchSettingsManager)}] 读取设置异常: {ex}");
            return OptionWatchSettings.CreateDefault();
        }
    }

    private static string GetCurrentAccountKey()
        => CurrentUserStorageIdentity.Require(nameof(OptionWatchSettingsManager));
}

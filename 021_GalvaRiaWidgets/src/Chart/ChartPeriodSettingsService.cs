/*
 * Keeps the chart's period settings per account in a JSON file: the order of period keys, which
 * keys are visible, and user-defined custom periods. Each public entry point takes _syncRoot,
 * calls EnsureLoadedForCurrentUserUnderLock to reload when the account key has changed, and
 * normalizes the settings against the default key lists and the custom periods. Writes replace
 * _file.Settings, persist through SaveToFile and raise SettingsChanged once the lock is released.
 * Load and save errors are logged and swallowed, and a failed load yields a file object with null
 * Settings that gets defaults on first read. Files below version 2 are upgraded by adding the tick
 * period.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Widgets.Chart;

public sealed class ChartPeriodSettingsService
{
    /// <summary>
    /// Built once and reused by the default, visible and conflict lists, so the ten-minute entry is
    /// the same key in all three.
    /// </summary>
    private static readonly string TenMinutePeriodKey = GalvaRia.Model.PeriodCodec.CreateCustomKey(GalvaRia.Model.PeriodTypes.Minute, 10);
    /// <summary>
    /// Used for both reading and writing, so enums round-trip as their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Canonical order. NormalizeSettings appends any of these missing from a stored order, so a
    /// key added here shows up at the end of existing users' lists.
    /// </summary>
    private static readonly string[] DefaultOrderedKeys =
    [
        GalvaRia.Model.Periods.trend.Key,
        GalvaRia.Model.Periods.tick.Key,
        GalvaRia.Model.Periods.five_sec.Key,
        GalvaRia.Model.Periods.ten_sec.Key,
        GalvaRia.Model.Periods.fifteen_sec.Key,
        GalvaRia.Model.Periods.thirty_sec.Key,
        GalvaRia.Model.Periods.one_min.Key,
        GalvaRia.Model.Periods.three_min.Key,
        GalvaRia.Model.Periods.five_min.Key,
        TenMinutePeriodKey,
        GalvaRia.Model.Periods.fifteen_min.Key,
        GalvaRia.Model.Periods.thirty_min.Key,
        GalvaRia.Model.Periods.sixty_min.Key,
        GalvaRia.Model.Periods.day.Key,
        GalvaRia.Model.Periods.week.Key,
        GalvaRia.Model.Periods.month.Key,
        GalvaRia.Model.Periods.season.Key,
        GalvaRia.Model.Periods.year.Key
    ];

    /// <summary>
    /// Visible set after a reset. IsAtDefault compares it as a set, so its order does not matter.
    /// </summary>
    private static readonly string[] DefaultVisibleKeys =
    [
        GalvaRia.Model.Periods.trend.Key,
        GalvaRia.Model.Periods.tick.Key,
        GalvaRia.Model.Periods.one_min.Key,
        GalvaRia.Model.Periods.five_min.Key,
        TenMinutePeriodKey,
        GalvaRia.Model.Periods.day.Key,
        GalvaRia.Model.Periods.week.Key,
        GalvaRia.Model.Periods.month.Key,
        GalvaRia.Model.Periods.season.Key,
        GalvaRia.Model.Periods.year.Key
    ];

    /// <summary>
    /// A custom period whose Key matches any of these, ignoring case, is rejected by
    /// ValidateCustomPeriod.
    /// </summary>
    private static readonly HashSet<string> SystemConflictKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        GalvaRia.Model.Periods.one_min.Key,
        GalvaRia.Model.Periods.three_min.Key,
        GalvaRia.Model.Periods.five_min.Key,
        TenMinutePeriodKey,
        GalvaRia.Model.Periods.fifteen_min.Key,
        GalvaRia.Model.Periods.thirty_min.Key,
        GalvaRia.Model.Periods.sixty_min.Key,
        GalvaRia.Model.PeriodCodec.CreateCustomKey(GalvaRia.Model.PeriodTypes.Day, 1),
        GalvaRia.Model.PeriodCodec.CreateCustomKey(GalvaRia.Model.PeriodTypes.Week, 1),
        GalvaRia.Model.PeriodCodec.CreateCustomKey(GalvaRia.Model.PeriodTypes.Year, 1),
        GalvaRia.Model.PeriodCodec.CreateCustomKey(GalvaRia.Model.PeriodTypes.Month, 1)
    };

    private const int CurrentVersion = 2;

    private readonly object _syncRoot = new();
    /// <summary>
    /// When true, the account check is skipped and the same file is used throughout.
    /// </summary>
    private readonly bool _useFixedConfigFilePath;
    private string _configFilePath = string.Empty;
    /// <summary>
    /// Empty until the first load, so the first call on the parameterless path always loads a file.
    /// </summary>
    private string _loadedAccountKey = string.Empty;
    private ChartPeriodSettingsFile _file = new();

    /// <summary>
    /// ValidateCustomPeriod enforces this only when a period is being added, not edited.
    /// </summary>
    public const int MaxCustomPeriodCount = 15;

    /// <summary>
    /// Raised after the lock is released, on the thread that made the change.
    /// </summary>
    internal event EventHandler<ChartPeriodSettingsChangedEventArgs>? SettingsChanged;

    /// <summary>
    /// Built with the parameterless constructor, so its file path follows whichever account is
    /// current.
    /// </summary>
    public static readonly ChartPeriodSettingsService Shared = new();

    public ChartPeriodSettingsService()
    {
    }

    /// <summary>
    /// Loads at once under the account key "global", and account changes never switch the file.
    /// </summary>
    public ChartPeriodSettingsService(string configFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configFilePath);
        _useFixedConfigFilePath = true;
        _configFilePath = configFilePath;
        _loadedAccountKey = "global";
        _file = LoadFromFile();
    }

    /// <summary>
    /// Normalizes the stored settings in place, creating defaults if absent, and returns a Clone of
    /// them.
    /// </summary>
    public ChartPeriodSettings GetSettings()
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            return GetOrCreateSettingsUnderLock().Clone();
        }
    }

    public void SaveSettings(ChartPeriodSettings settings)
    {
        SaveSettingsCore(settings, ChartPeriodSettingsChangedEventArgs.NoReplacement);
    }

    /// <summary>
    /// The two keys travel in the event args so listeners can move from the replaced period to its
    /// replacement.
    /// </summary>
    internal void SaveSettings(ChartPeriodSettings settings, string replacedPeriodKey, string replacementPeriodKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(replacedPeriodKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(replacementPeriodKey);
        SaveSettingsCore(settings, new ChartPeriodSettingsChangedEventArgs(replacedPeriodKey, replacementPeriodKey));
    }

    private void SaveSettingsCore(ChartPeriodSettings settings, ChartPeriodSettingsChangedEventArgs eventArgs)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            // NormalizeSettings reassigns properties, so it runs on a Clone and never on the
            // caller's instance.
            var normalized = settings.Clone();
            NormalizeSettings(normalized);
            _file.Settings = normalized;
            // SaveToFile logs and swallows failures, so the in-memory settings stay updated even
            // if the write failed.
            SaveToFile();
        }

        SettingsChanged?.Invoke(this, eventArgs);
    }

    /// <summary>
    /// Custom periods are kept and go after the defaults in the order, but they are not in the
    /// restored visible list.
    /// </summary>
    public ChartPeriodSettings ResetToDefault()
    {
        ChartPeriodSettings result;
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var defaultSettings = GetOrCreateSettingsUnderLock();
            defaultSettings.OrderedKeys = DefaultOrderedKeys
                .Concat(defaultSettings.CustomPeriods.Select(item => item.Key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            defaultSettings.VisibleKeys = DefaultVisibleKeys.ToList();
            NormalizeSettings(defaultSettings);
            _file.Settings = defaultSettings;
            SaveToFile();
            result = defaultSettings.Clone();
        }

        SettingsChanged?.Invoke(this, ChartPeriodSettingsChangedEventArgs.NoReplacement);
        return result;
    }

    /// <summary>
    /// Order must match exactly: the defaults followed by the custom keys in stored order.
    /// Visibility is compared as a set.
    /// </summary>
    public static bool IsAtDefault(ChartPeriodSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var defaultOrderedKeys = DefaultOrderedKeys
            .Concat(settings.CustomPeriods.Select(item => item.Key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!settings.OrderedKeys.SequenceEqual(defaultOrderedKeys, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // SetEquals ignores duplicates, so the count check is what rejects a visible list holding
        // extra repeated keys.
        return settings.VisibleKeys.Count == DefaultVisibleKeys.Length
            && settings.VisibleKeys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(DefaultVisibleKeys);
    }

    /// <summary>
    /// Returns null when valid, otherwise a message for the user. Checks run in order: unit, count
    /// range, system conflict, duplicate, limit.
    /// </summary>
    public string? ValidateCustomPeriod(ChartCustomPeriod period, IEnumerable<ChartCustomPeriod> existingPeriods, string? editingKey)
    {
        ArgumentNullException.ThrowIfNull(period);
        ArgumentNullException.ThrowIfNull(existingPeriods);

        if (!PeriodCodec.IsSupportedCustomType(period.Unit))
        {
            return "不支持的周期单位";
        }

        var maxCount = PeriodCodec.GetMaxCustomCount(period.Unit);
        if (period.Count < 1 || period.Count > maxCount)
        {
            return $"周期需是 1-{maxCount} 的整数";
        }

        var key = period.Key;
        if (SystemConflictKeys.Contains(key))
        {
            return "该周期为系统默认周期";
        }

        // Matches on unit and count and skips the entry whose key is editingKey, so saving an edit
        // unchanged is allowed.
        if (existingPeriods.Any(item => item.Unit == period.Unit && item.Count == period.Count && !string.Equals(item.Key, editingKey, StringComparison.OrdinalIgnoreCase)))
        {
            return "该周期已存在";
        }

        // Applies only when adding (blank editingKey). With 15 existing periods and no editingKey,
        // 15 >= 15 gives the limit message.
        if (existingPeriods.Count(item => !string.Equals(item.Key, editingKey, StringComparison.OrdinalIgnoreCase)) >= MaxCustomPeriodCount
            && string.IsNullOrWhiteSpace(editingKey))
        {
            return $"自定义周期最多支持 {MaxCustomPeriodCount} 个";
        }

        return null;
    }

    public static ChartCustomPeriod CreateCustomPeriod(GalvaRia.Model.PeriodTypes unit, int count)
    {
        return new ChartCustomPeriod
        {
            Unit = unit,
            Count = count
        };
    }

    public static GalvaRia.Model.Period ToPeriod(ChartCustomPeriod period)
    {
        ArgumentNullException.ThrowIfNull(period);
        return PeriodCodec.CreateCustomPeriod(period.Unit, period.Count, period.Name);
    }

    /// <summary>
    /// On failure, period is a fresh empty instance rather than null.
    /// </summary>
    public static bool TryCreateCustomPeriodFromKey(string key, out ChartCustomPeriod period)
    {
        period = new ChartCustomPeriod();
        if (!PeriodCodec.TryParseCustomKey(key, out var unit, out var count))
        {
            return false;
        }

        period = CreateCustomPeriod(unit, count);
        return true;
    }

    private static ChartPeriodSettings CreateDefaultSettings()
    {
        return new ChartPeriodSettings
        {
            OrderedKeys = DefaultOrderedKeys.ToList(),
            VisibleKeys = DefaultVisibleKeys.ToList(),
            CustomPeriods = []
        };
    }

    /// <summary>
    /// Only Unit and Count survive the rebuild. Invalid entries are dropped, and duplicate keys
    /// keep the first one.
    /// </summary>
    private static void NormalizeSettings(ChartPeriodSettings settings)
    {
        var normalizedCustomPeriods = settings.CustomPeriods
            .Where(item => PeriodCodec.IsValidCustomPeriod(item.Unit, item.Count))
            .Select(item => CreateCustomPeriod(item.Unit, item.Count))
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        settings.CustomPeriods = normalizedCustomPeriods.Values.ToList();

        var knownKeys = DefaultOrderedKeys
            .Concat(settings.CustomPeriods.Select(item => item.Key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var knownSet = knownKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keeps the known stored keys in their order, drops unknown ones, then appends missing
        // known keys. For example, stored [day, x, tick] with x unknown becomes day, tick, trend,
        // five_sec and the remaining defaults, then the custom keys.
        settings.OrderedKeys = settings.OrderedKeys
            .Where(knownSet.Contains)
            .Concat(knownKeys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Visible keys are only filtered here, so a newly appended key stays hidden.
        settings.VisibleKeys = settings.VisibleKeys
            .Where(knownSet.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Guarantees one visible period: if none remain, the first ordered key is shown.
        if (settings.VisibleKeys.Count == 0 && settings.OrderedKeys.Count > 0)
        {
            settings.VisibleKeys.Add(settings.OrderedKeys[0]);
        }
    }

    /// <summary>
    /// Normalizes on every read and changes the stored settings in place.
    /// </summary>
    private ChartPeriodSettings GetOrCreateSettingsUnderLock()
    {
        _file.Settings ??= CreateDefaultSettings();

        NormalizeSettings(_file.Settings);
        return _file.Settings;
    }

    /// <summary>
    /// Must be called under _syncRoot. On an account change the in-memory settings are discarded
    /// without saving, because every change has already been written.
    /// </summary>
    private void EnsureLoadedForCurrentUserUnderLock()
    {
        if (_useFixedConfigFilePath)
        {
            return;
        }

        var accountKey = GetCurrentAccountKey();
        if (string.Equals(_loadedAccountKey, accountKey, StringComparison.Ordinal))
        {
            return;
        }

        _loadedAccountKey = accountKey;
        _configFilePath = AppPaths.GetChartPeriodSettingsPath(accountKey);
        _file = LoadFromFile();
    }

    /// <summary>
    /// Falls back from Account to UserName, then to "default", so the key is never blank.
    /// </summary>
    private static string GetCurrentAccountKey()
    {
        var account = CurrentUser.Account;
        if (string.IsNullOrWhiteSpace(account))
        {
            account = CurrentUser.UserName;
        }

        return string.IsNullOrWhiteSpace(account) ? "default" : account;
    }

    /// <summary>
    /// A blank path, a missing file or unreadable JSON each return a new file object. An exception
    /// does the same after being logged.
    /// </summary>
    private ChartPeriodSettingsFile LoadFromFile()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_configFilePath) || !File.Exists(_configFilePath))
            {
                return new ChartPeriodSettingsFile();
            }

            if (!JsonHelper.TryReadJsonFileData<ChartPeriodSettingsFile>(_configFilePath, out var data, JsonOptions))
            {
                return new ChartPeriodSettingsFile();
            }

            var file = data ?? new ChartPeriodSettingsFile();
            UpgradeSettingsFile(file);
            return file;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ChartPeriodSettingsService] Load failed: {ex}");
            return new ChartPeriodSettingsFile();
        }
    }

    /// <summary>
    /// Inserts tick right after trend, or at the front if trend is absent, and makes tick visible
    /// when trend was. A file without Settings is left untouched.
    /// </summary>
    private static void UpgradeSettingsFile(ChartPeriodSettingsFile file)
    {
        if (file.Version >= 2 || file.Settings is null)
        {
            return;
        }

        var trendIndex = file.Settings.OrderedKeys.FindIndex(key =>
            string.Equals(key, GalvaRia.Model.Periods.trend.Key, StringComparison.OrdinalIgnoreCase));
        var insertIndex = trendIndex < 0 ? 0 : trendIndex + 1;
        if (!file.Settings.OrderedKeys.Contains(GalvaRia.Model.Periods.tick.Key, StringComparer.OrdinalIgnoreCase))
        {
            file.Settings.OrderedKeys.Insert(insertIndex, GalvaRia.Model.Periods.tick.Key);
        }

        if (file.Settings.VisibleKeys.Contains(GalvaRia.Model.Periods.trend.Key, StringComparer.OrdinalIgnoreCase)
            && !file.Settings.VisibleKeys.Contains(GalvaRia.Model.Periods.tick.Key, StringComparer.OrdinalIgnoreCase))
        {
            file.Settings.VisibleKeys.Add(GalvaRia.Model.Periods.tick.Key);
        }

        file.Version = 2;
    }

    private void SaveToFile()
    {
        try
        {
            // Every save stamps version 2, so a file that has been written is never upgraded
            // again.
            _file.Version = 2;
            JsonHelper.SaveJsonFile(_file, _configFilePath, JsonOptions);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ChartPeriodSettingsService] Save failed: {ex}");
        }
    }

    private sealed class ChartPeriodSettingsFile
    {
        public int Version { get; set; } = 2;
        public ChartPeriodSettings Settings { get; set; }
    }
}

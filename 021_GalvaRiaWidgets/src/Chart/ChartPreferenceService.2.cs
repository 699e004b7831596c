/*
 * Keeps chart preferences in one JSON document that is held in memory and written back to disk
 * after each change. The document holds trend and candle profiles per scope, combo period
 * selections, indicator layouts and parameter overrides, editor parameters and favourite drawing
 * tools. Every read or write takes _syncRoot and calls EnsureLoadedForCurrentUserUnderLock, which
 * in per-user mode swaps in the current account's file whenever that account changes. Profiles are
 * keyed "scope:kind", and indicator overrides inside a profile are keyed "period:indicator", where
 * "__all__" is the period that covers every period. SaveToFile replaces the file through a
 * temporary copy, and several indicator operations snapshot state first so they can restore it
 * when that save reports failure.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Implements IDrawingFavoritePreferenceStore, so favourite drawing tools share the same file, lock
/// and account switching as the chart profiles.
/// </summary>
public sealed class ChartPreferenceService : IDrawingFavoritePreferenceStore
{
    /// <summary>
    /// Stamped into the document on every save. Loading does not check it, so an older file is read
    /// with whatever fields it has and takes this number the next time it is written.
    /// </summary>
    private const int CurrentVersion = 3;
    /// <summary>
    /// Indented output; the same options go to both the deserializer and the serializer.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Built with the parameterless constructor, so it follows the current account rather than a
    /// fixed path.
    /// </summary>
    public static readonly ChartPreferenceService Shared = new();

    /// <summary>
    /// True only when an explicit path was given. Account checks are then skipped and the file is
    /// never switched.
    /// </summary>
    private readonly bool _useFixedConfigFilePath;
    /// <summary>
    /// Guards _file, _configFilePath and _loadedAccountKey. The load and save helpers are only
    /// called from inside this lock.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Empty in per-user mode until the first account load. SaveToFile writes a ".tmp" file beside
    /// this path.
    /// </summary>
    private string _configFilePath = string.Empty;
    /// <summary>
    /// Account whose document currently sits in _file. Each call compares it ordinally with the
    /// current account to decide whether to reload.
    /// </summary>
    private string _loadedAccountKey = string.Empty;
    /// <summary>
    /// Whole document in memory; replaced wholesale on load and mutated in place by the save
    /// methods.
    /// </summary>
    private ChartPreferenceFile _file = new();

    public ChartPreferenceService()
    {
    }

    /// <summary>
    /// Fixed-path mode reads the file at once. The account key gets DefaultScopeId only as a
    /// placeholder, because EnsureLoadedForCurrentUserUnderLock returns before comparing it in this
    /// mode.
    /// </summary>
    public ChartPreferenceService(string configFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configFilePath);
        _useFixedConfigFilePath = true;
        _configFilePath = configFilePath;
        _loadedAccountKey = DefaultScopeId;
        _file = LoadFromFile();
    }

    /// <summary>
    /// Scope used by every overload without a scopeId, and whenever a scope is null, empty or
    /// whitespace.
    /// </summary>
    public const string DefaultScopeId = "global";
    /// <summary>
    /// Raised after a favourites change is written. The interface event below forwards its
    /// subscriptions here, so both reach the same handlers.
    /// </summary>
    internal event EventHandler? DrawingFavoriteToolsChanged;

    event EventHandler IDrawingFavoritePreferenceStore.FavoritesChanged
    {
        add => DrawingFavoriteToolsChanged += value;
        remove => DrawingFavoriteToolsChanged -= value;
    }
    /// <summary>
    /// A null stored list means favourites were never saved, so a copy of the defaults is returned;
    /// a saved empty list comes back empty. Stored integers not defined in DrawingToolType are
    /// dropped and duplicates collapse in first-seen order. For example, stored [3, 3, 999] gives
    /// [3] when 3 is defined and 999 is not.
    /// </summary>
    internal IReadOnlyList<DrawingToolType> GetDrawingFavoriteTools(IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes)
    {
        ArgumentNullException.ThrowIfNull(defaultFavoriteToolTypes);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            if (_file.DrawingFavoriteToolTypes is null)
            {
                return defaultFavoriteToolTypes.ToArray();
            }

            return _file.DrawingFavoriteToolTypes
                .Where(value => Enum.IsDefined(typeof(DrawingToolType), value))
                .Select(value => (DrawingToolType)value)
                .Distinct()
                .ToArray();
        }
    }

    /// <summary>
    /// The account check happens before any load. In per-user mode with no resolvable account, a
    /// copy of the defaults comes back with false and no file is read.
    /// </summary>
    internal bool TryGetDrawingFavoriteTools(
        IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes,
        out IReadOnlyList<DrawingToolType> favoriteToolTypes)
    {
        ArgumentNullException.ThrowIfNull(defaultFavoriteToolTypes);

        if (!_useFixedConfigFilePath && !CurrentUserStorageIdentity.TryResolve(out _))
        {
            favoriteToolTypes = defaultFavoriteToolTypes.ToArray();
            return false;
        }

        favoriteToolTypes = GetDrawingFavoriteTools(defaultFavoriteToolTypes);
        return true;
    }

    /// <summary>
    /// Duplicates are removed before comparing, so [A, B, A] is stored as [A, B]. An unchanged list
    /// returns early with no write and no event. The first save, when the stored list is still
    /// null, always writes.
    /// </summary>
    internal void SaveDrawingFavoriteTools(IEnumerable<DrawingToolType> favoriteToolTypes)
    {
        ArgumentNullException.ThrowIfNull(favoriteToolTypes);

        var favoriteToolTypeValues = favoriteToolTypes
            .Distinct()
            .Select(toolType => (int)toolType)
            .ToList();

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();

            if (_file.DrawingFavoriteToolTypes is not null &&
                _file.DrawingFavoriteToolTypes.SequenceEqual(favoriteToolTypeValues))
            {
                return;
            }

            _file.DrawingFavoriteToolTypes = favoriteToolTypeValues;
            SaveToFile();
        }

        // Raised after the lock is released, whether or not SaveToFile reported success.
        DrawingFavoriteToolsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses the same account gate as TryGetDrawingFavoriteTools; false means nothing was saved and
    /// no event was raised.
    /// </summary>
    internal bool TrySaveDrawingFavoriteTools(IEnumerable<DrawingToolType> favoriteToolTypes)
    {
        if (!_useFixedConfigFilePath && !CurrentUserStorageIdentity.TryResolve(out _))
        {
            return false;
        }

        SaveDrawingFavoriteTools(favoriteToolTypes);
        return true;
    }

    /// <summary>
    /// The explicit interface members forward to the internal Try methods, so callers that only see
    /// the interface still get the account gate.
    /// </summary>
    bool IDrawingFavoritePreferenceStore.TryRead(
        IReadOnlyList<DrawingToolType> defaultFavoriteToolTypes,
        out IReadOnlyList<DrawingToolType> favoriteToolTypes)
        => TryGetDrawingFavoriteTools(defaultFavoriteToolTypes, out favoriteToolTypes);

    bool IDrawingFavoritePreferenceStore.TryWrite(IEnumerable<DrawingToolType> favoriteToolTypes)
        => TrySaveDrawingFavoriteTools(favoriteToolTypes);
    /// <summary>
    /// Overloads without a scopeId act on DefaultScopeId.
    /// </summary>
    public ChartDisplayPreference GetPreference(ChartPreferenceKind kind)
    {
        return GetPreference(DefaultScopeId, kind);
    }

    /// <summary>
    /// A missing profile is created and stored in _file but not saved; it reaches disk with the
    /// next write of any kind. The caller gets a clone, so editing it leaves the cached profile
    /// alone, and changes must go through the Save methods.
    /// </summary>
    public ChartDisplayPreference GetPreference(string scopeId, ChartPreferenceKind kind)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var profileKey = GetProfileKey(scopeId, kind);
            if (!_file.Profiles.TryGetValue(profileKey, out var preference))
            {
                preference = new ChartDisplayPreference();
                _file.Profiles[profileKey] = preference;
            }

            return preference.Clone();
        }
    }

    public void SaveTrendVisibleDayCount(int visibleDayCount)
    {
        SaveTrendVisibleDayCount(DefaultScopeId, visibleDayCount);
    }

    /// <summary>
    /// The count is clamped to 1..10, so 0 is stored as 1 and 25 as 10. Always writes, even when
    /// the value is unchanged.
    /// </summary>
    public void SaveTrendVisibleDayCount(string scopeId, int visibleDayCount)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, ChartPreferenceKind.Trend);
            preference.VisibleTrendDayCount = Math.Clamp(visibleDayCount, 1, 10);
            SaveToFile();
        }
    }

    /// <summary>
    /// The int overloads widen to double and share one path; despite its name, the stored value is
    /// a double zoom level.
    /// </summary>
    public void SaveCandleZoomIndex(int zoomIndex)
    {
        SaveCandleZoomIndex(DefaultScopeId, zoomIndex);
    }

    public void SaveCandleZoomIndex(double zoomLevel)
    {
        SaveCandleZoomIndex(DefaultScopeId, zoomLevel);
    }

    public void SaveCandleZoomIndex(string scopeId, int zoomIndex)
    {
        SaveCandleZoomIndex(scopeId, (double)zoomIndex);
    }

    /// <summary>
    /// A negative level is stored as 0, so -1.5 becomes 0 while 2.5 stays 2.5.
    /// </summary>
    public void SaveCandleZoomIndex(string scopeId, double zoomLevel)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, ChartPreferenceKind.Candle);
            preference.CandleZoomIndex = Math.Max(0, zoomLevel);
            SaveToFile();
        }
    }

    public void SaveCandleViewState(string scopeId, int zoomIndex, int firstVisibleInverseIndex)
    {
        SaveCandleViewState(scopeId, (double)zoomIndex, firstVisibleInverseIndex);
    }

    /// <summary>
    /// Writes zoom and scroll position together in one save.
    /// </summary>
    public void SaveCandleViewState(string scopeId, double zoomLevel, int firstVisibleInverseIndex)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, ChartPreferenceKind.Candle);
            preference.CandleZoomIndex = Math.Max(0, zoomLevel);
            // A negative index falls back to ChartHelpers.DefaultFirstKLineIndex; 0 and above are
            // kept as given.
            preference.CandleFirstVisibleInverseIndex = firstVisibleInverseIndex < 0
                ? ChartHelpers.DefaultFirstKLineIndex
                : firstVisibleInverseIndex;
            SaveToFile();
        }
    }

    /// <summary>
    /// The scope is normalized the same way as on save, so null, blank and "global" all read one
    /// entry. Returns null when nothing was stored.
    /// </summary>
    public string? GetComboSelectedPeriodKey(string scopeId)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var normalizedScopeId = NormalizeScopeId(scopeId);
            return _file.ComboSelectedPeriodKeys.TryGetValue(normalizedScopeId, out var periodKey)
                ? periodKey
                : null;
        }
    }

    /// <summary>
    /// A null or blank key deletes the scope's entry instead of storing it. Other values are
    /// trimmed, so " 1h " is stored as "1h". Saves even when nothing changed.
    /// </summary>
    public void SaveComboSelectedPeriodKey(string scopeId, string? periodKey)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var normalizedScopeId = NormalizeScopeId(scopeId);
            if (string.IsNullOrWhiteSpace(periodKey))
            {
                _file.ComboSelectedPeriodKeys.Remove(normalizedScopeId);
            }
            else
            {
                _file.ComboSelectedPeriodKeys[normalizedScopeId] = periodKey.Trim();
            }

            SaveToFile();
        }
    }

    /// <summary>
    /// Fills the target scope from the source without overwriting anything. Each profile kind, and
    /// the period selection, is copied only when the target lacks it and the source has it. Returns
    /// false without writing when both scopes normalize to the same id (null and "global", for
    /// example) or nothing was copied.
    /// </summary>
    public bool CopyScopeIfMissing(string sourceScopeId, string targetScopeId)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var sourceKey = NormalizeScopeId(sourceScopeId);
            var targetKey = NormalizeScopeId(targetScopeId);
            if (string.Equals(sourceKey, targetKey, StringComparison.Ordinal))
            {
                return false;
            }

            var changed = false;
            foreach (var kind in Enum.GetValues<ChartPreferenceKind>())
            {
                var sourceProfileKey = GetProfileKey(sourceKey, kind);
                var targetProfileKey = GetProfileKey(targetKey, kind);
                if (_file.Profiles.ContainsKey(targetProfileKey) ||
                    !_file.Profiles.TryGetValue(sourceProfileKey, out var sourcePreference))
                {
                    continue;
                }

                // Cloned so that later edits to one scope do not show through the other.
                _file.Profiles[targetProfileKey] = sourcePreference.Clone();
                changed = true;
            }

            if (!_file.ComboSelectedPeriodKeys.ContainsKey(targetKey) &&
                _file.ComboSelectedPeriodKeys.TryGetValue(sourceKey, out var sourcePeriodKey))
            {
                _file.ComboSelectedPeriodKeys[targetKey] = sourcePeriodKey;
                changed = true;
            }

            if (changed)
            {
                SaveToFile();
            }

            return changed;
        }
    }

    public void SaveIndicatorLayout(
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorIds,
        IEnumerable<string> viceIndicatorIds)
    {
        SaveIndicatorLayout(DefaultScopeId, kind, mainIndicatorIds, viceIndicatorIds);
    }

    /// <summary>
    /// Replaces both active lists after dropping blank ids and duplicates. Sets
    /// HasSavedIndicatorLayout even when both lists end up empty.
    /// </summary>
    public void SaveIndicatorLayout(
        string scopeId,
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorIds,
        IEnumerable<string> viceIndicatorIds)
    {
        ArgumentNullException.ThrowIfNull(mainIndicatorIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorIds);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            preference.ActiveMainIndicatorIds = NormalizeIndicatorIds(mainIndicatorIds);
            preference.ActiveViceIndicatorIds = NormalizeIndicatorIds(viceIndicatorIds);
            preference.HasSavedIndicatorLayout = true;
            SaveToFile();
        }
    }

    /// <summary>
    /// Writes only the two order lists; the active lists and HasSavedIndicatorLayout stay as they
    /// are.
    /// </summary>
    public void SaveIndicatorOrder(
        string scopeId,
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorOrderIds,
        IEnumerable<string> viceIndicatorOrderIds)
    {
        ArgumentNullException.ThrowIfNull(mainIndicatorOrderIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorOrderIds);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            preference.MainIndicatorOrderIds = NormalizeIndicatorIds(mainIndicatorOrderIds);
            preference.ViceIndicatorOrderIds = NormalizeIndicatorIds(viceIndicatorOrderIds);
            SaveToFile();
        }
    }

    /// <summary>
    /// Does the layout and order writes under one lock and one save, so a reader never sees one
    /// part of this call without the other.
    /// </summary>
    public void SaveIndicatorLayoutAndOrder(
        string scopeId,
        ChartPreferenceKind kind,
        IEnumerable<string> mainIndicatorIds,
        IEnumerable<string> viceIndicatorIds,
        IEnumerable<string> mainIndicatorOrderIds,
        IEnumerable<string> viceIndicatorOrderIds)
    {
        ArgumentNullException.ThrowIfNull(mainIndicatorIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorIds);
        ArgumentNullException.ThrowIfNull(mainIndicatorOrderIds);
        ArgumentNullException.ThrowIfNull(viceIndicatorOrderIds);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            preference.ActiveMainIndicatorIds = NormalizeIndicatorIds(mainIndicatorIds);
            preference.ActiveViceIndicatorIds = NormalizeIndicatorIds(viceIndicatorIds);
            preference.MainIndicatorOrderIds = NormalizeIndicatorIds(mainIndicatorOrderIds);
            preference.ViceIndicatorOrderIds = NormalizeIndicatorIds(viceIndicatorOrderIds);
            preference.HasSavedIndicatorLayout = true;
            SaveToFile();
        }
    }

    public IndicatorParamOverride? GetIndicatorOverride(ChartPreferenceKind kind, string periodKey, string indicatorId)
    {
        return GetIndicatorOverride(DefaultScopeId, kind, periodKey, indicatorId);
    }

    /// <summary>
    /// Reads only the exact period entry, with no fallback to the "__all__" entry, and returns a
    /// copy. Like GetPreference, it creates an empty profile in memory when none exists.
    /// </summary>
    public IndicatorParamOverride? GetIndicatorOverride(string scopeId, ChartPreferenceKind kind, string periodKey, string indicatorId)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            // Override keys are "period:indicator", for example "1d:MA".
            var overrideKey = $"{periodKey}:{indicatorId}";
            return preference.IndicatorOverrides.TryGetValue(overrideKey, out var value)
                ? new IndicatorParamOverride
                {
                    ParamsJson = value.ParamsJson,
                    LineStylesJson = value.LineStylesJson,
                    ExtraYLines = value.ExtraYLines
                }
                : null;
        }
    }

    /// <summary>
    /// Resolves each field separately. ParamsJson and LineStylesJson come from the period entry
    /// when HasIndicatorOverrideValue accepts it, otherwise from the "__all__" entry, otherwise
    /// empty. ExtraYLines takes the period text whenever it is non-null, even if empty. For
    /// example, period params "null" with all-periods params "[5]" yields "[5]". Returns null when
    /// no field is left with a value.
    /// </summary>
    public IndicatorParamOverride? GetEffectiveIndicatorOverride(
        string scopeId,
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            preference.IndicatorOverrides.TryGetValue($"{periodKey}:{indicatorId}", out var periodValue);
            preference.IndicatorOverrides.TryGetValue($"__all__:{indicatorId}", out var globalValue);
            var paramsJson = SelectIndicatorPeriodValue(periodValue?.ParamsJson, globalValue?.ParamsJson);
            var lineStylesJson = SelectIndicatorPeriodValue(periodValue?.LineStylesJson, globalValue?.LineStylesJson);
            var extraYLines = SelectIndicatorPeriodText(
                periodValue?.ExtraYLines,
                globalValue?.ExtraYLines);

            return string.IsNullOrEmpty(paramsJson) &&
                   string.IsNullOrEmpty(lineStylesJson) &&
                   extraYLines is null
                ? null
                : new IndicatorParamOverride
                {
                    ParamsJson = paramsJson,
                    LineStylesJson = lineStylesJson,
                    ExtraYLines = extraYLines
                };
        }
    }

    /// <summary>
    /// Order is the period value, then the all-periods value, then an empty string; never null.
    /// </summary>
    private static string SelectIndicatorPeriodValue(string? periodJson, string? allPeriodsJson)
        => HasIndicatorOverrideValue(periodJson)
            ? periodJson!
            : HasIndicatorOverrideValue(allPeriodsJson) ? allPeriodsJson! : string.Empty;

    /// <summary>
    /// Blank text, and the literal "null" in any case after trimming, count as no value. Other text
    /// goes to JsonHelper.ParseArray: a result with zero items counts as no value, while a null
    /// result still counts as a value.
    /// </summary>
    private static bool HasIndicatorOverrideValue(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        var value = json.Trim();
        if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var array = JsonHelper.ParseArray(value);
        return array is null || array.Count > 0;
    }

    /// <summary>
    /// Unlike the JSON fields, an empty string here is a real value and wins over the all-periods
    /// text.
    /// </summary>
    private static string? SelectIndicatorPeriodText(string? periodText, string? allPeriodsText)
        => periodText ?? allPeriodsText;

    public void SaveIndicatorOverride(
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId,
        string? paramsJson,
        string? lineStylesJson,
        string? extraYLines = null)
    {
        SaveIndicatorOverride(DefaultScopeId, kind, periodKey, indicatorId, paramsJson, lineStylesJson, extraYLines);
    }

    /// <summary>
    /// The entry is replaced with a new object; when extraYLines is null, it keeps the previous
    /// entry's ExtraYLines instead of clearing it.
    /// </summary>
    public void SaveIndicatorOverride(
        string scopeId,
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId,
        string? paramsJson,
        string? lineStylesJson,
        string? extraYLines = null)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            // IndicatorEditorParams is overwritten when this period had no entry or its ParamsJson
            // differs ordinally from the new params.
            if (!preference.IndicatorOverrides.TryGetValue($"{periodKey}:{indicatorId}", out var currentOverride) ||
                !string.Equals(currentOverride.ParamsJson, paramsJson, StringComparison.Ordinal))
            {
                _file.IndicatorEditorParams[indicatorId] = paramsJson;
            }
            preference.IndicatorOverrides[$"{periodKey}:{indicatorId}"] = new IndicatorParamOverride
            {
                ParamsJson = paramsJson,
                LineStylesJson = lineStylesJson,
                ExtraYLines = extraYLines ?? currentOverride?.ExtraYLines
            };
            SaveToFile();
        }
    }

    /// <summary>
    /// A call with applyToAllPeriods, or with "__all__" as the period key, goes to
    /// SaveIndicatorOverrideAllPeriods. Otherwise the new params are compared with the effective
    /// value (this period's, else the all-periods one). Re-saving params inherited from "__all__"
    /// therefore leaves IndicatorEditorParams alone. Returns the save result.
    /// </summary>
    public bool SaveIndicatorSetting(
        string scopeId,
        ChartPreferenceKind kind,
        string periodKey,
        string indicatorId,
        string? paramsJson,
        string? lineStylesJson,
        bool applyToAllPeriods,
        string? extraYLines = null)
    {
        if (applyToAllPeriods || periodKey == "__all__")
        {
            return SaveIndicatorOverrideAllPeriods(scopeId, kind, indicatorId, paramsJson, lineStylesJson, extraYLines);
        }

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            var globalKey = $"__all__:{indicatorId}";
            preference.IndicatorOverrides.TryGetValue(globalKey, out var globalValue);
            preference.IndicatorOverrides.TryGetValue($"{periodKey}:{indicatorId}", out var currentValue);
            if (!string.Equals(
                    SelectIndicatorPeriodValue(currentValue?.ParamsJson, globalValue?.ParamsJson),
                    paramsJson,
                    StringComparison.Ordinal))
            {
                _file.IndicatorEditorParams[indicatorId] = paramsJson;
            }

            // A null extraYLines inherits from the period entry, then from the all-periods entry.
            // The copied text stays with this period even if the all-periods entry changes later.
            preference.IndicatorOverrides[$"{periodKey}:{indicatorId}"] = new IndicatorParamOverride
            {
                ParamsJson = paramsJson,
                LineStylesJson = lineStylesJson,
                ExtraYLines = extraYLines ?? currentValue?.ExtraYLines ?? globalValue?.ExtraYLines
            };
            return SaveToFile();
        }
    }

    public bool SaveIndicatorOverrideAllPeriods(
        ChartPreferenceKind kind,
        string indicatorId,
        string? paramsJson,
        string? lineStylesJson,
        string? extraYLines = null)
    {
        return SaveIndicatorOverrideAllPeriods(DefaultScopeId, kind, indicatorId, paramsJson, lineStylesJson, extraYLines);
    }

    /// <summary>
    /// Stores the "__all__" entry, always records the params in IndicatorEditorParams, then deletes
    /// the indicator's per-period entries so they no longer shadow it. For "MA", keys "1d:MA",
    /// "1h:MA", "__all__:MA" and "1d:EMA" end as "__all__:MA" and "1d:EMA".
    /// </summary>
    public bool SaveIndicatorOverrideAllPeriods(
        string scopeId,
        ChartPreferenceKind kind,
        string indicatorId,
        string? paramsJson,
        string? lineStylesJson,
        string? extraYLines = null)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var preference = GetOrCreatePreference(scopeId, kind);
            var globalKey = $"__all__:{indicatorId}";
            _file.IndicatorEditorParams[indicatorId] = paramsJson;
            preference.IndicatorOverrides[globalKey] = new IndicatorParamOverride
            {
                ParamsJson = paramsJson,
                LineStylesJson = lineStylesJson,
                ExtraYLines = extraYLines
            };

            var exactSuffix = $":{indicatorId}";
            // Keys starting with "__all__" are skipped, and the length check requires a non-empty
            // period before the colon. The key list is materialized first because entries are
            // removed inside the loop.
            foreach (var key in preference.IndicatorOverrides.Keys.Where(k =>
                         !k.StartsWith("__all__", StringComparison.Ordinal) &&
                         k.EndsWith(exactSuffix, StringComparison.Ordinal) &&
                         k.Length > exactSuffix.Length).ToList())
            {
                preference.IndicatorOverrides.Remove(key);
            }

            return SaveToFile();
        }
    }

    /// <summary>
    /// Applies one line-style string to this indicator's entries in every profile and scope,
    /// "__all__" entries included, since any key ending in ":id" with something before it matches.
    /// Values are edited in place, and the file is written only if at least one changed.
    /// </summary>
    internal void ReplaceIndicatorLineStyles(string indicatorId, string lineStylesJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indicatorId);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var suffix = $":{indicatorId}";
            var changed = false;
            foreach (var preference in _file.Profiles.Values)
            {
                foreach (var pair in preference.IndicatorOverrides)
                {
                    if (!pair.Key.EndsWith(suffix, StringComparison.Ordinal) ||
                        pair.Key.Length <= suffix.Length ||
                        string.Equals(pair.Value.LineStylesJson, lineStylesJson, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    pair.Value.LineStylesJson = lineStylesJson;
                    changed = true;
                }
            }

            if (changed)
            {
                SaveToFile();
            }
        }
    }

    /// <summary>
    /// Renames an indicator id across all profiles: the four id lists, the override keys and the
    /// editor params entry. Both ids are trimmed, and identical ids return false at once. Profile
    /// clones and a copy of the editor params are taken first; if the save fails they are restored
    /// and the method returns false.
    /// </summary>
    internal bool MigrateIndicatorId(string previousIndicatorId, string canonicalIndicatorId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(previousIndicatorId);
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalIndicatorId);

        var previousId = previousIndicatorId.Trim();
        var canonicalId = canonicalIndicatorId.Trim();
        if (string.Equals(previousId, canonicalId, StringComparison.Ordinal))
        {
            return false;
        }

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var originalProfiles = _file.Profiles.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
            var originalParams = new Dictionary<string, string?>(
                _file.IndicatorEditorParams,
                StringComparer.Ordinal);
            var changed = false;

            foreach (var preference in _file.Profiles.Values)
            {
                changed |= TryMigrateIndicatorIdList(
                    preference.ActiveMainIndicatorIds,
                    previousId,
                    canonicalId);
                changed |= TryMigrateIndicatorIdList(
                    preference.ActiveViceIndicatorIds,
                    previousId,
                    canonicalId);
                changed |= TryMigrateIndicatorIdList(
                    preference.MainIndicatorOrderIds,
                    previousId,
                    canonicalId);
                changed |= TryMigrateIndicatorIdList(
                    preference.ViceIndicatorOrderIds,
                    previousId,
                    canonicalId);

                // A key such as "1d:OLD" becomes "1d:NEW". When the new key already exists, its
                // entry is kept and the old one is dropped. Keys are copied first because entries
                // are removed inside the loop.
                foreach (var key in preference.IndicatorOverrides.Keys
                             .Where(key => key.EndsWith(":" + previousId, StringComparison.Ordinal))
                             .ToArray())
                {
                    var targetKey = key[..^previousId.Length] + canonicalId;
                    if (!preference.IndicatorOverrides.ContainsKey(targetKey))
                    {
                        preference.IndicatorOverrides[targetKey] =
                            preference.IndicatorOverrides[key];
                    }

                    preference.IndicatorOverrides.Remove(key);
                    changed = true;
                }
            }

            // Editor params move only when the canonical id has none of its own; the previous
            // entry is removed either way.
            if (_file.IndicatorEditorParams.Remove(previousId, out var previousEditorParams))
            {
                if (!_file.IndicatorEditorParams.ContainsKey(canonicalId))
                {
                    _file.IndicatorEditorParams[canonicalId] = previousEditorParams;
                }

                changed = true;
            }

            // With no change the write is skipped and false is returned; otherwise the save result
            // decides between keeping the edits and rolling back.
            if (!changed || SaveToFile())
            {
                return changed;
            }

            _file.Profiles = originalProfiles;
            _file.IndicatorEditorParams = originalParams;
            return false;
        }
    }

    /// <summary>
    /// Returns null without loading when, in per-user mode, no account resolves, and also when the
    /// indicator has no entry.
    /// </summary>
    internal string? GetIndicatorEditorParams(string indicatorId)
    {
        lock (_syncRoot)
        {
            if (!_useFixedConfigFilePath && !CurrentUserStorageIdentity.TryResolve(out _))
            {
                return null;
            }

            EnsureLoadedForCurrentUserUnderLock();
            return _file.IndicatorEditorParams.GetValueOrDefault(indicatorId);
        }
    }


    /// <summary>
    /// A blank id is refused with false. An unchanged value returns true with no write, and a blank
    /// value removes the entry. If the save fails, the previous value is put back, or the entry
    /// removed when there was none, and false is returned.
    /// </summary>
    internal bool SaveIndicatorEditorParams(string indicatorId, string? paramsJson)
    {
        if (string.IsNullOrWhiteSpace(indicatorId))
        {
            return false;
        }

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var previousValue = _file.IndicatorEditorParams.GetValueOrDefault(indicatorId);
            if (string.Equals(previousValue, paramsJson, StringComparison.Ordinal))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(paramsJson))
            {
                _file.IndicatorEditorParams.Remove(indicatorId);
            }
            else
            {
                _file.IndicatorEditorParams[indicatorId] = paramsJson;
            }

            if (SaveToFile())
            {
                return true;
            }

            if (previousValue is null)
            {
                _file.IndicatorEditorParams.Remove(indicatorId);
            }
            else
            {
                _file.IndicatorEditorParams[indicatorId] = previousValue;
            }
            return false;
        }
    }

    /// <summary>
    /// Uses the same account gate as GetIndicatorEditorParams. True when any profile has a key
    /// ending in ":id" with a period before it, "__all__" included.
    /// </summary>
    internal bool HasIndicatorOverrides(string indicatorId)
    {
        lock (_syncRoot)
        {
            if (!_useFixedConfigFilePath && !CurrentUserStorageIdentity.TryResolve(out _))
            {
                return false;
            }

            EnsureLoadedForCurrentUserUnderLock();
            var suffix = $":{indicatorId}";
            return _file.Profiles.Values.Any(profile => profile.IndicatorOverrides.Keys.Any(key =>
                key.Length > suffix.Length && key.EndsWith(suffix, StringComparison.Ordinal)));
        }
    }

    /// <summary>
    /// Deletes every override entry for the indicator in every profile, plus its editor params, and
    /// writes even when nothing was found. On a failed save, the profile clones are restored and
    /// the editor params entry is put back if it held a non-null value.
    /// </summary>
    internal bool RemoveIndicatorOverrides(string indicatorId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indicatorId);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var suffix = $":{indicatorId}";
            var originalProfiles = _file.Profiles.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
            var originalParams =
                _file.IndicatorEditorParams.GetValueOrDefault(indicatorId);
            foreach (var profile in _file.Profiles.Values)
            {
                foreach (var key in profile.IndicatorOverrides.Keys
                             .Where(key => key.Length > suffix.Length &&
                                           key.EndsWith(suffix, StringComparison.Ordinal))
                             .ToArray())
                {
                    profile.IndicatorOverrides.Remove(key);
                }
            }

            // Removing an absent key is harmless here; the save below runs regardless.
            _file.IndicatorEditorParams.Remove(indicatorId);
            if (SaveToFile())
            {
                return true;
            }

            _file.Profiles = originalProfiles;
            if (originalParams is not null)
            {
                _file.IndicatorEditorParams[indicatorId] = originalParams;
            }
            return false;
        }
    }

    /// <summary>
    /// Clears only the parameter part: each matching entry gets an empty ParamsJson. An entry then
    /// left with no line-style value and a null ExtraYLines is removed. Returns true without
    /// writing when nothing changed; on a failed save, restores both snapshots and returns false.
    /// </summary>
    internal bool RemoveIndicatorParameterOverrides(string indicatorId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(indicatorId);

        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            var suffix = $":{indicatorId}";
            var originalProfiles = _file.Profiles.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Clone(),
                StringComparer.Ordinal);
            var originalParams = new Dictionary<string, string?>(
                _file.IndicatorEditorParams,
                StringComparer.Ordinal);
            var changed = false;
            foreach (var profile in _file.Profiles.Values)
            {
                foreach (var key in profile.IndicatorOverrides.Keys
                             .Where(key => key.Length > suffix.Length &&
                                           key.EndsWith(suffix, StringComparison.Ordinal))
                             .ToArray())
                {
                    var value = profile.IndicatorOverrides[key];
                    if (!string.IsNullOrEmpty(value.ParamsJson))
                    {
                        value.ParamsJson = string.Empty;
                        changed = true;
                    }

                    // This check runs even when ParamsJson was already empty, so entries that were
                    // already bare are removed too.
                    if (string.IsNullOrEmpty(value.ParamsJson) &&
                        !HasIndicatorOverrideValue(value.LineStylesJson) &&
                        value.ExtraYLines is null)
                    {
                        profile.IndicatorOverrides.Remove(key);
                        changed = true;
                    }
                }
            }

            // Removing the editor params alone counts as a change.
            changed |= _file.IndicatorEditorParams.Remove(indicatorId);
            if (!changed)
            {
                return true;
            }

            if (SaveToFile())
            {
                return true;
            }

            _file.Profiles = originalProfiles;
            _file.IndicatorEditorParams = originalParams;
            return false;
        }
    }


    /// <summary>
    /// Compare-and-remove: the entry is deleted only while it still equals expectedParams
    /// ordinally, so a value stored since the caller read it survives. A null expectedParams also
    /// matches a stored null.
    /// </summary>
    internal void ClearIndicatorEditorParams(string indicatorId, string? expectedParams)
    {
        lock (_syncRoot)
        {
            EnsureLoadedForCurrentUserUnderLock();
            if (_file.IndicatorEditorParams.TryGetValue(indicatorId, out var currentValue) &&
                string.Equals(currentValue, expectedParams, StringComparison.Ordinal))
            {
                _file.IndicatorEditorParams.Remove(indicatorId);
                SaveToFile();
            }
        }
    }


    /// <summary>
    /// Drops null or blank ids and later duplicates, keeping first-seen order without trimming.
    /// ["MA", "", "MA", "BOLL"] gives ["MA", "BOLL"].
    /// </summary>
    private static List<string> NormalizeIndicatorIds(IEnumerable<string> indicatorIds)
    {
        return indicatorIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Rewrites the list in place rather than replacing it, because the lists passed in belong to
    /// the profile. Returns whether the contents differ ordinally from the migrated sequence.
    /// </summary>
    private static bool TryMigrateIndicatorIdList(
        List<string> indicatorIds,
        string previousIndicatorId,
        string canonicalIndicatorId)
    {
        var migratedIds = IndicatorRuntimeRefreshPolicy.MigrateOrderedIds(
            indicatorIds,
            previousIndicatorId,
            canonicalIndicatorId);
        if (indicatorIds.SequenceEqual(migratedIds, StringComparer.Ordinal))
        {
            return false;
        }

        indicatorIds.Clear();
        indicatorIds.AddRange(migratedIds);
        return true;
    }

    /// <summary>
    /// Unlike GetPreference, this returns the cached instance itself, for edits made while the
    /// caller holds the lock.
    /// </summary>
    private ChartDisplayPreference GetOrCreatePreference(string scopeId, ChartPreferenceKind kind)
    {
        var profileKey = GetProfileKey(scopeId, kind);
        if (!_file.Profiles.TryGetValue(profileKey, out var preference))
        {
            preference = new ChartDisplayPreference();
            _file.Profiles[profileKey] = preference;
        }

        return preference;
    }

    /// <summary>
    /// Every kind other than Trend maps to "candle". Scope " abc " with Trend gives "abc:trend",
    /// and a null scope with Candle gives "global:candle".
    /// </summary>
    private static string GetProfileKey(string scopeId, ChartPreferenceKind kind)
    {
        var normalizedScopeId = NormalizeScopeId(scopeId);
        var kindSegment = kind == ChartPreferenceKind.Trend ? "trend" : "candle";
        return $"{normalizedScopeId}:{kindSegment}";
    }

    /// <summary>
    /// Null or whitespace becomes DefaultScopeId; any other value is trimmed.
    /// </summary>
    public static string NormalizeScopeId(string? scopeId)
    {
        return string.IsNullOrWhiteSpace(scopeId) ? DefaultScopeId : scopeId.Trim();
    }

    /// <summary>
    /// Must run under _syncRoot. In per-user mode, a different account key swaps the path and
    /// reloads. That replaces all in-memory state, including profiles created by reads and never
    /// saved.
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
        _configFilePath = AppPaths.GetChartPreferencePath(accountKey);
        _file = LoadFromFile();
    }

    /// <summary>
    /// Uses Require, while the Try methods and gated readers check with TryResolve first.
    /// </summary>
    private static string GetCurrentAccountKey()
    {
        return CurrentUserStorageIdentity.Require(nameof(ChartPreferenceService));
    }

    /// <summary>
    /// A missing file, a null deserialization result and any exception all give a fresh empty
    /// document; exceptions are logged. Callers always get a usable object.
    /// </summary>
    private ChartPreferenceFile LoadFromFile()
    {
        try
        {
            if (!File.Exists(_configFilePath))
            {
                return new ChartPreferenceFile();
            }

            var file = JsonHelper.DeserializeObjectByString<ChartPreferenceFile>(
                File.ReadAllText(_configFilePath),
                JsonOptions);
            return file ?? new ChartPreferenceFile();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ChartPreferenceService] Load failed: {ex}");
            return new ChartPreferenceFile();
        }
    }

    /// <summary>
    /// Creates the directory when needed, sets Version and writes the JSON to "&lt;path&gt;.tmp".
    /// It then deletes the existing file and moves the temp file into place. Any exception is
    /// logged and reported as false rather than thrown, and _file keeps its in-memory changes.
    /// </summary>
    private bool SaveToFile()
    {
        try
        {
            var directory = Path.GetDirectoryName(_configFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _file.Version = CurrentVersion;
            var tempPath = _configFilePath + ".tmp";
            File.WriteAllText(tempPath, JsonHelper.SerializeObjectByModel(_file, JsonOptions));
            if (File.Exists(_configFilePath))
            {
                File.Delete(_configFilePath);
            }

            File.Move(tempPath, _configFilePath);
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ChartPreferenceService] Save failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Serialized shape of the document. Profile keys have the form produced by GetProfileKey, and
    /// the other two maps are keyed by normalized scope and by indicator id.
    /// </summary>
    private sealed class ChartPreferenceFile
    {
        public int Version { get; set; } = CurrentVersion;

        public Dictionary<string, ChartDisplayPreference> Profiles { get; set; } =
            new(StringComparer.Ordinal);

        public Dictionary<string, string?> ComboSelectedPeriodKeys { get; set; } =
            new(StringComparer.Ordinal);

        public Dictionary<string, string?> IndicatorEditorParams { get; set; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Null until favourites are first saved, which readers treat as "use the defaults". Stored
        /// as integers and validated against DrawingToolType on read.
        /// </summary>
        public List<int>? DrawingFavoriteToolTypes { get; set; }
    }
}

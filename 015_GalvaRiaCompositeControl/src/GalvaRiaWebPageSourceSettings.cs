/*
 * Resolves which web address each known page loads. A fixed table maps page keys, ignoring case,
 * to display names and default sources, and a JSON settings file can hold a per-page override with
 * a DevTools flag. Reads go through a cached state under one shared lock. Saves re-read the file,
 * validate the override, write only on a real change and then replace the cache. Snapshots combine
 * default and override into a resolved source, and the scope check compares scheme, host and port,
 * or exact full paths for local files.
 */
using System.Text.Json;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl;

public static class GalvaRiaWebPageSourceSettings
{
    /// <summary>
    /// Lookups ignore case and surrounding whitespace, so " Option-Scan " finds the same entry as
    /// this key.
    /// </summary>
    public const string OptionAnalysisPageKey = "option-analysis";
    public const string OptionScanPageKey = "option-scan";
    public const string OptionMarketOverviewPageKey = "option-market-overview";
    public const string ForexOverviewPageKey = "forex-overview";
    public const string PositionAnalysisPageKey = "position-analysis";
    public const string SectorHeatmapPageKey = "sector-heatmap";
    public const string TransferHistoryPageKey = "transfer-history";

    /// <summary>
    /// Guards _cached and every read-modify-write of the settings file; the *Unsafe helpers expect
    /// it to be held already.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Built once at type initialization, so each default source is resolved once per process; a
    /// key absent here makes GetDefinition throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PageDefinition> Definitions =
        new Dictionary<string, PageDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            [OptionAnalysisPageKey] = new(OptionAnalysisPageKey, "期权分析", HttpEndpoints.Resolve(UrlType.OptionAnalysisPageUrl)),
            [OptionScanPageKey] = new(OptionScanPageKey, "期权扫描", HttpEndpoints.Resolve(UrlType.OptionScanPageUrl)),
            [OptionMarketOverviewPageKey] = new(OptionMarketOverviewPageKey, "期权总览", HttpEndpoints.Resolve(UrlType.OptionMarketOverviewPageUrl)),
            [ForexOverviewPageKey] = new(ForexOverviewPageKey, "外汇概览", HttpUrls.ForexOverviewPageUrl),
            [PositionAnalysisPageKey] = new(PositionAnalysisPageKey, "持仓分析", HttpEndpoints.Resolve(UrlType.PositionAnalysisPageUrl)),
            [SectorHeatmapPageKey] = new(SectorHeatmapPageKey, "热力图", HttpEndpoints.Resolve(UrlType.SectorHeatmapPageUrl)),
            [TransferHistoryPageKey] = new(TransferHistoryPageKey, "银期转账历史流水", HttpEndpoints.Resolve(UrlType.TransferHistoryPageUrl))
        };

    private sealed record PageDefinition(string PageKey, string DisplayName, string DefaultSource);

    /// <summary>
    /// Shape written to and read from the settings file, with Pages keyed by page key.
    /// </summary>
    private sealed class GalvaRiaWebPageSourceSettingsState
    {
        public Dictionary<string, GalvaRiaWebPageSourceEntry> Pages { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An empty OverrideSource means the page uses its default source.
    /// </summary>
    private sealed class GalvaRiaWebPageSourceEntry
    {
        public string OverrideSource { get; set; } = string.Empty;
        public bool AutoOpenDevTools { get; set; }
    }

    /// <summary>
    /// Null until the first load; afterwards it holds the last loaded or saved state, and reads
    /// skip the file until a save replaces it.
    /// </summary>
    private static GalvaRiaWebPageSourceSettingsState? _cached;

    public static GalvaRiaWebPageSourceSnapshot GetSnapshot(string pageKey)
    {
        lock (SyncRoot)
        {
            // Takes the lock because LoadUnsafe may fill _cached on first use.
            return GetSnapshotUnsafe(GetDefinition(pageKey), LoadUnsafe());
        }
    }

    public static bool TryNormalizeOverride(
        string pageKey,
        string? input,
        out string normalizedSource,
        out string errorMessage)
    {
        // Called only for its exception: an unknown key throws ArgumentException before the input
        // is examined.
        GetDefinition(pageKey);
        var text = input?.Trim() ?? string.Empty;
        // Null or blank input is a valid request to clear the override, so it succeeds with empty
        // outputs.
        if (string.IsNullOrWhiteSpace(text))
        {
            normalizedSource = string.Empty;
            errorMessage = string.Empty;
            return true;
        }

        // Whether non-blank input is accepted, and its normalized form, are decided entirely by
        // the debug access policy.
        return GalvaRiaWebBridgeDebugAccessPolicy.TryNormalizeTarget(
            text,
            out normalizedSource,
            out errorMessage);
    }

    public static bool TrySave(
        string pageKey,
        string? overrideSource,
        bool autoOpenDevTools,
        out bool settingsChanged,
        out string errorMessage)
    {
        settingsChanged = false;
        // Validation runs before the lock is taken; invalid input returns false with
        // settingsChanged still false, and the file is never touched.
        if (!TryNormalizeOverride(pageKey, overrideSource, out var normalizedOverride, out errorMessage))
        {
            return false;
        }

        // The DevTools flag is kept only together with an override, so (empty, true) stores
        // nothing and clears both.
        var effectiveAutoOpen = !string.IsNullOrWhiteSpace(normalizedOverride) && autoOpenDevTools;
        lock (SyncRoot)
        {
            try
            {
                var definition = GetDefinition(pageKey);
                // Re-reads the file instead of using _cached, so entries written elsewhere
                // survive; an unparsable file throws and cancels the save instead of overwriting
                // it.
                var beforeState = LoadLatestStateForMutationUnsafe();
                var before = GetSnapshotUnsafe(definition, beforeState);
                // Edits a copy so that the before snapshot and the cache stay intact until the new
                // state is complete.
                var next = Clone(beforeState);
                if (string.IsNullOrWhiteSpace(normalizedOverride))
                {
                    next.Pages.Remove(definition.PageKey);
                }
                else
                {
                    next.Pages[definition.PageKey] = new GalvaRiaWebPageSourceEntry
                    {
                        OverrideSource = normalizedOverride,
                        AutoOpenDevTools = effectiveAutoOpen
                    };
                }

                var after = GetSnapshotUnsafe(definition, next);
                // Compares normalized values ignoring case, so a change of letter case alone does
                // not count as a change and writes nothing.
                var sourceChanged = !string.Equals(before.OverrideSource, after.OverrideSource, StringComparison.OrdinalIgnoreCase);
                var autoOpenChanged = before.AutoOpenDevTools != after.AutoOpenDevTools;
                settingsChanged = sourceChanged || autoOpenChanged;
                if (settingsChanged)
                {
                    JsonHelper.SaveJsonFile(next, AppPaths.GetWebPageSourceSettingsPath());
                }

                // The cache is replaced even when nothing was written, so it matches the state
                // just read from disk.
                _cached = next;
                // Logs only the target host, "local-file" or "empty", not the full source.
                var sourceKind = Uri.TryCreate(after.ResolvedSource, UriKind.Absolute, out var resolvedUri)
                    ? resolvedUri.IsFile ? "local-file" : resolvedUri.Host
                    : "empty";
                LogHelper.Quote.LogInfo(
                    $"[GalvaRiaWebPageSourceSettings] source applied: pageKey={definition.PageKey}, " +
                    $"persistedChanged={settingsChanged}, hasOverride={after.HasOverride}, targetHost={sourceKind}");
                errorMessage = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // Read and write failures come back as false with the exception message; an
                // unknown key has already thrown from TryNormalizeOverride outside this try.
                LogHelper.Quote.LogError("[GalvaRiaWebPageSourceSettings] Save failed: " + ex);
                errorMessage = ex.Message;
                return false;
            }
        }
    }

    public static string ToDisplaySource(string source)
    {
        return Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile
            ? uri.LocalPath
            : source?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// A file candidate is in scope only if it is exactly the same file; for network URIs scheme,
    /// host and port must match, and the path is ignored.
    /// </summary>
    internal static bool IsUriWithinSourceScope(string source, Uri candidate)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var baseUri))
        {
            return false;
        }

        // A file URI paired with a non-file URI is never in scope.
        if (baseUri.IsFile || candidate.IsFile)
        {
            if (!baseUri.IsFile || !candidate.IsFile)
            {
                return false;
            }

            try
            {
                var basePath = Path.GetFullPath(baseUri.LocalPath);
                var candidatePath = Path.GetFullPath(candidate.LocalPath);
                // File paths are compared ignoring case only on Windows.
                var comparison = OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                return string.Equals(basePath, candidatePath, comparison);
            }
            catch (Exception)
            {
                // Paths that GetFullPath rejects count as out of scope.
                return false;
            }
        }

        return string.Equals(baseUri.Scheme, candidate.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(baseUri.Host, candidate.Host, StringComparison.OrdinalIgnoreCase)
               && baseUri.Port == candidate.Port;
    }

    private static PageDefinition GetDefinition(string pageKey)
    {
        // Null, blank or unknown keys throw; the key is trimmed before lookup.
        if (string.IsNullOrWhiteSpace(pageKey) || !Definitions.TryGetValue(pageKey.Trim(), out var definition))
        {
            throw new ArgumentException("未知的 Web 页面配置键。", nameof(pageKey));
        }

        return definition;
    }

    private static GalvaRiaWebPageSourceSettingsState LoadUnsafe()
    {
        // Once anything has been loaded or saved, the cached state is returned without reading the
        // file.
        if (_cached != null)
        {
            return _cached;
        }

        try
        {
            var loaded = JsonHelper.ReadJsonFileData<GalvaRiaWebPageSourceSettingsState>(
                AppPaths.GetWebPageSourceSettingsPath(),
                out var success);
            // A missing or unparsable file, or any exception, is cached as an empty state, so the
            // file is not read again until a save.
            _cached = success && loaded != null ? NormalizeLoadedState(loaded) : new();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[GalvaRiaWebPageSourceSettings] Load failed: " + ex);
            _cached = new();
        }

        return _cached;
    }

    private static GalvaRiaWebPageSourceSettingsState LoadLatestStateForMutationUnsafe()
    {
        var path = AppPaths.GetWebPageSourceSettingsPath();
        // A missing file counts as empty state, so the first save can create it.
        if (!File.Exists(path))
        {
            return new();
        }

        var latest = JsonHelper.ReadJsonFileData<GalvaRiaWebPageSourceSettingsState>(
            path,
            out var success);
        if (!success || latest is null)
        {
            throw new InvalidDataException("Web 页面来源配置无法解析，已取消覆盖写入。");
        }

        return NormalizeLoadedState(latest);
    }

    private static GalvaRiaWebPageSourceSettingsState NormalizeLoadedState(
        GalvaRiaWebPageSourceSettingsState stored)
    {
        var pages = new Dictionary<string, GalvaRiaWebPageSourceEntry>(StringComparer.OrdinalIgnoreCase);
        // Null Pages counts as empty; blank keys and null entries are dropped, keys and sources
        // are trimmed, and a later key that matches after trimming and case folding overwrites the
        // earlier one.
        foreach (var (key, entry) in stored.Pages ?? [])
        {
            if (!string.IsNullOrWhiteSpace(key) && entry is not null)
            {
                pages[key.Trim()] = new GalvaRiaWebPageSourceEntry
                {
                    OverrideSource = entry.OverrideSource?.Trim() ?? string.Empty,
                    AutoOpenDevTools = entry.AutoOpenDevTools
                };
            }
        }

        return new() { Pages = pages };
    }

    private static GalvaRiaWebPageSourceSnapshot GetSnapshotUnsafe(
        PageDefinition definition,
        GalvaRiaWebPageSourceSettingsState state)
    {
        // With no entry, entry stays null and the reads below produce an empty override.
        state.Pages.TryGetValue(definition.PageKey, out var entry);
        var defaultSource = definition.DefaultSource;
        var overrideSource = entry?.OverrideSource?.Trim() ?? string.Empty;
        // A stored override that no longer passes normalization is ignored, and the page falls
        // back to its default.
        var normalizedOverride = TryNormalizeOverride(definition.PageKey, overrideSource, out var normalized, out _)
            ? normalized
            : string.Empty;
        // Example: for a blank override, ResolvedSource is DefaultSource, and HasOverride and
        // AutoOpenDevTools are false whatever flag is stored.
        var effective = !string.IsNullOrWhiteSpace(normalizedOverride);
        return new GalvaRiaWebPageSourceSnapshot(
            definition.PageKey,
            definition.DisplayName,
            defaultSource,
            normalizedOverride,
            effective ? normalizedOverride : defaultSource,
            effective && (entry?.AutoOpenDevTools ?? false),
            effective);
    }

    /// <summary>
    /// Copies each entry into a new object, so editing the clone leaves the cached state unchanged.
    /// </summary>
    private static GalvaRiaWebPageSourceSettingsState Clone(GalvaRiaWebPageSourceSettingsState state)
    {
        return new GalvaRiaWebPageSourceSettingsState
        {
            Pages = state.Pages.ToDictionary(
                item => item.Key,
                item => new GalvaRiaWebPageSourceEntry
                {
                    OverrideSource = item.Value.OverrideSource,
                    AutoOpenDevTools = item.Value.AutoOpenDevTools
                },
                StringComparer.OrdinalIgnoreCase)
        };
    }
}

/// <summary>
/// Immutable view of one page's settings; ResolvedSource is the valid override if there is one,
/// otherwise the default.
/// </summary>
public sealed record GalvaRiaWebPageSourceSnapshot(
    string PageKey,
    string DisplayName,
    string DefaultSource,
    string OverrideSource,
    string ResolvedSource,
    bool AutoOpenDevTools,
    bool HasOverride)
{
    /// <summary>
    /// True when <paramref name="url"/> is on the resolved source's origin (same scheme, host and
    /// port, host compared ignoring case); false for a relative URL or an unparsable source.
    /// </summary>
    public bool Allows(Uri? url)
    {
        if (url is null || !url.IsAbsoluteUri || !Uri.TryCreate(ResolvedSource, UriKind.Absolute, out var source))
        {
            return false;
        }

        return string.Equals(url.Scheme, source.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(url.Host, source.Host, StringComparison.OrdinalIgnoreCase)
               && url.Port == source.Port;
    }
}

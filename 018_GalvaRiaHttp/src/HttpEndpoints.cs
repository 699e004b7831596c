/*
 * Resolves each URL type to the URL the app should call: the built-in default, unless a non-blank
 * override is stored for that type. It also builds the rows for the endpoint configuration view by
 * joining defaults with overrides and ordering them by the visible-type list. Edits from that view
 * are written back through the override store, which keeps its cached list and the JSON file in
 * step.
 */
using System.Text.Json;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Http;

/// <summary>
/// URL解析gateway。
/// </summary>
public static class HttpEndpoints
{
    internal static List<ReplaceConfig> Overrides
    {
        get
        {
            return HttpEndpointOverrideStore.Load();
        }

        set
        {
            HttpEndpointOverrideStore.Set(value);
        }
    }

    public static string Resolve(UrlType urlType)
    {
        // Throws KeyNotFoundException when the type has no non-blank default, even if an override
        // exists for it.
        var url = HttpEndpointCatalog.GetDefaultUrl(urlType);
        // The first stored override for the type is used.
        var replaceConfig = FindOverride(urlType);
        if (replaceConfig != null && !string.IsNullOrWhiteSpace(replaceConfig.NewUrlString))
        {
            LogHelper.Quote.LogInfo(
                $"HttpEndpoints.Resolve override applied. DefaultUrl: {url} OverrideUrl: {replaceConfig.NewUrlString}");
            url = replaceConfig.NewUrlString;
        }

        return url;
    }

    public static string Resolve(UrlType urlType, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        var url = Resolve(urlType);

        // With no arguments the URL is returned unformatted, so literal braces in it are left
        // alone.
        if (args.Length == 0)
        {
            return url;
        }

        // Placeholders are filled using invariant culture; e.g. a URL ending in /{0}/{1}, given 7
        // and 1.5, ends in /7/1.5 under any machine locale, and a missing argument throws
        // FormatException.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, url, args);
    }

    public static IReadOnlyList<HttpEndpointEntry> GetAllEntries()
    {
        // Blank overrides are ignored; when a type has several, the last one's trimmed URL is
        // shown.
        var overrideMap = Overrides
            .Where(item => !string.IsNullOrWhiteSpace(item.NewUrlString))
            .GroupBy(item => item.MatchKeyString)
            .ToDictionary(
                group => group.Key,
                group => group.Last().NewUrlString!.Trim());

        return HttpEndpointCatalog.DefaultUrls
            .Select(item => new HttpEndpointEntry
            {
                UrlType = item.Key,
                DisplayName = item.Key.GetEnumDescription(),
                DefaultUrl = item.Value,
                OverrideUrl = overrideMap.TryGetValue(item.Key, out var overrideUrl) ? overrideUrl : string.Empty
            })
            .ToList();
    }

    public static IReadOnlyList<HttpEndpointEntry> GetVisibleEntries()
    {
        var allEntries = GetAllEntries().ToDictionary(item => item.UrlType);
        // Rows follow the visible-type order, and types without a built-in default are dropped.
        return HttpEndpointVisibleUrlTypeStore.Load()
            .Where(allEntries.ContainsKey)
            .Select(urlType => allEntries[urlType])
            .ToList();
    }

    public static string GetVisibleUrlTypesConfigPath()
    {
        return HttpEndpointVisibleUrlTypeStore.EnsureConfigFileExists();
    }

    public static void SaveOverrides(IEnumerable<HttpEndpointEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Every type present in entries is replaced, including those with a blank override, which
        // is how a row is cleared; e.g. stored {FedWatch: A, CircleUrl: B} with entries FedWatch="
        // C " and CircleUrl="" saves {FedWatch: C}.
        var updatedUrlTypes = entries.Select(item => item.UrlType).ToHashSet();
        var normalizedOverrides = entries
            .GroupBy(item => item.UrlType)
            .Select(group => group.Last())
            .Select(item => new ReplaceConfig
            {
                MatchKeyString = item.UrlType,
                NewUrlString = NormalizeOverrideUrl(item.OverrideUrl)
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.NewUrlString))
            .ToList();

        // Overrides for types not in entries are kept, ahead of the new ones.
        var preservedOverrides = Overrides
            .Where(item => !updatedUrlTypes.Contains(item.MatchKeyString))
            .ToList();

        var mergedOverrides = preservedOverrides
            .Concat(normalizedOverrides)
            .ToList();

        HttpEndpointOverrideStore.ReplaceAndSave(mergedOverrides);
    }

    public static void ClearOverride(UrlType urlType)
    {
        HttpEndpointOverrideStore.ReplaceAndSave(Overrides
            .Where(item => item.MatchKeyString != urlType)
            .ToList());
    }

    private static ReplaceConfig? FindOverride(UrlType urlType)
    {
        return Overrides.FirstOrDefault(item => item.MatchKeyString == urlType);
    }

    private static string NormalizeOverrideUrl(string? overrideUrl)
    {
        return overrideUrl?.Trim() ?? string.Empty;
    }
}

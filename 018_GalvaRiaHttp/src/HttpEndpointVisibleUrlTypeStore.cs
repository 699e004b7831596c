/*
 * Keeps the ordered list of URL types shown in the endpoint configuration view, stored as a JSON
 * array of UrlType.Name strings. Load rereads the file on every call under one lock. When the file
 * is absent, Load writes the current cached order, or the built-in order, and returns it. A file
 * still holding the previous built-in order is upgraded in place by inserting
 * UrlGetConditionSDKSupport after OptionKindInfoUrl; any other content is parsed leniently and
 * kept as it is.
 */
using System.Text.Json;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Http;

/// <summary>
/// 延迟检测与替换界面可见 URL 顺序配置仓储。
/// first-time 创建新文件时会优先沿用当前已经生效的 visible 顺序；
/// 只有进程内还没有可复用候选值时，才回退到模块内置默认列表。
/// 旧版本已落盘时，仍保持文件优先读取语义，避免覆盖用户手工调序后的显式配置。
/// </summary>
internal static partial class HttpEndpointVisibleUrlTypeStore
{
    private static readonly object _syncRoot = new();
    private static IReadOnlyList<UrlType>? _cachedVisibleUrlTypes;

    /// <summary>
    /// Built-in order of 32 types, used for new files and whenever the file cannot be read.
    /// </summary>
    private static readonly UrlType[] DefaultVisibleUrlTypes =
    [
        UrlType.FeedBackUrl,
        UrlType.FeedBackDetailUrl,
        UrlType.CommunityUrl,
        UrlType.DrawLineCommunityUrl,
        UrlType.UserPersonalPageUrl,
        UrlType.RegisterAndBind,
        UrlType.NewRegisterUrl,
        UrlType.GuestRegisterUrl,
        UrlType.CircleUrl,
        UrlType.UrlCommunityUploadImg,
        UrlType.UrlCommunityWithImg,
        UrlType.BaseBasisUrl,
        UrlType.UrlIndustryChain,
        UrlType.CMRIndustryChainUrl,
        UrlType.OptionContractBriefUrl,
        UrlType.FuturesChainsWeb,
        UrlType.BasicF10HomeUrl,
        UrlType.OutDiscRelatedSecurity,
        UrlType.FedWatch,
        UrlType.CenterBankExpress,
        UrlType.FinancialCalendarUrl,
        UrlType.OperationUrl,
        UrlType.OptionKindInfoUrl,
        UrlType.UrlGetConditionSDKSupport,
        UrlType.UrlFuturesCompanyDetail,
        UrlType.UrlFileInfoDownloadV2,
        UrlType.UrlGetFileInfo,
        UrlType.UrlVersion,
        UrlType.IndustryUrl,
        UrlType.CloudWarnManagementUrl,
        UrlType.CloudWarnBasicMetadataUrl,
        UrlType.CloudWarnQueryByIdUrl
    ];

    internal static IReadOnlyList<UrlType> Load()
    {
        lock (_syncRoot)
        {
            var path = HttpPaths.GetHttpReplaceVisibleUrlTypesConfigPath();
            if (!File.Exists(path))
            {
                // 首次生成文件时沿用进程内已生效的顺序，没有时才退回内置默认顺序。
                var persistedBeforeCreate = _cachedVisibleUrlTypes?.ToList()
                    ?? DefaultVisibleUrlTypes.ToList();
                // A failed write throws out of Load before the cache is touched.
                SaveConfiguredKeys(persistedBeforeCreate);
                _cachedVisibleUrlTypes = persistedBeforeCreate;
                return _cachedVisibleUrlTypes;
            }

            var configuredKeys = GalvaRia.Util.JsonHelper.ReadJsonFileData<List<string>>(
                path,
                out var success);
            // An unreadable file falls back to the built-in order for this call only; the file is
            // not rewritten and no upgrade is tried.
            var parsedVisibleUrlTypes = success
                ? ParseConfiguredKeys(configuredKeys)
                : DefaultVisibleUrlTypes.ToList();
            if (success && ShouldUpgradePreviousDefaultConfiguration(parsedVisibleUrlTypes))
            {
                // With exactly the old defaults, OptionKindInfoUrl sits at index 22, so the new
                // type goes in at 23 and the list again equals today's 32 defaults.
                parsedVisibleUrlTypes.Insert(parsedVisibleUrlTypes.IndexOf(UrlType.OptionKindInfoUrl) + 1, UrlType.UrlGetConditionSDKSupport);
                // The raw keys are patched rather than re-serialising the parsed list, so the file
                // keeps its own spelling of every other key and any entries the parser skipped.
                var upgradedConfiguredKeys = configuredKeys?.ToList() ?? [];
                // Matches the key with or without the UrlType. prefix, ignoring case and
                // surrounding spaces, as the parser does.
                var insertIndex = upgradedConfiguredKeys.FindIndex(key =>
                    string.Equals(key?.Trim(), $"UrlType.{UrlType.OptionKindInfoUrl}", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key?.Trim(), UrlType.OptionKindInfoUrl.ToString(), StringComparison.OrdinalIgnoreCase));
                upgradedConfiguredKeys.Insert(insertIndex + 1, $"UrlType.{UrlType.UrlGetConditionSDKSupport}");
                try
                {
                    GalvaRia.Util.JsonHelper.SaveJsonFile(upgradedConfiguredKeys, path);
                }
                catch (Exception ex)
                {
                    // A failed upgrade write is only logged; the upgraded order is still cached
                    // and returned, and the upgrade is tried again on the next Load.
                    LogHelper.Quote.LogError($"HttpEndpointVisibleUrlTypeStore upgrade config failed: {ex}");
                }
            }
            _cachedVisibleUrlTypes = parsedVisibleUrlTypes;
            return _cachedVisibleUrlTypes;
        }
    }

    /// <summary>
    /// Creates the file the same way Load does when it is missing, without parsing an existing
    /// file, and returns its path.
    /// </summary>
    internal static string EnsureConfigFileExists()
    {
        lock (_syncRoot)
        {
            var path = HttpPaths.GetHttpReplaceVisibleUrlTypesConfigPath();
            if (File.Exists(path))
            {
                return path;
            }

            var persistedBeforeCreate = _cachedVisibleUrlTypes?.ToList()
                ?? DefaultVisibleUrlTypes.ToList();
            SaveConfiguredKeys(persistedBeforeCreate);
            _cachedVisibleUrlTypes = persistedBeforeCreate;
            return path;
        }
    }

    /// <summary>
    /// True only for a file that still holds the previous built-in order: today's defaults without
    /// UrlGetConditionSDKSupport. A list the user has reordered or edited is left as it is.
    /// </summary>
    private static bool ShouldUpgradePreviousDefaultConfiguration(IReadOnlyList<UrlType> visibleUrlTypes)
    {
        return visibleUrlTypes.SequenceEqual(DefaultVisibleUrlTypes.Where(urlType => urlType != UrlType.UrlGetConditionSDKSupport));
    }

    /// <summary>
    /// Blank keys and names that do not parse are skipped, the UrlType. prefix is optional, case is
    /// ignored, and only the first occurrence of a type is kept; e.g. [" urltype.FedWatch", "Nope",
    /// "FedWatch"] gives [FedWatch].
    /// </summary>
    private static List<UrlType> ParseConfiguredKeys(IEnumerable<string>? configuredKeys)
    {
        var distinctVisibleUrlTypes = new HashSet<UrlType>();
        var visibleUrlTypes = new List<UrlType>();
        // A null key list parses to an empty list, not to the defaults, so no rows are shown.
        if (configuredKeys is null)
        {
            return visibleUrlTypes;
        }

        foreach (var key in configuredKeys)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var normalizedKey = key.Trim();
            if (normalizedKey.StartsWith($"{nameof(UrlType)}.", StringComparison.OrdinalIgnoreCase))
            {
                normalizedKey = normalizedKey[$"{nameof(UrlType)}.".Length..];
            }

            if (Enum.TryParse(normalizedKey, ignoreCase: true, out UrlType urlType)
                && distinctVisibleUrlTypes.Add(urlType))
            {
                visibleUrlTypes.Add(urlType);
            }
        }

        return visibleUrlTypes;
    }

    /// <summary>
    /// Writes the UrlType.Name form for each type and creates the parent directory first.
    /// </summary>
    private static void SaveConfiguredKeys(IEnumerable<UrlType> visibleUrlTypes)
    {
        var path = HttpPaths.GetHttpReplaceVisibleUrlTypesConfigPath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var configuredKeys = visibleUrlTypes
            .Select(urlType => $"{nameof(UrlType)}.{urlType}")
            .ToList();
        GalvaRia.Util.JsonHelper.SaveJsonFile(configuredKeys, path);
    }
}

/*
 * Maps each stored file and folder of the application to an absolute path under one of three
 * roots: the install folder, a shared config root, or a users root that holds one folder per
 * cleaned account or user name. The config and users roots come from InstancePaths.Root when it is
 * set, and otherwise from the Library/Application Support folder in the user profile. No state is
 * kept, so every value is recomputed on each access. Most config and per-user members pass their
 * folder through EnsureDirectory on every call, so reading them also creates folders on disk;
 * install-based paths are only computed. Names supplied by callers are cleaned before use: account
 * names by SanitizeUserSegment, and product, widget and storage keys by SanitizeKebabSegment. Both
 * throw ArgumentException on blank input.
 */
using GalvaRia.Util.Paths;

namespace GalvaRia.Business.Paths;

public static class AppPaths
{
    /// <summary>
    /// Used as the last folder of the fallback Application Support base and passed to
    /// ProductStorageScope.GetLogRoot, so changing it moves both config and logs.
    /// </summary>
    private const string AppFolderName = "GalvaRia";

    /// <summary>
    /// Install-based members (GetInstallPath, GetResourcePath, GetModulePath and their callers)
    /// only combine strings under this folder and do not create anything.
    /// </summary>
    public static string InstallDir
        => AppContext.BaseDirectory;

    /// <summary>
    /// Unlike the per-user folders, this property does not create the users root; GetUserRoot
    /// creates it together with the user folder.
    /// </summary>
    public static string UsersRootPath
        => GetUsersRoot();

    /// <summary>
    /// Re-resolves the root and calls Directory.CreateDirectory on every read. Members built on it
    /// repeat that chain: reading AuthDownloadsDir ensures config, then config/downloads, then
    /// config/downloads/auth.
    /// </summary>
    public static string ConfigDir
        => EnsureDirectory(GetConfigRoot());

    /// <summary>
    /// The log root is created on each read, the same way ConfigDir is.
    /// </summary>
    public static string LogDir
        => EnsureDirectory(ProductStorageScope.GetLogRoot(AppFolderName));

    public static string AuthConfigDir
        => EnsureDirectory(Path.Combine(ConfigDir, "auth"));

    public static string DownloadsDir
        => EnsureDirectory(Path.Combine(ConfigDir, "downloads"));

    public static string AuthDownloadsDir
        => EnsureDirectory(Path.Combine(DownloadsDir, "auth"));

    public static string CertDownloadsDir
        => EnsureDirectory(Path.Combine(DownloadsDir, "certs"));

    public static string UpdateDownloadsDir
        => EnsureDirectory(Path.Combine(DownloadsDir, "update"));

    public static string UpdateConfigDir
        => EnsureDirectory(Path.Combine(ConfigDir, "update"));

    /// <summary>
    /// The key is kebab-cleaned before it becomes a folder name, e.g. " My Product " gives
    /// update/my-product. A blank key throws before anything is created.
    /// </summary>
    public static string GetUpdateDownloadsDir(string productKey)
        => EnsureDirectory(Path.Combine(UpdateDownloadsDir, SanitizeKebabSegment(productKey, nameof(productKey))));

    public static string GetUpdateConfigDir(string productKey)
        => EnsureDirectory(Path.Combine(UpdateConfigDir, SanitizeKebabSegment(productKey, nameof(productKey))));

    public static string AccountAnalysisScriptDir
        => EnsureDirectory(Path.Combine(ConfigDir, "account-analysis", "lua"));

    /// <summary>
    /// Per-user cache folder, separate from the shared script folder AccountAnalysisScriptDir under
    /// the config root.
    /// </summary>
    public static string GetAccountAnalysisCacheDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "account-analysis");

    /// <summary>
    /// Blank segments are dropped, so GetInstallPath("config", "", "x") gives InstallDir/config/x.
    /// </summary>
    public static string GetInstallPath(params string[] segments)
        => CombinePath(InstallDir, segments);

    /// <summary>
    /// Starts at InstallDir itself and walks up through its parents. The first folder whose name
    /// ends in ".app", compared case-insensitively, decides the result. Neither possible result is
    /// created here.
    /// </summary>
    public static string GetLocalWhitelistConfigDir()
    {
        for (DirectoryInfo? directory = new(InstallDir); directory is not null; directory = directory.Parent)
        {
            if (directory.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                // The result is a sibling of the bundle rather than a folder inside it, e.g.
                // ".../GalvaRia.app" gives ".../GalvaRia.app.config".
                return directory.FullName + ".config";
            }
        }

        // Reached only when no folder in the chain up to the file-system root matches.
        return GetInstallPath("config");
    }

    /// <summary>
    /// "res" is put in front of the caller's segments, e.g. GetResourcePath("sounds", "x.wav")
    /// gives InstallDir/res/sounds/x.wav.
    /// </summary>
    public static string GetResourcePath(params string[] segments)
        => CombinePath(InstallDir, Prepend("res", segments));

    public static string GetModulePath(params string[] segments)
        => CombinePath(InstallDir, Prepend("modules", segments));

    public static string GetFutureSecurityListDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "future-security-list");

    /// <summary>
    /// Like the other Get...Path helpers, this creates the containing folder but not the file
    /// itself; the caller writes or reads the file.
    /// </summary>
    public static string GetFutureSecurityListPath(string accountOrUserName)
        => Path.Combine(GetFutureSecurityListDir(accountOrUserName), "future-security-list.json");

    public static string GetQuoteHeaderSettingsPath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "quote-header"), "fields.json");

    public static string GetStockSecurityListDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "stock-security-list");

    public static string GetStockSecurityListPath(string accountOrUserName)
        => Path.Combine(GetStockSecurityListDir(accountOrUserName), "stock-security-list.json");

    public static string GetQuoteRangeListDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "quote-range-list");

    public static string GetQuoteRangeListPath(string accountOrUserName)
        => Path.Combine(GetQuoteRangeListDir(accountOrUserName), "quote-range-list.json");

    public static string GetMiniAssistDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "mini-assist");

    public static string GetMiniAssistSettingsPath(string accountOrUserName)
        => Path.Combine(GetMiniAssistDir(accountOrUserName), "mini-assist-settings.json");

    public static string GetDshDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "dsh");

    public static string GetDshFavoritesPath(string accountOrUserName)
        => Path.Combine(GetDshDir(accountOrUserName), "dsh-favorites.json");

    public static string GetChartConfigDir(string account)
        => GetUserFeatureDir(account, "chart");

    public static string GetChartConfigPath(string account)
        => Path.Combine(GetChartConfigDir(account), "chart-config.json");

    public static string GetChartPreferencePath(string accountOrUserName)
        => Path.Combine(GetChartConfigDir(accountOrUserName), "chart-preferences.json");

    public static string GetIndicatorShortcutListPath(string accountOrUserName)
        => Path.Combine(GetChartConfigDir(accountOrUserName), "indicator-shortcut-list.json");

    public static string GetIndicatorGroupLayoutPath(string accountOrUserName)
        => Path.Combine(GetChartConfigDir(accountOrUserName), "indicator-group-layout.json");

    /// <summary>
    /// The user root is created here but the index_setting subfolder is not. That subfolder is a
    /// different folder from the "index-setting" one returned by GetIndexSettingDir.
    /// </summary>
    public static string GetWpfIndexShowFuturesConfigPath(string accountOrUserName)
        => Path.Combine(GetUserRoot(accountOrUserName), "index_setting", "index_show_futures.ini");

    public static string GetChartOverlayConfigPath(string accountOrUserName)
        => Path.Combine(GetChartConfigDir(accountOrUserName), "chart-overlay-config.json");

    public static string GetChartPeriodSettingsPath(string accountOrUserName)
        => Path.Combine(GetChartConfigDir(accountOrUserName), "chart-period-settings.json");

    /// <summary>
    /// Despite the parameter name, the value goes through the same account sanitizing as every
    /// other per-user path.
    /// </summary>
    public static string GetGridConfigDir(string userName)
        => GetUserFeatureDir(userName, "grid-header-template");

    public static string GetGridHeadersPath(string userName)
        => Path.Combine(GetGridConfigDir(userName), "grid-headers.xml");

    public static string GetGridColumnStateDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "grid-columns");

    /// <summary>
    /// The widget key becomes the file name, e.g. "Quote_List Main" gives
    /// grid-columns/quote-list-main.json.
    /// </summary>
    public static string GetGridColumnStatePath(string accountOrUserName, string widgetKey)
        => Path.Combine(GetGridColumnStateDir(accountOrUserName), SanitizeKebabSegment(widgetKey, nameof(widgetKey)) + ".json");

    public static string GetTradeConfigDir(string account)
        => GetUserFeatureDir(account, "trade");

    public static string GetUserAuthDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "auth");

    public static string GetUserRootDir(string accountOrUserName)
        => GetUserRoot(accountOrUserName);

    public static string GetPassportPreviewPath(string accountOrUserName)
        => Path.Combine(GetUserAuthDir(accountOrUserName), "passport-preview.txt");

    public static string GetHistoryAccountConfigPath(string account)
        => Path.Combine(GetUserFeatureDir(account, "personal-center"), "history-account-config.json");

    /// <summary>
    /// Shares the per-user chart folder with several other chart and indicator settings files, so
    /// their file names must stay distinct.
    /// </summary>
    public static string GetBigTransactionConfigPath(string account)
        => Path.Combine(GetChartConfigDir(account), "big-transaction-config.xml");

    public static string GetCommodityDataIndicatorConfigPath(string account)
        => Path.Combine(GetChartConfigDir(account), "commodity-data-indicator-config.json");

    public static string GetUgcConfigDir(string account)
        => GetUserFeatureDir(account, "ugc");

    public static string GetUgcVersionPath(string account)
        => Path.Combine(GetUgcConfigDir(account), "ugc-version.json");

    public static string GetIndexSettingDir(string account)
        => GetUserFeatureDir(account, "index-setting");

    public static string GetDiyArbitrageDir(string account)
        => GetUserFeatureDir(account, "diy-arbitrage");

    public static string GetIndicatorRoot(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "indicator");

    /// <summary>
    /// Each level is ensured in turn: users/&lt;name&gt;/indicator, then indicator/cloud-indicator.
    /// </summary>
    public static string GetCloudIndicatorDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "cloud-indicator"));

    /// <summary>
    /// This cache sits under the chart folder, not under the indicator folder used by the
    /// neighbouring indicator methods.
    /// </summary>
    public static string GetIndicatorRuntimeCacheDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetChartConfigDir(accountOrUserName), "indicator-cache"));

    public static string GetCloudDraftIndicatorDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "cloud-draft-indicator"));

    public static string GetIndicatorCandleDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "candle"));

    public static string GetIndicatorTrendDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "trend"));

    /// <summary>
    /// Nested one level below the candle folder, so the call creates indicator, candle and
    /// jalsavan-indicator as needed.
    /// </summary>
    public static string GetJalsavanIndicatorDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetIndicatorCandleDir(accountOrUserName), "jalsavan-indicator"));

    public static string GetCustomIndicatorDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "custom-indicator"));

    /// <summary>
    /// Only the user root is created; the function/CustomIndicator subfolder is returned without
    /// being made, as with the other Wpf paths below.
    /// </summary>
    public static string GetWpfCustomIndicatorDir(string accountOrUserName)
        => Path.Combine(GetUserRoot(accountOrUserName), "function", "CustomIndicator");

    public static string GetWpfCloudIndicatorDir(string accountOrUserName)
        => Path.Combine(GetUserRoot(accountOrUserName), "function", "CloudIndicator");

    public static string GetWpfCloudDraftIndicatorDir(string accountOrUserName)
        => Path.Combine(GetUserRoot(accountOrUserName), "function", "CloudDraftIndicator");

    public static string GetWpfJalsavanIndicatorDir(string accountOrUserName)
        => Path.Combine(GetUserRoot(accountOrUserName), "function", "candle", "JalsavanIndicator");

    public static string GetWpfCandleFunctionDir(string accountOrUserName)
        => Path.Combine(GetUserRoot(accountOrUserName), "function", "candle");

    /// <summary>
    /// The flag picks the branch, e.g. true gives users/&lt;name&gt;/indicator/candle/main and
    /// false gives .../indicator/trend/main. Every level is created.
    /// </summary>
    public static string GetIndicatorMainDir(string accountOrUserName, bool isCandle)
        => EnsureDirectory(Path.Combine(isCandle
            ? GetIndicatorCandleDir(accountOrUserName)
            : GetIndicatorTrendDir(accountOrUserName), "main"));

    public static string GetDrawLineV2DataDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "draw-line-v2");

    public static string GetDrawLineV2SyncStatePath(string accountOrUserName)
        => Path.Combine(GetDrawLineV2DataDir(accountOrUserName), "sync-state.json");

    public static string GetAiAgentConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "ai-agent"));

    public static string GetAiAgentRuntimeSettingsPath()
        => Path.Combine(GetAiAgentConfigDir(), "ai-agent-runtime.json");

    /// <summary>
    /// Sits inside the per-user ai-agent folder, which is separate from the shared ai-agent folder
    /// under the config root returned by GetAiAgentConfigDir.
    /// </summary>
    public static string GetCallaTroAgentDataDir(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetUserFeatureDir(accountOrUserName, "ai-agent"), "callatro"));

    /// <summary>
    /// Shared by all users, because it lives under the config-level auth folder rather than a user
    /// folder.
    /// </summary>
    public static string GetDeviceFingerprintPath()
        => Path.Combine(AuthConfigDir, "device-fingerprint.json");

    public static string GetReduceLevelDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "reduce-level");

    public static string GetReduceLevelPath(string accountOrUserName)
        => Path.Combine(GetReduceLevelDir(accountOrUserName), "reduce-level-market.json");

    /// <summary>
    /// The storage key is cleaned and prefixed, e.g. "Main Board" gives
    /// diy-layout/diy-layout-main-board.json.
    /// </summary>
    public static string GetDiyLayoutPath(string accountOrUserName, string storageKey)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "diy-layout"), "diy-layout-" + SanitizeKebabSegment(storageKey, nameof(storageKey)) + ".json");

    /// <summary>
    /// Four files share the per-user market-page folder and are told apart only by their file
    /// names.
    /// </summary>
    public static string GetMarketPageStatePath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "market-page"), "market-page-state.json");

    public static string GetHushenjingSectionOrderPath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "market-page"), "hushenjing-section-order.json");

    public static string GetHushenjingRotationStatePath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "market-page"), "hushenjing-rotation.json");

    public static string GetHushenjingQuoteFilterPath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "market-page"), "hushenjing-quote-filter.json");

    public static string GetDiyPageTemplatePath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "diy-page-template"), "diy-page-templates.json");

    public static string GetCloudWarnConfigDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "cloud-warn");

    public static string GetCloudWarnStatusCachePath(string accountOrUserName)
        => Path.Combine(GetCloudWarnConfigDir(accountOrUserName), "cloud-warn-status.json");

    public static string GetCloudWarnLineLockStatePath(string accountOrUserName)
        => Path.Combine(GetCloudWarnConfigDir(accountOrUserName), "cloud-warn-line-lock-state.json");

    public static string GetGmsStateDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "gms");

    public static string GetGmsUdidPath(string accountOrUserName)
        => Path.Combine(GetGmsStateDir(accountOrUserName), "gms-udid.txt");

    public static string GetGmsConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "gms"));

    public static string GetGmsConfigPath()
        => Path.Combine(GetGmsConfigDir(), "gms-config.json");

    public static string GetKeyboardElfStateDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "keyboard-elf");

    public static string GetKeyboardElfRecentPath(string accountOrUserName)
        => Path.Combine(GetKeyboardElfStateDir(accountOrUserName), "keyboard-elf-recent.json");

    public static string GetMessageCenterStateDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "message-center");

    public static string GetMessageCenterStatePath(string accountOrUserName)
        => Path.Combine(GetMessageCenterStateDir(accountOrUserName), "message-center.json");

    public static string GetNotificationCenterDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "notification-center");

    public static string GetQuoteMarkPath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "quote-mark"), "quote-marks.json");

    public static string GetNotePath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "note"), "notes.json");

    public static string GetRecentSecuritiesDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "recent-securities");

    public static string GetRecentSecuritiesPath(string accountOrUserName)
        => Path.Combine(GetRecentSecuritiesDir(accountOrUserName), "recent-securities.json");

    public static string GetWorkspaceStateDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "workspace-state");

    public static string GetWorkspaceStatePath(string accountOrUserName)
        => Path.Combine(GetWorkspaceStateDir(accountOrUserName), "workspace-state.json");

    public static string GetRightConfigDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "rights");

    public static string GetRightConfigPath(string accountOrUserName)
        => Path.Combine(GetRightConfigDir(accountOrUserName), "rights-config.xml");

    public static string GetHttpConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "http-replace-test"));

    public static string GetHttpReplaceConfigPath()
        => Path.Combine(GetHttpConfigDir(), "http-replace-config.json");

    public static string GetNetworkConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "network"));

    public static string GetNetworkProxySettingsPath()
        => Path.Combine(GetNetworkConfigDir(), "network-proxy.json");

    public static string GetAppearanceConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "appearance"));

    public static string GetAppearanceSettingsPath()
        => Path.Combine(GetAppearanceConfigDir(), "appearance-settings.json");

    public static string GetThemesDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "themes"));

    public static string GetBottomIndexConfigDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "bottom-index");

    public static string GetBottomIndexConfigPath(string accountOrUserName)
        => Path.Combine(GetBottomIndexConfigDir(accountOrUserName), "bottom-index-config.xml");

    public static string GetChartSharedConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "chart"));

    public static string GetTradeLineStyleSettingsPath()
        => Path.Combine(GetChartSharedConfigDir(), "trade-line-styles.json");

    public static string GetChartDisplaySettingsPath(string accountOrUserName)
        => Path.Combine(GetChartConfigDir(accountOrUserName), "chart-display-settings.json");

    public static string GetQuoteConnectivityConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "quote-connectivity"));

    public static string GetFuturesDnsPath()
        => Path.Combine(GetQuoteConnectivityConfigDir(), "futures-dns.xml");

    public static string GetDataCenterConfigPath()
        => Path.Combine(GetQuoteConnectivityConfigDir(), "data-center.xml");

    public static string GetLoggingConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "logging"));

    public static string GetLoggerConfigPath()
        => Path.Combine(GetLoggingConfigDir(), "logger.xml");

    public static string GetDefaultLayoutsDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "default-layouts"));

    public static string GetFuturesContractDefaultLayoutPath()
        => Path.Combine(GetDefaultLayoutsDir(), "futures-contract-default-layout.json");

    public static string GetLoginNoticeDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "login-notice"));

    public static string GetLoginNoticeStatePath()
        => Path.Combine(GetLoginNoticeDir(), "login-notice-state.xml");

    public static string GetFuturesDataBackupDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "futures-data-backup"));

    public static string GetFuturesDataBackupDbPath()
        => Path.Combine(GetFuturesDataBackupDir(), "futures-data-backup.db");

    public static string GetCodeDbDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "code-db"));

    /// <summary>
    /// The file name is combined as given, without the kebab cleaning applied to keys elsewhere.
    /// </summary>
    public static string GetCodeDbPath(string fileName)
        => Path.Combine(GetCodeDbDir(), fileName);

    public static string GetCodeDecimalDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "code-decimal"));

    public static string GetMarketDecimalRulesPath()
        => Path.Combine(GetCodeDecimalDir(), "market-decimal-rules.json");

    public static string GetAiConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "ai"));

    public static string GetAiClientSettingsPath()
        => Path.Combine(GetAiConfigDir(), "ai-client-settings.json");

    public static string GetAiSecretStorePath()
        => Path.Combine(GetAiConfigDir(), "ai-secret-store.json");

    public static string GetAiLayoutTemplatePath()
        => Path.Combine(GetAiConfigDir(), "ai-layout-templates.json");

    public static string GetAiAssistantPromptsPath()
        => Path.Combine(GetAiConfigDir(), "ai-assistant-prompts.json");

    public static string GetCommunityConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "community"));

    public static string GetCommunityReLoginSmsMarkerPath()
        => Path.Combine(GetCommunityConfigDir(), "re-login-sms-marker.txt");

    public static string GetOptionTConfigDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "option-t"));

    public static string GetOptionTMarketSortPath()
        => Path.Combine(GetOptionTConfigDir(), "option-t-market-sort.json");

    public static string GetOptionTSelectedKindPath()
        => Path.Combine(GetOptionTConfigDir(), "option-t-selected-kind.json");

    /// <summary>
    /// These option-t files live under the shared config root; the rank, watch filter and watch
    /// settings files below use a separate per-user option-t folder.
    /// </summary>
    public static string GetOptionTStockLinkPath()
        => Path.Combine(GetOptionTConfigDir(), "stocklink.ini");

    public static string GetOptionRankFilterPath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "option-t"), "option-rank-filter.json");

    public static string GetOptionWatchFilterPath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "option-t"), "option-watch-filter.json");

    public static string GetOptionWatchSettingsPath(string accountOrUserName)
        => Path.Combine(GetUserFeatureDir(accountOrUserName, "option-t"), "option-watch-settings.json");

    public static string GetOptionAnalysisPreferenceDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "option-analysis");

    public static string GetOptionAnalysisPreferencePath(string accountOrUserName)
        => Path.Combine(GetOptionAnalysisPreferenceDir(accountOrUserName), "option-analysis-preferences.json");

    public static string GetPositionAnalysisPreferenceDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "position-analysis");

    public static string GetPositionAnalysisPreferencePath(string accountOrUserName)
        => Path.Combine(GetPositionAnalysisPreferenceDir(accountOrUserName), "position-analysis-preferences.json");

    public static string GetOptionScanPreferenceDir(string accountOrUserName)
        => GetUserFeatureDir(accountOrUserName, "option-scan");

    public static string GetOptionScanPreferencePath(string accountOrUserName)
        => Path.Combine(GetOptionScanPreferenceDir(accountOrUserName), "option-scan-preferences.json");

    public static string GetWebViewDataDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "webview"));

    public static string GetWebViewDebugSettingsPath()
        => Path.Combine(GetWebViewDataDir(), "webview-debug-settings.json");

    public static string GetWebPageSourceSettingsPath()
        => Path.Combine(GetWebViewDataDir(), "web-page-source-settings.json");

    /// <summary>
    /// Returned under the install folder and not created; a missing folder or file is left for the
    /// reader to handle.
    /// </summary>
    public static string GetUserAgreementDir()
        => GetInstallPath("config", "user-agreement");

    public static string GetUserAgreementPath()
        => Path.Combine(GetUserAgreementDir(), "user-agreement.txt");

    public static string GetLicenseDir()
        => GetInstallPath("config", "license");

    public static string GetAvaloniaLicensePath()
        => Path.Combine(GetLicenseDir(), "avalonia-mit-license.txt");

    public static string GetIndicatorDefinitionPath()
        => GetInstallPath("config", "mylanguage-system-func", "indicator-config.json");

    public static string GetPythonIndicatorCompatibilityMappingPath()
        => GetInstallPath("config", "mylanguage-system-func", "python-indicator-local-mappings.json");

    public static string GetPythonIndicatorCompatibilityFormulaDir()
        => GetInstallPath("config", "mylanguage-system-func", "python-indicator-local-formulas");

    public static string GetHxPerformanceDir()
        => GetInstallPath("hxperformance");

    public static string GetGridTemplatePath()
        => GetInstallPath("config", "grid-header-template", "grid-headers.xml");

    public static string GetIndicatorErrorMessagePath()
        => GetResourcePath("IndicatorErrorMsg", "errormsg.json");

    public static string GetSystemIndicatorCandleDir()
        => GetModulePath("function", "candle");

    public static string GetSystemCloudIndicatorDir()
        => GetModulePath("function", "CloudIndicator");

    public static string GetMyLanguageFuncLibPath()
        => GetModulePath("MyLanguageFuncLib", "all_func.json");

    /// <summary>
    /// Points at the install's modules/Image folder, which differs from the created modules/Images
    /// folder under the config root used by GetIndicatorImageDir.
    /// </summary>
    public static string GetModuleImagePath(string fileName)
        => GetModulePath("Image", fileName);

    public static string GetIndicatorImageDir()
        => EnsureDirectory(Path.Combine(ConfigDir, "modules", "Images"));

    public static string GetIndicatorImagePath(string fileName)
        => Path.Combine(GetIndicatorImageDir(), fileName);

    public static string GetSoundResourcePath(string soundName)
        => GetResourcePath("sounds", soundName);

    /// <summary>
    /// Returns exactly the same path as GetSoundResourcePath.
    /// </summary>
    public static string GetSoundPath(string soundName)
        => GetSoundResourcePath(soundName);

    /// <summary>
    /// The parts are joined without a separator or cleaning, e.g. prefix "ab" and id "123" give
    /// certs/abdata123.
    /// </summary>
    public static string GetCertDownloadDir(string providerPrefix, string companyId)
        => EnsureDirectory(Path.Combine(CertDownloadsDir, providerPrefix + "data" + companyId));

    /// <summary>
    /// InstancePaths.Root takes priority whenever it is non-null. Either base gets "config"
    /// appended through ProductStorageScope.Combine.
    /// </summary>
    private static string GetConfigRoot()
    {
        var root = InstancePaths.Root;
        return root is not null
            ? ProductStorageScope.Combine(root, "config")
            : ProductStorageScope.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName), "config");
    }

    /// <summary>
    /// Mirrors GetConfigRoot with "users", so the config and users trees sit under the same base. A
    /// change to one method's fallback should be matched in the other.
    /// </summary>
    private static string GetUsersRoot()
    {
        var root = InstancePaths.Root;
        return root is not null
            ? ProductStorageScope.Combine(root, "users")
            : ProductStorageScope.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName), "users");
    }

    /// <summary>
    /// CreateDirectory also creates any missing parents and does nothing for a folder that already
    /// exists. Any exception it raises reaches the caller of the property or method.
    /// </summary>
    private static string EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    private static string CombinePath(string basePath, params string[] segments)
    {
        // A null array, which params allows when null is passed explicitly, returns the base path
        // unchanged, as an empty one does.
        if (segments is null || segments.Length == 0)
        {
            return basePath;
        }

        var path = basePath;
        foreach (var segment in segments)
        {
            // Blank segments are skipped instead of being passed to Path.Combine.
            if (string.IsNullOrWhiteSpace(segment))
            {
                continue;
            }

            path = Path.Combine(path, segment);
        }

        return path;
    }

    /// <summary>
    /// Builds a new array instead of changing the caller's params array.
    /// </summary>
    private static string[] Prepend(string firstSegment, string[] segments)
    {
        // A null segment array yields a one-element array holding only the first segment.
        var result = new string[(segments?.Length ?? 0) + 1];
        result[0] = firstSegment;
        if (segments is not null && segments.Length > 0)
        {
            Array.Copy(segments, 0, result, 1, segments.Length);
        }

        return result;
    }

    /// <summary>
    /// Turns an account or user name into a single folder name. Unlike SanitizeKebabSegment it
    /// keeps case and inner spaces, so names that differ only in case map to different folders on
    /// case-sensitive file systems.
    /// </summary>
    private static string SanitizeUserSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("User scoped paths require a real account or user name.", nameof(value));
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            // Replacement runs before Trim, so only spaces at the ends are trimmed. For example
            // "/x " becomes "-x", and a name made only of invalid characters, such as "/", becomes
            // "-" without throwing.
            value = value.Replace(invalid, '-');
        }

        return value.Trim();
    }

    /// <summary>
    /// Produces a lowercase, hyphen-separated name. For example "  My_Widget//Key " is trimmed, '_'
    /// becomes '-', the first '/' adds '-', the second is skipped, and the letters are lowercased,
    /// giving "my-widget-key".
    /// </summary>
    private static string SanitizeKebabSegment(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Path segment cannot be empty.", parameterName);
        }

        var normalized = value.Trim();
        var builder = new System.Text.StringBuilder(normalized.Length);
        var needsSeparator = false;

        foreach (var ch in normalized)
        {
            // Whitespace, '_', '-', both slash kinds and any character the platform rejects in
            // file names all count as one separator class. Characters such as '.' are kept.
            if (char.IsWhiteSpace(ch) || ch is '_' or '-' or '/' or '\\' || Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0)
            {
                // Collapses a run of separators into one hyphen and drops separators that come
                // before the first kept character, e.g. "__abc" gives "abc".
                if (needsSeparator || builder.Length == 0)
                {
                    continue;
                }

                builder.Append('-');
                needsSeparator = true;
                continue;
            }

            builder.Append(char.ToLowerInvariant(ch));
            needsSeparator = false;
        }

        // Only a trailing hyphen can remain at this point, e.g. "abc_" builds "abc-" and returns
        // "abc".
        var sanitized = builder.ToString().Trim('-');
        // Reached for input made only of separators, such as "--", which passes the blank check
        // but leaves nothing behind.
        if (sanitized.Length == 0)
        {
            throw new ArgumentException("Path segment cannot contain only separators.", parameterName);
        }

        return sanitized;
    }

    /// <summary>
    /// Every per-user path goes through this method, so a blank name throws and the user folder is
    /// created before any feature folder or file path is returned.
    /// </summary>
    private static string GetUserRoot(string accountOrUserName)
        => EnsureDirectory(Path.Combine(GetUsersRoot(), SanitizeUserSegment(accountOrUserName)));

    /// <summary>
    /// The feature folder name is used as given without cleaning; every caller here passes a fixed
    /// literal.
    /// </summary>
    private static string GetUserFeatureDir(string accountOrUserName, string featureFolderName)
        => EnsureDirectory(Path.Combine(GetUserRoot(accountOrUserName), featureFolderName));
}

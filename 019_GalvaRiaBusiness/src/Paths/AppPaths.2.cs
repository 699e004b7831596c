/*
 * Resolves every file and folder location the application uses, in three groups: read-only
 * locations under the install directory, shared configuration under a per-platform config root,
 * and per-account data under a per-platform users root. Most directory getters pass their result
 * through EnsureDirectory, so just reading a path creates it and its parents on disk.
 * Install-relative getters create nothing, and the Wpf-named getters create only the user root,
 * not their final folder. Every per-account path goes through GetUserFeatureDir or GetUserRoot,
 * which turn the account name into one folder segment and reject blank names. Nothing is cached:
 * each call works out the platform branch again and touches the disk again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GalvaRia.Business.Paths;

public static class AppPaths
{
    /// <summary>
    /// Folder name used by the macOS and Linux config, users and log roots and by the Windows log
    /// root; changing it moves all of those roots at once.
    /// </summary>
    private const string AppFolderName = "GalvaRia";

    /// <summary>
    /// AppContext.BaseDirectory is the folder the app's assemblies were loaded from. It is never
    /// created here, and on Windows the config and users roots are placed inside it.
    /// </summary>
    public static string InstallDir => AppContext.BaseDirectory;

    /// <summary>
    /// Each read runs the platform branch in GetConfigRoot again and calls
    /// Directory.CreateDirectory. An I/O or permission failure surfaces as an exception from this
    /// getter.
    /// </summary>
    public static string ConfigDir => EnsureDirectory(GetConfigRoot());

    /// <summary>
    /// Resolved separately from ConfigDir, so on Windows logs go to the local app-data folder
    /// rather than the install directory.
    /// </summary>
    public static string LogDir => EnsureDirectory(GetLogRoot());

    /// <summary>
    /// Shared across accounts, not per account. Because ConfigDir is evaluated inside the Combine,
    /// reading this property creates the config root first.
    /// </summary>
    public static string AuthConfigDir => EnsureDirectory(Path.Combine(ConfigDir, "auth"));

    public static string DownloadsDir => EnsureDirectory(Path.Combine(ConfigDir, "downloads"));

    /// <summary>
    /// Reading this creates config, then downloads, then downloads/auth, each through its own
    /// EnsureDirectory call.
    /// </summary>
    public static string AuthDownloadsDir => EnsureDirectory(Path.Combine(DownloadsDir, "auth"));

    public static string CertDownloadsDir => EnsureDirectory(Path.Combine(DownloadsDir, "certs"));

    public static string UpdateDownloadsDir => EnsureDirectory(Path.Combine(DownloadsDir, "update"));

    public static string UpdateConfigDir => EnsureDirectory(Path.Combine(ConfigDir, "update"));

    /// <summary>
    /// Path.Combine with three parts gives config/account-analysis/lua, and CreateDirectory builds
    /// both new levels in one call.
    /// </summary>
    public static string AccountAnalysisScriptDir => EnsureDirectory(Path.Combine(ConfigDir, "account-analysis", "lua"));

    /// <summary>
    /// Per-account cache folder users/&lt;sanitized name&gt;/account-analysis. A blank name throws
    /// ArgumentException from SanitizeUserSegment.
    /// </summary>
    public static string GetAccountAnalysisCacheDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "account-analysis");
    }

    /// <summary>
    /// Builds a path under the install directory without creating anything. CombinePath skips null
    /// or whitespace segments, so GetInstallPath() with no arguments returns InstallDir itself.
    /// </summary>
    public static string GetInstallPath(params string[] segments)
    {
        return CombinePath(InstallDir, segments);
    }

    /// <summary>
    /// Unlike most config getters, this one does not use ConfigDir and does not create the
    /// directory it returns.
    /// </summary>
    public static string GetLocalWhitelistConfigDir()
    {
        // On macOS the install directory can sit inside an application bundle, so the folder is
        // placed beside the bundle rather than inside it.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var directory = new DirectoryInfo(InstallDir);
            while (directory is not null)
            {
                // Walks up from the install directory to the first ancestor whose name ends in
                // .app, ignoring case. For example, /Applications/X.app/Contents/MacOS yields
                // /Applications/X.app.config.
                if (directory.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    return directory.FullName + ".config";
                }

                // Parent is null at the file-system root, which ends the loop and falls through to
                // the install-relative default.
                directory = directory.Parent;
            }
        }

        // Reached on every non-macOS platform, and on macOS when no .app ancestor exists.
        return GetInstallPath("config");
    }

    /// <summary>
    /// Prepend puts res first, so GetResourcePath("sounds", "a.wav") becomes
    /// &lt;install&gt;/res/sounds/a.wav. With no arguments it returns &lt;install&gt;/res.
    /// </summary>
    public static string GetResourcePath(params string[] segments)
    {
        return CombinePath(InstallDir, Prepend("res", segments));
    }

    /// <summary>
    /// Same scheme as GetResourcePath but with a modules prefix; nothing is created.
    /// </summary>
    public static string GetModulePath(params string[] segments)
    {
        return CombinePath(InstallDir, Prepend("modules", segments));
    }

    public static string GetFutureSecurityListDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "future-security-list");
    }

    /// <summary>
    /// Only the containing folder is created, not the JSON file itself, so readers must handle the
    /// file being absent.
    /// </summary>
    public static string GetFutureSecurityListPath(string accountOrUserName)
    {
        return Path.Combine(GetFutureSecurityListDir(accountOrUserName), "future-security-list.json");
    }

    public static string GetStockSecurityListDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "stock-security-list");
    }

    public static string GetStockSecurityListPath(string accountOrUserName)
    {
        return Path.Combine(GetStockSecurityListDir(accountOrUserName), "stock-security-list.json");
    }

    public static string GetQuoteRangeListDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "quote-range-list");
    }

    public static string GetQuoteRangeListPath(string accountOrUserName)
    {
        return Path.Combine(GetQuoteRangeListDir(accountOrUserName), "quote-range-list.json");
    }

    public static string GetMiniAssistDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "mini-assist");
    }

    public static string GetMiniAssistSettingsPath(string accountOrUserName)
    {
        return Path.Combine(GetMiniAssistDir(accountOrUserName), "mini-assist-settings.json");
    }

    /// <summary>
    /// Per-account folder shared by many chart-related files below. Despite the parameter name, it
    /// takes any account or user name and sanitizes it the same way.
    /// </summary>
    public static string GetChartConfigDir(string account)
    {
        return GetUserFeatureDir(account, "chart");
    }

    public static string GetChartConfigPath(string account)
    {
        return Path.Combine(GetChartConfigDir(account), "chart-config.json");
    }

    public static string GetChartPreferencePath(string accountOrUserName)
    {
        return Path.Combine(GetChartConfigDir(accountOrUserName), "chart-preferences.json");
    }

    public static string GetIndicatorShortcutListPath(string accountOrUserName)
    {
        return Path.Combine(GetChartConfigDir(accountOrUserName), "indicator-shortcut-list.json");
    }

    public static string GetIndicatorGroupLayoutPath(string accountOrUserName)
    {
        return Path.Combine(GetChartConfigDir(accountOrUserName), "indicator-group-layout.json");
    }

    /// <summary>
    /// Differs from GetIndexSettingDir, which uses an index-setting folder. Only the user root is
    /// created here, so the index_setting folder may not exist yet.
    /// </summary>
    public static string GetWpfIndexShowFuturesConfigPath(string accountOrUserName)
    {
        return Path.Combine(GetUserRoot(accountOrUserName), "index_setting", "index_show_futures.ini");
    }

    public static string GetChartOverlayConfigPath(string accountOrUserName)
    {
        return Path.Combine(GetChartConfigDir(accountOrUserName), "chart-overlay-config.json");
    }

    public static string GetChartPeriodSettingsPath(string accountOrUserName)
    {
        return Path.Combine(GetChartConfigDir(accountOrUserName), "chart-period-settings.json");
    }

    /// <summary>
    /// Per-user grid header folder. The install-side template with the same folder and file names
    /// is returned by GetGridTemplatePath.
    /// </summary>
    public static string GetGridConfigDir(string userName)
    {
        return GetUserFeatureDir(userName, "grid-header-template");
    }

    public static string GetGridHeadersPath(string userName)
    {
        return Path.Combine(GetGridConfigDir(userName), "grid-headers.xml");
    }

    public static string GetGridColumnStateDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "grid-columns");
    }

    /// <summary>
    /// widgetKey becomes a lowercase, hyphenated file name, so "Order Book" maps to
    /// order-book.json. A blank key, or one made only of separators, throws ArgumentException.
    /// </summary>
    public static string GetGridColumnStatePath(string accountOrUserName, string widgetKey)
    {
        return Path.Combine(GetGridColumnStateDir(accountOrUserName), SanitizeKebabSegment(widgetKey, nameof(widgetKey)) + ".json");
    }

    public static string GetTradeConfigDir(string account)
    {
        return GetUserFeatureDir(account, "trade");
    }

    public static string GetUserAuthDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "auth");
    }

    /// <summary>
    /// Public wrapper that exposes the created, sanitized per-account root to callers outside this
    /// class.
    /// </summary>
    public static string GetUserRootDir(string accountOrUserName)
    {
        return GetUserRoot(accountOrUserName);
    }

    /// <summary>
    /// Per-account file under users/&lt;name&gt;/auth, separate from the shared config/auth folder
    /// exposed by AuthConfigDir.
    /// </summary>
    public static string GetPassportPreviewPath(string accountOrUserName)
    {
        return Path.Combine(GetUserAuthDir(accountOrUserName), "passport-preview.txt");
    }

    public static string GetHistoryAccountConfigPath(string account)
    {
        return Path.Combine(GetUserFeatureDir(account, "personal-center"), "history-account-config.json");
    }

    public static string GetBigTransactionConfigPath(string account)
    {
        return Path.Combine(GetChartConfigDir(account), "big-transaction-config.xml");
    }

    public static string GetCommodityDataIndicatorConfigPath(string account)
    {
        return Path.Combine(GetChartConfigDir(account), "commodity-data-indicator-config.json");
    }

    public static string GetUgcConfigDir(string account)
    {
        return GetUserFeatureDir(account, "ugc");
    }

    public static string GetUgcVersionPath(string account)
    {
        return Path.Combine(GetUgcConfigDir(account), "ugc-version.json");
    }

    public static string GetIndexSettingDir(string account)
    {
        return GetUserFeatureDir(account, "index-setting");
    }

    public static string GetDiyArbitrageDir(string account)
    {
        return GetUserFeatureDir(account, "diy-arbitrage");
    }

    public static string GetIndicatorRoot(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "indicator");
    }

    /// <summary>
    /// Two folders are ensured: the indicator feature folder through GetUserFeatureDir, then
    /// cloud-indicator beneath it.
    /// </summary>
    public static string GetCloudIndicatorDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "cloud-indicator"));
    }

    public static string GetIndicatorRuntimeCacheDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetChartConfigDir(accountOrUserName), "indicator-cache"));
    }

    public static string GetCloudDraftIndicatorDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "cloud-draft-indicator"));
    }

    public static string GetIndicatorCandleDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "candle"));
    }

    public static string GetIndicatorTrendDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "trend"));
    }

    /// <summary>
    /// Nested under the candle folder, so three levels are ensured in turn: indicator, candle, then
    /// jalsavan-indicator.
    /// </summary>
    public static string GetJalsavanIndicatorDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetIndicatorCandleDir(accountOrUserName), "jalsavan-indicator"));
    }

    public static string GetCustomIndicatorDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetIndicatorRoot(accountOrUserName), "custom-indicator"));
    }

    /// <summary>
    /// The Wpf-named getters point at a separate layout under users/&lt;name&gt;/function with
    /// PascalCase names. Only the user root is created, so the function subfolders may be missing.
    /// </summary>
    public static string GetWpfCustomIndicatorDir(string accountOrUserName)
    {
        return Path.Combine(GetUserRoot(accountOrUserName), "function", "CustomIndicator");
    }

    public static string GetWpfCloudIndicatorDir(string accountOrUserName)
    {
        return Path.Combine(GetUserRoot(accountOrUserName), "function", "CloudIndicator");
    }

    public static string GetWpfCloudDraftIndicatorDir(string accountOrUserName)
    {
        return Path.Combine(GetUserRoot(accountOrUserName), "function", "CloudDraftIndicator");
    }

    public static string GetWpfJalsavanIndicatorDir(string accountOrUserName)
    {
        return Path.Combine(GetUserRoot(accountOrUserName), "function", "candle", "JalsavanIndicator");
    }

    public static string GetWpfCandleFunctionDir(string accountOrUserName)
    {
        return Path.Combine(GetUserRoot(accountOrUserName), "function", "candle");
    }

    /// <summary>
    /// isCandle selects the candle or trend folder as the parent, then main is appended and
    /// created; true gives indicator/candle/main.
    /// </summary>
    public static string GetIndicatorMainDir(string accountOrUserName, bool isCandle)
    {
        return EnsureDirectory(Path.Combine(isCandle ? GetIndicatorCandleDir(accountOrUserName) : GetIndicatorTrendDir(accountOrUserName), "main"));
    }

    public static string GetDrawLineV2DataDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "draw-line-v2");
    }

    public static string GetDrawLineV2SyncStatePath(string accountOrUserName)
    {
        return Path.Combine(GetDrawLineV2DataDir(accountOrUserName), "sync-state.json");
    }

    public static string GetAiAgentConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "ai-agent"));
    }

    public static string GetAiAgentRuntimeSettingsPath()
    {
        return Path.Combine(GetAiAgentConfigDir(), "ai-agent-runtime.json");
    }

    /// <summary>
    /// Uses the same ai-agent folder name as GetAiAgentConfigDir, but this one is under the
    /// per-account root, not the shared ConfigDir.
    /// </summary>
    public static string GetCallaTroAgentDataDir(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetUserFeatureDir(accountOrUserName, "ai-agent"), "callatro"));
    }

    /// <summary>
    /// Shared across all accounts under config/auth, unlike GetUserAuthDir, which is per account.
    /// </summary>
    public static string GetDeviceFingerprintPath()
    {
        return Path.Combine(AuthConfigDir, "device-fingerprint.json");
    }

    public static string GetReduceLevelDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "reduce-level");
    }

    public static string GetReduceLevelPath(string accountOrUserName)
    {
        return Path.Combine(GetReduceLevelDir(accountOrUserName), "reduce-level-market.json");
    }

    /// <summary>
    /// storageKey is kebab-normalized and prefixed, so "Main Screen" maps to
    /// diy-layout-main-screen.json in the per-account diy-layout folder.
    /// </summary>
    public static string GetDiyLayoutPath(string accountOrUserName, string storageKey)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "diy-layout"), "diy-layout-" + SanitizeKebabSegment(storageKey, nameof(storageKey)) + ".json");
    }

    public static string GetMarketPageStatePath(string accountOrUserName)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "market-page"), "market-page-state.json");
    }

    public static string GetDiyPageTemplatePath(string accountOrUserName)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "diy-page-template"), "diy-page-templates.json");
    }

    public static string GetCloudWarnConfigDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "cloud-warn");
    }

    public static string GetCloudWarnStatusCachePath(string accountOrUserName)
    {
        return Path.Combine(GetCloudWarnConfigDir(accountOrUserName), "cloud-warn-status.json");
    }

    public static string GetCloudWarnLineLockStatePath(string accountOrUserName)
    {
        return Path.Combine(GetCloudWarnConfigDir(accountOrUserName), "cloud-warn-line-lock-state.json");
    }

    public static string GetGmsStateDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "gms");
    }

    public static string GetGmsUdidPath(string accountOrUserName)
    {
        return Path.Combine(GetGmsStateDir(accountOrUserName), "gms-udid.txt");
    }

    /// <summary>
    /// Shared gms configuration under ConfigDir, distinct from the per-account gms folder returned
    /// by GetGmsStateDir.
    /// </summary>
    public static string GetGmsConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "gms"));
    }

    public static string GetGmsConfigPath()
    {
        return Path.Combine(GetGmsConfigDir(), "gms-config.json");
    }

    public static string GetKeyboardElfStateDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "keyboard-elf");
    }

    public static string GetKeyboardElfRecentPath(string accountOrUserName)
    {
        return Path.Combine(GetKeyboardElfStateDir(accountOrUserName), "keyboard-elf-recent.json");
    }

    public static string GetMessageCenterStateDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "message-center");
    }

    public static string GetMessageCenterStatePath(string accountOrUserName)
    {
        return Path.Combine(GetMessageCenterStateDir(accountOrUserName), "message-center.json");
    }

    public static string GetNotificationCenterDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "notification-center");
    }

    public static string GetQuoteMarkPath(string accountOrUserName)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "quote-mark"), "quote-marks.json");
    }

    public static string GetNotePath(string accountOrUserName)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "note"), "notes.json");
    }

    public static string GetRecentSecuritiesDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "recent-securities");
    }

    public static string GetRecentSecuritiesPath(string accountOrUserName)
    {
        return Path.Combine(GetRecentSecuritiesDir(accountOrUserName), "recent-securities.json");
    }

    public static string GetWorkspaceStateDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "workspace-state");
    }

    public static string GetWorkspaceStatePath(string accountOrUserName)
    {
        return Path.Combine(GetWorkspaceStateDir(accountOrUserName), "workspace-state.json");
    }

    public static string GetRightConfigDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "rights");
    }

    public static string GetRightConfigPath(string accountOrUserName)
    {
        return Path.Combine(GetRightConfigDir(accountOrUserName), "rights-config.xml");
    }

    /// <summary>
    /// The folder is named http-replace-test; both this getter and GetHttpReplaceConfigPath resolve
    /// into it.
    /// </summary>
    public static string GetHttpConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "http-replace-test"));
    }

    public static string GetHttpReplaceConfigPath()
    {
        return Path.Combine(GetHttpConfigDir(), "http-replace-config.json");
    }

    public static string GetNetworkConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "network"));
    }

    public static string GetNetworkProxySettingsPath()
    {
        return Path.Combine(GetNetworkConfigDir(), "network-proxy.json");
    }

    public static string GetAppearanceConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "appearance"));
    }

    public static string GetAppearanceSettingsPath()
    {
        return Path.Combine(GetAppearanceConfigDir(), "appearance-settings.json");
    }

    public static string GetThemesDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "themes"));
    }

    public static string GetBottomIndexConfigDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "bottom-index");
    }

    public static string GetBottomIndexConfigPath(string accountOrUserName)
    {
        return Path.Combine(GetBottomIndexConfigDir(accountOrUserName), "bottom-index-config.xml");
    }

    /// <summary>
    /// Chart settings shared by all accounts; per-account chart files use GetChartConfigDir
    /// instead.
    /// </summary>
    public static string GetChartSharedConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "chart"));
    }

    public static string GetTradeLineStyleSettingsPath()
    {
        return Path.Combine(GetChartSharedConfigDir(), "trade-line-styles.json");
    }

    public static string GetChartDisplaySettingsPath(string accountOrUserName)
    {
        return Path.Combine(GetChartConfigDir(accountOrUserName), "chart-display-settings.json");
    }

    public static string GetQuoteConnectivityConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "quote-connectivity"));
    }

    public static string GetFuturesDnsPath()
    {
        return Path.Combine(GetQuoteConnectivityConfigDir(), "futures-dns.xml");
    }

    public static string GetDataCenterConfigPath()
    {
        return Path.Combine(GetQuoteConnectivityConfigDir(), "data-center.xml");
    }

    public static string GetLoggingConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "logging"));
    }

    public static string GetLoggerConfigPath()
    {
        return Path.Combine(GetLoggingConfigDir(), "logger.xml");
    }

    public static string GetDefaultLayoutsDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "default-layouts"));
    }

    public static string GetFuturesContractDefaultLayoutPath()
    {
        return Path.Combine(GetDefaultLayoutsDir(), "futures-contract-default-layout.json");
    }

    public static string GetLoginNoticeDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "login-notice"));
    }

    public static string GetLoginNoticeStatePath()
    {
        return Path.Combine(GetLoginNoticeDir(), "login-notice-state.xml");
    }

    public static string GetFuturesDataBackupDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "futures-data-backup"));
    }

    public static string GetFuturesDataBackupDbPath()
    {
        return Path.Combine(GetFuturesDataBackupDir(), "futures-data-backup.db");
    }

    public static string GetCodeDbDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "code-db"));
    }

    /// <summary>
    /// fileName is combined as given, without the kebab normalization used for grid and layout
    /// keys. Only the code-db folder is created.
    /// </summary>
    public static string GetCodeDbPath(string fileName)
    {
        return Path.Combine(GetCodeDbDir(), fileName);
    }

    public static string GetCodeDecimalDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "code-decimal"));
    }

    public static string GetMarketDecimalRulesPath()
    {
        return Path.Combine(GetCodeDecimalDir(), "market-decimal-rules.json");
    }

    public static string GetAiConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "ai"));
    }

    public static string GetAiClientSettingsPath()
    {
        return Path.Combine(GetAiConfigDir(), "ai-client-settings.json");
    }

    public static string GetAiSecretStorePath()
    {
        return Path.Combine(GetAiConfigDir(), "ai-secret-store.json");
    }

    public static string GetAiLayoutTemplatePath()
    {
        return Path.Combine(GetAiConfigDir(), "ai-layout-templates.json");
    }

    public static string GetAiAssistantPromptsPath()
    {
        return Path.Combine(GetAiConfigDir(), "ai-assistant-prompts.json");
    }

    public static string GetCommunityConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "community"));
    }

    public static string GetCommunityReLoginSmsMarkerPath()
    {
        return Path.Combine(GetCommunityConfigDir(), "re-login-sms-marker.txt");
    }

    public static string GetOptionTConfigDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "option-t"));
    }

    public static string GetOptionTMarketSortPath()
    {
        return Path.Combine(GetOptionTConfigDir(), "option-t-market-sort.json");
    }

    public static string GetOptionTSelectedKindPath()
    {
        return Path.Combine(GetOptionTConfigDir(), "option-t-selected-kind.json");
    }

    public static string GetOptionTStockLinkPath()
    {
        return Path.Combine(GetOptionTConfigDir(), "stocklink.ini");
    }

    /// <summary>
    /// These three option files share a per-account option-t folder, whereas GetOptionTConfigDir's
    /// option-t folder sits under the shared ConfigDir.
    /// </summary>
    public static string GetOptionRankFilterPath(string accountOrUserName)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "option-t"), "option-rank-filter.json");
    }

    public static string GetOptionWatchFilterPath(string accountOrUserName)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "option-t"), "option-watch-filter.json");
    }

    public static string GetOptionWatchSettingsPath(string accountOrUserName)
    {
        return Path.Combine(GetUserFeatureDir(accountOrUserName, "option-t"), "option-watch-settings.json");
    }

    public static string GetOptionAnalysisPreferenceDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "option-analysis");
    }

    public static string GetOptionAnalysisPreferencePath(string accountOrUserName)
    {
        return Path.Combine(GetOptionAnalysisPreferenceDir(accountOrUserName), "option-analysis-preferences.json");
    }

    public static string GetPositionAnalysisPreferenceDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "position-analysis");
    }

    public static string GetPositionAnalysisPreferencePath(string accountOrUserName)
    {
        return Path.Combine(GetPositionAnalysisPreferenceDir(accountOrUserName), "position-analysis-preferences.json");
    }

    public static string GetOptionScanPreferenceDir(string accountOrUserName)
    {
        return GetUserFeatureDir(accountOrUserName, "option-scan");
    }

    public static string GetOptionScanPreferencePath(string accountOrUserName)
    {
        return Path.Combine(GetOptionScanPreferenceDir(accountOrUserName), "option-scan-preferences.json");
    }

    public static string GetWebViewDataDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "webview"));
    }

    public static string GetWebViewDebugSettingsPath()
    {
        return Path.Combine(GetWebViewDataDir(), "webview-debug-settings.json");
    }

    public static string GetWebPageSourceSettingsPath()
    {
        return Path.Combine(GetWebViewDataDir(), "web-page-source-settings.json");
    }

    /// <summary>
    /// Install-relative and not created, unlike the ConfigDir-based getters above.
    /// </summary>
    public static string GetUserAgreementDir()
    {
        return GetInstallPath("config", "user-agreement");
    }

    public static string GetUserAgreementPath()
    {
        return Path.Combine(GetUserAgreementDir(), "user-agreement.txt");
    }

    public static string GetLicenseDir()
    {
        return GetInstallPath("config", "license");
    }

    public static string GetAvaloniaLicensePath()
    {
        return Path.Combine(GetLicenseDir(), "avalonia-mit-license.txt");
    }

    /// <summary>
    /// Indicator definitions and the Python mapping files are read from the install config tree,
    /// and their folders are never created.
    /// </summary>
    public static string GetIndicatorDefinitionPath()
    {
        return GetInstallPath("config", "mylanguage-system-func", "indicator-config.json");
    }

    public static string GetPythonIndicatorCompatibilityMappingPath()
    {
        return GetInstallPath("config", "mylanguage-system-func", "python-indicator-local-mappings.json");
    }

    public static string GetPythonIndicatorCompatibilityFormulaDir()
    {
        return GetInstallPath("config", "mylanguage-system-func", "python-indicator-local-formulas");
    }

    public static string GetHxPerformanceDir()
    {
        return GetInstallPath("hxperformance");
    }

    /// <summary>
    /// Install-side template that uses the same grid-header-template/grid-headers.xml names as the
    /// per-user GetGridHeadersPath.
    /// </summary>
    public static string GetGridTemplatePath()
    {
        return GetInstallPath("config", "grid-header-template", "grid-headers.xml");
    }

    public static string GetIndicatorErrorMessagePath()
    {
        return GetResourcePath("IndicatorErrorMsg", "errormsg.json");
    }

    public static string GetSystemIndicatorCandleDir()
    {
        return GetModulePath("function", "candle");
    }

    public static string GetSystemCloudIndicatorDir()
    {
        return GetModulePath("function", "CloudIndicator");
    }

    public static string GetMyLanguageFuncLibPath()
    {
        return GetModulePath("MyLanguageFuncLib", "all_func.json");
    }

    /// <summary>
    /// Resolves under install modules/Image, whereas GetIndicatorImagePath resolves under
    /// ConfigDir/modules/Images, which is created on access.
    /// </summary>
    public static string GetModuleImagePath(string fileName)
    {
        return GetModulePath("Image", fileName);
    }

    public static string GetIndicatorImageDir()
    {
        return EnsureDirectory(Path.Combine(ConfigDir, "modules", "Images"));
    }

    public static string GetIndicatorImagePath(string fileName)
    {
        return Path.Combine(GetIndicatorImageDir(), fileName);
    }

    public static string GetSoundResourcePath(string soundName)
    {
        return GetResourcePath("sounds", soundName);
    }

    /// <summary>
    /// On Windows this uses the system Media folder, for example
    /// C:\Windows\Media\&lt;soundName&gt;; elsewhere it uses the bundled res/sounds copy. Whether
    /// the file exists is not checked.
    /// </summary>
    public static string GetSoundPath(string soundName)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", soundName);
        }

        return GetSoundResourcePath(soundName);
    }

    /// <summary>
    /// The folder name is plain concatenation, so prefix ab and company 42 give abdata42 under
    /// downloads/certs. Neither part is sanitized, and the folder is created.
    /// </summary>
    public static string GetCertDownloadDir(string providerPrefix, string companyId)
    {
        return EnsureDirectory(Path.Combine(CertDownloadsDir, providerPrefix + "data" + companyId));
    }

    /// <summary>
    /// Windows keeps configuration beside the binaries and macOS uses Application Support. Other
    /// platforms read XDG_CONFIG_HOME, falling back to ~/.config.
    /// </summary>
    private static string GetConfigRoot()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(InstallDir, "config");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName,
                "config");
        }

        var xdgConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // An XDG_CONFIG_HOME that is set but contains only whitespace is treated as unset.
        if (!string.IsNullOrWhiteSpace(xdgConfigHome))
        {
            return Path.Combine(xdgConfigHome, AppFolderName, "config");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config",
            AppFolderName,
            "config");
    }

    /// <summary>
    /// Same branch order as GetConfigRoot, but non-Windows, non-macOS platforms use the data
    /// location: XDG_DATA_HOME, otherwise ~/.local/share.
    /// </summary>
    private static string GetUsersRoot()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(InstallDir, "users");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                AppFolderName,
                "users");
        }

        var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (!string.IsNullOrWhiteSpace(xdgDataHome))
        {
            return Path.Combine(xdgDataHome, AppFolderName, "users");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local",
            "share",
            AppFolderName,
            "users");
    }

    /// <summary>
    /// No environment variable is consulted on any branch. Windows uses local app data, macOS uses
    /// ~/Library/Logs, and others use ~/.local/state/GalvaRia/logs.
    /// </summary>
    private static string GetLogRoot()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppFolderName,
                "logs");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Logs",
                AppFolderName);
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local",
            "state",
            AppFolderName,
            "logs");
    }

    /// <summary>
    /// CreateDirectory makes all missing parents and does nothing when the folder already exists,
    /// so repeated calls only re-check. The input is returned unchanged so calls can be chained.
    /// </summary>
    private static string EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    private static string CombinePath(string basePath, params string[] segments)
    {
        // A null or empty array returns the base path unchanged.
        if (segments is null || segments.Length == 0)
        {
            return basePath;
        }

        var result = basePath;
        foreach (var segment in segments)
        {
            // Blank segments are dropped rather than passed to Path.Combine, so ("config", "",
            // "x") yields <base>/config/x.
            if (string.IsNullOrWhiteSpace(segment))
            {
                continue;
            }

            result = Path.Combine(result, segment);
        }

        return result;
    }

    /// <summary>
    /// Builds a new array one element longer than segments. A null or empty input gives a
    /// single-element array, for example Prepend("res", null) is ["res"].
    /// </summary>
    private static string[] Prepend(string firstSegment, string[] segments)
    {
        var values = new string[(segments?.Length ?? 0) + 1];
        values[0] = firstSegment;
        if (segments is not null && segments.Length > 0)
        {
            Array.Copy(segments, 0, values, 1, segments.Length);
        }

        return values;
    }

    /// <summary>
    /// Turns an account or user name into the single folder name that GetUserRoot appends to the
    /// users root.
    /// </summary>
    private static string SanitizeUserSegment(string value)
    {
        // Without this check a blank name would combine to the users root itself, mixing
        // per-account files into the shared folder.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("User scoped paths require a real account or user name.", nameof(value));
        }

        // Each character the current platform forbids in file names becomes a hyphen; for example
        // a/b becomes a-b on every platform.
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidChar, '-');
        }

        // Trim runs after the replacement, so " bob " becomes bob while inner spaces and hyphens
        // are kept.
        return value.Trim();
    }

    /// <summary>
    /// Stricter than SanitizeUserSegment: the result is lowercase, with runs of separators
    /// collapsed to single hyphens.
    /// </summary>
    private static string SanitizeKebabSegment(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Path segment cannot be empty.", parameterName);
        }

        var builder = new System.Text.StringBuilder(value.Length);
        // Remembers whether a hyphen was just written, so a run of separators produces only one.
        var previousWasSeparator = false;
        var normalized = value.Trim();
        for (var index = 0; index < normalized.Length; index++)
        {
            var ch = normalized[index];
            // Whitespace, underscore, hyphen, both slash kinds and any invalid file-name character
            // all count as separators.
            if (char.IsWhiteSpace(ch) || ch == '_' || ch == '-' || ch == '/' || ch == '\\' || Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0)
            {
                // Separators are skipped while the builder is empty, which drops leading ones;
                // each later run writes a single hyphen.
                if (!previousWasSeparator && builder.Length > 0)
                {
                    builder.Append('-');
                    previousWasSeparator = true;
                }

                continue;
            }

            // ToLowerInvariant keeps the result the same under any current culture.
            builder.Append(char.ToLowerInvariant(ch));
            previousWasSeparator = false;
        }

        // Only a trailing hyphen can remain here, since leading ones were never written. For
        // example, "  Order__Book-- " becomes order-book.
        var result = builder.ToString().Trim('-');
        // Input made only of separators, such as "__", leaves an empty result and is rejected.
        if (result.Length == 0)
        {
            throw new ArgumentException("Path segment cannot contain only separators.", parameterName);
        }

        return result;
    }

    /// <summary>
    /// Creates users/&lt;sanitized name&gt; on every call. Every per-account getter, including the
    /// Wpf-named ones, reaches the disk through here.
    /// </summary>
    private static string GetUserRoot(string accountOrUserName)
    {
        return EnsureDirectory(Path.Combine(GetUsersRoot(), SanitizeUserSegment(accountOrUserName)));
    }

    /// <summary>
    /// featureFolderName is not sanitized; every caller in this class passes a fixed literal. Each
    /// call ensures both the user root and this subfolder exist.
    /// </summary>
    private static string GetUserFeatureDir(string accountOrUserName, string featureFolderName)
    {
        return EnsureDirectory(Path.Combine(GetUserRoot(accountOrUserName), featureFolderName));
    }
}

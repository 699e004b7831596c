/*
 * Holds one ordered list of web scenarios, each pairing debug-console labels and a bridge mode
 * with a scenario-name predicate and a bridge factory. ResolveBridgeMode turns a scenario string
 * into a mode unless a mode was already requested. CreateBridgeObject then builds a new bridge for
 * the mode carried in the browser options. Both take the first entry that matches, so list order
 * decides any overlap. The debug console sees a filtered copy, taken once at type initialization
 * and exposed as public records without predicates or factories.
 */
using System.Linq;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// Web 场景登记项。调试入口和内嵌浏览器共享同一份场景/桥接工厂元数据。
    /// </summary>
    internal sealed record GalvaRiaWebBridgeScenarioRegistration(
        string DebugDisplayName,
        string DebugScenario,
        GalvaRiaWebBridgeMode BridgeMode,
        System.Func<string, bool> MatchesScenario,
        System.Func<GalvaRiaBrowserOptions, GalvaRiaWebBridgeObjectBase> CreateBridgeObject,
        bool IsVisibleInDebugConsole = true);
    /// <summary>
    /// A scenario listed in the web bridge debug console.
    /// </summary>
    public sealed record GalvaRiaWebBridgeDebugScenario(string DisplayName, string Scenario, GalvaRiaWebBridgeMode BridgeMode);

    /// <summary>
    /// The debug console's public view of the registry's debug scenarios.
    /// </summary>
    public static class GalvaRiaWebBridgeDebugScenarioCatalog
    {
        /// <summary>
        /// Materialized once from DebugScenarios when the catalog type initializes, keeping
        /// registry order and carrying only the display name, scenario and mode.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<GalvaRiaWebBridgeDebugScenario> Items { get; } =
            GalvaRiaWebBridgeScenarioRegistry.DebugScenarios
                .Select(item => new GalvaRiaWebBridgeDebugScenario(item.DebugDisplayName, item.DebugScenario, item.BridgeMode))
                .ToArray();
    }

    /// <summary>
    /// 登记当前受测浏览器能力。新增能力时只应扩展本注册表，不再追加并排 switch。
    /// </summary>
    internal static class GalvaRiaWebBridgeScenarioRegistry
    {
        /// <summary>
        /// Order matters because both lookups take the first match. The generic entry's predicate
        /// always returns false, so no scenario string resolves to Generic; that mode is reached
        /// only by requesting it directly. Entries hidden from the debug console still resolve and
        /// can still be created.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<GalvaRiaWebBridgeScenarioRegistration> ScenarioItems =
        [
            new(
                "通用新页面",
                "WebProtocolDebug",
                GalvaRiaWebBridgeMode.Generic,
                _ => false,
                _ => new GalvaRiaGenericWebBridgeObject(),
                IsVisibleInDebugConsole: true),
            new(
                "用户反馈",
                "UserFeedback",
                GalvaRiaWebBridgeMode.Feedback,
                scenario => Matches(scenario, "UserFeedback"),
                _ => new GalvaRiaFeedbackWebBridgeObject()),
            new(
                "社区",
                "Community",
                GalvaRiaWebBridgeMode.Community,
                scenario => Matches(scenario, "Community"),
                options => new GalvaRiaCommunityWebBridgeObject(options.PagePatches)),
            new(
                "基差",
                "Basis",
                GalvaRiaWebBridgeMode.Basis,
                scenario => Matches(scenario, "Basis"),
                _ => new GalvaRiaBasisWebBridgeObject()),
            new(
                "登录",
                "Login",
                GalvaRiaWebBridgeMode.Login,
                IsLoginScenario,
                options => new GalvaRiaLoginWebBridgeObject(options.EmbeddedLogin, options.EmbeddedSmsAgreement)),
            new(
                "风险测评",
                "RiskVerification",
                GalvaRiaWebBridgeMode.RiskVerification,
                scenario => Matches(scenario, "RiskVerification"),
                _ => new GalvaRiaRiskVerificationWebBridgeObject()),
            new(
                "资讯",
                "Discovery",
                GalvaRiaWebBridgeMode.Discovery,
                scenario => Matches(scenario, "Discovery"),
                options => new GalvaRiaDiscoveryWebBridgeObject(options)),
            new(
                "关联品种",
                "FuturesProductChains",
                GalvaRiaWebBridgeMode.FuturesProductChains,
                scenario => Matches(scenario, "FuturesProductChains"),
                _ => new GalvaRiaFuturesProductChainsWebBridgeObject()),
            new(
                "期权分析",
                "OptionAnalysis",
                GalvaRiaWebBridgeMode.OptionAnalysis,
                scenario => Matches(scenario, "OptionAnalysis"),
                _ => new GalvaRiaOptionAnalysisWebBridgeObject()),
            new(
                "云端预警",
                "CloudWarn",
                GalvaRiaWebBridgeMode.CloudWarn,
                scenario => Matches(scenario, "CloudWarn"),
                _ => new GalvaRiaCloudWarnWebBridgeObject()),
            new(
                "期权扫描",
                "OptionScan",
                GalvaRiaWebBridgeMode.OptionScan,
                scenario => Matches(scenario, "OptionScan"),
                _ => new GalvaRiaOptionScanWebBridgeObject()),
            new(
                "期权总览",
                "OptionMarketOverview",
                GalvaRiaWebBridgeMode.OptionMarketOverview,
                scenario => Matches(scenario, "OptionMarketOverview"),
                _ => new GalvaRiaOptionMarketOverviewWebBridgeObject()),
            new(
                "外汇概览",
                "ForexOverview",
                GalvaRiaWebBridgeMode.ForexOverview,
                scenario => Matches(scenario, "ForexOverview"),
                options => new GalvaRiaForexOverviewWebBridgeObject(options.PagePatches),
                IsVisibleInDebugConsole: false),
            new(
                "热力图",
                "SectorHeatmap",
                GalvaRiaWebBridgeMode.SectorHeatmap,
                scenario => Matches(scenario, "SectorHeatmap"),
                _ => new GalvaRiaSectorHeatmapWebBridgeObject()),
            new(
                "持仓分析",
                "PositionAnalysis",
                GalvaRiaWebBridgeMode.PositionAnalysis,
                scenario => Matches(scenario, "PositionAnalysis"),
                _ => new GalvaRiaPositionAnalysisWebBridgeObject()),
            new(
                "银期转账历史流水",
                "TransferHistory",
                GalvaRiaWebBridgeMode.TransferHistory,
                scenario => Matches(scenario, "TransferHistory"),
                _ => new GalvaRiaTransferHistoryWebBridgeObject()),
            new(
                "条件单风险测评",
                "ConditionSign",
                GalvaRiaWebBridgeMode.ConditionSign,
                scenario => Matches(scenario, "ConditionSign"),
                _ => new GalvaRiaConditionSignWebBridgeObject()),
            new(
                "指标网页",
                "IndicatorSquare",
                GalvaRiaWebBridgeMode.IndicatorSquare,
                IsIndicatorWebScenario,
                options => new GalvaRiaIndicatorSquareWebBridgeObject(options))
        ];

        /// <summary>
        /// Keeps registry order; with the current list, every entry except the forex overview
        /// appears here.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<GalvaRiaWebBridgeScenarioRegistration> DebugScenarios { get; } = ScenarioItems
            .Where(item => item.IsVisibleInDebugConsole)
            .ToArray();

        /// <summary>
        /// Returns null when no entry has options.BridgeMode, e.g. GalvaRiaWebBridgeMode.None. Each
        /// call creates a new bridge object.
        /// </summary>
        internal static GalvaRiaWebBridgeObjectBase? CreateBridgeObject(GalvaRiaBrowserOptions options)
        {
            // Matches on mode, not on scenario name, so a mode returned by ResolveBridgeMode finds
            // its own factory here. Each factory receives the same options; some read page patches
            // or login settings, some take the whole options object, and others ignore it.
            return ScenarioItems
                .FirstOrDefault(item => item.BridgeMode == options.BridgeMode)
                ?.CreateBridgeObject(options);
        }

        /// <summary>
        /// An explicit mode always wins over the scenario text. With None, the first entry whose
        /// predicate accepts the scenario supplies the mode; for example, "optionscan" resolves to
        /// OptionScan because matching ignores case. An unknown or empty name stays None.
        /// </summary>
        internal static GalvaRiaWebBridgeMode ResolveBridgeMode(string scenario, GalvaRiaWebBridgeMode requestedMode)
        {
            if (requestedMode != GalvaRiaWebBridgeMode.None)
            {
                return requestedMode;
            }

            return ScenarioItems.FirstOrDefault(item => item.MatchesScenario(scenario))?.BridgeMode
                ?? GalvaRiaWebBridgeMode.None;
        }

        private static bool Matches(string scenario, string expected)
        {
            // Uses an ordinal comparison that ignores case; a null scenario simply fails to match.
            return string.Equals(scenario, expected, System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsIndicatorWebScenario(string scenario)
        {
            // Six page names share the single IndicatorSquare mode and factory.
            return Matches(scenario, "IndicatorSquare")
                || Matches(scenario, "IndicatorPublish")
                || Matches(scenario, "IndicatorDetail")
                || Matches(scenario, "IndicatorBacktest")
                || Matches(scenario, "IndicatorBacktestResult")
                || Matches(scenario, "IndicatorLinkedPage");
        }

        private static bool IsLoginScenario(string scenario)
        {
            // Blank text returns early; Matches would reject it anyway.
            if (string.IsNullOrWhiteSpace(scenario))
            {
                return false;
            }
            // Accepts both English and Chinese names, and all of them map to Login mode.
            return Matches(scenario, "SmsLogin")
                || Matches(scenario, "ScanLogin")
                || Matches(scenario, "RegisterLogin")
                || Matches(scenario, "WechatLogin")
                || Matches(scenario, "QQLogin")
                || Matches(scenario, "WeiboLogin")
                || Matches(scenario, "注册账号")
                || Matches(scenario, "扫码登录")
                || Matches(scenario, "微信登录")
                || Matches(scenario, "QQ登录")
                || Matches(scenario, "微博登录");
        }
    }
}

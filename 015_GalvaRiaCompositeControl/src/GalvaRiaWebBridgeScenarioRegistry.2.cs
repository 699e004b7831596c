/*
 * Builds the one table that links scenario names and bridge modes to factories for bridge objects.
 * ResolveBridgeMode turns a scenario name into a mode unless the caller already supplied one, and
 * CreateBridgeObject then finds the registration with that mode and calls its factory with the
 * browser options. Both lookups take the first entry in list order, so order decides the winner if
 * two predicates ever accept the same name. DebugScenarios is a fixed array of the entries flagged
 * visible, computed once when the class initializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.CompositeControl;

/// <summary>
/// One table entry: two debug-console labels, the mode it produces, a predicate over scenario
/// names, a factory taking browser options, and whether the debug console lists it, which defaults
/// to true.
/// </summary>
internal sealed record GalvaRiaWebBridgeScenarioRegistration(
    string DebugDisplayName,
    string DebugScenario,
    GalvaRiaWebBridgeMode BridgeMode,
    Func<string, bool> MatchesScenario,
    Func<GalvaRiaBrowserOptions, GalvaRiaWebBridgeObjectBase> CreateBridgeObject,
    bool IsVisibleInDebugConsole = true);

/// <summary>
/// The Generic entry's predicate always returns false, so no scenario name resolves to Generic;
/// that mode is reached only when a caller requests it explicitly. The login and indicator entries
/// use helper predicates that accept several names each, while the other entries accept exactly
/// their own scenario name.
/// </summary>
internal static class GalvaRiaWebBridgeScenarioRegistry
{
    /// <summary>业务场景桥接对象的唯一装配点。</summary>
    private static readonly IReadOnlyList<GalvaRiaWebBridgeScenarioRegistration> ScenarioItems =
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
            _ => new GalvaRiaCommunityWebBridgeObject()),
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
            _ => new GalvaRiaLoginWebBridgeObject()),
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
            _ => new GalvaRiaForexOverviewWebBridgeObject(),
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

    /// <summary>联调页下拉只展示标记为可见的业务页面。</summary>
    internal static IReadOnlyList<GalvaRiaWebBridgeScenarioRegistration> DebugScenarios { get; } =
        ScenarioItems.Where(static item => item.IsVisibleInDebugConsole).ToArray();

    internal static GalvaRiaWebBridgeObjectBase? CreateBridgeObject(GalvaRiaBrowserOptions options)
    {
        // Returns null when no entry carries the mode, as with None, which no entry uses. Each
        // mode appears once in the list, so the first match is the only one, and every call
        // creates a new bridge instance from that factory.
        return ScenarioItems.FirstOrDefault(item => item.BridgeMode == options.BridgeMode)?.CreateBridgeObject(options);
    }

    internal static GalvaRiaWebBridgeMode ResolveBridgeMode(string scenario, GalvaRiaWebBridgeMode requestedMode)
    {
        // An explicit mode wins even if the scenario string names a different page.
        if (requestedMode != GalvaRiaWebBridgeMode.None)
        {
            return requestedMode;
        }

        // For example, "community" with mode None passes the Community predicate
        // case-insensitively and yields Community. An unknown or null name falls through every
        // predicate and yields None.
        return ScenarioItems.FirstOrDefault(item => item.MatchesScenario(scenario))?.BridgeMode ?? GalvaRiaWebBridgeMode.None;
    }

    private static bool Matches(string scenario, string expected)
    {
        // Ordinal, case-insensitive comparison; a null scenario is simply unequal to the literal,
        // so predicates never throw on null.
        return string.Equals(scenario, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIndicatorWebScenario(string scenario)
    {
        // Six page names share the IndicatorSquare mode and therefore the same factory.
        return Matches(scenario, "IndicatorSquare") ||
               Matches(scenario, "IndicatorPublish") ||
               Matches(scenario, "IndicatorDetail") ||
               Matches(scenario, "IndicatorBacktest") ||
               Matches(scenario, "IndicatorBacktestResult") ||
               Matches(scenario, "IndicatorLinkedPage");
    }

    private static bool IsLoginScenario(string scenario)
    {
        // A blank name returns false before any comparison.
        if (string.IsNullOrWhiteSpace(scenario))
        {
            return false;
        }

        // Ignoring case affects only the Latin names, so "qqlogin" matches "QQLogin", while the
        // non-Latin names must match exactly.
        return Matches(scenario, "SmsLogin") ||
               Matches(scenario, "ScanLogin") ||
               Matches(scenario, "RegisterLogin") ||
               Matches(scenario, "WechatLogin") ||
               Matches(scenario, "QQLogin") ||
               Matches(scenario, "WeiboLogin") ||
               Matches(scenario, "注册账号") ||
               Matches(scenario, "扫码登录") ||
               Matches(scenario, "微信登录") ||
               Matches(scenario, "QQ登录") ||
               Matches(scenario, "微博登录");
    }
}

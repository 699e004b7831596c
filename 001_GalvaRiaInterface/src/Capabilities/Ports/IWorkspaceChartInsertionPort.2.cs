/*
 * Inserts a chart into a workspace page, and defines the result object that the insertion reports.
 * The port takes a security, a period, a position and a page key. The result records what was
 * asked for, what was actually used, and a flag for each step, and it is built through the Success
 * and Failed factories. Both factories pass requested and effective periods and positions through
 * the same normalizers. These map aliases, including Chinese labels, to a fixed token set and turn
 * anything unknown into auto.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceChartInsertionPort
{
    /// <summary>
    /// Takes raw period and position strings. Results built through Success or Failed report them
    /// back normalized, next to the effective values.
    /// </summary>
    Task<WorkspaceChartInsertionResult> InsertChartAsync(
        Security security,
        string period,
        string position,
        string pageKey,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// All properties are init-only, so a result cannot change after it is built. Non-nullable strings
/// default to empty, and nullable ones stay null unless set.
/// </summary>
public sealed class WorkspaceChartInsertionResult
{
    public bool IsSuccess { get; init; }
    public string PageKey { get; init; } = "";
    public string PageName { get; init; } = "";
    public string? PanelId { get; init; }
    public string? TargetPanelId { get; init; }
    public string? Message { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorKind { get; init; }
    public string? ResolvedKind { get; init; }
    public string? ResolvedSecurity { get; init; }
    public string RequestedSecurity { get; init; } = "";
    public string RequestedPeriod { get; init; } = "";
    public string? EffectivePeriod { get; init; }
    public string RequestedPosition { get; init; } = "";
    public string? EffectivePosition { get; init; }
    /// <summary>
    /// Panel counts before and after the insertion. Success always takes both from the caller,
    /// while Failed defaults them to 0.
    /// </summary>
    public int BeforePanelCount { get; init; }
    public int AfterPanelCount { get; init; }
    public bool ChartCreated { get; init; }
    public bool ChartInserted { get; init; }
    /// <summary>
    /// WorkspaceSaveRequested says whether a save was attempted. WorkspaceSaveSucceeded holds the
    /// outcome, or null when no save was requested or the outcome text was not a bool.
    /// </summary>
    public bool WorkspaceSaveRequested { get; init; }
    public bool? WorkspaceSaveSucceeded { get; init; }
    public bool SecuritySwitched { get; init; }
    public bool PeriodSwitched { get; init; }
    public bool ZoomReset { get; init; }
    public bool RestoreAttempted { get; init; }
    public bool RestoreSucceeded { get; init; }
    public string? RestoredPanelId { get; init; }
    public string? PreviousToolPane { get; init; }
    public string? CurrentToolPane { get; init; }

    /// <summary>
    /// Builds a success result from the resolved security. RequestedSecurity and ResolvedSecurity
    /// both come from security.ToString(). The save outcome arrives as text: "true" gives requested
    /// true and succeeded true, "maybe" gives requested true and succeeded null, and null gives
    /// requested false and succeeded null. SecuritySwitched is previousSecurity != security, so it
    /// depends on how Security defines equality. ChartCreated, ChartInserted and ZoomReset are
    /// always true, and no restore is recorded.
    /// </summary>
    public static WorkspaceChartInsertionResult Success(
        string pageKey,
        string pageName,
        Security security,
        string requestedPeriod,
        string effectivePeriod,
        string requestedPosition,
        string effectivePosition,
        int beforePanelCount,
        int afterPanelCount,
        string panelId,
        string? targetPanelId,
        Security? previousSecurity,
        string? workspaceSaveSucceeded,
        bool periodSwitched,
        string? message) =>
        new()
        {
            IsSuccess = true,
            PageKey = pageKey,
            PageName = pageName,
            ResolvedKind = ToKindToken(security.Kind),
            ResolvedSecurity = security.ToString(),
            RequestedSecurity = security.ToString(),
            RequestedPeriod = NormalizePeriod(requestedPeriod),
            EffectivePeriod = NormalizePeriod(effectivePeriod),
            RequestedPosition = NormalizePosition(requestedPosition),
            EffectivePosition = NormalizePosition(effectivePosition),
            BeforePanelCount = beforePanelCount,
            AfterPanelCount = afterPanelCount,
            PanelId = panelId,
            TargetPanelId = targetPanelId,
            ChartCreated = true,
            ChartInserted = true,
            WorkspaceSaveRequested = workspaceSaveSucceeded is not null,
            WorkspaceSaveSucceeded = ParseNullableBool(workspaceSaveSucceeded),
            SecuritySwitched = previousSecurity != security,
            PeriodSwitched = periodSwitched,
            ZoomReset = true,
            RestoreAttempted = false,
            RestoreSucceeded = false,
            RestoredPanelId = null,
            Message = message,
        };

    /// <summary>
    /// Only code and message are required, and every flag defaults to a not-done state. Requested
    /// period and position default to auto. Null page key and page name become empty strings so
    /// those properties stay non-null. Because the normalizers never return null, an omitted
    /// effective period or position is stored as "auto", not null.
    /// </summary>
    public static WorkspaceChartInsertionResult Failed(
        string code,
        string message,
        string? kind = null,
        string? pageKey = null,
        string? pageName = null,
        string? panelId = null,
        string? resolvedKind = null,
        string? resolvedSecurity = null,
        string requestedSecurity = "",
        string requestedPeriod = "auto",
        string? effectivePeriod = null,
        string requestedPosition = "auto",
        string? effectivePosition = null,
        int beforePanelCount = 0,
        int afterPanelCount = 0,
        bool chartCreated = false,
        bool chartInserted = false,
        bool workspaceSaveRequested = false,
        bool? workspaceSaveSucceeded = null,
        bool securitySwitched = false,
        bool periodSwitched = false,
        bool zoomReset = false,
        bool restoreAttempted = false,
        bool restoreSucceeded = false,
        string? restoredPanelId = null,
        string? previousToolPane = null,
        string? currentToolPane = null) =>
        new()
        {
            IsSuccess = false,
            ErrorCode = code,
            Message = message,
            ErrorKind = kind,
            PageKey = pageKey ?? "",
            PageName = pageName ?? "",
            PanelId = panelId,
            ResolvedKind = resolvedKind,
            ResolvedSecurity = resolvedSecurity,
            RequestedSecurity = requestedSecurity,
            RequestedPeriod = NormalizePeriod(requestedPeriod),
            EffectivePeriod = NormalizePeriod(effectivePeriod),
            RequestedPosition = NormalizePosition(requestedPosition),
            EffectivePosition = NormalizePosition(effectivePosition),
            BeforePanelCount = beforePanelCount,
            AfterPanelCount = afterPanelCount,
            ChartCreated = chartCreated,
            ChartInserted = chartInserted,
            WorkspaceSaveRequested = workspaceSaveRequested,
            WorkspaceSaveSucceeded = workspaceSaveSucceeded,
            SecuritySwitched = securitySwitched,
            PeriodSwitched = periodSwitched,
            ZoomReset = zoomReset,
            RestoreAttempted = restoreAttempted,
            RestoreSucceeded = restoreSucceeded,
            RestoredPanelId = restoredPanelId,
            PreviousToolPane = previousToolPane,
            CurrentToolPane = currentToolPane,
        };

    /// <summary>
    /// Lowercase token for the security kind. Any kind not listed here falls back to "stock".
    /// </summary>
    static string ToKindToken(SecurityKind kind) =>
        kind switch
        {
            SecurityKind.Stock => "stock",
            SecurityKind.Fund => "fund",
            SecurityKind.Commodity => "commodity",
            SecurityKind.Option => "option",
            SecurityKind.Index => "index",
            _ => "stock",
        };

    /// <summary>
    /// Trims and lowercases, then maps aliases to canonical tokens. Null, blank and unrecognized
    /// input all give "auto". Examples: " 1H " becomes "1h" and then "min60", "5M" becomes "min5",
    /// and "2h" is not listed so it becomes "auto". The one-minute token is "minute", while four
    /// hours is "minute240".
    /// </summary>
    static string NormalizePeriod(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            null or "" or "auto" => "auto",
            "day" or "日线" => "day",
            "week" or "周线" => "week",
            "month" or "月线" => "month",
            "minute" or "min1" or "minute1" or "1分钟" or "1m" => "minute",
            "min5" or "minute5" or "5分钟" or "5m" => "min5",
            "min15" or "minute15" or "15分钟" or "15m" => "min15",
            "min60" or "minute60" or "60分钟" or "60m" or "1h" => "min60",
            "minute240" or "240分钟" or "240m" or "4h" => "minute240",
            "second" or "sec1" or "1秒" or "1s" => "second",
            "sec3" or "3秒" or "3s" => "sec3",
            "sec30" or "30秒" or "30s" => "sec30",
            _ => "auto",
        };

    /// <summary>
    /// Same trim, lowercase and fallback rules, applied to positions. "Top" becomes "above",
    /// "current" and "origin" become "self", and an unlisted value such as "center" becomes "auto".
    /// </summary>
    static string NormalizePosition(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            null or "" or "auto" => "auto",
            "self" or "current" or "origin" => "self",
            "left" or "对左" => "left",
            "right" or "对右" => "right",
            "above" or "top" or "对上" => "above",
            "below" or "bottom" or "对下" => "below",
            _ => "auto",
        };

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any case with surrounding whitespace. Null or any
    /// other text gives null rather than false.
    /// </summary>
    static bool? ParseNullableBool(string? value) =>
        bool.TryParse(value, out var parsed) ? parsed : null;
}

/*
 * Immutable records that hold the sources a host supplies and the data for UI inspection and UI
 * actions; they carry values only, with no logic.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Groups the sources a host can supply, all set through init; every member except LocalChat and
/// CloudWarnAnalysis is nullable, so consumers must handle a missing source.
/// </summary>
internal sealed record DshHostSources
{
    public IDshRuntimeContextSource? RuntimeContext { get; init; }

    public IDshWatchlistWriteSource? WatchlistWrite { get; init; }

    public IDshWatchlistConfirmation? WatchlistConfirmation { get; init; }

    public IDshWatchlistReadSource? WatchlistRead { get; init; }

    public IDshChartPeriodSource? ChartPeriod { get; init; }

    /// <summary>
    /// A factory rather than an instance, so the service is obtained when invoked and may itself
    /// come back null.
    /// </summary>
    public Func<IDrawLineCloudSyncService?>? DrawLineCloud { get; init; }

    public IDshInformationSource? Information { get; init; }

    public IDshMarkNoteSource? MarkNote { get; init; }

    public IDshWidgetLayoutSource? WidgetLayout { get; init; }

    public IDshCustomPageSource? CustomPage { get; init; }

    public IDshFavoriteSource? Favorites { get; init; }

    public DshLocalChatContexts LocalChat { get; init; }

    public DshCloudWarnAnalysis CloudWarnAnalysis { get; init; }

    public IDshUiAutomationSource? UiAutomation { get; init; }

    public IDshQuoteHeaderSource? QuoteHeader { get; init; }

    public IDshPineIndicatorSource? Pine { get; init; }

    public IDshActionConfirmation? ActionConfirmation { get; init; }
}

/// <summary>
/// Only Error must be passed; the other fields default to null, zero or false.
/// </summary>
internal sealed record DshUiInspectResult(
    string? Error,
    DshUiSnapshot? Snapshot = null,
    int BlockedCount = 0,
    bool Truncated = false,
    IReadOnlyList<string>? Windows = null,
    DshUiPageContext? PageContext = null);

internal sealed record DshUiPageContext(
    GalvaRia.Interface.AI.AIWorkspacePagePathSnapshot Page,
    GalvaRia.Interface.AI.AIWorkspaceSecuritySnapshot Security,
    string SelectionStatus);

/// <summary>
/// Action is the only non-nullable field; every other value may be absent.
/// </summary>
internal sealed record DshUiActionRequest(
    string Action,
    int? Index,
    long? Generation,
    string? Text,
    int? YPercent,
    string? Value);

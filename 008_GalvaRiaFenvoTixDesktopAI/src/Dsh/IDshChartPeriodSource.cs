using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Per-period identity captured on the UI thread; switches carry only text, never a period id.</summary>
internal sealed record DshChartRange(
    string BeginTime,
    string EndTime,
    double LowPrice,
    double HighPrice);

/// <summary>
/// Result of one period-query round trip. The second pass keeps Range/Drawings when
/// the fresh read fails; a stale pass never keeps a range (see AiServices.RunSafely).
/// </summary>
internal sealed record DshChartPeriodResult(
    string? Current,
    string[] Periods,
    string? Error,
    string? Market = null,
    string? Security = null,
    string? SecurityName = null,
    int? MarketId = null,
    DshChartRange? Range = null,
    JsonElement? Drawings = null,
    string? AddedId = null,
    string? CloudId = null,
    string? CloudPeriod = null,
    string? PendingTicket = null,
    string? Adjust = null,
    IReadOnlyList<string>? ActiveIndicators = null,
    IReadOnlyList<DshIndicatorEntry>? IndicatorCatalog = null,
    string? IndicatorId = null);

/// <summary>One installed indicator through the pack catalog. Kind: builtin / lib / global.</summary>
internal sealed record DshIndicatorEntry(string Id, string Alias, string? Kind = "builtin");

/// <summary>Host seam for the local chart dialect; production binds the main chart area, never a second chart.</summary>
internal interface IDshChartPeriodSource
{
    /// <summary>
    /// Switches the main chart to the given period text. This member and RemoveDrawingAsync have no
    /// default body, so every host must implement them. The members below fall back to a result
    /// with Error "host_api_not_supported", a null Current and an empty Periods array instead of
    /// throwing, so callers must check Error before reading other fields.
    /// </summary>
    Task<DshChartPeriodResult> ExecuteAsync(string period, Func<bool> isCurrent, CancellationToken token);
    /// <summary>
    /// Takes the drawing id as plain text. Like ExecuteAsync, it returns the shared result record
    /// and receives the same isCurrent callback and cancellation token as every other member of
    /// this seam.
    /// </summary>
    Task<DshChartPeriodResult> RemoveDrawingAsync(string id, Func<bool> isCurrent, CancellationToken token);

    /// <summary>Draw on the main chart and mint a lookup ticket; no screenshot is taken.</summary>
    Task<DshChartPeriodResult> AddDrawingAsync(string market, string security, string period, string drawing, Func<bool> isCurrent, CancellationToken token);

    /// <summary>Cross-pass resolve of a draw ticket: either DrawingOk (Drawings merged into the
    /// snapshot) or AddDrawingPending with the original ticket retained.</summary>
    public Task<DshChartPeriodResult> WaitDrawingAsync(string ticket, Func<bool> isCurrent, CancellationToken token)
        => Task.FromResult(new DshChartPeriodResult(null, Array.Empty<string>(), "host_api_not_supported"));

    /// <summary>Enumerate the installed indicator pack for the main chart window.</summary>
    public Task<DshChartPeriodResult> ListIndicatorsAsync(Func<bool> isCurrent, CancellationToken token)
        => Task.FromResult(new DshChartPeriodResult(null, Array.Empty<string>(), "host_api_not_supported"));

    /// <summary>Add or remove an indicator overlay on the main chart, session-only.
    /// Returns the resulting active-indicator set so a follow-up chart pass can merge it into the snapshot.</summary>
    public Task<DshChartPeriodResult> SetIndicatorAsync(bool add, string indicator, Func<bool> isCurrent, CancellationToken token)
        => Task.FromResult(new DshChartPeriodResult(null, Array.Empty<string>(), "host_api_not_supported"));

    /// <summary>Switch the chart reinstatement mode — never a historical-data mode.
    /// Same merge contract as the read fields of <see cref="ExecuteAsync"/>.</summary>
    public Task<DshChartPeriodResult> SetAdjustAsync(string adjust, Func<bool> isCurrent, CancellationToken token)
        => Task.FromResult(new DshChartPeriodResult(null, Array.Empty<string>(), "host_api_not_supported"));
}

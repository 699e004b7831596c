/* Pine 动态载入。职责：把抽象动作接到宿主 IndicatorCatalogService、强类型结果与卡片图表。
   非职责：修改指标实现或新增持久化文件。 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

using GalvaRia.Interface.Chart;

/// <summary>
/// The catalog is resolved again on every call, so availability can change between calls.
/// </summary>
internal sealed class DshPineIndicatorSource(Func<IIndicatorCatalogService?> resolveCatalog, IDshChartPeriodSource chart) : IDshPineIndicatorSource {
    public bool IsAvailable => resolveCatalog() is not null;
    /// <summary>
    /// Returns null when no catalog resolves; otherwise returns the catalog's preflight result.
    /// </summary>
    public string? Preflight(string? id, string name, string source, bool overlay) => resolveCatalog()?.PreflightLocalPineIndicator(id, name, source, overlay);
    public async Task<DshPineOutcome> GenerateAsync(string? id, string name, string source, bool overlay, Func<bool> isCurrent, System.Threading.CancellationToken token) {
        // Staleness and the catalog are checked before any host work begins.
        if (!isCurrent() || resolveCatalog() is not { } catalog) return new DshPineOutcome("host_pine_unavailable");
        var saved = await catalog.SaveLocalPineIndicatorAsync(id, name, source, overlay, token).ConfigureAwait(false);
        if (!saved.Succeeded) return new DshPineOutcome("host_pine_rejected", saved.Message);
        // When an existing id is being edited, the saved indicator is detached first and its
        // result is ignored; then it is attached again.
        if (id is not null) await chart.SetIndicatorAsync(false, saved.IndicatorId, isCurrent, token).ConfigureAwait(false);
        var attached = await chart.SetIndicatorAsync(true, saved.IndicatorId, isCurrent, token).ConfigureAwait(false);
        // The outcome carries no error code even if attaching failed; the attach error travels
        // separately.
        return new DshPineOutcome(null, null, saved.IndicatorId, attached.Error);
    }
    public async Task<string?> DescribeAsync(string id, Func<bool> isCurrent, System.Threading.CancellationToken token) {
        var listed = await chart.ListIndicatorsAsync(isCurrent, token).ConfigureAwait(false);
        // Returns null if the listing fails or no pine entry has this id.
        return listed.Error is not null ? null : listed.IndicatorCatalog?.FirstOrDefault(item => item.Kind == "pine" && item.Id == id)?.Alias;
    }
    public async Task<DshPineOutcome> DeleteAsync(string id, Func<bool> isCurrent, System.Threading.CancellationToken token) {
        if (!isCurrent() || resolveCatalog() is not { } catalog) return new DshPineOutcome("host_pine_unavailable");
        var current = await chart.ListIndicatorsAsync(isCurrent, token).ConfigureAwait(false);
        // Only a pine entry with this id counts; a listing error is also reported as not found.
        if (current.Error is not null || current.IndicatorCatalog is not { } rows || !rows.Any(item => item.Kind == "pine" && item.Id == id)) return new DshPineOutcome("host_pine_not_found");
        // Detaching happens before the catalog delete, and its result is ignored.
        await chart.SetIndicatorAsync(false, id, isCurrent, token).ConfigureAwait(false);
        // A false result from DeleteCustomAsync gives host_pine_delete_failed.
        return await catalog.DeleteCustomAsync(id, token).ConfigureAwait(false) ? new DshPineOutcome(null, null, id) : new DshPineOutcome("host_pine_delete_failed");
    }
}

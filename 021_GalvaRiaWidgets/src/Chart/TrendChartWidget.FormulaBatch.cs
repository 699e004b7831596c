/*
 * Keeps the chart's indicators in step with cloud sync changes and runs formula engines on trend
 * data away from the UI thread. Sync changes are posted to the UI thread. For a single trend, the
 * main and sub engines are captured and run on a copied item list, and the results come back as a
 * version-stamped batch. In multi-day mode, each sub engine runs once per day in parallel, and the
 * results are then applied to the chart on the UI thread. All engine capture and calculation holds
 * `_formulaCalculationSync`, so only one calculation runs at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using GalvaRia.UI;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Business.Chart;
using GalvaRia.Logging;
using GalvaRia.ServiceBase;

namespace GalvaRia.Widgets.Chart;

#pragma warning disable CS0618

/// <summary>
/// 分时图面板
/// </summary>
public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
{
    private enum TrendTimeNormalizationMode
    {
        PreserveSource,
        ConvertToDisplay
    }

    /// <summary>
    /// 在 UI 线程应用指标云端同步变更。
    /// </summary>
    private void ApplyIndicatorCloudSyncChange(IndicatorCloudSyncChangedEvent change) => Avalonia.Threading.Dispatcher.UIThread.Post(delegate
    {
        try
        {
            switch (change.ChangeKind)
            {
                case IndicatorCloudSyncChangeKind.CustomUninstalled:
                case IndicatorCloudSyncChangeKind.SquareUninstalled:
                case IndicatorCloudSyncChangeKind.SystemUnavailable:
                    // Removal kinds drop any activation override and deactivate the indicator.
                    this._indicatorActivation.RemoveOverride(change.IndicatorId);
                    this.DeactivateIndicator(change.IndicatorId);
                    break;
                case IndicatorCloudSyncChangeKind.CustomUpdated:
                case IndicatorCloudSyncChangeKind.SquareUpdated:
                case IndicatorCloudSyncChangeKind.SquareInstalled:
                    this._indicatorActivation.RemoveOverride(change.IndicatorId);
                    // An update can carry a previous id, so the override under the old id is
                    // cleared too.
                    if (!string.IsNullOrWhiteSpace(change.PreviousIndicatorId)) this._indicatorActivation.RemoveOverride(change.PreviousIndicatorId);
                    // A rebuild happens only when migration did not handle the change, the
                    // indicator still has a runtime and a resolved model exists.
                    if (!this.TryMigrateActiveIndicatorId(change) && this._indicatorActivation.TryGetRuntime(change.IndicatorId, out var _) && this.GetResolvedIndicatorModel(change.IndicatorId) is { } resolved)
                    {
                        this.RebuildIndicator(change.IndicatorId, resolved);
                        this.RefreshAllTitleBarLines();
                    }
                    break;
                case IndicatorCloudSyncChangeKind.AvailableCatalogChanged:
                    break;
            }
            // Runs after the per-kind handling so the rebuilt bar reflects any removal or
            // migration above.
            if (IndicatorRuntimeRefreshPolicy.RequiresProfileRefresh(change)) this.InitializeIndicatorBar(force: true);
            switch (change.ChangeKind)
            {
                case IndicatorCloudSyncChangeKind.CustomUpdated:
                case IndicatorCloudSyncChangeKind.SquareUpdated:
                case IndicatorCloudSyncChangeKind.SquareInstalled:
                    // The settings window is refreshed only when it is open and the change is an
                    // update or install.
                    this._indicatorSettingWindow?.RefreshIndicator(change.IndicatorId);
                    break;
            }
        }
        catch (Exception exception) { LogHelper.Quote.LogWarn($"[TrendChartWidget] 应用指标云端同步变更失败: indicator={change.IndicatorId}, error={exception.Message}"); }
    });

	/// <summary>
	/// Each call takes a new number from the shared version counter and stamps it on the batch.
	/// Every early return yields empty lists, 0 ms and a cancelled flag.
	/// </summary>
	private async System.Threading.Tasks.Task<FormulaCalculationBatch> CreateFormulaCalculationBatchAsync(
		GalvaRia.Model.Security security, System.Collections.Generic.IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> items, System.Threading.CancellationToken token,
		bool useIncremental, int changedStartIndex, bool includeSubResults)
	{
		long version = System.Threading.Interlocked.Increment(ref this._formulaCalculationVersion);
		List<(string Code, FormulaEngine Engine)> mainTargets;
		List<(string Code, FormulaEngine Engine)> subTargets;
		// Capture happens under the calculation lock so it cannot interleave with a running
		// calculation.
		lock (this._formulaCalculationSync)
		{
			mainTargets = this._chartControl.CaptureMainIndicatorEngines();
			subTargets = this._chartControl.SubChartManager.CaptureFormulaEngines();
		}
		// No work is done when there are no main engines and sub results are excluded or absent.
		// This is reported as not cancelled.
		if (mainTargets.Count is 0 && (!includeSubResults || subTargets.Count is 0)) return new FormulaCalculationBatch(version, new List<(string, FormulaEngine, FormulaResult)>(), new List<(string, FormulaEngine, FormulaResult)>(), 0, false);
		// Security details come from the `_security` field, not from the `security` parameter.
		string secCode = this._security?.Code.ToString() ?? string.Empty;
		string secMarket = this._security?.Market.ToString() ?? string.Empty;
		// Falls back to 1 when there is no security or the market reports 0 shares per unit.
		uint shareCountPerUnit = (uint)(this._security == null ? 1 : MarketEx.Info(this._security.Market).ShareCountPerUnit);
		if (shareCountPerUnit == 0u) shareCountPerUnit = 1u;
		if (token.IsCancellationRequested) return new FormulaCalculationBatch(version, new List<(string, FormulaEngine, FormulaResult)>(), new List<(string, FormulaEngine, FormulaResult)>(), 0, true);
		// Engines read this copy, so later changes to the source list do not affect the run.
		var snapshot = items.ToList();
		var formulaStartTicks = System.Diagnostics.Stopwatch.GetTimestamp();
		return await Task.Run(() =>
		{
			if (token.IsCancellationRequested) return new FormulaCalculationBatch(version, new List<(string, FormulaEngine, FormulaResult)>(), new List<(string, FormulaEngine, FormulaResult)>(), 0, true);
			var main = new List<(string Code, FormulaEngine Engine, FormulaResult Result)>();
			var sub = new List<(string Code, FormulaEngine Engine, FormulaResult Result)>();
			// The lock stays held across every engine, so this batch never overlaps a multi-day
			// run.
			lock (this._formulaCalculationSync)
			{
				foreach (var (code, engine) in mainTargets)
				{
					engine.SetSecurityInfo(secCode, secMarket, 16384, shareCountPerUnit: shareCountPerUnit);
					// With `useIncremental`, only data from `changedStartIndex` is recalculated;
					// otherwise a full `Recalculate` is given the same index.
					var result = useIncremental ? engine.RecalculateIncremental(snapshot, changedStartIndex) : engine.Recalculate(snapshot, changedStartIndex);
					main.Add((code, engine, result.CreateSnapshot()));
				}
				// Sub engines run only when `includeSubResults` is set.
				if (includeSubResults) foreach (var (code, engine) in subTargets)
				{
					engine.SetSecurityInfo(secCode, secMarket, 16384, shareCountPerUnit: shareCountPerUnit);
					var result = useIncremental ? engine.RecalculateIncremental(snapshot, changedStartIndex) : engine.Recalculate(snapshot, changedStartIndex);
					sub.Add((code, engine, result.CreateSnapshot()));
				}
			}
			// Finished results are discarded if cancellation arrived during the work.
			if (token.IsCancellationRequested) return new FormulaCalculationBatch(version, new List<(string, FormulaEngine, FormulaResult)>(), new List<(string, FormulaEngine, FormulaResult)>(), 0, true);
			// Timing starts before `Task.Run`, so thread-pool queueing is included.
			var elapsedMs = (long)System.Diagnostics.Stopwatch.GetElapsedTime(formulaStartTicks).TotalMilliseconds;
			return new FormulaCalculationBatch(version, main, sub, elapsedMs, false);
		});
	}

	/// <summary>
	/// Returns true only when results were applied on the UI thread. It bails out unless multi-day
	/// mode is on, the security still matches, and there are days and sub engines.
	/// </summary>
	private async System.Threading.Tasks.Task<bool> RecalculateMultiDayFormulaResultsAsync(System.Threading.CancellationToken token, GalvaRia.Model.Security? targetSecurity, System.DateTime? targetDate)
	{
		if (!this._chartControl.DataSource.IsMultipleTrendMode || this._security != targetSecurity) return false;
		var dayDataList = this._chartControl.DataSource.MultipleTrendDays;
		if (dayDataList.Count is 0) return false;
		var subTargets = this._chartControl.SubChartManager.CaptureFormulaEngines();
		if (subTargets.Count is 0) return false;
		var normalizedTargetDate = targetDate?.Date;
		// A null `targetDate` recomputes every day. Otherwise only the matching calendar day is
		// kept. Empty days are dropped and the rest are ordered by date.
		var dayDataSnapshot = dayDataList.Where(day => !normalizedTargetDate.HasValue || day.Key.Date == normalizedTargetDate.Value)
			.Where(day => day.Value.Count > 0)
			.OrderBy(day => day.Key.Date)
			.Select(day => (day.Key, day.Value))
			.ToList();
		if (dayDataSnapshot.Count is 0) return false;
		string secCode = this._security?.Code.ToString() ?? string.Empty;
		string secMarket = this._security?.Market.ToString() ?? string.Empty;
		uint shareCountPerUnit = (uint)(this._security == null ? 1 : MarketEx.Info(this._security.Market).ShareCountPerUnit);
		if (shareCountPerUnit == 0u) shareCountPerUnit = 1u;
		// The version is bumped so concurrent batches see a newer number, but this method does not
		// stamp it anywhere.
		System.Threading.Interlocked.Increment(ref this._formulaCalculationVersion);
		var calculatedResultsTask = System.Threading.Tasks.Task.Run(() =>
		{
			var results = new System.Collections.Generic.List<(System.DateTime Date, string Code, FormulaResult Result)>();
			var indicatorResults = new ConcurrentBag<List<(System.DateTime Date, string Code, FormulaResult Result)>>();
			// The lock wraps the whole `Parallel.ForEach`. Engines run concurrently with each
			// other, but each engine walks its days in sequence because it is reused for every
			// day.
			lock (this._formulaCalculationSync)
			Parallel.ForEach(subTargets, new ParallelOptions { CancellationToken = token }, indicatorPair =>
			{
				var (code, engine) = indicatorPair;
				var indicatorDayResults = new List<(System.DateTime Date, string Code, FormulaResult Result)>();
				engine.SetSecurityInfo(secCode, secMarket, 16384, shareCountPerUnit: shareCountPerUnit);
				foreach (var (date, items) in dayDataSnapshot)
				{
					// Cancellation ends the run by throwing, which surfaces through the await
					// rather than as a false return.
					token.ThrowIfCancellationRequested();
					// Each day is an independent series, so it is recalculated from index 0.
					var rawResult = engine.Recalculate(items, 0);
					indicatorDayResults.Add((date, code, CreateMultiDayFormulaSnapshot(rawResult)));
				}
				indicatorResults.Add(indicatorDayResults);
			});
			// Bag order is arbitrary, but each result carries its own date and code.
			foreach (var indicatorDayResults in indicatorResults)
			{
				results.AddRange(indicatorDayResults);
			}
			return results;
		}, token);
		var calculatedResults = await calculatedResultsTask;
		// Rechecked after the await because the security may have changed during the calculation.
		if (token.IsCancellationRequested || this._security != targetSecurity) return false;
		var sortedDates = this._chartControl.DataSource.GetMultipleTrendDates();
		var appliedToChart = false;
		// Runs on the UI thread and re-checks the same guards, since time passes before dispatch.
		void ApplyCalculatedResults()
		{
			if (this._security != targetSecurity || token.IsCancellationRequested) return;
			foreach (var (date, code, result) in calculatedResults)
			{
				this._chartControl.SubChartManager.SetMultipleDayResult(code, date, result, true);
			}
			if (sortedDates.Count > 0)
			{
				// Uses the target date, or else the latest date. With dates d1, d2, d3 and no
				// target, d3 is chosen.
				var selectedDate = normalizedTargetDate ?? sortedDates[^1];
				foreach (var (code, _) in subTargets)
				{
					var result = this._chartControl.SubChartManager.GetMultipleDayResult(code, selectedDate);
					// Only valid results replace the displayed sub result.
					if (result?.IsValid is true) this._chartControl.SubChartManager.UpdateResult(code, result, true);
				}
			}
			if (this.ShouldFullRefreshAfterMultiDayFormulaApply(normalizedTargetDate, calculatedResults))
			{
				this._chartControl.RequestFullRefresh();
			}
			else
			{
				this._chartControl.InvalidateVisual();
			}
			this.RefreshAllTitleBarLines();
			appliedToChart = true;
		}
		await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(ApplyCalculatedResults);
		// Stays false if the local function returned early.
		return appliedToChart;
	}
}

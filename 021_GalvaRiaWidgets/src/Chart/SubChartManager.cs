/*
 * Keeps an ordered list of sub-chart slots and tells the shared PlotArea how to split its height
 * between the main chart and the visible slots. Each slot holds an indicator id and name, an
 * optional FormulaEngine or special plugin, the latest result, per-day results, and one or two Y
 * axes. A slot's position in the list is the sub-index that every index-based method takes, so
 * adding, removing or reordering slots also updates each plugin's AssignedSubChartIndex and
 * recomputes the panel ratios. RecalculateAll stores a prepared copy of each engine's output, and
 * AutoScaleYAxis later turns plugin ranges, per-day results or the current result into each slot's
 * Y-axis range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

public class SubChartManager
{
    /// <summary>
    /// These are relative weights, not pixels: a visible main chart with two visible sub-charts
    /// gives ratios [8, 3, 3], so the main panel gets 8/14 of the height.
    /// </summary>
    private const double MainChartWeight = 8d;
    private const double SubChartWeight = 3d;

    private readonly PlotArea _plotArea;
    private readonly List<SubChartSlot> _slots = new();

    /// <summary>
    /// It is changed only through SetMainChartVisible, which recomputes the ratios so that
    /// PanelRatios stays in step with it.
    /// </summary>
    private bool _isMainChartVisible = true;
    /// <summary>
    /// It is kept so that axes created later (new slots and lazily created secondary axes) start
    /// with the same inversion as the existing ones.
    /// </summary>
    private bool _effectiveSubChartAxisFlipped;

    public SubChartManager(PlotArea plotArea)
    {
        _plotArea = plotArea;
        // This pushes the initial ratios, so the PlotArea already has a main-panel weight before
        // any sub-chart is added.
        RecalculateRatios();
    }

    // ========== サブチャート共通操作 API ==========

    public int Count => _slots.Count;

    public IReadOnlyCollection<string> GetActiveIndicatorIds()
    {
        // ToArray hands back the ids in slot order as an array, so later adds or removes do not
        // change what the caller holds.
        return _slots.Select(slot => slot.IndicatorId).ToArray();
    }

    public YAxis? GetYAxisForSubIndex(int subIndex)
    {
        // An out-of-range index gives null instead of throwing; the other index-based accessors
        // follow the same pattern, each with its own default.
        if (subIndex < 0 || subIndex >= _slots.Count) return null;
        return _slots[subIndex].YAxis;
    }

    public YAxis? GetSecondaryYAxisForSubIndex(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return null;
        // This stays null until AutoScaleYAxis has run for a plugin that implements
        // IDualYAxisProvider.
        return _slots[subIndex].SecondaryYAxis;
    }

    internal void SetEffectiveSubChartAxisFlipped(bool flipped)
    {
        // The flag is stored first so that axes created after this call inherit it; the loop then
        // updates the axes that already exist.
        _effectiveSubChartAxisFlipped = flipped;
        foreach (var slot in _slots)
        {
            slot.YAxis.IsInverted = flipped;
            if (slot.SecondaryYAxis != null)
            {
                slot.SecondaryYAxis.IsInverted = flipped;
            }
        }
    }

    public double GetTopRatioForSubIndex(int subIndex)
    {
        // 1.0 is also the value every slot starts with and the value the auto-scale paths set.
        if (subIndex < 0 || subIndex >= _slots.Count) return 1.0;
        return _slots[subIndex].TopRatio;
    }

    public int GetIndicatorDecimalForSubIndex(int subIndex)
    {
        // 2 matches the default IndicatorDecimal of a new slot.
        if (subIndex < 0 || subIndex >= _slots.Count) return 2;
        return _slots[subIndex].IndicatorDecimal;
    }

    public void SetIndicatorDecimalForSubIndex(int subIndex, int decimalPlaces)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return;
        _slots[subIndex].IndicatorDecimal = decimalPlaces;
    }

    /// <summary>
    /// サブチャートの結果を直接取得する（タプル経由を廃止）
    /// </summary>
    public FormulaResult? GetFormulaResultForSubIndex(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return null;

        var slot = _slots[subIndex];
        // SpecialPlugin がある場合はプラグインのタイトル行から組み立てた結果を優先する。
        if (slot.SpecialPlugin != null)
        {
            // If the plugin gives neither title lines nor an empty-title text, this falls back to
            // slot.Result, which stays null for a plugin slot unless UpdateResult has stored one.
            var pluginTitle = BuildTitleResultFromPlugin(slot);
            if (pluginTitle != null) return pluginTitle;
        }
        return slot.Result;
    }

    private static FormulaResult? BuildTitleResultFromPlugin(SubChartSlot slot)
    {
        if (slot.SpecialPlugin == null) return null;

        var titleLines = slot.SpecialPlugin.GetTitleLines();
        // With no title lines, a non-blank empty-title text comes back as an invalid result that
        // carries the text as ErrorMessage; a blank text gives null.
        if (titleLines == null || titleLines.Count == 0)
        {
            var empty = slot.SpecialPlugin.GetEmptyTitleText();
            if (!string.IsNullOrWhiteSpace(empty))
            {
                return new FormulaResult
                {
                    IndicatorId = slot.IndicatorId,
                    IndicatorName = slot.IndicatorName,
                    IsValid = false,
                    ErrorMessage = empty
                };
            }
            return null;
        }

        // The four lists are filled in parallel, so the same position in each refers to the same
        // title line; a line is flagged invisible only when its draw type is NotDraw.
        var lines = new List<IndicatorLine>(titleLines.Count);
        var visible = new List<bool>(titleLines.Count);
        var colorKeys = new List<string>(titleLines.Count);
        var drawTypes = new List<IndicatorDrawType>(titleLines.Count);
        foreach (var tl in titleLines)
        {
            lines.Add(new IndicatorLine
            {
                Name = tl.Name,
                ColorKey = tl.ColorKey,
                DrawType = tl.DrawType,
                Values = tl.Values
            });
            visible.Add(tl.DrawType != IndicatorDrawType.NotDraw);
            colorKeys.Add(tl.ColorKey);
            drawTypes.Add(tl.DrawType);
        }

        return new FormulaResult
        {
            IndicatorId = slot.IndicatorId,
            IndicatorName = slot.IndicatorName,
            IsValid = true,
            Lines = lines,
            LineFieldIsVisibleFlags = visible,
            LineColorKeys = colorKeys,
            LineFieldDrawTypes = drawTypes
        };
    }

    /// <summary>
    /// [非推奨] GetFormulaResultForSubIndex() を使用してください。タプル経由の返却を廃止しました。
    /// </summary>
    [Obsolete("Use GetFormulaResultForSubIndex() instead.")]
    public FormulaResult? GetResult(int subIndex) => GetFormulaResultForSubIndex(subIndex);

    public string? GetIndicatorId(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return null;
        return _slots[subIndex].IndicatorId;
    }

    public string? GetIndicatorName(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return null;
        return _slots[subIndex].IndicatorName;
    }

    /// <summary>
    /// 指定した指標IDのサブインデックスを取得（-1=登録なし）
    /// </summary>
    public int GetSubIndexForIndicator(string indicatorId)
    {
        // This is a linear scan with ordinal string equality, and the first match wins; the Add
        // methods never store a duplicate id.
        for (int i = 0; i < _slots.Count; i++)
        {
            if (_slots[i].IndicatorId == indicatorId)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// 指標がサブチャートとして追加済みかを判定
    /// </summary>
    public bool IsIndicatorActive(string indicatorId) =>
        _slots.Any(s => s.IndicatorId == indicatorId);

    /// <summary>
    /// サブチャートとして指標を追加し、その subIndex（0..Count-1）を返す。
    /// 既に登録済みの場合はそのサブインデックスを返す（冪等）。
    /// </summary>
    public int AddSubChart(string indicatorId, string indicatorName, FormulaEngine? engine = null)
    {
        // For a repeated id, the existing index is returned and the engine passed in is neither
        // stored nor disposed by this manager.
        if (IsIndicatorActive(indicatorId))
        {
            return GetSubIndexForIndicator(indicatorId);
        }

        var slot = new SubChartSlot
        {
            IndicatorId = indicatorId,
            IndicatorName = indicatorName,
            Engine = engine,
            YAxis = new YAxis { IsInverted = _effectiveSubChartAxisFlipped },
        };
        _slots.Add(slot);
        RecalculateRatios();
        // New slots are always appended, so the third sub-chart added gets index 2.
        return _slots.Count - 1;
    }

    /// <summary>
    /// SpecialPlugin を持つサブチャートとして追加。subIndex を返す。
    /// </summary>
    public int AddSubChart(string indicatorId, string indicatorName, ISpecialIndicatorPlugin plugin)
    {
        if (IsIndicatorActive(indicatorId))
        {
            return GetSubIndexForIndicator(indicatorId);
        }

        var slot = new SubChartSlot
        {
            IndicatorId = indicatorId,
            IndicatorName = indicatorName,
            SpecialPlugin = plugin,
            YAxis = new YAxis { IsInverted = _effectiveSubChartAxisFlipped },
        };
        _slots.Add(slot);
        int subIndex = _slots.Count - 1;
        // The plugin learns its index right after the append, and later moves are reported by
        // RemoveSubChart and ReorderSubCharts.
        plugin.AssignedSubChartIndex = subIndex;
        RecalculateRatios();
        return subIndex;
    }

    /// <summary>
    /// サブチャートを削除し、削除された subIndex を返す（-1=登録なし）。
    /// 後続要素の subIndex は前詰め。
    /// </summary>
    public int RemoveSubChart(string indicatorId)
    {
        int subIndex = GetSubIndexForIndicator(indicatorId);
        if (subIndex < 0) return -1;

        // The slot's engine is disposed here, but its plugin is only dropped, not disposed.
        _slots[subIndex].Engine?.Dispose();
        // RemoveAt shifts every later slot down by one (removing index 1 from [A, B, C] moves C
        // from 2 to 1), which is why the loop below rewrites the plugin indexes from subIndex
        // onward.
        _slots.RemoveAt(subIndex);

        // 後続スロットの AssignedSubChartIndex を前詰め
        for (int i = subIndex; i < _slots.Count; i++)
        {
            if (_slots[i].SpecialPlugin != null)
            {
                _slots[i].SpecialPlugin!.AssignedSubChartIndex = i;
            }
        }

        RecalculateRatios();
        return subIndex;
    }

    public bool ReorderSubCharts(IReadOnlyList<string> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);
        // With zero or one slot no order can change, so this returns false before the ids are
        // looked at.
        if (_slots.Count <= 1) return false;

        // ToDictionary needs unique ids, which the Add methods keep.
        var sourceById = _slots.ToDictionary(slot => slot.IndicatorId, StringComparer.Ordinal);
        var reordered = new List<SubChartSlot>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Requested ids come first, in the order given; unknown ids and repeats are skipped.
        foreach (var id in orderedIds)
        {
            if (!sourceById.TryGetValue(id, out var slot)) continue;
            if (!seen.Add(id)) continue;
            reordered.Add(slot);
        }

        // Slots that were not named keep their relative order after the named ones. For example,
        // slots [A, B, C] with orderedIds [C, X, C] become [C, A, B].
        foreach (var slot in _slots)
        {
            if (seen.Add(slot.IndicatorId))
            {
                reordered.Add(slot);
            }
        }

        // The slot objects are compared by reference; an unchanged order returns false without
        // touching the plugins or the ratios.
        if (_slots.SequenceEqual(reordered))
        {
            return false;
        }

        _slots.Clear();
        _slots.AddRange(reordered);

        // Every plugin index is rewritten, because any position may have moved.
        for (int i = 0; i < _slots.Count; i++)
        {
            if (_slots[i].SpecialPlugin != null)
            {
                _slots[i].SpecialPlugin!.AssignedSubChartIndex = i;
            }
        }

        RecalculateRatios();
        return true;
    }

    /// <summary>
    /// 再計算結果をサブチャートに反映する
    /// </summary>
    public void UpdateResult(string indicatorId, FormulaResult result, bool resultIsSnapshot = false)
    {
        // A result for an id that is not registered is dropped without notice.
        int subIndex = GetSubIndexForIndicator(indicatorId);
        if (subIndex < 0) return;
        _slots[subIndex].Result = PrepareResultForStorage(result, resultIsSnapshot);
    }

    public void SetMultipleDayResult(string indicatorId, DateTime date, FormulaResult result, bool resultIsSnapshot = false)
    {
        int subIndex = GetSubIndexForIndicator(indicatorId);
        if (subIndex < 0) return;

        var slot = _slots[subIndex];
        if (slot.MultipleDayResults == null)
        {
            slot.MultipleDayResults = new();
        }
        // The key is date.Date, so all times of one calendar day share a single entry, and a
        // second result for that day overwrites the first.
        _slots[subIndex].MultipleDayResults![date.Date] = PrepareResultForStorage(result, resultIsSnapshot);
    }

    public FormulaResult? GetMultipleDayResult(string indicatorId, DateTime date)
    {
        int subIndex = GetSubIndexForIndicator(indicatorId);
        if (subIndex < 0) return null;

        // The comparison with true turns a missing dictionary into false, so the method returns
        // null.
        return _slots[subIndex].MultipleDayResults?.TryGetValue(date.Date, out var result) == true
            ? result
            : null;
    }

    public FormulaResult? GetMultipleDayResultForSubIndex(int subIndex, DateTime date)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return null;

        return _slots[subIndex].MultipleDayResults?.TryGetValue(date.Date, out var result) == true
            ? result
            : null;
    }

    /// <summary>
    /// サブチャートへ保存する FormulaResult を準備する。
    /// スナップショットでなければスナップショットを作成し、RenderIrState を確定させてから返す。
    /// </summary>
    private static FormulaResult PrepareResultForStorage(FormulaResult result, bool resultIsSnapshot)
    {
        // When resultIsSnapshot is true the caller's object is stored as it is; otherwise the
        // object returned by CreateSnapshot is stored in its place.
        var stored = resultIsSnapshot ? result : result.CreateSnapshot();
        // CommitRenderIrState is called on every stored result, including those passed in as
        // snapshots, before AutoScaleYAxis reads their RenderIrState.
        stored.CommitRenderIrState();
        return stored;
    }

    public void ClearAllMultipleDayResults()
    {
        foreach (var slot in _slots)
        {
            // The entries are cleared but the dictionaries are kept, so the slots stay on the
            // per-day path of AutoScaleYAxis only once new entries arrive.
            slot.MultipleDayResults?.Clear();
        }
    }

    public void ReplaceEngine(string indicatorId, FormulaEngine newEngine)
    {
        int subIndex = GetSubIndexForIndicator(indicatorId);
        if (subIndex < 0) return;
        // The old engine is disposed and the result cleared; until the next RecalculateAll,
        // AutoScaleYAxis finds no valid result and falls back to the 0–1 range unless per-day
        // results exist.
        _slots[subIndex].Engine?.Dispose();
        _slots[subIndex].Engine = newEngine;
        _slots[subIndex].Result = null;
    }

    public void ReplaceSpecialPlugin(string indicatorId, ISpecialIndicatorPlugin plugin)
    {
        int subIndex = GetSubIndexForIndicator(indicatorId);
        if (subIndex < 0) return;
        // The previous plugin is not disposed, and any engine on the slot stays in place.
        _slots[subIndex].SpecialPlugin = plugin;
        _slots[subIndex].Result = null;
        plugin.AssignedSubChartIndex = subIndex;
    }

    #region AutoScale

    /// <summary>
    /// Plugin の場合は GetYAxisRange メソッドで値域を取得し YAxis.SetRange() を呼び出す。
    /// IDualYAxisProvider 実装プラグインの場合は GetDualYAxisRanges() で主軸・副軸の値域を取得し、
    /// それぞれ YAxis / SecondaryYAxis へ設定する。
    /// それ以外は FormulaResult の値域と売買マーカーの価格帯から YAxis.SetRange() を呼び出す。
    /// </summary>
    public void AutoScaleYAxis(int subIndex, int startIndex, int count, double plotHeight,
        Func<int, (double, double)?>? getBarPriceRange = null)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return;

        var slot = _slots[subIndex];

        // 特別インジケーター（Plugin）で描画しているなら
        if (slot.SpecialPlugin != null)
        {
            // 二重 Y 軸プラグイン（MACD のヒストグラム独立軸など）を優先する。
            if (slot.SpecialPlugin is IDualYAxisProvider dualProvider)
            {
                // The dual-axis path takes precedence over GetYAxisRange and fills both ranges for
                // the visible window.
                dualProvider.GetDualYAxisRanges(startIndex, count,
                    out var mainMinP, out var mainMaxP, out var secMinV, out var secMaxV);

                slot.TopRatio = 1.0;
                // The main axis gets no padding here, unlike the single-axis plugin path.
                slot.YAxis.SetRange(mainMinP, mainMaxP, plotHeight, 0d);

                // The secondary axis is created on first use, with the current flip state.
                slot.SecondaryYAxis ??= new YAxis { IsInverted = _effectiveSubChartAxisFlipped };
                // With a negative minimum both ends are kept, padded by 8%; otherwise the axis
                // starts at zero. For example, secMin −2 and secMax 5 give SetRange(−2, 5), while
                // secMin 1 and secMax 5 give SetZeroBasedRange(5).
                if (secMinV < 0)
                {
                    slot.SecondaryYAxis.SetRange(secMinV, secMaxV, plotHeight, 0.08);
                }
                else
                {
                    slot.SecondaryYAxis.SetZeroBasedRange(secMaxV, plotHeight, 0.08);
                }
            }
            else
            {
                // 単一プロットエリア全体を使用
                slot.TopRatio = 1.0;

                slot.SpecialPlugin.GetYAxisRange(startIndex, count, out double pMin, out double pMax);

                // An empty or flat plugin range (pMin ≥ pMax) leaves the previous axis range
                // unchanged.
                if (pMin < pMax)
                {
                    // 上下に余裕を 8% 設ける
                    slot.YAxis.SetRange(pMin, pMax, plotHeight, 0.08);
                }
            }
            // Plugin slots return here in every case and never reach the per-day or formula-result
            // logic.
            return;
        }

        // 複数期間の結果が登録されている場合は
        // 登録されている全期間の FormulaResult に対して GetValueRange を呼び出し
        // 最小値と最大値をもとめる
        // 期間を跨いだ結果でMinMax値が取れるので、期間毎に登録を上書きされても
        // Min値、Max値の再調整を行える
        if (slot.MultipleDayResults != null && slot.MultipleDayResults.Count > 0)
        {
            // These are sentinels: any valid range replaces them, and if none does, mainMinP <
            // mainMaxP fails and control falls through to slot.Result.
            double mainMinP = double.MaxValue;
            double mainMaxP = double.MinValue;
            int fixedValueModeAcrossPeriods = -1; // -1=未設定, 1=0-100, 2=センター均等

            foreach (var res in slot.MultipleDayResults.Values)
            {
                if (res == null || !res.IsValid) continue;
                // The coordinate style comes from the first valid result only; later days cannot
                // change it.
                if (fixedValueModeAcrossPeriods < 0)
                    fixedValueModeAcrossPeriods = res.CoordinateStyle;

                // Each day's full data range is scanned, not the visible window given by
                // startIndex and count.
                var (rMin, rMax) = res.GetValueRange(0, res.DataCount);

                if (FormulaResult.IsValidValueRange(rMin, rMax))
                {
                    if (rMin < mainMinP)
                        mainMinP = rMin;
                    if (rMax > mainMaxP)
                        mainMaxP = rMax;
                }
            }

            if (mainMinP < mainMaxP)
            {
                // In 0–100 mode the axis is fixed no matter what values were found.
                if (fixedValueModeAcrossPeriods == 1)
                {
                    slot.YAxis.SetRange(
                        0d,
                        100d,
                        plotHeight,
                        0d);
                    return;
                }

                if (fixedValueModeAcrossPeriods == 2)
                {
                    // Centered mode makes the range symmetric about zero: min −3 and max 7 become
                    // −7 to 7.
                    var absMax = Math.Max(Math.Abs(mainMinP), Math.Abs(mainMaxP));
                    if (absMax > 0d)
                    {
                        mainMinP = -absMax;
                        mainMaxP = absMax;
                    }
                }

                // This per-day path ignores trade markers and does not update PriceDecimal.
                slot.YAxis.SetRange(
                    mainMinP,
                    mainMaxP,
                    plotHeight,
                    0.08);
                return;
            }
        }

        // 結果が無い、または無効な場合は既定のレンジにする。
        if (slot.Result == null || !slot.Result.IsValid)
        {
            // A missing or invalid result resets the axis to 0–1 and sets TopRatio back to 1.0.
            ResetYAxisForEmptyResult(slot, plotHeight);
            return;
        }

        // 0-100 固定の場合
        int valueMode = slot.Result.CoordinateStyle;
        // Mode 1 is checked before any range is computed, so the values never affect a 0–100 axis.
        if (valueMode == 1)
        {
            slot.YAxis.SetRange(
                0d,
                100d,
                plotHeight,
                0d);
            return;
        }

        // 値域に可視範囲の売買マーカーの価格帯も含める。
        var (minP, maxP) = slot.Result.GetValueRange(startIndex, count);
        // Marker prices inside the visible window widen the range; getBarPriceRange is passed
        // through as given, even when null.
        var hasTradeMarkers = TradeSignalPresentation.TryGetVisiblePriceRange(
            slot.Result.RenderIrState,
            startIndex,
            count,
            getBarPriceRange,
            out var markerMinP,
            out var markerMaxP);
        if (hasTradeMarkers)
        {
            var hasValueRange = FormulaResult.IsValidValueRange(minP, maxP);
            // If the indicator itself has no valid range, the marker range alone is used.
            minP = hasValueRange ? Math.Min(minP, markerMinP) : markerMinP;
            maxP = hasValueRange ? Math.Max(maxP, markerMaxP) : markerMaxP;
        }

        // Neither the values nor the markers gave a drawable range.
        if (!FormulaResult.IsValidValueRange(minP, maxP))
        {
            // 描画できる値域が得られなかった。
            ResetYAxisForEmptyResult(slot, plotHeight);
            return;
        }

        if (valueMode == 2)
        {
            var absMax = Math.Max(Math.Abs(minP), Math.Abs(maxP));
            if (absMax > 0d)
            {
                minP = -absMax;
                maxP = absMax;
            }
        }

        // This sets the axis's PriceDecimal only; the slot's IndicatorDecimal is not touched.
        slot.YAxis.PriceDecimal = EstimateIndicatorDecimal(minP, maxP);

        // 売買マーカーがある場合はマーカー用の余白を確保する
        var padding = hasTradeMarkers
            ? RenderIrRenderer.GetTradeMarkerAxisPadding(plotHeight)
            : 0.08;
        // With markers present the padding comes from RenderIrRenderer for this plot height;
        // otherwise it is 8%.
        slot.YAxis.SetRange(minP, maxP, plotHeight, padding);
    }

    // 描画されていない場合のデフォルト値設定
    private static void ResetYAxisForEmptyResult(
        SubChartSlot slot,
        double plotHeight)
    {
        // TopRatio is reset too, and a secondary axis, if there is one, gets the same 0–1 range.
        slot.TopRatio = 1.0;
        slot.YAxis.SetRange(
            0d,
            1d,
            plotHeight,
            0d);

        if (slot.SecondaryYAxis != null)
        {
            slot.SecondaryYAxis.SetRange(
                0d,
                1d,
                plotHeight,
                0d);
        }
    }

    // 値の大きさから指標の小数点表示桁数を推定する。
    private static int EstimateIndicatorDecimal(double min, double max)
    {
        // Only the larger magnitude counts. For example, min −0.5 and max 0.3 give 0.5, which
        // means 5 decimals; a range up to 250 means 2.
        var absMax = Math.Max(Math.Abs(min), Math.Abs(max));
        // An all-zero range falls back to 2, the same default as a new slot.
        if (absMax <= 0d) return 2;

        if (absMax >= 10000d) return 0;
        if (absMax >= 1000d) return 1;
        if (absMax >= 100d) return 2;
        if (absMax >= 10d) return 3;
        if (absMax >= 1d) return 4;
        if (absMax >= 0.1d) return 5;
        return 6;
    }

    /// <summary>
    /// 全てのサブチャートの Y軸を自動スケールする
    /// </summary>
    public void AutoScaleAllSubCharts(int startIndex, int count, PlotArea plotArea,
        Func<int, (double, double)?>? getBarPriceRange = null)
    {
        // The perf scope is disposed when the method returns.
        using var _ = ChartPerfScope.Begin("SubChartManager.AutoScaleAllSubCharts");
        // Slot i is scaled with the height of SubPlotAreas[i]; slots at or beyond
        // SubPlotAreas.Count are skipped.
        for (int i = 0; i < _slots.Count; i++)
        {
            if (i < plotArea.SubPlotAreas.Count)
            {
                AutoScaleYAxis(i, startIndex, count, plotArea.SubPlotAreas[i].Height, getBarPriceRange);
            }
        }
    }
    #endregion

    /// <summary>
    /// 指定サブチャートのFormulaEngineを取得
    /// </summary>
    public FormulaEngine? GetEngine(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return null;
        return _slots[subIndex].Engine;
    }

    /// <summary>
    /// 指標IDから FormulaEngine を取得
    /// </summary>
    public FormulaEngine? GetEngine(string indicatorId)
    {
        int subIndex = GetSubIndexForIndicator(indicatorId);
        if (subIndex < 0) return null;
        return _slots[subIndex].Engine;
    }

    /// <summary>
    /// 表示中の計算式指標Engineスナップショットを退避用に取得する。
    /// ここでは Dispose しない。
    /// </summary>
    public List<(string IndicatorId, FormulaEngine Engine)> CaptureFormulaEngines()
    {
        // The engines are not disposed here and stay in their slots, so RemoveSubChart,
        // ReplaceEngine and Clear still dispose them.
        var result = new List<(string IndicatorId, FormulaEngine Engine)>();
        foreach (var slot in _slots)
        {
            if (slot.Engine != null)
            {
                result.Add((slot.IndicatorId, slot.Engine));
            }
        }
        return result;
    }

    /// <summary>
    /// 指定サブチャートのSpecialPlugin を取得
    /// </summary>
    public ISpecialIndicatorPlugin? GetSpecialPlugin(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return null;
        return _slots[subIndex].SpecialPlugin;
    }

    /// <summary>
    /// 指定サブチャートが SpecialPlugin スロットであるか判定
    /// </summary>
    public bool IsSpecialPluginSlot(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return false;
        return _slots[subIndex].SpecialPlugin != null;
    }

    /// <summary>
    /// OHLC足データでサブチャートを再計算する（SpecialPlugin には OnDataChanged を通知）
    /// </summary>
    public void RecalculateAll(IReadOnlyList<CandleItem> candles, int changedStartIndex = 0, bool useIncremental = false)
    {
        foreach (var slot in _slots)
        {
            if (slot.Engine != null)
            {
                // Each new result goes through PrepareResultForStorage; useIncremental chooses
                // RecalculateIncremental over Recalculate, with the same changedStartIndex.
                slot.Result = useIncremental
                    ? PrepareResultForStorage(slot.Engine.RecalculateIncremental(candles, changedStartIndex), resultIsSnapshot: false)
                    : PrepareResultForStorage(slot.Engine.Recalculate(candles, changedStartIndex), resultIsSnapshot: false);
            }
            // Plugins are notified whether or not the slot has an engine, and no Result is stored
            // for them here.
            slot.SpecialPlugin?.OnDataChanged();
        }
    }

    /// <summary>
    /// 折れ線データでサブチャートを再計算する（SpecialPlugin には OnDataChanged を通知）
    /// </summary>
    public void RecalculateAll(IReadOnlyList<TrendItem> items, int changedStartIndex = 0, bool useIncremental = false)
    {
        foreach (var slot in _slots)
        {
            if (slot.Engine != null)
            {
                // This works the same as the candle overload, but with line-series items.
                slot.Result = useIncremental
                    ? PrepareResultForStorage(slot.Engine.RecalculateIncremental(items, changedStartIndex), resultIsSnapshot: false)
                    : PrepareResultForStorage(slot.Engine.Recalculate(items, changedStartIndex), resultIsSnapshot: false);
            }
            slot.SpecialPlugin?.OnDataChanged();
        }
    }

    /// <summary>
    /// 全サブチャートの FormulaEngine を Dispose し、コレクションをクリア
    /// </summary>
    public void Clear()
    {
        foreach (var slot in _slots)
        {
            // Engines are disposed and per-day results cleared before the slots are dropped;
            // plugins are not disposed.
            slot.Engine?.Dispose();
            slot.MultipleDayResults?.Clear();
        }
        _slots.Clear();
        // With no slots left, the ratios become [8] when the main chart is visible.
        RecalculateRatios();
    }

    /// <summary>
    /// 全 SpecialPlugin に OnDataChanged を通知
    /// </summary>
    public void NotifySpecialPluginsDataChanged()
    {
        foreach (var slot in _slots)
        {
            slot.SpecialPlugin?.OnDataChanged();
        }
    }

    /// <summary>
    /// メインチャートとサブチャートの比率を再計算して PlotArea に通知する。
    /// 非表示のものは比率に含めない。
    /// </summary>
    private void RecalculateRatios()
    {
        // メインチャートとサブチャートは 8:3 の固定比率
        var ratios = new List<double>();
        if (_isMainChartVisible)
        {
            ratios.Add(MainChartWeight);
        }

        for (int i = 0; i < _slots.Count; i++)
        {
            if (_slots[i].IsVisible)
            {
                ratios.Add(SubChartWeight);
            }
        }

        // Example: with the main chart hidden and every sub-chart hidden, the list would be empty,
        // so it becomes [8].
        if (ratios.Count == 0)
        {
            // 全て非表示の場合は最低限メインチャートは見えるようにしておく
            ratios.Add(MainChartWeight);
        }

        // A new list is assigned on every call.
        _plotArea.PanelRatios = ratios;
    }

    /// <summary>
    /// メインチャートの可視状態を設定
    /// </summary>
    public bool IsMainChartVisible => _isMainChartVisible;
    public void SetMainChartVisible(bool visible)
    {
        // Setting the same value again does nothing.
        if (_isMainChartVisible != visible)
        {
            _isMainChartVisible = visible;
            RecalculateRatios();
        }
    }

    /// <summary>
    /// サブチャート（インジケータ）の可視状態を設定
    /// </summary>
    public bool IsSubChartVisible(int subIndex)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return false;
        return _slots[subIndex].IsVisible;
    }

    public void SetSubChartVisible(int subIndex, bool visible)
    {
        if (subIndex < 0 || subIndex >= _slots.Count) return;
        if (_slots[subIndex].IsVisible != visible)
        {
            // Hiding keeps the slot and its sub-index and only drops its weight, so once any slot
            // is hidden, positions in PanelRatios no longer line up with sub-indexes.
            _slots[subIndex].IsVisible = visible;
            RecalculateRatios();
        }
    }

    // ========== 内部型 ==========

    /// <summary>
    /// サブチャート 1 本ぶんの状態
    /// </summary>
    private class SubChartSlot
    {
        public string IndicatorId { get; set; } = string.Empty;
        public string IndicatorName { get; set; } = string.Empty;
        /// <summary>
        /// The Add methods replace this default with an axis that carries the current flip state.
        /// </summary>
        public YAxis YAxis { get; set; } = new YAxis();
        public FormulaResult? Result { get; set; }
        /// <summary>
        /// This is null until the first SetMultipleDayResult for the slot.
        /// </summary>
        public Dictionary<DateTime, FormulaResult>? MultipleDayResults { get; set; }
        public YAxis? SecondaryYAxis { get; set; }

        /// <summary>
        /// プロットエリア内での上端の比率
        /// </summary>
        public double TopRatio { get; set; } = 1.0;

        /// <summary>
        /// 表示状態（Visible）
        /// </summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// 指標の小数点表示桁数
        /// </summary>
        public int IndicatorDecimal { get; set; } = 2;

        /// <summary>
        /// The first Add overload can set this and the plugin overload sets SpecialPlugin;
        /// ReplaceEngine and ReplaceSpecialPlugin can later give a slot either one.
        /// </summary>
        public FormulaEngine? Engine { get; set; }

        public ISpecialIndicatorPlugin? SpecialPlugin { get; set; }
    }
}

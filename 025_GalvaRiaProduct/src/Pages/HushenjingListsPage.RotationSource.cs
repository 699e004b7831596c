/*
 * Sector kind constants, sector data merging, rotation type selector items and the rotation load
 * pipeline. StartRotationLoad(string) raises _rotationLoadVersion and then takes one of three
 * routes. It loads the hot ranking when a metric loader exists and metric index 0 is active. It
 * applies cached change speeds when the loader's hot ranking snapshot differs from the current
 * one. Otherwise it resets the view and loads the sector list in the background. Each background
 * result is applied on the UI thread only while the version, and the sector kind, still match; the
 * full load also checks the token.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Model;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    /// <summary>
    /// Dimension values stored in _rotationKind; SyncSectorKind resets the dimension to SectorMain.
    /// </summary>
    private const int SectorMain = 0;
    private const int SectorConcept = 1;
    private const int SectorArea = 2;
    private const int SectorCsrc = 3;

    #region 板块数据（人气/成交量/成交额/涨速：基础行情快照板块异步）

    /// <summary>
    /// 板块数据在基础行情快照后异步到达：补齐未归类股票后再全量计算板块统计，经快照回传。
    /// </summary>
    internal void MergeSectorData()
    {
        // Sector assignment for all quotes is completed before the sector rows are recomputed,
        // then the view switches to the sector tertiary.
        SectorAssigner.EnsureComplete(_allQuotes);
        RefreshSectorRows();
        SwitchTertiary(HushenjingNavModel.TertiarySector);
    }

    #endregion

    #region 三级导航：智能选板块（主接口/概念/地区/证监会分类）

    /// <summary>板块轮动类型选择器值变化：同步收藏 Code，重建表格列。</summary>
    internal void SyncSectorKind()
    {
        // Resets to the first configured sector kind and the main dimension, whatever the selector
        // currently shows.
        _sectorKind = HushenjingNavModel.SectorKinds[0];
        SyncSectorTransferRows();
        _rotationKind = SectorMain;
    }

    private void PopulateRotationTypeItems()
    {
        // Four fixed labels. The persisted index is applied afterwards, and -1 leaves nothing
        // selected. SyncRotationType maps -1 through SelectionFromIndex like any other index.
        _rotationTypeCombo!.ItemsSource = new[]
        {
            "行业",
            "概念",
            "地方板块（证监会）",
            "地区"
        };
        _rotationTypeCombo.SelectedIndex = _persistedRotationSideIndex;
    }

    #endregion

    #region 板块轮动（基础数据来自成分股实时行情，口径对齐 SytanoRotationCalculator）

    /// <summary>轮动图接口返回的板块 F002（application/x-www-form-urlencoded）。</summary>
    private static int RotationPlateCode(string sectorKind) =>
        HushenjingRotationSource.TypeFor(sectorKind) is { } type
            ? type.ConstituentCategory
            : _sytanoKindCode.TryGetValue(sectorKind, out var c) ? c : 2;

    /// <summary>
    /// 用轮动图返回的完整板块列表刷新复选列表（仅在切换板块类型后调用一次）。
    /// </summary>
    internal void StartRotationLoad()
    {
        // The side state is saved before the load starts, so the chosen type and sort are
        // persisted even if the load later fails or is cancelled.
        PersistRotationState();
        StartRotationLoad(_sectorKind);
        return;
    }

    /// <summary>
    /// Loads the hot ranking on the thread pool and posts the result to the UI thread. There it
    /// clears old metrics and stores the sectors, data and hot ranking snapshot. It then renders
    /// and starts the kind-0 metric load.
    /// </summary>
    private async Task LoadRotationHot(string sectorKind, long version)
    {
        if (HushenjingRotationSource.TypeFor(sectorKind) is not { } type)
        {
            // With no type, StartRotationLoad(string) finds metrics null and takes its full-load
            // route, so control does not come back here.
            StartRotationLoad(sectorKind);
            return;
        }
        try
        {
            var result = await Task.Run(() => HushenjingRotationLoader.LoadHot(type));
            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Drops a result when another load raised the version, or changed the sector kind,
                // while LoadHot was running.
                if (version != _rotationLoadVersion
                    || !string.Equals(_sectorKind, sectorKind, StringComparison.Ordinal))
                {
                    return;
                }
                ClearRotationMetrics();
                // Copied into a dictionary keyed by ordinal comparison.
                _rotationSectors = result.Sectors.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                _rotationData = result.Data;
                _rotationHotRanking = HotRankingSnapshot.FromHot(result);
                RenderRotation();
                // Kind 0 lets StartRotationMetricLoad cancel a rotation token source that is
                // separate from the page-wide one.
                StartRotationMetricLoad(metricKind: 0);
            });
        }
        catch(OperationCanceledException)
        {
        }
        catch(Exception error)
        {
            GalvaRia.Http.HttpErrors.LogExpected(error, nameof(HushenjingListsPage), "热度榜加载异常");
        }
    }

    private async Task StartRotationLoad(string sectorKind)
    {
        var type = HushenjingRotationSource.TypeFor(sectorKind);
        HushenjingRotationMetricLoader? metrics = type is null
            ? null
            : HushenjingRotationMetricCatalog.TryCreate(type);
        // The pre-increment gives this load its own version. For example, 5 becomes 6, and
        // callbacks still holding 5 bail out.
        var version = ++_rotationLoadVersion;

        // 涨速不能复用热度接口；旧归档被清理时改为读取同一快照凝结出的本地明细。
        if (metrics is not null && _rotationMetricIndex == 0)
        {
            // The hot route returns at once; LoadRotationHot makes its own version check on the UI
            // thread.
            _ = LoadRotationHot(sectorKind, version);
            return;
        }
        // Second route: taken when the loader yields a hot ranking snapshot that the held one does
        // not match, or when none is held. Cached change speeds are then applied directly, with no
        // network load.
        if (metrics is not null
            && HotRankingSnapshot.FromMetric(metrics) is { } hotRanking
            && _rotationHotRanking?.Matches(hotRanking) is not true)
        {
            var changeSpeeds = metrics.TryLoadCachedMetric(RotationIndicatorMetrics.ChangeSpeed, out _);
            // Raised a second time, so in the example above 6 becomes 7 for this apply.
            version = ++_rotationLoadVersion;
            _rotationHotRanking = hotRanking;
            _rotationRatioCounts = null;
            _ = ApplyRotationMetric(0, version, 0, changeSpeeds!, true, false);
            return;
        }

        // Full route: clears metrics, sectors, ratios and ranks so that the previous sector type's
        // rows do not carry over.
        ClearRotationMetrics();
        _rotationSectors = new Dictionary<string, Security>(StringComparer.Ordinal);
        _rotationRatios = null;
        // 轮动表格用板块名+总市值渲染，板块未到时先按静态配色真实股票表（覆盖上一板块类型）。
        _rotationRanks = [];
        SyncRotationMemberDisplay();
        ShowRotationTable();
        _rotationWatchlist?.ApplyFilter(_rotationFilter);
        _rotationWatchlist?.ApplyColumnLayout();
        _rotationColumnCount = 0;   // 板块类型切换后表头需按新表格重建（见 RenderRotation）
        // The new token guards this load. Its grid traffic tracking starts from a reset.
        var token = ReplaceRotationLoad();
        GridTrafficMonitor.BeginLoad(_rotationGrid, reset: true);
        // Yielding lets the UI process the reset first. The cancellation check then stops this
        // load if a newer one has already replaced the token.
        await Task.Yield();
        token.ThrowIfCancellationRequested();
        // When _perm is set, a kind-1 metric load with its own fresh token and a realtime member
        // load are started alongside the sector load.
        if (_perm is not null)
        {
            var metricToken = StartRotationMetricLoad(1, default);
            StartRotationRealtimeLoad(1, metricToken);
        }

        try
        {
            var kind = sectorKind;
            var result = await Task.Run(() =>
            {
                // The config call's returned token is checked for cancellation first. Sectors then
                // come from the metric loader, or from cached-only config when there is no loader.
                SectorFilterConfigStore.RotationSectors(kind, token).ThrowIfCancellationRequested();
                var sectors = metrics?.LoadSectors(token) ?? SectorFilterConfigStore.CachedOnlyRotationSectors(kind);
                // The distribution is always null on this path, so applying the result clears
                // _rotationDistribution.
                return (sectors, distribution: default(HushenjingRotationDistribution?));
            });
            token.ThrowIfCancellationRequested();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Applies only if the version, the token source and the sector kind are all still
                // those of this load.
                if (version != _rotationLoadVersion || !ReferenceEquals(_rotationTokenSource, token)
                    || !string.Equals(_sectorKind, sectorKind, StringComparison.Ordinal))
                {
                    return;
                }
                GridTrafficMonitor.FinishLoad(_rotationGrid, version);

                _rotationSectors = result.sectors.Sectors.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                _rotationRanks = [];
                SyncRotationMemberDisplay();
                _rotationDistribution = result.distribution;
                // Reports how many sectors were mapped against the number of quotes held.
                ReportSectorMapping(result.sectors.Sectors.Count, _allQuotes.Count);
                RenderRotation();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            GalvaRia.Http.HttpErrors.LogExpected(error, nameof(HushenjingListsPage), "轮动加载失败");
        }
    }

    #endregion
}

/*
 * Builds the sector-rotation side panel and drives rotation metric loads. Each side control writes
 * a page field (sort direction, type index, search filter, constituents flag). It then either asks
 * the server again through StartRotationLoad or redraws locally through RenderRotation.
 * SyncRotationType maps the type combo index to a sector kind and dimension, persists them and
 * reloads. StartRotationMetricLoad decides whether a metric load applies and which token it uses,
 * then fires BeginRotationMetricAsync. RefreshRotationBoardWithRealtimeQuotes recomputes ratio
 * counts for metric indexes 2–4 from member quotes, or falls back to a background ratio load
 * guarded by _rotationLoadVersion.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.MarketInformation.Sector;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Interface.Workbench;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.Settings;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 板块轮动

    /// <summary>
    /// Creates the panel and stores it in _rotationSide. Controls are added top to bottom: type
    /// label, type combo, sort label, sort combo, hidden search box, watchlist, refresh button,
    /// then a wrap panel holding the search and more buttons.
    /// </summary>
    private FxStackPanel BuildRotationSideContent()
    {
        _rotationSide = new FxStackPanel();
        _rotationSide.Margin = new Thickness(MarketNavigationPageLayout.SidebarInset);
        // Index 0 is "涨幅在前" and index 1 is "涨幅在后". The initial selection mirrors
        // _rotationAscending, so true selects index 1 and false selects index 0.
        var side = new FxComboBox { ItemsSource = new[] { "涨幅在前", "涨幅在后" }, SelectedIndex = _rotationAscending ? 1 : 0 };
        side.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared. Returning here keeps
            // _rotationAscending from being flipped to false and avoids a needless reload.
            if (side.SelectedIndex < 0) return;
            _rotationAscending = side.SelectedIndex == 1;
            PersistRotationState();
            // 排序方向属于服务端热度榜查询；表格行顺序完全由服务端返回。
            if (HushenjingRotationSource.TypeFor(_sectorKind) != null) StartRotationLoad();
            else RenderRotation();
        };
        _rotationTypeCombo = new FxComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Items and the persisted index are set before SelectionChanged is subscribed, so building
        // the panel does not call SyncRotationType or start a load.
        PopulateRotationTypeItems();
        _rotationTypeCombo.SelectionChanged += (_, _) => SyncRotationType();
        // Starts hidden; the 搜索 button below toggles its visibility.
        var searchBox = new FxTextBox { Watermark = "模糊搜索板块", Margin = new Thickness(0, 4, 0, 0), IsVisible = false };
        var refreshRotation = new FxButton { Content = "刷新", Variant = FxButtonVariant.Default, Size = FxControlSize.Small, HorizontalAlignment = HorizontalAlignment.Stretch };
        refreshRotation.Click += (_, _) => StartRotationLoad();
        AddMarketNavigationSideControl(_rotationSide, new FxTextBlock { Text = "板块类型" });
        AddMarketNavigationSideControl(_rotationSide, _rotationTypeCombo);
        AddMarketNavigationSideControl(_rotationSide, new FxTextBlock { Text = "热度榜排序", Margin = new Thickness(0, 8, 0, 0) });
        AddMarketNavigationSideControl(_rotationSide, side);
        AddMarketNavigationSideControl(_rotationSide, searchBox);
        searchBox.TextChanged += (_, _) =>
        {
            // Null text becomes an empty string, and surrounding spaces are trimmed, so " 银行 "
            // filters the same as "银行".
            _rotationFilter = searchBox.Text?.Trim() ?? string.Empty;
            RenderRotation();
        };
        var search = new FxButton { Content = "搜索", Variant = FxButtonVariant.Default, Size = FxControlSize.Small, Height = 24, ToolTip = "搜索板块" };
        search.Click += (_, _) =>
        {
            // Showing the box focuses it. Hiding it clears the text, which raises TextChanged and
            // resets _rotationFilter, so a closed box leaves no filter in force.
            searchBox.IsVisible = !searchBox.IsVisible;
            if (searchBox.IsVisible)
            {
                searchBox.Focus();
                return;
            }
            searchBox.Text = string.Empty;
        };
        // The watchlist gets EnsureRotationCaptures and PickSector as callbacks. It is given the
        // current _rotationFilter at once, so it starts out in step with the page.
        HushenjingRotationWatchlist rotationWatchlist = new(EnsureRotationCaptures, PickSector);
        _rotationWatchlist = rotationWatchlist;
        rotationWatchlist.ApplyFilter(_rotationFilter);
        AddMarketNavigationSideControl(_rotationSide, rotationWatchlist);
        AddMarketNavigationSideControl(_rotationSide, refreshRotation);
        var more = new FxButton { Content = "⋯", Variant = FxButtonVariant.Default, Size = FxControlSize.Small, Width = 24, Height = 24, ToolTip = "更多" };
        var moreMenu = new FxContextMenu();
        // The parent Popup exists only once the menu is in the logical tree, so the overlay-layer
        // switch is made then.
        moreMenu.AttachedToLogicalTree += (_, _) =>
        {
            if (moreMenu.Parent is Popup popup)
            {
                popup.ShouldUseOverlayLayer = true;
            }
        };
        var showConstituents = new FxMenuItem { Header = "成分股", IsCheckable = true, IsChecked = _showConstituents };
        showConstituents.Click += (_, _) =>
        {
            // The item is checkable, so by the time Click runs, IsChecked already holds the new
            // state.
            _showConstituents = showConstituents.IsChecked;
            ApplyConstituentsVisibility();
            MarketNavigationShell.Support.MarkUserSelection(this);
        };
        var refresh = new FxMenuItem { Header = "刷新" };
        refresh.Click += (_, _) => StartRotationLoad();
        var maximizePanel = new FxMenuItem { Header = "最大化本区域" };
        maximizePanel.Click += (_, _) =>
        {
            moreMenu.Close();
            _body.MaximizeTablePanel();
        };
        moreMenu.AddItem(showConstituents);
        moreMenu.AddItem(refresh);
        moreMenu.AddItem(maximizePanel);
        more.Click += (_, _) => moreMenu.Open(more);
        AddMarketNavigationSideControl(_rotationSide, new FxWrapPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                search,
                more
            }
        });
        return _rotationSide;
    }

    /// <summary>
    /// The combo index is -1 when there is no combo or nothing is selected. SelectionFromIndex
    /// turns the index into the sector kind and its dimension. The active kind is saved for the
    /// RotationSector feature, and the side state is persisted before the reload starts.
    /// </summary>
    private void SyncRotationType()
    {
        _persistedRotationSideIndex = _rotationTypeCombo?.SelectedIndex ?? -1;
        var selection = HushenjingRotationSource.SelectionFromIndex(_persistedRotationSideIndex);
        _sectorKind = selection.SectorKind;
        _rotationKind = selection.SectorDimension;
        SecurityCodeSetStore.SaveActive(MarketListFeatureId.RotationSector, _sectorKind);
        PersistRotationState();
        MarketNavigationShell.Support.MarkUserSelection(this);
        _headerRebuilt = false;
        StartRotationLoad();
    }

    /// <summary>
    /// Writes the type index, the ascending flag and the metric index under RotationSideJsonKey.
    /// RestorePersistedContent reads these same three key names back.
    /// </summary>
    private void PersistRotationState()
    {
        global::GalvaRia.Business.JsonObjectPreferenceStore.Update(RotationSideJsonKey, node =>
        {
            node["RotationTypeIndex"] = _persistedRotationSideIndex;
            node["RotationAscending"] = _rotationAscending;
            node["RotationMetricIndex"] = _rotationMetricIndex;
        });
    }

    /// <summary>
    /// In the sector-transfer view, only the transfer grid is shown in the right area. Otherwise
    /// the right area and root panel are shown and the left area is hidden, while the visibility of
    /// both grids is left unchanged.
    /// </summary>
    private void ShowRotationTable()
    {
        if (UsesSectorTransferView)
        {
            _rightArea.IsVisible = true;
            _leftArea.IsVisible = false;
            _rotationGrid.IsVisible = false;
            _sectorTransferGrid.IsVisible = true;
            _rootPanel.IsVisible = true;
            return;
        }
        // 板块轮动分析视图：完全取代原本左右两张表；DateGrid 的"刷新"只重绘少量板块行。
        _rightArea.IsVisible = true;
        _leftArea.IsVisible = false;
        _rootPanel.IsVisible = true;
    }

    /// <summary>
    /// 板块轮动：去重一交易日内按行业粗粒度统一 F276/F277，避免无行业列时把后备行业当概念刷新。
    /// -1 投资水平、0 盈利矩阵、1 好坏矩阵。
    /// </summary>
    private void StartRotationMetricLoad(int metricKind) => StartRotationMetricLoad(metricKind, default);

    /// <summary>
    /// Returns the token that follow-on loads should use. The token comes back unchanged when the
    /// sector kind has no rotation type, when there is neither a hot ranking nor a metric loader,
    /// or when the kind code is skipped by the CSRC/industry rule. For a non-zero metricKind, a
    /// fresh token replaces _rotationMetricToken and is returned.
    /// </summary>
    private CancellationToken StartRotationMetricLoad(int metricKind, CancellationToken token)
    {
        if (HushenjingRotationSource.TypeFor(_sectorKind) is not { } type)
        {
            return token;
        }
        // A metric loader is created only when no hot ranking snapshot is held. With a hot
        // ranking, the loader stays null here.
        var metricLoader = _rotationHotRanking is null
            ? HushenjingRotationMetricCatalog.TryCreate(type)
            : null;
        if (_rotationHotRanking is null && metricLoader is null)
        {
            return token;
        }
        // The page-wide load source is shared with other loads, so it is never cancelled from
        // here. A non-zero metric kind is started by the rotation load itself, whose source stays.
        if (metricKind == 0 && !ReferenceEquals(_rotationTokenSource, _loadTokenSource))
        {
            _rotationTokenSource?.Cancel();
        }
        var kindCode = type.HttpKindCode;
        // Only one of the CSRC and industry kinds is loaded. The CSRC kind is skipped when
        // _hasCsrcIndustry is true, and the industry kind is skipped when it is false. For
        // example, with _hasCsrcIndustry true and kindCode RotationKindIndustry, the load goes
        // ahead.
        if ((kindCode == RotationKindCsrc && _hasCsrcIndustry)
            || (kindCode == RotationKindIndustry && !_hasCsrcIndustry))
        {
            return token;
        }
        // 涨速轮询复用加载令牌；排序系指标共用一次性事务。
        if (metricKind != 0)
        {
            // The new source is the metric token holder only; the rotation source is left as is.
            token = HushenjingRotationSource.ReplaceToken(ref _rotationMetricToken);
        }
        // The captured version travels with the load, so ApplyRotationMetric can drop results once
        // a newer load has raised _rotationLoadVersion.
        var version = _rotationLoadVersion;
        // When no quotes have arrived yet, a retry is scheduled for this version and kind. The
        // load below still starts anyway.
        if (_allQuotes.Count == 0)
        {
            _ = ScheduleRotationMetricRetry(version, metricKind);
        }
        _ = BeginRotationMetricAsync(version, metricKind, token, type, metricLoader);
        return token;
    }

    /// <summary>
    /// With a hot ranking, change speeds are applied with details off, and then it returns.
    /// Otherwise metrics are loaded and applied under metricKind. Cancellation is swallowed and
    /// other errors are logged, so the discarded task never surfaces an exception.
    /// </summary>
    private async Task BeginRotationMetricAsync(
        long version,
        int metricKind,
        CancellationToken token,
        HushenjingRotationSourceType type,
        HushenjingRotationMetricLoader? metricLoader)
    {
        try
        {
            if (_rotationHotRanking is { } hotRanking)
            {
                var speeds = metricLoader?.TryLoadCachedMetric(RotationIndicatorMetrics.ChangeSpeed, out _);
                await ApplyRotationMetric(0, version, 0, speeds!, metricKind: metricKind, details: false);
                return;
            }
            // metricLoader is non-null on this path, because StartRotationMetricLoad returns early
            // when both the hot ranking and the loader are null.
            var metrics = await LoadRotationMetricsAsync(version, type, metricLoader!, token);
            await ApplyRotationMetric(0, version, metricKind, metrics, false);
        }
        catch(OperationCanceledException)
        {
        }
        catch(Exception error)
        {
            GalvaRia.Http.HttpErrors.LogExpected(error, nameof(HushenjingListsPage), "指标加载异常");
        }
    }

    /// <summary>实时快照已落表后补计算直接涨跌幅（投资水平列联动启用/排除）。</summary>
    private void RefreshRotationBoardWithRealtimeQuotes()
    {
        // 全行业快照 F002 是市场级数据，不受左侧成分股清单影响。

        // 盈亏与好坏矩阵优先使用本地成分股明细。成分股分页等待期间，笔数面板暂缺输入，
        // 按行业配置回退到行业分类面板，避免中间态显示为接口零值。
        if (_rotationMetricIndex is 2 or 3 or 4)
        {
            // Without a hot ranking, the ratio source comes from the rotation type's metric
            // source; with one, the plate-type column is used. The `!` assumes the current sector
            // kind maps to a rotation type.
            var ratioSector = _rotationHotRanking is null
                ? MetricRatioSource(HushenjingRotationSource.TypeFor(_sectorKind)!)
                : SytanoFbsColumns.PlateType;
            // Counts are built from the captured realtime members, or from all quotes when none
            // are captured. On success they replace _rotationRatioCounts, and the page goes
            // straight on to render.
            if (RotationMemberMetrics.TryBuildRatioCounts(
                    (_rotationRealtimeMembers ?? _allQuotes).Select(QuoteFilterService.ToSecurity),
                    ratioSector,
                    out var ratio))
            {
                _rotationRatioCounts = ratio;
            }
            else if (ReferenceEquals(_rotationRealtimeMembers, _allQuotes)
                && _rotationRatios?.Source.Metrics.SetEquals(RotationMetricFeatures.HotRatio) != true)
            {
                // Raising the version marks any rotation result already in flight as stale. The
                // captured v is what the continuation later checks against.
                _rotationLoadVersion++;
                var v = _rotationLoadVersion;
                var token = ReplaceRotationLoad();
                var kind = _rotationKind;
                // The ratio load runs on the thread pool with the new token, and its continuation
                // posts back to the UI thread. There, success applies the result under the
                // captured kind and version, a fault is logged, and any other outcome just
                // re-renders.
                _ = Task.Run(() => RotationMemberMetrics.LoadRatio(token), token)
                    .ContinueWith(task => Dispatcher.UIThread.Post(() =>
                    {
                        if (task.IsCompletedSuccessfully)
                        {
                            _ = ApplyRotationMetric(kind, v, task.Result);
                            return;
                        }
                        if (task.IsFaulted)
                        {
                            GalvaRia.Http.HttpErrors.LogExpected(task.Exception!, nameof(HushenjingListsPage), "指标加载异常");
                        }
                        // Reached when the task faulted or was cancelled. The table is redrawn
                        // only if no newer load has raised the version meanwhile.
                        if (v == _rotationLoadVersion) RenderRotation();
                    }), TaskScheduler.Default);
                return;
            }
            else if (_rotationHotRanking is null)
            {
                // Fallback: take this sector's counts from the ratios loaded earlier, which gives
                // null when there are no ratios or no entry.
                _rotationRatioCounts = _rotationRatios?.CountsByMetric?.GetValueOrDefault(ratioSector);
            }
        }

        // Every branch ends here except the background ratio load, which renders from its own
        // continuation.
        RenderRotation();
    }

    #endregion
}

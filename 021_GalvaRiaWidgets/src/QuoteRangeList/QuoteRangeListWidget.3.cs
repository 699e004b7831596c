/*
 * Shows a tab bar of configured quote ranges above a security grid and fills the grid with the
 * securities of the selected range. The constructor builds the layout and the grid, applies a
 * default range list, then starts an asynchronous catalog refresh that re-resolves the current
 * ranges by id. Range list changes from the settings dialog, restored JSON or the catalog refresh
 * all go through ApplyConfiguredRanges. That method dedupes the list, keeps the current range if
 * it is still present, rebuilds the tabs and starts a load. Loads share a version counter so that
 * a superseded load never writes to the grid, and persistence stores only id and name per range.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.Business.Layout;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using Avalonia.Threading;
using Avalonia.Media;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// 行情列表组件
/// 
/// - 数据选项配置化：使用 QuoteRange + QuoteRangeCatalog 统一管理分类树与叶子项。
/// - 按范围类型取数：主力合约、行业、品种、交易所、交易所板块。
/// </summary>
public sealed class QuoteRangeListWidget : Widget, IWidgetPersistentConfigurable
{
    /// <summary>
    /// Fallback size, used when the theme height metric evaluates to zero or less and when the
    /// button has not been measured yet.
    /// </summary>
    private const double SettingsButtonSize = 22;
    private const double ModuleSecondaryLeftInset = 13;
    private const double ModuleSecondaryBottomInset = 8;
    /// <summary>
    /// These theme metric keys let the settings button follow the secondary tab bar's height and
    /// vertical content margins.
    /// </summary>
    private static readonly string ModuleSecondaryHeightMetricKey = FxComponentThemeTokens.MetricKey(
        "avalonia.navigation.moduleSecondaryTabBar",
        "Height");
    private static readonly string ModuleSecondaryContentMarginTopMetricKey = FxComponentThemeTokens.MetricKey(
        "avalonia.navigation.moduleSecondaryTabBar",
        "ContentMargin.Top");
    private static readonly string ModuleSecondaryContentMarginBottomMetricKey = FxComponentThemeTokens.MetricKey(
        "avalonia.navigation.moduleSecondaryTabBar",
        "ContentMargin.Bottom");
    /// <summary>
    /// Each LoadRangeAsync call increments this counter. A load applies its result only if the
    /// counter is unchanged when its securities arrive. Example: selecting A starts version 1 and
    /// selecting B starts version 2; if A's fetch finishes last, 1 != 2 and A's result is dropped.
    /// </summary>
    private int _loadVersion;
    private readonly Grid _rootGrid;
    private readonly Border _tabBarHost;
    private readonly Grid _tabRow;
    private readonly FxOverflowTabBar _rangeTabBar;
    private readonly FxButton _settingsButton;
    private readonly ContentControl _gridHost;
    /// <summary>
    /// After the constructor's first ApplyConfiguredRanges call, this list has come through
    /// NormalizeRanges, so it is non-empty and has no duplicate ids.
    /// </summary>
    private IReadOnlyList<QuoteRange> _ranges;
    /// <summary>
    /// ApplyConfiguredRanges replaces this with the equal instance from _ranges, so the tab bar can
    /// select it by reference.
    /// </summary>
    private QuoteRange _currentRange;
    private readonly IQuoteDataCore _quoteDataCore;
    private ISecurityGrid _grid;
    /// <summary>
    /// Prevents overlapping catalog refreshes. A second call made while a refresh is running
    /// returns at once and is not queued; the flag is cleared in finally even when the refresh
    /// fails.
    /// </summary>
    private bool _isRefreshingCatalog;
    /// <summary>
    /// Set while code assigns ItemsSource and SelectedItem, so the SelectionChanged events they
    /// raise do not re-enter SelectRange.
    /// </summary>
    private bool _isSyncingTabSelection;

    /// <summary>
    /// Raised only for ranges confirmed in the settings dialog; restores and catalog refreshes
    /// apply ranges without raising it.
    /// </summary>
    public event EventHandler WidgetConfigChanged;

    /// <summary>
    /// 构造函数
    /// </summary>
    public QuoteRangeListWidget()
    {
        _rootGrid = new Grid();
        _tabBarHost = new Border();
        // The tab bar sits in column 0, the settings button in column 1, and the star column takes
        // the remaining width.
        _tabRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
        };
        _rangeTabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.ModuleBottomLine,
            OverflowText = "更多",
            UseSelectedOverflowText = true,
            DisplayMemberPath = nameof(QuoteRange.Name),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        _settingsButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Small,
            Width = SettingsButtonSize,
            MinWidth = SettingsButtonSize,
            Height = SettingsButtonSize,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            LeadingIconKey = FigmaIconKeys.CommonAdd24,
            IconFillColorKey = "Brush.IconSecondary"
        };
        _gridHost = new ContentControl();
        _ranges = [];
        // Resolved once; used only for exchange market and exchange block requests.
        _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
        InitLayout();
        // The grid must exist before the first ApplyConfiguredRanges, otherwise that first load
        // finds _grid null and returns. An empty list normalizes to the all-main-contract range.
        EnsureGrid();
        ApplyConfiguredRanges([], notifyConfigChanged: false);
        // Fire-and-forget: RefreshCatalogAndReloadAsync catches and logs its own exceptions.
        _ = RefreshCatalogAndReloadAsync();
    }

    #region Layout
    private void InitLayout()
    {
        _rootGrid.SetBackgroundKey("Brush.SurfaceSecondary");
        _rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // Row0: 一级 tab
        _rootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star))); // Row1: grid

        // Row0: 一级 tab 条
        _tabBarHost.SetBackgroundKey("Brush.SurfaceSecondary");
        _tabBarHost.Padding = new Thickness(ModuleSecondaryLeftInset, 0, 0, ModuleSecondaryBottomInset);
        _rangeTabBar.SelectionChanged += OnRangeTabSelectionChanged;
        Grid.SetColumn(_rangeTabBar, 0);
        _tabRow.Children.Add(_rangeTabBar);
        // The tab bar's width budget is recomputed whenever the row or the button changes size.
        _tabRow.SizeChanged += (_, _) => UpdateRangeTabBarWidthBudget();
        _settingsButton.SizeChanged += (_, _) => UpdateRangeTabBarWidthBudget();
        ThemeMetricExtension.BindThemeTokens(
            _settingsButton,
            ApplySettingsButtonAlignmentMetrics,
            ModuleSecondaryHeightMetricKey,
            ModuleSecondaryContentMarginTopMetricKey,
            ModuleSecondaryContentMarginBottomMetricKey);
        // Called directly so the metrics are set at construction, and not only through the binding
        // above.
        ApplySettingsButtonAlignmentMetrics();

        ToolTip.SetTip(_settingsButton, "行情列表设置");
        _settingsButton.Click += (_, _) => OpenSettings();
        Grid.SetColumn(_settingsButton, 1);
        _tabRow.Children.Add(_settingsButton);

        _tabBarHost.Child = _tabRow;
        Grid.SetRow(_tabBarHost, 0);
        _rootGrid.Children.Add(_tabBarHost);

        // Row1: grid
        Grid.SetRow(_gridHost, 1);
        _rootGrid.Children.Add(_gridHost);

        Content = _rootGrid;
        this.MinHeight = 60;
        this.MinWidth = 160;
    }

    private void RebuildTabRow()
    {
        // The flag brackets both assignments. If FindMatchingRange finds no equal range, it
        // returns null and no tab is selected.
        _isSyncingTabSelection = true;
        _rangeTabBar.ItemsSource = _ranges;
        _rangeTabBar.SelectedItem = FindMatchingRange(_ranges, _currentRange);
        _isSyncingTabSelection = false;
        UpdateRangeTabBarWidthBudget();
    }

    private void ApplySettingsButtonAlignmentMetrics()
    {
        var buttonSize = ThemeMetricExtension.EvaluateMetricExpression(ModuleSecondaryHeightMetricKey);
        var top = ThemeMetricExtension.EvaluateMetricExpression(ModuleSecondaryContentMarginTopMetricKey);
        var bottom = ThemeMetricExtension.EvaluateMetricExpression(ModuleSecondaryContentMarginBottomMetricKey);
        // Only the size falls back to 22; negative top or bottom margins are clamped to 0 below.
        if (buttonSize <= 0)
        {
            buttonSize = SettingsButtonSize;
        }

        _settingsButton.Width = buttonSize;
        _settingsButton.MinWidth = buttonSize;
        _settingsButton.Height = buttonSize;
        _settingsButton.Margin = new Thickness(0, Math.Max(0, top), 0, Math.Max(0, bottom));
        UpdateRangeTabBarWidthBudget();
    }

    private void UpdateRangeTabBarWidthBudget()
    {
        // Bounds width is 0 before the first layout pass. Skipping then avoids setting MaxWidth to
        // 0; the SizeChanged handlers call this again once the row is measured.
        var rowWidth = _tabRow.Bounds.Width;
        if (rowWidth <= 0)
        {
            return;
        }

        var settingsWidth = _settingsButton.Bounds.Width > 0 ? _settingsButton.Bounds.Width : SettingsButtonSize;
        // Example: a 300-wide row with a 22-wide button gives the tab bar a MaxWidth of 278,
        // leaving room for the button.
        _rangeTabBar.MaxWidth = Math.Max(0, rowWidth - settingsWidth);
    }

    private void OnRangeTabSelectionChanged(object sender, EventArgs e)
    {
        // Ignores programmatic changes and any null or non-QuoteRange selection.
        if (_isSyncingTabSelection || _rangeTabBar.SelectedItem is not QuoteRange selected)
        {
            return;
        }

        SelectRange(selected);
    }

    private void SelectRange(QuoteRange range)
    {
        // Re-selecting a range equal to the current one neither rebuilds the tabs nor reloads.
        if (_currentRange is not null && _currentRange.Equals(range))
        {
            return;
        }

        _currentRange = range;
        RebuildTabRow();
        _ = LoadRangeAsync(range);
    }

    /// <summary>
    /// Returns the instance held in the list rather than target itself, so SelectedItem is an
    /// element of ItemsSource. Returns null when target is null or has no equal entry.
    /// </summary>
    private static QuoteRange FindMatchingRange(IEnumerable<QuoteRange> ranges, QuoteRange target)
    {
        if (target is null)
        {
            return null;
        }

        foreach (var range in ranges)
        {
            if (range.Equals(target))
            {
                return range;
            }
        }

        return null;
    }

    #endregion

    #region Grid

    private void EnsureGrid()
    {
        // Idempotent: the grid is created at most once.
        if (_grid is not null) return;

        // The grid is always fed through the local_securities block, sorted ascending by full
        // code; LoadRangeAsync swaps the securities in that block.
        var config = new SecurityGridConfigModel
        {
            ReqBlock = Blocks.local_securities,
            IsSupportOrderMenuItem = true,
            BoardType = board_type.quote_range_list,
            SortField = QuoteFields.full_code,
            SortOrder = SortOrder.Ascending,
            GridDisplayName = "行情列表",
            IsSupportColumnSet = true,
            IsSupportMarkSortMenuItem = true
        };

        var created = SecurityGridHelper.CreateSecurityGridByType(config);
        // On failure _grid stays null, the host shows an error text, and every later
        // LoadRangeAsync returns before touching the grid.
        if (created is ISecurityGrid grid)
        {
            _grid = grid;
            _gridHost.Content = created;
            return;
        }

        LogHelper.Quote.LogError("[QuoteRangeListWidget] CreateSecurityGridByType returned null or non-ISecurityGrid; fallback to empty content.");
        _gridHost.Content = new FxTextBlock
        {
            Text = "行情列表初始化失败",
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    private void ApplyConfiguredRanges(IEnumerable<QuoteRange> ranges, bool notifyConfigChanged)
    {
        _ranges = NormalizeRanges(ranges);
        // The current selection survives a range list change only if an equal range is still in
        // the new list. The list's instance then replaces it; otherwise the first range becomes
        // current.
        var nextRange = _currentRange;

        if (nextRange is not null)
        {
            var exists = false;
            foreach (var range in _ranges)
            {
                if (!range.Equals(nextRange))
                {
                    continue;
                }

                nextRange = range;
                exists = true;
                break;
            }

            if (!exists)
            {
                nextRange = null;
            }
        }

        nextRange ??= _ranges.Count > 0 ? _ranges[0] : QuoteRangeCatalog.AllMainContract;
        _currentRange = nextRange;
        RebuildTabRow();
        // Unlike SelectRange, this reloads even when the current range did not change.
        _ = LoadRangeAsync(nextRange);

        if (notifyConfigChanged)
        {
            WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task RefreshCatalogAndReloadAsync()
    {
        if (_isRefreshingCatalog)
        {
            return;
        }

        _isRefreshingCatalog = true;
        try
        {
            // The freshly built catalog is cached before the UI-thread step, so the FindById calls
            // inside ResolvePersistedRanges resolve against it.
            var catalog = await QuoteRangeCatalog.BuildAsync();
            QuoteRangeCatalog.CacheFlatLeaves(catalog);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The current ranges are reduced to id and name and re-resolved against the new
                // catalog. Ids the catalog no longer knows are dropped, and if none survive
                // NormalizeRanges falls back to the all-main-contract range.
                var snapshot = CreatePersistentConfig(_ranges);
                var restored = ResolvePersistedRanges(snapshot);
                ApplyConfiguredRanges(restored, notifyConfigChanged: false);
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"QuoteRangeListWidget.RefreshCatalogAndReloadAsync failed: {ex.Message}");
        }
        finally
        {
            _isRefreshingCatalog = false;
        }
    }

    #endregion

    #region Data Loading

    private async Task LoadRangeAsync(QuoteRange range)
    {
        // The version is captured before the await so the check below can detect a newer load
        // started in the meantime.
        var version = ++_loadVersion;
        try
        {
            var securities = await ResolveSecuritiesAsync(range);
            if (version != _loadVersion)
            {
                return;
            }

            if (_grid is null)
            {
                return;
            }

            // Order matters: the block is set and filled with the resolved securities before the
            // grid requests it.
            _grid.GridBlock = Blocks.local_securities;
            _grid.OutSetLocalSecurities(securities);
            _grid.RequestBlockSecurities(Blocks.local_securities);
        }
        catch (Exception e)
        {
            // Failures are only logged; the grid keeps whatever it showed before.
            LogHelper.Quote.LogError(
                $"QuoteRangeListWidget.LoadRangeAsync failed for range={range.Id}: {e.Message}");
        }
    }

    private async Task<List<Security>> ResolveSecuritiesAsync(QuoteRange range)
    {
        // Key is used differently per type: an industry or variety key, or a market string for
        // Market.Parse, while exchange blocks use range.Block. An unknown type returns an empty
        // list, which is still pushed to the grid.
        switch (range.Type)
        {
            case QuoteRangeType.MainContract:
            {
                return await MainContractClass.Getinstance().GetCacheMainContractSecutiry();
            }
            case QuoteRangeType.Industry:
            {
                var securities = await FuturesIndustryClassService.Instance.GetIndustrySecuritiesAsync(range.Key);
                return securities;
            }
            case QuoteRangeType.Variety:
            {
                var securities = await FuturesIndustryClassService.Instance.GetVarietySecuritiesAsync(range.Key);
                return securities;
            }
            case QuoteRangeType.ExchangeMarket:
            {
                var market = Market.Parse(range.Key);
                // An unparsable market yields an empty list without sending a request.
                if (Market.IsNullOrBad(market))
                {
                    return [];
                }

                // The market's securities are requested sorted ascending by security name; a null
                // response becomes an empty list.
                var response = await _quoteDataCore.RequestMarketSecurityListV2(
                    market,
                    0,
                    0,
                    QuoteFields.security_name,
                    SortOrder.Ascending);
                return response?.securities ?? [];
            }
            case QuoteRangeType.ExchangeBlock:
            {
                // The block's securities are sorted ascending by full code, matching the grid's
                // default sort field.
                var sort = new SortArgs(
                    0,
                    0,
                    SortOrder.Ascending,
                    QuoteFields.full_code);
                var response = await _quoteDataCore.RequestSortedCollectionV2(range.Block, sort);
                return response?.securities ?? [];
            }
            default:
            {
                return [];
            }
        }
    }

    #endregion

    #region Settings

    private void OpenSettings()
    {
        // The dialog starts from the current normalized ranges. The Closed handler applies Result
        // only when the dialog was confirmed, and then raises WidgetConfigChanged.
        var win = new QuoteRangeSettingsWindow(_ranges);
        win.Closed += (_, _) =>
        {
            if (!win.IsConfirmed)
            {
                return;
            }

            ApplyConfiguredRanges(win.Result, notifyConfigChanged: true);
        };
        // Modal when hosted in a Window, non-modal otherwise. ShowDialog is not awaited because
        // the result is handled in the Closed handler.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            _ = win.ShowDialog(owner);
            return;
        }

        win.Show();
    }

    #endregion

    #region Public Lifecycle

    /// <summary>
    /// 启动数据推送 - 重新加载当前范围的数据
    /// </summary>
    public override void StartDataFeed()
    {
        // Each reload takes a new version, so it supersedes any load still pending.
        if (_currentRange is not null)
        {
            _ = LoadRangeAsync(_currentRange);
        }
    }

    /// <summary>
    /// 停止数据推送
    /// </summary>
    public override void StopDataFeed()
    {
    }

    /// <summary>
    /// 市场状态切换回调
    /// 市场切换时重新加载当前范围的数据
    /// </summary>
    public override void MarketInitial(string market)
    {
        // Reloads the current range through the same versioned path as StartDataFeed.
        if (_currentRange is not null)
        {
            _ = LoadRangeAsync(_currentRange);
        }
    }

    #endregion

    #region Persistent Config

    public string CaptureWidgetConfigJson()
    {
        // Only id and name of each deduplicated range are serialized.
        return JsonHelper.SerializeObjectByModel(CreatePersistentConfig(_ranges));
    }

    public void RestoreWidgetConfigJson(string json)
    {
        // Blank JSON restores the default list: the all-main-contract range, unless the current
        // range is kept by equality.
        if (string.IsNullOrWhiteSpace(json))
        {
            ApplyConfiguredRanges([], notifyConfigChanged: false);
            return;
        }

        try
        {
            var snapshot = JsonHelper.DeserializeObjectByString<QuoteRangeListPersistentConfig>(json);
            var restored = ResolvePersistedRanges(snapshot);
            ApplyConfiguredRanges(restored, notifyConfigChanged: false);
        }
        catch (Exception e)
        {
            // Corrupt JSON is logged and the widget falls back to the same default as blank JSON.
            LogHelper.Quote.LogError($"[QuoteRangeListWidget] RestoreWidgetConfigJson failed: {e}");
            ApplyConfiguredRanges([], notifyConfigChanged: false);
        }
    }

    private static QuoteRangeListPersistentConfig CreatePersistentConfig(IEnumerable<QuoteRange> ranges)
    {
        // Deduplicated first, so the saved list never repeats an id.
        var set = NormalizeRanges(ranges);
        var snapshot = new QuoteRangeListPersistentConfig();
        foreach (var range in set)
        {
            snapshot.Ranges.Add(new QuoteRangeSnapshot
            {
                Id = range.Id,
                Name = range.Name
            });
        }

        return snapshot;
    }

    private static IReadOnlyList<QuoteRange> ResolvePersistedRanges(QuoteRangeListPersistentConfig config)
    {
        // A null config yields an empty list, which NormalizeRanges later turns into the
        // all-main-contract default.
        if (config is null)
        {
            return [];
        }

        var restored = new List<QuoteRange>();
        foreach (var item in GetPersistentSnapshots(config))
        {
            // Snapshots whose id the catalog cannot resolve are silently dropped.
            var range = QuoteRangeCatalog.FindById(item.Id);
            if (range is not null)
            {
                restored.Add(ApplyNameSnapshot(range, item.Name));
            }
        }

        return restored;
    }

    private static IEnumerable<QuoteRangeSnapshot> GetPersistentSnapshots(QuoteRangeListPersistentConfig config)
    {
        // A null or empty list yields nothing, and snapshots with blank ids are skipped.
        var snapshots = config.Ranges;
        if (snapshots is null || snapshots.Count == 0)
        {
            yield break;
        }

        foreach (var snapshot in snapshots)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.Id))
            {
                yield return snapshot;
            }
        }
    }

    private static QuoteRange ApplyNameSnapshot(QuoteRange range, string savedName)
    {
        // The saved name is used only when the catalog range carries a fallback name; otherwise
        // the catalog's name wins.
        if (string.IsNullOrWhiteSpace(savedName) || !IsFallbackName(range))
        {
            return range;
        }

        // A copy is made with Type, Block and Key, and only Name is replaced.
        return new QuoteRange
        {
            Type = range.Type,
            Block = range.Block,
            Key = range.Key,
            Name = savedName
        };
    }

    private static bool IsFallbackName(QuoteRange range)
    {
        // A name counts as a fallback when it is blank, equals Key, or equals "Type:Block".
        // Example: Key "K1" with Name "K1" is a fallback, so the saved name replaces it.
        if (!string.IsNullOrWhiteSpace(range.Name) && !string.Equals(range.Name, range.Key, StringComparison.Ordinal))
        {
            return string.Equals(range.Name, $"{range.Type}:{range.Block}", StringComparison.Ordinal);
        }

        return true;
    }

    private static IReadOnlyList<QuoteRange> NormalizeRanges(IEnumerable<QuoteRange> ranges)
    {
        var result = new List<QuoteRange>();
        // Ordinal comparison keeps the first occurrence of each id and preserves order. Example:
        // ranges with ids [A, B, A] become [A, B].
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var range in ranges)
        {
            if (!seenIds.Add(range.Id))
            {
                continue;
            }

            result.Add(range);
        }

        // An empty input becomes the single all-main-contract range, so the result is never empty.
        if (result.Count == 0)
        {
            result.Add(QuoteRangeCatalog.AllMainContract);
        }

        return result;
    }

    #endregion
}

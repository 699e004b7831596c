/*
 * Shows a fixed-size window for adding securities to a watch list. Each edit of the search box
 * restarts a 180 ms debounce timer. When the timer ticks, a local search and a server search run
 * in parallel, their results are merged with local entries first, each result is marked as already
 * added or addable, and the result list is rebuilt. Every search replaces a shared cancel flag, so
 * only the newest search may render. _rows and the list box items stay index-aligned, which both
 * the Enter key and the in-place row refresh after a successful add rely on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.ServiceBase.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.Component.WatchList;

/// <summary>
/// 自选添加独立窗口：
/// - 搜索框 + 单列结果列表
/// - 输入后实时列出"本地 + 服务器"匹配的标的
/// - 单击结果行 = 直接添加到自选；按回车 = 添加当前选中项
/// - 键盘上下箭头移动选中项；ESC 清空搜索框
/// </summary>
internal sealed class AddStockToWatchListWindow : GalvaRiaWindow
{
    private const double WindowWidth = 320d;
    private const double WindowHeight = 420d;
    private const double ResultRowHeight = 40d;
    private const double MarketColumnWidth = 36d;
    private const double StatusColumnWidth = 64d;
    private const double SearchBoxHeight = 32d;
    /// <summary>
    /// Passed as the cap to the local and the server search separately, so the merged list can hold
    /// up to 100 entries before duplicates are removed.
    /// </summary>
    private const int MaxSearchResults = 50;
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(180);

    private readonly WatchListType _targetType; // UI 只保留自选标的语义
    private readonly FxTextBox _searchBox;
    private readonly FxListBox _resultListBox;
    private readonly GalvaRiaEmptyStatePanel _emptyHint;

    private readonly IKeyboardElfDataProvider _provider;
    private readonly IServerKeyboardElfDataProvider _serverProvider = new ServerKeyboardElfDataProvider();
    private readonly IWatchListService _watchListService = ServiceLocator.GetService<IWatchListService>();
    /// <summary>
    /// Case-insensitive "Market:Code" keys of securities already in the watch list.
    /// LoadExistingWatchListKeysAsync refills this set on every search, and TryAddRowAsync adds to
    /// it after a successful add.
    /// </summary>
    private readonly HashSet<string> _existingWatchListKeys = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recreated on every text change. It is null once it has fired, until the next edit.
    /// </summary>
    private DispatcherTimer? _debounceTimer;
    /// <summary>
    /// Holds the flag of the newest search. Starting a search marks the previous flag cancelled
    /// before replacing it.
    /// </summary>
    private CancellationTokenSourceLike _searchTokenSource = new();

    /// <summary>
    /// Entry i describes the ListBoxItem at index i of _resultListBox. RenderRows and
    /// TryAddRowAsync keep the two in step.
    /// </summary>
    private readonly List<ResultRow> _rows = new();

    public AddStockToWatchListWindow(
        board_type boardType,
        string headerHint = "")
        : base(BuildTitle(boardType, headerHint), width: WindowWidth, height: WindowHeight, canResize: false, showTitleBar: true)
    {
        // Only board_type.selfstock_type yields a usable type. Every other board gets
        // WatchListType.None, which disables adding and skips loading existing keys.
        _targetType = ResolveWatchListType(boardType);
        _provider = new AllMarketKeyboardElfDataProvider(new[] { Market.Parse("USHA"), Market.Parse("USZA") });

        Closed += (_, _) =>
        {
            // Stopping the timer and cancelling the current search keeps a pending result from
            // being rendered into the closed window. The provider is disposed only if it
            // implements IDisposable.
            _debounceTimer?.Stop();
            _searchTokenSource.Cancel();
            (_provider as IDisposable)?.Dispose();
        };

        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        MinWidth = WindowWidth;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");

        _searchBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Search,
            PlaceholderText = "输入代码 / 名称 / 拼音",
            Height = SearchBoxHeight,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        _searchBox.TextChanged += OnSearchTextChanged;
        _searchBox.KeyDown += OnSearchBoxKeyDown;

        _resultListBox = new FxListBox { SelectionMode = SelectionMode.Single };

        _resultListBox.SetMarginMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginLg);
        _resultListBox.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingXs);
        _resultListBox.SetBackgroundKey("Brush.Transparent");
        // handledEventsToo makes the click handler run even when the list or its items have
        // already marked the release as handled.
        _resultListBox.AddHandler(
            InputElement.PointerReleasedEvent,
            OnResultRowPointerReleased,
            RoutingStrategies.Bubble,
            handledEventsToo: true);

        // The hint sits in the same grid cell as the list, on top of it, and RenderRows shows it
        // only when there are no rows.
        _emptyHint = new GalvaRiaEmptyStatePanel(BuildEmptyHint(_targetType));

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        layout.SetBackgroundKey("Brush.SurfaceTertiary");

        // 搜索框固定在顶部
        var searchBorder = new FxBorder { VerticalAlignment = VerticalAlignment.Top };
        searchBorder.SetMarginMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone);
        searchBorder.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingXs);
        searchBorder.Child = _searchBox;
        Grid.SetRow(searchBorder, 0);
        layout.Children.Add(searchBorder);

        // 结果列表 + 空态占位叠加在第1行
        var listStage = new Grid();
        listStage.Children.Add(_resultListBox);
        listStage.Children.Add(_emptyHint);
        Grid.SetRow(listStage, 1);
        layout.Children.Add(listStage);

        WindowContent = layout;

        Opened += OnWindowOpened;
    }

    /// <summary>
    /// A non-blank headerHint gives "{headerHint}添加标的". Without a hint, the self-stock board gets
    /// "自选添加标的" and every other board gets "添加标的".
    /// </summary>
    private static string BuildTitle(board_type boardType, string headerHint)
    {
        var targetName = GetEntityDisplayName(ResolveWatchListType(boardType));
        if (!string.IsNullOrWhiteSpace(headerHint))
        {
            return $"{headerHint}添加{targetName}";
        }

        return boardType == board_type.selfstock_type ? "自选添加标的" : $"添加{targetName}";
    }

    private static string GetEntityDisplayName(WatchListType targetType)
    {
        return targetType == WatchListType.StockWatchList ? "标的" : "标的";
    }

    private static string BuildEmptyHint(WatchListType targetType)
    {
        return $"输入关键字检索{GetEntityDisplayName(targetType)}";
    }

    private static WatchListType ResolveWatchListType(board_type boardType)
    {
        return boardType == board_type.selfstock_type
            ? WatchListType.StockWatchList
            : WatchListType.None;
    }

    // ============================================================
    // Search pipeline (debounced)
    // ============================================================

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Each keystroke discards the pending timer and starts a fresh one. The search therefore
        // runs only after 180 ms without edits, and it uses the box text at that moment, not the
        // text at the first keystroke.
        _debounceTimer?.Stop();
        _debounceTimer = new DispatcherTimer { Interval = SearchDebounce };
        _debounceTimer.Tick += async (_, _) =>
        {
            try
            {
                // The tick stops and clears the timer so it fires once. Exceptions are logged here
                // because an async lambda event handler has no caller to observe them.
                _debounceTimer?.Stop();
                _debounceTimer = null;
                await TriggerSearchAsync(_searchBox.Text ?? string.Empty);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Debounced search failed: {ex}");
            }
        };
        _debounceTimer.Start();
    }

    private async void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        try
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // With nothing selected (-1), Enter falls back to the first row. The bounds
                    // check makes Enter a no-op when the list is empty.
                    var selectedIndex = _resultListBox.SelectedIndex >= 0 ? _resultListBox.SelectedIndex : 0;
                    if (selectedIndex >= 0 && selectedIndex < _rows.Count)
                    {
                        await TryAddRowAsync(_rows[selectedIndex]);
                    }
                    e.Handled = true;
                    break;

                case Key.Down:
                    if (_rows.Count > 0)
                    {
                        // From -1 the first Down selects row 0. Min keeps the selection on the
                        // last row instead of running past it.
                        _resultListBox.SelectedIndex = Math.Min(_resultListBox.SelectedIndex + 1, _rows.Count - 1);
                        e.Handled = true;
                    }
                    break;

                case Key.Up:
                    if (_rows.Count > 0)
                    {
                        // Max pins the selection at row 0. Up from -1 also lands on 0.
                        _resultListBox.SelectedIndex = Math.Max(_resultListBox.SelectedIndex - 1, 0);
                        e.Handled = true;
                    }
                    break;

                case Key.Escape:
                    // Clearing the text fires TextChanged, so an empty-keyword search follows
                    // through the debounce timer.
                    _searchBox.Text = string.Empty;
                    e.Handled = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Key handling failed: {ex}");
        }
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        try
        {
            _searchBox.Focus();
            // Fills the list as soon as the window opens. With an empty keyword only the local
            // provider is queried, because SearchFromServerSafeAsync returns an empty list for
            // blank input.
            await TriggerSearchAsync(string.Empty);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Initial search failed: {ex}");
        }
    }

    private async Task TriggerSearchAsync(string keyword)
    {
        // This only flips the old flag; the earlier search keeps running. Its results are dropped
        // when it checks IsCancelled after each await.
        _searchTokenSource.Cancel();
        var token = new CancellationTokenSourceLike();
        _searchTokenSource = token;

        try
        {
            var localTask = _provider.SearchAsync(keyword, maxCount: MaxSearchResults);
            var serverTask = SearchFromServerSafeAsync(keyword);

            await Task.WhenAll(localTask, serverTask);

            // A newer search may have started while this one awaited, so its results would be
            // stale. The same check repeats after the second await.
            if (token.IsCancelled)
            {
                return;
            }

            // 合并去重：本地结果优先，服务器补充（按 市场:代码 去重）
            var merged = DeduplicateBySecurity(localTask.Result.Concat(serverTask.Result));
            var items = merged;

            // This returns the shared _existingWatchListKeys instance, not a copy.
            var existingKeys = await LoadExistingWatchListKeysAsync();
            if (token.IsCancelled)
            {
                return;
            }

            _rows.Clear();
            foreach (var item in items)
            {
                // A row counts as already added only when its security is valid and its key is in
                // the watch list set.
                bool alreadyAdded = !GalvaRia.Model.Security.IsNullOrBad(item.Security)
                    && existingKeys.Contains(BuildSecurityKey(item.Security));
                var canAdd = IsSameWatchListType(item.Security, _targetType);
                _rows.Add(new ResultRow(item, alreadyAdded, canAdd));
            }

            RenderRows();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Search failed: {ex}");
        }
    }

    // ============================================================
    // Render
    // ============================================================

    private void RenderRows()
    {
        // Every search rebuilds all items from _rows, which restores the index alignment, and then
        // preselects row 0 so Enter has a target.
        _resultListBox.Items.Clear();
        foreach (var row in _rows)
        {
            _resultListBox.Items.Add(BuildRowItem(row));
        }

        _emptyHint.IsVisible = _rows.Count == 0;

        if (_rows.Count > 0)
        {
            _resultListBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The row is built once from the current ResultRow values, so a later change to IsAlreadyAdded
    /// shows only after the item is rebuilt. Tag holds the row so a click can find it again.
    /// </summary>
    private ListBoxItem BuildRowItem(ResultRow row)
    {
        var codeBlock = new FxTextBlock
        {
            Text = row.Item.CodeText,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        codeBlock.SetFontSizeKey(FontKeys.Smaller);
        codeBlock.SetForegroundKey("Brush.TextPrimary");

        var nameBlock = new FxTextBlock
        {
            Text = row.Item.PrimaryText,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        nameBlock.SetFontSizeKey(FontKeys.Smaller);
        nameBlock.SetForegroundKey("Brush.TextPrimary");

        var marketBlock = new FxTextBlock
        {
            Text = row.Item.TypeTagText,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        marketBlock.SetFontSizeKey(FontKeys.Smallest);
        marketBlock.SetForegroundKey("Brush.TextSecondary");

        var statusBlock = new FxTextBlock
        {
            Text = row.IsAlreadyAdded ? "已添加" : (row.CanAdd ? "＋ 添加" : "仅推荐"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
        };
        statusBlock.SetFontSizeKey(FontKeys.Smaller);
        statusBlock.SetForegroundKey(row.IsAlreadyAdded || !row.CanAdd ? "Brush.TextSecondary" : "Brush.StatusInfo100");

        var inner = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"Auto,*,{MarketColumnWidth},{StatusColumnWidth}"),
            Height = ResultRowHeight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        inner.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginXs, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginXs);
        inner.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);

        Grid.SetColumn(codeBlock, 0);
        Grid.SetColumn(nameBlock, 1);
        Grid.SetColumn(marketBlock, 2);
        Grid.SetColumn(statusBlock, 3);
        inner.Children.Add(codeBlock);
        inner.Children.Add(nameBlock);
        inner.Children.Add(marketBlock);
        inner.Children.Add(statusBlock);

        var border = new Border { Child = inner };
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);

        var item = new FxListBoxItem { Content = border, Tag = row };
        item.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
        return item;
    }

    // ============================================================
    // Click to add
    // ============================================================

    private async void OnResultRowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        try
        {
            // Only a release of the left button adds a row. Right or middle clicks are ignored.
            if (e.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            if (e.Source is not Visual visual)
            {
                return;
            }

            // ListBoxItem 内部模板可能包一层 Border，FindAncestorOfType 一路向上查到 ListBoxItem.Tag
            var clickedItem = visual.FindAncestorOfType<ListBoxItem>();
            if (clickedItem?.Tag is not ResultRow row)
            {
                return;
            }

            await TryAddRowAsync(row);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Row click failed: {ex}");
        }
    }

    /// <summary>
    /// Shared by Enter and click. It returns silently when the row is already added, not addable,
    /// the service is missing, the board has no watch list type, or the security is invalid.
    /// </summary>
    private async Task TryAddRowAsync(ResultRow row)
    {
        if (row.IsAlreadyAdded || !row.CanAdd || _watchListService == null || _targetType == WatchListType.None)
        {
            return;
        }

        if (GalvaRia.Model.Security.IsNullOrBad(row.Item.Security))
        {
            return;
        }

        try
        {
            // The result is checked through IsSuccess. A failure is logged at info level and
            // leaves the row unchanged.
            var result = await _watchListService.AddAsync(row.Item.Security, _targetType, true);
            if (result.IsSuccess)
            {
                row.IsAlreadyAdded = true;
                if (!GalvaRia.Model.Security.IsNullOrBad(row.Item.Security))
                {
                    // Adding the key keeps the shared set consistent with the new state until the
                    // next search reloads it.
                    _existingWatchListKeys.Add(BuildSecurityKey(row.Item.Security));
                }
                // 局部刷新该行：替换ListBoxItem,保持选中位置
                int rowIndex = _rows.IndexOf(row);
                if (rowIndex >= 0 && rowIndex < _resultListBox.Items.Count)
                {
                    _resultListBox.Items[rowIndex] = BuildRowItem(row);
                    _resultListBox.SelectedIndex = rowIndex;
                }
            }
            else
            {
                LogHelper.Quote.LogInfo($"[AddStockToWatchListWindow] Add failed: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AddStockToWatchListWindow] AddAsync failed: {ex}");
        }
    }

    /// <summary>
    /// The set is cleared before it is refilled. It stays empty when there is no service, when the
    /// board has no watch list type, when the query fails and when the query throws, so no row
    /// shows as already added in those cases.
    /// </summary>
    private async Task<HashSet<string>> LoadExistingWatchListKeysAsync()
    {
        if (_watchListService == null || _targetType == WatchListType.None)
        {
            _existingWatchListKeys.Clear();
            return _existingWatchListKeys;
        }

        try
        {
            var queryResult = await _watchListService.QueryAsync();
            _existingWatchListKeys.Clear();
            if (!queryResult.IsSuccess)
            {
                return _existingWatchListKeys;
            }

            // Invalid securities from the query are skipped, so BuildSecurityKey only sees valid
            // ones.
            foreach (var security in queryResult.Securities.Where(GalvaRia.Model.Security.IsGood))
            {
                _existingWatchListKeys.Add(BuildSecurityKey(security));
            }

            return _existingWatchListKeys;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Load existing watch list failed: {ex}");
            _existingWatchListKeys.Clear();
            return _existingWatchListKeys;
        }
    }

    private static string BuildSecurityKey(GalvaRia.Model.Security security)
    {
        // Market and code are joined with a colon. With the OrdinalIgnoreCase comparers used by
        // the set and the dictionary, two keys that differ only in letter case match.
        return $"{security.Market}:{security.Code}";
    }

    private async Task<List<KeyboardElfItem>> SearchFromServerSafeAsync(string keyword)
    {
        // A blank keyword never reaches the server and yields an empty list.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return new List<KeyboardElfItem>();
        }

        try
        {
            return await _serverProvider.SearchFromServerAsync(keyword, maxCount: MaxSearchResults);
        }
        catch (Exception ex)
        {
            // Server errors are logged as warnings and replaced by an empty list, so Task.WhenAll
            // in TriggerSearchAsync still completes and local results are shown.
            LogHelper.Quote.LogWarn($"[AddStockToWatchListWindow] Server search failed: {ex.Message}");
            return new List<KeyboardElfItem>();
        }
    }

    private static List<KeyboardElfItem> DeduplicateBySecurity(IEnumerable<KeyboardElfItem> items)
    {
        // 用 (Market + Code) 作 key，先出现的保留
        var seen = new Dictionary<string, KeyboardElfItem>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // Items without a valid security are dropped here, so they never reach a row.
            if (!GalvaRia.Model.Security.IsGood(item.Security))
            {
                continue;
            }

            var key = BuildSecurityKey(item.Security);
            // TryAdd keeps the first item for each key. If a local and a server item share a key,
            // the local one, which comes first in the sequence, is kept and the server one is
            // discarded.
            seen.TryAdd(key, item);
        }

        return seen.Values.ToList();
    }

    /// <summary>
    /// This only checks that the target is BK, which happens only for board_type.selfstock_type. For any
    /// other board every row shows 仅推荐 and cannot be added.
    /// </summary>
    private static bool IsSameWatchListType(GalvaRia.Model.Security security, WatchListType targetType)
    {
        // The result does not depend on which security is passed, as long as it is valid. It
        // depends only on the target type.
        return GalvaRia.Model.Security.IsGood(security) && targetType == WatchListType.StockWatchList;
    }

    // ============================================================
    // Result model
    // ============================================================

    private sealed class ResultRow
    {
        public ResultRow(KeyboardElfItem item, bool already, bool canAdd)
        {
            Item = item;
            IsAlreadyAdded = already;
            CanAdd = canAdd;
        }

        public KeyboardElfItem Item { get; }
        /// <summary>
        /// Settable because a successful add flips it for the displayed row. CanAdd never changes
        /// after construction.
        /// </summary>
        public bool IsAlreadyAdded { get; set; }
        public bool CanAdd { get; }
    }

    /// <summary>
    /// 极简取消令牌封装
    /// </summary>
    private sealed class CancellationTokenSourceLike
    {
        /// <summary>
        /// A one-way flag with no reset. A new instance is created for each search.
        /// </summary>
        public bool IsCancelled { get; private set; }
        public void Cancel() => IsCancelled = true;
    }
}

/*
 * Watch-list grid with two sources chosen by a tab bar, one per watch-list type. Each source gets
 * its own grid, created on first successful load and cached, so switching tabs shows the cached
 * grid at once while a fresh query runs. Queries run off the UI thread and their results are
 * posted back at background priority. A shared version counter decides which result may still be
 * applied: each load, stop, dispose and pushed list change bumps it. Pushed changes from the
 * watch-list service skip the query and update the active grid directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using static GalvaRia.UI.ContentControlExtension;
using static GalvaRia.UI.TextBlockExtension;

namespace GalvaRia.Widgets;

/// <summary>
/// 自选行情表格：在期货通自选与同花顺自选之间切换，表格本体复用 ISecurityGrid 实现。
/// </summary>
internal sealed class SecurityPaintGridWatchListWidget : Widget
{
    private const string FuturesFavoriteTabKey = "期货通自选";
    private const string StockFavoriteTabKey = "同花顺自选";
    private const double HeaderHorizontalPadding = 12;
    private const double StatusMessageMaxWidth = 280;

    /// <summary>
    /// Subscribed in the constructor and unsubscribed in Dispose; if the subscription is left in
    /// place, the service keeps this widget alive.
    /// </summary>
    private readonly IWatchListService _watchListService = ServiceLocator.GetService<IWatchListService>();
    private readonly FxOverflowTabBar _sourceTabBar;
    private readonly FxBorder _sourceHeader;
    private readonly FxContentControl _gridHost = new();
    /// <summary>
    /// Keyed by normalized source key; each entry holds the widget shown in _gridHost and its
    /// ISecurityGrid view. Entries stay cached until Dispose.
    /// </summary>
    private readonly Dictionary<string, GridEntry> _gridCache = new(StringComparer.Ordinal);
    private bool _disposed;
    private string _activeSourceKey = FuturesFavoriteTabKey;
    /// <summary>
    /// Source whose query is in flight, or null; it stops a second identical query from starting
    /// while the first one runs.
    /// </summary>
    private string? _loadingSourceKey;
    /// <summary>
    /// Bumped by each new load and by anything that must cancel one. A result carries the value it
    /// started with and is applied only if the value is still current.
    /// </summary>
    private int _loadVersion;

    public SecurityPaintGridWatchListWidget()
    {
        _sourceTabBar = CreateSourceTabBar();
        _sourceHeader = CreateHeader(_sourceTabBar);
        _watchListService.WatchListChanged += OnWatchListChanged;

        _gridHost.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _gridHost.VerticalContentAlignment = VerticalAlignment.Stretch;
        _gridHost.SetBackgroundKey("Brush.SurfaceSecondary");
        _gridHost.Content = CreateMessage("正在加载自选行情...");

        // The first query waits for StartDataFeed, so the loading message stays until the feed
        // starts.
        Content = BuildLayout();
    }

    /// <summary>
    /// Restart only when the widget goes from an empty size to a usable one. For example, 0x0 to
    /// 800x600 returns true, but 800x600 to 1024x768 returns false.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Avalonia.Size oldSize, Avalonia.Size newSize)
    {
        bool hadValidSize = oldSize.Width > 0 && oldSize.Height > 0;
        bool hasValidSize = newSize.Width > 0 && newSize.Height > 0;
        return !hadValidSize && hasValidSize;
    }

    public override void StartDataFeed()
    {
        if (Volatile.Read(ref _disposed))
        {
            return;
        }

        BeginFavoriteSourceLoad(_activeSourceKey);
    }

    public override void StopDataFeed()
    {
        // Clearing the loading key and bumping the version drops any result still in flight, and
        // lets the next StartDataFeed query again.
        Volatile.Write(ref _loadingSourceKey, null);
        Interlocked.Increment(ref _loadVersion);
    }

    public override void Dispose()
    {
        if (Volatile.Read(ref _disposed))
        {
            return;
        }

        Volatile.Write(ref _disposed, true);
        Volatile.Write(ref _loadingSourceKey, null);
        // The version bump makes pending UI-thread callbacks ignore their results once the cache
        // below has been emptied.
        Interlocked.Increment(ref _loadVersion);
        _watchListService.WatchListChanged -= OnWatchListChanged;
        _sourceTabBar.SelectionChanged -= OnSourceTabSelectionChanged;
        _gridHost.Content = null;

        foreach (GridEntry entry in _gridCache.Values)
        {
            // Each cached grid is cleaned up through the helper that created it before the cache
            // is dropped.
            SecurityGridHelper.CleanupGrid(entry.Widget);
        }

        _gridCache.Clear();
        base.Dispose();
    }

    private FxOverflowTabBar CreateSourceTabBar()
    {
        var tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.Navigation,
            SeparatorBrushKey = "Brush.Border12",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { FuturesFavoriteTabKey, StockFavoriteTabKey },
            SelectedItem = FuturesFavoriteTabKey
        };
        tabBar.SelectionChanged += OnSourceTabSelectionChanged;
        return tabBar;
    }

    private static FxBorder CreateHeader(Control child)
    {
        var header = new FxBorder
        {
            Padding = new Thickness(HeaderHorizontalPadding, 0, HeaderHorizontalPadding, 0),
            Child = child
        };
        header.SetBackgroundKey("Brush.SurfaceSecondary");
        return header;
    }

    private Control BuildLayout()
    {
        var grid = new FxGrid
        {
            RowDefinitions = new Avalonia.Controls.RowDefinitions("Auto,*")
        };
        // "Auto,*" gives the header row its natural height and all remaining height to the grid
        // host row.
        grid.AddElement(_sourceHeader, 0, 0);
        grid.AddElement(_gridHost, 0, 1);
        return grid;
    }

    private void OnSourceTabSelectionChanged(object? sender, EventArgs e)
    {
        if (_sourceTabBar.SelectedItem is not string sourceKey)
        {
            return;
        }

        ShowFavoriteSource(sourceKey);
    }

    private void ShowFavoriteSource(string sourceKey)
    {
        // The key is normalized before the cache lookup so the tab text and the cache keys always
        // match.
        _activeSourceKey = NormalizeSourceKey(sourceKey);
        if (_gridCache.TryGetValue(_activeSourceKey, out GridEntry? entry))
        {
            // A cached grid is shown right away, even if its data is old; the reload below
            // refreshes it in place.
            _gridHost.Content = entry.Widget;
        }
        else
        {
            _gridHost.Content = CreateMessage("正在加载自选行情...");
        }

        // Before the UI is ready, only the active key changes; the load happens later, when
        // StartDataFeed uses _activeSourceKey.
        if (IsUIStatusReady())
        {
            BeginFavoriteSourceLoad(_activeSourceKey);
        }
    }

    private static string NormalizeSourceKey(string sourceKey)
    {
        // Any value other than the stock tab key maps to the futures tab key, so unknown keys show
        // the futures list.
        return sourceKey == StockFavoriteTabKey ? StockFavoriteTabKey : FuturesFavoriteTabKey;
    }

    private void BeginFavoriteSourceLoad(string sourceKey)
    {
        // Skips the load if the same source is already loading. A different source still starts a
        // new load, and its version bump makes the older result stale.
        if (Volatile.Read(ref _disposed) || string.Equals(Volatile.Read(ref _loadingSourceKey), sourceKey, StringComparison.Ordinal))
        {
            return;
        }

        Volatile.Write(ref _loadingSourceKey, sourceKey);
        // Not awaited; failures are handled inside LoadFavoriteSourceAsync and never reach this
        // caller.
        _ = LoadFavoriteSourceAsync(sourceKey);
    }

    private async Task LoadFavoriteSourceAsync(string sourceKey)
    {
        // Capturing the bumped version marks this load as the current one; any later bump makes it
        // stale.
        int version = Interlocked.Increment(ref _loadVersion);
        try
        {
            // QueryAsync(false) serves the stock source and QueryAsync(true) the futures source.
            WatchListQueryResult result = sourceKey == StockFavoriteTabKey
                ? await _watchListService.QueryAsync(false)
                : await _watchListService.QueryAsync(true);
            // A result the service marks stale, or one overtaken by a newer load, stop or dispose,
            // is dropped before going to the UI thread.
            if (result.IsStale || !IsCurrentLoadVersion(version))
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() => ApplyFavoriteSourceResult(sourceKey, version, result), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(SecurityPaintGridWatchListWidget)}] 加载 {sourceKey} 失败: {ex}");
            if (!IsCurrentLoadVersion(version))
            {
                return;
            }

            // Posted rather than awaited; ShowLoadFailure checks the version and active source
            // again on the UI thread.
            Dispatcher.UIThread.Post(() => ShowLoadFailure(sourceKey, version, "自选行情加载失败"), DispatcherPriority.Background);
        }
        finally
        {
            // The loading key is cleared only if no newer load started, so a load that finishes
            // late does not clear the key a newer load set.
            if (version == Volatile.Read(ref _loadVersion))
            {
                Volatile.Write(ref _loadingSourceKey, null);
            }
        }
    }

    private bool IsCurrentLoadVersion(int version)
    {
        return !Volatile.Read(ref _disposed) && version == Volatile.Read(ref _loadVersion);
    }

    private bool IsCurrentLoad(string sourceKey, int version)
    {
        // Also requires the result's source to still be the visible one, so a late futures result
        // cannot replace the stock grid.
        return IsCurrentLoadVersion(version) && _activeSourceKey == sourceKey;
    }

    private void ApplyFavoriteSourceResult(string sourceKey, int version, WatchListQueryResult result)
    {
        if (!IsCurrentLoad(sourceKey, version))
        {
            return;
        }

        if (!result.IsSuccess)
        {
            // The service's error message is used when present, otherwise a generic failure text.
            ShowLoadFailure(sourceKey, version, result.ErrorMessage ?? "自选行情加载失败");
            return;
        }

        GridEntry? entry = EnsureGrid(sourceKey);
        if (entry == null)
        {
            ShowLoadFailure(sourceKey, version, "自选行情表格初始化失败");
            return;
        }

        // Securities are applied before the grid is attached, so the host never shows the grid
        // with the previous list.
        ApplyLocalSecurities(entry, result.Securities);
        _gridHost.Content = entry.Widget;
    }

    private void ShowLoadFailure(string sourceKey, int version, string message)
    {
        // A source that already has a cached grid keeps showing it; the failure text replaces only
        // the loading message.
        if (!IsCurrentLoad(sourceKey, version) || _gridCache.ContainsKey(sourceKey))
        {
            return;
        }

        _gridHost.Content = CreateMessage(message);
    }

    private GridEntry? EnsureGrid(string sourceKey)
    {
        if (_gridCache.TryGetValue(sourceKey, out GridEntry? existing))
        {
            return existing;
        }

        // The config comes from CreateGridConfig, so each source gets its own board type and
        // watch-list type.
        Widget? widget = SecurityGridHelper.CreateSecurityGridByType(CreateGridConfig(sourceKey));
        if (widget is not ISecurityGrid grid)
        {
            if (widget != null)
            {
                // A widget that is not an ISecurityGrid is cleaned up and not cached, so the next
                // load tries to create it again.
                SecurityGridHelper.CleanupGrid(widget);
            }
            return null;
        }

        var entry = new GridEntry(widget, grid);
        _gridCache[sourceKey] = entry;
        return entry;
    }

    internal static SecurityGridConfigModel CreateGridConfig(string sourceKey)
    {
        return sourceKey == StockFavoriteTabKey
            ? SecurityPaintGridAgentModule.CreateWatchListConfig(
                StockFavoriteTabKey,
                board_type.selfstock_type,
                WatchListType.StockWatchList)
            : SecurityPaintGridAgentModule.CreateWatchListConfig(
                FuturesFavoriteTabKey,
                board_type.futureswatchlist,
                WatchListType.FuturesWatchList);
    }

    private static void ApplyLocalSecurities(GridEntry entry, IReadOnlyList<Security> securities)
    {
        // The incoming list is copied so the grid never holds the service's collection.
        var next = new List<Security>(securities);
        IReadOnlyList<Security> current = entry.Grid.LocalSecurities;
        if (current.Count == 0 && next.Count == 0)
        {
            return;
        }
        // Picks the cheapest update. With current [A,B,C] and next [C,A,B], only the order
        // changes. An empty grid gets the whole list. With current [A,B,C] and next [A,D], D is
        // added and B and C are removed, while the full next list is passed to keep the new order.
        if (IsPureReorder(current, next))
        {
            entry.Grid.OutUpdateLocalSecurityOrder(next);
        }
        else if (current.Count == 0)
        {
            entry.Grid.OutSetLocalSecurities(next);
        }
        else
        {
            var currentSet = new HashSet<Security>(current);
            var nextSet = new HashSet<Security>(next);
            var toAdd = next.Where(s => !currentSet.Contains(s)).ToList();
            var toRemove = current.Where(s => !nextSet.Contains(s)).ToList();
            entry.Grid.OutApplyLocalSecurities(next, toAdd, toRemove);
        }
    }

    /// <summary>
    /// Same count and same members means only order differs. The set count check also rejects
    /// duplicates in current: [A,A] against [A,B] gives a set of size 1, not 2, so it returns
    /// false.
    /// </summary>
    private static bool IsPureReorder(IReadOnlyList<Security> current, IReadOnlyList<Security> next)
    {
        if (current.Count != next.Count)
        {
            return false;
        }
        var currentSet = new HashSet<Security>(current);
        return currentSet.Count == next.Count && currentSet.SetEquals(next);
    }

    private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
    {
        // Changes to other watch-list types do not affect either tab.
        if (watchListType is not (WatchListType.FuturesWatchList or WatchListType.StockWatchList))
        {
            return;
        }

        string sourceKey = watchListType == WatchListType.StockWatchList ? StockFavoriteTabKey : FuturesFavoriteTabKey;
        Dispatcher.UIThread.Post(() =>
        {
            // Only a successful change to the list on the visible tab is applied; a change to the
            // hidden tab shows up on its next load.
            if (Volatile.Read(ref _disposed) || _activeSourceKey != sourceKey || !result.IsSuccess)
            {
                return;
            }

            // Bumping the version cancels any query in flight, so its older result cannot
            // overwrite this pushed list. Clearing the loading key lets the next tab switch query
            // again.
            Interlocked.Increment(ref _loadVersion);
            Volatile.Write(ref _loadingSourceKey, null);
            GridEntry? entry = EnsureGrid(sourceKey);
            if (entry != null)
            {
                ApplyLocalSecurities(entry, result.Securities);
                _gridHost.Content = entry.Widget;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Status text centered in a full-size border with the host's background; MaxWidth with
    /// wrapping keeps long error text to narrow lines.
    /// </summary>
    private static Control CreateMessage(string message)
    {
        var text = new FxTextBlock
        {
            Text = message,
            Variant = FxTextBlockVariant.Description,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            MaxWidth = StatusMessageMaxWidth
        };
        text.SetForegroundKey("Brush.TextSecondary");
        text.SetFontSizeKey(FontKeys.Smaller);

        var host = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = text
        };
        host.SetBackgroundKey("Brush.SurfaceSecondary");
        return host;
    }

    /// <summary>
    /// Holds one grid object twice: as a Widget for hosting and cleanup, and as an ISecurityGrid
    /// for list updates.
    /// </summary>
    private sealed class GridEntry
    {
        public GridEntry(Widget widget, ISecurityGrid grid)
        {
            Widget = widget;
            Grid = grid;
        }

        public Widget Widget { get; }
        public ISecurityGrid Grid { get; }
    }
}

/// <summary>
/// Registers the footer status widget under its widget key, creating a new FooterStatusWidget on
/// each request.
/// </summary>
public sealed class FooterStatusModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FooterStatus;

    public override Widget CreateWidget() => new FooterStatusWidget();
}

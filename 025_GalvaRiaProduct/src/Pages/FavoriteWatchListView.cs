using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>The groups of the favorites page.</summary>
internal enum FavoriteWatchGroup
{
    All,
    Holdings,
    Recent
}

/// <summary>Titles of the favorite groups and where each group's list comes from.</summary>
internal static class FavoriteWatchGroupModel
{
    public static IReadOnlyList<FavoriteWatchGroup> Groups { get; } =
        [FavoriteWatchGroup.All, FavoriteWatchGroup.Holdings, FavoriteWatchGroup.Recent];

    /// <summary>
    /// Values outside the three defined groups throw.
    /// </summary>
    public static string Title(FavoriteWatchGroup group) => group switch
    {
        FavoriteWatchGroup.All => "全部自选",
        FavoriteWatchGroup.Holdings => "持仓",
        FavoriteWatchGroup.Recent => "最近浏览",
        _ => throw new ArgumentOutOfRangeException(nameof(group), group, null)
    };

    /// <summary>
    /// The cast to a nullable makes an unknown title give null. Without it, FirstOrDefault would
    /// give All, the enum's zero value.
    /// </summary>
    public static FavoriteWatchGroup? FindByTitle(string title) =>
        Groups.Where(group => Title(group) == title).Select(group => (FavoriteWatchGroup?)group).FirstOrDefault();

    /// <summary>Only the watch-list groups read the user's watch lists.</summary>
    public static bool ReadsWatchList(FavoriteWatchGroup group) => group == FavoriteWatchGroup.All;

    /// <summary>
    /// Only All has a watch-list source. Holdings and Recent map to None.
    /// </summary>
    public static WatchListType SourceOf(FavoriteWatchGroup group) => group switch
    {
        FavoriteWatchGroup.All => WatchListType.BothWatchList,
        _ => WatchListType.None
    };
}

internal enum FavoriteWatchListStateKind
{
    Loading,
    Ready,
    Empty,
    Stale,
    Unavailable,
    Failed
}

/// <summary>One load result of a favorite list; RequestVersion orders the results of one list.</summary>
internal sealed record FavoriteWatchListDisplayState(
    long RequestVersion,
    FavoriteWatchListStateKind Kind,
    IReadOnlyList<Security> Securities,
    string Message)
{
    /// <summary>
    /// Loading and Unavailable states carry an empty list and an empty message.
    /// </summary>
    public static FavoriteWatchListDisplayState Loading(long requestVersion) =>
        new(requestVersion, FavoriteWatchListStateKind.Loading, Array.Empty<Security>(), string.Empty);

    public static FavoriteWatchListDisplayState Unavailable(long requestVersion) =>
        new(requestVersion, FavoriteWatchListStateKind.Unavailable, Array.Empty<Security>(), string.Empty);
}

/// <summary>The list state of the shown favorite group, for the analysis area beside it.</summary>
internal sealed record FavoriteAnalysisSelectionState(
    FavoriteWatchGroup Group,
    long GroupVersion,
    FavoriteWatchListDisplayState ListState);

/// <summary>
/// One watch list of the favorites page: a security grid filled from the watch-list service, kept
/// up to date when the list changes, reporting each load as a display state.
/// </summary>
internal sealed class FavoriteWatchListView : UserControl, IDisposable, ISecuritySelectionObservable
{
    private readonly WatchListType _source;
    private readonly string _title;
    private readonly IWatchListService? _watchListService = ServiceLocator.TryGetService<IWatchListService>();
    private readonly Widget? _gridWidget;
    private readonly ISecurityGrid? _grid;
    private readonly List<Action> _unsubscribers = [];
    private long _requestVersion;
    private bool _disposed;

    public FavoriteWatchListView(WatchListType source, string title)
    {
        _source = source;
        _title = title;
        // Version 0 marks the state before any load. Real loads start at version 1.
        CurrentState = FavoriteWatchListDisplayState.Loading(0);
        // When grid creation fails, _grid stays null. Loads still publish states, but no rows are
        // shown.
        if (SecurityGridHelper.CreateSecurityGridByType(new SecurityGridConfigModel
            {
                ReqBlock = Blocks.local_securities,
                IsSupportOrderMenuItem = true,
                BoardType = Business.SecurityGrid.Definitions.board_type.selfstock_type,
                SortField = QuoteFields.zero,
                SortOrder = SortOrder.Descending,
                GridDisplayName = title,
                IsSupportColumnSet = true,
                IsSupportMarkSortMenuItem = true,
                CurrentWatchListType = source
            }) is Widget widget)
        {
            _gridWidget = widget;
            _grid = widget as ISecurityGrid;
            BindSelection(widget);
            Content = widget;
        }
        else
        {
            Content = FavoritePage.CreateFallback($"{title}列表初始化失败");
        }

        // Without the service, ReloadAsync returns at once and the state stays Loading(0).
        if (_watchListService is not null)
        {
            _watchListService.WatchListChanged += OnWatchListChanged;
        }
        // Every attach to the visual tree starts a reload, so a re-attached view reloads its list.
        // The task is not awaited.
        AttachedToVisualTree += (_, _) => _ = ReloadAsync();
    }

    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

    public event Action<FavoriteWatchListDisplayState>? StateChanged;

    public FavoriteWatchListDisplayState CurrentState { get; private set; }

    public Security SelectedSecurity { get; private set; } = Security.BadSecurity;

    /// <summary>Selects the security in the grid without publishing it again.</summary>
    public void SyncAnalysisSelection(Security security)
    {
        // Only a security the grid already holds is selected. The ExternalNavigation source marks
        // the selection as coming from outside the grid.
        if (_grid is ISecurityGridSelectionInterface selection && _grid.LocalSecurities.Contains(security))
        {
            selection.SetSelectedSecurity(security, -1, SecuritySelectionSource.ExternalNavigation);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_watchListService is not null)
        {
            _watchListService.WatchListChanged -= OnWatchListChanged;
        }
        // This detaches every selection handler that BindSelection added.
        foreach (var unsubscribe in _unsubscribers) unsubscribe();
        _unsubscribers.Clear();
        (_gridWidget as IDisposable)?.Dispose();
    }

    private async Task ReloadAsync()
    {
        if (_disposed || _watchListService is null)
        {
            return;
        }
        // The counter is only read and written on the UI thread. The number taken here identifies
        // this load.
        var version = ++_requestVersion;
        Publish(FavoriteWatchListDisplayState.Loading(version));
        // Futures lists query with true, stock lists with false, and every other source with null.
        bool? futuresOnly = _source switch
        {
            WatchListType.FuturesWatchList => true,
            WatchListType.StockWatchList => false,
            _ => null
        };
        var result = await _watchListService.QueryAsync(futuresOnly);
        // A newer load or a pushed change may have replaced this one while it was in flight.
        if (_disposed || version != _requestVersion)
        {
            return;
        }
        if (!result.IsSuccess)
        {
            LogHelper.Quote.LogWarn($"[FavoriteWatchListView] {_title} 加载失败: {result.Status}, {result.ErrorMessage}");
            // Only a Stale status gives the Stale kind. Any securities returned with the failure
            // are still published.
            var kind = result.Status == WatchListQueryStatus.Stale ? FavoriteWatchListStateKind.Stale : FavoriteWatchListStateKind.Failed;
            Publish(new FavoriteWatchListDisplayState(version, kind, result.Securities ?? Array.Empty<Security>(),
                result.ErrorMessage ?? $"{_title}加载失败，请稍后重试。"));
            return;
        }
        Apply(version, result.Securities);
    }

    private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
    {
        // The change's arguments are not used. The handler posts to the UI thread at background
        // priority and always reloads the whole list.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }
            // The change already carries the new list; the version bump drops a load still in flight.
            _ = ReloadAsync();
        }, DispatcherPriority.Background);
    }

    private void Apply(long version, IReadOnlyList<Security> securities)
    {
        if (_grid is not null)
        {
            var prefill = FavoriteContent.BuildPrefillExtraData(securities);
            // An empty prefill clears the grid's extra realtime data instead of keeping values
            // from the previous list.
            _grid.ExtraRealtimeData = prefill.Count > 0 ? new ArbitrageExtraRealtimeData(prefill) : null;
            // The grid gets its own copy of the list.
            _grid.OutSetLocalSecurities(new List<Security>(securities));
        }
        // An empty list publishes Empty with a message. Any other list publishes Ready with an
        // empty message.
        var kind = securities.Count == 0 ? FavoriteWatchListStateKind.Empty : FavoriteWatchListStateKind.Ready;
        Publish(new FavoriteWatchListDisplayState(version, kind, securities,
            kind == FavoriteWatchListStateKind.Empty ? $"{_title}暂无合约。" : string.Empty));
    }

    private void Publish(FavoriteWatchListDisplayState state)
    {
        CurrentState = state;
        StateChanged?.Invoke(state);
    }

    private void BindSelection(Control control)
    {
        if (control is ISecurityGridSelectionInterface gridSelection)
        {
            // Only user-initiated grid selections are published. Programmatic ones do not reach
            // the analysis area.
            EventHandler handler = (_, e) =>
            {
                if (FavoritePage.IsUserInitiatedGridSelection(e) &&
                    gridSelection.SelectedSecurities.FirstOrDefault() is { } security)
                {
                    PublishSelection(security);
                }
            };
            gridSelection.SecuritySelectionChanged += handler;
            _unsubscribers.Add(() => gridSelection.SecuritySelectionChanged -= handler);
        }
        else if (control is ISecuritySelectionObservable observable)
        {
            EventHandler<SecuritySelectionChangedEventArgs> handler = (_, e) => PublishSelection(e.Security);
            observable.SecuritySelectionChanged += handler;
            _unsubscribers.Add(() => observable.SecuritySelectionChanged -= handler);
        }
    }

    private void PublishSelection(Security? security)
    {
        // Null and bad securities are dropped, so SelectedSecurity keeps the last good value.
        if (security is null || Security.IsNullOrBad(security))
        {
            return;
        }
        SelectedSecurity = security;
        SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
    }
}

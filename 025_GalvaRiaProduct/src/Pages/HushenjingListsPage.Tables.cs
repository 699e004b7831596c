/*
 * Builds a market list page from a reorderable section tab bar, an optional third-level tab row
 * (with filter bar and quote-filter menu), an optional sector-kind row, and a table slot whose
 * content depends on the layout of the resolved list spec. The constructor restores the saved
 * quote-filter, rotation and section-order state, lays out the hosts, wires the timer and the
 * optional service events, then calls Rebuild once. Tab selection, Navigate and third-level tab
 * clicks all update _sectionId, _tertiary and _sectorKind and then call Rebuild, which resets
 * shared per-view state before ReplaceTable swaps the table. The _navigating flag stops the tab
 * bar's SelectionChanged handler from rebuilding again while the code changes the selection
 * itself.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>沪深京列表：一级分区、三级导航与列表表格。</summary>
internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
{
    /// <summary>
    /// Shown above B-share lists, both on the reusable plain stock list and on tracked single
    /// tables of the all-B section.
    /// </summary>
    private const string BShareCurrencyNote = "报价币种：沪市B股为美元，深市B股为港元；混合列表请按各自币种比较报价。";

    /// <summary>
    /// Both services are optional; when either is null, the matching rotation event subscriptions
    /// further down are skipped.
    /// </summary>
    public HushenjingListsPage(Hooks hooks, MarketWorkspaceThemeResources? themeResources = null)
    {
        _watchListService = ServiceLocator.TryGetService<GalvaRia.Interface.WatchList.IWatchListService>();
        _quoteMarkService = ServiceLocator.TryGetService<GalvaRia.Interface.QuoteMark.IQuoteMarkService>();

        _hooks = hooks;

        // Each saved exclusion flag adds one board to the set; a flag that is off leaves
        // _excludedBoards empty for that board.
        var savedQuoteFilter = HushenjingQuoteFilterStore.Load();
        if (savedQuoteFilter.ExcludeGrowth) _excludedBoards.Add(Blocks.cyb);
        if (savedQuoteFilter.ExcludeScience) _excludedBoards.Add(Blocks.KCB);
        if (savedQuoteFilter.ExcludeSt) _excludedBoards.Add(Blocks.sh_t);
        _excludeNewListings = savedQuoteFilter.ExcludeNewListings;
        _newListingDays = savedQuoteFilter.NewListingDays;

        var savedRotation = HushenjingRotationStateStore.Load();
        _rotationOnlyLatest = savedRotation.OnlyLatest;
        _rotationSelectedDate = savedRotation.SelectedDate;
        // Saved rotation values are taken only when they match a known choice; otherwise the field
        // initializers stay, such as the first sector kind and 10 days.
        if (savedRotation.SectorKind is { } kind && HushenjingNavModel.SectorKinds.Contains(kind))
        {
            _rotationSectorKind = kind;
        }

        if (HushenjingListModel.RotationDayChoices.Contains(savedRotation.Days))
        {
            _rotationDays = savedRotation.Days;
        }

        // The unsigned cast folds the negative check into one comparison: a saved -1 becomes a
        // huge uint and is rejected, while 2 with five metric fields passes.
        if ((uint)savedRotation.MetricIndex < (uint)HushenjingListModel.RotationMetricFields.Count)
        {
            _rotationMetricIndex = savedRotation.MetricIndex;
        }

        _rotationAscending = savedRotation.Ascending;

        _sectionOrder = HushenjingSectionOrderStore.Load();
        // The selected title comes from the initial _sectionId value, because no navigation has
        // happened yet.
        var sections = new FxOverflowTabBar
        {
            ItemsSource = _sectionOrder,
            SelectedItem = HushenjingNavModel.FindSection(_sectionId).Title,
            IsReorderEnabled = true
        };
        _sectionTabs = sections;
        MarketNavigationTabs.ConfigureHushenjingSection(sections, false);
        sections.ItemReordered += (_, e) =>
        {
            // Move returns the same list instance when the order does not change, so nothing is
            // reassigned or saved in that case.
            var reordered = HushenjingSectionOrderStore.Move(_sectionOrder, e.OldIndex, e.NewIndex);
            if (ReferenceEquals(reordered, _sectionOrder))
            {
                return;
            }

            _sectionOrder = reordered;
            var selectedTitle = sections.SelectedItem;
            // Resetting ItemsSource can raise SelectionChanged; the flag makes that handler
            // return, so a reorder does not rebuild the page or clear filter selections.
            _navigating = true;
            try
            {
                sections.ItemsSource = _sectionOrder;
                sections.SelectedItem = selectedTitle;
            }
            finally
            {
                _navigating = false;
            }
            HushenjingSectionOrderStore.Save(_sectionOrder);
        };
        sections.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes made by code and titles that match no section.
            if (_navigating || sections.SelectedItem is not string selectedTitle || HushenjingNavModel.FindSectionByTitle(selectedTitle) is not { } s)
            {
                return;
            }

            // A user-picked section always starts on its default tab and the first sector kind,
            // and any earlier filter choices are dropped.
            _sectionId = s.Id;
            _tertiary = HushenjingNavModel.DefaultTertiary(s.Id);
            _sectorKind = HushenjingNavModel.SectorKinds[0];
            _filterSelection.Clear();
            Rebuild();
        };
        // Inside _listArea, top-docked children stack in the order added: funds panel, then
        // third-level tabs, then sector kinds, with the table slot added last below them.
        var root = new FxDockPanel();
        // 一级导航紧贴标签条下方画一条独立分割线，正文内容区不再占用分割线的位置。
        var navigationBand = MarketNavigationTabs.WithBottomDivider(sections, true);
        DockPanel.SetDock(navigationBand, Dock.Top);
        root.Children.Add(navigationBand);
        root.Children.Add(_body);
        DockPanel.SetDock(_fundHost, Dock.Top);
        _listArea.Children.Add(_fundHost);
        DockPanel.SetDock(_tertiaryHost, Dock.Top);
        DockPanel.SetDock(_kindHost, Dock.Top);
        _listArea.Children.Add(_tertiaryHost);
        _listArea.Children.Add(_kindHost);
        _listArea.Children.Add(_tableSlot);
        _body.TableHost.Content = _listArea;
        // An explicit theme brush takes precedence; otherwise the background follows the named
        // resource key.
        if (themeResources is null)
        {
            DockPanelExtension.SetBackgroundKey(root, "Brush.SurfaceSecondary");
        }
        else
        {
            root.Background = themeResources.CategoryContentBrush;
        }
        Content = root;
        // Sets the defaults for the initial section before the first Rebuild reads them.
        _tertiary = HushenjingNavModel.DefaultTertiary(_sectionId);
        _sectorKind = HushenjingNavModel.SectorKinds[0];
        // The 500 ms timer runs only while the page is in the visual tree; leaving the tree also
        // cancels any pending rotation history load.
        _timer.Tick += (_, _) => OnTick();
        AttachedToVisualTree += (_, _) =>
        {
            _timer.Start();
            RefreshRotationMembers();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _timer.Stop();
            CancelRotationHistory();
        };

        if (_watchListService is not null)
        {
            _watchListService.WatchListChanged += OnRotationWatchListChanged;
        }

        if (_quoteMarkService is not null)
        {
            _quoteMarkService.QuoteMarkChanged += OnRotationQuoteMarkChanged;
            _quoteMarkService.QuoteMarksReloaded += QueueRotationNameColors;
        }

        // The first Rebuild fills every host from the restored state.
        Rebuild();
    }

    /// <summary>当前导航路径：一级分区、三级标签，板块分区另含板块分类。</summary>
    public IReadOnlyList<string> NavigationPath
    {
        get
        {
            // Example: the sector section with a tab and kind set gives three entries; any other
            // section gives at most two, because the kind is added only for hs.sector.
            var path = new List<string> { HushenjingNavModel.FindSection(_sectionId).Title };
            if (_tertiary is not null)
            {
                path.Add(_tertiary);
            }

            if (_sectionId == "hs.sector" && _sectorKind is not null)
            {
                path.Add(_sectorKind);
            }

            return path;
        }
    }

    public bool Navigate(IReadOnlyList<string> path)
    {
        // An empty path is accepted and changes nothing.
        if (path.Count == 0)
        {
            return true;
        }

        // Rejects an unknown title, more than three parts, a tab not listed for the section, or a
        // third part outside hs.sector or not a known sector kind; on rejection the state is left
        // as it was.
        var section = HushenjingNavModel.FindSectionByTitle(path[0]);
        if (section == null
            || path.Count > 3
            || (path.Count > 1 && !section.Tertiary.Contains(path[1]))
            || (path.Count > 2
                && (section.Id != "hs.sector"
                    || !HushenjingNavModel.SectorKinds.Contains(path[2]))))
        {
            return false;
        }

        _navigating = true;
        try
        {
            _sectionId = section.Id;
            _tertiary = path.Count > 1
                ? path[1]
                : HushenjingNavModel.DefaultTertiary(section.Id);
            // With no kind given, the rotation tab reuses the remembered rotation kind, and every
            // other tab falls back to the first kind.
            _sectorKind = path.Count > 2
                ? path[2]
                : HushenjingNavModel.IsSectorRotation(_sectionId, _tertiary) ? _rotationSectorKind : HushenjingNavModel.SectorKinds[0];
            // An explicit kind on the rotation tab becomes the remembered rotation kind and is
            // saved.
            if (path.Count > 2 && HushenjingNavModel.IsSectorRotation(_sectionId, _tertiary))
            {
                _rotationSectorKind = path[2];
                PersistRotationState();
            }

            _filterSelection.Clear();
            if (_sectionTabs is not null)
            {
                // This raises SelectionChanged while _navigating is still true, so the handler
                // returns and only the explicit Rebuild below runs.
                _sectionTabs.SelectedItem = section.Title;
            }
            Rebuild();
        }
        finally
        {
            // Resets the flag even when Rebuild throws, so later user tab clicks are not ignored.
            _navigating = false;
        }

        return true;
    }

    private void Rebuild()
    {
        // After disposal the page no longer rebuilds.
        if (_disposed)
        {
            return;
        }

        _rotationNameCells.Clear();
        // The new token source is in place before the old one is cancelled and disposed, so work
        // started from here on sees a live token.
        var previousLink = _linkCts;
        _linkCts = new CancellationTokenSource();
        previousLink.Cancel();
        previousLink.Dispose();
        DetachSectorLink();
        // Advances the sector, rotation and filter request versions on every rebuild.
        _sectorVersion.Next();
        _rotationVersion.Next();
        _filterVersion.Next();
        // The shared rotation toolbar is detached from its previous panel and emptied so a new
        // layout can host it again.
        if (_rotationToolbar.Parent is Panel toolbarParent)
        {
            toolbarParent.Children.Remove(_rotationToolbar);
        }

        _rotationToolbar.Content = null;
        if (_sectionId == "hs.connect")
        {
            // The funds panel is created lazily for hs.connect and kept while that section stays
            // selected; leaving the section disposes it.
            _connectFunds ??= new StockConnectFundsPanel();
        }
        else
        {
            _connectFunds?.Dispose();
            _connectFunds = null;
        }

        _fundHost.Content = _connectFunds;
        var section = HushenjingNavModel.FindSection(_sectionId);
        var spec = HushenjingListModel.Resolve(_sectionId, _tertiary, _sectorKind);
        // Analysis is hidden for panorama, IPO subscription and unavailable layouts; the one-unit
        // inset passed to the tab rows follows the same choice.
        var showAnalysis = spec.Layout is not (HushenjingListLayout.Panorama
            or HushenjingListLayout.IpoSubscription
            or HushenjingListLayout.Unavailable);
        double hostInset = showAnalysis ? 1 : 0;
        // Sections with no third-level tabs get no tab row, and only hs.sector gets the
        // sector-kind row.
        _tertiaryHost.Content = section.Tertiary.Count == 0 ? null : BuildTertiaryRow(section, hostInset);
        _kindHost.Content = _sectionId == "hs.sector" ? BuildSectorKindRow(hostInset) : null;
        var showSectorContext = spec.Layout is HushenjingListLayout.SectorSplit or HushenjingListLayout.Rotation;
        // The introduction panel and sector chart are built once on first need and reused, and
        // they appear only for the SectorSplit and Rotation layouts.
        _body.IntroductionHost.Content = showSectorContext ? (_introPanel ??= BuildIntroPanel()) : null;
        _body.SectorChartHost.Content = showSectorContext ? (_sectorChart ??= BuildSectorChart()) : null;
        _body.SetLayoutContextMenuEnabled(spec.Layout != HushenjingListLayout.Rotation);
        _body.SetAnalysisVisible(showAnalysis, showSectorContext);
        if (showAnalysis)
        {
            // Charts are built once and reattached on each rebuild that shows analysis.
            _charts ??= BuildCharts();
            _body.AnalysisHost.Child = _charts;
        }
        else
        {
            _body.AnalysisHost.Child = null;
        }

        ReplaceTable(spec);
    }

    /// <summary>
    /// True only for the all-A and all-B sections with a single-table layout and no active filter;
    /// ReplaceTable uses it to retarget the existing grid instead of building a new one.
    /// </summary>
    private bool UsesPlainStockList(HushenjingListSpec spec) =>
        (_sectionId is "hs.all-a" or "hs.all-b")
        && spec.Layout == HushenjingListLayout.Single
        && !FilterActive;

    private void UpdateStockListNote()
    {
        if (_stockListNote is not null)
        {
            // The currency note applies only to B shares, so it is hidden while the same list
            // shows all-A.
            _stockListNote.IsVisible = _sectionId == "hs.all-b";
        }
    }

    private Control BuildStockList(HushenjingTableSpec spec)
    {
        // Keeps the tracked list and its note so a later switch between all-A and all-B can reuse
        // both.
        _stockList = Track(spec, _tertiary ?? string.Empty);
        var panel = WithTableNote(_stockList, BShareCurrencyNote);
        // WithTableNote adds the note before the table, so the first child is always the note.
        _stockListNote = (FxTextBlock)panel.Children[0];
        UpdateStockListNote();
        return panel;
    }

    private Control BuildTable(HushenjingListSpec spec)
    {
        switch (spec.Layout)
        {
            case HushenjingListLayout.Panorama:
                return BuildPanorama();
            case HushenjingListLayout.Single:
            {
                if (UsesPlainStockList(spec))
                {
                    return BuildStockList(spec.Primary);
                }

                // An active filter routes to the filtered table; otherwise the table is tracked
                // under the current tab name, or an empty name when no tab is set.
                var table = FilterActive
                    ? BuildFilteredTable(spec.Primary)
                    : Track(spec.Primary, _tertiary ?? string.Empty);
                if (_sectionId == "hs.all-b")
                {
                    // This note is not kept in _stockListNote; it is built again with each table.
                    return WithTableNote(table, BShareCurrencyNote);
                }

                return table;
            }
            case HushenjingListLayout.SectorSplit:
                return BuildSectorSplit(spec);
            case HushenjingListLayout.IpoSplit:
                return BuildIpoSplit(spec);
            case HushenjingListLayout.IpoSubscription:
                // The subscription browser view is created once and reused on every later rebuild
                // that selects this layout.
                return _ipoBrowser ??= GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                    "https://data.10jqka.com.cn/ipo/xgsgyzq/client/?isclient=1",
                    "新股申购",
                    "HushenjingListsPage",
                    "IpoSubscription",
                    0,
                    0,
                    0,
                    0,
                    default,
                    default,
                    GalvaRiaWebBridgeMode.Generic,
                    true,
                    true,
                    null,
                    null,
                    false,
                    null,
                    null,
                    false,
                    null,
                    null,
                    null,
                    null,
                    [new IpoSubscriptionPagePatch()],
                    default,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null));
            case HushenjingListLayout.Rotation:
                return BuildRotationSplit(spec);
            default:
                // Unavailable and any other layout show an empty state, with the spec's reason or
                // a fixed fallback text.
                return new GalvaRiaEmptyStatePanel(spec.UnavailableReason ?? "暂无数据") { IconKey = IconKeys.SpecialNoNetworkEmptyState };

        }
    }

    /// <summary>
    /// Docks a small secondary-colored note on top of a table.
    /// </summary>
    private static FxDockPanel WithTableNote(Control table, string text)
    {
        var note = new FxTextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 4)
        };
        TextBlockExtension.SetFontSizeKey(note, FontKeys.Smallest);
        TextBlockExtension.SetForegroundKey(note, "Brush.TextSecondary");
        var panel = new FxDockPanel();
        DockPanel.SetDock(note, Dock.Top);
        panel.Children.Add(note);
        panel.Children.Add(table);
        return panel;
    }

    private void ReplaceTable(HushenjingListSpec spec)
    {
        // Counts every table replacement, including the fast path below.
        _tableGeneration++;
        // Old selection handlers are removed and the selection is cleared before either path binds
        // a new table.
        UnbindSelectionHandlers();
        SelectSecurity(Security.BadSecurity, null);
        // Fast path: when the previous build left a plain stock list and the new spec also wants
        // one, the same grid is renamed, pointed at the new block, rebound and asked to load that
        // block's securities, with no new controls built.
        if (UsesPlainStockList(spec) && _stockList?.GridControl is ISecurityGrid grid)
        {
            grid.DisplayName = _tertiary ?? string.Empty;
            grid.GridBlock = spec.Primary.Block;
            BindTableSelection(_stockList);
            UpdateStockListNote();
            grid.RequestBlockSecurities(grid.GridBlock);
            return;
        }

        // Previous views and panorama are captured before the fields are cleared, so they can be
        // handed back through the hooks only after the new table sits in the slot.
        var previousViews = _views.ToArray();
        Control? previousPanorama = _panorama;
        _panorama = null;
        _stockList = null;
        _stockListNote = null;
        _views.Clear();
        _tableSlot.Content = BuildTable(spec);
        if (previousPanorama is not null)
        {
            _hooks.ReleasePanorama(previousPanorama);
        }

        foreach (var view in previousViews)
        {
            _hooks.ReleaseGrid(view);
        }
    }

    private void UnbindSelectionHandlers()
    {
        if (_panoramaSelection is not null && _panoramaSelectionHandler is not null)
        {
            _panoramaSelection.SecuritySelectionChanged -= _panoramaSelectionHandler;
        }

        _panoramaSelection = null;
        _panoramaSelectionHandler = null;
        // For each recorded binding, the optional state-change handler is removed from a grid
        // surface, then the selection handler and the pointer-release handler are removed too.
        foreach (var (source, handler, eventSurface, selectionCommitted, plainBinding) in _selectionHandlers)
        {
            if (plainBinding is not null && eventSurface is ISecurityGrid grid)
            {
                grid.SecuritiesStateChanged -= plainBinding;
            }

            source.SecuritySelectionChanged -= handler;
            // Each recorded entry is expected to carry an event surface, which the null-forgiving
            // access relies on.
            eventSurface!.RemoveHandler(InputElement.PointerReleasedEvent, selectionCommitted);
        }

        _selectionHandlers.Clear();
    }

    private void RefreshTable()
    {
        if (_disposed)
        {
            return;
        }

        // Replaces only the table for the current section, tab and kind; the tab rows and analysis
        // hosts keep their content.
        _filterVersion.Next();
        ReplaceTable(HushenjingListModel.Resolve(_sectionId, _tertiary, _sectorKind));
    }

    /// <summary>
    /// Example: a saved ST exclusion makes this true only on tabs that support the quote filter;
    /// elsewhere the saved exclusion has no effect.
    /// </summary>
    private bool QuoteFilterActive =>
        HushenjingNavModel.SupportsQuoteFilter(_sectionId, _tertiary)
        && (_excludedBoards.Count > 0 || _excludeNewListings);

    /// <summary>
    /// When this is true on all-A or all-B, UsesPlainStockList turns false and a filtered table is
    /// built instead.
    /// </summary>
    private bool FilterActive =>
        HushenjingNavModel.ShowsFilters(_sectionId, _tertiary)
        && (_filterSelection.Count > 0 || QuoteFilterActive);

    private Control BuildTertiaryRow(HushenjingSection section, double hostInset)
    {
        // Switching tabs keeps the filter selections; moving onto the rotation tab restores the
        // remembered rotation sector kind before rebuilding.
        var tabs = BuildTabs(section.Tertiary, _tertiary, t =>
        {
            _tertiary = t;
            if (HushenjingNavModel.IsSectorRotation(_sectionId, t))
            {
                _sectorKind = _rotationSectorKind;
            }

            Rebuild();
        }, NavLevel.Third, hostInset);
        // Tabs without filters get the bare tab strip, with no filter bar or menu.
        if (!HushenjingNavModel.ShowsFilters(section.Id, _tertiary))
        {
            return tabs;
        }

        var row = new FxDockPanel();
        if (HushenjingNavModel.SupportsQuoteFilter(section.Id, _tertiary))
        {
            var more = CreateRotationIconButton(IconKeys.CommonMenu, "更多功能");
            var quoteFilterItem = new FxMenuItem { Header = "报价表过滤" };
            var menu = new FxContextMenu { Variant = FxContextMenuVariant.Default };
            menu.Items.Add(quoteFilterItem);
            quoteFilterItem.Click += (_, _) =>
            {
                menu.Close();
                // Opening the filter dialog is posted to a later dispatcher pass, so it starts
                // after the menu has closed; the returned task is discarded.
                Dispatcher.UIThread.Post(() =>
                {
                    _ = OpenQuoteFilterAsync();
                });
            };
            // The menu popup and the popups inside menu items are all set to use the overlay
            // layer.
            menu.AttachedToLogicalTree += (_, _) =>
            {
                if (menu.Parent is Popup popup)
                {
                    popup.ShouldUseOverlayLayer = true;
                }
            };
            menu.Styles.Add(new Style(selector => selector.OfType<MenuItem>().Template().OfType<Popup>())
            {
                Setters = { new Setter(Popup.ShouldUseOverlayLayerProperty, true) }
            });
            more.Click += (_, _) => menu.Open(more);
            // Closes the menu if the row leaves the visual tree while it is open.
            row.DetachedFromVisualTree += (_, _) => menu.Close();
            // Right-docked children stack from the right edge in the order added: menu button,
            // then filter bar, and the tabs fill the remaining space.
            DockPanel.SetDock(more, Dock.Right);
            row.Children.Add(more);
        }

        // The filter bar reads the current choice by filter id, which is null when nothing is
        // picked, and reports new choices through OnFilterSelected.
        var filters = new HushenjingFilterBar(
            HushenjingNavModel.Filters,
            LoadFilterItemsAsync,
            id => _filterSelection.GetValueOrDefault(id),
            OnFilterSelected,
            LoadIndustryParentMembersAsync);
        DockPanel.SetDock(filters, Dock.Right);
        row.Children.Add(filters);
        row.Children.Add(tabs);
        return row;
    }

    private readonly Hooks _hooks;
    private bool _disposed;

    /// <summary>
    /// Initial section until a saved or user navigation changes it.
    /// </summary>
    private string _sectionId = "hs.panorama";

    private string? _tertiary;
    private string? _sectorKind;
    private double _panoramaX;
    private double _panoramaY;
    private Security _selectedSecurity = Security.BadSecurity;
    private bool _eventsBound;
    private Security _linkedSector = Security.BadSecurity;
    private Security _sectorSecurity;
    private string _sectorDescription = string.Empty;
    private IReadOnlyList<FxTextBlock> _sectorHeadings;
    private IReadOnlyList<Security> _sectorMembers = [];
    private FxTextBlock? _sectorNameText;
    private FxTextBlock? _sectorHeaderTitle;
    private FxTextBlock? _sectorDescriptionText;
    private FxTextBox? _sectorMemberFilter;
    private FxTextBlock? _sectorMemberCount;
    private string _memberFilter = string.Empty;
    private Dictionary<Security, string> _sectorMemberNames = new();
    /// <summary>
    /// Request versions advanced by Rebuild; RefreshTable advances only the filter version.
    /// </summary>
    private readonly HushenjingRequestVersion _sectorVersion = new();
    private readonly HushenjingRequestVersion _rotationVersion = new();
    /// <summary>
    /// Sector kind remembered for the rotation tab, separate from _sectorKind, and saved with the
    /// rotation state.
    /// </summary>
    private string _rotationSectorKind = HushenjingNavModel.SectorKinds[0];
    private int _rotationDays = 10;
    private bool _rotationCatalogComplete = true;
    private string _rotationError = string.Empty;
    private Dictionary<string, Security> _rotationSectors = new(StringComparer.Ordinal);
    private IReadOnlyList<string> _rotationHeaders;
    private IReadOnlyList<string> _rotationConstituentHeaders;
    private string _rotationFilter = string.Empty;
    private bool _rotationOnlyLatest = true;
    private DateTime? _rotationSelectedDate;
    private DateTime[] _rotationDates = [];
    private DateTime[] _rotationSelectableDates = [];

    private int _rotationMetricIndex;
    private bool _rotationAscending;
    private bool _showConstituents = true;
    private Security _rotationHistorySector = Security.BadSecurity;
    private CancellationTokenSource? _rotationHistoryCts;
    private int _rotationHistoryRequest;
    private int _newListingDays = 1;
    private CancellationTokenSource? _candidateViewCts;
    private FxTextBlock? _rotationHistoryTitle;
    private FxDataGrid? _rotationHistoryGrid;
    private FxButton? _rotationLatestButton;
    private FxTextBlock? _rotationDateSummary;
    private readonly IWatchListService? _watchListService;
    private readonly IQuoteMarkService? _quoteMarkService;
    private CancellationTokenSource? _rotationColorCts;
    /// <summary>
    /// Name cells of the rotation view; the list is emptied on every Rebuild.
    /// </summary>
    private readonly List<(FxTextBlock Label, Security Security)> _rotationNameCells = new();
    private readonly HushenjingBodyHost _body = new();
    /// <summary>列表区二层 DockPanel：资金面板与三级导航停靠在顶部，下方放表格。</summary>
    private readonly FxDockPanel _listArea = new();
    /// <summary>第三级导航承载宿主。</summary>
    private readonly FxContentControl _tertiaryHost = new() { Padding = new Thickness(0) };
    private readonly FxContentControl _kindHost = new() { Padding = new Thickness(0) };
    private readonly FxContentControl _fundHost = new() { Padding = new Thickness(0) };
    private readonly FxContentControl _rotationToolbar = new() { Padding = new Thickness(0) };
    /// <summary>
    /// Boards excluded by the quote filter; any entry makes QuoteFilterActive true on tabs that
    /// support it.
    /// </summary>
    private readonly HashSet<Block> _excludedBoards = [];
    private bool _excludeNewListings;
    private readonly FxContentControl _tableSlot = new() { ClipToBounds = true, Padding = new Thickness(0) };
    /// <summary>
    /// Current filter choice per filter id, compared ordinally; cleared by section changes and by
    /// Navigate.
    /// </summary>
    private readonly Dictionary<string, HushenjingFilterItem> _filterSelection = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<HushenjingFilterItem>> _filterCatalogs = new(StringComparer.Ordinal);
    private readonly HushenjingRequestVersion _filterVersion = new();
    private StockConnectFundsPanel? _connectFunds;
    /// <summary>
    /// Set while the code changes the tab bar itself, so SelectionChanged skips its rebuild.
    /// </summary>
    private bool _navigating;
    private readonly FxOverflowTabBar? _sectionTabs;
    private int _lastRenderedIndex;
    private IReadOnlyList<string> _sectionOrder;
    /// <summary>
    /// Increased once per ReplaceTable call.
    /// </summary>
    private int _tableGeneration;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly List<MarketBoardView> _views = [];
    /// <summary>
    /// One entry per bound table, holding every handler needed to unbind it later in
    /// UnbindSelectionHandlers.
    /// </summary>
    private readonly List<(ISecurityGridSelectionInterface Source, EventHandler Handler, Control? EventSurface, EventHandler<PointerReleasedEventArgs> SelectionCommitted, EventHandler? PlainBinding)> _selectionHandlers = [];
    /// <summary>
    /// Replaced on every Rebuild, and the old one is cancelled and disposed.
    /// </summary>
    private CancellationTokenSource _linkCts = new();
    private Control? _panorama;
    private GalvaRia.Interface.Selection.ISecuritySelectionObservable? _panoramaSelection;
    private EventHandler<GalvaRia.Interface.Selection.SecuritySelectionChangedEventArgs>? _panoramaSelectionHandler;
}

/*
 * Builds an option-watch board: a toolbar of quick filters above a security grid, plus a filter
 * drawer and header buttons that a host panel shows. Filter state lives in a loaded and saved
 * config object and in checkbox dictionaries. The toolbar toggles and tab bars write into those
 * checkboxes, and the drawer edits them as a draft. ApplyFilter copies the controls into the
 * config and into an AppliedSelection snapshot, then hands IsFeedFilter to the grid as its row
 * predicate and asks the grid to refilter. Most builder methods fill fields that later steps use,
 * so the constructor's call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Product.OptionWatchFiltering;
using GalvaRia.UI;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Options;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.WatchAssist;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

internal sealed partial class OptionWatchBoardView : UserControl, IDisposable, ISecuritySelectionObservable, IDiyPanelMenuContributor
{
    /// <summary>
    /// Pixel sizes for the header icon buttons and the drawer's numeric range inputs; the new-data
    /// banner reuses the input height.
    /// </summary>
    private const double HeaderActionButtonSize = 24;
    private const double DrawerRangeInputWidth = 88;
    private const double DrawerRangeInputHeight = 28;
    private static readonly string ToolbarHorizontalInsetMetric = ComponentMetricKeys.PaddingMd;
    /// <summary>
    /// Loaded once in the constructor and changed in place by CollectConfigFromControls. The same
    /// instance is saved and read by the row filters.
    /// </summary>
    private readonly OptionWatchFilterConfig _config;
    private readonly IWatchListService? _watchListService = ServiceLocator.GetService<IWatchListService>();
    private readonly FxButton _panelFilterButton;
    private readonly FxButton _panelSettingButton;
    private readonly StackPanel _panelOverlayButtons;
    private readonly Control _filterDrawerContent;
    /// <summary>
    /// Keyed checkbox stores for the four filter groups. Market checkboxes are shown in the drawer.
    /// The abnormal, direction and money stores hold checkboxes that are never placed in the visual
    /// tree; they only carry checked state for the toolbar controls to read and write.
    /// </summary>
    private readonly Dictionary<WatchAssistKey, CheckBox> _marketChecks = new();
    private readonly Dictionary<WatchAssistKey, CheckBox> _abnormalChecks = new();
    private readonly Dictionary<WatchAssistKey, CheckBox> _directionChecks = new();
    private readonly Dictionary<WatchAssistKey, CheckBox> _moneyChecks = new();
    /// <summary>
    /// Toolbar toggle per abnormal key, kept so SyncAbnormalToggleButtonsFromChecks can mirror the
    /// hidden checkboxes back onto them.
    /// </summary>
    private readonly Dictionary<WatchAssistKey, FxToggleButton> _abnormalToggleButtons = new();
    private FxOverflowTabBar? _directionSegmentBar;
    private FxOverflowTabBar? _moneySegmentBar;
    private Control? _exchangeScopeContent;
    private Control? _contractScopeContent;
    private Control? _favorScopeContent;
    /// <summary>
    /// Set during SyncSegmentBarsFromChecks so programmatic tab changes don't trigger
    /// ApplySegmentFilter and save the config again.
    /// </summary>
    private bool _suppressSegmentChange;
    /// <summary>
    /// Set while ApplyConfigToControls runs, so radio checked-changes don't update scope visibility
    /// mid-load; SetScopeMode does that itself.
    /// </summary>
    private bool _suppressFilterModeApply;
    /// <summary>
    /// Callback the host passes to GetFilterDrawerContent. It starts as a no-op so closing before
    /// any drawer is requested does nothing.
    /// </summary>
    private Action _closeFilterDrawerAction = () => { };
    private RadioButton? _rbExchange;
    private RadioButton? _rbContract;
    private RadioButton? _rbFavor;
    private FxTextBox? _contractBox;
    private FxPopup? _contractPopup;
    private StackPanel? _contractResults;
    /// <summary>
    /// Current contract choice. The name is shown in the box and used for index prefix matching,
    /// the display code is what gets saved, the underlying key is compared with option underlyings,
    /// and the index flag picks between these two matching rules.
    /// </summary>
    private string _selectedContractName = string.Empty;
    private string _selectedContractDisplayCode = string.Empty;
    private string _selectedUnderlyingKey = string.Empty;
    private bool _selectedIsIndex;
    // 程序化写 Text 会触发 TextChanged，横幅此时要空操作
    private bool _suppressContractText;
    private FxNumericStepper? _minLeftDays;
    private FxNumericStepper? _maxLeftDays;
    private FxNumericStepper? _minTradeVolume;
    private FxNumericStepper? _maxTradeVolume;
    private FxNumericStepper? _minPosition;
    private FxNumericStepper? _maxPosition;
    private FxNumericStepper? _minTradeAmount;
    private FxNumericStepper? _maxTradeAmount;
    /// <summary>
    /// Raised while code writes stepper Value/Text, so TrackRangeBoxTextEdit ignores those writes
    /// and only reacts to user edits.
    /// </summary>
    private bool _suppressRangeBoxTracking;
    /// <summary>
    /// Snapshot the row filters read. It is replaced only by CollectConfigFromControls, so
    /// unapplied drawer edits never affect the grid. It starts with empty key sets, which would
    /// reject every row until the first apply.
    /// </summary>
    private AppliedSelection _appliedSelection = new(string.Empty, string.Empty, false, new HashSet<WatchAssistKey>(), new HashSet<WatchAssistKey>(), new HashSet<WatchAssistKey>(), new HashSet<WatchAssistKey>());
    /// <summary>
    /// Memo of option security to normalized underlying key. Empty results are cached too. It is
    /// cleared only on Dispose.
    /// </summary>
    private readonly Dictionary<Security, string> _underlyingKeyCache = new();
    /// <summary>
    /// Steppers treated as having no bound; ReadRange returns null for them whatever their Value
    /// holds.
    /// </summary>
    private readonly HashSet<FxNumericStepper> _unsetRangeBoxes = new();
    /// <summary>
    /// Assigned in the constructor after the grid is built. The null-forgiving initializer only
    /// satisfies the compiler.
    /// </summary>
    private Border _newDataBorder = null!;
    private readonly Control _gridControl;
    /// <summary>
    /// Null when the created grid doesn't implement the interface; every grid callback path then
    /// returns early.
    /// </summary>
    private readonly IOptionWatchGridInterface? _watchGrid;
    /// <summary>
    /// Becomes true only at the end of the constructor, so toolbar callbacks fired while controls
    /// are first populated don't apply or save filters.
    /// </summary>
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Normalized underlying keys from the watch list, used only in favor-list mode. It is replaced
    /// only on a successful query.
    /// </summary>
    private HashSet<string> _selfStockKeys = new();
    /// <summary>
    /// Upper bound of the days-left steppers, and the default maximum used when deciding whether
    /// the filter counts as active.
    /// </summary>
    private static readonly decimal MaxLeftDaysFilterValue = 366m;

    /// <summary>
    /// Order matters: the drawer must be built before the toolbar, because the abnormal toggles
    /// read the hidden checkboxes for their first state. ApplyConfigToControls needs the steppers,
    /// radios, contract box and both tab bars to exist. The final ApplyFilter without saving turns
    /// the loaded config into the first AppliedSelection and installs the row predicate.
    /// </summary>
    public OptionWatchBoardView()
    {
        _config = OptionWatchFilterConfigManager.Load();
        _panelFilterButton = CreateHeaderFilterButton();
        _panelSettingButton = CreateHeaderSettingButton();
        _panelOverlayButtons = CreatePanelOverlayButtons();
        _filterDrawerContent = BuildFilterDrawerContent();
        _gridControl = CreateGrid();
        _watchGrid = _gridControl as IOptionWatchGridInterface;
        WireGridHandlers();
        WireSelectionForwarding();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Children.Add(BuildTableToolbar());
        var gridHost = new Grid();
        gridHost.Children.Add(_gridControl);
        _newDataBorder = BuildNewDataBorder();
        gridHost.Children.Add(_newDataBorder);
        Grid.SetRow(gridHost, 1);
        root.Children.Add(gridHost);
        Content = root;

        ApplyConfigToControls();
        UpdateHeaderFilterButtonActiveState();
        _initialized = true;
        ApplyFilter(saveConfig: false);
    }

    /// <summary>
    /// First selected security of the grid, or Security.BadSecurity when the grid has no selection
    /// interface or nothing is selected.
    /// </summary>
    public Security SelectedSecurity
    {
        get
        {
            var selectedSecurity = (_gridControl as ISecurityGridSelectionInterface)?.SelectedSecurities is { } selectedSecurities
                ? selectedSecurities.FirstOrDefault()
                : null;
            return selectedSecurity ?? Security.BadSecurity;
        }
    }

    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;
    public event EventHandler? FilterRequested;

    /// <summary>
    /// Contributes no panel menu items.
    /// </summary>
    public System.Collections.Generic.IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
    {
        return null;
    }

    /// <summary>
    /// One overlay instance is reused. It is removed from any Panel that currently holds it first,
    /// because an Avalonia control can have only one parent.
    /// </summary>
    public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
    {
        if (_panelOverlayButtons.Parent is Panel parentPanel)
        {
            parentPanel.Children.Remove(_panelOverlayButtons);
        }

        return _panelOverlayButtons;
    }

    /// <summary>
    /// Each time the drawer opens, the controls are reloaded from the saved config, so edits left
    /// over from a drawer that was cancelled or dismissed are discarded.
    /// </summary>
    public Control GetFilterDrawerContent(Action closeDrawer)
    {
        _closeFilterDrawerAction = closeDrawer;
        ApplyConfigToControls();
        return _filterDrawerContent;
    }

    /// <summary>
    /// Closes the search popup and puts the drawer controls back to the saved config. It expects
    /// the drawer to have been built, which the constructor guarantees.
    /// </summary>
    public void RestoreFilterDrawerDraft()
    {
        _contractPopup!.IsOpen = false;
        ApplyConfigToControls();
    }

    /// <summary>
    /// Re-collects the current controls and refreshes the grid without saving or closing the
    /// drawer.
    /// </summary>
    public void EnsureLoaded() => ApplyFilter(false);

    /// <summary>
    /// Hides the new-data banner and lets the grid resume its own refresh through the optional
    /// handler.
    /// </summary>
    public void Refresh()
    {
        _newDataBorder.IsVisible = false;
        _watchGrid?.ResumeRefreshHandler?.Invoke();
    }

    /// <summary>
    /// Idempotent: a second call returns at once. It disposes the grid if that grid is disposable
    /// and drops the cached keys.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        (_gridControl as IDisposable)?.Dispose();
        _underlyingKeyCache.Clear();
        _selfStockKeys.Clear();
    }

    /// <summary>
    /// Grid settings for this board: option-watch block and paint type, newest rows first by
    /// timestamp descending, no frozen columns or column setup, repeated securities allowed, and a
    /// two-item context menu.
    /// </summary>
    private static Control CreateGrid()
    {
        var config = new SecurityGridConfigModel
        {
            ReqBlock = Blocks.OptionWatchAssist,
            BoardType = board_type.option_watch_type,
            SortField = QuoteFields.TimeStamp,
            SortOrder = SortOrder.Descending,
            GridDisplayName = "期权异动",
            DefaultFrozenColumnCount = 0,
            IsSupportColumnSet = false,
            IsSupportSecurityRepeat = true,
            IsSupportGoToQuotationPage = true,
            CurrentPaintGridType = PaintGridType.SecurityPaintGridOptionWatch,
            CustomMenuList =
            [
                PaintGridMenuType.JoinFavourite,
                PaintGridMenuType.GoToQuotationPage
            ]
        };

        // When the helper returns null, an empty Border is used instead, so _gridControl is never
        // null but _watchGrid becomes null.
        return (Control?)SecurityGridHelper.CreateSecurityGridByType(config) ?? new Border();
    }

    /// <summary>
    /// The grid calls IsFeedFilter for each item to decide whether to keep it, reports sorts
    /// through OnColumnFieldSorted, and signals new rows through OnNewDataArrived.
    /// </summary>
    private void WireGridHandlers()
    {
        if (_watchGrid is null) return;
        _watchGrid.IsFeedFilterFunc = IsFeedFilter;
        _watchGrid.ColumnFieldSortedHandler = OnColumnFieldSorted;
        _watchGrid.NewDataArrivedHandler = OnNewDataArrived;
    }

    /// <summary>
    /// Posts to the UI thread, so the banner change runs there whatever thread calls the handler.
    /// </summary>
    private void OnNewDataArrived()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _newDataBorder.IsVisible = true;
        });
    }

    /// <summary>
    /// Forwards grid selection as this control's SecuritySelectionChanged, but only when the first
    /// selected security is neither null nor bad. Clearing the selection therefore raises nothing.
    /// </summary>
    private void WireSelectionForwarding()
    {
        if (_gridControl is not ISecurityGridSelectionInterface selection) return;
        selection.SecuritySelectionChanged += (_, _) =>
        {
            var selectedSecurity = selection.SelectedSecurities is { } selectedSecurities
                ? selectedSecurities.FirstOrDefault()
                : null;
            var firstSecurity = selectedSecurity ?? Security.BadSecurity;

            if (!Security.IsNullOrBad(firstSecurity))
                SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(firstSecurity));
        };
    }

    /// <summary>
    /// Returns a completed task and changes nothing in this view.
    /// </summary>
    private Task OnColumnFieldSorted(QuoteField field, SortOrder order)
    {
        return Task.CompletedTask;
    }

    private void OnContractTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Ignores the event while code is writing the text itself.
        if (_suppressContractText) return;
        // 只有用户真正在输入时才弹横幅
        if (!_contractBox!.IsFocused)
        {
            _contractPopup!.IsOpen = false;
            return;
        }
        // Text is trimmed before testing. Whitespace-only input closes the popup, and the trimmed
        // text is the search keyword.
        var text = (_contractBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(text))
        {
            _contractPopup!.IsOpen = false;
            return;
        }
        // 输入即为已选中的那条就不再弹
        if (string.Equals(text, _selectedContractName.Trim(), StringComparison.Ordinal))
        {
            _contractPopup!.IsOpen = false;
            return;
        }
        PopulateContractResults(text);
    }

    /// <summary>
    /// Rebuilds the popup list from scratch. It matches futures contracts only, takes the first 30
    /// matches in database order, and shows one clickable row per match. With no matches the popup
    /// closes.
    /// </summary>
    private void PopulateContractResults(string keyword)
    {
        _contractResults!.Children.Clear();
        List<CodeModel> list;
        try
        {
            // Any lookup failure is logged and the method returns with the list already emptied
            // and the popup left in its current open state.
            list = CodeDBManager.GetCodeModelsByProductClass(ProductClass.Futures)
                .Where(cm => MatchesContract(cm, keyword))
                .Take(30)
                .ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchBoardView] 合约搜索失败: {ex}");
            return;
        }
        if (list.Count == 0)
        {
            _contractPopup!.IsOpen = false;
            return;
        }
        foreach (var cm in list)
            _contractResults.Children.Add(BuildContractRow(cm));
        _contractPopup!.IsOpen = true;
    }

    /// <summary>
    /// Case-insensitive substring match against display code, code, name and both pinyin fields;
    /// the keyword "ab" matches a code containing "AB" or "aB".
    /// </summary>
    private static bool MatchesContract(CodeModel cm, string keyword) =>
        Contains(cm.DisplayCode, keyword) || Contains(cm.Code, keyword) || Contains(cm.Name, keyword)
        || Contains(cm.Pinyin, keyword) || Contains(cm.AllPinyin, keyword);

    /// <summary>
    /// Null or empty source fields never match.
    /// </summary>
    private static bool Contains(string? source, string keyword) =>
        !string.IsNullOrEmpty(source) && source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Shows the name, or the display code when the name is empty, followed by the display code.
    /// Hover swaps the background brush, and a press selects the contract.
    /// </summary>
    private Control BuildContractRow(CodeModel cm)
    {
        var name = new FxTextBlock { Text = string.IsNullOrEmpty(cm.Name) ? cm.DisplayCode : cm.Name, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            .WithForegroundKey("Brush.TextPrimary");
        var code = new FxTextBlock { Text = cm.DisplayCode, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            .Chain(c => c.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone))
            .WithForegroundKey("Brush.TextSecondary");
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        panel.Children.Add(name);
        panel.Children.Add(code);
        Border row = new()
        {
            Child = panel,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        row.SetBackgroundKey("Brush.Transparent");
        row.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm);
        row.PointerEntered += (_, _) => row.SetBackgroundKey("Brush.SurfaceHover");
        row.PointerExited += (_, _) => row.SetBackgroundKey("Brush.Transparent");
        row.PointerPressed += (_, _) => SelectContract(cm);
        return row;
    }

    /// <summary>
    /// Writes the chosen name into the box with the suppression flag raised, so
    /// OnContractTextChanged doesn't search again or reopen the popup.
    /// </summary>
    private void SelectContract(CodeModel cm)
    {
        ApplySelectedContract(cm);
        _suppressContractText = true;
        _contractBox!.Text = _selectedContractName;
        _suppressContractText = false;
        _contractPopup!.IsOpen = false;
    }

    /// <summary>
    /// Sets all four selection fields together; MatchesScope relies on them agreeing.
    /// </summary>
    private void ApplySelectedContract(CodeModel cm)
    {
        // A contract counts as an index contract when its variety code is one of the three listed
        // index varieties, compared ignoring case; a null variety code never matches.
        _selectedIsIndex = IndexFuturesVarieties.Contains(cm.VarietyCode ?? string.Empty);
        _selectedUnderlyingKey = ResolveSelectedKey(cm);
        _selectedContractName = string.IsNullOrEmpty(cm.Name) ? cm.DisplayCode : cm.Name;
        _selectedContractDisplayCode = cm.DisplayCode;
    }

    /// <summary>
    /// Reverse lookup used when loading a saved code. It returns the first futures contract whose
    /// normalized display code, code, trade code or name equals the normalized token. An empty
    /// token or any lookup exception gives null.
    /// </summary>
    private static CodeModel? FindFuturesContract(string token)
    {
        var key = NormalizeKey(token);
        if (string.IsNullOrEmpty(key)) return null;
        try
        {
            return CodeDBManager.GetCodeModelsByProductClass(ProductClass.Futures)
                .FirstOrDefault(cm =>
                    NormalizeKey(cm.DisplayCode) == key ||
                    NormalizeKey(cm.Code) == key ||
                    NormalizeKey(cm.TradeCode) == key ||
                    NormalizeKey(cm.Name) == key);
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Finds the key of the contract an option is written on, so it can be compared with the
    /// selected contract or the watch-list keys.
    /// </summary>
    private string ResolveUnderlyingKey(Security optionSecurity)
    {
        // Cache hit returns at once, including a cached empty key for options whose underlying
        // couldn't be found.
        if (_underlyingKeyCache.TryGetValue(optionSecurity, out var cached)) return cached;
        var result = string.Empty;
        // Prefers catalog metadata. Code_F's target contract is used only when no good target
        // security is known.
        if (OptionSecurityCatalog.TryGetOptionMetadata(optionSecurity, out var metadata) && Security.IsGood(metadata.TargetSecurity))
        {
            result = NormalizeKey(metadata.TargetSecurity.Code.ToString());
        }
        else
        {
            try
            {
                // Uses InstrumentId when present, otherwise DisplayCode. Parse failures are logged
                // and leave the key empty.
                var underlying = new Code_F(optionSecurity.Code.ToString()!, optionSecurity.Market).TargetContract;
                if (underlying is not null && !underlying.IsBad)
                    result = NormalizeKey(string.IsNullOrEmpty(underlying.InstrumentId) ? underlying.DisplayCode : underlying.InstrumentId);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionWatchBoardView] 解析期权标的失败: {ex}");
            }
        }
        _underlyingKeyCache[optionSecurity] = result;
        return result;
    }

    /// <summary>
    /// Builds the key for the contract picked in the search box the same way SecurityKey does for
    /// watch-list items: Code_F's InstrumentId when non-empty, else the raw code. Both sides then
    /// compare equal for the same contract.
    /// </summary>
    private static string ResolveSelectedKey(CodeModel cm)
    {
        // Display code is preferred; Code is the fallback when it is empty.
        var raw = !string.IsNullOrEmpty(cm.DisplayCode) ? cm.DisplayCode : cm.Code;
        try
        {
            // If the market code doesn't parse or Code_F throws, the normalized raw code is used.
            var f = new Code_F(raw, Market.Parse(cm.MarketCode));
            return NormalizeKey(string.IsNullOrEmpty(f.InstrumentId) ? raw : f.InstrumentId);
        }
        catch
        {
            return NormalizeKey(raw);
        }
    }

    /// <summary>
    /// Key for a watch-list security, normalized like ResolveSelectedKey and ResolveUnderlyingKey
    /// so set lookups in MatchesScope line up.
    /// </summary>
    private static string SecurityKey(Security security)
    {
        try
        {
            var f = new Code_F(security.Code.ToString()!, security.Market);
            return NormalizeKey(string.IsNullOrEmpty(f.InstrumentId) ? security.Code.ToString()! : f.InstrumentId);
        }
        catch
        {
            return NormalizeKey(security.Code.ToString()!);
        }
    }

    /// <summary>
    /// Every key comparison goes through here: " ab12 " and "AB12" both become "AB12", and null
    /// becomes the empty string.
    /// </summary>
    private static string NormalizeKey(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Parsed once; it is the only market that the UCFS exchange key accepts.
    /// </summary>
    private static readonly GalvaRia.Model.Market ShangNengYuanOptionMarket = GalvaRia.Model.Market.Parse("ShangNengYuan_XuNi");

    // ---------- 顶部表格化筛选行（Abnormal + 方向两组，分割线分隔）----------

    private Control BuildTableToolbar()
    {
        // One horizontal row: the abnormal toggles, a divider, then the direction and moneyness
        // tab bars. Each tab writes the hidden checkboxes and applies at once.
        var bar = new Border()
            .WithPaddingMetrics(ToolbarHorizontalInsetMetric, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingSm)
            .WithBackgroundKey("Brush.SurfaceSecondary");
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
        };
        row.SetSpacingMetric(ComponentMetricKeys.GapMd);
        row.Children.Add(BuildAbnormalToggleGroup());
        row.Children.Add(CreateToolbarSeparator());
        // The "all" tab checks both call and put keys; the other tabs hold a key name, parsed back
        // to the enum, and check only that key.
        _directionSegmentBar = CreateSegmentBar(new[]
        {
            new FilterTab<string>("全部", "all"),
            new FilterTab<string>("认购", WatchAssistKey.CallOption.ToString()),
            new FilterTab<string>("认沽", WatchAssistKey.PutOption.ToString())
        }, tab =>
        {
            SetCheckedKeys(_directionChecks, tab.Value == "all"
                ? new[] { WatchAssistKey.CallOption, WatchAssistKey.PutOption }
                : new[] { Enum.Parse<WatchAssistKey>(tab.Value) });
            ApplySegmentFilter();
        });
        row.Children.Add(_directionSegmentBar);
        // Same scheme for moneyness: "all" checks both in-the-money and out-of-the-money keys, and
        // each other tab checks its single key.
        _moneySegmentBar = CreateSegmentBar(new[]
        {
            new FilterTab<string>("全部", "all"),
            new FilterTab<string>("实值", WatchAssistKey.InTheMoneyOption.ToString()),
            new FilterTab<string>("虚值", WatchAssistKey.OutOfMoneyOption.ToString())
        }, tab =>
        {
            SetCheckedKeys(_moneyChecks, tab.Value == "all"
                ? new[] { WatchAssistKey.InTheMoneyOption, WatchAssistKey.OutOfMoneyOption }
                : new[] { Enum.Parse<WatchAssistKey>(tab.Value) });
            ApplySegmentFilter();
        });
        row.Children.Add(_moneySegmentBar);

        bar.Child = row;
        return bar;
    }

    // ---------- 右侧打开式筛选抽屉 ----------

    private Control BuildFilterDrawerContent()
    {
        // The hidden checkbox stores must exist before BuildTableToolbar runs, since the toolbar
        // reads them for its initial state.
        InitializeHiddenCheckStore(AbnormalItems, _abnormalChecks);
        InitializeHiddenCheckStore(DirectionItems, _directionChecks);
        InitializeHiddenCheckStore(MoneyItems, _moneyChecks);
        var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        var stack = new StackPanel().WithSpacingMetric(ComponentMetricKeys.GapLg);
        stack.Children.Add(BuildScopeCard());
        stack.Children.Add(BuildRangeCard());

        var scroll = new ScrollViewer
        {
            Content = stack,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        content.Children.Add(scroll);

        var footer = BuildFilterDrawerFooter();
        Grid.SetRow(footer, 1);
        content.Children.Add(footer);
        // The contract search popup is created inside BuildScopeCard and added here as a child of
        // the drawer's grid, so it exists by this point.
        content.Children.Add(_contractPopup!);
        return content;
    }

    /// <summary>
    /// All three scope panels are added; UpdateScopeContentVisibility shows only the one matching
    /// the selected mode.
    /// </summary>
    private Control BuildScopeCard()
    {
        var stack = new StackPanel().WithSpacingMetric(ComponentMetricKeys.GapMd);

        stack.Children.Add(BuildScopeModeRow());

        _exchangeScopeContent = BuildExchangeScopeContent();
        _contractScopeContent = BuildContractScopeContent();
        _favorScopeContent = BuildFavorScopeContent();

        stack.Children.Add(_exchangeScopeContent);
        stack.Children.Add(_contractScopeContent);
        stack.Children.Add(_favorScopeContent);
        return OptionFilterDrawerVisuals.CreateContentCard(stack, false, true);
    }

    /// <summary>
    /// Three radios share one group name, so at most one is checked; each radio's Tag holds the
    /// mode key saved in the config.
    /// </summary>
    private Control BuildScopeModeRow()
    {
        var wrapper = new FxStackPanel { Spacing = 8 };
        wrapper.Children.Add(CreateDrawerLabel("合约标的范围"));

        var modePanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left }
            .WithSpacingMetric(ComponentMetricKeys.GapMd);
        _rbExchange = CreateModeRadio("交易所分类", "ExchangeFilter");
        _rbContract = CreateModeRadio("指定标的", "ContractFilter");
        _rbFavor = CreateModeRadio("跟随自选合约", "FavorListFilter");
        modePanel.Children.Add(_rbExchange);
        modePanel.Children.Add(_rbContract);
        modePanel.Children.Add(_rbFavor);
        wrapper.Children.Add(modePanel);
        return wrapper;
    }

    /// <summary>
    /// Places each market checkbox by its index in a three-column grid, so the six markets fill two
    /// rows of three.
    /// </summary>
    private Control BuildExchangeScopeContent()
    {
        var stack = new StackPanel().WithSpacingMetric(ComponentMetricKeys.GapSm);
        stack.Children.Add(CreateDrawerLabel("选择交易所"));
        var grid = OptionFilterDrawerVisuals.CreateExchangeCheckBoxGrid(3);
        for (var index = 0; index < MarketItems.Count; index++)
        {
            var (label, key) = MarketItems[index];
            var check = CreateCheck(label, key, _marketChecks);
            OptionFilterDrawerVisuals.PlaceExchangeCheckBox(check, index, 3);
            grid.Children.Add(check);
        }
        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// The label sits in the first column and the search box in the third; the middle star column
    /// takes the spare width.
    /// </summary>
    private Control BuildContractScopeContent()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var labelPanel = new StackPanel();
        labelPanel.Children.Add(CreateDrawerLabel("选择指定标的"));
        labelPanel.Children.Add(new FxTextBlock { Text = "未指定时，默认不限标的" }
            .WithFontSizeKey(FontKeys.Smallest)
            .WithForegroundKey("Brush.TextSecondary"));
        grid.Children.Add(labelPanel);

        _contractBox = new FxTextBox { Variant = FxTextBoxVariant.Default, Width = 180, PlaceholderText = "请输入代码/名称/简拼", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _contractBox.TextChanged += OnContractTextChanged;
        Grid.SetColumn(_contractBox, 2);
        grid.Children.Add(_contractBox);

        // 结果层：搜索结果浮为覆盖层，不撑大输入区
        _contractResults = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
        var scroller = new ScrollViewer
        {
            Content = _contractResults,
            MaxHeight = 280,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        var card = new FxBorder { Width = 200, Child = scroller, Padding = new Avalonia.Thickness(0) };
        card.SetBackgroundKey("Brush.Menu.Background");

        // Light dismiss closes the popup on an outside click. It is placed below the box's left
        // edge, 2 pixels down.
        _contractPopup = new FxPopup
        {
            Child = card,
            ShouldUseOverlayLayer = true,
            PlacementTarget = _contractBox,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            VerticalOffset = 2
        };
        return grid;
    }

    private static Control BuildFavorScopeContent()
    {
        return new FxTextBlock
        {
            Text = "按当前自选列表中的标的合约筛选期权异动"
        }.WithFontSizeKey(FontKeys.Smaller)
         .WithForegroundKey("Brush.TextSecondary");
    }

    /// <summary>
    /// Four min/max rows. The trade-amount row is entered in units of ten thousand and scaled by
    /// Scale when filtering.
    /// </summary>
    private Control BuildRangeCard()
    {
        var stack = new StackPanel().WithSpacingMetric(ComponentMetricKeys.GapMd);
        stack.Children.Add(BuildDrawerRangeRow("剩余天数", "天", out _minLeftDays, out _maxLeftDays));
        stack.Children.Add(BuildDrawerRangeRow("日成交量", "张", out _minTradeVolume, out _maxTradeVolume));
        stack.Children.Add(BuildDrawerRangeRow("日持仓量", "张", out _minPosition, out _maxPosition));
        stack.Children.Add(BuildDrawerRangeRow("日成交额", "万", out _minTradeAmount, out _maxTradeAmount));
        return OptionFilterDrawerVisuals.CreateContentCard(stack, false, true);
    }

    /// <summary>
    /// Only the days-left row, found by its label text, is capped at MaxLeftDaysFilterValue; the
    /// other rows allow up to decimal.MaxValue.
    /// </summary>
    private Control BuildDrawerRangeRow(string label, string unit, out FxNumericStepper min, out FxNumericStepper max)
    {
        var maximum = label == "剩余天数" ? MaxLeftDaysFilterValue : decimal.MaxValue;
        min = CreateRangeBox(maximum);
        max = CreateRangeBox(maximum);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(CreateDrawerLabel(label));
        var rangePanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        rangePanel.Children.Add(min);
        var minUnitLabel = CreateRangeUnitLabel(unit);
        rangePanel.Children.Add(minUnitLabel);
        var separatorLabel = CreateRangeSeparatorLabel();
        rangePanel.Children.Add(separatorLabel);
        rangePanel.Children.Add(max);
        var maxUnitLabel = CreateRangeUnitLabel(unit);
        rangePanel.Children.Add(maxUnitLabel);
        Grid.SetColumn(rangePanel, 1);
        grid.Children.Add(rangePanel);
        return grid;
    }

    /// <summary>
    /// Reset changes only the controls and saves nothing. Cancel reverts to the saved config and
    /// closes. Confirm applies, saves and closes through ApplyFilter.
    /// </summary>
    private Control BuildFilterDrawerFooter()
    {
        var footer = OptionFilterDrawerVisuals.CreateFooterContainer(
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.PaddingLg);

        var resetButton = OptionFilterDrawerVisuals.CreateFooterResetButton();
        resetButton.Click += (_, _) => ResetFilterControlsToDefault();
        footer.Children.Add(resetButton);

        var actionsPanel = OptionFilterDrawerVisuals.CreateFooterActions();

        var cancelButton = OptionFilterDrawerVisuals.CreateFooterCancelButton();
        cancelButton.Click += (_, _) =>
        {
            ApplyConfigToControls();
            _closeFilterDrawerAction();
        };
        actionsPanel.Children.Add(cancelButton);

        var confirmButton = OptionFilterDrawerVisuals.CreateFooterConfirmButton();
        confirmButton.Click += (_, _) => ApplyFilter(saveConfig: true);
        actionsPanel.Children.Add(confirmButton);
        Grid.SetColumn(actionsPanel, 2);
        footer.Children.Add(actionsPanel);

        return footer;
    }

    /// <summary>
    /// Creates the never-shown checkboxes, all starting checked, for groups whose visible controls
    /// live in the toolbar.
    /// </summary>
    private static void InitializeHiddenCheckStore(IEnumerable<(string Label, WatchAssistKey Key)> items, Dictionary<WatchAssistKey, CheckBox> store)
    {
        foreach (var (_, key) in items) store[key] = new FxCheckBox { IsChecked = true };
    }

    /// <summary>
    /// Puts the drawer controls into the unfiltered state: every box checked, days left 0 to the
    /// cap, other ranges unset, no contract, exchange mode. Nothing is applied until confirm.
    /// </summary>
    private void ResetFilterControlsToDefault()
    {
        SetChecks(_marketChecks, MarketItems.Select(item => item.Key.ToString()).ToList());
        SetChecks(_abnormalChecks, AbnormalItems.Select(item => item.Key.ToString()).ToList());
        SetChecks(_directionChecks, DirectionItems.Select(item => item.Key.ToString()).ToList());
        SetChecks(_moneyChecks, MoneyItems.Select(item => item.Key.ToString()).ToList());
        SetRange(_minLeftDays!, 0);
        SetRange(_maxLeftDays!, (double)MaxLeftDaysFilterValue);
        SetRange(_minTradeVolume!, null);
        SetRange(_maxTradeVolume!, null);
        SetRange(_minPosition!, null);
        SetRange(_maxPosition!, null);
        SetRange(_minTradeAmount!, null);
        SetRange(_maxTradeAmount!, null);
        _selectedContractName = string.Empty;
        _selectedContractDisplayCode = string.Empty;
        _selectedUnderlyingKey = string.Empty;
        _selectedIsIndex = false;
        _suppressContractText = true;
        _contractBox!.Text = string.Empty;
        _suppressContractText = false;
        SetScopeMode("ExchangeFilter");
        SyncSegmentBarsFromChecks();
    }

    /// <summary>
    /// A key matching none of the three modes leaves all radios unchecked and hides all three
    /// panels; CollectConfigFromControls would then read the mode as exchange.
    /// </summary>
    private void SetScopeMode(string filterKey)
    {
        _rbExchange!.IsChecked = filterKey == "ExchangeFilter";
        _rbContract!.IsChecked = filterKey == "ContractFilter";
        _rbFavor!.IsChecked = filterKey == "FavorListFilter";
        UpdateScopeContentVisibility(filterKey);
    }

    /// <summary>
    /// With no key given, the mode comes from the radios, with contract checked before favor and
    /// exchange as the fallback.
    /// </summary>
    private void UpdateScopeContentVisibility(string? filterKey = null)
    {
        if (_exchangeScopeContent is null || _contractScopeContent is null || _favorScopeContent is null) return;
        filterKey ??= (_rbContract?.IsChecked == true
            ? "ContractFilter"
            : _rbFavor?.IsChecked == true
                ? "FavorListFilter"
                : "ExchangeFilter");
        _exchangeScopeContent.IsVisible = filterKey == "ExchangeFilter";
        _contractScopeContent.IsVisible = filterKey == "ContractFilter";
        _favorScopeContent.IsVisible = filterKey == "FavorListFilter";
    }

    private static FxTextBlock CreateDrawerLabel(string text) => OptionFilterDrawerVisuals.CreateSectionTitle(text);

    /// <summary>
    /// A ghost icon button that only raises FilterRequested; the view doesn't open the drawer
    /// itself.
    /// </summary>
    private FxButton CreateHeaderFilterButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = IconKeys.CommonFunnel,
            IconSize = 16,
            Width = HeaderActionButtonSize,
            MinWidth = HeaderActionButtonSize,
            Height = HeaderActionButtonSize,
            MinHeight = HeaderActionButtonSize,
            Padding = new Avalonia.Thickness(0),
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        SetFilterButtonActiveVisual(button, false);
        button.Click += (_, _) => FilterRequested?.Invoke(this, EventArgs.Empty);
        return button;
    }

    /// <summary>
    /// Reads the saved config, not the controls, so the icon reflects the last applied filter.
    /// </summary>
    private void UpdateHeaderFilterButtonActiveState()
    {
        SetFilterButtonActiveVisual(_panelFilterButton, IsOptionWatchFilterActive(_config));
    }

    /// <summary>
    /// The active state switches the icon brush, turns on icon highlighting and changes the tooltip
    /// text.
    /// </summary>
    private static void SetFilterButtonActiveVisual(FxButton button, bool isActive)
    {
        button.IconFillColorKey = isActive ? "Brush.IconActive" : "Brush.IconSecondary";
        button.IsIconHighlightEnabled = isActive;
        ToolTip.SetTip(button, isActive ? "筛选已启用" : "筛选");
    }

    private FxButton CreateHeaderSettingButton()
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = IconKeys.CommonSetting,
            IconSize = 16,
            Width = HeaderActionButtonSize,
            MinWidth = HeaderActionButtonSize,
            Height = HeaderActionButtonSize,
            MinHeight = HeaderActionButtonSize,
            Padding = new Avalonia.Thickness(0),
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        Avalonia.Controls.ToolTip.SetTip(button, "异动设置");
        button.Click += (_, _) => OpenSettingsWindow();
        return button;
    }

    /// <summary>
    /// Setting button first, then filter button; GetPanelTopRightOverlay hands out this row.
    /// </summary>
    private StackPanel CreatePanelOverlayButtons()
    {
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        row.SetSpacingMetric(ComponentMetricKeys.GapXs);
        row.Children.Add(_panelSettingButton);
        row.Children.Add(_panelFilterButton);
        return row;
    }

    // ---------- 分段筛选条 ----------

    private static FxOverflowTabBar CreateSegmentBar<T>(IReadOnlyList<FilterTab<T>> tabs, Action<FilterTab<T>> onSelected)
    {
        // Starts on the first tab, which in both bars is the "all" tab. The callback runs only
        // when the selected item is a FilterTab of the bar's type.
        var bar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.ModuleSecondaryNavigation,
            TypographyComponentKey = "avalonia.navigation.moduleSecondaryTabBar",
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            ItemsSource = tabs,
            DisplayMemberPath = nameof(FilterTab<T>.Text),
            SelectedIndex = 0,
            IsOverflowEnabled = false
        };
        bar.SelectionChanged += (_, _) =>
        {
            if (bar.SelectedItem is FilterTab<T> tab) onSelected(tab);
        };
        return bar;
    }

    /// <summary>
    /// Logo 配色：异动选项以透明按钮平铺，边框高亮代表已激活。
    /// </summary>
    private Control BuildAbnormalToggleGroup()
    {
        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        // Each toggle starts from its hidden checkbox. A click copies the toggle state into that
        // checkbox and applies and saves at once.
        foreach (var (label, key) in AbnormalItems)
        {
            var button = CreateModuleSecondaryToggleButton(label);
            button.IsChecked = _abnormalChecks.TryGetValue(key, out var check) && check.IsChecked == true;
            button.Click += (_, _) =>
            {
                if (_abnormalChecks.TryGetValue(key, out var target))
                {
                    target.IsChecked = button.IsChecked == true;
                    ApplySegmentFilter();
                }
            };
            _abnormalToggleButtons[key] = button;
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>
    /// Height, font size, brushes and border are bound to theme resources, so a theme change
    /// restyles the toggles without rebuilding them.
    /// </summary>
    private static FxToggleButton CreateModuleSecondaryToggleButton(string text)
    {
        var button = new FxToggleButton
        {
            Content = text,
            Variant = FxToggleButtonVariant.Toggle,
            CornerRadius = new Avalonia.CornerRadius(2),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        button.Bind(Avalonia.Layout.Layoutable.MinHeightProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                FxComponentThemeTokens.MetricKey("avalonia.navigation.moduleSecondaryTabBar", "Height")));
        button.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        button.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        button.Bind(Avalonia.Controls.Documents.TextElement.FontSizeProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                FxComponentThemeTokens.MetricKey("avalonia.navigation.moduleSecondaryTabBar", "FontSize")));
        button.Bind(FxToggleButton.NormalBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        button.Bind(FxToggleButton.HoverBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.HoverSurface"));
        button.Bind(FxToggleButton.ActiveBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        button.Bind(FxToggleButton.ActiveHoverBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.HoverSurface"));
        button.Bind(FxToggleButton.NormalForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextSecondary"));
        button.Bind(FxToggleButton.ActiveForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextHover"));
        button.Bind(FxToggleButton.NormalBorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Border12"));
        button.Bind(FxToggleButton.ActiveBorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Border40"));
        return button;
    }

    /// <summary>
    /// A thin vertical divider whose width and height come from theme metrics.
    /// </summary>
    private static Control CreateToolbarSeparator()
    {
        var separator = new Border
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        separator.Bind(Avalonia.Layout.Layoutable.WidthProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                ComponentMetricKeys.BorderXs));
        separator.Bind(Avalonia.Layout.Layoutable.HeightProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                LineHeightKeys.Height10));
        separator.SetBackgroundKey("Brush.Divider12");
        return separator;
    }

    /// <summary>
    /// Passing false skips reloading the controls; ApplyFilter does this because the controls have
    /// just been collected.
    /// </summary>
    private void CloseFilterDrawer(bool restoreControls = true)
    {
        if (restoreControls) ApplyConfigToControls();
        _closeFilterDrawerAction();
    }

    /// <summary>分段 Tab 修改后实时应用筛选并保存配置。</summary>
    private void ApplySegmentFilter()
    {
        // Does nothing while tab bars are synced in code or before construction finishes;
        // otherwise it applies, saves and closes the drawer.
        if (_suppressSegmentChange || !_initialized) return;
        ApplyFilter(saveConfig: true);
    }

    /// <summary>
    /// Checks exactly the given keys and unchecks every other key in the store; duplicate keys are
    /// collapsed by the hash set.
    /// </summary>
    private static void SetCheckedKeys(Dictionary<WatchAssistKey, CheckBox> store, IEnumerable<WatchAssistKey> selectedKeys)
    {
        var set = selectedKeys.ToHashSet();
        foreach (var (k, cb) in store) cb.IsChecked = set.Contains(k);
    }

    // ---------- 控件辅助 ----------

    private FxNumericStepper CreateRangeBox(decimal maximum)
    {
        // Whole numbers from 0 to the given maximum, step 1. Blank text is allowed and shows a
        // placeholder, and each box starts as unset.
        var box = new FxNumericStepper
        {
            Variant = FxNumericStepperVariant.Compact,
            Width = DrawerRangeInputWidth,
            Height = DrawerRangeInputHeight,
            MinHeight = DrawerRangeInputHeight
        };
        box.Minimum = 0;
        box.Maximum = maximum;
        box.Step = 1;
        box.DecimalPlaces = 0;
        box.AllowEmptyText = true;
        box.PlaceholderText = "未设置";
        box.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        TrackRangeBoxAsUnset(box);
        box.TextChanged += (_, _) => TrackRangeBoxTextEdit(box);
        return box;
    }

    /// <summary>
    /// User edits only: clearing the text marks the box unset, and any other text removes it from
    /// the unset set. Parsing waits until ReadRange.
    /// </summary>
    private void TrackRangeBoxTextEdit(FxNumericStepper box)
    {
        if (_suppressRangeBoxTracking) return;
        if (string.IsNullOrWhiteSpace(box.Text))
        {
            TrackRangeBoxAsUnset(box);
            return;
        }
        _unsetRangeBoxes.Remove(box);
    }

    /// <summary>
    /// Forwards to MarkRangeBoxAsUnset.
    /// </summary>
    private void TrackRangeBoxAsUnset(FxNumericStepper box)
    {
        MarkRangeBoxAsUnset(box);
    }

    /// <summary>
    /// Records the box as unset and blanks it, so an unset bound shows the placeholder rather than
    /// 0.
    /// </summary>
    private void MarkRangeBoxAsUnset(FxNumericStepper box)
    {
        _unsetRangeBoxes.Add(box);
        ClearUnsetRangeBoxText(box);
    }

    /// <summary>
    /// Value becomes 0 and the text blank. The tracking flag keeps these writes from re-entering
    /// TrackRangeBoxTextEdit, and finally clears the flag even if a setter throws.
    /// </summary>
    private void ClearUnsetRangeBoxText(FxNumericStepper box)
    {
        _suppressRangeBoxTracking = true;
        try
        {
            box.Value = 0;
            box.Text = string.Empty;
        }
        finally
        {
            _suppressRangeBoxTracking = false;
        }
    }

    private static FxTextBlock CreateUnitLabel(string text)
    {
        return new FxTextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            .WithForegroundKey("Brush.TextSecondary");
    }

    private static FxTextBlock CreateRangeUnitLabel(string text)
    {
        var unitLabel = CreateUnitLabel(text);
        unitLabel.SetMarginMetrics(ComponentMetricKeys.GapXs, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        return unitLabel;
    }

    private static FxTextBlock CreateRangeSeparatorLabel()
    {
        var separatorLabel = CreateUnitLabel("—");
        separatorLabel.SetMarginMetrics(ComponentMetricKeys.GapSm, ComponentMetricKeys.MarginNone, ComponentMetricKeys.GapSm, ComponentMetricKeys.MarginNone);
        return separatorLabel;
    }

    /// <summary>
    /// Visible drawer checkbox, created checked and registered under its key in the given store.
    /// </summary>
    private CheckBox CreateCheck(string text, WatchAssistKey key, Dictionary<WatchAssistKey, CheckBox> store)
    {
        var check = OptionFilterDrawerVisuals.CreateExchangeCheckBox(text, true);
        store[key] = check;
        return check;
    }

    /// <summary>
    /// A radio that becomes checked shows its own scope panel, unless ApplyConfigToControls is
    /// loading state, in which case SetScopeMode handles visibility.
    /// </summary>
    private RadioButton CreateModeRadio(string text, string filterKey)
    {
        var rb = new FxRadioButton
        {
            Content = text,
            GroupName = "OptionWatchFilterMode",
            Tag = filterKey,
            Size = GalvaRiaControlSize.Small,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        rb.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginXs);
        rb.IsCheckedChanged += (_, _) =>
        {
            if (rb.IsChecked == true && !_suppressFilterModeApply)
            {
                UpdateScopeContentVisibility(filterKey);
            }
        };
        return rb;
    }

    /// <summary>
    /// Hidden at first. OnNewDataArrived shows it, and a press calls Refresh, which hides it again
    /// and resumes the grid's refresh.
    /// </summary>
    private Border BuildNewDataBorder()
    {
        var inner = new FxTextBlock { Text = "有新的异动记录待查看", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
            .WithForegroundKey("Brush.TextPrimary");
        Border border = new()
        {
            Child = inner,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Height = DrawerRangeInputHeight,
            IsVisible = false,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        border.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginLg);
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone);
        border.BindBackgroundBrush("Brush.SurfaceActive");
        border.PointerPressed += (_, _) => Refresh();
        return border;
    }

    /// <summary>
    /// Starts the async dialog without awaiting it; OpenSettingsWindowAsync catches and logs its
    /// own errors.
    /// </summary>
    private void OpenSettingsWindow()
    {
        _ = OpenSettingsWindowAsync();
    }

    /// <summary>
    /// With a parent Window the dialog is modal and its result is read afterward. Without one it is
    /// shown modeless and the method returns at once, so nothing is saved or refreshed on that
    /// path.
    /// </summary>
    private async Task OpenSettingsWindowAsync()
    {
        try
        {
            var currentSettings = OptionWatchSettingsManager.Load();
            var dlg = new OptionWatchSettingWindow(currentSettings);
            var parent = TopLevel.GetTopLevel(this) as Window;
            if (parent is not null) await dlg.ShowDialog(parent);
            else
            {
                dlg.Show();
                return;
            }

            if (dlg.IsConfirmed)
            {
                // Confirmed settings are saved first and the grid is then refreshed with the
                // current filter.
                OptionWatchSettingsManager.Save(dlg.Result);
                TriggerGridRefresh();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchBoardView] 打开异动设置窗口失败: {ex}");
        }
    }

    /// <summary>
    /// Pushes the saved config into every drawer and toolbar control. It is called on construction,
    /// on drawer open, on cancel and on draft restore, so it must leave the controls exactly
    /// matching _config.
    /// </summary>
    private void ApplyConfigToControls()
    {
        _suppressFilterModeApply = true;
        try
        {
            SetChecks(_marketChecks, _config.SelectedMarkets);
            SetChecks(_abnormalChecks, _config.SelectedAbnormal);
            SetChecks(_directionChecks, _config.SelectedDirections);
            SetChecks(_moneyChecks, _config.SelectedMoney);
            SetRange(_minLeftDays!, _config.MinLeftDays);
            SetRange(_maxLeftDays!, _config.MaxLeftDays);
            SetRange(_minTradeVolume!, _config.MinTradeVolume);
            SetRange(_maxTradeVolume!, _config.MaxTradeVolume);
            SetRange(_minPosition!, _config.MinPositionVolume);
            SetRange(_maxPosition!, _config.MaxPositionVolume);
            SetRange(_minTradeAmount!, _config.MinTradeAmount);
            SetRange(_maxTradeAmount!, _config.MaxTradeAmount);
            // A saved code is resolved back to a futures contract to restore name, key and index
            // flag. If no contract matches, the raw code is used as both key and name.
            if (!string.IsNullOrEmpty(_config.SecurityCode))
            {
                var contract = FindFuturesContract(_config.SecurityCode);
                if (contract is not null)
                {
                    ApplySelectedContract(contract);
                }
                else
                {
                    _selectedUnderlyingKey = NormalizeKey(_config.SecurityCode);
                    _selectedContractName = _config.SecurityCode;
                }
                _suppressContractText = true;
                _contractBox!.Text = _selectedContractName;
                _suppressContractText = false;
            }
            else
            {
                _selectedContractName = string.Empty;
                _selectedContractDisplayCode = string.Empty;
                _selectedUnderlyingKey = string.Empty;
                _selectedIsIndex = false;
                _suppressContractText = true;
                _contractBox!.Text = string.Empty;
                _suppressContractText = false;
            }
            // Mode and tab bars are synced last, after the checkboxes they are derived from.
            SetScopeMode(_config.FilterKey);
            SyncSegmentBarsFromChecks();
        }
        finally
        {
            _suppressFilterModeApply = false;
        }
    }

    /// <summary>
    /// Keys are compared by enum name; config names that match no key in the store are ignored, and
    /// missing names leave their boxes unchecked.
    /// </summary>
    private static void SetChecks(Dictionary<WatchAssistKey, CheckBox> store, List<string> selectedKeys)
    {
        foreach (var (k, cb) in store) cb.IsChecked = selectedKeys.Contains(k.ToString());
    }

    /// <summary>
    /// A value is normalized and shown as a whole number, and the box leaves the unset set; 500 for
    /// days left becomes 366. Null marks the box unset.
    /// </summary>
    private void SetRange(FxNumericStepper box, double? value)
    {
        _suppressRangeBoxTracking = true;
        try
        {
            if (value.HasValue)
            {
                _unsetRangeBoxes.Remove(box);
                var normalized = NormalizeRangeValue((decimal)value.Value, box.Maximum);
                box.Value = normalized;
                box.Text = normalized.ToString("0");
            }
            else
            {
                MarkRangeBoxAsUnset(box);
            }
        }
        finally
        {
            _suppressRangeBoxTracking = false;
        }
    }

    /// <summary>
    /// Reverse of ApplyConfigToControls: reads the mode, checks, ranges and contract into _config,
    /// and freezes the checked key sets into a new AppliedSelection for the row filters.
    /// </summary>
    private void CollectConfigFromControls()
    {
        HashSet<WatchAssistKey> CheckedKeys(Dictionary<WatchAssistKey, CheckBox> checks) =>
            checks.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key).ToHashSet();
        _config.FilterKey = _rbContract?.IsChecked == true
            ? "ContractFilter"
            : _rbFavor?.IsChecked == true
                ? "FavorListFilter"
                : "ExchangeFilter";
        _config.SelectedMarkets = CollectChecked(_marketChecks);
        _config.SelectedAbnormal = CollectChecked(_abnormalChecks);
        _config.SelectedDirections = CollectChecked(_directionChecks);
        _config.SelectedMoney = CollectChecked(_moneyChecks);
        _config.MinLeftDays = ReadRange(_minLeftDays!);
        _config.MaxLeftDays = ReadRange(_maxLeftDays!);
        _config.MinTradeVolume = ReadRange(_minTradeVolume!);
        _config.MaxTradeVolume = ReadRange(_maxTradeVolume!);
        _config.MinPositionVolume = ReadRange(_minPosition!);
        _config.MaxPositionVolume = ReadRange(_maxPosition!);
        _config.MinTradeAmount = ReadRange(_minTradeAmount!);
        _config.MaxTradeAmount = ReadRange(_maxTradeAmount!);
        // Only the display code is stored; the name, key and index flag are rebuilt from it by
        // ApplyConfigToControls on the next load.
        _config.SecurityCode = _selectedContractDisplayCode;
        _appliedSelection = new AppliedSelection(
            _selectedContractName,
            _selectedUnderlyingKey,
            _selectedIsIndex,
            CheckedKeys(_marketChecks),
            CheckedKeys(_abnormalChecks),
            CheckedKeys(_directionChecks),
            CheckedKeys(_moneyChecks));
    }

    /// <summary>
    /// Names of checked keys, in the store's enumeration order.
    /// </summary>
    private static List<string> CollectChecked(Dictionary<WatchAssistKey, CheckBox> store) =>
        store.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key.ToString()).ToList();

    /// <summary>
    /// Unset boxes return null and are re-blanked. Unparsable text also becomes unset and null. A
    /// number is rounded and clamped, written back to the box, and returned; "12.5" becomes 13.
    /// </summary>
    private double? ReadRange(FxNumericStepper box)
    {
        if (_unsetRangeBoxes.Contains(box))
        {
            ClearUnsetRangeBoxText(box);
            return null;
        }
        if (!decimal.TryParse(box.Text, out var parsed))
        {
            MarkRangeBoxAsUnset(box);
            return null;
        }
        var normalized = NormalizeRangeValue(parsed, box.Maximum);
        box.Value = normalized;
        box.Text = normalized.ToString("0");
        return decimal.ToDouble(normalized);
    }

    /// <summary>
    /// Rounds half away from zero, then clamps to 0..maximum: 2.5 becomes 3, -4 becomes 0, and 400
    /// with a maximum of 366 becomes 366.
    /// </summary>
    private static decimal NormalizeRangeValue(decimal value, decimal maximum)
    {
        var normalized = Math.Max(0m, Math.Round(value, 0, MidpointRounding.AwayFromZero));
        return Math.Min(maximum, normalized);
    }

    /// <summary>
    /// A null selection counts as all; otherwise every key of the full set must be selected.
    /// </summary>
    private static bool IsFullSelection(IEnumerable<string>? selected, IEnumerable<string> all)
        => selected is null || all.All(selected.Contains);

    /// <summary>
    /// 判断异动筛选是否已脱离初始全选/空范围。
    /// 仅在「全部交易所」模式下，交易所全选 + 范围筛选均为初始值时返回 false；
    /// 其它模式（指定合约 / 跟随自选）一律视为已启用筛选。
    /// </summary>
    private static bool IsOptionWatchFilterActive(OptionWatchFilterConfig config)
    {
        // Contract and favor modes always count as active.
        if (!string.Equals(config.FilterKey, "ExchangeFilter", StringComparison.Ordinal))
            return true;

        // With exchange mode, the filter is inactive only when every market is selected and all
        // four ranges sit at their defaults.
        var exchangeAtDefault = IsFullSelection(config.SelectedMarkets, OptionWatchFilterKeys.AllMarkets);
        // Days left defaults to 0..366, so those exact bounds are inactive while 0..30 is active;
        // the other ranges have no default, so any set bound makes them active.
        var rangeAtDefault = !IsRangeFilterActive(
                config.MinLeftDays, config.MaxLeftDays, 0, (double)MaxLeftDaysFilterValue)
            && !IsRangeFilterActive(config.MinTradeVolume, config.MaxTradeVolume)
            && !IsRangeFilterActive(config.MinPositionVolume, config.MaxPositionVolume)
            && !IsRangeFilterActive(config.MinTradeAmount, config.MaxTradeAmount);
        return !(exchangeAtDefault && rangeAtDefault);
    }

    /// <summary>
    /// Active when either bound differs from its default.
    /// </summary>
    private static bool IsRangeFilterActive(
        double? min,
        double? max,
        double? defaultMin = null,
        double? defaultMax = null)
    {
        return IsRangeBoundActive(min, defaultMin) || IsRangeBoundActive(max, defaultMax);
    }

    /// <summary>
    /// A missing bound is never active. A set bound with no default is always active; otherwise it
    /// must differ from the default by more than 0.0001.
    /// </summary>
    private static bool IsRangeBoundActive(double? value, double? defaultValue)
    {
        if (!value.HasValue) return false;
        return !defaultValue.HasValue || Math.Abs(value.Value - defaultValue.Value) > 0.0001;
    }

    /// <summary>抽屉中改动筛选项后，反向同步分割线组选中项，避免左右状态不一致。</summary>
    private void SyncSegmentBarsFromChecks()
    {
        // Only ApplySegmentFilter is suppressed here; the tab bars' own callbacks still run if
        // setting an index raises SelectionChanged.
        _suppressSegmentChange = true;
        try
        {
            SyncAbnormalToggleButtonsFromChecks();
            SetSelectedIndex(_directionSegmentBar!, ResolvePairSelectionIndex(_directionChecks, WatchAssistKey.CallOption, WatchAssistKey.PutOption));
            SetSelectedIndex(_moneySegmentBar!, ResolvePairSelectionIndex(_moneyChecks, WatchAssistKey.InTheMoneyOption, WatchAssistKey.OutOfMoneyOption));
        }
        finally
        {
            _suppressSegmentChange = false;
        }
    }

    /// <summary>
    /// Assigning IsChecked in code doesn't raise Click, so mirroring here doesn't reapply the
    /// filter. It writes only when the state differs.
    /// </summary>
    private void SyncAbnormalToggleButtonsFromChecks()
    {
        foreach (var (key, button) in _abnormalToggleButtons)
        {
            var isChecked = _abnormalChecks.TryGetValue(key, out var check) && check.IsChecked == true;
            if (button.IsChecked != isChecked) button.IsChecked = isChecked;
        }
    }

    /// <summary>
    /// Skips the write when the index is already correct, which avoids a needless SelectionChanged.
    /// </summary>
    private static void SetSelectedIndex(FxOverflowTabBar tabBar, int index)
    {
        if (tabBar != null && tabBar.SelectedIndex != index)
        {
            tabBar.SelectedIndex = index;
        }
    }

    /// <summary>
    /// Maps the two checkboxes to a tab index: only the first checked gives 1, only the second
    /// gives 2, and both or neither give 0, the "all" tab.
    /// </summary>
    private static int ResolvePairSelectionIndex(
        Dictionary<WatchAssistKey, CheckBox> store,
        WatchAssistKey first,
        WatchAssistKey second)
    {
        var firstChecked = store.TryGetValue(first, out var firstCheck) && firstCheck.IsChecked == true;
        var secondChecked = store.TryGetValue(second, out var secondCheck) && secondCheck.IsChecked == true;
        if (firstChecked && !secondChecked) return 1;
        if (!firstChecked && secondChecked) return 2;
        return 0;
    }

    /// <summary>
    /// Collect, sync toolbar, update header icon, then optionally save and close the drawer. Favor
    /// mode must fetch the watch list before refreshing; the other modes refresh at once.
    /// </summary>
    private void ApplyFilter(bool saveConfig)
    {
        CollectConfigFromControls();
        SyncSegmentBarsFromChecks();
        UpdateHeaderFilterButtonActiveState();
        if (saveConfig)
        {
            OptionWatchFilterConfigManager.Save(_config);
            CloseFilterDrawer(restoreControls: false);
        }
        if (_config.FilterKey == "FavorListFilter")
        {
            _ = LoadSelfStockThenRefreshAsync();
            return;
        }
        TriggerGridRefresh();
    }

    /// <summary>
    /// Runs without being awaited. If there is no service, the query fails, or it throws, the
    /// previous key set is kept. The grid is refreshed on the UI thread in every case.
    /// </summary>
    private async Task LoadSelfStockThenRefreshAsync()
    {
        try
        {
            if (_watchListService is not null)
            {
                var result = await _watchListService.QueryAllAsync();
                if (result.IsSuccess)
                    _selfStockKeys = result.Securities.Where(Security.IsGood).Select(SecurityKey).ToHashSet();
            }
        }
        catch (Exception ex) { LogHelper.Quote.LogError($"[OptionWatchBoardView] 加载自选失败: {ex}"); }
        finally { await Dispatcher.UIThread.InvokeAsync(TriggerGridRefresh); }
    }

    /// <summary>
    /// Reinstalls the predicate, hides the banner, and asks the grid to refilter its data through
    /// FilterDataHandler.
    /// </summary>
    private void TriggerGridRefresh()
    {
        if (_watchGrid is null) return;
        _watchGrid.IsFeedFilterFunc = IsFeedFilter;
        _newDataBorder.IsVisible = false;
        _watchGrid.FilterDataHandler?.Invoke(true);
    }

    /// <summary>
    /// Returns true to keep a row. A row needs a good security and must pass the scope, abnormal
    /// type, option kind and range checks, evaluated in that order.
    /// </summary>
    private bool IsFeedFilter(OptionWatchAssistItemModel model)
    {
        if (Security.IsNullOrBad(model.Security)) return false;
        if (!MatchesScope(model) || !MatchesAbnormal(model) || !MatchesKind(model) || !MatchesRange(model)) return false;
        return true;
    }

    /// <summary>
    /// Exchange mode, or any mode key other than contract or favor, falls through to the market
    /// check.
    /// </summary>
    private bool MatchesScope(OptionWatchAssistItemModel model)
    {
        var filterKey = _config.FilterKey;

        if (filterKey == "ContractFilter")
        {
            var applied = _appliedSelection;
            // For index contracts the row's name must start with the chosen contract's name,
            // ignoring case and surrounding spaces; a missing name on either side rejects the row.
            if (applied.IsIndex)
            {
                if (!string.IsNullOrEmpty(applied.ContractName)
                    && !string.IsNullOrEmpty(model.Name))
                {
                    return model.Name.Trim().StartsWith(applied.ContractName.Trim(), StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
            // Other contracts match on underlying key; with no contract chosen, contract mode
            // keeps no rows.
            if (!string.IsNullOrEmpty(applied.UnderlyingKey))
                return ResolveUnderlyingKey(model.Security) == applied.UnderlyingKey;
            return false;
        }

        if (filterKey == "FavorListFilter")
        {
            // An empty watch-list set keeps no rows in favor mode.
            if (_selfStockKeys.Count > 0)
                return _selfStockKeys.Contains(ResolveUnderlyingKey(model.Security));
            return false;
        }

        return MatchesMarket(model);
    }

    /// <summary>
    /// Keeps the row if any selected market key matches the row's exchange-filter market; with no
    /// markets selected no row passes.
    /// </summary>
    private bool MatchesMarket(OptionWatchAssistItemModel model)
    {
        var filterMarket = OptionSecurityCatalog.ResolveExchangeFilterMarket(model.Security);
        foreach (var key in _appliedSelection.Markets)
        {
            if (MarketMatchesKey(filterMarket, key)) return true;
        }
        return false;
    }

    /// <summary>
    /// Two keys each accept two markets; any key not listed matches nothing.
    /// </summary>
    private static bool MarketMatchesKey(Market filterMarket, WatchAssistKey key) => key switch
    {
        WatchAssistKey.CFFE => filterMarket.Equals(Markets.IndexOption),
        WatchAssistKey.SHFE => filterMarket.Equals(Markets.SHOption),
        WatchAssistKey.DCEX => filterMarket.Equals(Markets.DLOption) || filterMarket.Equals(Markets.DLSOption),
        WatchAssistKey.ZCEX => filterMarket.Equals(Markets.ZZOption) || filterMarket.Equals(Markets.ZZSOption),
        WatchAssistKey.UCFS => filterMarket.Equals(ShangNengYuanOptionMarket),
        WatchAssistKey.GZFE => filterMarket.Equals(Markets.GZOption),
        _ => false
    };

    /// <summary>
    /// Keeps only rows whose unusual type is among the selected abnormal keys.
    /// </summary>
    private bool MatchesAbnormal(OptionWatchAssistItemModel model) =>
        _appliedSelection.Abnormal.Contains(model.UnusualName);

    /// <summary>
    /// The kind must be selected. Moneyness passes outright when both moneyness keys are selected,
    /// even for a row whose type is neither; otherwise the row's type must be selected. With only
    /// puts and in-the-money selected, an out-of-the-money put is dropped.
    /// </summary>
    private bool MatchesKind(OptionWatchAssistItemModel model)
    {
        var applied = _appliedSelection;
        var passKind = applied.Directions.Contains(model.OptionKindType);
        var passMoney = (applied.Money.Contains(WatchAssistKey.InTheMoneyOption) && applied.Money.Contains(WatchAssistKey.OutOfMoneyOption))
                        || applied.Money.Contains(model.OptionMoneyType);
        return passKind && passMoney;
    }

    /// <summary>
    /// All four bounds come from the last applied config. Trade amount bounds are entered in units
    /// of ten thousand and scaled before comparing.
    /// </summary>
    private bool MatchesRange(OptionWatchAssistItemModel model) =>
        InRange(model.DaysLeft, _config.MinLeftDays, _config.MaxLeftDays)
        && InRange(model.DayTransactionCount, _config.MinTradeVolume, _config.MaxTradeVolume)
        && InRange(model.Position, _config.MinPositionVolume, _config.MaxPositionVolume)
        && InRange(model.DayTransactionAmount, Scale(_config.MinTradeAmount), Scale(_config.MaxTradeAmount));

    /// <summary>
    /// Converts a bound entered in units of ten thousand to the row's unit: 5 becomes 50000. Null
    /// stays null.
    /// </summary>
    private static double? Scale(double? wanValue) => wanValue.HasValue ? wanValue.Value * 10000d : null;

    /// <summary>
    /// Inclusive on both ends; a missing bound is open, and a NaN value always passes.
    /// </summary>
    private static bool InRange(double value, double? min, double? max)
    {
        if (double.IsNaN(value)) return true;
        if (min.HasValue && value < min.Value) return false;
        if (max.HasValue && value > max.Value) return false;
        return true;
    }

    /// <summary>
    /// Tab item: Text is shown through DisplayMemberPath, and Value is what the selection callback
    /// switches on.
    /// </summary>
    private sealed record FilterTab<T>(string Text, T Value);
    /// <summary>
    /// Immutable snapshot from the last apply; the row filters read it, so toolbar state that
    /// hasn't been collected can't change filtering.
    /// </summary>
    private sealed record AppliedSelection(
        string ContractName,
        string UnderlyingKey,
        bool IsIndex,
        HashSet<WatchAssistKey> Markets,
        HashSet<WatchAssistKey> Abnormal,
        HashSet<WatchAssistKey> Directions,
        HashSet<WatchAssistKey> Money);
    /// <summary>
    /// Drawer order of the market checkboxes; the index decides grid placement.
    /// </summary>
    private static readonly IReadOnlyList<(string Label, WatchAssistKey Key)> MarketItems =
    [("上期所", WatchAssistKey.SHFE), ("郑商所", WatchAssistKey.ZCEX), ("大商所", WatchAssistKey.DCEX),
     ("上能源", WatchAssistKey.UCFS), ("广期所", WatchAssistKey.GZFE), ("中金所", WatchAssistKey.CFFE)];
    /// <summary>
    /// Abnormal types shown as toolbar toggles and also seeded as hidden checkboxes.
    /// </summary>
    private static readonly IReadOnlyList<(string Label, WatchAssistKey Key)> AbnormalItems =
    [("大单买入", WatchAssistKey.BigBuy), ("大单卖出", WatchAssistKey.BigSell),
     ("猛烈打压", WatchAssistKey.FastFall), ("急速拉升", WatchAssistKey.FastRise)];
    /// <summary>
    /// Keys for the direction store; the direction tab bar writes the same two keys.
    /// </summary>
    private static readonly IReadOnlyList<(string Label, WatchAssistKey Key)> DirectionItems =
    [("认购期权", WatchAssistKey.CallOption), ("认沽期权", WatchAssistKey.PutOption)];
    /// <summary>
    /// Keys for the moneyness store; the moneyness tab bar writes the same two keys.
    /// </summary>
    private static readonly IReadOnlyList<(string Label, WatchAssistKey Key)> MoneyItems =
    [("实值期权", WatchAssistKey.InTheMoneyOption), ("虚值期权", WatchAssistKey.OutOfMoneyOption)];
    /// <summary>
    /// Variety codes treated as index contracts, compared ignoring case; they switch contract
    /// matching to name prefixes.
    /// </summary>
    private static readonly HashSet<string> IndexFuturesVarieties = new(StringComparer.OrdinalIgnoreCase) { "IF", "IH", "IM" };

}

/*
 * Builds a fixed-width, 320-unit side drawer for browsing, searching, toggling and reordering
 * chart indicators, and holds the state that drives it. The constructor assembles the visual tree
 * from the outside in: a bordered host, a root grid with header, content slot and footer, then the
 * drawer content with profile tab bar, search toolbar and sections card. The sections card holds a
 * navigation host and a clipped viewport, and the viewport stacks a sticky section header, a
 * scroll viewer around the sections host, and a virtualized list box. Computed mode properties
 * combine the chart profile kind, the presentation mode, the selected tabs and the search text to
 * decide what is shown and whether reordering is allowed. Construction ends by calling
 * UpdateSearchChrome and then RequestRefreshSections.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalvaRia.UI;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Avalonia.Media.Immutable;
using SkiaSharp;
using Avalonia.Rendering;
using Avalonia.Controls.Embedding;
using Avalonia.Rendering.Composition;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Input.Raw;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using Avalonia.Controls.Mixins;
using Avalonia.Styling;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Metadata;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Model.Indicator;
using static GalvaRia.UI.Themes;

namespace GalvaRia.Widgets.Chart
{
    public partial class IndicatorSelectorDrawer : Grid
    {
        /// <summary>
        /// The drawer's Width, MinWidth and MaxWidth are all set to this value, and
        /// PreferredHostWidth exposes it, so the drawer never grows or shrinks from 320.
        /// </summary>
        private const double PreferredHostWidthValue = 320;
        private const double SearchBoxHeight = 32;
        private const double SectionHeaderHeight = 24;
        private const double IndicatorLibraryTabHeight = 32;
        private const double IndicatorLibraryTabRadius = 4;
        private const double IndicatorItemHeight = 32;
        private const double SectionEmptyStateHeight = 160;
        private const double FooterButtonHeight = 44;
        private const double SearchBorderThickness = 0.5;
        private const double SearchLeadingPadding = 10.5;
        private const double SearchVerticalPadding = 4.5;
        private const double SearchTrailingPadding = 8.5;
        private const double IndicatorItemHorizontalPadding = 8;
        private const double IndicatorItemInnerGap = 6;
        private const double ActionButtonHostSize = 20;
        private const double IndicatorActionButtonHostSize = 20;
        private const double IndicatorActionDividerWidth = 1;
        private const double IndicatorActionDividerHeight = 10;
        private const int IndicatorToolTipShowDelayMilliseconds = 400;
        private const double ActionIconSize = 16;
        private const double SectionToggleIconSize = 16;
        private const double IndicatorCheckboxHostSize = 16;
        private const double IndicatorCheckboxGlyphSize = 10;
        private const double IndicatorCheckboxStrokeSize = 12;
        private const double HeaderInset = 4;
        private const double TitleInnerHorizontalPadding = 1;
        private const double TitleInnerVerticalPadding = 2;
        private const double FooterInset = 4;
        private const double FooterButtonHorizontalPadding = 28;
        private const double NameOverflowTolerance = 0.5;
        private const double FavoriteDragStartThreshold = 6;
        private const double FavoriteDragGhostOpacity = 0.9;
        private const double IndicatorSelectableOpacity = 1;
        private const double IndicatorUnavailableOpacity = 0.62;
        private const double FavoriteDragPlaceholderOpacity = 0;
        private const string SearchInputTextBoxClass = "indicator-selector-search-input";
        /// <summary>
        /// User-facing Chinese text for error messages, dialog titles and messages, empty states,
        /// primary tab titles, library tab titles, source filter titles and the default category
        /// name.
        /// </summary>
        private const string WorkspaceUnavailableMessage = "指标工作区不可用";
        private const string IndicatorCatalogItemUnavailableMessage = "当前图表不支持该指标";
        private const string IndicatorDraftUnavailableMessage = "指标测试未通过";
        private const string CloudIndicatorLoadFailedMessage = "云端指标加载失败";
        private const string FavoriteSaveFailedMessage = "收藏保存失败";
        private const string SortSaveFailedMessage = "排序保存失败";
        private const string IndicatorDeleteFailedMessage = "指标删除失败";
        private const string IndicatorUninstallFailedMessage = "指标卸载失败";
        private const string IndicatorDeleteTitle = "删除指标";
        private const string IndicatorDeleteNoticeMessage = "当前指标包含监控中的预警条件，删除指标后，预警将同步删除。";
        private const string IndicatorUninstallTitle = "确认卸载指标？";
        private const string IndicatorUninstallMessage = "卸载后，指标将从列表中移除。";
        private const string EmptyIndicatorSelectionMessage = "暂无当前类型指标";
        private const string EmptyIndicatorSearchMessage = "暂无搜索结果";
        private const string PrimaryFavoriteTabTitle = "收藏";
        private const string PrimaryIndicatorTabTitle = "指标";
        private const string TrendIndicatorLibraryTabTitle = "分时指标库";
        private const string CandleIndicatorLibraryTabTitle = "K线指标库";
        private const string AllIndicatorSourceTitle = "全部";
        private const string CustomIndicatorSourceTitle = "自编";
        private const string SystemIndicatorSourceTitle = "系统";
        private const string SquareIndicatorSourceTitle = "广场";
        private const string DefaultIndicatorCategory = "默认分组";

        private readonly TextBox _searchBox;
        private readonly FxOverflowTabBar _profileTabBar;
        private readonly FxBorder _searchShell;
        private readonly Control _clearSearchButton;
        private readonly Grid _sectionsNavigationHost;
        private readonly Grid _sectionsShell;
        private readonly Grid _sectionsHost;
        private readonly Grid _sectionsViewport;
        private readonly FxBorder _stickySectionHeaderHost;
        private readonly Grid _drawerContent;
        private readonly FxBorder _contentSlot;
        private readonly FxCanvas _favoriteDragOverlay;
        private readonly FxBorder _sectionsCard;
        private readonly Control _sectionsRootContent;
        private readonly GalvaRiaEmptyStatePanel _emptyStateContent;
        private readonly Control _footer;
        /// <summary>
        /// Unlike the neighbouring hosts this field is not readonly; the constructor sets it to the
        /// FxScrollViewer that wraps _sectionsHost.
        /// </summary>
        private ScrollViewer _sectionsScrollViewer;
        private readonly FxListBox _virtualizedSectionsListBox;
        /// <summary>
        /// Both start as empty arrays rather than null, so code reading them before the first
        /// refresh sees zero entries.
        /// </summary>
        private IReadOnlyList<IndicatorListEntry> _virtualizedListEntries = Array.Empty<IndicatorListEntry>();
        private IReadOnlyList<IndicatorVirtualizedSectionAnchor> _virtualizedSectionAnchors = Array.Empty<IndicatorVirtualizedSectionAnchor>();
        private readonly List<IndicatorSectionHeaderAnchor> _sectionHeaderAnchors = new List<IndicatorSectionHeaderAnchor>();
        private string? _stickySectionGroupKey;
        private double _virtualizedListOffsetY;
        private bool _stickySectionHeaderUpdateScheduled;
        private bool _sectionsViewportHandlersAttached;
        /// <summary>
        /// Sums the 24-unit section header height and the theme's GapMd; the sticky header host
        /// takes this as its fixed Height.
        /// </summary>
        private static double StickySectionHeaderHeight => SectionHeaderHeight + Doubles.GapMd;

        /// <summary>
        /// Indicator ids are compared with ordinal, case-sensitive matching in every id-keyed set
        /// and dictionary here, so "ma" and "MA" are different ids.
        /// </summary>
        private readonly HashSet<string> _activeIndicatorIds = new HashSet<string>(StringComparer.Ordinal);
        private IReadOnlyList<string> _persistedActiveIndicatorIdsForLibrary = Array.Empty<string>();
        private readonly HashSet<string> _pendingCloudIndicatorIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The list keeps id order and the set gives fast membership tests for the same ids;
        /// changing one without the other makes them disagree.
        /// </summary>
        private readonly List<string> _availableIndicatorIds = new List<string>();
        private readonly HashSet<string> _availableIndicatorIdSet = new HashSet<string>(StringComparer.Ordinal);
        private ChartIndicatorProfileKind _chartProfileKind = ChartIndicatorProfileKind.Trend;
        /// <summary>
        /// Starts at Security.BadSecurity rather than null, so the field always holds a Security
        /// value.
        /// </summary>
        private Security _currentSecurity = Security.BadSecurity;
        private readonly Dictionary<string, IndicatorItemVisualState> _itemVisualsByIndicatorId =
            new Dictionary<string, IndicatorItemVisualState>(StringComparer.Ordinal);
        /// <summary>
        /// When the caller passes no predicate, the constructor stores one that returns true for
        /// every id and model.
        /// </summary>
        private readonly Func<string, IndicatorModel, bool> _canOpenSettings;
        private readonly Dictionary<string, IndicatorCatalogItem> _catalogItemsById =
            new Dictionary<string, IndicatorCatalogItem>(StringComparer.Ordinal);
        private IReadOnlyDictionary<string, IReadOnlyList<string>> _systemCatalogGroups =
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Same pairing as the available ids: ordered list plus ordinal set.
        /// </summary>
        private readonly List<string> _shortcutIndicatorIds = new List<string>();
        private readonly HashSet<string> _shortcutIndicatorIdSet = new HashSet<string>(StringComparer.Ordinal);
        private IndicatorCatalogSnapshot? _catalogSnapshot;
        private readonly List<string> _mainIndicatorOrderIds = new List<string>();
        private readonly List<string> _viceIndicatorOrderIds = new List<string>();
        /// <summary>
        /// Keyed by control reference, so each row control maps to exactly one indicator id.
        /// </summary>
        private readonly Dictionary<Control, string> _indicatorIdsByRow = new Dictionary<Control, string>();
        private readonly HashSet<string> _loggedSelectorDiagnosticKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the panel that hosts a group's rows, giving that panel's group key.
        /// </summary>
        private readonly Dictionary<Panel, string> _reorderGroupKeys = new Dictionary<Panel, string>();
        private readonly Dictionary<Panel, Control> _customGroupEmptyStates = new Dictionary<Panel, Control>();
        private readonly Dictionary<string, bool> _indicatorGroupExpandedStates =
            new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly IndicatorSelectorPresentationMode _presentationMode;
        private string _editorSelectedIndicatorId = string.Empty;
        private IIndicatorCatalogService? _catalogService;
        private bool _isCatalogSubscribed;
        private bool _catalogRefreshScheduled;
        /// <summary>
        /// The version counter sits beside the scheduled flag and is kept per kind of scheduled
        /// work; sections refresh has its own pair below.
        /// </summary>
        private int _catalogRefreshScheduleVersion;
        private bool _isAttachedToVisualTree;
        private bool _isVirtualizedListActive;
        private bool _refreshSectionsScheduled;
        private int _refreshSectionsScheduleVersion;
        private bool _isResettingSearchState;
        private string? _hoveredIndicatorId;
        private bool _suppressNextItemTap;
        private bool _isFavoriteDragInProgress;
        /// <summary>
        /// Favorite drag state lives in nullable fields; the start point, row, hosts, id, item,
        /// main flag, group key, pointer and ghost are separate fields that describe one drag.
        /// </summary>
        private Point? _favoriteDragStartPoint;
        private FxBorder? _favoriteDraggingRow;
        private Panel? _favoriteDragItemsHost;
        private Panel? _favoriteDragRootHost;
        private string? _favoriteDraggingIndicatorId;
        private IndicatorSelectorItemState? _favoriteDraggingItem;
        private bool? _favoriteDraggingIsMain;
        private string? _favoriteDraggingGroupKey;
        private IPointer? _favoriteDragPointer;
        private FxBorder? _favoriteDragGhost;
        private Point _favoriteDragPointerOffset;
        private bool _isMainExpanded = true;
        private bool _isViceExpanded = true;
        private IndicatorLibraryPrimaryTab _selectedPrimaryTab;
        private IndicatorLibrarySourceFilter _selectedFavoriteSource;
        /// <summary>
        /// Indicator source starts at Custom, while the primary tab and the favorite source filter
        /// start at their enum default values.
        /// </summary>
        private IndicatorCatalogSource _selectedIndicatorSource = IndicatorCatalogSource.Custom;

        /// <summary>
        /// Carries the indicator id and a bool.
        /// </summary>
        public event Action<string, bool>? IndicatorToggled;
        public event Action<string>? IndicatorSelected;
        /// <summary>
        /// Carries two id lists, matching the separate main and vice order lists kept above.
        /// </summary>
        public event Action<IReadOnlyList<string>, IReadOnlyList<string>>? IndicatorOrderChanged;
        public event Action<string>? IndicatorSettingsRequested;
        public event Action? CloseRequested;
        public event Action<ChartIndicatorProfileKind>? ChartProfileRequested;
        public double PreferredHostWidth => PreferredHostWidthValue;

        /// <summary>
        /// Candle profile counts as the K-line catalog and Trend profile as the trend catalog; any
        /// other profile kind makes both false.
        /// </summary>
        private bool IsKlineCatalogMode => _chartProfileKind == ChartIndicatorProfileKind.Candle;
        private bool IsTrendCatalogMode => _chartProfileKind == ChartIndicatorProfileKind.Trend;
        private bool IsEditorPickerMode => _presentationMode == IndicatorSelectorPresentationMode.EditorPicker;
        /// <summary>
        /// Library navigation is on for a Candle profile or for the editor picker regardless of
        /// profile; for example a Trend profile in ChartLibrary mode gives false.
        /// </summary>
        private bool IsLibraryNavigationMode => IsKlineCatalogMode || IsEditorPickerMode;
        /// <summary>
        /// Favorite catalog mode needs library navigation plus the Favorite primary tab; a Trend
        /// profile in ChartLibrary mode is never in favorite mode, whatever tab is stored.
        /// </summary>
        private bool IsFavoriteCatalogMode => IsLibraryNavigationMode
            && _selectedPrimaryTab == IndicatorLibraryPrimaryTab.Favorite;
        /// <summary>
        /// Favorite reordering needs all four conditions: not the editor picker, favorite catalog
        /// mode, the All source filter, and a search box that is null, empty or whitespace, so
        /// typing even one letter turns it off while "   " does not.
        /// </summary>
        private bool IsFavoriteReorderEnabled => !IsEditorPickerMode
            && IsFavoriteCatalogMode
            && _selectedFavoriteSource == IndicatorLibrarySourceFilter.All
            && string.IsNullOrWhiteSpace(_searchBox.Text);
        /// <summary>
        /// Trend reordering needs a non-picker drawer with a Trend profile and a blank search; it
        /// does not look at any tab.
        /// </summary>
        private bool IsTrendReorderEnabled => !IsEditorPickerMode
            && IsTrendCatalogMode
            && string.IsNullOrWhiteSpace(_searchBox.Text);
        /// <summary>
        /// Custom catalog mode needs a Candle profile, the Indicator primary tab and the Custom
        /// source; the default source is Custom, so it holds as soon as the Indicator tab is chosen
        /// on a Candle chart.
        /// </summary>
        private bool IsCustomIndicatorCatalogMode => IsKlineCatalogMode
            && _selectedPrimaryTab == IndicatorLibraryPrimaryTab.Indicator
            && _selectedIndicatorSource == IndicatorCatalogSource.Custom;
        /// <summary>
        /// Adds only the blank-search condition; unlike the favorite and trend checks it does not
        /// test for the editor picker.
        /// </summary>
        private bool IsCustomIndicatorReorderEnabled => IsCustomIndicatorCatalogMode
            && string.IsNullOrWhiteSpace(_searchBox.Text);
        /// <summary>
        /// True when any of the three reorder modes holds; for example a Trend profile in
        /// ChartLibrary mode with a blank search is enough.
        /// </summary>
        private bool IsIndicatorReorderEnabled =>
            IsFavoriteReorderEnabled || IsTrendReorderEnabled || IsCustomIndicatorReorderEnabled;
        /// <summary>
        /// The type tag shows only under library navigation with the Indicator primary tab, never
        /// on the Favorite tab.
        /// </summary>
        private bool ShouldShowIndicatorTypeTag => IsLibraryNavigationMode
            && _selectedPrimaryTab == IndicatorLibraryPrimaryTab.Indicator;

#pragma warning disable CS8618 // Field initialized during phased construction
        /// <summary>
        /// The public entry point fixes presentation mode to ChartLibrary and hands the optional
        /// predicate on to the internal constructor.
        /// </summary>
        public IndicatorSelectorDrawer(
            Func<string, IndicatorModel, bool>? canOpenSettings = null)
            : this(canOpenSettings, IndicatorSelectorPresentationMode.ChartLibrary)
        {
        }

        internal IndicatorSelectorDrawer(
            Func<string, IndicatorModel, bool>? canOpenSettings,
            IndicatorSelectorPresentationMode presentationMode)
        {
            // Set first because IsEditorPickerMode reads it below, both for horizontal alignment
            // and for the row layout of the drawer content.
            _presentationMode = presentationMode;
            _canOpenSettings = canOpenSettings ?? ((_, _) => true);
            // Built in every mode, but only added to the drawer content outside editor picker
            // mode.
            _profileTabBar = BuildProfileTabBar();
            Width = PreferredHostWidthValue;
            MinWidth = PreferredHostWidthValue;
            MaxWidth = PreferredHostWidthValue;
            // The editor picker anchors the fixed-width drawer to the left; otherwise it stretches
            // within its parent.
            HorizontalAlignment = IsEditorPickerMode
                ? global::Avalonia.Layout.HorizontalAlignment.Left
                : global::Avalonia.Layout.HorizontalAlignment.Stretch;
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch;
            // The search box must exist before anything reads the reorder properties, since those
            // read _searchBox.Text.
            _searchBox = CreateSearchTextBox();
            _searchBox.TextChanged += OnSearchTextChanged;
            // One handler serves both gaining and losing focus.
            _searchBox.GotFocus += OnSearchFocusChanged;
            _searchBox.LostFocus += OnSearchFocusChanged;
            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
            InstallSearchInputStyles();
            _searchShell = BuildSearchShell();
            _clearSearchButton = BuildClearSearchButton();
            _sectionsNavigationHost = new Grid
            {
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
            };
            // A single star row that both the section content and the drag overlay share.
            _sectionsHost = new Grid
            {
                RowDefinitions = new RowDefinitions("*"),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch
            };
            // Move, release and capture-lost handlers sit on the sections host, so pointer events
            // bubbling up from rows inside it reach them.
            _sectionsHost.PointerMoved += OnCustomGroupsHostPointerMoved;
            _sectionsHost.PointerReleased += OnCustomGroupsHostPointerReleased;
            _sectionsHost.PointerCaptureLost += OnCustomGroupsHostPointerCaptureLost;
            // The overlay draws above the rows at ZIndex 100 but is not hit-testable, so pointer
            // input falls through to the rows beneath it.
            _favoriteDragOverlay = new FxCanvas
            {
                IsHitTestVisible = false,
                ZIndex = 100,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch
            };
            _favoriteDragOverlay.SetBackgroundKey("Brush.Transparent");
            Grid.SetRow(_favoriteDragOverlay, 0);
            _sectionsHost.Children.Add(_favoriteDragOverlay);
            // ClipToBounds keeps the sticky header and the scrolled content from drawing outside
            // the viewport.
            _sectionsViewport = new Grid
            {
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                ClipToBounds = true
            };
            _sectionsViewport.SetMarginMetrics(
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginNone);
            // Starts hidden and not hit-testable; ZIndex 10 keeps it above the scroll viewer and
            // list box, which are added to the viewport after it.
            _stickySectionHeaderHost = new FxBorder
            {
                Height = StickySectionHeaderHeight,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                IsVisible = false,
                IsHitTestVisible = false,
                ZIndex = 10
            };
            _stickySectionHeaderHost.SetBackgroundKey("Brush.SurfaceTertiary");
            _sectionsViewport.Children.Add(_stickySectionHeaderHost);
            // The Auto row sizes to the navigation host and the star row gives the viewport the
            // rest of the height.
            _sectionsShell = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
            };
            _sectionsShell.SetRowSpacingMetric(ComponentMetricKeys.GapMd);
            Grid.SetRow(_sectionsNavigationHost, 0);
            _sectionsShell.Children.Add(_sectionsNavigationHost);
            _sectionsCard = new FxBorder
            {
                Child = _sectionsShell
            };
            _sectionsCard.SetBackgroundKey("Brush.SurfaceQuinary");
            _sectionsCard.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            _sectionsCard.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingLg);
            // Built here but not added to any panel in this constructor.
            _emptyStateContent = BuildEmptyState();
            _sectionsCard.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch;
            var searchToolbar = BuildSearchToolbar();
            // The root content refers to the same grid object as _sectionsHost.
            _sectionsRootContent = _sectionsHost;
            // Horizontal scrolling is disabled so the content width follows the viewport; vertical
            // scrollbars appear only when needed.
            var sectionsScrollViewer = new FxScrollViewer
            {
                Content = _sectionsHost,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
            };
            sectionsScrollViewer.SetBackgroundKey("Brush.Transparent");
            _sectionsScrollViewer = sectionsScrollViewer;
            _sectionsViewport.Children.Add(sectionsScrollViewer);
            // Added to the same viewport cell as the scroll viewer, so the two overlap.
            _virtualizedSectionsListBox = BuildVirtualizedSectionsListBox();
            _sectionsViewport.Children.Add(_virtualizedSectionsListBox);
            Grid.SetRow(_sectionsViewport, 1);
            _sectionsShell.Children.Add(_sectionsViewport);
            // The editor picker has two rows, search toolbar then sections card; other modes add
            // the profile tab bar as a first row, giving three.
            _drawerContent = new Grid
            {
                RowDefinitions = IsEditorPickerMode
                    ? new RowDefinitions("Auto,*")
                    : new RowDefinitions("Auto,Auto,*"),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
            };
            _drawerContent.SetRowSpacingMetric(ComponentMetricKeys.GapMd);
            if (IsEditorPickerMode)
            {
                Grid.SetRow(searchToolbar, 0);
                Grid.SetRow(_sectionsCard, 1);
            }
            else
            {
                Grid.SetRow(_profileTabBar, 0);
                _drawerContent.Children.Add(_profileTabBar);
                Grid.SetRow(searchToolbar, 1);
                Grid.SetRow(_sectionsCard, 2);
            }
            // The search toolbar and sections card are added in both modes; only their row indices
            // differ.
            _drawerContent.Children.Add(searchToolbar);
            _drawerContent.Children.Add(_sectionsCard);
            _contentSlot = new FxBorder
            {
                Child = _drawerContent,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch
            };
            _contentSlot.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm);
            // Header and footer size to their content and the content slot takes the remaining
            // height between them.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto")
            };
            root.SetRowSpacingMetric(ComponentMetricKeys.GapSm);
            var header = BuildHeader();
            _footer = BuildFooter();
            Grid.SetRow(header, 0);
            root.Children.Add(header);
            Grid.SetRow(_contentSlot, 1);
            root.Children.Add(_contentSlot);
            Grid.SetRow(_footer, 2);
            root.Children.Add(_footer);
            // Only the left edge has a 1-unit border, and CornerRadius(12, 0, 0, 12) rounds just
            // the top-left and bottom-left corners, reusing the 12-unit checkbox stroke size as
            // the radius.
            var host = new FxBorder
            {
                Child = root,
                BorderThickness = new Thickness(
                    1,
                    0,
                    0,
                    0),
                CornerRadius = new CornerRadius(
                    IndicatorCheckboxStrokeSize,
                    0,
                    0,
                    IndicatorCheckboxStrokeSize)
            };
            host.SetBackgroundKey("Brush.SurfaceTertiary");
            host.SetBorderBrushKey("Brush.Border04");
            host.SetPaddingMetrics(
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingLg);
            // Shadow colour key and large-shadow offset and blur metrics, with the last two
            // arguments set to zero.
            host.SetShadowMetrics(
                "ShadowLgColor",
                ComponentMetricKeys.ShadowLgOffsetY,
                ComponentMetricKeys.ShadowLgBlur,
                0,
                0);
            // The bordered host is added as this grid's child, so all drawer content sits inside
            // it.
            Children.Add(host);
            // Runs after every control exists, so the search chrome and the section refresh can
            // read the finished tree.
            UpdateSearchChrome();
            RequestRefreshSections();
        }
#pragma warning restore CS8618
    }
}

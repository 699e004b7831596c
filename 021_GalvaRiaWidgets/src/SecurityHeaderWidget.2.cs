/*
 * Shows the header for one selected security: code and name with mark and note badges, latest
 * price, change amount and percentage with a direction arrow, market and type tags, a grid of up
 * to 15 detail cells, and an expand strip below that grid. A SecurityHeaderController sends
 * snapshots through SnapshotChanged. Each snapshot is stored and pushed into the controls by
 * RefreshView, which falls back to an empty state when the snapshot's security is null or bad. The
 * measured size picks a SecurityHeaderLayoutStyle, which drives typography, tag visibility and the
 * layout of the detail grid and its viewport. The hosting panel can take over code and name as a
 * title overlay, which removes the widget's own identity row. Watch-list, quote-mark, note and
 * cloud-warn services feed the star toggle, badges and alert button, and expansion is negotiated
 * with the host through height-request events answered in ApplyHeightRequestResult.
 */
using System.Globalization;
using GalvaRia.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Business.QuoteMark;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.ServiceBase.Security;
using GalvaRia.Widgets.Header;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.Widgets.FutureSecurityList;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// The panel-host interfaces let the hosting panel read the title, title overlay, top-right
    /// overlay and minimum height. They also let it listen for expand and restore height requests,
    /// answer them through ApplyHeightRequestResult, and signal when an interactive resize starts
    /// and ends.
    /// </summary>
    public sealed class SecurityHeaderWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IDiyPanelTitleProvider, IDiyPanelTitleOverlayProvider, IDiyPanelMenuContributor, IDiyPanelHeightRequestProvider, IDiyPanelMinimumSizeProvider, IInteractiveResizeAware, IDiyPanelLiveResizeMeasureProvider
    {
        /// <summary>
        /// Subscription to RiseTypeChangedEvent on the shared event bus. It is created in
        /// WireEvents and disposed first in Dispose.
        /// </summary>
        private System.IDisposable? _riseTypeSubscription;
        /// <summary>
        /// ResolveRiseDirectionIconKey matches this key and FallIconColorKey exactly against the
        /// percentage brush key. Any other key, such as a neutral colour, gets no arrow.
        /// </summary>
        private const string RiseIconColorKey = "Brush.DataRise";
        private const string FallIconColorKey = "Brush.DataFall";
        private const int DetailColumnCount = 3;
        private const int DetailRowCount = 5;
        /// <summary>
        /// Number of detail cells, fixed for the widget's lifetime. UpdateDetailItems ignores
        /// snapshot items past this count and fills any shortfall with "--" placeholders.
        /// </summary>
        private const int DetailItemCount = 15;
        /// <summary>
        /// Height assumed for one detail row when estimating the full grid height.
        /// ResolveDetailRowCount also divides it by the column count, so 3 columns give ceiling(15
        /// / 3) = 5 rows.
        /// </summary>
        private const double DetailItemHeight = 15;
        /// <summary>
        /// Used only by ResolveRequiredExpandedContentHeight. The live grid takes its row spacing
        /// from the layout style instead.
        /// </summary>
        private const double DetailDefaultRowSpacing = 6;
        private const double DetailDefaultColumnSpacing = 12;
        private const double RiseDirectionIconLift = 1;
        /// <summary>
        /// Both metric keys are evaluated through ThemeMetricExtension each time they are needed,
        /// so spacing and top padding follow the current theme metrics rather than a cached number.
        /// </summary>
        private static readonly string QuoteDetailSpacingMetricKey = ComponentMetricKeys.MarginSm;
        private static readonly string QuoteTopPaddingMetricKey = ComponentMetricKeys.PaddingSm;
        private const double PanelTitleLineHeightPadding = 6;
        private const double QuoteCodeToNameSpacing = 8;
        private const double QuoteLatestToRiseAmountSpacing = 10;
        private const double QuoteRiseAmountToRisePercentageSpacing = 8;
        private const double QuoteRisePercentageToDirectionIconSpacing = 6;
        private const double IdentityBadgeSpacing = 4;
        private const double NumberBadgeSize = 16;
        private const double NoteBadgeHeight = 16;
        private const double NoteBadgeMinWidth = 18;
        private const double NoteBadgeHorizontalPadding = 4;
        private const double CloudWarnBadgeMinWidth = 44;
        private const double CloudWarnBadgeHeight = 14;
        private const double CloudWarnBadgePadding = 2;
        private const double CloudWarnBadgeVerticalPadding = 1;
        private const double CloudWarnBadgeIconSize = 10;
        private const double CloudWarnBadgeIconGap = 2;
        /// <summary>
        /// Passed to the note badge formatter as the limit on how much of a note title the badge
        /// shows.
        /// </summary>
        private const int MaxVisibleNoteTitleLength = 4;
        /// <summary>
        /// Zero padding shared by the detail viewport. ResolveDetailContentPadding returns it for
        /// every style, so the content-height estimates subtract nothing for padding.
        /// </summary>
        private static readonly Thickness DetailContentPaddingTemplate = new Thickness(0);
        /// <summary>
        /// Cursor instances are created once and swapped in ApplyDetailViewportHeight: hand while
        /// the overlay can expand or collapse, arrow otherwise.
        /// </summary>
        private static readonly Cursor ExpandOverlayHandCursor = new Cursor(StandardCursorType.Hand);
        private static readonly Cursor ExpandOverlayArrowCursor = new Cursor(StandardCursorType.Arrow);
        private readonly SecurityHeaderController _controller;
        private readonly IWatchListService _watchListService;
        private readonly IQuoteMarkService? _quoteMarkService;
        private readonly INoteService? _noteService;
        private readonly ICloudWarnService? _cloudWarnService;
        private readonly Border _chrome;
        private readonly Grid _root;
        private readonly Grid _topRow;
        private readonly Grid _bottomRow;
        private readonly Border _detailViewport;
        private readonly ScrollViewer _detailScrollViewer;
        private readonly Grid _detailGrid;
        /// <summary>
        /// Cells are created once in the constructor and only re-parented when the detail grid is
        /// rebuilt, so their content survives layout style changes.
        /// </summary>
        private readonly SecurityHeaderDetailCell[] _detailCells;
        private readonly TextBlock _codeBlock;
        private readonly TextBlock _nameBlock;
        private readonly StackPanel _identityBadgeHost;
        private readonly StackPanel _identityNameHost;
        private readonly StackPanel _panelTitleContent;
        private readonly TextBlock _panelTitleCodeBlock;
        private readonly TextBlock _panelTitleNameBlock;
        private readonly StackPanel _panelTitleBadgeHost;
        private readonly FxButton _identityCloudWarnButton;
        private readonly FxButton _panelTitleCloudWarnButton;
        private readonly FxTag _domesticMarketTag;
        private readonly FxTag _overseasMarketTag;
        private readonly FxTag _marketTag;
        private readonly HeaderTagVisual _delayTag;
        private readonly HeaderTagVisual _mainTag;
        private readonly HeaderTagVisual _arbitrageTag;
        private readonly HeaderTagVisual _commodityIndexTag;
        private readonly HeaderTagVisual _diyArbitrageTag;
        private readonly FxButton _watchListButton;
        private readonly FxToggleButton _watchListHeaderButton;
        private const string WatchListStarActiveBrushKey = "Brush.StatusWarning100";
        private const string WatchListStarInactiveBrushKey = "Brush.IconSecondary";
        private const string DomesticMarketTagText = "CN";
        private const string OverseasMarketTagText = "外盘";
        private const string DomesticMarketTagForegroundBrushKey = "Brush.Purple1";
        private const string DomesticMarketTagBackgroundBrushKey = "Brush.Purple10";
        private const string DomesticMarketTagBorderBrushKey = "Brush.Purple7";
        private const string OverseasMarketTagForegroundBrushKey = "Brush.BrandBlue1";
        private const string OverseasMarketTagBackgroundBrushKey = "Brush.BrandBlue10";
        private const string OverseasMarketTagBorderBrushKey = "Brush.BrandBlue7";
        private const string ExchangeMarketTagForegroundBrushKey = "Brush.Yellow1";
        private const string ExchangeMarketTagBackgroundBrushKey = "Brush.Yellow10";
        private const string ExchangeMarketTagBorderBrushKey = "Brush.Yellow7";
        private const string DelayTagForegroundBrushKey = "Brush.StatusWarning100";
        private const string DelayTagBackgroundBrushKey = "Brush.StatusWarning10";
        private const string DelayTagBorderBrushKey = "Brush.Yellow7";
        private const string MainTagForegroundBrushKey = "Brush.BrandBlue1";
        private const string MainTagBackgroundBrushKey = "Brush.BrandBlue10";
        private const string MainTagBorderBrushKey = "Brush.BrandBlue7";
        private readonly TextBlock _latestBlock;
        private readonly TextBlock _riseAmountBlock;
        private readonly TextBlock _risePercentageBlock;
        private readonly GalvaRiaIcon _riseDirectionIcon;
        private readonly Border _expandOverlay;
        private readonly GalvaRiaIcon _expandArrowIcon;

        private Security _security;
        private SecurityHeaderSnapshot _currentSnapshot;
        private SecurityHeaderLayoutStyle _currentLayoutStyle;
        /// <summary>
        /// Last size accepted by SyncSizeDependentDetailLayout. It stays zero until the first
        /// usable measure, and ApplyDetailViewportHeight and ResolveRequiredExpandedContentHeight
        /// treat zero as "size not known yet".
        /// </summary>
        private Size _lastKnownSize;
        private string _currentPanelTitle;
        /// <summary>
        /// True means the host shows code and name in its own title bar, so the widget drops its
        /// identity row and hands out _panelTitleContent as the overlay.
        /// </summary>
        private bool _isRuntimeTitleDisplayedByHost;
        private bool _isInWatchList;
        /// <summary>
        /// Cached badge inputs. RefreshSecurityNameBadges compares against them to skip rebuilding
        /// badge controls when neither the number mark nor the note text has changed. A value of -1
        /// means no number mark.
        /// </summary>
        private int _currentBadgeNumberMarkIndex;
        private string _currentBadgeNoteText;
        private string _currentBadgeNoteTooltip;
        /// <summary>
        /// Set while a star toggle is in flight. It disables the star button and makes further
        /// clicks return early, so two toggles cannot overlap.
        /// </summary>
        private bool _isWatchListUpdating;
        /// <summary>
        /// Incremented by every membership query. A query whose version is no longer current when
        /// its await returns throws its answer away, so an older, slower reply cannot overwrite a
        /// newer one.
        /// </summary>
        private int _watchListQueryVersion;
        /// <summary>
        /// Last answer from the host: expanded covers Expanded and Maximized, and scrolling is
        /// enabled only for Maximized. Both are cleared once an interactive resize changes the
        /// height.
        /// </summary>
        private bool _isHostExpanded;
        private bool _isDetailScrollEnabled;
        private bool _isDetailOverflowing;
        /// <summary>
        /// Set when a security arrives before the UI reports ready. The next SizeChanged then
        /// restarts the data feed.
        /// </summary>
        private bool _hasPendingSecurityDataFeedActivation;
        /// <summary>
        /// Height at the start of an interactive resize, or null when no resize is in progress.
        /// </summary>
        private double? _interactiveResizeStartHeight;
        /// <summary>
        /// Cache for ResolveWidestDigit. The font size starts at NaN, which never equals any size,
        /// so the first call always measures.
        /// </summary>
        private char _widestDigit;
        private double _widestDigitFontSize;
        private FontWeight _widestDigitWeight;

        public event Action<string>? TitleChanged;
        public event EventHandler<DiyPanelHeightRequestEventArgs>? ExpandHeightRequested;
        public event EventHandler? RestoreHeightRequested;

        /// <summary>
        /// Last title passed to TitleChanged. It is empty until the first UpdatePanelTitle call
        /// with a non-empty title.
        /// </summary>
        public string CurrentTitle => _currentPanelTitle;
        public double MinPanelContentHeight => 40;
        public bool IsPanelTitleOverlayHitTestVisible => true;

        /// <summary>
        /// Hit testing is switched on before returning, so the cloud-warn button and badges inside
        /// the overlay stay clickable. The overlay is null whenever the widget shows its own
        /// identity row.
        /// </summary>
        public Control? GetPanelTitleOverlay()
        {
            _panelTitleContent.IsHitTestVisible = true;
            return _isRuntimeTitleDisplayedByHost ? _panelTitleContent : null;
        }

        public bool IsRuntimeTitleDisplayedByHost
        {
            get => _isRuntimeTitleDisplayedByHost;
            // Flipping this changes the number of root grid rows, so the structure is rebuilt, the
            // style is forced back onto the new controls, and the view is refreshed to fill text,
            // visibility and the panel title.
            set
            {
                if (_isRuntimeTitleDisplayedByHost == value)
                {
                    return;
                }

                _isRuntimeTitleDisplayedByHost = value;
                RebuildLayoutStructure();
                ApplyLayoutStyle(_currentLayoutStyle, force: true);
                RefreshView();
            }
        }

        public Security security
        {
            get => _security;
            // Assigning the same security again does nothing. A new one is handed to the
            // controller, then the watch-list state and cloud-warn state are refreshed, and a data
            // feed restart is requested.
            set
            {
                if (value == _security)
                {
                    return;
                }

                _security = value;
                _controller.Security = value;
                RefreshWatchListHeaderButton();
                // Fire-and-forget. A stale result is discarded through _watchListQueryVersion, and
                // failures are logged inside the method.
                _ = RefreshWatchListMembershipAsync();
                _ = _cloudWarnService?.RefreshSecurityStateAsync(value);
                // Restarts the feed now if the UI is ready, or defers it until the next size
                // change.
                RequestSecurityDataFeedRefresh();
            }
        }

        /// <summary>
        /// The widget's own code and name row is shown only when the host does not display them as
        /// a title.
        /// </summary>
        private bool ShouldShowWidgetIdentityRow => !_isRuntimeTitleDisplayedByHost;

        public SecurityHeaderWidget()
        {
            _controller = new SecurityHeaderController();
            // The watch-list service is required, while the quote-mark, note and cloud-warn
            // services may be absent. Every use of those three is guarded by a null check or a
            // null-conditional call.
            _watchListService = ServiceLocator.GetService<IWatchListService>();
            _quoteMarkService = ServiceLocator.TryGetService<IQuoteMarkService>();
            _noteService = ServiceLocator.TryGetService<INoteService>();
            _cloudWarnService = ServiceLocator.TryGetService<ICloudWarnService>();
            _chrome = new FxBorder();
            _root = new FxGrid();
            _topRow = new FxGrid();
            _bottomRow = new FxGrid();
            _detailViewport = new FxBorder();
            _detailScrollViewer = new FxScrollViewer();
            _detailGrid = new FxGrid();
            // All detail cells are allocated up front and reused. They are not recreated per
            // snapshot.
            _detailCells = CreateDetailCells();
            _codeBlock = CreateTextBlock();
            _nameBlock = CreateTextBlock();
            _identityBadgeHost = CreateBadgeHost();
            // Holds the name block, note and number badges, and the cloud-warn button on one line.
            // ClipToBounds cuts off whatever does not fit instead of letting it overlap.
            _identityNameHost = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = IdentityBadgeSpacing,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                ClipToBounds = true
            };
            _panelTitleContent = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = true
            };
            _panelTitleCodeBlock = CreatePanelTitleTextBlock();
            _panelTitleNameBlock = CreatePanelTitleTextBlock();
            _panelTitleBadgeHost = CreateBadgeHost();
            // Two separate cloud-warn buttons are needed because one sits in the identity row and
            // the other in the host title overlay. ApplyCloudWarnVisualState keeps both in the
            // same state.
            _identityCloudWarnButton = CreateCloudWarnButton();
            _panelTitleCloudWarnButton = CreateCloudWarnButton();
            _domesticMarketTag = HeaderTagVisual.CreateTag(DomesticMarketTagForegroundBrushKey, DomesticMarketTagBackgroundBrushKey, DomesticMarketTagBorderBrushKey);
            _overseasMarketTag = HeaderTagVisual.CreateTag(OverseasMarketTagForegroundBrushKey, OverseasMarketTagBackgroundBrushKey, OverseasMarketTagBorderBrushKey);
            _marketTag = HeaderTagVisual.CreateTag(ExchangeMarketTagForegroundBrushKey, ExchangeMarketTagBackgroundBrushKey, ExchangeMarketTagBorderBrushKey);
            _delayTag = HeaderTagVisual.Create("延时", DelayTagForegroundBrushKey, DelayTagBackgroundBrushKey, DelayTagBorderBrushKey);
            _mainTag = HeaderTagVisual.Create("主", MainTagForegroundBrushKey, MainTagBackgroundBrushKey, MainTagBorderBrushKey);
            _arbitrageTag = HeaderTagVisual.Create("套利", "Brush.StatusInfo100");
            _commodityIndexTag = HeaderTagVisual.Create("商品指数", "Brush.StatusInfo100");
            _diyArbitrageTag = HeaderTagVisual.Create("自定义套利", "Brush.StatusInfo100");
            _watchListButton = new FxButton
            {
                Content = "自选",
                IsVisible = false
            };
            // Star toggle returned to the host as the top-right overlay. It stays hidden until
            // RefreshWatchListHeaderButton finds an effective watch-list type for the security.
            _watchListHeaderButton = new FxToggleButton
            {
                Variant = FxToggleButtonVariant.Star,
                IconKey = FigmaIconKeys.CommonStar24,
                IconFillColorKey = WatchListStarInactiveBrushKey,
                ActiveIconFillColorKey = WatchListStarActiveBrushKey,
                Width = 26,
                MinWidth = 26,
                Height = 24,
                MinHeight = 24,
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                IsVisible = false
            };
            _latestBlock = CreateNumberTextBlock();
            _riseAmountBlock = CreateNumberTextBlock();
            _risePercentageBlock = CreateNumberTextBlock();
            _riseDirectionIcon = new GalvaRiaIcon(FigmaIconKeys.FillArrowUp24, "Brush.TextSecondary", "Brush.TextSecondary")
            {
                SizePattern = IconSizePattern.Middle,
                IsVisible = false,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // Strip below the details holding the expand arrow. It stays hidden until
            // RefreshDynamicVisibility shows it with the detail viewport.
            _expandOverlay = new FxBorder { IsVisible = false };
            _expandArrowIcon = new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, WatchListStarInactiveBrushKey, "Brush.IconActive")
            {
                SizePattern = IconSizePattern.XSmall,
                IsVisible = false,
                IsHitTestVisible = false
            };

            _security = Security.BadSecurity;
            _currentSnapshot = SecurityHeaderSnapshot.Empty;
            _currentLayoutStyle = SecurityHeaderLayoutStyle.Standard;
            _currentPanelTitle = string.Empty;
            // Set before BuildLayout, so the first layout is built without the identity row.
            _isRuntimeTitleDisplayedByHost = true;
            _currentBadgeNumberMarkIndex = -1;
            _currentBadgeNoteText = string.Empty;
            _currentBadgeNoteTooltip = string.Empty;
            _widestDigit = '0';
            _widestDigitFontSize = double.NaN;
            _widestDigitWeight = FontWeight.Normal;

            // Order matters: controls must be configured and placed before handlers are attached,
            // and the style is forced before the first RefreshView so fonts and tag sizes are in
            // place when text is set.
            BuildLayout();
            WireEvents();
            ApplyLayoutStyle(SecurityHeaderLayoutStyle.Standard, force: true);
            // The callback reapplies style, title typography and view. Font sizes and brushes here
            // are copied from Themes values rather than bound, so they would not otherwise follow
            // a theme change.
            this.BindThemeTokens(() =>
            {
                ApplyLayoutStyle(_currentLayoutStyle, force: true);
                ApplyPanelTitleTypography();
                RefreshView();
            });
            RefreshView();
        }

        /// <summary>
        /// async void, so the whole body is wrapped in try/catch: a failure from the controller's
        /// start is logged instead of escaping to the dispatcher.
        /// </summary>
        public override async void StartDataFeed()
        {
            try
            {
                // Any pending deferred activation is cleared here, because starting the feed by
                // any route satisfies it.
                _hasPendingSecurityDataFeedActivation = false;
                await _controller.StartAsync();
            }
            catch (Exception ex)
            {
                Logging.LogHelper.Quote.LogError($"[SecurityHeaderWidget] StartDataFeed failed: {ex}");
            }
        }

        public override void StopDataFeed()
        {
            _controller.Stop();
        }

        /// <summary>
        /// Size changes never restart the feed here. The only size-driven start is the deferred
        /// activation in Widget_SizeChanged.
        /// </summary>
        protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
        {
            return false;
        }

        public override void Widget_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            base.Widget_SizeChanged(sender, e);
            // Completes a feed restart that RequestSecurityDataFeedRefresh postponed because the
            // UI was not ready when the security arrived.
            TryActivatePendingSecurityDataFeed();
        }

        public override void MarketInitial(string market)
        {
            // Only a market initialisation that IsMatchedMarketInitial accepts triggers a restart.
            // Others are ignored.
            if (IsMatchedMarketInitial(market))
            {
                RestartDataFeed();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Runs before the base measure, so a style switch caused by the new size changes fonts
            // and grid structure within the same measure pass.
            SyncSizeDependentDetailLayout(availableSize);
            return base.MeasureOverride(availableSize);
        }

        public override void Dispose()
        {
            // Unhooks exactly what WireEvents attached, in the same grouping, so neither the
            // services nor the event bus keep the widget alive. The controller is disposed last,
            // before the base class.
            _riseTypeSubscription?.Dispose();
            _controller.SnapshotChanged -= OnSnapshotChanged;
            _watchListService.WatchListChanged -= OnWatchListChanged;
            if (_quoteMarkService != null)
            {
                _quoteMarkService.QuoteMarkChanged -= OnQuoteMarkChanged;
                _quoteMarkService.QuoteMarksReloaded -= OnQuoteMarksReloaded;
            }
            if (_noteService != null)
            {
                _noteService.NoteChanged -= OnNoteChanged;
            }
            if (_cloudWarnService != null)
            {
                _cloudWarnService.SecurityCloudWarnDisplayStateChanged -= OnCloudWarnDisplayStateChanged;
            }
            _watchListButton.Click -= OnWatchListButtonClick;
            _watchListHeaderButton.Click -= OnWatchListHeaderButtonClick;
            _identityCloudWarnButton.Click -= OnCloudWarnButtonClick;
            _panelTitleCloudWarnButton.Click -= OnCloudWarnButtonClick;
            _latestBlock.PointerPressed -= OnLatestBlockPointerPressed;
            _expandOverlay.PointerPressed -= OnExpandOverlayPointerPressed;
            _controller.Dispose();
            base.Dispose();
        }

        private void RequestSecurityDataFeedRefresh()
        {
            // A null or bad security never starts a feed and cancels any pending activation.
            // Example: clearing the selection before the first layout leaves nothing to start
            // later.
            if (Security.IsNullOrBad(_security))
            {
                _hasPendingSecurityDataFeedActivation = false;
                return;
            }

            if (IsUIStatusReady())
            {
                _hasPendingSecurityDataFeedActivation = false;
                RestartDataFeed();
                return;
            }

            // Not ready yet: remember the request, and TryActivatePendingSecurityDataFeed restarts
            // the feed on the next size change.
            _hasPendingSecurityDataFeedActivation = true;
        }

        private void TryActivatePendingSecurityDataFeed()
        {
            // Does nothing unless a request is pending and the UI is now ready. The flag is
            // cleared before restarting, so the restart happens once per request.
            if (!_hasPendingSecurityDataFeedActivation || !IsUIStatusReady())
            {
                return;
            }

            _hasPendingSecurityDataFeedActivation = false;
            RestartDataFeed();
        }

        private void BuildLayout()
        {
            // Transparent, borderless chrome that clips, so content larger than the widget during
            // resizes does not paint outside it.
            _chrome.BorderThickness = new Thickness(0);
            _chrome.ClipToBounds = true;
            _chrome.Background = Brushes.Transparent;
            _chrome.SetBorderBrushKey("Brush.Border12");

            // Single star column: every row spans the full width.
            _root.ColumnDefinitions = new ColumnDefinitions("*");
            _topRow.ClipToBounds = true;
            ConfigureIdentityText();
            ConfigurePanelTitleText();
            ConfigureMarketTag();
            ConfigureActionButton();
            ConfigureQuoteText();
            ConfigureDetailSection();
            // Places everything in the root grid. This has to come after the Configure calls,
            // because those fill the identity and title hosts that get placed.
            RebuildLayoutStructure();

            // The chrome wraps the root grid and becomes the widget content. Later structure
            // rebuilds only change the root grid's children.
            _chrome.Child = _root;
            Content = _chrome;
        }

        private void WireEvents()
        {
            _controller.SnapshotChanged += OnSnapshotChanged;
            // Rise type changes do not arrive as a new snapshot, so the controller rebuilds one
            // from cached data and it flows back through OnSnapshotChanged.
            _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
            _watchListService.WatchListChanged += OnWatchListChanged;
            if (_quoteMarkService != null)
            {
                _quoteMarkService.QuoteMarkChanged += OnQuoteMarkChanged;
                _quoteMarkService.QuoteMarksReloaded += OnQuoteMarksReloaded;
            }
            if (_noteService != null)
            {
                _noteService.NoteChanged += OnNoteChanged;
            }
            if (_cloudWarnService != null)
            {
                _cloudWarnService.SecurityCloudWarnDisplayStateChanged += OnCloudWarnDisplayStateChanged;
            }
            _watchListButton.Click += OnWatchListButtonClick;
            _watchListHeaderButton.Click += OnWatchListHeaderButtonClick;
            _identityCloudWarnButton.Click += OnCloudWarnButtonClick;
            _panelTitleCloudWarnButton.Click += OnCloudWarnButtonClick;
            _latestBlock.PointerPressed += OnLatestBlockPointerPressed;
            _expandOverlay.PointerPressed += OnExpandOverlayPointerPressed;
        }

        private void ConfigureIdentityText()
        {
            _codeBlock.FontWeight = FontWeight.SemiBold;
            _codeBlock.SetForegroundKey("Brush.TextPrimary");
            _codeBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            _codeBlock.VerticalAlignment = VerticalAlignment.Center;

            _nameBlock.FontWeight = FontWeight.Medium;
            _nameBlock.SetForegroundKey("Brush.SecurityName");
            _nameBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            _nameBlock.VerticalAlignment = VerticalAlignment.Center;
            // Guarded on an empty host so a repeated call does not add the same controls twice,
            // which Avalonia would reject as a second parent.
            if (_identityNameHost.Children.Count == 0)
            {
                _identityNameHost.Children.Add(_nameBlock);
                _identityNameHost.Children.Add(_identityBadgeHost);
                _identityNameHost.Children.Add(_identityCloudWarnButton);
            }
        }

        private void ConfigurePanelTitleText()
        {
            _panelTitleContent.SetMarginMetrics(
                ComponentMetricKeys.MarginSm,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);
            // Same guard as in ConfigureIdentityText: children are added only on the first call.
            if (_panelTitleContent.Children.Count == 0)
            {
                _panelTitleContent.Children.Add(_panelTitleCodeBlock);
                _panelTitleContent.Children.Add(_panelTitleNameBlock);
                _panelTitleContent.Children.Add(_panelTitleBadgeHost);
                _panelTitleContent.Children.Add(_panelTitleCloudWarnButton);
            }

            // Preserve flags are set before the foreground keys so that later SetForegroundKey
            // calls from RefreshSecurityNameBrushes keep working on these blocks.
            _panelTitleCodeBlock.SetPreserveForegroundBinding(true);
            _panelTitleNameBlock.SetPreserveForegroundBinding(true);
            _panelTitleCodeBlock.SetForegroundKey("Brush.TextPrimary");
            _panelTitleNameBlock.SetForegroundKey("Brush.TextPrimary");
            ApplyPanelTitleTypography();
        }

        private void ConfigureMarketTag()
        {
            _domesticMarketTag.Content = DomesticMarketTagText;
            _domesticMarketTag.IsVisible = false;
            _overseasMarketTag.Content = OverseasMarketTagText;
            _overseasMarketTag.IsVisible = false;
            _marketTag.IsVisible = false;
            _delayTag.Root.IsVisible = false;
        }

        private void ConfigureActionButton()
        {
            _watchListButton.SetBackgroundKey("Brush.SurfacePrimary");
            _watchListButton.SetBorderBrushKey("Brush.Border12");
            _watchListButton.SetForegroundKey("Brush.TextSecondary");
            _watchListButton.VerticalAlignment = VerticalAlignment.Center;
            // Placeholder tooltip. RefreshWatchListHeaderButton replaces it with an add, remove,
            // read-only or no-selection message.
            ToolTip.SetTip(_watchListHeaderButton, "添加自选");
        }

        private void ConfigureQuoteText()
        {
            // The three numbers keep their foreground and font-family bindings, because
            // RefreshView assigns foregrounds per snapshot and ApplyNumericFontFamily binds a
            // dynamic numeric font.
            _latestBlock.SetPreserveForegroundBinding(true);
            _riseAmountBlock.SetPreserveForegroundBinding(true);
            _risePercentageBlock.SetPreserveForegroundBinding(true);
            ApplyNumericFontFamily(_latestBlock);
            ApplyNumericFontFamily(_riseAmountBlock);
            ApplyNumericFontFamily(_risePercentageBlock);

            _latestBlock.FontWeight = FontWeight.SemiBold;
            // The latest price is clickable: a left press opens an order at that price through
            // OnLatestBlockPointerPressed.
            _latestBlock.Cursor = new Cursor(StandardCursorType.Hand);
            _latestBlock.VerticalAlignment = VerticalAlignment.Bottom;
            _latestBlock.TextAlignment = TextAlignment.Left;
            _latestBlock.HorizontalAlignment = HorizontalAlignment.Left;

            _riseAmountBlock.FontWeight = FontWeight.Medium;
            _riseAmountBlock.VerticalAlignment = VerticalAlignment.Bottom;

            _risePercentageBlock.FontWeight = FontWeight.Medium;
            _risePercentageBlock.VerticalAlignment = VerticalAlignment.Bottom;
        }

        private void ConfigureDetailSection()
        {
            // Both scroll bars start disabled. ApplyDetailViewportHeight switches the vertical one
            // to Auto only after the host reports Maximized.
            _detailViewport.IsVisible = false;
            _detailViewport.ClipToBounds = true;
            _detailViewport.Padding = DetailContentPaddingTemplate;
            _detailScrollViewer.Content = _detailGrid;
            _detailScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _detailScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _detailViewport.Child = _detailScrollViewer;
            _detailGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            _expandArrowIcon.IconKey = FigmaIconKeys.CommonArrowDown12;
            _expandArrowIcon.HorizontalAlignment = HorizontalAlignment.Center;
            _expandArrowIcon.VerticalAlignment = VerticalAlignment.Center;
            // The overlay stays hit-testable by default. ApplyDetailViewportHeight narrows this to
            // when expanding or collapsing is possible.
            _expandOverlay.IsHitTestVisible = true;
            _expandOverlay.Cursor = ExpandOverlayHandCursor;
            _expandOverlay.Child = _expandArrowIcon;
            _expandOverlay.SetBackgroundKey("Brush.SurfaceSecondary");
        }

        private void RebuildLayoutStructure()
        {
            // Every container is emptied and its definitions cleared before rebuilding, so
            // controls can be re-parented without "already has a parent" errors, and the detail
            // grid is forced to rebuild its cells.
            _root.Children.Clear();
            _root.RowDefinitions.Clear();
            _topRow.Children.Clear();
            _topRow.ColumnDefinitions.Clear();
            _bottomRow.Children.Clear();
            _bottomRow.ColumnDefinitions.Clear();
            // NaN height and infinite MaxHeight let the viewport size itself from its star row
            // again.
            _detailViewport.Height = double.NaN;
            _detailViewport.MaxHeight = double.PositiveInfinity;
            _detailGrid.Children.Clear();
            _detailGrid.RowDefinitions.Clear();
            _detailGrid.ColumnDefinitions.Clear();
            _identityNameHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            BuildDoubleLineLayout();
        }

        /// <summary>
        /// Builds up to four root rows: an optional identity row, the quote row, a star detail row
        /// and the expand strip. Row indices shift by one when the identity row is absent, as
        /// computed below.
        /// </summary>
        private void BuildDoubleLineLayout()
        {
            if (ShouldShowWidgetIdentityRow)
            {
                _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _root.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            // With the identity row: quote 1, detail 2, expand 3. Without it: quote 0, detail 1,
            // expand 2.
            int rowDetailsRow = ShouldShowWidgetIdentityRow ? 1 : 0;
            int detailRow = ShouldShowWidgetIdentityRow ? 2 : 1;
            int expandRow = ShouldShowWidgetIdentityRow ? 3 : 2;

            if (ShouldShowWidgetIdentityRow)
            {
                // Auto column for the code and a star column for the name host, so a long name is
                // trimmed or clipped instead of pushing the code away.
                _bottomRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                _bottomRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                AddRowChild(_bottomRow, _codeBlock, 0, new Thickness(0, 0, QuoteCodeToNameSpacing, 0));
                AddRowChild(_bottomRow, _identityNameHost, 1, new Thickness(0));
                // The grid holding code and name is placed in row 0, above the quote row.
                Grid.SetRow(_bottomRow, 0);
                _root.Children.Add(_bottomRow);
            }

            // Fourteen columns: 0 to 3 are price, change, percentage and arrow, 4 is a star spacer
            // that pushes everything after it right, 5 to 12 are tags and 13 is the watch-list
            // button.
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _topRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // Right margins give the fixed gaps between price, change, percentage and arrow. The
            // arrow gets an extra bottom margin of RiseDirectionIconLift to raise it slightly
            // against the bottom-aligned text.
            AddRowChild(_topRow, _latestBlock, 0, new Thickness(0, 0, QuoteLatestToRiseAmountSpacing, 0));
            AddRowChild(_topRow, _riseAmountBlock, 1, new Thickness(0, 0, QuoteRiseAmountToRisePercentageSpacing, 0));
            AddRowChild(_topRow, _risePercentageBlock, 2, new Thickness(0, 0, QuoteRisePercentageToDirectionIconSpacing, 0));
            AddRowChild(_topRow, _riseDirectionIcon, 3, new Thickness(0, 0, QuoteRisePercentageToDirectionIconSpacing, RiseDirectionIconLift));
            // Each tag has a 4-pixel right gap, except the last tag, which has 10 before the
            // watch-list button. Hidden tags collapse their auto columns.
            AddRowChild(_topRow, _domesticMarketTag, 5, new Thickness(0, 0, 4, 0));
            AddRowChild(_topRow, _overseasMarketTag, 6, new Thickness(0, 0, 4, 0));
            AddRowChild(_topRow, _marketTag, 7, new Thickness(0, 0, 4, 0));
            AddRowChild(_topRow, _delayTag.Root, 8, new Thickness(0, 0, 4, 0));
            AddRowChild(_topRow, _mainTag.Root, 9, new Thickness(0, 0, 4, 0));
            AddRowChild(_topRow, _arbitrageTag.Root, 10, new Thickness(0, 0, 4, 0));
            AddRowChild(_topRow, _commodityIndexTag.Root, 11, new Thickness(0, 0, 4, 0));
            AddRowChild(_topRow, _diyArbitrageTag.Root, 12, new Thickness(0, 0, 10, 0));
            AddRowChild(_topRow, _watchListButton, 13, new Thickness(0));
            Grid.SetRow(_topRow, rowDetailsRow);
            Grid.SetRow(_detailViewport, detailRow);
            Grid.SetRow(_expandOverlay, expandRow);
            _root.Children.Add(_topRow);
            _root.Children.Add(_detailViewport);
            _root.Children.Add(_expandOverlay);
            // Fills the now empty detail grid for the current style and reapplies the last
            // snapshot's items.
            ApplyDetailLayout();
        }

        /// <summary>
        /// Sets margin, parent and column. Callers set the row of the container grid separately.
        /// </summary>
        private static void AddRowChild(Grid row, Control control, int column, Thickness margin)
        {
            control.Margin = margin;
            row.Children.Add(control);
            Grid.SetColumn(control, column);
        }

        private static SecurityHeaderDetailCell[] CreateDetailCells()
        {
            var cells = new SecurityHeaderDetailCell[DetailItemCount];
            for (var i = 0; i < cells.Length; i++)
            {
                cells[i] = new SecurityHeaderDetailCell();
            }

            return cells;
        }

        /// <summary>
        /// Skipped entirely when the style hides the grid, so cell styles and items are refreshed
        /// only while the grid is shown.
        /// </summary>
        private void ApplyDetailLayout()
        {
            if (!_currentLayoutStyle.ShowDetailGrid)
            {
                return;
            }

            var columnCount = _currentLayoutStyle.DetailColumnCount;
            // Example: 3 columns give 5 rows, and 4 columns give ceiling(3.75) = 4 rows.
            var rowCount = ResolveDetailRowCount(columnCount);
            EnsureDetailGridStructure(columnCount, rowCount);
            // Spacing is set before ApplyDetailViewportHeight because that method reads
            // _detailGrid.RowSpacing to compute the full content height.
            _detailGrid.RowSpacing = ResolveDetailRowSpacing(_currentLayoutStyle, rowCount);
            _detailGrid.ColumnSpacing = DetailDefaultColumnSpacing;
            ApplyDetailViewportHeight(_currentLayoutStyle, rowCount);

            // Each cell restyles itself for the layout style, followed by its item data, because
            // the style may change fonts the item text relies on.
            foreach (var cell in _detailCells)
            {
                cell.ApplyStyle(_currentLayoutStyle);
            }

            ReapplyCurrentDetailItems();
        }

        /// <summary>
        /// With no valid security the placeholder items from the empty snapshot are used, so stale
        /// values from an earlier security are not shown.
        /// </summary>
        private void ReapplyCurrentDetailItems()
        {
            UpdateDetailItems(Security.IsNullOrBad(_currentSnapshot.Security)
                ? SecurityHeaderSnapshot.Empty.DetailItems
                : _currentSnapshot.DetailItems);
        }

        /// <summary>
        /// Max(1, ...) keeps a zero or negative column count from dividing by zero: it is treated
        /// as one column of 15 rows.
        /// </summary>
        private static int ResolveDetailRowCount(int columnCount)
        {
            return (int)System.Math.Ceiling(DetailItemHeight / System.Math.Max(1, columnCount));
        }

        private void EnsureDetailGridStructure(int columnCount, int rowCount)
        {
            // Returns early when the grid already holds all cells in the requested shape.
            // Otherwise it rebuilds, which RebuildLayoutStructure forces by clearing the grid.
            if (_detailGrid.Children.Count == _detailCells.Length &&
                _detailGrid.ColumnDefinitions.Count == columnCount &&
                _detailGrid.RowDefinitions.Count == rowCount)
            {
                return;
            }

            _detailGrid.Children.Clear();
            _detailGrid.RowDefinitions.Clear();
            _detailGrid.ColumnDefinitions.Clear();

            for (var column = 0; column < columnCount; column++)
            {
                _detailGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            }

            for (var row = 0; row < rowCount; row++)
            {
                _detailGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            // Cells fill column by column: with 5 rows, item 7 goes to column 7 / 5 = 1, row 7 % 5
            // = 2. The last column may be partly empty, for example 4 rows by 4 columns leaves one
            // free slot.
            for (var i = 0; i < _detailCells.Length; i++)
            {
                var column = i / rowCount;
                var row = i % rowCount;
                var cell = _detailCells[i];
                _detailGrid.Children.Add(cell.Root);
                Grid.SetColumn(cell.Root, column);
                Grid.SetRow(cell.Root, row);
            }
        }

        private double ResolveDetailRowSpacing(SecurityHeaderLayoutStyle style, int rowCount)
        {
            return style.DetailRowSpacing;
        }

        /// <summary>
        /// Works out whether the details fit the space left after the other rows, and configures
        /// scrolling and the expand arrow from that. The viewport height itself is left to the star
        /// row.
        /// </summary>
        private void ApplyDetailViewportHeight(SecurityHeaderLayoutStyle style, int rowCount)
        {
            // Before any usable size is known there is nothing to compare against, so overflow is
            // treated as false and the expand affordance is hidden.
            if (_lastKnownSize.Height <= 0)
            {
                _detailViewport.Height = double.NaN;
                _expandOverlay.IsVisible = false;
                _expandArrowIcon.IsVisible = false;
                _isDetailOverflowing = false;
                return;
            }

            // Example: 5 rows with a row spacing of 6 need 15 * 5 + 6 * 4 = 99 pixels.
            var fullDetailHeight = DetailItemHeight * rowCount + _detailGrid.RowSpacing * (rowCount - 1);
            var availableViewportHeight = ResolveAvailableDetailViewportHeight(style);
            var detailContentHeight = ResolveDetailContentHeight(availableViewportHeight);
            // Overflow means the estimated space is smaller than the full grid. It is estimated
            // from style metrics rather than measured, so it holds before the detail grid has been
            // laid out.
            _isDetailOverflowing = detailContentHeight < fullDetailHeight;
            // The arrow is offered either to expand when content is cut off, or to collapse when
            // the host already expanded the panel.
            var canExpand = _isHostExpanded || _isDetailOverflowing;
            _detailViewport.Height = double.NaN;
            _detailScrollViewer.VerticalScrollBarVisibility = _isDetailScrollEnabled
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Disabled;
            // Once scrolling is disabled again, a leftover offset above 0.1 is reset so the first
            // rows are not left scrolled out of view.
            if (!_isDetailScrollEnabled
                && System.Math.Abs(_detailScrollViewer.Offset.Y) > 0.1)
            {
                _detailScrollViewer.Offset = new Vector(_detailScrollViewer.Offset.X, 0);
            }

            _expandOverlay.IsHitTestVisible = canExpand;
            _expandOverlay.Cursor = canExpand ? ExpandOverlayHandCursor : ExpandOverlayArrowCursor;
            _expandArrowIcon.IsVisible = canExpand;
            // Up arrow while expanded (click to restore), down arrow otherwise (click to expand).
            _expandArrowIcon.IconKey = _isHostExpanded
                ? FigmaIconKeys.CommonArrowUp12
                : FigmaIconKeys.CommonArrowDown12;
        }

        /// <summary>
        /// Subtracts chrome padding, quote row, optional identity row, expand strip and one spacing
        /// per row above the details from the last known height. The result is clamped at 0, so a
        /// tiny widget reports no room rather than a negative value.
        /// </summary>
        private double ResolveAvailableDetailViewportHeight(SecurityHeaderLayoutStyle style)
        {
            var chromePadding = ResolveChromePadding(style);
            var occupiedHeight = chromePadding.Top + chromePadding.Bottom + EstimateQuoteRowHeight(style) + ResolveQuoteDetailSpacing();
            if (ShouldShowWidgetIdentityRow)
            {
                occupiedHeight += EstimateIdentityRowHeight(style) + ResolveQuoteDetailSpacing();
            }
            occupiedHeight += style.ExpandButtonHeight + ResolveQuoteDetailSpacing();
            return System.Math.Max(0, _lastKnownSize.Height - occupiedHeight);
        }

        private double ResolveDetailContentHeight(double viewportHeight)
        {
            var padding = _detailViewport.Padding;
            return System.Math.Max(0, viewportHeight - padding.Top - padding.Bottom);
        }

        /// <summary>
        /// A quote row is as tall as the larger of the latest price line (font size plus line
        /// padding) and a tag.
        /// </summary>
        private static double EstimateQuoteRowHeight(SecurityHeaderLayoutStyle style)
        {
            return System.Math.Max(
                Themes.Fonts[style.LatestFontSizeKey] + style.QuoteLineHeightPadding,
                style.TagHeight);
        }

        /// <summary>
        /// The identity row uses the larger of the code and name font sizes plus the same line
        /// padding as the quote row.
        /// </summary>
        private static double EstimateIdentityRowHeight(SecurityHeaderLayoutStyle style)
        {
            return System.Math.Max(
                       Themes.Fonts[style.CodeFontSizeKey],
                       Themes.Fonts[style.NameFontSizeKey]) + style.QuoteLineHeightPadding;
        }

        private static Thickness ResolveChromePadding(SecurityHeaderLayoutStyle style)
        {
            // Only the top padding comes from a theme metric. Left, right and bottom come from the
            // style.
            var top = ThemeMetricExtension.EvaluateMetricExpression(QuoteTopPaddingMetricKey);
            return new Thickness(style.Padding.Left, top, style.Padding.Right, style.Padding.Bottom);
        }

        private static double ResolveQuoteDetailSpacing()
        {
            return ThemeMetricExtension.EvaluateMetricExpression(QuoteDetailSpacingMetricKey);
        }

        private void UpdateDetailItems(IReadOnlyList<SecurityHeaderDetailItem> items)
        {
            for (var i = 0; i < _detailCells.Length; i++)
            {
                // Missing items become an empty label with "--" in the secondary text brush, so
                // every cell always shows something.
                var item = i < items.Count ? items[i] : new SecurityHeaderDetailItem(string.Empty, "--", "Brush.TextSecondary");
                _detailCells[i].ApplyItem(item);
            }
        }

        private static TextBlock CreateTextBlock()
        {
            return new FxTextBlock
            {
                MaxLines = 1,
                TextWrapping = TextWrapping.NoWrap
            };
        }

        private static TextBlock CreateNumberTextBlock()
        {
            // Number blocks differ from CreateTextBlock only in their control type. Both are
            // single-line and never wrap.
            return new FxNumberTextBlock
            {
                MaxLines = 1,
                TextWrapping = TextWrapping.NoWrap
            };
        }

        private static void ApplyNumericFontFamily(TextBlock block)
        {
            // The preserve flag is set before the binding so that the bound numeric font family is
            // not replaced by later font updates.
            block.SetPreserveFontFamilyBinding(true);
            block.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
        }

        private void ApplyLatestPriceText(string text)
        {
            _latestBlock.Text = text;
            // Width is recomputed on every price change so that it follows a change in digit count
            // or format.
            UpdateLatestReservedWidth();
        }

        /// <summary>按"位数固定"计算最新价的宽度：现价里的数字字符全部替换为当前字体下最宽的数字再测量，
        /// 其余字符保持不变，结果设到 <see cref="Control.Width"/>。这样位数相同的价格
        /// （如 7432.2 ↔ 3818.6）刷新时宽度保持不变。</summary>
        private void UpdateLatestReservedWidth()
        {
            var text = _latestBlock.Text;
            var fontSize = _latestBlock.FontSize;
            var family = _latestBlock.FontFamily;
            // No text, no usable font size or no family: width goes back to NaN (auto) rather than
            // keeping a width reserved for an older price.
            if (string.IsNullOrEmpty(text) || !double.IsFinite(fontSize) || fontSize <= 0 || family is null)
            {
                _latestBlock.Width = double.NaN;
                return;
            }

            var typeface = new Typeface(family, _latestBlock.FontStyle, _latestBlock.FontWeight, _latestBlock.FontStretch);
            var maxDigitGuess = ResolveWidestDigit(typeface, fontSize);

            // Only digits are replaced. Signs, the decimal point and other characters keep their
            // own widths.
            var chars = text.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (char.IsDigit(chars[i]))
                {
                    chars[i] = maxDigitGuess;
                }
            }

            var measured = MeasureTextWidth(new string(chars), typeface, fontSize);

            // Rounded up so the block is never narrower than the measured text. For example 41.3
            // becomes 42.
            _latestBlock.Width = System.Math.Ceiling(measured);
        }

        /// <summary>找出 <paramref name="typeface"/> 和 <paramref name="fontSize"/> 下 0-9 中最宽的那个数字字符。
        /// 结果缓存到 <see cref="_widestDigit"/>：字号和字重都不变时直接返回缓存，避免每次 UpdateLatestReservedWidth
        /// 都重新测量 10 个字符。</summary>
        private char ResolveWidestDigit(Typeface typeface, double fontSize)
        {
            // The cache is reused only when both font size and weight match the last measurement.
            if (_widestDigitFontSize == fontSize && _widestDigitWeight == typeface.Weight)
            {
                return _widestDigit;
            }

            var widest = '0';
            var widestWidth = -1d;
            for (var digit = '0'; digit <= '9'; digit++)
            {
                var digitWidth = MeasureTextWidth(digit.ToString(), typeface, fontSize);
                // Strictly greater keeps the earliest digit on ties, so digits of equal width
                // resolve to the lowest one.
                if (digitWidth > widestWidth)
                {
                    widestWidth = digitWidth;
                    widest = digit;
                }
            }

            _widestDigit = widest;
            _widestDigitFontSize = fontSize;
            _widestDigitWeight = typeface.Weight;
            return widest;
        }

        private static double MeasureTextWidth(string text, Typeface typeface, double fontSize)
        {
            // A null foreground is enough because only the width of the formatted text is read.
            return new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                null).Width;
        }

        private void OnSnapshotChanged(SecurityHeaderSnapshot snapshot)
        {
            // Equal snapshots are ignored so repeated pushes of the same data cause no redundant
            // view refresh.
            if (_currentSnapshot == snapshot)
            {
                return;
            }

            _currentSnapshot = snapshot;
            RefreshView();
        }

        private void SyncSizeDependentDetailLayout(Size size)
        {
            // Measures with zero, negative or infinite sizes are ignored, for example the
            // unbounded size sent by a scrolling parent, so _lastKnownSize only holds real sizes.
            if (!IsUsableLayoutSize(size))
            {
                return;
            }

            var previousSize = _lastKnownSize;
            var style = SecurityHeaderLayoutStyle.Resolve(size);
            _lastKnownSize = size;
            // Runs before the style comparison so that a resize that clears the expanded state is
            // reflected in whichever layout call follows.
            ApplyInteractiveHeightResizeState(size.Height);

            // A new style needs the full restyle, which also redoes the detail layout. That is why
            // the method returns right after it.
            if (style != _currentLayoutStyle)
            {
                ApplyLayoutStyle(style, force: true);
                return;
            }

            // Within the same style, only height changes larger than 0.5 recompute the viewport.
            // For example 120 to 120.3 does nothing, while 120 to 140 re-evaluates overflow.
            if (System.Math.Abs(previousSize.Height - size.Height) > 0.5)
            {
                UpdateDetailViewportLayout(style);
            }
        }

        private static bool IsUsableLayoutSize(Size size)
        {
            return size.Width > 0 &&
                   size.Height > 0 &&
                   double.IsFinite(size.Width) &&
                   double.IsFinite(size.Height);
        }

        private void ApplyInteractiveHeightResizeState(double currentHeight)
        {
            // Applies only during an interactive resize, and only once the height has moved more
            // than 0.5 from its start. For example, a start of 200 with a current 200.4 keeps the
            // state, while 210 resets it.
            if (!_interactiveResizeStartHeight.HasValue ||
                currentHeight <= 0 ||
                System.Math.Abs(currentHeight - _interactiveResizeStartHeight.Value) <= 0.5)
            {
                return;
            }

            // A manual height change ends any host-driven expand or maximize, so the arrow shows
            // "expand" again and scrolling turns off.
            _isHostExpanded = false;
            _isDetailScrollEnabled = false;
        }

        private void ApplyLayoutStyle(SecurityHeaderLayoutStyle style, bool force = false)
        {
            // Without force, applying the same style again is a no-op. Callers that changed other
            // state, such as the identity row flag or the theme, pass force.
            if (!force && _currentLayoutStyle == style)
            {
                return;
            }

            _currentLayoutStyle = style;
            // Chrome height goes back to auto, so the chrome size comes from its content and the
            // host.
            _chrome.Height = double.NaN;
            _chrome.Padding = ResolveChromePadding(style);
            _detailViewport.Padding = ResolveDetailContentPadding(style);
            _root.RowSpacing = ResolveQuoteDetailSpacing();
            ApplyHeaderTypography(style);

            _mainTag.ApplyStyle(style);
            _arbitrageTag.ApplyStyle(style);
            _commodityIndexTag.ApplyStyle(style);
            _diyArbitrageTag.ApplyStyle(style);
            _delayTag.ApplyStyle(style);
            HeaderTagVisual.ApplyStyle(_domesticMarketTag, style);
            HeaderTagVisual.ApplyStyle(_overseasMarketTag, style);
            HeaderTagVisual.ApplyStyle(_marketTag, style);

            _watchListButton.MinWidth = style.WatchListMinWidth;
            _watchListButton.Height = style.WatchListHeight;
            _watchListButton.Padding = style.WatchListPadding;
            _expandOverlay.Height = style.ExpandButtonHeight;

            // The detail layout comes after the tag and font updates because its row height
            // estimates read the style's font sizes, and visibility is resolved last against the
            // new style.
            ApplyDetailLayout();
            RefreshDynamicVisibility();
        }

        private void UpdateDetailViewportLayout(SecurityHeaderLayoutStyle style)
        {
            // Uses the same flag as ApplyDetailLayout, so a hidden grid gets no viewport work.
            if (!style.ShowDetailGrid)
            {
                return;
            }

            var rowCount = ResolveDetailRowCount(style.DetailColumnCount);
            _detailGrid.RowSpacing = ResolveDetailRowSpacing(style, rowCount);
            ApplyDetailViewportHeight(style, rowCount);
        }

        private void RefreshView()
        {
            // A missing or bad security routes to the empty state, which resets every field
            // instead of showing values from the previous snapshot.
            if (Security.IsNullOrBad(_currentSnapshot.Security))
            {
                ApplyEmptyState();
                return;
            }

            IsVisible = true;
            _codeBlock.Text = _currentSnapshot.DisplayCode;
            _nameBlock.Text = _currentSnapshot.Name;
            // Name colours and badges are refreshed per snapshot because they depend on the
            // security rather than on the quote values.
            RefreshSecurityNameVisualState();
            RefreshCloudWarnVisualState();
            _marketTag.Content = _currentSnapshot.MarketText;
            // Goes through ApplyLatestPriceText so the reserved width is recomputed along with the
            // text.
            ApplyLatestPriceText(_currentSnapshot.LatestText);
            _latestBlock.Foreground = Themes.Brushes[_currentSnapshot.LatestBrushKey];
            _riseAmountBlock.Text = _currentSnapshot.RiseAmountText;
            _riseAmountBlock.Foreground = Themes.Brushes[_currentSnapshot.RiseAmountBrushKey];
            _risePercentageBlock.Text = _currentSnapshot.RisePercentageText;
            _risePercentageBlock.Foreground = Themes.Brushes[_currentSnapshot.RisePercentageBrushKey];
            // The arrow follows the percentage brush: an up arrow for the rise key, a down arrow
            // for the fall key, and none otherwise.
            UpdateRiseDirectionIcon(_currentSnapshot.RisePercentageBrushKey);
            UpdateDetailItems(_currentSnapshot.DetailItems);
            UpdatePanelTitle();
            // Visibility is applied last so tags follow the flags of the snapshot just applied.
            RefreshDynamicVisibility();
        }

        private void ApplyEmptyState()
        {
            // The widget stays visible in the empty state and shows "--" placeholders plus a
            // prompt to select a contract.
            IsVisible = true;
            _codeBlock.Text = "--";
            _nameBlock.Text = "请选择合约";
            _codeBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _nameBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            ClearSecurityNameBadges();
            _marketTag.Content = string.Empty;
            ApplyLatestPriceText("--");
            _latestBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _riseAmountBlock.Text = "--";
            _riseAmountBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _risePercentageBlock.Text = "--";
            _risePercentageBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _riseDirectionIcon.IsVisible = false;
            // Clearing the icon key also keeps RefreshDynamicVisibility from showing the arrow
            // again until a snapshot with a rise or fall brush arrives.
            _riseDirectionIcon.IconKey = string.Empty;
            RefreshCloudWarnVisualState();
            UpdateDetailItems(SecurityHeaderSnapshot.Empty.DetailItems);
            UpdatePanelTitle();
            _domesticMarketTag.IsVisible = false;
            _overseasMarketTag.IsVisible = false;
            _marketTag.IsVisible = false;
            _delayTag.Root.IsVisible = false;
            _mainTag.Root.IsVisible = false;
            _arbitrageTag.Root.IsVisible = false;
            _commodityIndexTag.Root.IsVisible = false;
            _diyArbitrageTag.Root.IsVisible = false;
            _watchListButton.IsVisible = false;
            _detailViewport.IsVisible = false;
            _expandOverlay.IsVisible = false;
            // Code and name visibility still follows the identity row rule, so they stay hidden
            // when the host shows the title.
            _codeBlock.IsVisible = ShouldShowWidgetIdentityRow;
            _nameBlock.IsVisible = ShouldShowWidgetIdentityRow;
            _riseAmountBlock.IsVisible = ShouldShowRiseDetails();
            _risePercentageBlock.IsVisible = ShouldShowRiseDetails();
        }

        private void RefreshDynamicVisibility()
        {
            var hasSecurity = !Security.IsNullOrBad(_currentSnapshot.Security);
            var showRiseDetails = ShouldShowRiseDetails();
            // Every tag requires a valid security, the style flag for its group (market, auxiliary
            // or extended) and the matching snapshot flag. For example the market tag needs
            // non-blank MarketText.
            _domesticMarketTag.IsVisible = hasSecurity && _currentLayoutStyle.ShowMarketTag && _currentSnapshot.IsDomesticFuturesMarket;
            _overseasMarketTag.IsVisible = hasSecurity && _currentLayoutStyle.ShowMarketTag && _currentSnapshot.IsOverseasMarket;
            _marketTag.IsVisible = hasSecurity && _currentLayoutStyle.ShowMarketTag && !string.IsNullOrWhiteSpace(_currentSnapshot.MarketText);
            _delayTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowAuxiliaryTags && _currentSnapshot.IsDelayed;
            _mainTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowAuxiliaryTags && _currentSnapshot.IsMainContract;
            _arbitrageTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowAuxiliaryTags && _currentSnapshot.IsArbitrage;
            _commodityIndexTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowExtendedTags && _currentSnapshot.IsCommodityIndex;
            _diyArbitrageTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowExtendedTags && _currentSnapshot.IsDiyArbitrage;
            _watchListButton.IsVisible = false;
            _codeBlock.IsVisible = ShouldShowWidgetIdentityRow;
            _nameBlock.IsVisible = ShouldShowWidgetIdentityRow;
            // Details and the expand strip are shown together, and only for a valid security in a
            // style that shows the grid.
            _detailViewport.IsVisible = hasSecurity && _currentLayoutStyle.ShowDetailGrid;
            _expandOverlay.IsVisible = hasSecurity && _currentLayoutStyle.ShowDetailGrid;
            _riseAmountBlock.IsVisible = showRiseDetails;
            _risePercentageBlock.IsVisible = showRiseDetails;
            // The arrow needs both the style's rise details and an icon key.
            // UpdateRiseDirectionIcon clears the key when the brush matches neither direction.
            _riseDirectionIcon.IsVisible = showRiseDetails && !string.IsNullOrWhiteSpace(_riseDirectionIcon.IconKey);
        }

        private void ApplyHeaderTypography(SecurityHeaderLayoutStyle style)
        {
            ApplyCodeTypography(style);
            ApplyNameTypography(style);
            ApplyLatestTypography(style);
            ApplyRiseAmountTypography(style);
            ApplyRisePercentageTypography(style);
        }

        private void ApplyCodeTypography(SecurityHeaderLayoutStyle style)
        {
            ApplyFontSize(_codeBlock, style.CodeFontSizeKey);
            _codeBlock.FontWeight = FontWeight.SemiBold;
            // Line height is font size plus the style's padding, the same sum
            // EstimateIdentityRowHeight uses, so the layout estimates match the rendered lines.
            _codeBlock.LineHeight = Themes.Fonts[style.CodeFontSizeKey] + style.QuoteLineHeightPadding;
        }

        private void ApplyNameTypography(SecurityHeaderLayoutStyle style)
        {
            ApplyFontSize(_nameBlock, style.NameFontSizeKey);
            _nameBlock.FontWeight = FontWeight.Medium;
            _nameBlock.LineHeight = Themes.Fonts[style.NameFontSizeKey] + style.QuoteLineHeightPadding;
            _nameBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        private void ApplyLatestTypography(SecurityHeaderLayoutStyle style)
        {
            ApplyQuoteTypography(_latestBlock, style.LatestFontSizeKey, FontWeight.SemiBold, style.QuoteLineHeightPadding);
            // Font size or weight may have changed, so the price width is recomputed for the new
            // typography.
            UpdateLatestReservedWidth();
        }

        private void ApplyRiseAmountTypography(SecurityHeaderLayoutStyle style)
        {
            ApplyQuoteTypography(_riseAmountBlock, style.ChangeFontSizeKey, FontWeight.Medium, style.QuoteLineHeightPadding);
        }

        private void ApplyRisePercentageTypography(SecurityHeaderLayoutStyle style)
        {
            ApplyQuoteTypography(_risePercentageBlock, style.ChangeFontSizeKey, FontWeight.Medium, style.QuoteLineHeightPadding);
        }

        private void ApplyQuoteTypography(
            TextBlock textBlock,
            string fontSizeKey,
            FontWeight fontWeight,
            double lineHeightPadding)
        {
            ApplyFontSize(textBlock, fontSizeKey);
            // Adds the fx-number-text style class to the number blocks whenever quote typography
            // is applied.
            textBlock.Classes.Set("fx-number-text", true);
            textBlock.FontWeight = fontWeight;
            // Uses the same font plus padding sum as EstimateQuoteRowHeight, keeping the overflow
            // estimate in line with the rendered price row.
            textBlock.LineHeight = Themes.Fonts[fontSizeKey] + lineHeightPadding;
        }

        private static void ApplyFontSize(TextBlock textBlock, string fontSizeKey)
        {
            textBlock.SetPreserveFontSizeBinding(true);
            // SetCurrentValue writes the theme's current number without removing bindings, and the
            // preserve flag set just before keeps it from being replaced by later font-size
            // updates.
            textBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[fontSizeKey]);
        }

        private static Thickness ResolveDetailContentPadding(SecurityHeaderLayoutStyle style)
        {
            return DetailContentPaddingTemplate;
        }

        private static bool IsFallBrushKey(string brushKey)
        {
            // Ordinal comparison against two keys: the shared fall key and the candle fall key.
            return string.Equals(brushKey, FallIconColorKey, StringComparison.Ordinal) ||
                   string.Equals(brushKey, "Brush.CandleFall", StringComparison.Ordinal);
        }

        private bool ShouldShowRiseDetails()
        {
            return _currentLayoutStyle.ShowRiseDetails;
        }

        /// <summary>
        /// When the brush maps to an arrow, the same brush key colours the icon in both normal and
        /// hover state, so the arrow matches the percentage text.
        /// </summary>
        private void UpdateRiseDirectionIcon(string brushKey)
        {
            var iconKey = ResolveRiseDirectionIconKey(brushKey);
            if (iconKey == null)
            {
                _riseDirectionIcon.IsVisible = false;
                _riseDirectionIcon.IconKey = string.Empty;
                return;
            }

            _riseDirectionIcon.IconKey = iconKey;
            _riseDirectionIcon.FillColorKey = brushKey;
            _riseDirectionIcon.HoverFillResourceKey = brushKey;
            // Even with a valid key the icon is shown only when the style shows rise details.
            _riseDirectionIcon.IsVisible = ShouldShowRiseDetails();
        }

        /// <summary>
        /// Exact matches only. For example a neutral brush key returns null, and the arrow is
        /// hidden.
        /// </summary>
        private static string? ResolveRiseDirectionIconKey(string brushKey)
        {
            return brushKey switch
            {
                RiseIconColorKey => FigmaIconKeys.FillArrowUp24,
                FallIconColorKey => FigmaIconKeys.FillArrowDown24,
                _ => null
            };
        }

        private void UpdatePanelTitle()
        {
            // Title text and the visible title parts come from the same resolved code and name, so
            // the event and the overlay agree.
            var (code, name) = ResolvePanelTitleParts();
            var title = ResolvePanelTitle();
            var hasCode = !string.IsNullOrWhiteSpace(code);
            _panelTitleCodeBlock.Text = hasCode ? code : string.Empty;
            _panelTitleCodeBlock.IsVisible = hasCode;
            // The name block takes the name. Without a name it uses the code only when there is no
            // code, which in that case is blank.
            var nameText = !string.IsNullOrWhiteSpace(name) ? name : (!hasCode ? code : string.Empty);
            _panelTitleNameBlock.Text = nameText;
            _panelTitleNameBlock.IsVisible = !string.IsNullOrWhiteSpace(nameText);
            RefreshSecurityNameVisualState();
            // TitleChanged fires only when the joined title really changes, not on every snapshot.
            if (_currentPanelTitle == title)
            {
                return;
            }

            _currentPanelTitle = title;
            TitleChanged?.Invoke(_currentPanelTitle);
        }

        private (string Code, string Name) ResolvePanelTitleParts()
        {
            // Name and code are trimmed and null becomes empty, so whitespace-only values count as
            // missing.
            var name = _currentSnapshot.Name?.Trim() ?? string.Empty;
            // When the widget shows its own identity row, the host title carries the name only.
            if (!_isRuntimeTitleDisplayedByHost)
            {
                return (string.Empty, name);
            }

            var code = _currentSnapshot.DisplayCode?.Trim() ?? string.Empty;
            // A code equal to the name is dropped to avoid showing the same text twice. For
            // example code "X1" with name "X1" gives ("", "X1").
            if (string.IsNullOrWhiteSpace(code) || string.Equals(code, name, StringComparison.Ordinal))
            {
                return (string.Empty, name);
            }

            return (code, name);
        }

        /// <summary>
        /// Joins code and name with one space. If either is blank, the other is used alone, so a
        /// security with neither gives an empty title.
        /// </summary>
        private string ResolvePanelTitle()
        {
            var (code, name) = ResolvePanelTitleParts();
            if (string.IsNullOrWhiteSpace(code))
            {
                return name;
            }

            return string.IsNullOrWhiteSpace(name)
                ? code
                : code + " " + name;
        }

        /// <summary>
        /// Title blocks use the theme's Normal font size for both parts, with a semibold code and a
        /// medium name, independent of the layout style.
        /// </summary>
        private void ApplyPanelTitleTypography()
        {
            _panelTitleCodeBlock.SetPreserveFontSizeBinding(true);
            _panelTitleNameBlock.SetPreserveFontSizeBinding(true);
            _panelTitleCodeBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[FontKeys.Normal]);
            _panelTitleCodeBlock.FontWeight = FontWeight.SemiBold;
            _panelTitleCodeBlock.LineHeight = Themes.Fonts[FontKeys.Normal] + PanelTitleLineHeightPadding;
            _panelTitleNameBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[FontKeys.Normal]);
            _panelTitleNameBlock.FontWeight = FontWeight.Medium;
            _panelTitleNameBlock.LineHeight = Themes.Fonts[FontKeys.Normal] + PanelTitleLineHeightPadding;
        }

        /// <summary>
        /// Title parts ignore hit testing, so pointer input over the text reaches the host title
        /// bar rather than the blocks.
        /// </summary>
        private static TextBlock CreatePanelTitleTextBlock()
        {
            return new FxTextBlock
            {
                MaxLines = 1,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            };
        }


        /// <summary>
        /// Small, quiet, borderless badge with a bell icon, fixed at CloudWarnBadgeHeight. It
        /// starts hidden and not tab-focusable, and ApplyCloudWarnVisualState decides when it
        /// shows.
        /// </summary>
        private static FxButton CreateCloudWarnButton()
        {
            var button = new FxButton
            {
                Content = "预警",
                Variant = GalvaRiaButtonVariant.Quiet,
                Size = GalvaRiaControlSize.Small,
                LeadingIconKey = FigmaIconKeys.CommonBell24,
                MinWidth = CloudWarnBadgeMinWidth,
                Height = CloudWarnBadgeHeight,
                MinHeight = CloudWarnBadgeHeight,
                MaxHeight = CloudWarnBadgeHeight,
                Padding = new Thickness(CloudWarnBadgePadding, CloudWarnBadgeVerticalPadding),
                IconSize = CloudWarnBadgeIconSize,
                IconGap = CloudWarnBadgeIconGap,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false,
                IsTabStop = false
            };
            // State backgrounds and transparent borders are bound as dynamic resources, so they
            // follow theme changes without the refresh callback.
            button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceTertiary"));
            button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceHover"));
            button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.PressedSurface"));
            button.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
            button.Bind(FxButton.HoverBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
            button.Bind(FxButton.PressedBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
            button.SetFontSizeKey(FontKeys.Smallest);
            button.SetForegroundKey("Brush.TextSecondary");
            return button;
        }
        /// <summary>
        /// Badge hosts start hidden and are shown by PopulateBadgeHost only when at least one badge
        /// was added.
        /// </summary>
        private static StackPanel CreateBadgeHost()
        {
            return new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = IdentityBadgeSpacing,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = true,
                IsVisible = false
            };
        }

        public void ApplyHeightRequestResult(DiyPanelHeightRequestResult result)
        {
            // Expanded and Maximized both count as expanded, which flips the arrow to collapse.
            // Any other result counts as collapsed.
            _isHostExpanded = result is DiyPanelHeightRequestResult.Expanded or DiyPanelHeightRequestResult.Maximized;
            _isDetailScrollEnabled = result == DiyPanelHeightRequestResult.Maximized;
            // Re-runs the detail layout so scroll bars, arrow direction and hit testing reflect
            // the host's decision.
            ApplyDetailLayout();
        }

        public override void BeginInteractiveResize()
        {
            base.BeginInteractiveResize();
            // Falls back to the last measured height when Bounds has no height yet, so the resize
            // comparison has a real starting point.
            _interactiveResizeStartHeight = Bounds.Height > 0 ? Bounds.Height : _lastKnownSize.Height;
        }

        public override void EndInteractiveResize()
        {
            // The resize marker is cleared before the layout pass, which recomputes overflow for
            // the final height.
            _interactiveResizeStartHeight = null;
            ApplyDetailLayout();
            base.EndInteractiveResize();
        }

        private void OnExpandOverlayPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // The arrow is visible exactly when expanding or collapsing is possible, so presses in
            // other states are ignored.
            if (!_expandArrowIcon.IsVisible)
            {
                return;
            }
            // Only a left-button press acts. Other buttons fall through unhandled.
            if (e.GetCurrentPoint(_expandOverlay).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
            {
                return;
            }

            // While expanded, a click asks the host to restore the height. Otherwise it requests
            // the height that fits every detail row.
            if (_isHostExpanded)
            {
                RestoreHeightRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                var requiredHeight = ResolveRequiredExpandedContentHeight();
                ExpandHeightRequested?.Invoke(this, new DiyPanelHeightRequestEventArgs(requiredHeight));
            }

            // Marked handled only when a request was sent.
            e.Handled = true;
        }

        private double ResolveRequiredExpandedContentHeight()
        {
            // Without a known width no style can be resolved, so the current height is returned,
            // which amounts to asking for no growth.
            if (_lastKnownSize.Width <= 0)
            {
                return Bounds.Height;
            }

            // The style is resolved for the current width and an unbounded height, so the column
            // count matches the layout the panel would get once it has room.
            var style = SecurityHeaderLayoutStyle.Resolve(new Size(_lastKnownSize.Width, double.MaxValue));
            var columnCount = style.DetailColumnCount;
            var rowCount = ResolveDetailRowCount(columnCount);
            // Example: 3 columns give 5 rows, so 15 * 5 + 6 * 4 = 99 pixels, with no extra padding
            // because the detail padding is zero.
            var fullDetailHeight = DetailItemHeight * rowCount + DetailDefaultRowSpacing * System.Math.Max(0, rowCount - 1);
            var detailPadding = ResolveDetailContentPadding(style);
            var requiredDetailContentHeight = fullDetailHeight + detailPadding.Top + detailPadding.Bottom;
            // The total adds chrome padding, the quote row, full detail content, the expand strip
            // and two spacings. The identity row and its spacing are added below when shown.
            var occupied = ResolveChromePadding(style).Top + ResolveChromePadding(style).Bottom +
                           EstimateQuoteRowHeight(style) + ResolveQuoteDetailSpacing() +
                           requiredDetailContentHeight + ResolveQuoteDetailSpacing() +
                           style.ExpandButtonHeight;
            if (ShouldShowWidgetIdentityRow)
            {
                occupied += EstimateIdentityRowHeight(style) + ResolveQuoteDetailSpacing();
            }
            // Rounded up so the host never grants a fraction of a pixel too little.
            return System.Math.Ceiling(occupied);
        }

        public IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
        {
            // No menu items are contributed to the panel menu.
            return null;
        }

        public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
        {
            // The button state and a fresh membership query are refreshed every time the host
            // asks, and the same button instance is returned each time.
            RefreshWatchListHeaderButton();
            _ = RefreshWatchListMembershipAsync();
            return _watchListHeaderButton;
        }

        private void RefreshWatchListHeaderButton()
        {
            // A security without an effective watch-list type hides the star completely.
            var hasSecurity = WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType);
            var canMutate = hasSecurity && _watchListService.CanMutate(watchListType);
            _watchListHeaderButton.IsVisible = hasSecurity;
            // Disabled while a toggle is in flight or when the list is read-only, dimmed to 0.45
            // only for the read-only case.
            _watchListHeaderButton.IsEnabled = canMutate && !_isWatchListUpdating;
            _watchListHeaderButton.Opacity = canMutate ? 1 : 0.45;
            _watchListHeaderButton.IsChecked = _isInWatchList;
            ToolTip.SetTip(_watchListHeaderButton, ResolveWatchListHeaderToolTip(hasSecurity, canMutate, watchListType));
        }

        private string ResolveWatchListHeaderToolTip(
            bool hasSecurity,
            bool canMutate,
            WatchListType watchListType)
        {
            // Priority: no security, then read-only list, then add or remove depending on current
            // membership.
            if (!hasSecurity)
            {
                return "请选择合约";
            }

            if (!canMutate)
            {
                return "当前自选列表不可写入";
            }

            return _isInWatchList
                ? WatchListActionHelper.GetRemoveLabel(watchListType)
                : WatchListActionHelper.GetAddLabel(watchListType);
        }

        private async System.Threading.Tasks.Task RefreshWatchListMembershipAsync()
        {
            // The version is taken before the early exit, so even a query that ends at once
            // invalidates older ones still running.
            var version = ++_watchListQueryVersion;
            if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType))
            {
                _isInWatchList = false;
                RefreshWatchListHeaderButton();
                return;
            }

            // The security is captured so the answer can be checked against the selection when the
            // query returns.
            var targetSecurity = _security;
            try
            {
                var contains = await _watchListService.ContainsAsync(targetSecurity, watchListType);
                // Discards the answer when a newer query started or the selection changed while
                // waiting.
                if (version != _watchListQueryVersion || targetSecurity != _security)
                {
                    return;
                }

                _isInWatchList = contains;
                RefreshWatchListHeaderButton();
            }
            catch (Exception ex)
            {
                // A failed query only logs a warning. The star keeps its previous state.
                Logging.LogHelper.Quote.LogWarn($"[SecurityHeaderWidget] 查询自选状态失败, security={targetSecurity}, type={watchListType}, error={ex.Message}");
            }
        }

        private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
        {
            // Ignores changes to other list types. Changes to WatchListType.All always apply, as
            // long as the current security has an effective type.
            if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var currentWatchListType)
                || (watchListType != currentWatchListType && watchListType != WatchListType.All))
            {
                return;
            }

            // The service may raise this off the UI thread, so the refresh is posted to the
            // dispatcher.
            Dispatcher.UIThread.Post(() =>
            {
                RefreshSecurityNameBrushes();
                _ = RefreshWatchListMembershipAsync();
            });
        }

        private void OnRiseTypeChanged()
        {
            // Rise type changes reach the view as a rebuilt snapshot from the controller's cached
            // data.
            _controller.RefreshFromCache();
        }

        private void OnQuoteMarkChanged(Security security)
        {
            // Only marks for the displayed security matter. The refresh is posted because the
            // event may come from another thread.
            if (!Security.Equals(security, _currentSnapshot.Security))
            {
                return;
            }

            Dispatcher.UIThread.Post(RefreshSecurityNameVisualState);
        }

        private void OnQuoteMarksReloaded()
        {
            // A full reload affects every security, so no security check is made here.
            Dispatcher.UIThread.Post(RefreshSecurityNameVisualState);
        }

        private void OnNoteChanged(Security security)
        {
            // Only the displayed security's notes affect the badges, and the rebuild runs on the
            // UI thread.
            if (!Security.Equals(security, _currentSnapshot.Security))
            {
                return;
            }

            Dispatcher.UIThread.Post(RefreshSecurityNameBadges);
        }

        private void OnCloudWarnDisplayStateChanged(Security security, CloudWarnSecurityDisplayState state)
        {
            // Checked twice: once here to skip unrelated events, and again on the UI thread
            // because the snapshot may change before the posted action runs.
            if (!Security.Equals(security, _currentSnapshot.Security))
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                if (Security.Equals(security, _currentSnapshot.Security))
                {
                    ApplyCloudWarnVisualState(state);
                }
            });
        }

        private void OnCloudWarnButtonClick(object? sender, RoutedEventArgs e)
        {
            // Handled first so the click does not reach the host title bar even when it returns
            // early or fails.
            e.Handled = true;
            try
            {
                // Nothing opens without the cloud-warn service or a valid security.
                if (_cloudWarnService == null || Security.IsNullOrBad(_currentSnapshot.Security))
                {
                    return;
                }

                var security = _currentSnapshot.Security;
                // An unread trigger switches the target from alert management to the trigger
                // history filtered by that trigger's type, and the trigger is marked read before
                // the tab opens.
                var unreadTrigger = _cloudWarnService.GetSecurityDisplayState(security).UnreadTrigger;

                var targetType = "manage";
                string? typeFilter = null;

                if (unreadTrigger != null)
                {
                    _cloudWarnService.MarkCloudWarnTriggerAsRead(unreadTrigger);
                    targetType = "history";
                    typeFilter = CloudWarnTriggerTypeProtocol.ToProtocolValue(unreadTrigger.TriggerType);
                }

                // Falls back to the security code when the snapshot has no name.
                var displayName = string.IsNullOrWhiteSpace(_currentSnapshot.Name)
                    ? security.Code.ToString()
                    : _currentSnapshot.Name;
                // Without a type filter only four arguments go out (market, code, display name,
                // false). The target type and filter are appended only for the history case.
                object[] messageArgs = typeFilter == null
                    ? [security.Market.ToString(), security.Code.ToString(), displayName, false]
                    : [security.Market.ToString(), security.Code.ToString(), displayName, false, targetType, typeFilter];

                ConsoleEvents.InvokeFutureHelper(new FutureHelperCommandArg
                {
                    CommandType = FutureCommandType.CommandOpenNewTab,
                    MessageType = CommandMessageType.CommandByVarietyFrom,
                    MessageArg = messageArgs
                });
            }
            catch (Exception ex)
            {
                // Any failure is logged with the security, and the click stays handled.
                Logging.LogHelper.Quote.LogError($"[SecurityHeaderWidget] Open cloud warn from header failed: security={_currentSnapshot.Security}, error={ex}");
            }
        }

        private void RefreshCloudWarnVisualState()
        {
            // Without the service, or before its first answer, the empty display state is used,
            // which hides both buttons.
            var state = _cloudWarnService?.GetSecurityDisplayState(_currentSnapshot.Security)
                        ?? CloudWarnSecurityDisplayState.Empty;
            ApplyCloudWarnVisualState(state);
        }

        private void ApplyCloudWarnVisualState(CloudWarnSecurityDisplayState state)
        {
            // Visible only when the service says so and a valid security is shown.
            var isVisible = state.IsVisible && !Security.IsNullOrBad(_currentSnapshot.Security);
            // Active alerts use the warning colour, expired ones the disabled colours, and every
            // other status the secondary colours.
            var foregroundBrushKey = state.Status switch
            {
                CloudWarnDisplayStatus.Active => "Brush.StatusWarning100",
                CloudWarnDisplayStatus.Expired => "Brush.TextDisable",
                _ => "Brush.TextSecondary"
            };
            var iconFillColorKey = state.Status switch
            {
                CloudWarnDisplayStatus.Active => "Brush.StatusWarning100",
                CloudWarnDisplayStatus.Expired => "Brush.IconDisable",
                _ => WatchListStarInactiveBrushKey
            };
            var tooltip = state.HasUnreadTrigger ? "查看未读预警触发记录" : "查看当前合约预警";
            ApplyCloudWarnButtonVisualState(_identityCloudWarnButton, isVisible, foregroundBrushKey, iconFillColorKey, tooltip);
            ApplyCloudWarnButtonVisualState(_panelTitleCloudWarnButton, isVisible, foregroundBrushKey, iconFillColorKey, tooltip);
        }

        private static void ApplyCloudWarnButtonVisualState(
            FxButton button,
            bool isVisible,
            string foregroundBrushKey,
            string iconFillColorKey,
            string tooltip)
        {
            button.IsVisible = isVisible;
            // Hidden buttons lose their tooltip and keep their last colours. Colours are set again
            // only when shown.
            if (!isVisible)
            {
                ToolTip.SetTip(button, null);
                return;
            }

            button.SetForegroundKey(foregroundBrushKey);
            button.IconFillColorKey = iconFillColorKey;
            ToolTip.SetTip(button, tooltip);
        }

        private void RefreshSecurityNameVisualState()
        {
            // Brushes before badges, so a refresh after a snapshot change updates both for the
            // same security.
            RefreshSecurityNameBrushes();
            RefreshSecurityNameBadges();
        }

        private void RefreshSecurityNameBrushes()
        {
            // In the empty state the brushes set by ApplyEmptyState are left alone.
            if (Security.IsNullOrBad(_currentSnapshot.Security))
            {
                return;
            }

            var codeBrushKey = ResolveCurrentSecurityCodeBrushKey();
            var nameBrushKey = ResolveCurrentSecurityNameBrushKey();
            // The identity row and the host title get the same code and name brushes, so both
            // places look the same.
            _codeBlock.SetForegroundKey(codeBrushKey);
            _panelTitleCodeBlock.SetForegroundKey(codeBrushKey);
            _nameBlock.SetForegroundKey(nameBrushKey);
            _panelTitleNameBlock.SetForegroundKey(nameBrushKey);
        }

        private void RefreshSecurityNameBadges()
        {
            if (Security.IsNullOrBad(_currentSnapshot.Security))
            {
                ClearSecurityNameBadges();
                return;
            }

            // A missing quote-mark service means no number mark (-1), and a missing note service
            // means no note badge.
            var numberMarkIndex = _quoteMarkService?.GetNumberMark(_currentSnapshot.Security) ?? -1;
            var (noteBadgeText, noteTooltipText) = ResolveSecurityNameNoteBadge(_noteService?.GetLatestNote(_currentSnapshot.Security));
            // Identical inputs return early, so repeated refreshes do not recreate controls or
            // reset tooltips.
            if (numberMarkIndex == _currentBadgeNumberMarkIndex &&
                string.Equals(noteBadgeText, _currentBadgeNoteText, StringComparison.Ordinal) &&
                string.Equals(noteTooltipText, _currentBadgeNoteTooltip, StringComparison.Ordinal))
            {
                return;
            }

            _currentBadgeNumberMarkIndex = numberMarkIndex;
            _currentBadgeNoteText = noteBadgeText;
            _currentBadgeNoteTooltip = noteTooltipText;
            // The two hosts get separate badge controls, since one control cannot have two
            // parents.
            PopulateBadgeHost(_identityBadgeHost, numberMarkIndex, noteBadgeText, noteTooltipText);
            PopulateBadgeHost(_panelTitleBadgeHost, numberMarkIndex, noteBadgeText, noteTooltipText);
        }

        private void ClearSecurityNameBadges()
        {
            // Resets the cache to the no-badge values, so the next valid security always rebuilds
            // its badges.
            _currentBadgeNumberMarkIndex = -1;
            _currentBadgeNoteText = string.Empty;
            _currentBadgeNoteTooltip = string.Empty;
            _identityBadgeHost.Children.Clear();
            _identityBadgeHost.IsVisible = false;
            _panelTitleBadgeHost.Children.Clear();
            _panelTitleBadgeHost.IsVisible = false;
        }

        private static void PopulateBadgeHost(StackPanel host, int numberMarkIndex, string noteBadgeText, string noteTooltipText)
        {
            host.Children.Clear();
            // The note badge goes before the number badge. A blank note text adds nothing.
            if (!string.IsNullOrWhiteSpace(noteBadgeText))
            {
                host.Children.Add(CreateNoteBadge(noteBadgeText, noteTooltipText));
            }

            if (numberMarkIndex >= 0)
            {
                host.Children.Add(CreateNumberBadge(numberMarkIndex));
            }

            // An empty host is hidden so it takes no spacing in its stack panel.
            host.IsVisible = host.Children.Count > 0;
        }

        private static Control CreateNumberBadge(int markIndex)
        {
            // The mark index is zero-based and shown one-based: index 0 shows "1". Invariant
            // culture keeps the digits culture-neutral.
            var label = new FxTextBlock
            {
                Text = (markIndex + 1).ToString(CultureInfo.InvariantCulture),
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = Themes.Fonts[FontKeys.Smallest] + 2
            };
            label.SetFontSizeKey(FontKeys.Smallest);
            label.SetForegroundKey("Brush.White1");

            var border = new FxBorder
            {
                Width = NumberBadgeSize,
                Height = NumberBadgeSize,
                CornerRadius = new CornerRadius(3),
                Child = label,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Background colour comes from the mark index through ColorMarkHelper, and the tooltip
            // repeats the one-based number.
            border.SetBackgroundKey(ColorMarkHelper.GetNumberBrushKey(markIndex));
            ToolTip.SetTip(border, $"数字标签：{markIndex + 1}");
            return border;
        }

        private static Control CreateNoteBadge(string text, string tooltipText)
        {
            // Text is trimmed with an ellipsis to one line, and the border's minimum width keeps
            // very short notes from producing a tiny badge.
            var label = new FxTextBlock
            {
                Text = text,
                FontWeight = FontWeight.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = Themes.Fonts[FontKeys.Smallest] + 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1
            };
            label.SetFontSizeKey(FontKeys.Smallest);
            label.SetForegroundKey("Brush.TextSecondary");

            var border = new FxBorder
            {
                MinWidth = NoteBadgeMinWidth,
                Height = NoteBadgeHeight,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(NoteBadgeHorizontalPadding, 0),
                Child = label,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            border.SetBackgroundKey("Brush.SurfaceSecondary");
            border.SetBorderBrushKey("Brush.Border12");
            border.BorderThickness = new Thickness(1);
            // A blank tooltip text leaves the badge without a tooltip.
            if (!string.IsNullOrWhiteSpace(tooltipText))
            {
                ToolTip.SetTip(border, tooltipText);
            }

            return border;
        }

        private static (string Text, string ToolTip) ResolveSecurityNameNoteBadge(Model.Note.NoteDataModel? note)
        {
            // The formatter gets the note and the title length limit. A blank result means no
            // badge, and in that case no tooltip is built.
            var badgeText = SecurityNameNoteBadgeFormatter.BuildBadgeText(note, MaxVisibleNoteTitleLength);
            if (string.IsNullOrWhiteSpace(badgeText))
            {
                return (string.Empty, string.Empty);
            }

            var tooltipText = SecurityNameNoteBadgeFormatter.BuildToolTipContent(note, badgeText);
            return (badgeText, tooltipText);
        }

        private string ResolveCurrentSecurityCodeBrushKey()
        {
            // Both colour lookups pass false as the second argument to FieldColorKeyConverter.
            return FieldColorKeyConverter.ResolveSecurityCodeBrushKey(_currentSnapshot.Security, false);
        }

        private string ResolveCurrentSecurityNameBrushKey()
        {
            return FieldColorKeyConverter.ResolveSecurityNameBrushKey(_currentSnapshot.Security, false);
        }

        private async void OnLatestBlockPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            try
            {
                // Only left presses open an order. Other buttons leave the event unhandled.
                if (e.GetCurrentPoint(_latestBlock).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
                {
                    return;
                }

                // async void handler: the await runs inside try/catch so failures are logged.
                // Handled is set after the order request completes.
                await OpenOrderFromCurrentPriceAsync(_latestBlock.Text ?? string.Empty, _latestBlock);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logging.LogHelper.Quote.LogError($"[SecurityHeaderWidget] OnLatestBlockPointerPressed failed: {ex}");
            }
        }

        private async System.Threading.Tasks.Task OpenOrderFromCurrentPriceAsync(string priceText, Control source)
        {
            // The "--" placeholder from the empty state, or a blank price, never opens an order.
            if (string.IsNullOrWhiteSpace(priceText) || priceText == "--")
            {
                return;
            }

            // When ordering is forbidden for this security nothing opens. Otherwise the out value
            // supplies the security used for the order code.
            if (SecurityHelper.IsForbidFutOrder(_security, out var futSecurity))
            {
                return;
            }

            var orderCode = await TradeOrderCodeHelper.GetOrderCodeAsync(futSecurity);
            // The screen position of the price block's top-left corner goes along with the
            // request, so the order tab can open near the click.
            var screenPoint = source.PointToScreen(new Point(0, 0));
            var orderPrice = priceText;
            // The message is one comma-joined string of screen point, order code, the displayed
            // price text as-is and a final 0.
            ConsoleEvents.InvokeFutureHelper(new FutureHelperCommandArg
            {
                CommandType = FutureCommandType.CommandOpenNewTab,
                MessageType = CommandMessageType.CommandOrder,
                MessageArg = new object[] { $"{screenPoint},{orderCode},{orderPrice},0" }
            });
        }

        private void OnWatchListButtonClick(object? sender, RoutedEventArgs e)
        {
            // Without an effective watch-list type no menu is shown.
            if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType))
            {
                return;
            }

            // A fresh menu with add and remove entries is built on every click for the current
            // type and attached before opening.
            var menu = new FxContextMenu();
            menu.Items.Add(CreateWatchListMenuItem(
                WatchListActionHelper.GetAddLabel(watchListType),
                watchListType,
                add: true));
            menu.Items.Add(CreateWatchListMenuItem(
                WatchListActionHelper.GetRemoveLabel(watchListType),
                watchListType,
                add: false));

            _watchListButton.ContextMenu = menu;
            menu.Open(_watchListButton);
        }

        private async void OnWatchListHeaderButtonClick(object? sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Re-entry guard: clicks during a running toggle are ignored.
            if (_isWatchListUpdating)
            {
                return;
            }

            if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType))
            {
                RefreshWatchListHeaderButton();
                return;
            }

            // Optimistic update: the star flips at once, the write runs, and membership is queried
            // again to confirm the real state.
            var previousIsInWatchList = _isInWatchList;
            var nextIsInWatchList = !previousIsInWatchList;
            try
            {
                _isWatchListUpdating = true;
                _isInWatchList = nextIsInWatchList;
                RefreshWatchListHeaderButton();
                await UpdateWatchListAsync(watchListType, nextIsInWatchList);
                // Re-querying also corrects the optimistic state when the write reported failure
                // without throwing, because UpdateWatchListAsync only logs that case.
                await RefreshWatchListMembershipAsync();
            }
            catch (Exception ex)
            {
                // On an exception the star goes back to its previous state before logging.
                _isInWatchList = previousIsInWatchList;
                RefreshWatchListHeaderButton();
                Logging.LogHelper.Quote.LogWarn($"[SecurityHeaderWidget] Header 自选切换失败, security={_security}, type={watchListType}, error={ex.Message}");
            }
            finally
            {
                // The busy flag is always cleared and the button refreshed, re-enabling it whether
                // the toggle succeeded or not.
                _isWatchListUpdating = false;
                RefreshWatchListHeaderButton();
            }
        }

        private MenuItem CreateWatchListMenuItem(string header, WatchListType watchListType, bool add)
        {
            var item = new FxMenuItem
            {
                Header = header
            };
            // Each item writes with the type captured when the menu was built.
            // UpdateWatchListAsync drops the write if the selection's type has changed since.
            item.Click += async (_, _) => await UpdateWatchListAsync(watchListType, add);
            return item;
        }

        private async System.Threading.Tasks.Task UpdateWatchListAsync(WatchListType watchListType, bool add)
        {
            // Writes only when the current security's effective type still equals the requested
            // one. Otherwise it returns without writing or logging.
            if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var currentType)
                || currentType != watchListType)
            {
                return;
            }

            // Add passes the type and true, while remove passes only the security.
            var result = add
                ? await _watchListService.AddAsync(_security, watchListType, true)
                : await _watchListService.RemoveAsync(_security);
            // An unsuccessful result is logged with its status and message. It is not thrown, so
            // callers carry on.
            if (!result.IsSuccess)
            {
                Logging.LogHelper.Quote.LogWarn($"[SecurityHeaderWidget] 自选写回失败, security={_security}, type={watchListType}, add={add}, status={result.Status}, error={result.ErrorMessage}");
            }
        }

        // =============================================================================
        // IAICapableWidget
        // =============================================================================

        /// <inheritdoc />
        public string WidgetTypeKey => "SecurityHeader";

        /// <inheritdoc />
        public string GetAIStateJson()
        {
            // Code and market are null for a null or bad security, and no configurable keys are
            // advertised.
            var state = new
            {
                type = WidgetTypeKey,
                securityCode = Security.IsNullOrBad(_security) ? null : ((object)_security.Code).ToString(),
                securityMarket = Security.IsNullOrBad(_security) ? null : ((object)_security.Market).ToString(),
                availableConfigKeys = Array.Empty<string>()
            };
            // Serialized through JsonHelper from the anonymous object, so the JSON member names
            // are the property names above.
            return JsonHelper.SerializeObjectByModel(state);
        }

        /// <inheritdoc />
        public bool TryApplyAIConfig(string key, string value, out string message)
        {
            // Every key is rejected with the same read-only message, and nothing about the widget
            // changes.
            message = "SecurityHeader 为只读控件，不支持 AI 配置";
            return false;
        }
    }
}

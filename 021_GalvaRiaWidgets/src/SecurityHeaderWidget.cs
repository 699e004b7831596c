/*
 * Renders one security's quote header in Avalonia: code and name, latest price with change and a
 * direction arrow, market and status tags, a watch-list star, an alert button and a grid of detail
 * fields. SecurityHeaderController owns the quote data and raises SnapshotChanged;
 * OnSnapshotChanged stores the snapshot in _currentSnapshot and RefreshView copies it into the
 * controls. When the section options carry no Presentation, the standard layout is used: its style
 * comes from the measured size, and the detail grid can ask the host panel to grow or shrink. Any
 * non-null Presentation builds a compact section layout instead, with "Fields" showing only the
 * detail cells. Watch-list, quote-mark, note and alert services are hooked in WireEvents and
 * unhooked in Dispose, and a data-feed restart is held back through a pending flag until
 * IsUIStatusReady reports true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Business.QuoteMark;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.Widgets.Header;
using CloudWarnButton = GalvaRia.UI.FxButton;
using NoteBadgeFormatter = GalvaRia.Business.Formatting.SecurityNameNoteBadgeFormatter;
using Avalonia.Automation;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace GalvaRia.Widgets;

/// <summary>
/// 合约头行挂件（独立 Widget 视图）。
/// 展示合约的名称/代码、最新价与涨跌、市场与状态标签（延时行情 / 主力合约 / 套利合约等）、
/// 自选与预警入口以及关键数据明细。
///
/// 注意：行情快照由 <see cref="SecurityHeaderController"/> 提供，本类只负责展示。
/// </summary>
public sealed class SecurityHeaderWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IDiyPanelTitleProvider, IDiyPanelTitleOverlayProvider, IDiyPanelMenuContributor, IDiyPanelHeightRequestProvider, IDiyPanelMinimumSizeProvider, IInteractiveResizeAware, IDiyPanelLiveResizeMeasureProvider, IQuoteHeaderPresentationTarget
{
    #region 常量

    /// <summary>
    /// With DetailRowCount this only sizes DetailItemCount; the live column count for the standard
    /// grid comes from the layout style's own DetailColumnCount.
    /// </summary>
    private const int DetailColumnCount = 3;
    private const int DetailRowCount = 5;
    /// <summary>
    /// 3 x 5 = 15 cells. CreateDetailCells makes this many up front, and the column-major grid used
    /// when no presentation is declared never places more than this many.
    /// </summary>
    private const int DetailItemCount = DetailColumnCount * DetailRowCount;
    /// <summary>
    /// Assumed height of one detail row, used to estimate grid height in ApplyDetailViewportHeight
    /// and ResolveRequiredExpandedContentHeight instead of measuring the cells.
    /// </summary>
    private const double DetailItemHeight = 15;
    private const double DetailDefaultRowSpacing = 6;
    /// <summary>
    /// Column gap of the standard detail grid; ResolveDetailLayoutStyle also divides the detail
    /// font size by this value to get its column-width scale.
    /// </summary>
    private const double DetailDefaultColumnSpacing = 12;
    /// <summary>
    /// Bottom margin on the direction arrow, which lifts it one unit off the bottom-aligned
    /// baseline of the change texts.
    /// </summary>
    private const double RiseDirectionIconLift = 1;
    /// <summary>
    /// Added to the Normal font size to get the line height of both panel-title text blocks.
    /// </summary>
    private const double PanelTitleLineHeightPadding = 6;
    /// <summary>
    /// Theme metric keys are evaluated on each call, so a theme switch changes the gap between the
    /// quote row and the detail grid without rebuilding anything.
    /// </summary>
    private static readonly string QuoteDetailSpacingMetricKey = ComponentMetricKeys.MarginSm;
    /// <summary>
    /// Replaces the style's top padding in ResolveChromePadding; left, right and bottom still come
    /// from the layout style.
    /// </summary>
    private static readonly string QuoteTopPaddingMetricKey = ComponentMetricKeys.PaddingSm;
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
    /// Passed to the note badge formatter as the title length limit when it builds badge text.
    /// </summary>
    private const int MaxVisibleNoteTitleLength = 4;
    /// <summary>
    /// Zero padding; ResolveDetailContentPadding returns this same value for every style, so
    /// viewport padding never reduces the estimated detail height.
    /// </summary>
    private static readonly Thickness DetailContentPaddingTemplate = new Thickness(0, 0, 0, 0);
    /// <summary>
    /// One cursor instance is shared for the life of the class; ApplyDetailViewportHeight swaps
    /// between it and the arrow cursor depending on whether the expand arrow is active.
    /// </summary>
    private static readonly Cursor ExpandOverlayHandCursor = new Cursor(StandardCursorType.Hand);
    private static readonly Cursor ExpandOverlayArrowCursor = new Cursor(StandardCursorType.Arrow);

    #endregion

    #region 事件

    /// <summary>
    /// Raised by UpdatePanelTitle only when the computed title text differs from the previous one,
    /// so repeated snapshots with the same security do not spam the host.
    /// </summary>
    public event System.Action<string>? TitleChanged;

    /// <summary>
    /// Raised when the expand arrow is clicked while collapsed; the argument carries the height
    /// computed by ResolveRequiredExpandedContentHeight, and the host answers through
    /// ApplyHeightRequestResult.
    /// </summary>
    public event EventHandler<DiyPanelHeightRequestEventArgs>? ExpandHeightRequested;

    /// <summary>
    /// Raised when the arrow is clicked while _isHostExpanded is set, asking the host to return to
    /// its previous height.
    /// </summary>
    public event EventHandler? RestoreHeightRequested;

    #endregion

    #region 面板标题与宿主契约

    /// <summary>
    /// The Fields view always reports its fixed label; every other view reports the last title
    /// stored by UpdatePanelTitle, which is empty until the first refresh.
    /// </summary>
    public string CurrentTitle => _sections.Presentation == "Fields" ? "关键数据" : _currentPanelTitle;

    public double MinPanelContentHeight => 40;

    public bool IsPanelTitleOverlayHitTestVisible => true;

    /// <summary>
    /// Hit testing is switched on before either early return so the title badges and alert button
    /// stay clickable whenever the host does place this stack. The stack is handed out only when
    /// the host shows the runtime title and the view is not Fields; otherwise the widget draws
    /// identity itself.
    /// </summary>
    public Control? GetPanelTitleOverlay()
    {
        if (_sections.Presentation == "Fields")
        {
            return null;
        }

        _panelTitleContent.IsHitTestVisible = true;
        if (!_isRuntimeTitleDisplayedByHost)
        {
            return null;
        }

        return _panelTitleContent;
    }

    /// <summary>
    /// When the host stops showing the runtime title, the widget adds its own identity row, so the
    /// standard layout must be rebuilt, row heights re-estimated by a forced style pass, and the
    /// title parts recomputed by RefreshView.
    /// </summary>
    public bool IsRuntimeTitleDisplayedByHost
    {
        get => _isRuntimeTitleDisplayedByHost;
        set
        {
            if (_isRuntimeTitleDisplayedByHost == value)
            {
                return;
            }

            _isRuntimeTitleDisplayedByHost = value;
            // Section layouts keep their own identity row and are not rebuilt here.
            if (_sections.Presentation == null)
            {
                RebuildStandardLayout();
            }

            ApplyLayoutStyle(_currentLayoutStyle, force: true);
            RefreshView();
        }
    }

    /// <summary>
    /// The controller gets the new security first so UpdatePresentation and BuildPlaceholder see
    /// it. The watch-list star is refreshed at once from the new security and then again when the
    /// async membership query returns; the alert state request is fire-and-forget, and the
    /// data-feed restart may be deferred.
    /// </summary>
    public Security security
    {
        get => _security;
        set
        {
            if (value == _security)
            {
                return;
            }

            _security = value;
            _controller.Security = value;
            // restart is false because the feed restart is requested further down by
            // RequestSecurityDataFeedRefresh; only the presentation declaration is synced here.
            UpdatePresentation(restart: false);
            if (_sections.Presentation != null || _presentationSource != null)
            {
                // Assigning the placeholder directly skips OnSnapshotChanged, so the popover close
                // and quote-row width reset there do not run on this path; they run when the
                // controller later emits a snapshot for the new security.
                _currentSnapshot = _controller.BuildPlaceholder();
                RefreshView();
            }

            RefreshWatchListHeaderButton();
            _ = RefreshWatchListMembershipAsync();
            _cloudWarnService?.RefreshSecurityStateAsync(value);
            RequestSecurityDataFeedRefresh();
        }
    }

    #endregion

    #region 构造与释放

    /// <summary>
    /// Builds the header with default SecurityHeaderSectionOptions.
    /// </summary>
    public SecurityHeaderWidget()
        : this(new SecurityHeaderSectionOptions())
    {
    }

    /// <summary>
    /// 按分区选项构建头栏；标准头栏与分区展示共用同一个行情控制器。
    /// </summary>
    internal SecurityHeaderWidget(SecurityHeaderSectionOptions sections)
    {
        // The watch-list service is resolved with GetService and used without null checks, while
        // the quote-mark, note and alert services use TryGetService and every use of them is
        // null-guarded.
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
        // Starts with DetailItemCount cells; EnsureDetailGridStructure appends more when a
        // declared presentation needs more than fifteen.
        _detailCells = [.. CreateDetailCells()];
        _codeBlock = CreateTextBlock();
        _nameBlock = CreateTextBlock();
        _identityBadgeHost = CreateBadgeHost();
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
            Spacing = QuoteCodeToNameSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = true
        };
        // Code, name, badges and alert button exist twice: once in the widget's own identity row
        // and once in the title stack given to the host. PopulateBadgeHost and
        // ApplyCloudWarnVisualState always update both copies together.
        _panelTitleCodeBlock = CreatePanelTitleTextBlock();
        _panelTitleNameBlock = CreatePanelTitleTextBlock();
        _panelTitleBadgeHost = CreateBadgeHost();
        _identityCloudWarnButton = CreateCloudWarnButton();
        _panelTitleCloudWarnButton = CreateCloudWarnButton();
        _domesticMarketTag = HeaderTagVisual.CreateTag(
            DomesticMarketTagForegroundBrushKey,
            DomesticMarketTagBackgroundBrushKey,
            DomesticMarketTagBorderBrushKey);
        _overseasMarketTag = HeaderTagVisual.CreateTag(
            OverseasMarketTagForegroundBrushKey,
            OverseasMarketTagBackgroundBrushKey,
            OverseasMarketTagBorderBrushKey);
        _marketTag = HeaderTagVisual.CreateTag(
            ExchangeMarketTagForegroundBrushKey,
            ExchangeMarketTagBackgroundBrushKey,
            ExchangeMarketTagBorderBrushKey);
        // Delay and main tags take explicit foreground, background and border keys; the arbitrage,
        // index and custom-arbitrage tags below share a single status brush.
        _delayTag = HeaderTagVisual.Create("延时", DelayTagForegroundBrushKey, DelayTagBackgroundBrushKey,
            DelayTagBorderBrushKey);
        _mainTag = HeaderTagVisual.Create("主", MainTagForegroundBrushKey, MainTagBackgroundBrushKey,
            MainTagBorderBrushKey);
        _arbitrageTag = HeaderTagVisual.Create("套利", "Brush.StatusInfo100");
        _commodityIndexTag = HeaderTagVisual.Create("商品指数", "Brush.StatusInfo100");
        _diyArbitrageTag = HeaderTagVisual.Create("自定义套利", "Brush.StatusInfo100");
        // Kept hidden: the visibility passes in this class set it false, and the star toggle is
        // the watch-list entry exposed to the host.
        _watchListButton = new FxButton
        {
            Content = "自选",
            IsVisible = false
        };
        _watchListHeaderButton = CreateWatchListHeaderButton();
        _latestBlock = CreateNumberTextBlock();
        _riseAmountBlock = CreateNumberTextBlock();
        _risePercentageBlock = CreateNumberTextBlock();
        // Starts hidden with the up arrow; UpdateRiseDirectionIcon swaps the key and colour from
        // the snapshot's percentage brush.
        _riseDirectionIcon = new GalvaRiaIcon(IconKeys.FillArrowUp, "Brush.TextSecondary", "Brush.TextSecondary")
        {
            SizePattern = IconSizePattern.Middle,
            IsVisible = false,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        _expandOverlay = new FxBorder
        {
            IsVisible = false
        };
        // Uses the same inactive key as the watch-list star, with the active key used on hover.
        _expandArrowIcon = new GalvaRiaIcon(IconKeys.CommonArrowDown, WatchListStarInactiveBrushKey, "Brush.IconActive")
        {
            SizePattern = IconSizePattern.Mini,
            IsVisible = false,
            IsHitTestVisible = false
        };
        // The BadSecurity sentinel makes every IsNullOrBad check fail until a real security
        // arrives, so the first RefreshView shows the empty state.
        _security = Security.BadSecurity;
        _currentSnapshot = SecurityHeaderSnapshot.Empty;
        _currentLayoutStyle = SecurityHeaderLayoutStyle.Standard;
        _currentPanelTitle = string.Empty;
        _isRuntimeTitleDisplayedByHost = true;
        // -1 means no number mark, matching the fallback used when the quote-mark service is
        // absent or returns none.
        _currentBadgeNumberMarkIndex = -1;
        _currentBadgeNoteText = string.Empty;
        _currentBadgeNoteTooltip = string.Empty;
        _widestDigit = '0';
        // NaN never compares equal, so the first ResolveWidestDigit call always measures instead
        // of returning the cached '0'.
        _widestDigitFontSize = double.NaN;
        _widestDigitWeight = FontWeight.Normal;
        _sectionFields = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowSpacing = 2, Margin = new Thickness(8, 4) };
        _sectionCells = [];
        _level2Tag = HeaderTagVisual.CreateTag("Brush.Cobalt1", "Brush.Cobalt10", "Brush.Cobalt6");
        _commissionValue = new FxTextBlock { Text = "--" };
        _commissionDifference = new FxTextBlock { Text = "--" };
        _largeOrderText = new FxTextBlock();
        _largeOrderVolume = new FxTextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        _largeOrderSide = new FxTextBlock();
        _sectionTools = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // _sections must be set before BuildLayout, which chooses the standard or section layout
        // from its Presentation value.
        _sections = sections;
        _controller = new SecurityHeaderController(sections);
        // Controls are arranged first, events wired second, and a forced style pass applied last
        // so sizes and fonts exist before the first RefreshView.
        BuildLayout();
        WireEvents();
        ApplyLayoutStyle(SecurityHeaderLayoutStyle.Standard, force: true);
        // Font sizes and brushes are read from the theme into fixed values, so on a theme change
        // the style, title typography and view are all applied again.
        this.BindThemeTokens(() =>
        {
            ApplyLayoutStyle(_currentLayoutStyle, force: true);
            ApplyPanelTitleTypography();
            RefreshView();
        });
        RefreshView();
    }

    /// <summary>
    /// 先同步展示声明，再启动头栏行情订阅。
    /// </summary>
    public override async void StartDataFeed()
    {
        try
        {
            _hasPendingSecurityDataFeedActivation = false;
            UpdatePresentation(restart: false);
            await _controller.StartAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[SecurityHeaderWidget] StartDataFeed failed: {ex}");
        }
    }

    /// <summary>
    /// Stops only the controller's subscription; presentation and service subscriptions stay in
    /// place until Dispose or detach.
    /// </summary>
    public override void StopDataFeed()
    {
        // 停止自身的 Header 订阅。
        _controller.Stop();
    }

    /// <summary>
    /// The header subscription does not depend on widget size, so size changes never restart the
    /// data feed.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        // 头栏行情订阅不依赖挂件尺寸，尺寸变化不重启数据流。
        return false;
    }

    /// <summary>
    /// A size change is when the UI may first become ready, so a restart deferred by
    /// RequestSecurityDataFeedRefresh is attempted here.
    /// </summary>
    public override void Widget_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        base.Widget_SizeChanged(sender, e);
        TryActivatePendingSecurityDataFeed();
    }

    public override void MarketInitial(string market)
    {
        // 匹配市场初始化后重启行情链路，避免保留切源前的数据。
        if (IsMatchedMarketInitial(market))
        {
            RestartDataFeed();
        }
    }

    /// <summary>
    /// In the Summary view the name is given whatever width is left after the root margins, the
    /// code text, the tool buttons and 4 units. Example: available 300, margins 8 + 8, code 60,
    /// tools 44 gives 300 - 16 - 60 - 44 - 4 = 176; a negative result is clamped to 0.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (_sections.Presentation == "Summary" && double.IsFinite(availableSize.Width))
        {
            _codeBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _sectionTools.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var nameWidth = Math.Max(0,
                availableSize.Width - _root.Margin.Left - _root.Margin.Right
                - _codeBlock.DesiredSize.Width - _sectionTools.DesiredSize.Width - 4);
            _nameBlock.MaxWidth = nameWidth;
            _identityNameHost.MaxWidth = nameWidth;
        }

        // Runs before base measuring so a size-driven style change is already applied to this
        // layout pass.
        SyncSizeDependentDetailLayout(availableSize);
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Undoes WireEvents handler by handler; the popover is closed and the presentation source
    /// released before the controller is disposed and base disposal runs.
    /// </summary>
    public override void Dispose()
    {
        CloseSectionPopover();
        UnsubscribePresentation();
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

    #endregion

    #region 数据流控制

    /// <summary>
    /// Three outcomes: no usable security clears any pending request and does nothing; a ready UI
    /// restarts now; otherwise the restart is remembered and TryActivatePendingSecurityDataFeed
    /// performs it on a later size change.
    /// </summary>
    private void RequestSecurityDataFeedRefresh()
    {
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

        _hasPendingSecurityDataFeedActivation = true;
    }

    /// <summary>
    /// Restarts only if a request is pending and the UI is now ready, clearing the flag first so
    /// one request causes at most one restart.
    /// </summary>
    private void TryActivatePendingSecurityDataFeed()
    {
        if (!_hasPendingSecurityDataFeedActivation || !IsUIStatusReady())
        {
            return;
        }

        _hasPendingSecurityDataFeedActivation = false;
        RestartDataFeed();
    }

    #endregion

    #region 布局

    /// <summary>
    /// The widget draws its own code and name row only when the host is not showing the runtime
    /// title.
    /// </summary>
    private bool ShouldShowWidgetIdentityRow => !_isRuntimeTitleDisplayedByHost;

    /// <summary>
    /// Shared parts are configured once; the standard or section arrangement is then chosen from
    /// the Presentation value before the root is placed in the chrome.
    /// </summary>
    private void BuildLayout()
    {
        _chrome.BorderThickness = new Thickness(0);
        _chrome.ClipToBounds = true;
        _chrome.Background = Brushes.Transparent;
        _chrome.SetBorderBrushKey("Brush.Border12");

        // A single star column; all rows stretch to the widget width.
        _root.ColumnDefinitions = new ColumnDefinitions("*");

        _topRow.ClipToBounds = true;
        ConfigureIdentityText();
        ConfigurePanelTitleText();
        ConfigureMarketTag();
        ConfigureActionButton();
        ConfigureQuoteText();
        ConfigureDetailSection();

        if (_sections.Presentation == null)
        {
            RebuildStandardLayout();
        }
        else
        {
            BuildSectionLayout();
        }

        _chrome.Child = _root;
        Content = _chrome;
    }

    /// <summary>
    /// Every subscription made here has a matching removal in Dispose; optional services are
    /// skipped when absent.
    /// </summary>
    private void WireEvents()
    {
        _controller.SnapshotChanged += OnSnapshotChanged;
        // A rise-type change only asks the controller to rebuild from cached data, not to restart
        // the feed.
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

    /// <summary>
    /// The Children.Count check stops repeated calls from adding the name, badges and alert button
    /// to the same host twice.
    /// </summary>
    private void ConfigureIdentityText()
    {
        _codeBlock.FontWeight = FontWeight.SemiBold;
        _codeBlock.SetForegroundKey("Brush.TextPrimary");
        _codeBlock.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        _codeBlock.VerticalAlignment = VerticalAlignment.Center;

        _nameBlock.FontWeight = FontWeight.Medium;
        _nameBlock.SetForegroundKey("Brush.SecurityName");
        _nameBlock.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        _nameBlock.VerticalAlignment = VerticalAlignment.Center;

        if (_identityNameHost.Children.Count == 0)
        {
            _identityNameHost.Children.Add(_nameBlock);
            _identityNameHost.Children.Add(_identityBadgeHost);
            _identityNameHost.Children.Add(_identityCloudWarnButton);
        }
    }

    /// <summary>
    /// Same guard as the identity host: children are added only on the first call.
    /// </summary>
    private void ConfigurePanelTitleText()
    {
        _panelTitleContent.SetMarginMetrics(ComponentMetricKeys.MarginSm, ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        if (_panelTitleContent.Children.Count == 0)
        {
            _panelTitleContent.Children.Add(_panelTitleCodeBlock);
            _panelTitleContent.Children.Add(_panelTitleNameBlock);
            _panelTitleContent.Children.Add(_panelTitleBadgeHost);
            _panelTitleContent.Children.Add(_panelTitleCloudWarnButton);
        }

        // Preserved foreground bindings stop the theme binder from replacing the code and name
        // brushes chosen later by RefreshSecurityNameBrushes.
        FxComponentThemeBinder.SetPreserveForegroundBinding(_panelTitleCodeBlock, true);
        FxComponentThemeBinder.SetPreserveForegroundBinding(_panelTitleNameBlock, true);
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
        // Styles the hidden watch-list button; the tooltip set below is on the star toggle, and
        // RefreshWatchListHeaderButton replaces it on every refresh.
        _watchListButton.SetBackgroundKey("Brush.SurfacePrimary");
        _watchListButton.SetBorderBrushKey("Brush.Border12");
        _watchListButton.SetForegroundKey("Brush.TextSecondary");
        _watchListButton.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(_watchListHeaderButton, "添加自选");
    }

    private void ConfigureQuoteText()
    {
        // 这些文本块显式拥有语义色，避免后续样式重置时丢掉前景绑定。
        FxComponentThemeBinder.SetPreserveForegroundBinding(_latestBlock, true);
        FxComponentThemeBinder.SetPreserveForegroundBinding(_riseAmountBlock, true);
        FxComponentThemeBinder.SetPreserveForegroundBinding(_risePercentageBlock, true);
        // Quote numbers use a dynamic font resource so they follow the theme font for figures.
        ApplyNumericFontFamily(_latestBlock);
        ApplyNumericFontFamily(_riseAmountBlock);
        ApplyNumericFontFamily(_risePercentageBlock);
        _latestBlock.FontWeight = FontWeight.SemiBold;
        // The hand cursor marks the latest price as clickable; a left click opens the price order
        // box through OnLatestBlockPointerPressed.
        _latestBlock.Cursor = new Cursor(StandardCursorType.Hand);
        _latestBlock.VerticalAlignment = VerticalAlignment.Bottom;
        _latestBlock.TextAlignment = TextAlignment.Left;
        _latestBlock.HorizontalAlignment = HorizontalAlignment.Left;
        _riseAmountBlock.FontWeight = FontWeight.Medium;
        _riseAmountBlock.VerticalAlignment = VerticalAlignment.Bottom;
        _risePercentageBlock.FontWeight = FontWeight.Medium;
        _risePercentageBlock.VerticalAlignment = VerticalAlignment.Bottom;
    }

    /// <summary>
    /// Vertical scrolling starts disabled; ApplyDetailViewportHeight turns it to Auto only after
    /// the host grants ExpandedWithVerticalScroll.
    /// </summary>
    private void ConfigureDetailSection()
    {
        _detailViewport.IsVisible = false;
        _detailViewport.ClipToBounds = true;
        _detailViewport.Padding = DetailContentPaddingTemplate;
        _detailScrollViewer.Content = _detailGrid;
        _detailScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _detailScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _detailViewport.Child = _detailScrollViewer;
        _detailGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
        _expandArrowIcon.IconKey = IconKeys.CommonArrowDown;
        _expandArrowIcon.HorizontalAlignment = HorizontalAlignment.Center;
        _expandArrowIcon.VerticalAlignment = VerticalAlignment.Center;
        _expandOverlay.IsHitTestVisible = true;
        _expandOverlay.Cursor = ExpandOverlayHandCursor;
        _expandOverlay.Child = _expandArrowIcon;
        _expandOverlay.SetBackgroundKey("Brush.SurfaceSecondary");
    }

    /// <summary>
    /// Clears every container because this is called again when the host-title flag flips; clearing
    /// the detail grid's children also makes EnsureDetailGridStructure skip its fast path and
    /// rebuild.
    /// </summary>
    private void RebuildStandardLayout()
    {
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _topRow.Children.Clear();
        _topRow.ColumnDefinitions.Clear();
        _bottomRow.Children.Clear();
        _bottomRow.ColumnDefinitions.Clear();
        _detailViewport.Height = double.NaN;
        _detailViewport.MaxHeight = double.PositiveInfinity;
        _detailGrid.Children.Clear();
        _detailGrid.RowDefinitions.Clear();
        _detailGrid.ColumnDefinitions.Clear();
        _identityNameHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        BuildDoubleLineLayout();
    }

    /// <summary>
    /// Rows are an optional identity row, then quote (Auto), detail grid (star) and expand arrow
    /// (Auto). With the identity row the indexes are 1, 2 and 3; without it, 0, 1 and 2.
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

        var topRowIndex = ShouldShowWidgetIdentityRow ? 1 : 0;
        var detailRowIndex = ShouldShowWidgetIdentityRow ? 2 : 1;
        var expandRowIndex = ShouldShowWidgetIdentityRow ? 3 : 2;

        if (ShouldShowWidgetIdentityRow)
        {
            // The code column sizes to its text and the name host takes the rest, so long names
            // are trimmed rather than the code.
            _bottomRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _bottomRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            AddRowChild(_bottomRow, _codeBlock, 0, new Thickness(0, 0, QuoteCodeToNameSpacing, 0));
            AddRowChild(_bottomRow, _identityNameHost, 1, new Thickness(0));
            Grid.SetRow(_bottomRow, 0);
            _root.Children.Add(_bottomRow);
        }

        // Fourteen columns: 0 to 3 hold price, change, percentage and arrow, column 4 is an empty
        // star spacer that pushes the tags in 5 to 12 and the button in 13 to the right edge.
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

        AddRowChild(_topRow, _latestBlock, 0, new Thickness(0, 0, QuoteLatestToRiseAmountSpacing, 0));
        AddRowChild(_topRow, _riseAmountBlock, 1, new Thickness(0, 0, QuoteRiseAmountToRisePercentageSpacing, 0));
        AddRowChild(_topRow, _risePercentageBlock, 2, new Thickness(0, 0, QuoteRisePercentageToDirectionIconSpacing, 0));
        AddRowChild(_topRow, _riseDirectionIcon, 3,
            new Thickness(0, 0, QuoteRisePercentageToDirectionIconSpacing, RiseDirectionIconLift));
        AddRowChild(_topRow, _domesticMarketTag, 5, new Thickness(0, 0, 4, 0));
        AddRowChild(_topRow, _overseasMarketTag, 6, new Thickness(0, 0, 4, 0));
        AddRowChild(_topRow, _marketTag, 7, new Thickness(0, 0, 4, 0));
        AddRowChild(_topRow, _delayTag.Root, 8, new Thickness(0, 0, 4, 0));
        AddRowChild(_topRow, _mainTag.Root, 9, new Thickness(0, 0, 4, 0));
        AddRowChild(_topRow, _arbitrageTag.Root, 10, new Thickness(0, 0, 4, 0));
        AddRowChild(_topRow, _commodityIndexTag.Root, 11, new Thickness(0, 0, 4, 0));
        // The last tag gets a wider right margin to separate the tag run from the watch-list
        // button.
        AddRowChild(_topRow, _diyArbitrageTag.Root, 12, new Thickness(0, 0, 10, 0));
        AddRowChild(_topRow, _watchListButton, 13, new Thickness(0));

        Grid.SetRow(_topRow, topRowIndex);
        Grid.SetRow(_detailViewport, detailRowIndex);
        Grid.SetRow(_expandOverlay, expandRowIndex);
        _root.Children.Add(_topRow);
        _root.Children.Add(_detailViewport);
        _root.Children.Add(_expandOverlay);
        // The detail grid is rebuilt for the current style and snapshot straight after the rows
        // are placed.
        ApplyDetailLayout();
    }

    /// <summary>
    /// Sets the margin and column before the control is measured; the grid row is left at its
    /// default of 0.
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
    /// Section views delegate to UpdateSectionDetails. For the standard view nothing happens when
    /// the style hides the grid; otherwise columns and rows are resolved, the grid structure is
    /// ensured, spacing and viewport height set, cell styles applied and the current items pushed
    /// again.
    /// </summary>
    private void ApplyDetailLayout()
    {
        if (_sections.Presentation != null)
        {
            UpdateSectionDetails(_currentSnapshot.DetailItems);
            return;
        }

        if (!_currentLayoutStyle.ShowDetailGrid)
        {
            return;
        }

        var columnCount = _currentLayoutStyle.DetailColumnCount;
        var rowCount = ResolveDetailRowCount(columnCount);
        EnsureDetailGridStructure(columnCount, rowCount);
        _detailGrid.RowSpacing = ResolveDetailRowSpacing(_currentLayoutStyle, rowCount);
        _detailGrid.ColumnSpacing = DetailDefaultColumnSpacing;
        ApplyDetailViewportHeight(_currentLayoutStyle, rowCount);

        foreach (var cell in _detailCells)
        {
            cell.ApplyStyle(_currentLayoutStyle);
        }

        ReapplyCurrentDetailItems();
    }

    /// <summary>
    /// A snapshot without a usable security falls back to the empty snapshot's items so no stale
    /// values stay in the cells.
    /// </summary>
    private void ReapplyCurrentDetailItems()
    {
        UpdateDetailItems(Security.IsNullOrBad(_currentSnapshot.Security)
            ? SecurityHeaderSnapshot.Empty.DetailItems
            : _currentSnapshot.DetailItems);
    }

    /// <summary>
    /// Rows are items divided by columns, rounded up, with columns clamped to at least 1. Example:
    /// 14 items in 3 columns gives ceil(4.67) = 5 rows; 0 items gives 0 rows.
    /// </summary>
    private int ResolveDetailRowCount(int columnCount)
    {
        return (int)Math.Ceiling(_currentSnapshot.DetailItems.Count / (double)Math.Max(1, columnCount));
    }

    /// <summary>
    /// With a declared presentation every item is laid out row by row; without one at most fifteen
    /// are laid out column by column. Example with index 6: ordered in 3 columns gives column 0,
    /// row 2; unordered with 5 rows gives column 1, row 1. With no items both counts are 0 and
    /// nothing is placed.
    /// </summary>
    private void EnsureDetailGridStructure(int columnCount, int rowCount)
    {
        var orderedLayout = _controller.Presentation != null;
        var requiredCellCount = orderedLayout
            ? _currentSnapshot.DetailItems.Count
            : Math.Min(_currentSnapshot.DetailItems.Count, DetailItemCount);
        // The cell list only grows; extra cells stay out of the grid but UpdateDetailItems still
        // writes placeholders into them.
        while (_detailCells.Count < requiredCellCount)
        {
            _detailCells.Add(new SecurityHeaderDetailCell());
        }

        // Fast path: nothing is rebuilt when the ordering mode, cell count and row and column
        // counts already match.
        if (_usesOrderedDetailLayout == orderedLayout
            && _detailGrid.Children.Count == requiredCellCount
            && _detailGrid.ColumnDefinitions.Count == columnCount
            && _detailGrid.RowDefinitions.Count == rowCount)
        {
            return;
        }

        _usesOrderedDetailLayout = orderedLayout;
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

        for (var index = 0; index < requiredCellCount; index++)
        {
            var column = orderedLayout ? index % columnCount : index / rowCount;
            var row = orderedLayout ? index / columnCount : index % rowCount;
            var cell = _detailCells[index];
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
    /// Before the first usable size, the height is left automatic and the expand arrow hidden.
    /// Otherwise content height is 15 per row plus spacing between rows; example: 5 rows with
    /// spacing 6 gives 75 + 24 = 99, which overflows a 90-unit area. The arrow shows when expanded
    /// or overflowing.
    /// </summary>
    private void ApplyDetailViewportHeight(SecurityHeaderLayoutStyle style, int rowCount)
    {
        if (_lastKnownSize.Height <= 0)
        {
            _detailViewport.Height = double.NaN;
            _expandOverlay.IsVisible = false;
            _expandArrowIcon.IsVisible = false;
            _isDetailOverflowing = false;
            return;
        }

        var contentHeight = DetailItemHeight * rowCount + _detailGrid.RowSpacing * Math.Max(0, rowCount - 1);
        var availableHeight = ResolveAvailableDetailViewportHeight(style);
        var viewportContentHeight = ResolveDetailContentHeight(availableHeight);
        _isDetailOverflowing = viewportContentHeight < contentHeight;
        var showExpandButton = _isHostExpanded || _isDetailOverflowing;
        _detailViewport.Height = double.NaN;
        // Scrolling follows the host's grant; when it is withdrawn the offset is reset to the top
        // so the grid is not left part-scrolled with no scrollbar.
        _detailScrollViewer.VerticalScrollBarVisibility = _isDetailScrollEnabled
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
        if (!_isDetailScrollEnabled)
        {
            if (Math.Abs(_detailScrollViewer.Offset.Y) > 0.1)
            {
                _detailScrollViewer.Offset = new Vector(_detailScrollViewer.Offset.X, 0);
            }
        }
        // The overlay stays visible as a strip but ignores clicks and shows the arrow cursor when
        // there is nothing to expand or collapse.
        _expandOverlay.IsHitTestVisible = showExpandButton;
        _expandOverlay.Cursor = showExpandButton ? ExpandOverlayHandCursor : ExpandOverlayArrowCursor;
        _expandArrowIcon.IsVisible = showExpandButton;
        // While expanded the arrow points up to offer collapse.
        _expandArrowIcon.IconKey = _isHostExpanded ? IconKeys.CommonArrowUp : IconKeys.CommonArrowDown;
    }

    /// <summary>
    /// Subtracts the chrome padding, the estimated quote row, the expand strip, and one
    /// quote-detail gap for each of them, plus the identity row and its gap when shown. Example
    /// with a height of 160, padding 8 + 8, quote row 24, strip 16 and gaps of 8: 160 - (8 + 8 + 24
    /// + 8 + 16 + 8) = 88.
    /// </summary>
    private double ResolveAvailableDetailViewportHeight(SecurityHeaderLayoutStyle style)
    {
        var chromePadding = ResolveChromePadding(style);
        var reservedHeight = chromePadding.Top
            + chromePadding.Bottom
            + EstimateQuoteRowHeight(style)
            + ResolveQuoteDetailSpacing();
        if (ShouldShowWidgetIdentityRow)
        {
            reservedHeight += EstimateIdentityRowHeight(style) + ResolveQuoteDetailSpacing();
        }

        reservedHeight += style.ExpandButtonHeight + ResolveQuoteDetailSpacing();

        return Math.Max(0, _lastKnownSize.Height - reservedHeight);
    }

    /// <summary>
    /// Removes the viewport padding; clamped at 0 so a very small panel never yields a negative
    /// height.
    /// </summary>
    private double ResolveDetailContentHeight(double viewportHeight)
    {
        var padding = _detailViewport.Padding;
        return Math.Max(0, viewportHeight - padding.Top - padding.Bottom);
    }

    /// <summary>
    /// Estimate only: the larger of the latest-price line height and the tag height, not a measured
    /// value.
    /// </summary>
    private static double EstimateQuoteRowHeight(SecurityHeaderLayoutStyle style)
    {
        return Math.Max(
            Themes.Fonts[style.LatestFontSizeKey] + style.QuoteLineHeightPadding,
            style.TagHeight);
    }

    /// <summary>
    /// Uses the larger of the code and name font sizes plus the style's line padding.
    /// </summary>
    private static double EstimateIdentityRowHeight(SecurityHeaderLayoutStyle style)
    {
        return Math.Max(
            Themes.Fonts[style.CodeFontSizeKey],
            Themes.Fonts[style.NameFontSizeKey]) + style.QuoteLineHeightPadding;
    }

    /// <summary>
    /// Only the top padding comes from the theme metric; the other sides come from the style.
    /// </summary>
    private static Thickness ResolveChromePadding(SecurityHeaderLayoutStyle style)
    {
        var topPadding = ThemeMetricExtension.EvaluateMetricExpression(QuoteTopPaddingMetricKey);
        return new Thickness(style.Padding.Left, topPadding, style.Padding.Right, style.Padding.Bottom);
    }

    private static double ResolveQuoteDetailSpacing()
    {
        return ThemeMetricExtension.EvaluateMetricExpression(QuoteDetailSpacingMetricKey);
    }

    /// <summary>
    /// Cells past the snapshot's item count receive a "--" placeholder item, so a shorter snapshot
    /// never leaves old values in trailing cells.
    /// </summary>
    private void UpdateDetailItems(IReadOnlyList<SecurityHeaderDetailItem> items)
    {
        if (_sections.Presentation != null)
        {
            UpdateSectionDetails(items);
            return;
        }
        for (var index = 0; index < _detailCells.Count; index++)
        {
            var item = index < items.Count
                ? items[index]
                : new SecurityHeaderDetailItem(string.Empty, "--", "Brush.TextSecondary", false);
            _detailCells[index].ApplyItem(item);
        }
    }

    /// <summary>
    /// Single line with no wrapping so header rows keep a fixed height.
    /// </summary>
    private static TextBlock CreateTextBlock()
    {
        return new FxTextBlock
        {
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap
        };
    }

    /// <summary>
    /// Same single-line settings, but on the number text block type used for quote figures.
    /// </summary>
    private static TextBlock CreateNumberTextBlock()
    {
        return new FxNumberTextBlock
        {
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap
        };
    }

    /// <summary>
    /// The preserve flag keeps the theme binder from resetting the font family that is bound here
    /// to the theme resource.
    /// </summary>
    private static void ApplyNumericFontFamily(TextBlock block)
    {
        FxComponentThemeBinder.SetPreserveFontFamilyBinding(block, true);
        block.Bind(TextBlock.FontFamilyProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
    }

    /// <summary>
    /// The reserved width is recomputed on every text change so the width tracks the number of
    /// characters.
    /// </summary>
    private void ApplyLatestPriceText(string text)
    {
        _latestBlock.Text = text;
        UpdateLatestReservedWidth();
    }

    /// <summary>
    /// Fixes the width to the text with every digit replaced by the widest digit, rounded up, so
    /// the price does not shift neighbours as digits change. Example: if '8' were widest, "3125.5"
    /// is measured as "8888.8". Empty text or an unusable font falls back to automatic width.
    /// </summary>
    private void UpdateLatestReservedWidth()
    {
        var sample = _latestBlock.Text;
        var fontSize = _latestBlock.FontSize;
        var fontFamily = _latestBlock.FontFamily;
        if (string.IsNullOrEmpty(sample) || !double.IsFinite(fontSize) || fontSize <= 0 || fontFamily is null)
        {
            _latestBlock.Width = double.NaN;
            return;
        }

        var typeface = new Typeface(fontFamily, _latestBlock.FontStyle, _latestBlock.FontWeight,
            _latestBlock.FontStretch);
        var digit = ResolveWidestDigit(typeface, fontSize);
        var chars = sample.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsDigit(chars[i]))
            {
                chars[i] = digit;
            }
        }

        var reserved = MeasureTextWidth(new string(chars), typeface, fontSize);
        _latestBlock.Width = Math.Ceiling(reserved);
    }

    /// <summary>
    /// Measures '0' to '9' once and caches the widest; ties keep the lower digit because the
    /// comparison is strict. The cache is keyed by font size and weight, so a family or style
    /// change alone reuses the cached digit.
    /// </summary>
    private char ResolveWidestDigit(Typeface typeface, double fontSize)
    {
        if (_widestDigitFontSize == fontSize && _widestDigitWeight == typeface.Weight)
        {
            return _widestDigit;
        }

        var widest = '0';
        var widestWidth = -1.0;
        for (var digit = '0'; digit <= '9'; digit++)
        {
            var width = MeasureTextWidth(digit.ToString(), typeface, fontSize);
            if (width > widestWidth)
            {
                widestWidth = width;
                widest = digit;
            }
        }

        _widestDigit = widest;
        _widestDigitFontSize = fontSize;
        _widestDigitWeight = typeface.Weight;
        return widest;
    }

    /// <summary>
    /// Measures with the current culture, left-to-right and no brush; only the width of the text is
    /// used.
    /// </summary>
    private static double MeasureTextWidth(string text, Typeface typeface, double fontSize)
    {
        var formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, fontSize, null);
        return formattedText.Width;
    }

    #endregion

    #region 快照应用与样式

    /// <summary>
    /// Equal snapshots are ignored. The grid structure is rebuilt only when the detail item count
    /// changes; a change of security also closes the large-order popover and resets the quote row's
    /// reserved width so the new security is not laid out against the old one's width.
    /// </summary>
    private void OnSnapshotChanged(SecurityHeaderSnapshot snapshot)
    {
        if (_currentSnapshot == snapshot)
        {
            return;
        }

        var detailLayoutChanged = _currentSnapshot.DetailItems.Count != snapshot.DetailItems.Count;
        if (_currentSnapshot.Security != snapshot.Security)
        {
            CloseSectionPopover();
            _sectionQuoteRow?.ResetLeadingWidth();
        }
        _currentSnapshot = snapshot;
        if (detailLayoutChanged)
        {
            ApplyDetailLayout();
        }

        RefreshView();
    }

    /// <summary>
    /// Applies only to the standard view and ignores zero or infinite sizes. A different style gets
    /// a full forced pass; otherwise a height change over half a unit only re-estimates the
    /// viewport.
    /// </summary>
    private void SyncSizeDependentDetailLayout(Size size)
    {
        if (_sections.Presentation != null)
        {
            return;
        }

        if (!IsUsableLayoutSize(size))
        {
            return;
        }

        // The previous size is kept before overwriting so the height comparison below uses the old
        // value.
        var previousSize = _lastKnownSize;
        var nextStyle = ResolveDetailLayoutStyle(size);
        _lastKnownSize = size;
        ApplyInteractiveHeightResizeState(size.Height);

        if (nextStyle != _currentLayoutStyle)
        {
            ApplyLayoutStyle(nextStyle, force: true);
            return;
        }

        if (Math.Abs(previousSize.Height - size.Height) > 0.5)
        {
            UpdateDetailViewportLayout(nextStyle);
        }
    }

    private static bool IsUsableLayoutSize(Size size)
    {
        return size.Width > 0 && size.Height > 0 && double.IsFinite(size.Width) && double.IsFinite(size.Height);
    }

    /// <summary>
    /// Only during a user drag that has moved the height by more than half a unit: the expanded
    /// state and scroll grant are dropped, because the host height is no longer the one requested.
    /// </summary>
    private void ApplyInteractiveHeightResizeState(double currentHeight)
    {
        if (_interactiveResizeStartHeight is not { } startHeight
            || currentHeight <= 0
            || Math.Abs(currentHeight - startHeight) <= 0.5)
        {
            return;
        }

        _isHostExpanded = false;
        _isDetailScrollEnabled = false;
    }

    /// <summary>
    /// Section views only reapply their typography. For the standard view the call is skipped when
    /// the style is unchanged and not forced; otherwise padding, spacing, fonts, tags, button
    /// metrics and the detail grid are all reapplied in that order.
    /// </summary>
    private void ApplyLayoutStyle(SecurityHeaderLayoutStyle style, bool force = false)
    {
        if (_sections.Presentation != null)
        {
            ApplySectionTypography();
            return;
        }

        if (!force && _currentLayoutStyle == style)
        {
            return;
        }

        _currentLayoutStyle = style;
        // Automatic height: the host panel, not the chrome, decides the header's height.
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
        ApplyDetailLayout();
        RefreshDynamicVisibility();
    }

    /// <summary>
    /// Lighter than ApplyLayoutStyle: recomputes only spacing and viewport height, leaving grid
    /// structure and cell styles alone.
    /// </summary>
    private void UpdateDetailViewportLayout(SecurityHeaderLayoutStyle style)
    {
        if (!style.ShowDetailGrid)
        {
            return;
        }

        var rowCount = ResolveDetailRowCount(style.DetailColumnCount);
        _detailGrid.RowSpacing = ResolveDetailRowSpacing(style, rowCount);
        ApplyDetailViewportHeight(style, rowCount);
    }

    /// <summary>
    /// A snapshot without a usable security switches to the empty state. Otherwise each control is
    /// filled from the snapshot, brushes are looked up by key, and visibility is recomputed last so
    /// it sees the new values.
    /// </summary>
    private void RefreshView()
    {
        if (Security.IsNullOrBad(_currentSnapshot.Security))
        {
            ApplyEmptyState();
            return;
        }

        IsVisible = true;
        _codeBlock.Text = _currentSnapshot.DisplayCode;
        _nameBlock.Text = _currentSnapshot.Name;
        RefreshCloudWarnVisualState();
        _marketTag.Content = _currentSnapshot.MarketText;
        ApplyLatestPriceText(_currentSnapshot.LatestText);
        // Brushes are read once by key rather than bound, so theme changes rely on the theme
        // callback calling RefreshView again.
        _latestBlock.Foreground = Themes.Brushes[_currentSnapshot.LatestBrushKey];
        _riseAmountBlock.Text = _currentSnapshot.RiseAmountText;
        _riseAmountBlock.Foreground = Themes.Brushes[_currentSnapshot.RiseAmountBrushKey];
        _risePercentageBlock.Text = _currentSnapshot.RisePercentageText;
        _risePercentageBlock.Foreground = Themes.Brushes[_currentSnapshot.RisePercentageBrushKey];
        UpdateRiseDirectionIcon(_currentSnapshot.RisePercentageBrushKey);
        UpdateDetailItems(_currentSnapshot.DetailItems);
        UpdatePanelTitle();
        _commissionValue.Text = _currentSnapshot.CommissionText;
        _commissionValue.SetForegroundKey(_currentSnapshot.CommissionBrushKey);
        _commissionDifference.Text = _currentSnapshot.CommissionDifferenceText;
        _commissionDifference.SetForegroundKey(_currentSnapshot.CommissionDifferenceBrushKey);
        _largeOrderText.Text = _currentSnapshot.LargeOrderPriceText;
        _largeOrderVolume.Text = _currentSnapshot.LargeOrderVolumeText;
        _largeOrderVolume.SetForegroundKey(_currentSnapshot.LargeOrderBrushKey);
        _largeOrderSide.Text = _currentSnapshot.LargeOrderSide;
        RefreshDynamicVisibility();
    }

    /// <summary>
    /// The widget stays visible with dashes and a prompt in place of data, and every tag, badge and
    /// the detail area are hidden.
    /// </summary>
    private void ApplyEmptyState()
    {
        IsVisible = true;
        if (_commissionRow is not null) _commissionRow.IsVisible = false;
        if (_largeOrderHint is not null) _largeOrderHint.IsVisible = false;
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
        _riseDirectionIcon.IconKey = string.Empty;
        RefreshCloudWarnVisualState();
        UpdateDetailItems(SecurityHeaderSnapshot.Empty.DetailItems);
        UpdatePanelTitle();
        _domesticMarketTag.IsVisible = false;
        _overseasMarketTag.IsVisible = false;
        _marketTag.IsVisible = false;
        _level2Tag.IsVisible = false;
        _delayTag.Root.IsVisible = false;
        _mainTag.Root.IsVisible = false;
        _arbitrageTag.Root.IsVisible = false;
        _commodityIndexTag.Root.IsVisible = false;
        _diyArbitrageTag.Root.IsVisible = false;
        _watchListButton.IsVisible = false;
        _detailViewport.IsVisible = false;
        _expandOverlay.IsVisible = false;
        _codeBlock.IsVisible = ShouldShowWidgetIdentityRow;
        _nameBlock.IsVisible = ShouldShowWidgetIdentityRow;
        _riseAmountBlock.IsVisible = ShouldShowRiseDetails();
        _risePercentageBlock.IsVisible = ShouldShowRiseDetails();
    }

    /// <summary>
    /// Section views use their own rules. In the standard view each tag needs a usable security,
    /// the style's permission for its tag group, and the matching snapshot flag.
    /// </summary>
    private void RefreshDynamicVisibility()
    {
        if (_sections.Presentation != null)
        {
            RefreshSectionVisibility();
            return;
        }

        var hasSecurity = !Security.IsNullOrBad(_currentSnapshot.Security);
        var showRiseDetails = ShouldShowRiseDetails();
        _domesticMarketTag.IsVisible = hasSecurity && _currentLayoutStyle.ShowMarketTag && _currentSnapshot.IsDomesticFuturesMarket;
        _overseasMarketTag.IsVisible = hasSecurity && _currentLayoutStyle.ShowMarketTag && _currentSnapshot.IsOverseasMarket;
        _marketTag.IsVisible = hasSecurity && _currentLayoutStyle.ShowMarketTag && !string.IsNullOrWhiteSpace(_currentSnapshot.MarketText);
        _delayTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowAuxiliaryTags && _currentSnapshot.IsDelayed;
        _mainTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowAuxiliaryTags && _currentSnapshot.IsMainContract;
        _arbitrageTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowAuxiliaryTags && _currentSnapshot.IsArbitrage;
        _commodityIndexTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowExtendedTags
            && _currentSnapshot.IsCommodityIndex;
        _diyArbitrageTag.Root.IsVisible = hasSecurity && _currentLayoutStyle.ShowExtendedTags
            && _currentSnapshot.IsDiyArbitrage;
        _watchListButton.IsVisible = false;
        _codeBlock.IsVisible = ShouldShowWidgetIdentityRow;
        _nameBlock.IsVisible = ShouldShowWidgetIdentityRow;
        // When a presentation is declared, an empty item list also hides the grid and the expand
        // strip.
        var detailVisible = hasSecurity && _currentLayoutStyle.ShowDetailGrid
            && (_controller.Presentation == null || _currentSnapshot.DetailItems.Count > 0);
        _detailViewport.IsVisible = detailVisible;
        _expandOverlay.IsVisible = detailVisible;
        _riseAmountBlock.IsVisible = showRiseDetails;
        _risePercentageBlock.IsVisible = showRiseDetails;
        // The arrow is shown only when a direction icon was chosen for the current brush key.
        _riseDirectionIcon.IsVisible = showRiseDetails && !string.IsNullOrWhiteSpace(_riseDirectionIcon.IconKey);
    }

    /// <summary>
    /// Code, name, latest price and both change texts are styled from the same layout style.
    /// </summary>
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
        // Line height is font size plus the style's padding, which is the same sum
        // EstimateIdentityRowHeight uses.
        _codeBlock.LineHeight = Themes.Fonts[style.CodeFontSizeKey] + style.QuoteLineHeightPadding;
    }

    private void ApplyNameTypography(SecurityHeaderLayoutStyle style)
    {
        ApplyFontSize(_nameBlock, style.NameFontSizeKey);
        _nameBlock.FontWeight = FontWeight.Medium;
        _nameBlock.LineHeight = Themes.Fonts[style.NameFontSizeKey] + style.QuoteLineHeightPadding;
        _nameBlock.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
    }

    private void ApplyLatestTypography(SecurityHeaderLayoutStyle style)
    {
        ApplyQuoteTypography(_latestBlock, style.LatestFontSizeKey, FontWeight.SemiBold, style.QuoteLineHeightPadding);
        // The price font may have changed, so the reserved width is measured again.
        UpdateLatestReservedWidth();
    }

    private void ApplyRiseAmountTypography(SecurityHeaderLayoutStyle style)
    {
        ApplyQuoteTypography(_riseAmountBlock, style.ChangeFontSizeKey, FontWeight.Medium, style.QuoteLineHeightPadding);
    }

    private void ApplyRisePercentageTypography(SecurityHeaderLayoutStyle style)
    {
        ApplyQuoteTypography(_risePercentageBlock, style.ChangeFontSizeKey, FontWeight.Medium
            , style.QuoteLineHeightPadding);
    }

    /// <summary>
    /// Sets the font size, number text class, weight and a line height of font size plus padding.
    /// </summary>
    private void ApplyQuoteTypography(TextBlock textBlock, string fontSizeKey, FontWeight fontWeight,
        double lineHeightPadding)
    {
        ApplyFontSize(textBlock, fontSizeKey);
        textBlock.Classes.Set("fx-number-text", true);
        textBlock.FontWeight = fontWeight;
        textBlock.LineHeight = Themes.Fonts[fontSizeKey] + lineHeightPadding;
    }

    /// <summary>
    /// SetCurrentValue changes the value without removing existing bindings, and the preserve flag
    /// stops the theme binder from resetting it.
    /// </summary>
    private static void ApplyFontSize(TextBlock textBlock, string fontSizeKey)
    {
        FxComponentThemeBinder.SetPreserveFontSizeBinding(textBlock, true);
        textBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[fontSizeKey]);
    }

    private static Thickness ResolveDetailContentPadding(SecurityHeaderLayoutStyle style)
    {
        return DetailContentPaddingTemplate;
    }

    #endregion

    #region 涨跌视觉与面板标题

    private const string RiseIconColorKey = "Brush.DataRise";
    private const string FallIconColorKey = "Brush.DataFall";

    private static bool IsFallBrushKey(string brushKey)
    {
        return string.Equals(brushKey, FallIconColorKey, StringComparison.Ordinal)
               || string.Equals(brushKey, "Brush.CandleFall", StringComparison.Ordinal);
    }

    private bool ShouldShowRiseDetails()
    {
        return _currentLayoutStyle.ShowRiseDetails;
    }

    /// <summary>
    /// The data-rise key gives an up arrow and the data-fall key a down arrow, both filled with
    /// that same brush; any other key hides the arrow and clears its icon.
    /// </summary>
    private void UpdateRiseDirectionIcon(string brushKey)
    {
        var iconKey = ResolveRiseDirectionIconKey(brushKey);
        if (iconKey is null)
        {
            _riseDirectionIcon.IsVisible = false;
            _riseDirectionIcon.IconKey = string.Empty;
            return;
        }

        _riseDirectionIcon.IconKey = iconKey;
        _riseDirectionIcon.FillColorKey = brushKey;
        _riseDirectionIcon.HoverFillResourceKey = brushKey;
        _riseDirectionIcon.IsVisible = ShouldShowRiseDetails();
    }

    private static string? ResolveRiseDirectionIconKey(string brushKey)
    {
        return brushKey switch
        {
            RiseIconColorKey => IconKeys.FillArrowUp,
            FallIconColorKey => IconKeys.FillArrowDown,
            _ => null
        };
    }

    /// <summary>
    /// Example: code "A1", name "Alpha" gives the title "A1 Alpha". With an empty name the code
    /// stays in the code block, the name block is hidden and the title is "A1". With no code the
    /// name block shows the name. Fields views keep their fixed label.
    /// </summary>
    private void UpdatePanelTitle()
    {
        var (codeText, nameText) = ResolvePanelTitleParts();
        var title = _sections.Presentation == "Fields" ? "关键数据" : ResolvePanelTitle();
        var showCodePrefix = !string.IsNullOrWhiteSpace(codeText);
        _panelTitleCodeBlock.Text = showCodePrefix ? codeText : string.Empty;
        _panelTitleCodeBlock.IsVisible = showCodePrefix;
        var panelNameText = !string.IsNullOrWhiteSpace(nameText) ? nameText
            : !showCodePrefix ? codeText
            : string.Empty;
        _panelTitleNameBlock.Text = panelNameText;
        _panelTitleNameBlock.IsVisible = !string.IsNullOrWhiteSpace(panelNameText);
        RefreshSecurityNameVisualState();
        // The event fires only on a real change in the title text.
        if (_currentPanelTitle == title)
        {
            return;
        }

        _currentPanelTitle = title;
        TitleChanged?.Invoke(_currentPanelTitle);
    }

    /// <summary>
    /// When the widget draws its own identity row the code is left out of the panel title. A code
    /// equal to the name is also dropped so the title never reads "X X".
    /// </summary>
    private (string CodeText, string NameText) ResolvePanelTitleParts()
    {
        var name = _currentSnapshot.Name?.Trim() ?? string.Empty;
        if (!_isRuntimeTitleDisplayedByHost)
        {
            return (string.Empty, name);
        }

        var code = _currentSnapshot.DisplayCode?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code) || string.Equals(code, name, StringComparison.Ordinal))
        {
            return (string.Empty, name);
        }

        return (code, name);
    }

    /// <summary>
    /// Joins code and name with one space, or returns whichever of them is present.
    /// </summary>
    private string ResolvePanelTitle()
    {
        var (codeText, nameText) = ResolvePanelTitleParts();
        if (string.IsNullOrWhiteSpace(codeText))
        {
            return nameText;
        }

        return string.IsNullOrWhiteSpace(nameText) ? codeText : (codeText + " " + nameText);
    }

    /// <summary>
    /// Both title blocks use the Normal font size with the title line padding; the code is bolder
    /// than the name.
    /// </summary>
    private void ApplyPanelTitleTypography()
    {
        FxComponentThemeBinder.SetPreserveFontSizeBinding(_panelTitleCodeBlock, true);
        FxComponentThemeBinder.SetPreserveFontSizeBinding(_panelTitleNameBlock, true);
        _panelTitleCodeBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[FontKeys.Normal]);
        _panelTitleCodeBlock.FontWeight = FontWeight.SemiBold;
        _panelTitleCodeBlock.LineHeight = Themes.Fonts[FontKeys.Normal] + PanelTitleLineHeightPadding;
        _panelTitleNameBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[FontKeys.Normal]);
        _panelTitleNameBlock.FontWeight = FontWeight.Medium;
        _panelTitleNameBlock.LineHeight = Themes.Fonts[FontKeys.Normal] + PanelTitleLineHeightPadding;
    }

    /// <summary>
    /// Title text ignores hit testing so clicks reach the title stack and its buttons.
    /// </summary>
    private static TextBlock CreatePanelTitleTextBlock()
    {
        return new FxTextBlock
        {
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// A small fixed-height bell button, hidden until ApplyCloudWarnVisualState finds a visible
    /// alert state for the security.
    /// </summary>
    private static FxButton CreateCloudWarnButton()
    {
        var button = new FxButton
        {
            Content = "预警",
            Variant = GalvaRiaButtonVariant.TextSecondary,
            Size = GalvaRiaControlSize.Small,
            LeadingIconKey = IconKeys.CommonBell,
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
        // Per-state backgrounds and borders are dynamic resources so they follow theme changes
        // without a refresh.
        button.Bind(FxButton.NormalBackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceTertiary"));
        button.Bind(FxButton.HoverBackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceHover"));
        button.Bind(FxButton.PressedBackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.PressedSurface"));
        button.Bind(FxButton.NormalBorderBrushProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        button.Bind(FxButton.HoverBorderBrushProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        button.Bind(FxButton.PressedBorderBrushProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        button.SetFontSizeKey(FontKeys.Smallest);
        button.SetForegroundKey("Brush.TextSecondary");
        return button;
    }

    /// <summary>
    /// Badge hosts start hidden; PopulateBadgeHost shows them only when at least one badge is
    /// added.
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

    /// <summary>
    /// Expanded and ExpandedWithVerticalScroll both mark the host expanded, only the latter enables
    /// scrolling, and any other result clears both flags.
    /// </summary>
    public void ApplyHeightRequestResult(DiyPanelHeightRequestResult result)
    {
        _isHostExpanded = result is DiyPanelHeightRequestResult.Expanded
            or DiyPanelHeightRequestResult.ExpandedWithVerticalScroll;
        _isDetailScrollEnabled = result == DiyPanelHeightRequestResult.ExpandedWithVerticalScroll;
        ApplyDetailLayout();
    }

    /// <summary>
    /// Records the height at drag start, falling back to the last measured height when bounds are
    /// not yet known.
    /// </summary>
    public override void BeginInteractiveResize()
    {
        base.BeginInteractiveResize();
        _interactiveResizeStartHeight = Bounds.Height > 0 ? Bounds.Height : _lastKnownSize.Height;
    }

    /// <summary>
    /// The start height is cleared before the detail layout is reapplied so the arrow and overflow
    /// state reflect the final size.
    /// </summary>
    public override void EndInteractiveResize()
    {
        _interactiveResizeStartHeight = null;
        ApplyDetailLayout();
        base.EndInteractiveResize();
    }

    /// <summary>
    /// Ignored when the arrow is hidden or for anything but a left press; otherwise raises restore
    /// or expand and marks the event handled.
    /// </summary>
    private void OnExpandOverlayPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (!_expandArrowIcon.IsVisible)
        {
            return;
        }

        if (e.GetCurrentPoint(_expandOverlay).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
        {
            return;
        }

        if (_isHostExpanded)
        {
            RestoreHeightRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            ExpandHeightRequested?.Invoke(this, new DiyPanelHeightRequestEventArgs(ResolveRequiredExpandedContentHeight()));
        }

        e.Handled = true;
    }

    /// <summary>
    /// Resolves the style for the current width with unlimited height, then adds 15 per row plus 6
    /// between rows, detail padding, chrome padding, the quote row, two gaps, the expand strip and
    /// the optional identity row. Example: 5 rows gives 75 + 24 = 99 before the other parts.
    /// Without a known width the current height is returned.
    /// </summary>
    private double ResolveRequiredExpandedContentHeight()
    {
        if (_lastKnownSize.Width <= 0)
        {
            return Bounds.Height;
        }

        var style = ResolveDetailLayoutStyle(new Size(_lastKnownSize.Width, double.MaxValue));
        var rowCount = ResolveDetailRowCount(style.DetailColumnCount);
        var contentHeight = DetailItemHeight * rowCount + 6.0 * Math.Max(0, rowCount - 1);
        var detailPadding = ResolveDetailContentPadding(style);
        var detailHeight = contentHeight + detailPadding.Top + detailPadding.Bottom;
        var chromePadding = ResolveChromePadding(style);
        var totalHeight = chromePadding.Top + chromePadding.Bottom + EstimateQuoteRowHeight(style)
            + ResolveQuoteDetailSpacing() + detailHeight + ResolveQuoteDetailSpacing()
            + style.ExpandButtonHeight;
        if (ShouldShowWidgetIdentityRow)
        {
            totalHeight += EstimateIdentityRowHeight(style) + ResolveQuoteDetailSpacing();
        }

        return Math.Ceiling(totalHeight);
    }

    #endregion

    #region 行情主题集成（菜单/头行/自选/状态）

    /// <summary>
    /// Only the Fields view adds a menu item; it copies one "label&lt;TAB&gt;text" line per detail
    /// item, read when clicked.
    /// </summary>
    public IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
    {
        if (_sections.Presentation != "Fields")
        {
            return null;
        }

        return
        [
            CopySectionItem("复制关键数据", () => string.Join(Environment.NewLine,
                _currentSnapshot.DetailItems.Select(item => item.Label + "\t" + item.Text)))
        ];
    }

    /// <summary>
    /// Each time the host asks, the star's state is refreshed at once and its membership queried
    /// again in the background.
    /// </summary>
    public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
    {
        if (_sections.Presentation == "Fields")
        {
            return null;
        }

        RefreshWatchListHeaderButton();
        _ = RefreshWatchListMembershipAsync();
        return _watchListHeaderButton;
    }

    /// <summary>
    /// Visible when the security maps to a watch list, enabled only when that list can be changed
    /// and no toggle is in flight, and dimmed to 0.45 when the list cannot be changed.
    /// </summary>
    private void RefreshWatchListHeaderButton()
    {
        var hasSecurity = WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType);
        var canMutate = hasSecurity && _watchListService.CanMutate(watchListType);
        _watchListHeaderButton.IsVisible = hasSecurity;
        _watchListHeaderButton.IsEnabled = canMutate && !_isWatchListUpdating;
        _watchListHeaderButton.Opacity = canMutate ? 1 : 0.45;
        _watchListHeaderButton.IsChecked = _isInWatchList;
        ToolTip.SetTip(_watchListHeaderButton, ResolveWatchListHeaderToolTip(hasSecurity, canMutate, watchListType));
    }

    private string ResolveWatchListHeaderToolTip(bool hasSecurity, bool canMutate, WatchListType watchListType)
    {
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

    /// <summary>
    /// Each call takes a new version number; a result is discarded if a newer query started or the
    /// security changed meanwhile. Example: query 3 starts for A, the user picks B and query 4
    /// starts, so query 3's answer is dropped. Errors are logged and leave the star unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshWatchListMembershipAsync()
    {
        var queryVersion = ++_watchListQueryVersion;
        if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType))
        {
            _isInWatchList = false;
            RefreshWatchListHeaderButton();
            return;
        }

        var targetSecurity = _security;
        try
        {
            var containsSecurity = await _watchListService.ContainsAsync(targetSecurity, watchListType);

            if (queryVersion != _watchListQueryVersion || targetSecurity != _security)
            {
                return;
            }

            _isInWatchList = containsSecurity;
            RefreshWatchListHeaderButton();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[SecurityHeaderWidget] 查询自选状态失败, security={targetSecurity}, type={watchListType}, error={ex.Message}");
        }
    }

    /// <summary>
    /// Changes to other watch-list types are ignored; matching ones update name colours and
    /// membership on the UI dispatcher.
    /// </summary>
    private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
    {
        if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var currentWatchListType)
            || watchListType != currentWatchListType)
        {
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            RefreshSecurityNameBrushes();
            _ = RefreshWatchListMembershipAsync();
        });
    }
    private void OnRiseTypeChanged()
    {
        _controller.RefreshFromCache();
    }

    /// <summary>
    /// Only marks for the shown security matter; the refresh is posted to the UI dispatcher before
    /// controls are touched.
    /// </summary>
    private void OnQuoteMarkChanged(Security security)
    {
        if (!Security.Equals(security, _currentSnapshot.Security)) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshSecurityNameVisualState);
    }

    /// <summary>
    /// A full reload can affect any security, so the current one is always refreshed.
    /// </summary>
    private void OnQuoteMarksReloaded()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshSecurityNameVisualState);
    }

    /// <summary>
    /// Only note badges are refreshed, because notes do not affect the name colours.
    /// </summary>
    private void OnNoteChanged(Security security)
    {
        if (!Security.Equals(security, _currentSnapshot.Security)) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshSecurityNameBadges);
    }

    /// <summary>
    /// The security is checked before and after dispatching, since the shown security may change
    /// before the posted work runs.
    /// </summary>
    private void OnCloudWarnDisplayStateChanged(Security security, CloudWarnSecurityDisplayState state)
    {
        if (!Security.Equals(security, _currentSnapshot.Security)) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (Security.Equals(security, _currentSnapshot.Security))
            {
                ApplyCloudWarnVisualState(state);
            }
        });
    }

    /// <summary>
    /// Handled first so the click does not bubble. With an unread trigger, it is marked read and
    /// the alert window opens on history with that trigger type; otherwise it opens on management
    /// with four arguments. The name falls back to the code when empty.
    /// </summary>
    private void OnCloudWarnButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        e.Handled = true;
        try
        {
            if (_cloudWarnService is null || Security.IsNullOrBad(_currentSnapshot.Security)) return;
            var security = _currentSnapshot.Security;
            var state = _cloudWarnService.GetSecurityDisplayState(security);
            var unreadTrigger = state.UnreadTrigger;
            var entrance = "manage";
            string? selectedTriggerType = null;
            if (unreadTrigger is not null)
            {
                _cloudWarnService.MarkCloudWarnTriggerAsRead(unreadTrigger);
                entrance = "history";
                selectedTriggerType = CloudWarnTriggerTypeProtocol.ToProtocolValue(
                    unreadTrigger.TriggerType);
            }

            var name = string.IsNullOrWhiteSpace(_currentSnapshot.Name)
                ? security.Code.ToString() : _currentSnapshot.Name;
            object[] args = selectedTriggerType is null
                ? [security.Market.ToString(), security.Code.ToString(), name, false]
                : [
                    security.Market.ToString(),
                    security.Code.ToString(),
                    name,
                    false,
                    entrance,
                    selectedTriggerType
                ];
            Business.ConsoleEvents.InvokeFutureHelper(new Business.FutureHelperCommandArg
            {
                CommandType = Business.FutureCommandType.SendMessage,
                MessageType = Business.CommandMessageType.ShowCloudWarnWindow,
                MessageArg = args
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[SecurityHeaderWidget] Open cloud warn from header failed: security={_currentSnapshot.Security}, error={ex}");
        }
    }

    /// <summary>
    /// Without an alert service the empty state is used, which hides both buttons.
    /// </summary>
    private void RefreshCloudWarnVisualState()
    {
        var state = _cloudWarnService?.GetSecurityDisplayState(_currentSnapshot.Security)
                    ?? CloudWarnSecurityDisplayState.Empty;
        ApplyCloudWarnVisualState(state);
    }

    /// <summary>
    /// Triggered alerts use the warning colour, disabled ones the disabled colours, and everything
    /// else the secondary text and inactive icon colours; both button copies get the same state.
    /// </summary>
    private void ApplyCloudWarnVisualState(CloudWarnSecurityDisplayState state)
    {
        var visible = state.IsVisible && !Security.IsNullOrBad(_currentSnapshot.Security);
        var foregroundBrushKey = state.Status switch
        {
            CloudWarnDisplayStatus.Triggered => "Brush.StatusWarning100",
            CloudWarnDisplayStatus.Disabled => "Brush.TextDisable",
            _ => "Brush.TextSecondary"
        };
        var iconFillColorKey = state.Status switch
        {
            CloudWarnDisplayStatus.Triggered => "Brush.StatusWarning100",
            CloudWarnDisplayStatus.Disabled => "Brush.IconDisable",
            _ => WatchListStarInactiveBrushKey
        };
        var tooltip = state.HasUnreadTrigger ? "查看未读预警触发记录" : "查看当前合约预警";
        ApplyCloudWarnButtonVisualState(
            _identityCloudWarnButton, visible, foregroundBrushKey, iconFillColorKey, tooltip);
        ApplyCloudWarnButtonVisualState(
            _panelTitleCloudWarnButton, visible, foregroundBrushKey, iconFillColorKey, tooltip);
    }

    /// <summary>
    /// A hidden button also loses its tooltip; colours and tooltip are set only when visible.
    /// </summary>
    private static void ApplyCloudWarnButtonVisualState(
        FxButton button,
        bool isVisible,
        string foregroundBrushKey,
        string iconFillColorKey,
        string tooltip)
    {
        button.IsVisible = isVisible;
        if (!isVisible)
        {
            ToolTip.SetTip(button, null);
            return;
        }

        button.SetForegroundKey(foregroundBrushKey);
        button.IconFillColorKey = iconFillColorKey;
        ToolTip.SetTip(button, tooltip);
    }

    /// <summary>
    /// Colours first, then badges; called by UpdatePanelTitle so both follow every refresh.
    /// </summary>
    private void RefreshSecurityNameVisualState()
    {
        RefreshSecurityNameBrushes();
        RefreshSecurityNameBadges();
    }

    /// <summary>
    /// Nothing changes without a usable security, so the empty-state grey stays in place.
    /// </summary>
    private void RefreshSecurityNameBrushes()
    {
        if (Security.IsNullOrBad(_currentSnapshot.Security)) return;
        var codeBrushKey = ResolveCurrentSecurityCodeBrushKey();
        var nameBrushKey = ResolveCurrentSecurityNameBrushKey();
        _codeBlock.SetForegroundKey(codeBrushKey);
        _panelTitleCodeBlock.SetForegroundKey(codeBrushKey);
        _nameBlock.SetForegroundKey(nameBrushKey);
        _panelTitleNameBlock.SetForegroundKey(nameBrushKey);
    }

    /// <summary>
    /// Skips rebuilding when number mark, badge text and tooltip all match the cached values;
    /// otherwise both badge hosts are filled again.
    /// </summary>
    private void RefreshSecurityNameBadges()
    {
        if (Security.IsNullOrBad(_currentSnapshot.Security))
        {
            ClearSecurityNameBadges();
            return;
        }

        var numberMarkIndex = _quoteMarkService?.GetNumberMark(_currentSnapshot.Security) ?? -1;
        var (noteBadgeText, noteTooltipText) = ResolveSecurityNameNoteBadge(_noteService?.GetLatestNote(_currentSnapshot.Security));
        if (numberMarkIndex == _currentBadgeNumberMarkIndex
            && string.Equals(noteBadgeText, _currentBadgeNoteText, StringComparison.Ordinal)
            && string.Equals(noteTooltipText, _currentBadgeNoteTooltip, StringComparison.Ordinal)) return;
        _currentBadgeNumberMarkIndex = numberMarkIndex;
        _currentBadgeNoteText = noteBadgeText;
        _currentBadgeNoteTooltip = noteTooltipText;
        PopulateBadgeHost(_identityBadgeHost, numberMarkIndex, noteBadgeText, noteTooltipText);
        PopulateBadgeHost(_panelTitleBadgeHost, numberMarkIndex, noteBadgeText, noteTooltipText);
    }

    /// <summary>
    /// Resets the cache to the values meaning no badges, so the next real refresh compares against
    /// an empty state.
    /// </summary>
    private void ClearSecurityNameBadges()
    {
        _currentBadgeNumberMarkIndex = -1;
        _currentBadgeNoteText = string.Empty;
        _currentBadgeNoteTooltip = string.Empty;
        _identityBadgeHost.Children.Clear();
        _identityBadgeHost.IsVisible = false;
        _panelTitleBadgeHost.Children.Clear();
        _panelTitleBadgeHost.IsVisible = false;
    }

    /// <summary>
    /// The note badge comes before the number badge, and the host is hidden when neither is added.
    /// </summary>
    private static void PopulateBadgeHost(StackPanel host, int numberMarkIndex, string? noteBadgeText, string? noteTooltipText)
    {
        host.Children.Clear();
        if (!string.IsNullOrWhiteSpace(noteBadgeText))
        {
            host.Children.Add(CreateNoteBadge(noteBadgeText, noteTooltipText));
        }
        if (numberMarkIndex >= 0)
        {
            host.Children.Add(CreateNumberBadge(numberMarkIndex));
        }

        host.IsVisible = host.Children.Count > 0;
    }

    /// <summary>
    /// Mark indexes are zero-based; the badge shows the index plus one. Example: index 0 shows "1"
    /// on that number's brush.
    /// </summary>
    private static Control CreateNumberBadge(int markIndex)
    {
        var text = new FxTextBlock
        {
            Text = (markIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            LineHeight = Themes.Fonts[FontKeys.Smallest] + 2
        };
        text.SetFontSizeKey(FontKeys.Smallest);
        text.SetForegroundKey("Brush.White1");
        var badge = new FxBorder
        {
            Width = NumberBadgeSize,
            Height = NumberBadgeSize,
            CornerRadius = new CornerRadius(3),
            Child = text,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        badge.SetBackgroundKey(ColorMarkHelper.GetNumberBrushKey(markIndex));
        ToolTip.SetTip(badge, $"数字标签：{markIndex + 1}");
        return badge;
    }

    /// <summary>
    /// The note text is trimmed with an ellipsis to one line; a tooltip is attached only when
    /// tooltip text is present.
    /// </summary>
    private static Control CreateNoteBadge(string text, string? tooltipText)
    {
        var content = new FxTextBlock
        {
            Text = text,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            LineHeight = Themes.Fonts[FontKeys.Smallest] + 2,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        content.SetFontSizeKey(FontKeys.Smallest);
        content.SetForegroundKey("Brush.TextSecondary");

        var badge = new FxBorder
        {
            MinWidth = NoteBadgeMinWidth,
            Height = NoteBadgeHeight,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(NoteBadgeHorizontalPadding, 0),
            Child = content,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        badge.SetBackgroundKey("Brush.SurfaceSecondary");
        badge.SetBorderBrushKey("Brush.Border12");
        badge.BorderThickness = new Thickness(1);
        if (!string.IsNullOrWhiteSpace(tooltipText))
        {
            ToolTip.SetTip(badge, tooltipText);
        }

        return badge;
    }

    /// <summary>
    /// An empty badge text gives an empty tooltip as well, so PopulateBadgeHost adds no note badge.
    /// </summary>
    private static (string Text, string ToolTip) ResolveSecurityNameNoteBadge(Model.Note.NoteDataModel? note)
    {
        var badgeText = NoteBadgeFormatter.BuildBadgeText(note, MaxVisibleNoteTitleLength);
        if (string.IsNullOrWhiteSpace(badgeText))
        {
            return (string.Empty, string.Empty);
        }

        var toolTipText = NoteBadgeFormatter.BuildToolTipContent(note, badgeText);
        return (badgeText, toolTipText);
    }

    /// <summary>
    /// Both colour lookups pass isWatchListSource false, because the header is not showing a
    /// watch-list row.
    /// </summary>
    private string ResolveCurrentSecurityCodeBrushKey()
    {
        return FieldColorKeyConverter.ResolveSecurityCodeBrushKey(_currentSnapshot.Security, isWatchListSource: false);
    }

    private string ResolveCurrentSecurityNameBrushKey()
    {
        return FieldColorKeyConverter.ResolveSecurityNameBrushKey(_currentSnapshot.Security, isWatchListSource: false);
    }

    /// <summary>
    /// async void, so errors are logged here; only a left press opens the box and the event is
    /// marked handled after the await.
    /// </summary>
    private async void OnLatestBlockPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        try
        {
            if (e.GetCurrentPoint(_latestBlock).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
            await OpenOrderFromCurrentPriceAsync(_latestBlock.Text ?? string.Empty, _latestBlock);
            e.Handled = true;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[SecurityHeaderWidget] OnLatestBlockPointerPressed failed: {ex}");
        }
    }

    /// <summary>
    /// Placeholder text, equity stock markets and forbidden orders are skipped. The single message
    /// argument joins the screen point, the value from GetOrderCodeAsync, the price text and 0 with
    /// commas.
    /// </summary>
    private async System.Threading.Tasks.Task OpenOrderFromCurrentPriceAsync(string priceText, Control source)
    {
        if (string.IsNullOrWhiteSpace(priceText) || priceText == "--") return;
        if (_security.Market.IsEquityStockMarket()
            || ServiceBase.SecurityData.SecurityHelper.IsForbidFutOrder(_security, out var target)) return;
        var latestPrice = await Business.SecurityRequests.TradeOrderCodeHelper.GetOrderCodeAsync(target);
        var screenPoint = source.PointToScreen(new Avalonia.Point(0, 0));
        Business.ConsoleEvents.InvokeFutureHelper(new Business.FutureHelperCommandArg
        {
            CommandType = Business.FutureCommandType.SendMessage,
            MessageType = Business.CommandMessageType.ShowPriceOederBox,
            MessageArg = [$"{screenPoint},{latestPrice},{priceText},0"]
        });
    }

    /// <summary>
    /// The menu is built on every click with add and remove items for the security's watch-list
    /// type.
    /// </summary>
    private void OnWatchListButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType))
        {
            return;
        }

        var menu = new FxContextMenu();
        menu.Items.Add(CreateWatchListMenuItem(WatchListActionHelper.GetAddLabel(watchListType), watchListType, true));
        menu.Items.Add(CreateWatchListMenuItem(WatchListActionHelper.GetRemoveLabel(watchListType), watchListType, false));
        _watchListButton.ContextMenu = menu;
        menu.Open(_watchListButton);
    }

    /// <summary>
    /// Guards against overlapping toggles, flips the star at once, then writes and re-queries
    /// membership. An exception restores the previous state; the finally block re-enables the
    /// button. Non-success results are only logged by UpdateWatchListAsync, so the membership query
    /// corrects the star in that case.
    /// </summary>
    private async void OnWatchListHeaderButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        e.Handled = true;
        if (_isWatchListUpdating)
        {
            return;
        }

        if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var watchListType))
        {
            RefreshWatchListHeaderButton();
            return;
        }

        var previousIsInWatchList = _isInWatchList;
        var add = !previousIsInWatchList;

        try
        {
            _isWatchListUpdating = true;
            _isInWatchList = add;
            RefreshWatchListHeaderButton();
            await UpdateWatchListAsync(watchListType, add);
            await RefreshWatchListMembershipAsync();
        }
        catch (Exception ex)
        {
            _isInWatchList = previousIsInWatchList;
            RefreshWatchListHeaderButton();
            LogHelper.Quote.LogWarn($"[SecurityHeaderWidget] Header 自选切换失败, security={_security}, type={watchListType}, error={ex.Message}");
        }
        finally
        {
            _isWatchListUpdating = false;
            RefreshWatchListHeaderButton();
        }
    }

    /// <summary>
    /// A 26 by 24 star toggle with transparent backgrounds and borders in every state, so only the
    /// icon colour shows active or inactive.
    /// </summary>
    private static FxToggleButton CreateWatchListHeaderButton()
    {
        var button = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Toggle,
            IconKey = IconKeys.CommonStar,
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
            IsTabStop = false,
            Focusable = false,
            IsVisible = false,
            NormalBackground = Brushes.Transparent,
            HoverBackground = Brushes.Transparent,
            ActiveBackground = Brushes.Transparent,
            ActiveHoverBackground = Brushes.Transparent,
            PressedBackground = Brushes.Transparent,
            NormalBorderBrush = Brushes.Transparent,
            ActiveBorderBrush = Brushes.Transparent,
            PressedBorderBrush = Brushes.Transparent
        };
        return button;
    }

    private const string WatchListStarActiveBrushKey = "Brush.StatusWarning100";
    private const string WatchListStarInactiveBrushKey = "Brush.IconSecondary";

    /// <summary>
    /// The click handler awaits the same update path as the header star.
    /// </summary>
    private MenuItem CreateWatchListMenuItem(string header, WatchListType watchListType, bool add)
    {
        var item = new FxMenuItem
        {
            Header = header
        };
        item.Click += async (_, _) => await UpdateWatchListAsync(watchListType, add);
        return item;
    }

    /// <summary>
    /// Does nothing if the current security's watch-list type no longer matches the requested one.
    /// Adding passes the type; removing passes only the security.
    /// </summary>
    private async System.Threading.Tasks.Task UpdateWatchListAsync(WatchListType watchListType, bool add)
    {
        if (!WatchListActionHelper.TryGetEffectiveWatchListType(_security, out var currentWatchListType)
            || currentWatchListType != watchListType)
        {
            return;
        }

        var result = add
            ? await _watchListService.AddAsync(_security, watchListType, true)
            : await _watchListService.RemoveAsync(_security);
        if (!result.IsSuccess)
        {
            LogHelper.Quote.LogWarn($"[SecurityHeaderWidget] 自选写回失败, security={_security}, type={watchListType}, add={add}, status={result.Status}, error={result.ErrorMessage}");
        }
    }
    #endregion

    #region IAICapableWidget（只读快照）

    /// <summary>
    /// Widget 类型标识（用于方案快照 / AI 控制 widget 选择）。
    /// </summary>
    public string WidgetTypeKey => "SecurityHeader";

    /// <summary>
    /// 返回 Widget 当前状态的 JSON 快照（只读 Widget）。
    /// </summary>
    public string GetAIStateJson()
    {
        // Security, market and name are null without a usable security, and the name is also null
        // when blank.
        return JsonHelper.SerializeObjectByModel(new
        {
            widgetType = WidgetTypeKey,
            security = Security.IsNullOrBad(_security) ? null : _security.Code.ToString(),
            market = Security.IsNullOrBad(_security) ? null : _security.Market.ToString(),
            name = Security.IsNullOrBad(_security) || string.IsNullOrWhiteSpace(_currentSnapshot.Name)
                ? null : _currentSnapshot.Name,
            protectedMarkets = Array.Empty<string>()
        });
    }

    /// <summary>
    /// 应用 AI 配置（SecurityHeader 只读控件，不可被 AI 改配置）。
    /// </summary>
    public bool TryApplyAIConfig(string key, string value, out string message)
    {
        // Always refuses, since the header accepts no AI configuration.
        message = "SecurityHeader 为只读控件，不支持 AI 配置";
        return false;
    }

    #endregion

    /// <summary>
    /// The old source is released first; the new one is subscribed only while attached, as
    /// OnAttachedToVisualTree subscribes later otherwise. restart is true so a changed declaration
    /// is applied at once.
    /// </summary>
    public void SetPresentationSource(IQuoteHeaderPresentationSource? source)
    {
        UnsubscribePresentation();
        _presentationSource = source;
        if (this.IsAttachedToVisualTree())
        {
            SubscribePresentation();
        }
        UpdatePresentation(restart: true);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        SubscribePresentation();
        // 挂载时只同步展示声明，不触发行情链路重启。
        UpdatePresentation(restart: false);
        base.OnAttachedToVisualTree(e);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        UnsubscribePresentation();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// The flag keeps attach and SetPresentationSource from adding the handler twice.
    /// </summary>
    private void SubscribePresentation()
    {
        if (_presentationSource is null || _presentationSubscribed)
        {
            return;
        }

        _presentationSource.Changed += OnPresentationChanged;
        _presentationSubscribed = true;
    }

    private void UnsubscribePresentation()
    {
        if (_presentationSource is null || !_presentationSubscribed)
        {
            return;
        }

        _presentationSource.Changed -= OnPresentationChanged;
        _presentationSubscribed = false;
    }

    /// <summary>
    /// Without a declared presentation the size-resolved style is used as is. Otherwise columns are
    /// fitted to width and clamped to 1..3. Example with padding 8 + 8, spacing 12 and scale 1:
    /// width 400 gives (400 - 16 + 12) / 132 = 3; width 200 gives 196 / 132 = 1.
    /// </summary>
    private SecurityHeaderLayoutStyle ResolveDetailLayoutStyle(Size size)
    {
        var style = SecurityHeaderLayoutStyle.Resolve(size);
        if (_controller.Presentation == null)
        {
            return style;
        }

        // 列宽随实际字号等比放大，基准字号 12 时每列 120。
        var spacing = style.DetailColumnSpacing;
        var padding = style.Padding.Left + style.Padding.Right;
        var fontScale = Themes.Fonts[style.DetailFontSizeKey] / DetailDefaultColumnSpacing;
        var columns = Math.Clamp((int)((size.Width - padding + spacing) / (120 * fontScale + spacing)), 1, 3);
        return style with { DetailColumnCount = columns };
    }

    private void OnPresentationChanged()
    {
        UpdatePresentation(restart: true);
    }

    /// <summary>
    /// Does nothing without a source. The controller always gets the new declaration; when restart
    /// is false or the declaration object is unchanged nothing else happens. Otherwise, while
    /// attached, visible and ready, a changed runtime declaration requests a feed refresh and any
    /// other change only resyncs trade fields; layout and the cached snapshot are then applied
    /// either way.
    /// </summary>
    private void UpdatePresentation(bool restart)
    {
        if (_presentationSource is null)
        {
            return;
        }

        var previous = _controller.Presentation;
        var typeRuntimeDeclarationChanged = _controller.SetPresentation(
            _presentationSource.GetPresentation(_security));
        if (!restart || ReferenceEquals(previous, _controller.Presentation))
        {
            return;
        }

        // 运行时声明变化时才重启合约数据流；否则仅同步交易字段。
        if (this.IsAttachedToVisualTree() && IsEffectivelyVisible && IsUIStatusReady())
        {
            if (typeRuntimeDeclarationChanged)
            {
                RequestSecurityDataFeedRefresh();
            }
            else
            {
                _controller.SyncTradeFields();
            }
        }

        SyncSizeDependentDetailLayout(Bounds.Size);
        OnSnapshotChanged(_controller.BuildCachedSnapshot());
        ApplyDetailLayout();
        UpdateSectionColumns(rebuild: true);
    }

    /// <summary>
    /// Shrinks the star toggle to 20 by 20 and adds an ellipsis button whose menu copies the code
    /// or a quote line. The menu's popup is switched to the overlay layer once attached. Detaching
    /// the widget closes any open large-order popover.
    /// </summary>
    private FxStackPanel CreateSectionTools()
    {
        var tools = _sectionTools;
        tools.SetSpacingMetric(ComponentMetricKeys.MarginMd);
        _watchListHeaderButton.Width = _watchListHeaderButton.MinWidth = 20;
        _watchListHeaderButton.Height = _watchListHeaderButton.MinHeight = 20;
        _watchListHeaderButton.BorderThickness = new Thickness(0);
        _watchListHeaderButton.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        tools.Children.Add(_watchListHeaderButton);
        var more = SectionIcon(IconKeys.CommonEllipsis, "更多行情操作");
        more.Click += (_, _) =>
        {
            var menu = new FxContextMenu { Variant = FxContextMenuVariant.Default, Placement = PlacementMode.BottomEdgeAlignedRight };
            menu.AttachedToLogicalTree += (_, _) =>
            {
                if (menu.Parent is Popup popup) popup.ShouldUseOverlayLayer = true;
            };
            menu.Items.Add(CopySectionItem("复制代码", () => _currentSnapshot.DisplayCode));
            // Copied as "name code<TAB>latest<TAB>percentage" from the snapshot current at click
            // time.
            menu.Items.Add(CopySectionItem("复制行情", () =>
                _currentSnapshot.Name + " " + _currentSnapshot.DisplayCode + "\t" + _currentSnapshot.LatestText + "\t" + _currentSnapshot.RisePercentageText));
            more.ContextMenu = menu;
            menu.Open(more);
        };
        tools.Children.Add(more);
        DetachedFromVisualTree += (_, _) => CloseSectionPopover();
        return tools;
    }

    /// <summary>
    /// A 20 by 20 icon button; the same text is used for its automation name and tooltip.
    /// </summary>
    private static FxButton SectionIcon(string key, string name)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = key,
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        button.IconSize = 16;
        AutomationProperties.SetName(button, name);
        ToolTip.SetTip(button, name);
        return button;
    }

    /// <summary>
    /// The text function runs at click time, so the copy reflects the latest snapshot. Nothing is
    /// copied without a top-level clipboard, and failures are logged.
    /// </summary>
    private MenuItem CopySectionItem(string title, Func<string> text)
    {
        var item = new FxMenuItem { Header = title };
        item.Click += async (_, _) =>
        {
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is not null) await clipboard.SetTextAsync(text());
            }
            catch (Exception ex) { LogHelper.Quote.LogError($"[SecurityHeaderWidget] 复制行情失败: {ex}"); }
        };
        return item;
    }

    /// <summary>
    /// Any open popover is closed first so only one exists. The new one is logically parented to
    /// its button; its Closed handler clears the field only if it is still current, then detaches
    /// content, target and parent.
    /// </summary>
    private void ShowLargeOrderHint(Control source)
    {
        CloseSectionPopover();
        var panel = new FxStackPanel { Spacing = 8, MaxWidth = 260 };
        var text = new FxTextBlock { Text = _currentSnapshot.LargeOrderSide + "：" + _currentSnapshot.LargeOrderText, TextWrapping = TextWrapping.Wrap };
        text.SetFontSizeKey(FontKeys.Normal);
        text.SetForegroundKey("Brush.TextPrimary");
        panel.Children.Add(text);
        var body = new FxTextBlock { Text = _currentSnapshot.HasLevel2 ? "行情源发布的最大挂单档位；没有返回的数量显示 --。" : "当前为 Level1 行情，具体挂单数量按权限隐藏。", TextWrapping = TextWrapping.Wrap };
        body.SetFontSizeKey(FontKeys.Smaller);
        body.SetForegroundKey("Brush.TextSecondary");
        panel.Children.Add(body);
        var popover = new FxPopover { HeaderText = "最大挂单", PlacementTarget = source, ShouldUseOverlayLayer = true, PopoverContent = panel };
        ((ISetLogicalParent)popover).SetParent(source);
        popover.Closed += (_, _) =>
        {
            if (ReferenceEquals(_sectionPopover, popover)) _sectionPopover = null;
            popover.PopoverContent = null;
            popover.PlacementTarget = null;
            ((ISetLogicalParent)popover).SetParent(null);
        };
        _sectionPopover = popover;
        popover.IsOpen = true;
    }

    /// <summary>
    /// The field is cleared before closing so the Closed handler sees a different popover and does
    /// not clear it again.
    /// </summary>
    private void CloseSectionPopover()
    {
        var popover = _sectionPopover;
        if (popover is null)
        {
            return;
        }
        _sectionPopover = null;
        popover.IsOpen = false;
        popover.PopoverContent = null;
        popover.PlacementTarget = null;
        ((ISetLogicalParent)popover).SetParent(null);
    }

    /// <summary>
    /// Fields builds one scroll view of detail cells whose columns adapt as its size changes. Other
    /// views use four rows: identity with tools, quote with tags, large order and commission; the
    /// last two start hidden.
    /// </summary>
    private void BuildSectionLayout()
    {
        if (_sections.Presentation == "Fields")
        {
            _sectionFields.SetColumnSpacingMetric(ComponentMetricKeys.GapMd);
            _sectionFields.SizeChanged += (_, _) => UpdateSectionColumns();
            UpdateSectionDetails(_currentSnapshot.DetailItems);
            _root.RowDefinitions = new RowDefinitions("*");
            var scroll = new FxScrollViewer { Content = _sectionFields, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, ShowScrollBarsOnPointerOver = false };
            scroll.SetBackgroundKey("Brush.Transparent");
            _root.Children.Add(scroll);
            return;
        }

        _root.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto");
        _root.RowSpacing = 2;
        _root.Margin = new Thickness(8, 4);
        _bottomRow.ColumnDefinitions = new ColumnDefinitions("*,Auto");
        var identity = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Left, ClipToBounds = true };
        identity.Children.Add(_identityNameHost);
        identity.Children.Add(_codeBlock);
        _bottomRow.Children.Add(identity);
        var tools = CreateSectionTools();
        _bottomRow.Children.Add(tools);
        Grid.SetColumn(tools, 1);
        _root.Children.Add(_bottomRow);
        var tags = new FxWrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        _level2Tag.Content = "L2";
        _domesticMarketTag.Content = DomesticMarketTagText;
        tags.Children.Add(_domesticMarketTag);
        tags.Children.Add(_marketTag);
        tags.Children.Add(_level2Tag);
        tags.Children.Add(_delayTag.Root);
        var delta = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"), ColumnSpacing = 2, VerticalAlignment = VerticalAlignment.Bottom };
        delta.Children.Add(_riseAmountBlock);
        delta.Children.Add(_risePercentageBlock);
        delta.Children.Add(_riseDirectionIcon);
        Grid.SetColumn(_risePercentageBlock, 1);
        Grid.SetColumn(_riseDirectionIcon, 2);
        _riseDirectionIcon.Margin = new Thickness(0, 0, 0, 4);
        var quote = new FxWrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 2, LineSpacing = 2 };
        quote.Children.Add(_latestBlock);
        quote.Children.Add(delta);
        // The quote row reserves its widest seen leading width so price changes do not reflow the
        // tags; OnSnapshotChanged resets it when the security changes.
        _sectionQuoteRow = new SummaryRow(quote, tags, preferredLeadingWidth: 0, reserveLeadingWidth: true);
        Grid.SetRow(_sectionQuoteRow, 1);
        _root.Children.Add(_sectionQuoteRow);

        _largeOrderText.SetFontSizeKey(FontKeys.Normal);
        _largeOrderText.SetForegroundKey("Brush.TextPrimary");
        _largeOrderSide.SetFontSizeKey(FontKeys.Normal);
        _largeOrderSide.SetForegroundKey("Brush.TextSecondary");
        var largeOrder = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 4 };
        largeOrder.Children.Add(_largeOrderText);
        _largeOrderVolume.SetFontSizeKey(FontKeys.Normal);
        largeOrder.Children.Add(_largeOrderVolume);
        Grid.SetColumn(_largeOrderVolume, 1);
        var largeAction = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        largeAction.Children.Add(_largeOrderSide);
        var inspect = new FxButton { Content = "查看", Variant = GalvaRiaButtonVariant.TextPrimary, Height = 20, MinHeight = 20, MinWidth = 28, Padding = new Thickness(0) };
        inspect.SetFontSizeKey(FontKeys.Normal);
        inspect.SetForegroundKey("Brush.Link");
        inspect.Click += (_, _) => ShowLargeOrderHint(inspect);
        largeAction.Children.Add(inspect);
        // Large order rows get a preferred leading width of 136 and do not reserve width.
        _largeOrderHint = new SummaryRow(largeOrder, largeAction, preferredLeadingWidth: 136, reserveLeadingWidth: false) { MinHeight = 22, IsVisible = false };
        Grid.SetRow(_largeOrderHint, 2);
        _root.Children.Add(_largeOrderHint);

        var makerTaker = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 4 };
        var name = new FxTextBlock { Text = "委比" };
        name.SetFontSizeKey(FontKeys.Smaller);
        name.SetForegroundKey("Brush.TextSecondary");
        makerTaker.Children.Add(name);
        makerTaker.Children.Add(_commissionValue);
        _commissionValue.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(_commissionValue, 1);
        _commissionDifference.HorizontalAlignment = HorizontalAlignment.Right;
        _commissionDifference.SetFontSizeKey(FontKeys.Normal);
        ToolTip.SetTip(_commissionDifference, "委差");
        // Commission rows start hidden; RefreshSectionVisibility decides when they show.
        _commissionRow = new SummaryRow(makerTaker, _commissionDifference, preferredLeadingWidth: 136) { IsVisible = false };
        Grid.SetRow(_commissionRow, 3);
        _root.Children.Add(_commissionRow);
    }

    /// <summary>
    /// Section views use smaller name and code text and a large bold price; MinWidth is reset to 0
    /// and the reserved quote width cleared so the new fonts are measured afresh.
    /// </summary>
    private void ApplySectionTypography()
    {
        _chrome.Padding = new Thickness(0);
        _nameBlock.SetFontSizeKey(FontKeys.Smaller);
        _nameBlock.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        _codeBlock.SetFontSizeKey(FontKeys.Smaller);
        ApplyQuoteTypography(_latestBlock, FontKeys.Biggest, FontWeight.Bold, 4);
        _latestBlock.MinWidth = 0;
        ApplyQuoteTypography(_riseAmountBlock, FontKeys.Smaller, FontWeight.Bold, 4);
        ApplyQuoteTypography(_risePercentageBlock, FontKeys.Smaller, FontWeight.Bold, 4);
        _sectionQuoteRow?.ResetLeadingWidth();
        _commissionValue.SetFontSizeKey(FontKeys.Normal);
        _watchListButton.Height = 24;
        _watchListButton.MinWidth = 48;
        _watchListButton.Padding = new Thickness(4, 2);
        foreach (var cell in _sectionCells)
        {
            cell.ApplySectionStyle();
        }
    }

    /// <summary>
    /// Returns early in the Fields view, where these rows are not created. The commission row needs
    /// a usable security outside Markets.UKQBYG, the option enabled and non-placeholder text; the
    /// large-order row needs the option and a China stock market.
    /// </summary>
    private void RefreshSectionVisibility()
    {
        if (_commissionRow is null || _largeOrderHint is null) return;
        var hasSecurity = !Security.IsNullOrBad(_currentSnapshot.Security);
        var showMaker = hasSecurity
                        && _currentSnapshot.Security.Market != Markets.UKQBYG;
        _commissionRow.IsVisible = showMaker
                                   && _sections.ShowCommission
                                   && !FieldTextConverter.IsPlaceholderText(_currentSnapshot.CommissionText);
        _largeOrderHint.IsVisible = hasSecurity
                                    && _sections.ShowLargeOrderHint
                                    && _currentSnapshot.Security.Market.IsChinaStock();
        _nameBlock.IsVisible = true;
        _codeBlock.IsVisible = true;
        _riseAmountBlock.IsVisible = true;
        _risePercentageBlock.IsVisible = true;
        _marketTag.IsVisible = hasSecurity && !string.IsNullOrEmpty(_currentSnapshot.MarketText);
        _domesticMarketTag.IsVisible = hasSecurity
            && !_currentSnapshot.IsOverseasMarket
            && !SecurityHeaderSnapshotBuilder.IsOverseasStock(_currentSnapshot.Security);
        _level2Tag.IsVisible = hasSecurity && _currentSnapshot.HasLevel2;
        _delayTag.Root.IsVisible = hasSecurity && _currentSnapshot.IsDelayed;
    }

    /// <summary>
    /// Cells are recreated only when the item count changes; columns are then laid out and every
    /// cell receives its item.
    /// </summary>
    private void UpdateSectionDetails(IReadOnlyList<SecurityHeaderDetailItem> items)
    {
        if (_sections.Presentation != "Fields")
        {
            return;
        }

        var layoutChanged = _sectionCells.Count != items.Count;
        if (layoutChanged)
        {
            _sectionCells.Clear();
            _sectionFields.Children.Clear();
            for (var index = 0; index < items.Count; index++)
            {
                var cell = new SecurityHeaderDetailCell();
                cell.ApplySectionStyle();
                _sectionCells.Add(cell);
                _sectionFields.Children.Add(cell.Root);
            }
        }
        UpdateSectionColumns(rebuild: layoutChanged);
        for (var index = 0; index < items.Count; index++)
        {
            _sectionCells[index].ApplyItem(items[index]);
        }
    }

    /// <summary>
    /// A declared FixedColumns wins; otherwise width sets 1..3 columns of at least 120, and before
    /// layout 2 or 3 are used. Example: width 380, spacing 8 gives 388 / 128 = 3. Full-row items
    /// start a new row and span every column: with 3 columns, items a, b, FULL, c are placed at
    /// (0,0), (0,1), (1,0) spanning 3, and (2,0).
    /// </summary>
    private void UpdateSectionColumns(bool rebuild = false)
    {
        if (_sections.Presentation != "Fields")
        {
            return;
        }

        var availableWidth = _sectionFields.Bounds.Width;
        var columnSpacing = _sectionFields.ColumnSpacing;
        var adaptiveColumns = _controller.Presentation == null ? 2 : 3;
        var fixedColumns = _controller.Presentation?.FixedColumns;
        var columns = fixedColumns ?? (availableWidth > 0
            ? Math.Clamp((int)((availableWidth + columnSpacing) / (120 + columnSpacing)), 1, 3)
            : adaptiveColumns);
        if (!rebuild && columns == _sectionFields.ColumnDefinitions.Count)
        {
            return;
        }

        _sectionFields.ColumnDefinitions = new ColumnDefinitions(columns switch
        {
            1 => "*",
            2 => "*,*",
            _ => "*,*,*"
        });
        _sectionFields.RowDefinitions.Clear();
        var rowIndex = 0;
        var columnIndex = 0;
        for (var index = 0; index < _sectionCells.Count; index++)
        {
            // Reads the snapshot's item at the same index, so _sectionCells must not outnumber the
            // snapshot's detail items.
            var fullRow = _currentSnapshot.DetailItems[index].FullRow;
            if (fullRow && columnIndex > 0)
            {
                rowIndex++;
                columnIndex = 0;
            }
            if (columnIndex == 0)
            {
                _sectionFields.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            var cell = _sectionCells[index].Root;
            Grid.SetRow(cell, rowIndex);
            Grid.SetColumn(cell, columnIndex);
            Grid.SetColumnSpan(cell, fullRow ? columns : 1);
            columnIndex += fullRow ? columns : 1;
            if (columnIndex >= columns)
            {
                rowIndex++;
                columnIndex = 0;
            }
        }
    }


    /// <summary>
    /// Lays a leading and trailing control side by side in columns 0 and 2, and stacks the trailing
    /// one under the leading one when both do not fit.
    /// </summary>
    private sealed class SummaryRow : FxGrid
    {
        private readonly Control _leading;
        private readonly Control _trailing;
        private readonly double _preferredLeadingWidth;
        private readonly bool _reserveLeadingWidth;
        /// <summary>
        /// Grows to the widest leading width seen while reservation is on; ResetLeadingWidth sets
        /// it back to 0.
        /// </summary>
        private double _reservedLeadingWidth;
        public SummaryRow(Control leading, Control trailing, double preferredLeadingWidth = 0, bool reserveLeadingWidth = false)
        {
            _leading = leading;
            _trailing = trailing;
            _preferredLeadingWidth = preferredLeadingWidth;
            _reserveLeadingWidth = reserveLeadingWidth;
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
            RowDefinitions = new RowDefinitions("Auto");
            ColumnSpacing = 2;
            RowSpacing = 2;
            Children.Add(leading);
            Children.Add(trailing);
            Grid.SetColumn(trailing, 2);
        }

        public void ResetLeadingWidth()
        {
            _reservedLeadingWidth = 0;
            InvalidateMeasure();
        }

        /// <summary>
        /// Both children are measured unconstrained, and the space left for the leading one is the
        /// width minus the trailing width and two gaps. Example: width 200, trailing 80, gap 2
        /// leaves 116, so a leading width of 130 stacks. Not stacked with a preferred width of 136
        /// and leading 90, column 0 becomes max(90, min(136, 116)) = 116.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
            _leading.Measure(infinite);
            _trailing.Measure(infinite);
            var leadingWidth = _leading.DesiredSize.Width;
            var trailingWidth = _trailing.DesiredSize.Width;
            var availableLeadingWidth = availableSize.Width - trailingWidth - ColumnSpacing * 2;
            if (_reserveLeadingWidth)
            {
                _reservedLeadingWidth = Math.Max(_reservedLeadingWidth, leadingWidth);
            }

            var stacked = trailingWidth > 0 && Math.Max(leadingWidth, _reservedLeadingWidth) > availableLeadingWidth;
            ColumnDefinitions[0].Width = !stacked && _preferredLeadingWidth > 0
                ? new GridLength(Math.Max(leadingWidth, Math.Min(_preferredLeadingWidth, availableLeadingWidth)))
                : GridLength.Auto;
            // Row definitions and child placement change only when the stacked state flips, so
            // ordinary measure passes do not rebuild the grid.
            if (stacked != (RowDefinitions.Count == 2))
            {
                RowDefinitions = new RowDefinitions(stacked ? "Auto,Auto" : "Auto");
                Grid.SetColumnSpan(_leading, stacked ? 3 : 1);
                Grid.SetColumn(_trailing, stacked ? 0 : 2);
                Grid.SetColumnSpan(_trailing, stacked ? 3 : 1);
                Grid.SetRow(_trailing, stacked ? 1 : 0);
            }

            return base.MeasureOverride(availableSize);
        }
    }

    #region 状态字段

    private readonly SecurityHeaderController _controller;
    private readonly SecurityHeaderSectionOptions _sections;
    private readonly IWatchListService _watchListService;
    private readonly IQuoteMarkService? _quoteMarkService;
    private readonly INoteService? _noteService;
    private readonly ICloudWarnService? _cloudWarnService;

    private readonly FxBorder _chrome;
    private readonly FxGrid _root;
    private readonly FxGrid _topRow;
    private readonly FxGrid _bottomRow;
    private readonly FxBorder _detailViewport;
    private readonly ScrollViewer _detailScrollViewer;
    private readonly FxGrid _detailGrid;
    /// <summary>
    /// Grows only; entries past the grid's placed cells still receive placeholder items.
    /// </summary>
    private readonly List<SecurityHeaderDetailCell> _detailCells;
    /// <summary>
    /// Records which placement rule filled the grid, so a change of rule forces a rebuild even at
    /// equal counts.
    /// </summary>
    private bool _usesOrderedDetailLayout;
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
    private readonly TextBlock _latestBlock;
    private readonly TextBlock _riseAmountBlock;
    private readonly TextBlock _risePercentageBlock;
    private readonly GalvaRiaIcon _riseDirectionIcon;
    private readonly Border _expandOverlay;
    private readonly GalvaRiaIcon _expandArrowIcon;
    private IDisposable? _riseTypeSubscription;
    private Security _security;
    /// <summary>
    /// Last snapshot shown; the security setter may replace it with a placeholder before the
    /// controller delivers data.
    /// </summary>
    private SecurityHeaderSnapshot _currentSnapshot;
    private SecurityHeaderLayoutStyle _currentLayoutStyle;
    /// <summary>
    /// Last usable measured size; a height of 0 means no layout yet, which keeps the expand arrow
    /// hidden.
    /// </summary>
    private Size _lastKnownSize;
    private string _currentPanelTitle;
    private bool _isRuntimeTitleDisplayedByHost;
    private bool _isInWatchList;
    private int _currentBadgeNumberMarkIndex;
    private string _currentBadgeNoteText;
    private string _currentBadgeNoteTooltip;
    /// <summary>
    /// Set while a star toggle is in flight; it disables the star and makes further clicks return
    /// early.
    /// </summary>
    private bool _isWatchListUpdating;
    /// <summary>
    /// Increases with each membership query so older answers can be recognised and dropped.
    /// </summary>
    private int _watchListQueryVersion;
    /// <summary>
    /// Set only by ApplyHeightRequestResult and cleared when a user drag changes the height.
    /// </summary>
    private bool _isHostExpanded;
    private bool _isDetailScrollEnabled;
    private bool _isDetailOverflowing;
    /// <summary>
    /// Set when a feed restart was requested before the UI was ready.
    /// </summary>
    private bool _hasPendingSecurityDataFeedActivation;
    /// <summary>
    /// Non-null only between BeginInteractiveResize and EndInteractiveResize.
    /// </summary>
    private double? _interactiveResizeStartHeight;

    #endregion

    #region 数字字形宽度预留

    /// <summary>
    /// Cache for ResolveWidestDigit, valid for the font size and weight stored beside it.
    /// </summary>
    private char _widestDigit;
    private double _widestDigitFontSize;
    private FontWeight _widestDigitWeight;

    #endregion

    #region IQuoteHeaderPresentationTarget（类型化展示呈现）

    private IQuoteHeaderPresentationSource? _presentationSource;
    /// <summary>
    /// True while OnPresentationChanged is attached to the current source.
    /// </summary>
    private bool _presentationSubscribed;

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

    /// <summary>
    /// The single open large-order popover, or null when none is open.
    /// </summary>
    private FxPopover? _sectionPopover;
    private readonly FxGrid _sectionFields;
    private readonly List<SecurityHeaderDetailCell> _sectionCells;
    private readonly FxTag _level2Tag;
    private readonly FxTextBlock _commissionValue;
    private readonly FxTextBlock _commissionDifference;
    /// <summary>
    /// The three summary rows stay null in the Fields and standard views, so code that uses them
    /// checks for null first.
    /// </summary>
    private SummaryRow? _sectionQuoteRow;
    private SummaryRow? _commissionRow;
    private readonly FxTextBlock _largeOrderText;
    private readonly FxTextBlock _largeOrderVolume;
    private readonly FxTextBlock _largeOrderSide;
    private SummaryRow? _largeOrderHint;
    private readonly FxStackPanel _sectionTools;

    #endregion
}

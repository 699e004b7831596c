/*
 * Declares the shell window's state and drives the account menu's two balance readouts. The fields
 * hold layout, rail, tab, drawer, startup and menu state, plus fixed sizes. The shown methods work
 * together in one flow. Setting new access closes any open account menu. A refresh on an open,
 * current session reads both metrics at once, under one cancellation source stored as the
 * session's current read. Each result is written on the UI thread only if that menu session is
 * still the open one and no newer read has replaced it. An earlier read therefore never overwrites
 * a later one.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalvaRia.Interface;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Interface.Settings;
using GalvaRia.Logging;
using GalvaRia.Product.Settings;
using GalvaRia.Product.Shell;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.Http;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell
{
    public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
    {
        private const double ActionMenuIconSize = 18;
        private const string MenuFontSizeKey = "Component.avalonia.popup.contextMenu.transparent.FontSize";
        private const string MenuHoverBrushKey = "Component.avalonia.popup.contextMenu.transparent.hoverBackground.Brush";
        private readonly AiAccountMenuModel _accountMenuModel = new();
        private FxContextMenu? _accountMenu;
        private FxMenuItem? _switchAccountMenuItem;
        private AiAccountMenuAccess? _accountMenuAccess;
        private AccountMenuSession? _accountMenuSession;
        private FxBorder? _accountQuotaCard;
        private FxBorder? _accountQuotaIconHost;
        private FxPopup? _messageCenterPopup;
        private MainPageMessageCenterPopup? _messageCenterContent;
        private bool _messageCenterHandlersAttached;
        /// <summary>
        /// Hidden at first; column "*" takes all leftover width and "Auto" sizes to its content, so
        /// the drawer sits at the right edge with the rest of the overlay filling the space to its
        /// left.
        /// </summary>
        private readonly FxGrid _chartDrawerOverlay = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), IsVisible = false };
        private readonly FxContentControl _chartDrawerContent = new();
        private Action? _chartDrawerCancel;
        private IInputElement? _chartDrawerPriorFocus;
        private double _chartDrawerRequestedWidth;
        private const double NativeHeaderHeight = 48;
        private const double MinimumChatWidth = 320;
        private const double MinimumNativeWidth = 460;
        private const double SplitterWidth = 8;
        private const double LayoutAnimationDurationMilliseconds = 420;
        private readonly bool _webOwnsNavigation;
        /// <summary>
        /// Columns "*,0,*" give the two outer columns equal shares of the width around a zero-width
        /// middle column; rows "Auto,*" let the first row size to its content and the second take
        /// the remaining height.
        /// </summary>
        private readonly FxGrid _body = new() { ColumnDefinitions = new ColumnDefinitions("*,0,*"), RowDefinitions = new RowDefinitions("Auto,*") };
        private readonly FxBorder _splitterLine = new();
        private readonly FxGrid _splitterHitArea = new();
        private readonly CopilotLayoutChangeGate _layoutChangeGate = new();
        private IPointer? _splitterPointer;
        private double _splitterStartX;
        private string? _resizeGesture;
        private double _resizeStartWidth;
        private string? _layoutMode;
        private double _chatWidth;
        private bool _splitDragging;
        private Avalonia.Threading.DispatcherTimer? _layoutAnimation;
        private Action? _layoutAnimationCompletion;
        private long _layoutIntentRevision;
        private bool _aiDialogOpen;
        private CopilotDockSide _copilotDockSide;
        private bool _copilotDetached;
        private bool _assistantFloating;
        private bool _webWorkspaceCopilotVisible;
        private CopilotPanelSnapshot? _lastCopilotSnapshot;
        private bool _embeddedWidthChosen;
        private double _resizeFloor;
        private const double HeaderHeight = 54;
        private readonly Control _webView;
        private readonly AiShellThemeResources _shellThemeResources;
        private readonly AiShellContentCard _contentCard = new();
        /// <summary>
        /// CreateCardOutline must be static because a field initializer cannot call instance
        /// members; each call here yields a separate border for its own card.
        /// </summary>
        private readonly FxBorder _contentCardOutline = CreateCardOutline();
        private readonly FxBorder _chatCardOutline = CreateCardOutline();
        private readonly AiShellContentCard _nativeCard = new();
        private readonly FxBorder _nativeCardOutline = CreateCardOutline();
        private readonly FxBorder _nativeHost = new();
        private readonly FxGrid _nativeContent = new();
        private readonly FxGrid _nativePanel = new();
        private readonly Grid _nativeWorkspaceLayer = new();
        private readonly SecuritySearchInput _search = new();
        private readonly Control _nativeHeader;
        private MainWorkspaceView? _workspace;
        private readonly FxBorder _bottomBarHost = new();
        private ShellBottomIndexBar? _bottomBar;
        private GalvaRiaWindow? _drawerWindow;
        private Action? _drawerCancel;
        private bool _suppressSearchChanges;
        private string? _userName;
        private bool _closed;
        private const string ShellTitle = "星途AI";
        private readonly FxBorder _startupSurface = new();
        private readonly FxTextBlock _startupMessage = new();
        private readonly FxButton _startupRetry = new() { Content = "重试", Variant = GalvaRiaButtonVariant.Primary };
        private readonly FxButton _startupDismiss = new() { Content = "关闭", Variant = GalvaRiaButtonVariant.Secondary };
        private bool _webContentReady;
        private bool _startupCompleted;
        private bool _startupPending;
        private bool _startupFailed;
        private string? _startupError;
        private bool _startupCanRetry;
        private bool _startupErrorDismissed;
        private string? _startupDismissedError;
        private IImage? _titleUserAvatar;
        private Action? _clientDirectoriesChanged;
        private MainWorkspaceView? _clientDirectoryObservedWorkspace;
        /// <summary>
        /// Starts as an empty array rather than null, although the type allows null.
        /// </summary>
        private IReadOnlyList<(string, string)>? _pinnedNavigationEntries = Array.Empty<(string, string)>();
        private Func<string, bool>? _openPinnedNavigationEntry;
        private Action<string>? _removePinnedNavigationEntry;
        private const double HistoryPeekWidth = 276;
        private readonly Avalonia.Threading.DispatcherTimer _homeHistoryTimer = new();
        private Control? _homeHistoryAnchor;
        private long _homeHistoryEntered;
        private long _homeHistoryOutside;
        private readonly FxBorder _iconRail = new();
        private readonly FxGrid _iconRailLayout = new() { RowDefinitions = new RowDefinitions("*,Auto") };
        private readonly FxStackPanel _topRailItems = new();
        private readonly FxStackPanel _bottomRailItems = new();
        private readonly List<(string, FxToggleButton)> _shellPageButtons = new();
        private readonly List<(string, FxToggleButton)> _foldableRailButtons = new();
        private readonly FxBorder _topRailHover = new();
        private readonly FxBorder _bottomRailHover = new();
        private int _railCapacity;
        private readonly List<(AiMarketNavItem, FxToggleButton)> _marketSubButtons = new();
        private readonly HashSet<string> _availableWebPages = new();
        private AiNavPreferences? _navPrefs;
        private AiNavRailState? _railState;
        private FxToggleButton? _moreButton;
        private FxToggleButton? _marketButton;
        private FxToggleButton? _marketMoreButton;
        private FxToggleButton? _keptMarketMoreButton;
        private FxToggleButton? _keptMoreButton;
        private AiNavRailState? _anchorRailState;
        private List<Control>? _topRailBuild;
        private FxToggleButton? _accountButton;
        private FxContextMenu? _bottomToolsMenu;
        private string? _activeShellPage;
        private string? _assistantPanelPage;
        private string? _placeholderPage;
        private string? _iconRailLayoutMode;
        private bool _placeholderHidesNativeHost;
        private bool _nativeHostVisibilityBeforePlaceholder;
        private string? _pendingWebPage;
        private bool _deferWebPagePresentation;
        private string? _queuedStartupWebPage;
        private bool _queuedStartupCopilot;
        private string? _queuedStartupDraft;
        private bool _startupNativePageSelected;
        /// <summary>
        /// Internal rather than private, so other types in the same assembly can read this size.
        /// </summary>
        internal const double RailItemSize = 62;
        private const string RailVisualStateClass = "rail-visuals";
        private const string RailFocusVisibleClass = "rail-focus-visible";
        private const string RailSubItemClass = "rail-subitem";
        private const string RailMarketMoreClass = "rail-market-more";
        private Control? _activePlaceholderControl;
        private readonly AiWorkspaceTabs _workspaceTabs = new();
        private bool _tabNavigating;
        private readonly Dictionary<string, ArticleSurface> _articleTabs = new();
        private readonly Grid _articleHost = new();
        private AiNavEntry? _activeArticle;
        private string? _layoutBeforeArticle;
        private const int NavMenuCloseDelayMs = 180;
        /// <summary>
        /// With NavMenuCloseDelayMs at 180, the timer ticks 180 ms after it is started.
        /// </summary>
        private readonly Avalonia.Threading.DispatcherTimer _navMenuCloseTimer = new() { Interval = TimeSpan.FromMilliseconds(NavMenuCloseDelayMs) };
        private FxContextMenu? _navMenu;
        private Control? _navMenuAnchor;
        private readonly AiNavMenuSession _navMenuSession = new();
        private bool _navMenuPinning;
        private bool _navMenuTimerWired;
        private Window? _navigationMenuWindow;
        private bool _railCatalogReady;
        private string? _pluginPageToRestore;
        private bool _pluginPageRestoreDispatched;
        private SystemSettingsWindow? _settingsDialog;
        private AiSystemSettingsPage? _settingsDialogContent;
        private const double TitleBarHeight = 44;
        private const double BrandGap = 22;
        private const double TitleBarButtonSize = 28;
        private const double TitleBarButtonSpacing = 4;
        private const double TitleBarEdgeInset = 12;
        private const double TitleSearchDefaultWidth = 160;
        private const double TitleSearchGap = 12;
        private const string TitleBarRailToggleClass = "titlebar-rail-toggle";
        private FxBorder? _titleBarLeftHost;
        private FxToggleButton? _historyToggleButton;
        private FxToggleButton? _copilotButton;
        private bool _historySidebarCollapsed;
        private FxButton? _backButton;
        private FxButton? _forwardButton;
        private FxToggleButton? _railToggleButton;
        private bool _replayingHistory;
        private string? _webTargetId;
        private string? _webSessionId;
        private AiNavEntry? _pendingHistoryEntry;
        private IDisposable? _historyReplayTimeout;
        private int _historySuppressed;
        private Guid? _historyPortalModuleId;
        private FxButton? _componentToolboxButton;
        private FxBorder? _homeBadge;
        private FxTextBlock? _homeBadgeText;
        private const double FullscreenCopilotTabWidth = 150;
        private const double TabHeight = 28;
        private const double TabIconSize = 16;
        private const double TabIconTextGap = 8;
        private const double TabBodyPadding = 8;
        private const double TabCloseWidth = 24;
        private const double TabMenuButtonWidth = 28;
        private const double MinTabWidth = 56;
        private readonly Canvas _tabStrip = new();
        private readonly Dictionary<string, WorkspaceTabView> _workspaceTabViews = new();
        private List<Control>? _tabStripBuild;
        private Window? _tabMenu;
        private bool _workspaceTabsDirty;
        private bool _restoreWorkspaceTabFocus;
        private (string, Control, Control)? _conversationTabView;
        private (string, FxBorder)? _homeConversationView;
        private FxButton? _tabMenuButton;
        private double _workspaceTabsAvailableWidth;
        private double _workspaceTabsLastWidth;
        /// <summary>
        /// Optional hooks set from outside; a null value means no action has been supplied.
        /// </summary>
        public Action? ExitApplicationAction { get; set; }
        public Action? OpenUpdatesAction { get; set; }
        public IMessageCenterService? MessageCenterService { get; set; }

        /// <summary>
        /// Runs only on the UI thread; VerifyAccess throws if called from another thread. Passing
        /// the same reference again does nothing. A different access, including null, is stored,
        /// and any open menu is closed. The open session keeps its own Access, so the next opened
        /// menu picks up the new one.
        /// </summary>
        public void SetAccountMenuAccess(AiAccountMenuAccess? access)
        {
            Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
            if (ReferenceEquals(_accountMenuAccess, access)) return;
            _accountMenuAccess = access;
            if (_accountMenuSession != null)
                CloseAccountMenu();
        }

        /// <summary>
        /// Returns a completed task in three cases: no menu is open, the session is no longer
        /// current (the menu is then closed), or the session has no access. Otherwise it returns
        /// the read task, so callers can await both metrics being filled in.
        /// </summary>
        public Task RefreshAccountMenuAsync()
        {
            Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
            // The field is copied to a local so every check below applies to the same session,
            // even if the field changes.
            var session = _accountMenuSession;
            if (session == null)
                return Task.CompletedTask;
            if (!session.IsCurrent)
            {
                CloseAccountMenu();
                return Task.CompletedTask;
            }
            var access = session.Access;
            if (access == null)
                return Task.CompletedTask;
            return ReadAccountAllowanceAsync(session, access);
        }

        /// <summary>
        /// Each call gets a fresh cancellation source and stores it as the session's current read
        /// before cancelling the previous one. When the superseded read later reaches its UI check,
        /// it already sees a different current read and drops its value. Both text blocks show the
        /// placeholder text until their own metric arrives.
        /// </summary>
        private async Task ReadAccountAllowanceAsync(AccountMenuSession session, AiAccountMenuAccess access)
        {
            var request = new CancellationTokenSource();
            var previous = session.CurrentRead;
            session.CurrentRead = request;
            session.PointsValue.Text = session.QuotaValue.Text = "加载中…";
            CancelAccountAllowanceRead(previous);
            try
            {
                // Both metrics are read at the same time. Each writes its own text block, so one
                // metric can show while the other is still loading.
                await Task.WhenAll(
                    ReadAccountMetricAsync<decimal>(
                        session,
                        request,
                        session.PointsValue,
                        access.ReadPointsAsync,
                        AiAccountMenuModel.FormatPointsBalance),
                    ReadAccountMetricAsync<double>(
                        session,
                        request,
                        session.QuotaValue,
                        access.ReadQuotaPercentAsync,
                        AiAccountMenuModel.FormatFreeQuotaPercent));
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                LogHelper.Quote.LogError($"[AiShell] 更新个人中心指标失败：{ex.GetType().Name}");
            }
            finally
            {
                // A newer read may already have replaced this one; clearing unconditionally would
                // wipe the newer read's marker and make its results be dropped. The source is
                // disposed in every case once both metric tasks have finished.
                if (ReferenceEquals(session.CurrentRead, request))
                    session.CurrentRead = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Gets one metric and writes its formatted text. The value stays null when the read is
        /// cancelled or fails, and format(null) is still written for the current read. A failed
        /// read therefore replaces the placeholder with whatever the formatter returns for null. T
        /// is limited to value types so null can mean "no value". Example: refresh A starts, then
        /// refresh B stores its source and cancels A. If A's reader stops with
        /// OperationCanceledException, value is null. A's UI step sees CurrentRead is B, not A, and
        /// returns. Only B writes the text.
        /// </summary>
        private async Task ReadAccountMetricAsync<T>(
            AccountMenuSession session,
            CancellationTokenSource request,
            FxTextBlock valueText,
            Func<CancellationToken, Task<T?>> read,
            Func<T?, string> format) where T : struct
        {
            T? value = null;
            try
            {
                // Skips calling the reader at all if this read was superseded before it began.
                request.Token.ThrowIfCancellationRequested();
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why the text
                // update below is dispatched to the UI thread.
                value = await read(request.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[AiShell] 读取个人中心指标失败：{ex.GetType().Name}");
            }

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Drops the result if the menu was closed or reopened (a different session object)
                // or if a newer read took over.
                if (!ReferenceEquals(_accountMenuSession, session) ||
                    !ReferenceEquals(session.CurrentRead, request))
                    return;
                // A session that is no longer current closes the menu instead of showing a stale
                // value.
                if (!session.IsCurrent)
                {
                    CloseAccountMenu();
                    return;
                }
                valueText.Text = format(value);
            });
        }

        /// <summary>
        /// Accepts null, which the first read passes when no previous read exists. Cancel runs
        /// registered callbacks synchronously and wraps their exceptions in an AggregateException;
        /// only the first inner type is logged, so cancelling never fails the new read.
        /// </summary>
        private static void CancelAccountAllowanceRead(CancellationTokenSource? request)
        {
            try
            {
                request?.Cancel();
            }
            catch (AggregateException ex)
            {
                LogHelper.Quote.LogError($"[AiShell] 取消个人中心读取失败：{ex.InnerException?.GetType().Name}");
            }
        }

        /// <summary>
        /// Opens the account menu on the account button with the given access. It does nothing
        /// until that button exists.
        /// </summary>
        internal void OpenAccountMenuForDiagnostics(AiAccountMenuAccess? access)
        {
            var button = _accountButton;
            if (button != null)
                OpenShellActionMenu(button, false, access);
        }

        /// <summary>
        /// After the model's latch is reset, the switch-account item is enabled only when
        /// SwitchAccountAction is non-null. If the menu item has not been created yet, only the
        /// model is reset.
        /// </summary>
        public void ResetSwitchAccountLatch()
        {
            _accountMenuModel.ResetSwitchAccountLatch();
            if (_switchAccountMenuItem != null)
                _switchAccountMenuItem.IsEnabled = SwitchAccountAction != null;
        }
    }
}

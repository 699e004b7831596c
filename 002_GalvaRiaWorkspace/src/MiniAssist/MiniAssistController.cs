/*
 * Runs the mini quote assistant for its whole lifetime. InitializeAsync ties it to the desktop
 * lifetime and loads settings through the view model. After that the capsule is shown or hidden
 * whenever the visibility policy is re-checked: on enable, on login refresh, or when
 * HasDisplayContent changes. Showing first tries to create a native menu-bar status item. If that
 * works, clicks on the item toggle expansion and the item's title runs are rebuilt from the
 * capsule quote; if not, the window is just shown. Panel deactivation and presses or activation on
 * the main window collapse the panel, and two time guards stop a click and the focus change it
 * causes from cancelling each other.
 */
namespace GalvaRia.Workspace.MiniAssist
{
    using Avalonia.Controls;
    using Avalonia.Controls.ApplicationLifetimes;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Threading;
    using GalvaRia.Logging;
    using GalvaRia.UI;
    using GalvaRia.Workspace.MiniAssist.Native;
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;

    /// <summary>
    /// 迷你行情助手生命周期控制器
    ///
    /// 负责窗口创建、登录观察和生命周期管理。
    /// </summary>
    public sealed class MiniAssistController : IDisposable
    {
        private readonly MiniAssistViewModel _viewModel;
        private readonly MiniAssistConfiguration _configuration;
        /// <summary>
        /// Created on the first successful ShowWindow and reused after that; HideWindow only hides
        /// its panel, and only Dispose closes it.
        /// </summary>
        private MiniAssistWindow _window;
        private Window _mainWindow;
        /// <summary>
        /// Null whenever menu-bar mode is off, because HideWindow disposes it; ShowWindow tries to
        /// create it again.
        /// </summary>
        private GalvaRia.Workspace.MiniAssist.Native.MacMenuBarStatusItem _statusItem;
        /// <summary>
        /// The quote item whose PropertyChanged is currently subscribed, kept so the handler can be
        /// moved when CapsuleItem is replaced.
        /// </summary>
        private MiniAssistQuoteItem _observedCapsuleItem;
        /// <summary>
        /// True only while a status item exists; it picks menu-bar behaviour in ShowWindow and is
        /// an input to the collapse policy.
        /// </summary>
        private bool _menuBarActive;
        private bool _viewModelHooked;
        private bool _readinessHooked;
        private bool _panelDeactivateHooked;
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Both timestamps start at MinValue, so before any event the elapsed time is far beyond
        /// either guard and nothing is suppressed.
        /// </summary>
        private DateTime _lastPanelDeactivateUtc = DateTime.MinValue;
        private DateTime _lastExpandRequestUtc = DateTime.MinValue;
        /// <summary>
        /// A status-item click that comes within 250 ms after a deactivation collapse is dropped,
        /// so a single click that both deactivates the panel and reaches the item does not collapse
        /// and then re-expand it.
        /// </summary>
        private static readonly TimeSpan ClickAfterDeactivateGuard = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// For 400 ms after an expand request, panel deactivation and main-window activation are
        /// ignored, so the focus changes caused by opening the panel do not close it again.
        /// </summary>
        private static readonly TimeSpan DeactivateAfterExpandGuard = TimeSpan.FromMilliseconds(400);

        /// <summary>
        /// 状态栏启用状态变化事件
        /// </summary>
        public event EventHandler EnabledChanged;

        public MiniAssistController(MiniAssistViewModel viewModel, MiniAssistConfiguration configuration)
        {
            _viewModel = viewModel;
            _configuration = configuration;
        }

        /// <summary>
        /// 是否已初始化
        /// </summary>
        public bool IsInitialized => _initialized;

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsEnabled => _viewModel.IsEnabled;

        /// <summary>
        /// 初始化控制器并挂载到应用生命周期
        /// </summary>
        public async Task InitializeAsync(IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The flag is set before the first await, so a second or overlapping call returns at
            // once and hooks nothing twice.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            HookMainWindowInteraction(desktop.MainWindow);

            // Disposal is tied to application exit; Dispose's own flag makes a later or earlier
            // manual Dispose harmless.
            desktop.Exit += (_, _) =>
            {
                Dispose();
            };

            // 加载并恢复设置
            await _viewModel.InitializeAsync();

            // 订阅就绪状态，在行情到达后再激活原生状态栏条目
            HookReadiness();
            // Visibility is decided only after settings are restored, because IsEnabled and
            // HasDisplayContent come from that load.
            if (MiniAssistVisibilityPolicy.ShouldShowCapsule(_viewModel.IsEnabled, _viewModel.HasDisplayContent))
            {
                await Dispatcher.UIThread.InvokeAsync(ShowWindow);
            }

            // Subscribers are told the enabled state once initialization has finished, even if
            // nothing was shown.
            RaiseEnabledChanged();
        }

        /// <summary>
        /// 切换启用状态
        /// </summary>
        public async Task ToggleAsync()
        {
            await SetEnabledAsync(!IsEnabled);
        }

        /// <summary>
        /// 设置启用状态
        /// </summary>
        public async Task SetEnabledAsync(bool enabled)
        {
            // Calls made before InitializeAsync are ignored, so no window or status item can exist
            // without the lifetime hooks.
            if (!IsInitialized)
            {
                return;
            }

            await _viewModel.SetEnabledAsync(enabled);
            // Both outcomes run on the UI thread because they create, show, hide or dispose
            // windows and the native status item.
            await Dispatcher.UIThread.InvokeAsync(MiniAssistVisibilityPolicy.ShouldShowCapsule(enabled, _viewModel.HasDisplayContent) ? ShowWindow : HideWindow);
            RaiseEnabledChanged();
        }

        /// <summary>
        /// 登录成功后重建订阅和本地状态栏设置。
        /// </summary>
        public async Task RefreshAfterLoginAsync()
        {
            if (!IsInitialized)
            {
                return;
            }

            // Because of ConfigureAwait(false), the code after this may run off the UI thread,
            // which is why the window change goes through the dispatcher and RaiseEnabledChanged
            // checks thread access.
            await _viewModel.ReloadAfterLoginAsync().ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(MiniAssistVisibilityPolicy.ShouldShowCapsule(_viewModel.IsEnabled, _viewModel.HasDisplayContent) ? ShowWindow : HideWindow);
            RaiseEnabledChanged();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before any teardown, so a re-entrant call, such as from the Exit handler,
            // returns without disposing twice.
            _disposed = true;

            // Handlers are detached before the status item is disposed and the window closed, so
            // no callback reaches them while they are being torn down.
            UnhookMainWindowInteraction();
            UnhookReadiness();
            UnhookViewModel();
            _statusItem?.Dispose();
            _statusItem = null;

            _window?.Close();
            _window = null;
            // The controller owns the view model and disposes it last, after nothing is listening
            // to it any more.
            _viewModel.Dispose();
        }

        private void ShowWindow()
        {
            // Without displayable content, showing turns into hiding, so an empty status item or
            // window is not shown.
            if (_viewModel.HasDisplayContent is false)
            {
                HideWindow();
                return;
            }

            if (_statusItem == null)
            {
                // TryCreate may return null; in that case _menuBarActive stays false and the
                // window is shown as an ordinary window below.
                _statusItem = MacMenuBarStatusItem.TryCreate(OnStatusItemClicked, _configuration);
            }

            _menuBarActive = _statusItem != null;
            if (_window == null)
            {
                // The window receives callbacks bound to this controller, so it always positions
                // and activates itself through whichever status item exists at call time; each
                // callback returns null or false when there is none.
                _window = new MiniAssistWindow(
                    _viewModel,
                    _configuration,
                    _menuBarActive,
                    ResolveMenuBarAnchor,
                    TryPositionMenuBarWindow,
                    TryActivateMenuBarWindow)
                {
                    MenuBarPanelSpaceConfigurator = TryConfigureMenuBarPanelSpaces
                };
            }

            // In menu-bar mode the window is not shown here; only the view-model hooks, the
            // deactivate hook and the status item's title are set up.
            if (_menuBarActive)
            {
                HookViewModel();
                HookPanelDeactivate();
                UpdateStatusItemTitle();
                return;
            }

            if (_window.IsVisible is false)
            {
                _window.Show();
            }
        }

        private void RaiseEnabledChanged()
        {
            // Raised directly when already on the UI thread, otherwise posted there, so handlers
            // always run on the UI thread.
            if (Dispatcher.UIThread.CheckAccess())
            {
                EnabledChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            Dispatcher.UIThread.Post(() => EnabledChanged?.Invoke(this, EventArgs.Empty));
        }

        private void HideWindow()
        {
            // The status item is disposed and menu-bar mode cleared, so the next ShowWindow
            // creates a fresh item and rebuilds its title.
            UnhookViewModel();
            _statusItem?.Dispose();
            _statusItem = null;
            _menuBarActive = false;
            _window?.HidePanel();
        }

        private void HookReadiness()
        {
            if (_readinessHooked)
            {
                return;
            }

            _readinessHooked = true;
            _viewModel.PropertyChanged += OnReadinessPropertyChanged;
        }

        private void UnhookReadiness()
        {
            if (_readinessHooked is false)
            {
                return;
            }

            _readinessHooked = false;
            _viewModel.PropertyChanged -= OnReadinessPropertyChanged;
        }

        private void OnReadinessPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only HasDisplayContent triggers a re-check; for example, the first quote arriving
            // flips it and shows the capsule.
            if (e.PropertyName is not nameof(MiniAssistViewModel.HasDisplayContent))
            {
                return;
            }

            // Posted to the UI thread, and the policy is evaluated when the post runs rather than
            // when the change was raised, so it uses the state current at that moment.
            Dispatcher.UIThread.Post(() =>
            {
                if (MiniAssistVisibilityPolicy.ShouldShowCapsule(_viewModel.IsEnabled, _viewModel.HasDisplayContent))
                {
                    ShowWindow();
                }
                else
                {
                    HideWindow();
                }
            });
        }

        /// <summary>
        /// 状态栏点击回调
        /// </summary>
        private void OnStatusItemClicked()
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Example: a deactivation collapse at t=0 ms means a click at t=120 ms is dropped,
                // while a click at t=300 ms toggles normally.
                if (DateTime.UtcNow - _lastPanelDeactivateUtc < ClickAfterDeactivateGuard)
                {
                    return;
                }
                // Only a click that will expand sets the timestamp, so a click that collapses does
                // not start the deactivation guard.
                if (_viewModel.IsExpanded is false)
                {
                    _lastExpandRequestUtc = DateTime.UtcNow;
                }
                // The task is discarded; ToggleExpandedSafeAsync catches and logs its own
                // failures.
                _ = ToggleExpandedSafeAsync();
            });
        }

        private void HookPanelDeactivate()
        {
            // Needs an existing window; the handler is attached once and stays attached for that
            // window, across later hide and show cycles.
            if (_panelDeactivateHooked || _window == null)
            {
                return;
            }

            _panelDeactivateHooked = true;
            _window.Deactivated += OnPanelDeactivated;
        }

        private void OnPanelDeactivated(object sender, EventArgs e)
        {
            // Nothing happens after disposal or when the policy says the current expanded state
            // should not collapse on deactivation.
            if (_disposed ||
                MiniAssistVisibilityPolicy.ShouldCollapseAfterDeactivated(_viewModel.IsExpanded) is false)
            {
                return;
            }

            // An active trade interaction in the panel keeps it open even though it lost focus.
            if (_window?.IsTradeInteractionActive == true)
            {
                return;
            }

            // Example: an expand click at t=0 ms followed by deactivation at t=150 ms is ignored,
            // while a deactivation at t=500 ms collapses the panel.
            if (DateTime.UtcNow - _lastExpandRequestUtc < DeactivateAfterExpandGuard)
            {
                LogHelper.Quote.LogInfo("[MiniAssist.Lifecycle] ignores panel deactivation inside expand guard window.");
                return;
            }

            // Recorded before collapsing so that OnStatusItemClicked can drop the click that
            // caused this deactivation.
            _lastPanelDeactivateUtc = DateTime.UtcNow;
            _ = CollapseSafeAsync();
        }

        private void HookMainWindowInteraction(Window mainWindow)
        {
            // A null window or the window already hooked is a no-op; a different window first has
            // the old window's handlers removed.
            if (mainWindow == null || ReferenceEquals(_mainWindow, mainWindow))
            {
                return;
            }

            UnhookMainWindowInteraction();

            _mainWindow = mainWindow;
            // Tunnel routing plus handledEventsToo lets presses anywhere in the main window reach
            // this handler, even those handled by child controls.
            _mainWindow.AddHandler(
                InputElement.PointerPressedEvent,
                OnMainWindowPointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            _mainWindow.Activated += OnMainWindowActivated;
        }

        private void UnhookMainWindowInteraction()
        {
            if (_mainWindow == null)
            {
                return;
            }

            _mainWindow.RemoveHandler(InputElement.PointerPressedEvent, OnMainWindowPointerPressed);
            _mainWindow.Activated -= OnMainWindowActivated;
            _mainWindow = null;
        }

        private void OnMainWindowActivated(object sender, EventArgs e)
        {
            // Account synchronization runs on every activation, including those inside the expand
            // guard that skip collapsing.
            _viewModel.EnsurePositionAccountSynchronized();
            if (DateTime.UtcNow - _lastExpandRequestUtc < DeactivateAfterExpandGuard)
            {
                LogHelper.Quote.LogInfo("[MiniAssist.Lifecycle] ignores main window activation inside expand guard window.");
                return;
            }

            CollapseAfterMainWindowInteraction();
        }

        private void OnMainWindowPointerPressed(object sender, PointerPressedEventArgs e)
        {
            CollapseAfterMainWindowInteraction();
        }

        private void CollapseAfterMainWindowInteraction()
        {
            if (_disposed)
            {
                return;
            }

            if (_window?.IsTradeInteractionActive == true)
            {
                return;
            }

            // Skipped while the panel is already being hidden, so hiding does not start again.
            if (_window?.IsHidingPanel == true)
            {
                return;
            }

            var isExpanded = _viewModel.IsExpanded;
            // A residual panel is a window still visible in menu-bar mode, even when the view
            // model already reports collapsed.
            var hasResidualFloatingPanel = _menuBarActive &&
                                           _window is { IsVisible: true };
            // The non-short-circuit OR evaluates both flags and passes true when either the panel
            // is expanded or a leftover panel is visible.
            if (MiniAssistVisibilityPolicy.ShouldCollapseAfterMainWindowPointerPressed(_menuBarActive, isExpanded | hasResidualFloatingPanel) is false)
            {
                return;
            }

            // The collapse request is discarded; CollapseSafeAsync logs its own failures.
            _ = CollapseSafeAsync();

            // When the view model already reports collapsed but the window is still visible, the
            // panel is hidden directly as well.
            if (hasResidualFloatingPanel &&
                isExpanded is false)
            {
                LogHelper.Quote.LogWarn($"[MiniAssist.Lifecycle] 主窗口交互后隐藏残留悬浮面板");
                _window?.HidePanel();
            }
        }

        /// <summary>
        /// Exceptions are caught and logged here because every caller discards the returned task.
        /// </summary>
        private async Task CollapseSafeAsync()
        {
            try
            {
                await _viewModel.SetExpandedAsync(false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 面板失焦收起失败: {ex}");
            }
        }

        private async Task ToggleExpandedSafeAsync()
        {
            try
            {
                await _viewModel.ToggleExpandedAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MiniAssist] 菜单栏点击切换展开态失败: {ex}");
            }
        }

        private void HookViewModel()
        {
            if (_viewModelHooked)
            {
                return;
            }

            _viewModelHooked = true;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // The current capsule item is observed right away, so its changes update the title
            // without waiting for CapsuleItem to change.
            ObserveCapsuleItem(_viewModel.CapsuleItem);
        }

        private void UnhookViewModel()
        {
            if (_viewModelHooked is false)
            {
                return;
            }

            _viewModelHooked = false;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            // Passing null detaches the handler from whichever item was observed.
            ObserveCapsuleItem(null);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MiniAssistViewModel.CapsuleItem))
            {
                ObserveCapsuleItem(_viewModel.CapsuleItem);
                UpdateStatusItemTitle();
            }
        }

        private void ObserveCapsuleItem(MiniAssistQuoteItem item)
        {
            // The same reference is a no-op, which prevents a second subscription to the same
            // item.
            if (ReferenceEquals(_observedCapsuleItem, item))
            {
                return;
            }

            if (_observedCapsuleItem != null)
            {
                _observedCapsuleItem.PropertyChanged -= OnCapsuleItemPropertyChanged;
            }

            _observedCapsuleItem = item;

            if (_observedCapsuleItem != null)
            {
                _observedCapsuleItem.PropertyChanged += OnCapsuleItemPropertyChanged;
            }
        }

        private void OnCapsuleItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only properties that feed the title runs cause a rebuild.
            if (e.PropertyName is nameof(MiniAssistQuoteItem.NameText)
                or nameof(MiniAssistQuoteItem.PriceText)
                or nameof(MiniAssistQuoteItem.RiseText)
                or nameof(MiniAssistQuoteItem.PriceBrushKey)
                or nameof(MiniAssistQuoteItem.NightSessionText))
            {
                UpdateStatusItemTitle();
            }
        }

        /// <summary>
        /// 更新状态栏显示文字（去掉代码）。
        /// </summary>
        private void UpdateStatusItemTitle()
        {
            if (_statusItem == null)
            {
                return;
            }

            // Falls back to SelectedItem when there is no capsule item; if both are null, the
            // title is cleared with an empty run list.
            var item = _viewModel.CapsuleItem ?? _viewModel.SelectedItem;
            if (item == null)
            {
                _statusItem.UpdateTitle(Array.Empty<MenuBarTextRun>());
                return;
            }

            // When no color resolves, the quote run is marked unsupported with zeros, so it gets
            // no explicit color.
            var colorSupported = TryResolveBrushRgb(
                item.PriceBrushKey,
                out var priceR,
                out var priceG,
                out var priceB);
            // The badge is present when NightSessionText is non-empty; it also adds a trailing
            // space to the quote run.
            var hasNightSessionBadge = string.IsNullOrEmpty(item.NightSessionText) is false;
            // The name run never carries a color, and its zeros are unused because its support
            // flag is false.
            var titleRuns = new System.Collections.Generic.List<MenuBarTextRun>
            {
                new MenuBarTextRun(
                    item.NameText,
                    false,
                    0,
                    0,
                    0,
                    style: MenuBarTextStyle.Name),
                new MenuBarTextRun(
                    FormatMenuBarQuoteRunText(
                        item.PriceText,
                        item.RiseText,
                        hasNightSessionBadge),
                    colorSupported,
                    priceR,
                    priceG,
                    priceB,
                    style: MenuBarTextStyle.Quote),
            };

            if (hasNightSessionBadge)
            {
                var badgeTextSupported = TryResolveBrushRgb(
                    "Brush.Black1",
                    out var badgeTextR,
                    out var badgeTextG,
                    out var badgeTextB);
                // If the background brush is not found, each channel falls back to 1, which is
                // white in this 0–1 scale, with full alpha.
                var badgeBackgroundSupported = TryResolveBrushRgb(
                    "Brush.NightSessionBadgeBackground",
                    out var badgeBackgroundR,
                    out var badgeBackgroundG,
                    out var badgeBackgroundB);
                titleRuns.Add(
                    new MenuBarTextRun(
                        item.NightSessionText,
                        badgeTextSupported,
                        badgeTextR,
                        badgeTextG,
                        badgeTextB,
                        hasBackground: true,
                        backgroundR: badgeBackgroundSupported ? badgeBackgroundR : 1,
                        backgroundG: badgeBackgroundSupported ? badgeBackgroundG : 1,
                        backgroundB: badgeBackgroundSupported ? badgeBackgroundB : 1,
                        backgroundA: 1,
                        style: MenuBarTextStyle.Badge));
            }

            _statusItem.UpdateTitle(titleRuns);
        }

        /// <summary>
        /// Example: price "3521", rise "+1.2%" and a badge give " 3521 +1.2% "; the leading space
        /// separates the quote from the name run.
        /// </summary>
        private static string FormatMenuBarQuoteRunText(
            string priceText,
            string riseText,
            bool hasNightSessionBadge)
            => $" {priceText} {riseText}{(hasNightSessionBadge ? " " : string.Empty)}";

        /// <summary>
        /// Null when there is no status item or it cannot report a screen anchor.
        /// </summary>
        private MiniAssistMenuBarAnchor? ResolveMenuBarAnchor()
        {
            return _statusItem is not null &&
                   _statusItem.TryGetScreenAnchor(out var anchor)
                ? anchor
                : null;
        }

        /// <summary>
        /// Returns false when there is no status item, so the window's positioning request fails
        /// without error.
        /// </summary>
        private bool TryPositionMenuBarWindow(
            nint nsWindow,
            double panelWidth,
            double panelHeight,
            double margin)
        {
            return _statusItem?.TryPositionWindowBelowStatusItem(
                nsWindow,
                panelWidth,
                panelHeight,
                margin) ?? false;
        }

        private bool TryActivateMenuBarWindow(nint nsWindow)
        {
            return _statusItem?.TryActivateWindowForUserClick(nsWindow) ?? false;
        }

        private bool TryConfigureMenuBarPanelSpaces(nint nsWindow)
            => _statusItem?.TryConfigurePanelWindowSpaces(nsWindow) ?? false;

        private static bool TryResolveBrushRgb(
            string brushKey,
            out double r,
            out double g,
            out double b)
        {
            r = 0;
            g = 0;
            b = 0;

            // These two keys return false, so runs that use them get no explicit color.
            if (brushKey is "Brush.TextPrimary" or "Brush.TextSecondary")
            {
                return false;
            }

            // A missing resource, or one that is not a solid color brush, also returns false with
            // zeros in r, g and b.
            if (ResourceMap.TryFindResourceQuiet<Avalonia.Media.ISolidColorBrush>(
                    brushKey,
                    out var brush) is false ||
                brush is null)
            {
                return false;
            }

            var color = brush.Color;
            // Channels are scaled from bytes to 0–1: 255 becomes 1.0 and 128 becomes about 0.502.
            r = color.R / 255d;
            g = color.G / 255d;
            b = color.B / 255d;
            return true;
        }
    }
}

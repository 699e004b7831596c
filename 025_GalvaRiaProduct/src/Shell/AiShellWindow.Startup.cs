using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Interface.Settings;
using GalvaRia.Model.MessageCenter;
using GalvaRia.Product.Login;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.Util;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
{
    public AiShellWindow(Control webView, bool webOwnsNavigation = true)
    {
        // A null web view throws here, before any field is assigned.
        ArgumentNullException.ThrowIfNull(webView);
        _webView = webView;
        _webOwnsNavigation = webOwnsNavigation;
        _shellThemeResources = new AiShellThemeResources();
        Title = ShellTitle;
        Width = 1091;
        Height = 836;
        MinWidth = 980;
        MinHeight = 680;
        CanResize = true;
        // On macOS the window opens at 1091x836, centred; on other systems it starts maximized.
        if (!OperatingSystem.IsMacOS())
        {
            WindowState = WindowState.Maximized;
        }
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIconProvider.ApplyTo(this);

        WindowDecorations = WindowDecorations.Full;
        TransparencyLevelHint = [WindowTransparencyLevel.None];
        // The client area runs under the system decorations, and the title bar hint uses
        // TitleBarHeight, so the shell draws its own title bar content in that strip.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = TitleBarHeight;
        ContentControlExtension.SetBackgroundKey(this, "Brush.SurfacePrimary");
        ContentControlExtension.SetForegroundKey(this, "Brush.TextPrimary");
        // Theme metric binding is switched on for the window and for each card, each outline and
        // the web view.
        foreach (Visual themeRoot in new Visual[] { this, _contentCard, _contentCardOutline, _chatCardOutline, _nativeCard, _nativeCardOutline, _webView })
            ThemeMetricAutoBinder.EnableFor(themeRoot);

        _nativeHeader = BuildNativeHeader();
        // Copilot layout setup is split in two around the native card wiring: this part runs
        // before the native header and card are added to _body, and
        // CompleteCopilotLayoutInitialization runs after they are in place.
        InitializeCopilotLayoutVisuals();
        // The outline shares the card's grid cell (column 1, row 1, set below) and copies its
        // margin, so the border lies exactly over the card.
        _contentCardOutline.Margin = _contentCard.Margin;
        _contentCard.Child = _body;
        PanelExtension.SetBackgroundKey(_nativeContent, "Brush.Transparent");
        PanelExtension.SetBackgroundKey(_nativePanel, "Brush.Transparent");
        _nativeHost.BorderThickness = new Thickness();
        BorderExtension.SetBackgroundKey(_nativeHost, "Brush.Transparent");
        Grid.SetColumn(_nativeHeader, NativeColumn);
        _body.Children.Add(_nativeHeader);
        _nativeHost.Child = _nativeContent;
        _nativeWorkspaceLayer.Children.Add(_nativeHost);
        // Stacking order inside the native panel, from bottom to top: the native host, then the
        // chart drawer overlay, then the article host, then a toast host lifted to ZIndex 300.
        _nativeWorkspaceLayer.Children.Add(BuildChartDrawerOverlay());
        _nativePanel.Children.Add(_nativeWorkspaceLayer);
        _nativePanel.Children.Add(_articleHost);
        _nativePanel.Children.Add(new GalvaRiaToastHost { ZIndex = 300 });
        // The body's first row, where the native header lands because it gets no row, starts at
        // zero height; the native card and its outline go to row 1.
        _body.RowDefinitions[0].Height = new GridLength(0);
        _nativeCard.Child = _nativePanel;
        Grid.SetColumn(_nativeCard, NativeColumn);
        Grid.SetRow(_nativeCard, 1);
        Grid.SetColumn(_nativeCardOutline, NativeColumn);
        Grid.SetRow(_nativeCardOutline, 1);
        _body.Children.Add(_nativeCard);
        _body.Children.Add(_nativeCardOutline);
        CompleteCopilotLayoutInitialization();

        // Column 1 of rows 1 and 2 holds the content card, its outline, the bottom bar and, later,
        // the startup surface; row 0 is 44 high and row 2 is 32 high.
        _layoutRoot = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("56,*"),
            RowDefinitions = new RowDefinitions("44,*,32"),
        };
        Grid.SetColumn(_contentCard, 1);
        Grid.SetRow(_contentCard, 1);
        _layoutRoot.Children.Add(_contentCard);
        Grid.SetColumn(_contentCardOutline, 1);
        Grid.SetRow(_contentCardOutline, 1);
        _layoutRoot.Children.Add(_contentCardOutline);
        BorderExtension.SetBackgroundKey(_bottomBarHost, "Brush.SurfacePrimary");
        Grid.SetRow(_bottomBarHost, 2);
        Grid.SetColumn(_bottomBarHost, 1);
        _layoutRoot.Children.Add(_bottomBarHost);

        BuildIconRail();
        BuildTitleBar();
        BuildWorkspaceTabs();

        // The surface stays hidden until SetStartupState or RevealStartupFailure decides an error
        // should be shown.
        _startupSurface.IsVisible = false;
        TextBlockExtension.SetFontSizeKey(_startupMessage, FontKeys.Normal);
        _startupMessage.BindForegroundBrush("Brush.TextSecondary");
        _startupSurface.BindBackgroundBrush("Brush.SurfaceTertiary");
        var startupContent = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = TabIconSize,
        };
        var startupActions = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12,
        };
        AutomationProperties.SetName(_startupRetry, "重试");
        AutomationProperties.SetName(_startupDismiss, "关闭");
        startupActions.Children.Add(_startupRetry);
        startupActions.Children.Add(_startupDismiss);
        startupContent.Children.Add(_startupMessage);
        startupContent.Children.Add(startupActions);
        // Retry clears the dismissal and the native page choice, and returns to the pending state
        // through SetStartupState(false) before it invokes RetryStartupAction, so a result
        // reported during that callback starts from clean flags.
        _startupRetry.Click += (_, _) => { _startupErrorDismissed = false; _startupDismissedError = null; _startupNativePageSelected = false; SetStartupState(false); RetryStartupAction?.Invoke(); };
        _startupDismiss.Click += (_, _) => DismissStartupError();
        _startupSurface.Child = startupContent;
        // The surface covers the content cell it reports on, so the title bar and the rail stay
        // reachable while it is shown.
        Grid.SetColumn(_startupSurface, 1);
        Grid.SetRow(_startupSurface, 1);
        _layoutRoot.Children.Add(_startupSurface);

        var root = new FxGrid();
        root.Children.Add(_layoutRoot);
        // In manual acceptance only the observation object is created and disposed on close;
        // background acceptance also shows it, with a build line, in a second root row.
        if (IsManualAcceptance)
        {
            var observation = new NewsRefreshObservation(this, manual: true);
            Closed += (_, _) => observation.Dispose();
        }
        else if (AiLoginPreferences.IsBackgroundAcceptance)
        {
            var buildMetadata = AiAppVersionInfo.Current().FormatBuildLine();
            // The second Auto row places the build line and the observation panel below the shell.
            // The layout root, with the startup surface, stays in row 0.
            root.RowDefinitions = new RowDefinitions("*,Auto");
            var versionLabel = new TextBlock
            {
                Text = $"关于本次构建 · {buildMetadata}",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3),
            };
            versionLabel.BindForegroundBrush("Brush.TextPrimary");
            var observation = new NewsRefreshObservation(this, false);
            var evidence = new StackPanel();
            evidence.Children.Add(versionLabel);
            evidence.Children.Add(observation.Panel);
            Grid.SetRow(evidence, 1);
            root.Children.Add(evidence);
            Closed += (_, _) => observation.Dispose();
        }
        Content = root;
        WireSearch();
        InitializeHomeHistoryPeek();
        // SetStartupState(false) runs last: with _startupCompleted still false it sets the pending
        // state, selects nativeExpanded and keeps the surface hidden.
        Closed += OnClosed;
        SetStartupState(false);
    }

    /// <summary>
    /// Called by the retry button after the startup flags have been reset.
    /// </summary>
    public Action? RetryStartupAction { get; set; }

    public void BeginWebStartup()
    {
        if (_closed) return;
        // A restart after a completed startup keeps what the user was looking at. If the layout
        // was nativeExpanded, the next completion stays native. If a history entry was mid-replay,
        // its context is marked unavailable. The page to reopen is the pending web page when no
        // history replay was running, or else the active web page if the layout was aiExpanded.
        if (_startupCompleted)
        {
            _startupNativePageSelected = _layoutMode == "nativeExpanded";
            if (_pendingHistoryEntry?.Context is { } interruptedWebPage)
            {
                _unavailableWebTargets.Add(interruptedWebPage);
            }
            _queuedStartupWebPage = (_pendingHistoryEntry == null ? _pendingWebPage : null)
                ?? (_layoutMode == "aiExpanded" && AiShellPages.IsWebPage(_activeShellPage) ? _activeShellPage : null);
            // Plugin pages are not queued, because the catalog is reset below; they come back
            // through ReservePluginPageRestore instead.
            if (AiShellPages.IsPluginPage(_queuedStartupWebPage))
            {
                _queuedStartupWebPage = null;
            }
            _pendingHistoryEntry = null;
            _historyReplayTimeout?.Dispose();
            _historyReplayTimeout = null;
            ClearPendingWebPage();
        }
        // This must be cleared before the call below, because SetStartupState ignores error-free
        // calls once startup has completed.
        _startupCompleted = false;
        SetStartupState(false);
        // A plugin page cannot stay active while the catalog is empty, so the shell falls back to
        // the native page that matches the workspace's current key.
        if (AiShellPages.IsPluginPage(_activeShellPage))
        {
            _activeShellPage = AiShellPages.NativePageForKey(_workspace?.CurrentPageKey);
        }
        ResetRailPluginCatalog();
        _webView.IsVisible = true;
    }

    /// <summary>
    /// Dismissing only applies to a shown failure. It remembers the error text so that the same
    /// error reported again stays hidden, and it drops any queued Copilot start and its draft.
    /// </summary>
    public void DismissStartupError()
    {
        if (_closed || !_startupFailed) return;
        _startupErrorDismissed = true;
        _startupDismissedError = _startupError;
        _queuedStartupCopilot = false;
        _queuedStartupDraft = null;
        _startupSurface.IsVisible = false;
    }

    /// <summary>
    /// Shows the surface again for the current error and forgets the dismissal; the retry button
    /// appears only if the failure was reported as retryable.
    /// </summary>
    private void RevealStartupFailure()
    {
        if (_closed || !_startupFailed || string.IsNullOrEmpty(_startupError)) return;
        _startupErrorDismissed = false;
        _startupDismissedError = null;
        _startupMessage.Text = _startupError;
        _startupRetry.IsVisible = _startupCanRetry;
        _startupDismiss.IsVisible = true;
        _startupSurface.IsVisible = true;
    }

    public void SetStartupState(bool ready, string? error = null, bool canRetry = false)
    {
        // After completion, only a call that carries an error gets through; repeated ready or
        // pending reports are ignored.
        if (_closed || (_startupCompleted && string.IsNullOrEmpty(error))) return;
        _webContentReady = ready;
        // Ready alone is not enough: with ready true but no workspace yet, the state stays pending
        // and the layout stays nativeExpanded.
        var available = ready && _workspace != null;
        _startupCompleted = available;
        _startupPending = !available;
        _startupFailed = !string.IsNullOrEmpty(error);
        if (available)
        {
            _startupError = null;
            _startupCanRetry = false;
            _startupErrorDismissed = false;
            _startupDismissedError = null;
        }
        else if (_startupFailed)
        {
            _startupError = error;
            _startupCanRetry = canRetry;
            // A dismissal survives only an identical error text (ordinal). For example, after "X"
            // is dismissed, reporting "X" again keeps the surface hidden, but "Y" clears the
            // dismissal and shows it.
            if (!(_startupErrorDismissed && string.Equals(_startupDismissedError, error, StringComparison.Ordinal)))
            {
                _startupErrorDismissed = false;
                _startupDismissedError = null;
            }
            // A failed startup drops the queued web page; a queued Copilot start stays until the
            // user dismisses the error or startup succeeds.
            _queuedStartupWebPage = null;
        }
        else
        {
            _startupError = null;
            _startupCanRetry = false;
        }
        // A queued Copilot start wins over a queued web page. The web page is replayed only if a
        // WebPageRequested handler exists and the page is enabled among the available web pages.
        var startQueuedCopilot = available && _queuedStartupCopilot;
        var startQueuedWebPage = available && !startQueuedCopilot ? _queuedStartupWebPage : null;
        var startQueuedWeb = WebPageRequested != null && startQueuedWebPage != null
            && AiShellPages.IsEnabled(startQueuedWebPage, _availableWebPages);
        // Split is chosen only when startup is available and either a Copilot start is queued, or
        // none of these hold: a web page to replay, a reserved plugin restore, a native page
        // chosen before the restart, hidden startup chat. Every other call ends in nativeExpanded.
        SetLayoutMode(available
            && (startQueuedCopilot || (!startQueuedWeb && _pluginPageToRestore == null
                && !_startupNativePageSelected && !StartupChatHidden))
            ? "split" : "nativeExpanded");
        // After completion in the native layout the web view is hidden, unless a detached Copilot,
        // an open AI dialog or the native history overlay still needs it.
        if (available && _layoutMode == "nativeExpanded"
            && !_copilotDetached && !_aiDialogOpen && !IsNativeHistoryOverlay)
        {
            _webView.IsVisible = false;
        }
        // The surface shows only for a failure that is not available and not dismissed; the
        // message text is refreshed even when it stays hidden.
        var showStartupSurface = !available && _startupFailed && !_startupErrorDismissed;
        _startupSurface.IsVisible = showStartupSurface;
        _startupMessage.Text = _startupError ?? string.Empty;
        _startupRetry.IsVisible = showStartupSurface && _startupCanRetry;
        _startupDismiss.IsVisible = showStartupSurface;
        RefreshShellNavigationState();
        // The queues are consumed once. The draft is prefilled only if the layout really ended as
        // split, and the web page is navigated after the navigation state has been refreshed.
        if (available)
        {
            _queuedStartupWebPage = null;
            _queuedStartupCopilot = false;
            var draft = startQueuedCopilot ? _queuedStartupDraft : null;
            _queuedStartupDraft = null;
            if (draft != null && LayoutMode == "split")
            {
                PrefillCopilotDraftAction?.Invoke(draft);
            }
            if (startQueuedWeb && startQueuedWebPage != null)
            {
                var page = startQueuedWebPage;
                NavigateShellPage(page, false);
            }
        }
    }

    /// <summary>
    /// Both colours are read from the current theme resources on each access: the base from the
    /// rail background key and the outline from the content card border key.
    /// </summary>
    public (Color Base, Color Outline) ContentCardColors =>
        (AiShellThemeResources.GetColor("Brush.AiShell.RailBackground"),
            AiShellThemeResources.GetColor("Brush.AiShell.ContentCardBorder"));

    /// <summary>
    /// The outline laid over a card: a rounded line in the content card's outline colour that the
    /// pointer passes through, so the card's content below takes the clicks.
    /// </summary>
    private static FxBorder CreateCardOutline()
    {
        var outline = new FxBorder { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), IsHitTestVisible = false };
        outline.SetBorderBrushKey("Brush.AiShell.ContentCardBorder");
        return outline;
    }

    public Window Window => this;

    public Func<Control, string, bool>? TitleSearchTextInterceptor { get; set; }

    public event Action<Control, string>? TitleSearchFocused;

    public event Action<Control, string>? TitleSearchLostFocus;

    public event Action<Control, string>? TitleSearchTextChanged;

    public event Action<Control, string, KeyEventArgs>? TitleSearchKeyDown;

    public Func<CloudWarnTriggerNotification, Task<bool>>? OpenCloudWarnAnalysisAsync { get; set; }

    public Action? OpenSystemSettingsAction { get; set; }

    public Func<Guid?>? CreateNewPageAction { get; set; }

    public Action? OpenUserFeedbackAction { get; set; }

    public Action<MessageCenterMessage>? OpenMessageCenterMessageAction { get; set; }

    public Action? OpenAboutAction { get; set; }

    public Action? OpenUserAgreementAction { get; set; }

    public Action? OpenCircleForumAction { get; set; }

    public Action? SwitchAccountAction { get; set; }

    /// <summary>
    /// Each assignment refreshes the account button, even when the value is unchanged.
    /// </summary>
    public IImage? TitleUserAvatar
    {
        get => _titleUserAvatar;
        set
        {
            _titleUserAvatar = value;
            RefreshAccountButton();
        }
    }

    public string TitleUserDisplayName
    {
        get => _userName;
        set
        {
            _userName = value;
            RefreshAccountButton();
        }
    }

    /// <summary>
    /// The flag is raised only while Text is assigned, so a handler reading _suppressSearchChanges
    /// can tell the change came from this setter. The finally block clears it even if the
    /// assignment throws.
    /// </summary>
    public string TitleSearchText
    {
        get => _search.Text ?? string.Empty;
        set
        {
            _suppressSearchChanges = true;
            try
            {
                _search.Text = value;
            }
            finally
            {
                _suppressSearchChanges = false;
            }
        }
    }

    /// <summary>
    /// The request contents are not used; any workbench request switches the shell to the split
    /// layout.
    /// </summary>
    private void OnPortalWorkbenchRequested(PortalWorkbenchRequest request)
    {
        SetLayoutMode("split");
    }

    public bool TryValidatePortalWorkbenchComponents(IReadOnlyDictionary<string, string> components, out string? failure)
    {
        // The workspace is read once into a local, so the null check and the call below use the
        // same instance.
        var workspace = _workspace;
        if (workspace == null)
        {
            return FailUnavailable(out failure);
        }
        return workspace.TryValidatePortalWorkbenchComponents(components, out failure);
    }

    private static bool FailUnavailable(out string failure)
    {
        failure = "工作台宿主尚未就绪。";
        return false;
    }

    /// <summary>
    /// Unlike the validation method, this one throws when the window is closed or has no workspace,
    /// and otherwise returns whatever the workspace's update returns.
    /// </summary>
    public int UpdatePortalWorkbenchContent(Guid pageId, IReadOnlyDictionary<string, string> components)
    {
        if (_closed || _workspace == null)
        {
            throw new InvalidOperationException("工作台宿主尚未就绪。");
        }
        return _workspace.UpdatePortalWorkbenchContent(pageId, components);
    }

    /// <summary>
    /// Changes on every new navigation intent, so a plugin page restore or a quota hand-off taken
    /// at an older version can tell the user has moved on.
    /// </summary>
    public long PluginPageSelectionVersion { get; private set; }

    /// <summary>Raised whenever the user starts a navigation that replaces any earlier intent.</summary>
    public event Action? NavigationIntentChanged;

    /// <summary>Raised after the rail plugin catalog was declared or reset.</summary>
    public event Action? RailPluginCatalogChanged;

    /// <summary>
    /// Ordinal id match against the current catalog; it is false for every page after a reset and
    /// before the next declaration.
    /// </summary>
    public bool HasRailPlugin(string page) => _railPlugins.Any(plugin => plugin.Id == page);

    /// <summary>
    /// The web side declares its rail plugins: each id becomes an available web page and each
    /// icon path a glyph. An icon path that does not parse leaves the plugin on the generic glyph.
    /// </summary>
    public void SetRailPlugins(IReadOnlyList<AiShellRailPlugin> plugins)
    {
        // VerifyAccess throws when this is called off the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        if (_closed) return;
        // The previous ids are withdrawn first, so a plugin missing from the new list stops being
        // an available web page.
        foreach (var plugin in _railPlugins) _availableWebPages.Remove(plugin.Id);
        // Ids that are not plugin pages are dropped, and for duplicate ids the first entry wins.
        // For example, [a, a, x] with x not a plugin page becomes [a].
        _railPlugins = plugins.Where(plugin => AiShellPages.IsPluginPage(plugin.Id))
            .DistinctBy(plugin => plugin.Id, StringComparer.Ordinal).ToArray();
        _railPluginGlyphs.Clear();
        foreach (var plugin in _railPlugins)
        {
            _availableWebPages.Add(plugin.Id);
            try
            {
                // A path that fails to parse logs only the exception type; the plugin stays in the
                // catalog and available, but has no glyph entry.
                _railPluginGlyphs[plugin.Id] = Geometry.Parse(plugin.IconPath);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
            {
                GalvaRia.Logging.LogHelper.Quote.LogWarn("[AiShell] 插件图标路径无效：" + ex.GetType().Name);
            }
        }
        // The catalog is marked ready and the rail rebuilt before listeners are told, so handlers
        // see the new items.
        _railCatalogReady = true;
        RebuildIconRailItems();
        RailPluginCatalogChanged?.Invoke();
    }

    /// <summary>
    /// Drops the declared plugins until the restarted web side declares them again. A reserved
    /// plugin page restore outlives the reset: it waits for the new catalog.
    /// </summary>
    private void ResetRailPluginCatalog()
    {
        // _pluginPageToRestore is left as it is, so a reservation outlives the reset;
        // _railCatalogReady stays false until SetRailPlugins runs again.
        foreach (var plugin in _railPlugins) _availableWebPages.Remove(plugin.Id);
        _railPlugins = [];
        _railPluginGlyphs.Clear();
        _railCatalogReady = false;
        RebuildIconRailItems();
        RailPluginCatalogChanged?.Invoke();
    }

    /// <summary>
    /// A new navigation intent: any pending plugin page restore no longer applies, and listeners
    /// holding an older selection version learn that it is stale.
    /// </summary>
    private void InvalidatePluginPageSelection()
    {
        // The version is bumped before the event fires, so listeners already see the new value
        // when they compare against a version they hold.
        PluginPageSelectionVersion++;
        _pluginPageToRestore = null;
        _pluginPageRestoreDispatched = false;
        NavigationIntentChanged?.Invoke();
    }

    /// <summary>
    /// Reserves the restore of a plugin page across a web restart. While it is reserved, a
    /// completed startup keeps the native layout instead of opening the split, so the restored page
    /// is the next thing shown. Any new navigation intent drops the reservation.
    /// </summary>
    public void ReservePluginPageRestore(string page)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Non-plugin pages are ignored. Reserving again clears the dispatched flag but does not
        // change the selection version.
        if (_closed || !AiShellPages.IsPluginPage(page)) return;
        _pluginPageToRestore = page;
        _pluginPageRestoreDispatched = false;
    }

    /// <summary>The page is still reserved for restore and no navigation intent has replaced it since version.</summary>
    public bool IsPluginRestorePending(string page, long version) =>
        !_closed && _pluginPageToRestore == page && PluginPageSelectionVersion == version;

    /// <summary>
    /// Requests the reserved plugin page from the web side, with the Copilot visibility it had. The
    /// page stays pending until the web side reports the route; the reservation stays until it is
    /// released.
    /// </summary>
    public bool TryRestorePluginPage(string page, long version, bool copilotVisible)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Every guard must pass, or the call returns false and changes nothing: the reservation is
        // current and not yet dispatched, startup has neither failed nor is pending, no AI dialog
        // or article is open, a WebPageRequested handler exists, and the page is in the catalog
        // and enabled.
        if (!IsPluginRestorePending(page, version) || _pluginPageRestoreDispatched || _startupPending || _startupFailed
            || _aiDialogOpen || _activeArticle is not null || WebPageRequested is null || !HasRailPlugin(page)
            || !AiShellPages.IsEnabled(page, _availableWebPages))
            return false;
        // Marked as dispatched before the request goes out, so a repeated or re-entrant call
        // returns false until the reservation is released or taken again.
        _pluginPageRestoreDispatched = true;
        // Any history replay and placeholder page are cancelled, so the plugin page becomes the
        // only pending web page.
        _pendingHistoryEntry = null;
        _historyReplayTimeout?.Dispose();
        _historyReplayTimeout = null;
        _placeholderPage = null;
        RemovePlaceholderPage();
        _webWorkspaceCopilotVisible = copilotVisible;
        _pendingWebPage = page;
        _deferWebPagePresentation = false;
        if (_layoutMode == "nativeExpanded" && !_copilotDetached)
            _webView.IsVisible = true;
        WebPageRequested.Invoke(page);
        return true;
    }

    /// <summary>
    /// Ends the reservation taken for version. A restore that was never shown leaves the startup
    /// layout to apply: the split, unless the chat is hidden at startup or a native page was chosen.
    /// </summary>
    public void ReleasePluginPageRestore(string page, long version)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (!IsPluginRestorePending(page, version)) return;
        // Read before clearing: only a restore that was never requested hands the layout back to
        // the startup rule.
        var dispatched = _pluginPageRestoreDispatched;
        _pluginPageToRestore = null;
        _pluginPageRestoreDispatched = false;
        // Completing startup with a reservation held leaves nativeExpanded. If no request went
        // out, this opens the split SetStartupState would have chosen, provided no web page is
        // pending and neither a native page choice nor hidden startup chat blocks it.
        if (!dispatched && _startupCompleted && _layoutMode == "nativeExpanded" && _pendingWebPage is null
            && !_startupNativePageSelected && !StartupChatHidden)
            SetLayoutMode("split");
    }

    /// <summary>
    /// The unread sessions reported by the web side; the home rail button shows their count.
    /// </summary>
    public void SetUnreadState(int count, IReadOnlyCollection<KeyValuePair<string, int>> sessions)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_closed) return;
        // Negative counts are clamped to 0.
        _unread.Count = Math.Max(0, count);
        // The sessions are copied into a new ordinal dictionary; ToDictionary throws if a key
        // appears twice.
        _unread.Sessions = sessions.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
        RefreshUnreadBadge();
    }

    /// <summary>Forgets the unread sessions, e.g. while the web side restarts.</summary>
    public void ClearUnreadState()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_closed) return;
        // Sets a zero count and an empty session map, then refreshes the badge in the same way as
        // SetUnreadState.
        _unread.Count = 0;
        _unread.Sessions = new Dictionary<string, int>(StringComparer.Ordinal);
        RefreshUnreadBadge();
    }

    /// <summary>
    /// The content grid built in the constructor; it sits in the window root's first row.
    /// </summary>
    private readonly FxGrid _layoutRoot;
    private List<Control> _navMenuFocusables = [];
    /// <summary>
    /// Replaced as a whole by SetRailPlugins and ResetRailPluginCatalog; it holds distinct plugin
    /// page ids only.
    /// </summary>
    private AiShellRailPlugin[] _railPlugins = [];
    /// <summary>
    /// Has entries only for plugins whose icon path parsed; it is cleared with each new or reset
    /// catalog.
    /// </summary>
    private readonly Dictionary<string, Geometry> _railPluginGlyphs = new(StringComparer.Ordinal);
    private readonly AiNavHistory _navHistory = new(10);
    /// <summary>
    /// BeginWebStartup adds the context of any history entry whose replay a web restart
    /// interrupted.
    /// </summary>
    private readonly HashSet<string> _unavailableWebTargets = [];
    /// <summary>
    /// Holds the count and per-session map written by SetUnreadState and ClearUnreadState.
    /// </summary>
    private readonly AiShellUnreadState _unread = new();
}

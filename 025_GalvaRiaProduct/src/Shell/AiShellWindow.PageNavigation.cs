/*
 * Builds the window's navigation rail and routes rail clicks, scene requests and layout changes to
 * three kinds of destination: a tab in the native workspace, a placeholder page laid over that
 * workspace, or a web page requested through the WebPageRequested event. Clicks go through
 * NavigateShellPage, which filters out redundant requests, and then NavigateShellPageCore, which
 * clears any article, pending web page and queued startup target before switching. The methods
 * share state in _activeShellPage, _pendingWebPage, _activeArticle, _placeholderPage and
 * _layoutMode. History is paused with the _historySuppressed counter while a switch runs, and
 * RecordNavigation is called once after it. RefreshShellNavigationState then recomputes each rail
 * button's selection and enabled state from that shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.Product.Pages.Feature;
using GalvaRia.UI;
using GalvaRia.Interface.Settings;
using GalvaRia.Interface.AI;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow
{
    /// <summary>
    /// Moves the top or bottom rail's hover overlay onto the chip of the hovered button. The bottom
    /// overlay is used when the button sits in the bottom rail items, otherwise the top one.
    /// </summary>
    private static void FollowRailHover(FxToggleButton button, FxBorder chip, bool selected)
    {
        if (TopLevel.GetTopLevel(button) is not AiShellWindow window) return;
        var overlay = window._bottomRailItems.Children.Contains(button) ? window._bottomRailHover : window._topRailHover;
        // Gives up when the overlay is not hosted in a Canvas or the chip cannot be mapped into
        // that canvas's coordinates.
        if (overlay.Parent is not Canvas parent || chip.TranslatePoint(default, parent) is not { } point) return;
        var transform = overlay.RenderTransform as TranslateTransform ?? new TranslateTransform();
        overlay.RenderTransform = transform;
        // While the overlay is hidden, transitions are removed so it jumps straight to the new
        // chip instead of sliding from its old spot.
        if (overlay.Opacity == 0) transform.Transitions = null;
        transform.X = point.X;
        transform.Y = point.Y;
        // The 200 ms eased transition is attached after the position is set, so only later moves
        // made while the overlay is visible animate, and only on Y.
        transform.Transitions ??= new Transitions { new DoubleTransition { Property = TranslateTransform.YProperty, Duration = TimeSpan.FromMilliseconds(200), Easing = new Avalonia.Animation.Easings.CubicEaseInOut() } };
        // Over the selected button the overlay is hidden, which also makes the next move a jump
        // because of the opacity check above.
        overlay.Opacity = selected ? 0 : 1;
    }
    /// <summary>
    /// Picks one brush key with selected taking priority over hovered, then applies it to whichever
    /// icon form the visual holds.
    /// </summary>
    private static void SetRailIconFill(Control iconVisual, bool selected, bool hovered = false)
    {
        // Accepts the icon either directly or as the child of an FxBorder wrapper.
        var icon = iconVisual as GalvaRiaIcon ?? (iconVisual as FxBorder)?.Child as GalvaRiaIcon;
        var key = selected ? "Brush.AiShell.RailSelectedIcon" : hovered ? "Brush.AiShell.RailSelectedForeground" : "Brush.AiShell.RailIcon";
        // A Viewbox whose Canvas starts with a Path is stroked instead; this runs before the icon
        // null check, so path-based icons still return early below.
        if (iconVisual is Viewbox { Child: Canvas canvas } && canvas.Children.FirstOrDefault() is Avalonia.Controls.Shapes.Path path) path.Stroke = AiShellThemeResources.GetBrush(key);
        if (icon is null) return;
        icon.FillColorKey = key;
        // The hover fill gets the same key, so pointer hover does not override the color chosen
        // here.
        icon.HoverFillResourceKey = key;
    }


    /// <summary>
    /// Strategy and trade use a 20-unit item size and every other page 32.
    /// </summary>
    private void AddShellPageButton(string page, string title, string icon, bool foldable = false)
    {
        var itemSize = page is "strategy" or "trade" ? 20d : 32d;
        var button = CreateRailButton(title, icon, _railPluginGlyphs.GetValueOrDefault(page), itemSize);
        if (page == "home")
            WireHomeHistoryPeek(button);
        // Refreshing after the navigation lets the rail reflect whatever the navigation actually
        // changed, including a no-op.
        button.Click += (_, _) => { NavigateShellPage(page); RefreshShellNavigationState(); };
        // Registration here is what RefreshShellNavigationState iterates to set selection and
        // enabled state.
        _shellPageButtons.Add((page, button));
        // Foldable buttons are checked when deciding whether the "more" button should show as
        // selected.
        if (foldable)
            _foldableRailButtons.Add((page, button));

        // Only home is wrapped so the unread badge can overlay it; spacing is 8 either way.
        AddTopRailItem(page == "home" ? WrapWithUnreadBadge(button) : button, 8);
    }

    /// <summary>Lays the unread badge over the top-right corner of the home rail button.</summary>
    private Control WrapWithUnreadBadge(FxToggleButton button)
    {
        var text = new FxTextBlock { FontSize = 10, LineHeight = 14, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        text.BindForegroundBrush(AiShellThemeResources.LogoBadgeGlyphBrushKey);
        var badge = new FxBorder
        {
            MinWidth = 16,
            Height = 16,
            Padding = new Thickness(4, 0),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 2, 0),
            IsHitTestVisible = false,
            IsVisible = false,
            Child = text
        };
        badge.BindBackgroundBrush(AiShellThemeResources.LogoBadgeBrushKey);
        // The badge controls are kept in fields for RefreshUnreadBadge; a later call replaces the
        // previous pair.
        _homeBadge = badge;
        _homeBadgeText = text;
        // The host copies the button's alignment so the wrapped button lays out as the bare button
        // would.
        var host = new FxGrid { HorizontalAlignment = button.HorizontalAlignment, VerticalAlignment = button.VerticalAlignment };
        host.Children.Add(button);
        // Added after the button so it draws on top; hit testing is off so clicks on the badge
        // still reach the button.
        host.Children.Add(badge);
        return host;
    }

    /// <summary>Counts above 99 show as "99+"; no unread sessions hides the badge.</summary>
    private void RefreshUnreadBadge()
    {
        // Does nothing until the home button has been wrapped with a badge.
        if (_homeBadge is null || _homeBadgeText is null) return;
        var count = _unread.Count;
        _homeBadge.IsVisible = count > 0;
        // For example 150 unread gives "99+" and 7 gives "7", formatted without culture-specific
        // digits.
        _homeBadgeText.Text = count > 99 ? "99+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The help text is cleared when nothing is unread.
        AutomationProperties.SetHelpText(_homeBadge, count > 0 ? $"{count} 个未读会话" : string.Empty);
    }

    /// <summary>
    /// A collapsed rail gets only the market button; an expanded rail also gets up to four market
    /// sub-items and a "more" button beneath it.
    /// </summary>
    private void AddMarketButton(AiNavItem item)
    {
        var button = CreateRailButton(item.Title, TopItemIcon(item.Id), null, 32);
        _marketButton = button;
        button.Click += (_, _) => { NavigateShellPage(item.Id); RefreshShellNavigationState(); };
        // Registered under the fixed key "market", which is the key the selection logic matches,
        // while clicks navigate by item.Id.
        _shellPageButtons.Add(("market", button));
        _foldableRailButtons.Add(("market", button));

        if (!_railState.IsExpanded)
        {
            AddTopRailItem(button, 8);
            return;
        }

        AddTopRailItem(button, 4);
        // Only the first four catalog items get their own sub-button.
        foreach (var sub in AiNavCatalog.MarketItems.Take(4))
        {
            var subButton = new FxToggleButton
            {
                Content = sub.Title,
                Variant = FxToggleButtonVariant.Toggle,
                Height = 32,
                Padding = SubItemPadding,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Width = 156,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ConfigureRailButton(subButton, 6);
            subButton.SetFontSizeKey(FontKeys.Small);
            subButton.FontWeight = FontWeight.Normal;
            AutomationProperties.SetName(subButton, sub.Title);
            // Sub-buttons go straight to a market item, bypassing NavigateShellPage.
            subButton.Click += (_, _) => { NavigateMarketItem(sub.Id); RefreshShellNavigationState(); };
            _marketSubButtons.Add((sub, subButton));
            AddTopRailItem(subButton, 2);
        }

        // A kept "more" button is reused across rail rebuilds instead of creating a new one.
        var more = _keptMarketMoreButton ?? new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Toggle,
            Content = CreateMarketMoreContent(),
            Height = 32,
            Padding = SubItemPadding,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Width = 156,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        ConfigureRailButton(more, 6);
        // The class check avoids adding a duplicate class when a kept button is configured again.
        if (!more.Classes.Contains(RailMarketMoreClass))
            more.Classes.Add(RailMarketMoreClass);
        BindRailButtonBackgrounds(more);
        more.SetFontSizeKey(FontKeys.Small);
        _marketMoreButton = more;
        // Handlers are attached only to a newly created button, so reusing the kept one does not
        // stack duplicate handlers.
        if (_keptMarketMoreButton is null)
        {
            AutomationProperties.SetName(more, "更多工作台页面");
            more.Click += (_, _) => { if (!_aiDialogOpen) OnNavMenuClicked(more, true); };
            WireNavAnchorHover(more, true);
            // Tunnel routing lets Right or Enter open the market menu before the button's own key
            // handling, and marking the event handled stops it going further.
            more.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if ((e.Key is Key.Right or Key.Return) && !_aiDialogOpen)
                {
                    e.Handled = true;
                    OnMarketMenuRequested(more, true);
                }
            }, RoutingStrategies.Tunnel);
        }

        AddTopRailItem(more, 8);
    }

    /// <summary>
    /// Two columns: the label fills the star column and the chevron sits right-aligned in the auto
    /// column.
    /// </summary>
    private static Control CreateMarketMoreContent()
    {
        var grid = new FxGrid
        {
            Height = 32,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        var text = new FxTextBlock { Text = "更多", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontWeight = FontWeight.Normal };
        text.SetFontSizeKey(FontKeys.Small);
        text.BindForegroundBrush("Brush.AiShell.RailForeground");
        grid.Children.Add(text);
        var chevron = new GalvaRiaIcon
        {
            IconKey = IconKeys.CommonArrowRight,
            Width = TabIconSize,
            Height = TabIconSize,
            IsHitTestVisible = false,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FillColorKey = "Brush.AiShell.RailMoreChevron",
        };
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);
        return grid;
    }
    /// <summary>
    /// Opens a market catalog item in the native workspace and records one history entry for it.
    /// </summary>
    internal void NavigateMarketItem(string id)
    {
        if (_aiDialogOpen || _workspace is null) return;
        var item = AiNavCatalog.MarketItems.FirstOrDefault(i => i.Id == id);
        // Unknown ids and unavailable items are ignored.
        if (item is null || !item.IsAvailable) return;
        // Already on this item with nothing covering the workspace (no article, no pending web
        // page, not aiExpanded) is a no-op, so repeat clicks add no history.
        if (_activeArticle is null && _pendingWebPage is null && _layoutMode != "aiExpanded" && FindMarketItemId(_workspace.CurrentPageKey) == id) return;
        InvalidatePluginPageSelection();
        HideArticleTab();
        ClearPendingWebPage();
        _queuedStartupWebPage = null;
        _queuedStartupCopilot = false;
        // During startup this marks that the user chose a native page.
        if (_startupPending)
            _startupNativePageSelected = true;

        // Suppression is raised around the switch so that any history recording it triggers is
        // skipped; the finally keeps the counter balanced if the switch throws.
        _historySuppressed++;
        try { NavigateMarketItemCore(item); }
        finally { _historySuppressed--; }

        RecordNavigation();
    }

    /// <summary>
    /// Switches the workspace to a market tab path; on failure nothing is cleared and no history is
    /// recorded.
    /// </summary>
    public bool TryOpenMarketTab(string primaryTab, string secondaryTab)
    {
        if (_aiDialogOpen || _workspace is null)
            return false;

        _historySuppressed++;
        bool switched;
        try
        {
            // The first path segment is the same market page key that NavigateShellPageCore passes
            // to ShowNativeWorkspace for "market".
            switched = _workspace.TrySwitchToPagePath("市场", primaryTab, secondaryTab);
            if (switched)
            {
                HideArticleTab();
                ClearPendingWebPage();
                _queuedStartupWebPage = null;
                _queuedStartupCopilot = false;
                if (_startupPending)
                    _startupNativePageSelected = true;
                _placeholderPage = null;
                RemovePlaceholderPage();
                ShowNativeWorkspace(null);
                SetNativeNavigationLayout();
                SetActiveShellPage("market");
            }
        }
        finally
        {
            _historySuppressed--;
        }

        // Recording happens after the counter is lowered again, so this entry is not suppressed.
        if (switched)
            RecordNavigation();
        return switched;
    }

    /// <summary>
    /// An acceptance scene opens a shell page as a rail click would. True when the page is now
    /// shown, requested from the web side, or (for the assistant-panel pages) the panel is open.
    /// </summary>
    public bool OpenScenePage(string page)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Only native rail pages, placeholder pages and web pages are accepted, and only when
        // enabled for the available web pages.
        if (_closed || _aiDialogOpen || !(page is "market" or "trade" or "native-custom"
            || AiShellPages.PlaceholderPages.Contains(page) || AiShellPages.IsWebPage(page))
            || !AiShellPages.IsEnabled(page, _availableWebPages))
            return false;
        NavigateShellPage(page);
        // These two pages open the assistant panel, so success means split layout or a visible
        // web-workspace copilot.
        if (page is "market-watch" or "feedback")
            return _layoutMode == "split" || WebWorkspaceCopilotVisible;
        // Otherwise success is a web request pending for the page, the page queued while startup
        // runs, or the page active with no article over it.
        return _pendingWebPage == page || _queuedStartupWebPage == page
            || (_activeArticle is null && _activeShellPage == page);
    }

    /// <summary>An acceptance scene opens a market menu item; true when the workspace now shows it.</summary>
    public bool OpenSceneMarketItem(string id)
    {
        Dispatcher.UIThread.VerifyAccess();
        // The property pattern rejects both missing ids and unavailable items.
        if (_closed || _workspace is null || AiNavCatalog.MarketItems.FirstOrDefault(i => i.Id == id) is not { IsAvailable: true })
            return false;
        NavigateMarketItem(id);
        // The success test mirrors NavigateMarketItem's already-there check, without the pending
        // web page condition.
        return _activeArticle is null && _layoutMode != "aiExpanded" && FindMarketItemId(_workspace.CurrentPageKey) == id;
    }

    /// <summary>
    /// The native page on screen and its security, for UI inspection. Null while no native page is
    /// visible: a web page fills the window, or an article or placeholder covers the workspace.
    /// </summary>
    public (AIWorkspacePagePathSnapshot Page, AIWorkspaceSecuritySnapshot? Security, string SelectionStatus)? ReadVisiblePageContext()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Both the native panel and the native host must be visible, besides no article,
        // placeholder or aiExpanded layout.
        if (_closed || _workspace is not { } workspace || _layoutMode == "aiExpanded" || _activeArticle is not null
            || _placeholderPage is not null || !_nativePanel.IsVisible || !_nativeHost.IsVisible)
            return null;
        var security = workspace.ReadVisibleSecurity();
        // SelectionStatus is "unselected" exactly when no security is visible.
        return (workspace.CurrentPagePath, security, security is null ? "unselected" : "selected");
    }

    /// <summary>
    /// Shared by market navigation paths; the workspace tab is chosen by path here, so
    /// ShowNativeWorkspace gets null, and the rail page stays "market" for every item.
    /// </summary>
    private void NavigateMarketItemCore(AiMarketNavItem item)
    {
        if (_workspace is null) return;
        _placeholderPage = null;
        RemovePlaceholderPage();
        _workspace.TrySwitchToPagePath(item.NativePageKey, item.PrimaryTab, item.SecondaryTab);
        ShowNativeWorkspace(null);
        SetNativeNavigationLayout();
        SetActiveShellPage("market");
    }

    public bool IsOpeningAssistantPanel { get; private set; }

    /// <summary>
    /// Stores the assistant panel's route and refreshes the rail when it changes.
    /// </summary>
    public void ApplyAssistantPanelRoute(string? page)
    {
        if (_closed) return;
        // When a route arrives while home fills the window in aiExpanded layout and no web page is
        // pending, the panel is opened first.
        if (page is not null && _pendingWebPage is null && _layoutMode == "aiExpanded" && _activeShellPage == "home")
            OpenAssistantPanel();
        if (_assistantPanelPage == page) return;
        _assistantPanelPage = page;
        RefreshShellNavigationState();
    }

    private bool CanOpenAssistantPanel => HistoryInteractive && !_startupFailed && !_copilotDetached && !_assistantFloating;
    /// <summary>
    /// Returns true only when the panel ends up shown, either as the web workspace copilot or as
    /// split layout.
    /// </summary>
    private bool OpenAssistantPanel()
    {
        if (!CanOpenAssistantPanel || !CompleteSystemSettingsExit()) return false;
        // Set for the duration of the call and reset in the finally block, so code reacting to the
        // layout change can tell it came from opening the panel.
        IsOpeningAssistantPanel = true;
        try
        {
            // On a web workspace page the copilot is shown beside the page instead of changing
            // layout.
            if (_layoutMode == "aiExpanded" && IsWebWorkspacePage) { SetWebWorkspaceCopilotVisible(true); return WebWorkspaceCopilotVisible; }
            // From full-window home, market is opened first so a native page sits beside the
            // panel.
            if (_activeArticle is null && _layoutMode == "aiExpanded" && _activeShellPage == "home") NavigateShellPage("market");
            ClearPendingWebPage();
            SetLayoutMode("split");
            return _layoutMode == "split";
        }
        finally
        {
            IsOpeningAssistantPanel = false;
        }
    }

    /// <summary>
    /// requestSection makes the navigation go ahead even when the settings page is already
    /// selected.
    /// </summary>
    private void OpenModelSettings() => NavigateShellPage("settings/general", requestSection: true);

    /// <summary>
    /// Entry point for rail clicks; filters out requests that would change nothing before handing
    /// off to NavigateShellPageCore.
    /// </summary>
    private void NavigateShellPage(string page, bool requestSection = false)
    {
        // Home history is dismissed even when a dialog then blocks the navigation.
        DismissHomeHistory(false);
        if (_aiDialogOpen) return;
        // These pages live in the assistant panel: a startup failure is shown instead, otherwise
        // the panel is opened and the page requested from the web side, with no history recorded
        // here.
        if (page is "market-watch" or "feedback")
        {
            if (_startupFailed && AiShellPages.IsEnabled(page, _availableWebPages)) { RevealStartupFailure(); return; }
            if (AiShellPages.IsEnabled(page, _availableWebPages) && OpenAssistantPanel())
            {
                InvalidatePluginPageSelection();
                WebPageRequested?.Invoke(page);
            }
            return;
        }

        // Intent requests navigate to their section even when already selected.
        if (!requestSection && _activeArticle is not null && _pendingWebPage is null && _activeShellPage == page)
        {
            HideArticleTab();
            RecordNavigation();
            return;
        }

        // Home navigates only when something else is showing and no home request is already
        // pending.
        if (page == "home")
        {
            if (_pendingWebPage != "home" && (_activeArticle is not null || _pendingWebPage is not null ||
                _activeShellPage != "home" || _layoutMode != "aiExpanded"))
                NavigateShellPageCore(page);
            return;
        }
        // Skips a web page already pending (unless a plugin page restore was dispatched) and a
        // page already on screen; an active web page counts as on screen only in aiExpanded
        // layout.
        if (!requestSection && ((_pendingWebPage == page && !_pluginPageRestoreDispatched) || (_activeArticle is null && _pendingWebPage is null && _activeShellPage == page &&
            (!AiShellPages.IsWebPage(page) || _layoutMode == "aiExpanded"))))
            return;

        _historySuppressed++;
        try { NavigateShellPageCore(page); }
        finally { _historySuppressed--; }

        // Only native and placeholder destinations record history here.
        if (!AiShellPages.IsWebPage(page))
            RecordNavigation();
    }

    /// <summary>
    /// Starts a web page request the caller performs through the callback; returns false without
    /// calling it when startup, a dialog, another pending web page, the page itself or leaving
    /// system settings blocks it.
    /// </summary>
    public bool TryNavigateWebPage(string page, Action request)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_closed || _startupPending || _startupFailed || _aiDialogOpen || _pendingWebPage is not null ||
            !AiShellPages.IsWebPage(page) || !AiShellPages.IsEnabled(page, _availableWebPages) || !CompleteSystemSettingsExit())
            return false;

        DismissHomeHistory(false);
        InvalidatePluginPageSelection();
        // Any history replay in progress is abandoned along with its timeout.
        _pendingHistoryEntry = null;
        _historyReplayTimeout?.Dispose();
        _historyReplayTimeout = null;
        _pendingWebPage = page;
        _deferWebPagePresentation = true;
        if (_layoutMode == "nativeExpanded" && !_copilotDetached && _activeArticle is null)
            _webView.IsVisible = true;
        // The callback runs last, after the pending state is set, and the method returns true
        // whatever the callback does.
        request();
        return true;
    }

    private void NavigateShellPageCore(string page)
    {
        var isWebPage = AiShellPages.IsWebPage(page);
        // Native pages drop a pending history entry even if a later guard stops the navigation.
        if (!isWebPage)
            _pendingHistoryEntry = null;
        if (_aiDialogOpen || !AiShellPages.IsEnabled(page, _availableWebPages)) return;
        if (_startupFailed && isWebPage) { RevealStartupFailure(); return; }
        if (!CompleteSystemSettingsExit()) return;

        InvalidatePluginPageSelection();
        HideArticleTab();
        // A web page resets the pending fields here and sets _pendingWebPage again further down; a
        // native page goes through ClearPendingWebPage.
        if (isWebPage)
        {
            _pendingWebPage = null;
            _deferWebPagePresentation = false;
        }
        else
        {
            ClearPendingWebPage();
        }
        _queuedStartupWebPage = null;
        _queuedStartupCopilot = false;
        if (_startupPending && !isWebPage)
            _startupNativePageSelected = true;

        // The three native rail pages each open a fixed native workspace page key and clear any
        // placeholder.
        if (page == "market")
        {
            _placeholderPage = null;
            RemovePlaceholderPage();
            ShowNativeWorkspace("市场");
            SetNativeNavigationLayout();
            SetActiveShellPage(page);
            return;
        }

        if (page == "trade")
        {
            _placeholderPage = null;
            RemovePlaceholderPage();
            ShowNativeWorkspace("账户");
            SetNativeNavigationLayout();
            SetActiveShellPage(page);
            return;
        }

        if (page == "native-custom")
        {
            _placeholderPage = null;
            RemovePlaceholderPage();
            ShowNativeWorkspace("发现");
            SetNativeNavigationLayout();
            SetActiveShellPage(page);
            return;
        }

        // A placeholder keeps the native workspace underneath and lays the placeholder control
        // over it.
        if (AiShellPages.PlaceholderPages.Contains(page))
        {
            _placeholderPage = page;
            ShowNativeWorkspace(null);
            SetNativeNavigationLayout();
            ShowPlaceholderPage(page);
            SetActiveShellPage(page);
            return;
        }

        // While startup runs the web page is only queued, replacing any native choice, and the
        // rail refreshes to show it.
        if (_startupPending)
        {
            _queuedStartupWebPage = page;
            _startupNativePageSelected = false;
            RefreshShellNavigationState();
            return;
        }

        _placeholderPage = null;
        RemovePlaceholderPage();
        // In split layout a web page shows with the copilot visible.
        if (_layoutMode == "split")
            _webWorkspaceCopilotVisible = true;
        _pendingWebPage = page;
        // The web view is revealed only when a handler exists to load the page.
        if (WebPageRequested is not null && _layoutMode == "nativeExpanded" && !_copilotDetached)
            _webView.IsVisible = true;
        WebPageRequested?.Invoke(page);
    }

    private void ShowPlaceholderPage(string page)
    {
        RemovePlaceholderPage();
        // The host's visibility is saved so RemovePlaceholderPage can restore it.
        _nativeHostVisibilityBeforePlaceholder = _nativeHost.IsVisible;
        _placeholderHidesNativeHost = true;
        _nativeHost.IsVisible = false;
        // Only the backtest page is handled; any other name throws.
        Control control = page switch
        {
            "more.backtest" => new AiFeaturePage(AiFeaturePageKind.Backtest),
            _ => throw new ArgumentOutOfRangeException(nameof(page))
        };
        if (control is AiFeaturePage { Content: AiPageFrame { Content: Border root } }) root.BindBackgroundBrush("Brush.Transparent");
        // The control spans both rows with a high z-index so it sits over the workspace layer.
        control.ZIndex = 299;
        Grid.SetRowSpan(control, 2);
        _nativeWorkspaceLayer.Children.Add(control);
        _nativeHost.IsVisible = false;
        _activePlaceholderControl = control;
    }

    /// <summary>
    /// Removes the overlay control and puts the native host back as it was: a host hidden before
    /// the placeholder opened stays hidden.
    /// </summary>
    private void RemovePlaceholderPage()
    {
        if (_activePlaceholderControl is not null)
            _nativeWorkspaceLayer.Children.Remove(_activePlaceholderControl);
        _nativeHost.IsVisible = true;
        _activePlaceholderControl = null;

        if (_placeholderHidesNativeHost)
        {
            _nativeHost.IsVisible = _nativeHostVisibilityBeforePlaceholder;
            _placeholderHidesNativeHost = false;
        }
    }

    /// <summary>
    /// Tracks the rail layout mode and derives the active page from it; while an article is shown
    /// only the rail is refreshed.
    /// </summary>
    private void OnIconRailLayoutChanged((string Mode, double NativeSoftWidth) state)
    {
        var previousLayoutMode = _iconRailLayoutMode;
        _iconRailLayoutMode = state.Mode;
        if (_activeArticle is not null)
        {
            RefreshShellNavigationState();
            return;
        }
        if (state.Mode == "aiExpanded")
        {
            // Entering aiExpanded clears the active page unless a pending web page is that same
            // page.
            if (previousLayoutMode != "aiExpanded" && (_pendingWebPage is null || _pendingWebPage != _activeShellPage))
                _activeShellPage = null;
        }
        else
        {
            // Other modes take the page from layout and placeholder; without a placeholder,
            // native-expanded and split use the workspace's current page key.
            _activeShellPage = AiShellPages.ActivePageForLayout(state.Mode, null, _placeholderPage);
            if (_placeholderPage is null && state.Mode is "nativeExpanded" or "split")
                _activeShellPage = AiShellPages.NativePageForKey(_workspace?.CurrentPageKey);
        }
        RefreshShellNavigationState();
        RecordNavigation();
    }

    private void RefreshShellNavigationState()
    {
        RefreshContentCardFrames();
        if (_aiDialogOpen) { CloseNavMenus(); CloseBottomToolsMenu(); }
        // marketItemId is the market item whose sub-button should be selected.
        var highlighted = ComputeRailHighlight(out var marketItemId);
        foreach (var (page, button) in _shellPageButtons)
        {
            // "more" is selected when the highlighted destination belongs under it and has no
            // visible foldable rail button; home only when it fills the window in aiExpanded
            // layout.
            var selected = page == "more" ? IsMoreDestination(highlighted) && !_foldableRailButtons.Any(item => item.Item1 == highlighted && item.Item2.IsVisible) : page == "home" ? _layoutMode == "aiExpanded" && _activeShellPage == "home" : highlighted == page;
            // On an expanded rail the sub-buttons carry the market selection, so the market button
            // itself stays unselected.
            if (page == "market" && _railState.IsExpanded) selected = false;
            SetRailButtonSelection(button, selected);
            // "more" stays enabled unless a dialog is open, assistant pages also need the panel
            // openable or a startup failure to show, and others follow page availability.
            button.IsEnabled = page switch
            {
                "more" => !_aiDialogOpen,
                "market-watch" or "feedback" => (CanOpenAssistantPanel || _startupFailed) && AiShellPages.IsEnabled(page, _availableWebPages),
                _ when _aiDialogOpen => false,
                _ => AiShellPages.IsEnabled(page, _availableWebPages),
            };
        }
        foreach (var (item, button) in _marketSubButtons)
        {
            // A sub-button is not selected while an assistant-panel page is highlighted.
            SetRailButtonSelection(button, highlighted is not "market-watch" and not "feedback" && marketItemId == item.Id);
            button.IsEnabled = !_aiDialogOpen;
        }
        if (_accountButton is not null) SetRailButtonSelection(_accountButton, highlighted is "account" or "settings/general");
        RefreshTitleBarButtons();
    }

    private static bool IsMoreDestination(string page) =>
        page == "market" || AiShellPages.IsPluginPage(page) || AiNavCatalog.MoreItems.Any(item => item.Id == page);
}

/*
 * Shows a footer strip with two parts: a clock fed by server-time events, and a button that opens
 * a context menu of quote connection sites grouped by type and group. Sites come from an optional
 * service and are filtered by user kind, then ordered. They are rendered into menu items, and each
 * endpoint is remembered as a SiteMenuEntry holding its header TextBlock so ping results can
 * rewrite it later. Opening the menu pings each distinct address in batches of four; a version
 * counter and a cancellation token make late results from an older menu or a closed menu get
 * dropped. StartDataFeed subscribes to site and time events, whose handlers post back to the UI
 * thread; StopDataFeed undoes this, closes the menu and cancels pings. Clicking an endpoint asks
 * the service to switch to it and refreshes the menu on success.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// Footer widget whose data feed is started and stopped by the host through the Widget overrides;
/// resizing never restarts it.
/// </summary>
public sealed class FooterStatusWidget : Widget
{
    /// <summary>
    /// Defaults to true, but the constructor binds it to the dynamic resource
    /// "FooterStatus.ShowDate", so the resource value decides it once resolved; each change
    /// reformats the clock.
    /// </summary>
    public static readonly StyledProperty<bool> ShowDateProperty =
        AvaloniaProperty.Register<FooterStatusWidget, bool>(nameof(ShowDate), true);

    private const double SiteMenuItemHorizontalPadding = 12d;
    private const double SiteMenuItemVerticalPadding = 2d;
    private const double SiteMenuHeaderMaxWidth = 260d;
    private const double SiteMenuSeparatorVerticalMargin = 2d;
    private const double FooterStatusHeight = 32d;
    private const double FooterTimeRightMargin = 8d;
    /// <summary>
    /// Ping times below this are fast; for example, 42 ms is fast.
    /// </summary>
    private const long FastPingThresholdMs = 100;
    /// <summary>
    /// Times from 100 up to 499 ms are medium and 500 ms or more are slow; for example, 250 ms is
    /// medium.
    /// </summary>
    private const long MediumPingThresholdMs = 500;
    /// <summary>
    /// Count of distinct addresses pinged at once; ten addresses run as batches of 4, 4 and 2, each
    /// batch awaited before the next.
    /// </summary>
    private const int SitePingBatchSize = 4;
    /// <summary>
    /// The fast and slow prefixes both build the ping text and pick its colour in
    /// ResolvePingBrushKey; the medium label has no constant and so gets no colour.
    /// </summary>
    private const string FastPingPrefix = "快 ";
    private const string SlowPingPrefix = "慢 ";

    /// <summary>
    /// Null when the lookup finds no service; every use checks it, giving an empty site list,
    /// skipped subscriptions and a logged error on switch.
    /// </summary>
    private readonly IQuoteConnectionSiteService? _quoteConnectionSiteService;
    private readonly GalvaRiaIcon _networkIcon;
    private readonly Button _siteButton;
    private readonly ContextMenu _siteMenu;
    private readonly TextBlock _timeBlock;

    /// <summary>
    /// Set once by Dispose; posted UI callbacks also check it so work queued before disposal does
    /// nothing.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Subscription flags make subscribe and unsubscribe idempotent and tell queued callbacks
    /// whether the feed is still running.
    /// </summary>
    private bool _isSiteChangeSubscribed;
    private bool _isDateTimeSubscribed;
    /// <summary>
    /// Bumped at every ping start; posted ping results carrying an older value are ignored.
    /// </summary>
    private int _siteMenuVersion;
    /// <summary>
    /// Token source of the running ping pass, or null when none runs.
    /// </summary>
    private CancellationTokenSource? _sitePingCts;
    /// <summary>
    /// Entries of the menu last built; replaced wholesale by every BuildSiteMenu call.
    /// </summary>
    private List<SiteMenuEntry> _siteMenuEntries;

    public bool ShowDate
    {
        get => GetValue(ShowDateProperty);
        set => SetValue(ShowDateProperty, value);
    }

    public FooterStatusWidget()
    {
        _quoteConnectionSiteService = ServiceLocator.TryGetService<IQuoteConnectionSiteService>();
        _networkIcon = new GalvaRiaIcon(IconKeys.CommonSliders, "Brush.IconSecondary", "Brush.IconActive")
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        _siteButton = new Button
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0),
            Height = FooterStatusHeight,
            MinWidth = 26,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        _siteMenu = new ContextMenu
        {
            Placement = PlacementMode.Right
        };
        _timeBlock = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, FooterTimeRightMargin, 0)
        };
        _siteMenuEntries = new List<SiteMenuEntry>();

        Background = null;
        BorderBrush = null;
        BorderThickness = new Thickness(0);
        // Binding to a dynamic resource lets the date display follow resource changes without
        // code.
        this.Bind(ShowDateProperty, new DynamicResourceExtension("FooterStatus.ShowDate"));
        // Registers under a resource key a command that closes the site menu.
        Resources["FooterStatus.ClosePopupCommand"] = new RelayCommand(() => _siteMenu.Close());

        AutomationProperties.SetName(_siteButton, "行情节点");
        _siteButton.Content = _networkIcon;
        _siteButton.ContextMenu = _siteMenu;
        _siteButton.Click += OnSiteButtonClick;
        // Pings run only while the menu is open: opening starts a pass over the current entries,
        // closing cancels it.
        _siteMenu.Opened += (_, _) => StartSitePing(_siteMenuEntries);
        _siteMenu.Closed += (_, _) => CancelSitePing();

        _timeBlock.SetFontSizeKey(FontKeys.Smaller);
        _timeBlock.BindForegroundBrush("Brush.TextSecondary");

        var info = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = {_siteButton, _timeBlock}
        };

        Content = info;
        Height = FooterStatusHeight;
        MinHeight = FooterStatusHeight;

        // Fills the menu and clock once at construction so the widget shows content before any
        // feed is started.
        RefreshConnectionSites();
        UpdateServerTime(DateTimeService.ServerTime);
    }

    /// <summary>
    /// No-op after disposal; because subscriptions are guarded, calling it again only refreshes
    /// sites and time.
    /// </summary>
    public override void StartDataFeed()
    {
        if (_disposed)
        {
            return;
        }

        SubscribeConnectionSitesChanged();
        SubscribeServerTime();
        RefreshConnectionSites();
        UpdateServerTime(DateTimeService.ServerTime);
    }

    /// <summary>
    /// Also cancels pings, since the menu's Closed handler alone would not cover a pass started by
    /// a refresh.
    /// </summary>
    public override void StopDataFeed()
    {
        UnsubscribeConnectionSitesChanged();
        UnsubscribeServerTime();
        _siteMenu.Close();
        CancelSitePing();
    }

    /// <summary>
    /// The flag is set before StopDataFeed so callbacks already queued on the dispatcher return
    /// early.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _siteButton.Click -= OnSiteButtonClick;

        StopDataFeed();
        base.Dispose();
    }

    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        return false;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Reformats straight away with the current server time so the date appears or disappears
        // without waiting for the next tick.
        if (change.Property == ShowDateProperty)
        {
            UpdateServerTime(DateTimeService.ServerTime);
        }
    }

    private void SubscribeServerTime()
    {
        if (_isDateTimeSubscribed)
        {
            return;
        }

        DateTimeService.DataTimeChange += OnServerTimeChanged;
        _isDateTimeSubscribed = true;
    }

    private void UnsubscribeServerTime()
    {
        if (!_isDateTimeSubscribed)
        {
            return;
        }

        DateTimeService.DataTimeChange -= OnServerTimeChanged;
        _isDateTimeSubscribed = false;
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the update is posted; the flags are rechecked
    /// inside because the feed may stop between posting and running.
    /// </summary>
    private void OnServerTimeChanged(DateTime serverTime)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isDateTimeSubscribed || _disposed)
            {
                return;
            }

            UpdateServerTime(serverTime);
        }, DispatcherPriority.Background);
    }

    private void UpdateServerTime(DateTime serverTime)
    {
        // The quoted slash and invariant culture keep a literal slash, e.g. "03/07 14:05:09" with
        // the date or "14:05:09" without.
        _timeBlock.Text = serverTime.ToString(ShowDate ? "MM'/'dd HH:mm:ss" : "HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private void SubscribeConnectionSitesChanged()
    {
        if (_isSiteChangeSubscribed || _quoteConnectionSiteService == null)
        {
            return;
        }

        _quoteConnectionSiteService.SitesChanged += OnConnectionSitesChanged;
        _isSiteChangeSubscribed = true;
    }

    private void UnsubscribeConnectionSitesChanged()
    {
        if (!_isSiteChangeSubscribed || _quoteConnectionSiteService == null)
        {
            return;
        }

        _quoteConnectionSiteService.SitesChanged -= OnConnectionSitesChanged;
        _isSiteChangeSubscribed = false;
    }

    /// <summary>
    /// Same posting and recheck pattern as the server-time handler, applied to site list changes.
    /// </summary>
    private void OnConnectionSitesChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isSiteChangeSubscribed || _disposed)
            {
                return;
            }

            RefreshConnectionSites();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Dims the icon colours when no visible site is online, rebuilds the menu and, if it is open,
    /// restarts pings so the new TextBlocks receive results.
    /// </summary>
    private void RefreshConnectionSites()
    {
        var orderedSites = FilterVisibleConnectionSites(GetOrderedConnectionSites());
        var hasOnline = orderedSites.Any(static site => site.IsOnline);
        _networkIcon.FillColorKey = hasOnline ? "Brush.IconSecondary" : "Brush.TextTertiary";
        _networkIcon.HoverFillResourceKey = hasOnline ? "Brush.IconActive" : "Brush.TextSecondary";
        // Clears any tooltip on the button; state is shown only through the icon colours.
        ToolTip.SetTip(_siteButton, null);
        _siteMenuEntries = BuildSiteMenu(orderedSites);
        RestartSitePingIfMenuOpen();
    }

    /// <summary>
    /// Sorts by group type, current site first, group name, online first, address, then port.
    /// BuildSiteMenu groups in first-seen order, so this order fixes section order.
    /// </summary>
    private IReadOnlyList<QuoteConnectionSiteInfo> GetOrderedConnectionSites()
    {
        if (_quoteConnectionSiteService == null)
        {
            return Array.Empty<QuoteConnectionSiteInfo>();
        }

        return _quoteConnectionSiteService.GetConnectionSites()
            .OrderBy(static site => site.GroupType, StringComparer.Ordinal)
            .ThenByDescending(static site => site.IsCurrent)
            .ThenBy(static site => site.GroupDisplayName, StringComparer.Ordinal)
            .ThenByDescending(static site => site.IsOnline)
            .ThenBy(static site => site.Address, StringComparer.Ordinal)
            .ThenBy(static site => site.Port)
            .ToList();
    }

    /// <summary>
    /// Marks the click handled whether or not the widget is disposed.
    /// </summary>
    private void OnSiteButtonClick(object? sender, RoutedEventArgs e)
    {
        if (!_disposed)
        {
            OpenSiteMenu();
        }

        e.Handled = true;
    }

    private void OpenSiteMenu()
    {
        // Builds lazily only when nothing exists yet; an empty site list still adds a placeholder
        // item, so it is not rebuilt on every click.
        if (_siteMenuEntries.Count == 0 && _siteMenu.Items.Count == 0)
        {
            var orderedSites = FilterVisibleConnectionSites(GetOrderedConnectionSites());
            _siteMenuEntries = BuildSiteMenu(orderedSites);
        }

        // Anchors the menu to the button, opening to the right as set in the constructor.
        _siteMenu.PlacementTarget = _siteButton;
        _siteMenu.Open(_siteButton);
    }

    private void RestartSitePingIfMenuOpen()
    {
        if (!_siteMenu.IsOpen)
        {
            return;
        }

        StartSitePing(_siteMenuEntries);
    }

    /// <summary>
    /// The version is bumped before cancelling, so even results already posted by the old pass fail
    /// the version check.
    /// </summary>
    private void StartSitePing(IReadOnlyList<SiteMenuEntry> entries)
    {
        _siteMenuVersion++;
        var version = _siteMenuVersion;
        CancelSitePing();

        _sitePingCts = new CancellationTokenSource();
        var token = _sitePingCts.Token;
        var requests = BuildPingRequests(entries);
        // Not awaited; PopulatePingAsync catches its own exceptions.
        _ = PopulatePingAsync(requests, version, token);
    }

    /// <summary>
    /// Clears all items first; an empty list gets one placeholder and returns no entries, so
    /// nothing is pinged. Otherwise each group type becomes a section, with a separator between
    /// sections, a type header, then per group a coloured header and one clickable item per
    /// endpoint.
    /// </summary>
    private List<SiteMenuEntry> BuildSiteMenu(IReadOnlyList<QuoteConnectionSiteInfo> sites)
    {
        _siteMenu.Items.Clear();
    
        var entries = new List<SiteMenuEntry>();
    
        if (sites.Count == 0)
        {
            _siteMenu.Items.Add(CreateStaticMenuItem("暂无可连接站点"));
            return entries;
        }
    
        var isFirstGroup = true;
    
        foreach (var typeGroup in sites.GroupBy(static site => site.GroupType))
        {
            if (!isFirstGroup)
            {
                _siteMenu.Items.Add(CreateSiteMenuSeparator());
            }
    
            isFirstGroup = false;
    
            _siteMenu.Items.Add(CreateStaticMenuItem($"{typeGroup.Key} 站点"));
    
            // Within a type, the group holding the current site comes first, then groups by the
            // display name of their first site.
            foreach (var group in typeGroup
                         .GroupBy(static site => site.GroupKey)
                         .OrderByDescending(static group => group.Any(static site => site.IsCurrent))
                         .ThenBy(static group => group.First().GroupDisplayName, StringComparer.Ordinal))
            {
                var orderedGroupSites = group
                    .OrderByDescending(static site => site.IsCurrent)
                    .ThenBy(static site => site.Address, StringComparer.Ordinal)
                    .ToList();
    
                // GroupBy never yields an empty group, so index 0 exists; after sorting it is the
                // current site when the group has one.
                var firstSite = orderedGroupSites[0];
                _siteMenu.Items.Add(CreateGroupHeaderMenuItem(firstSite));
    
                foreach (var site in orderedGroupSites)
                {
                    var item = CreateSiteEndpointMenuItem(site, null, out var headerBlock);
                    _siteMenu.Items.Add(item);
                    // The stored header text starts without ping text, so the first ping result
                    // always differs and gets applied.
                    entries.Add(new SiteMenuEntry(site, headerBlock, FormatSiteEndpointHeader(site, null)));
                }
            }
        }
    
        return entries;
    }

    /// <summary>
    /// Inner users see every site; everyone else sees only sites in the core login group.
    /// </summary>
    private static IReadOnlyList<QuoteConnectionSiteInfo> FilterVisibleConnectionSites(
        IReadOnlyList<QuoteConnectionSiteInfo> sites)
    {
        if (CurrentUser.IsInnerUser)
        {
            return sites;
        }

        return sites.Where(IsExternalVisibleCoreQuoteSite).ToList();
    }

    internal static bool IsExternalVisibleCoreQuoteSite(QuoteConnectionSiteInfo site)
    {
        return site.IsCoreLoginGroup;
    }

    /// <summary>
    /// One request per distinct address, compared ordinally; entries sharing an address, e.g. two
    /// ports on one host, share a single ping. Three entries with two distinct addresses give two
    /// requests.
    /// </summary>
    private static List<SitePingRequest> BuildPingRequests(IReadOnlyList<SiteMenuEntry> entries)
    {
        var requestMap = new Dictionary<string, SitePingRequest>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (!requestMap.TryGetValue(entry.Site.Address, out var request))
            {
                request = new SitePingRequest(entry.Site.Address);
                requestMap.Add(entry.Site.Address, request);
            }

            request.Entries.Add(entry);
        }

        return requestMap.Values.ToList();
    }

    /// <summary>
    /// Cancellation is checked before each batch. A batch lasts as long as its slowest ping, up to
    /// the 1500 ms timeout. Cancellation ends the pass silently; any other error is logged.
    /// </summary>
    private async Task PopulatePingAsync(IReadOnlyList<SitePingRequest> requests, int version, CancellationToken cancellationToken)
    {
        try
        {
            for (var index = 0; index < requests.Count; index += SitePingBatchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.WhenAll(requests
                    .Skip(index)
                    .Take(SitePingBatchSize)
                    .Select(request => UpdatePingForRequestAsync(request, version, cancellationToken)));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FooterStatusWidget] 站点 ping 刷新失败: {ex}");
        }
    }

    /// <summary>
    /// Pings off the UI thread, then posts the text to every entry of this address; the version and
    /// token are rechecked there because the menu may have been rebuilt or closed meanwhile.
    /// </summary>
    private async Task UpdatePingForRequestAsync(SitePingRequest request, int version, CancellationToken cancellationToken)
    {
        var pingText = await PingSiteAsync(request.Address, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        Dispatcher.UIThread.Post(() =>
        {
            if (version != _siteMenuVersion || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            foreach (var entry in request.Entries)
            {
                ApplyPingText(entry, pingText);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Clicking the current site does nothing. After the await, the result is ignored if the widget
    /// was disposed or its feed stopped; success refreshes the menu, failure is only logged.
    /// </summary>
    private async Task SwitchConnectionSiteAsync(QuoteConnectionSiteInfo site)
    {
        try
        {
            if (_quoteConnectionSiteService == null)
            {
                LogHelper.Quote.LogError("[FooterStatusWidget] IQuoteConnectionSiteService 未注册");
                return;
            }

            if (site.IsCurrent)
            {
                return;
            }

            var result = await _quoteConnectionSiteService.SwitchConnectionSiteAsync(site.SessionKey, site.Address, site.Port);
            if (_disposed || !_isSiteChangeSubscribed)
            {
                return;
            }

            if (result.IsSuccess)
            {
                LogHelper.Quote.LogInfo($"[FooterStatusWidget] 站点切换成功: {site.SessionKey} -> {FormatEndpoint(site)}");
                RefreshConnectionSites();
            }
            else
            {
                // Falls back to the error code when the service gives no message.
                var message = string.IsNullOrWhiteSpace(result.Message) ? $"错误码 {result.ErrorCode}" : result.Message;
                LogHelper.Quote.LogError($"[FooterStatusWidget] 站点切换失败: {site.SessionKey} -> {FormatEndpoint(site)}, message={message}");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FooterStatusWidget] 站点切换异常: {site.SessionKey} -> {FormatEndpoint(site)}, error={ex}");
        }
    }

    private MenuItem CreateStaticMenuItem(string text)
    {
        // Static lines are passive items with no width limit.
        return CreatePassiveMenuItem(CreateMenuHeaderTextBlock(text, double.PositiveInfinity));
    }

    /// <summary>
    /// Group headers are trimmed at 260 units with an ellipsis and carry a tooltip with the full
    /// name.
    /// </summary>
    private MenuItem CreateGroupHeaderMenuItem(QuoteConnectionSiteInfo site)
    {
        var header = ResolveGroupDisplayName(site);
        var headerBlock = CreateMenuHeaderTextBlock(header, SiteMenuHeaderMaxWidth);
        headerBlock.BindForegroundBrush("Brush.Cyan1");
        var item = CreatePassiveMenuItem(headerBlock);
        ToolTip.SetTip(item, header);
        return item;
    }

    /// <summary>
    /// The header is built from inline runs so the ping part can be coloured. The click starts the
    /// switch without awaiting it; that method catches its own exceptions.
    /// </summary>
    private MenuItem CreateSiteEndpointMenuItem(QuoteConnectionSiteInfo site, string? pingText, out TextBlock headerBlock)
    {
        var _ = FormatSiteEndpointHeader(site, pingText);
        headerBlock = CreateMenuHeaderTextBlock(string.Empty, double.PositiveInfinity);
        ApplySiteEndpointHeader(headerBlock, site, pingText);
    
        var item = CreateBaseSiteMenuItem(headerBlock);
        item.Click += (_, _) => SwitchConnectionSiteAsync(site);
        return item;
    }

    /// <summary>
    /// Passive items cannot take focus, and their pointer presses and releases are marked handled.
    /// </summary>
    private static MenuItem CreatePassiveMenuItem(TextBlock headerBlock)
    {
        var item = CreateBaseSiteMenuItem(headerBlock);
        item.Focusable = false;
        item.PointerPressed += (_, e) => e.Handled = true;
        item.PointerReleased += (_, e) => e.Handled = true;
        return item;
    }

    private static MenuItem CreateBaseSiteMenuItem(TextBlock headerBlock)
    {
        return new FxMenuItem
        {
            Header = headerBlock,
            Padding = new Thickness(SiteMenuItemHorizontalPadding, SiteMenuItemVerticalPadding),
            MinHeight = 0
        };
    }

    /// <summary>
    /// Single-line text that ends in an ellipsis when it exceeds maxWidth.
    /// </summary>
    private static TextBlock CreateMenuHeaderTextBlock(string text, double maxWidth = double.PositiveInfinity)
    {
        return new FxTextBlock
        {
            Text = text,
            MaxWidth = maxWidth,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static Separator CreateSiteMenuSeparator()
    {
        return new FxSeparator
        {
            Margin = new Thickness(0, SiteMenuSeparatorVerticalMargin)
        };
    }

    /// <summary>
    /// Current sites get a check mark and a space, others four spaces for alignment; non-blank ping
    /// text is appended after one space. The result serves as the comparison key in ApplyPingText.
    /// </summary>
    private static string FormatSiteEndpointHeader(QuoteConnectionSiteInfo site, string? pingText)
    {
        var pingSuffix = string.IsNullOrWhiteSpace(pingText) ? string.Empty : $" {pingText}";
        return $"{(site.IsCurrent ? "✓ " : "    ")}{site.Address}{pingSuffix}";
    }

    /// <summary>
    /// Falls back to plain text when Inlines is null. Otherwise Text is emptied and the inlines
    /// rebuilt: an uncoloured host run, then a ping run coloured by its prefix.
    /// </summary>
    private static void ApplySiteEndpointHeader(TextBlock headerBlock, QuoteConnectionSiteInfo site, string? pingText)
    {
        var hostText = $"{(site.IsCurrent ? "✓ " : "    ")}{site.Address}";
        if (headerBlock.Inlines == null)
        {
            headerBlock.Text = FormatSiteEndpointHeader(site, pingText);
            return;
        }
    
        headerBlock.Text = string.Empty;
        headerBlock.Inlines!.Clear();
    
        AddSiteEndpointRun(headerBlock, hostText, null);
        if (!string.IsNullOrWhiteSpace(pingText))
        {
            AddSiteEndpointRun(headerBlock, $" {pingText}", ResolvePingBrushKey(pingText));
        }
    }

    /// <summary>
    /// Empty text or missing inlines add nothing; a null brush key leaves the run in the block's
    /// own foreground.
    /// </summary>
    private static void AddSiteEndpointRun(TextBlock headerBlock, string text, string? brushKey)
    {
        if (string.IsNullOrEmpty(text) || headerBlock.Inlines == null)
        {
            return;
        }
    
        var run = new Run(text);
        if (!string.IsNullOrEmpty(brushKey))
        {
            run.SetForegroundKey(brushKey);
        }
    
        headerBlock.Inlines.Add(run);
    }

    /// <summary>
    /// Medium and timeout texts return null and so keep the default colour.
    /// </summary>
    private static string? ResolvePingBrushKey(string pingText)
    {
        if (pingText.StartsWith(FastPingPrefix, StringComparison.Ordinal))
        {
            return "Brush.StatusSuccess100";
        }

        if (pingText.StartsWith(SlowPingPrefix, StringComparison.Ordinal))
        {
            return "Brush.StatusWarning100";
        }

        return null;
    }

    /// <summary>
    /// Fallback label used only in the group-name fallback below.
    /// </summary>
    private static string ResolveServiceTagsText(QuoteConnectionSiteInfo site)
    {
        if (!string.IsNullOrWhiteSpace(site.ServiceTagsText))
        {
            return site.ServiceTagsText;
        }

        return "默认站点";
    }

    /// <summary>
    /// Tries the display name first, then host and port, then service tags and port.
    /// </summary>
    private static string ResolveGroupDisplayName(QuoteConnectionSiteInfo site)
    {
        if (!string.IsNullOrWhiteSpace(site.GroupDisplayName))
        {
            return site.GroupDisplayName;
        }

        return string.IsNullOrWhiteSpace(site.HostOrIp)
            ? $"{ResolveServiceTagsText(site)}:{site.Port}"
            : $"{site.HostOrIp}:{site.Port}";
    }

    private static string FormatEndpoint(QuoteConnectionSiteInfo site)
    {
        return $"{site.Address}:{site.Port}";
    }

    /// <summary>
    /// Waits up to 1500 ms. The ping call takes no token, so cancellation is only checked before
    /// and after it. Non-success replies and any non-cancellation exception both give the timeout
    /// text.
    /// </summary>
    private static async Task<string> PingSiteAsync(string host, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, 1500);
            cancellationToken.ThrowIfCancellationRequested();
            return reply.Status == IPStatus.Success ? FormatPingStatus(reply.RoundtripTime) : "超时";
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return "超时";
        }
    }

    /// <summary>
    /// For example, 42 gives the fast prefix and "42 ms", 100 gives the medium label, and 500 gives
    /// the slow prefix.
    /// </summary>
    private static string FormatPingStatus(long roundtripTime)
    {
        if (roundtripTime < FastPingThresholdMs)
        {
            return $"{FastPingPrefix}{roundtripTime} ms";
        }

        if (roundtripTime < MediumPingThresholdMs)
        {
            return $"中 {roundtripTime} ms";
        }

        return $"{SlowPingPrefix}{roundtripTime} ms";
    }

    /// <summary>
    /// Skips rebuilding the inlines when the formatted text is unchanged, e.g. a repeat ping with
    /// the same result.
    /// </summary>
    private static void ApplyPingText(SiteMenuEntry entry, string pingText)
    {
        var nextHeaderText = FormatSiteEndpointHeader(entry.Site, pingText);
        if (string.Equals(entry.HeaderText, nextHeaderText, StringComparison.Ordinal))
        {
            return;
        }

        ApplySiteEndpointHeader(entry.HeaderTextBlock, entry.Site, pingText);
        entry.HeaderText = nextHeaderText;
    }

    /// <summary>
    /// No-op when nothing runs. The field is cleared in finally, and only if it still holds this
    /// same source, so a throw from Cancel or Dispose does not leave a stale reference.
    /// </summary>
    private void CancelSitePing()
    {
        var cts = _sitePingCts;
        if (cts == null)
        {
            return;
        }

        try
        {
            cts.Cancel();
            cts.Dispose();
        }
        finally
        {
            if (ReferenceEquals(_sitePingCts, cts))
            {
                _sitePingCts = null;
            }
        }
    }

    /// <summary>
    /// Links one endpoint to its menu header block and the text last applied to it.
    /// </summary>
    private sealed class SiteMenuEntry
    {
        public SiteMenuEntry(QuoteConnectionSiteInfo site, TextBlock headerTextBlock, string headerText)
        {
            Site = site;
            HeaderTextBlock = headerTextBlock;
            HeaderText = headerText;
        }

        public QuoteConnectionSiteInfo Site { get; }
        public TextBlock HeaderTextBlock { get; }
        public string HeaderText { get; set; }
    }

    /// <summary>
    /// Collects all menu entries that share one pinged address.
    /// </summary>
    private sealed class SitePingRequest
    {
        public SitePingRequest(string address)
        {
            Address = address;
        }

        public string Address { get; }
        public List<SiteMenuEntry> Entries { get; } = new();
    }
}

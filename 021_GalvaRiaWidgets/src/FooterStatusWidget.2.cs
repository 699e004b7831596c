/*
 * Shows a footer strip with a network button and a server clock. The button opens a context menu
 * of quote connection sites, grouped by group type and then by service group, and clicking an
 * endpoint asks the site service to switch to it. StartDataFeed subscribes to site-change and
 * server-time events, whose handlers post their UI updates to the dispatcher. StopDataFeed and
 * Dispose undo those subscriptions and cancel any running ping. While the menu is open, each
 * distinct address is pinged in batches, and the results rewrite the menu headers only if they
 * belong to the latest menu version.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System.Linq;

namespace GalvaRia.Widgets;


public sealed class FooterStatusWidget : Widget
{
    private const double SiteMenuItemHorizontalPadding = 12d;
    private const double SiteMenuItemVerticalPadding = 2d;
    private const double SiteMenuHeaderMaxWidth = 260d;
    private const double SiteMenuSeparatorVerticalMargin = 2d;
    private const double FooterStatusHeight = 32d;
    private const double FooterTimeRightMargin = 8d;
    /// <summary>
    /// Latency tiers: below 100 ms gets FastPingPrefix, 100 to 499 ms the middle tier, and 500 ms
    /// or more SlowPingPrefix. For example, 120 ms lands in the middle tier.
    /// </summary>
    private const long FastPingThresholdMs = 100L;
    private const long MediumPingThresholdMs = 500L;
    /// <summary>
    /// How many distinct addresses are pinged at once. With 10 addresses, the pings run as batches
    /// of 4, 4 and 2.
    /// </summary>
    private const int SitePingBatchSize = 4;
    /// <summary>
    /// ResolvePingBrushKey matches these prefixes again to choose the latency colour, so
    /// FormatPingStatus output has to begin with them for colouring to apply.
    /// </summary>
    private const string FastPingPrefix = "快 ";
    private const string SlowPingPrefix = "慢 ";
    /// <summary>
    /// Null when no service is registered. In that case the menu shows only the placeholder item
    /// and a switch attempt only logs an error.
    /// </summary>
    private readonly IQuoteConnectionSiteService? _quoteConnectionSiteService;
    private readonly GalvaRiaIcon _networkIcon;
    private readonly Button _siteButton;
    private readonly ContextMenu _siteMenu;
    private readonly TextBlock _timeBlock;
    /// <summary>
    /// These flags make subscribe and unsubscribe idempotent, so repeated StartDataFeed or
    /// StopDataFeed calls neither attach a handler twice nor detach one that was never attached.
    /// </summary>
    private bool _isSiteChangeSubscribed;
    private bool _isDateTimeSubscribed;
    /// <summary>
    /// Incremented at every ping start. Each posted ping result carries the version it started
    /// under and is dropped once this value has moved on.
    /// </summary>
    private int _siteMenuVersion;
    /// <summary>
    /// Token source of the ping run in progress, or null when none is running.
    /// </summary>
    private CancellationTokenSource? _sitePingCts;
    /// <summary>
    /// One entry per endpoint item currently in the menu. It is replaced on every rebuild and is
    /// empty when no sites are visible.
    /// </summary>
    private List<SiteMenuEntry> _siteMenuEntries;

    public FooterStatusWidget()
    {
        _quoteConnectionSiteService = ServiceLocator.TryGetService<IQuoteConnectionSiteService>();
        // RefreshConnectionSites later swaps these brush keys depending on whether any visible
        // site is online.
        _networkIcon = new GalvaRiaIcon(FigmaIconKeys.CommonSliders24, "Brush.IconSecondary", "Brush.IconActive")
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _siteButton = new Button
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0),
            Height = FooterStatusHeight,
            MinWidth = 26,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        _siteMenu = new ContextMenu
        {
            Placement = PlacementMode.Top,
        };
        _timeBlock = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, FooterTimeRightMargin, 0),
        };
        _siteMenuEntries = new List<SiteMenuEntry>();

        Background = null;
        BorderBrush = null;
        BorderThickness = new Thickness(0);

        _siteButton.Content = _networkIcon;
        _siteButton.ContextMenu = _siteMenu;
        // A click opens the menu explicitly and starts pinging. Marking the event handled keeps it
        // from bubbling further.
        _siteButton.Click += OnSiteButtonClick;

        _timeBlock.BindForegroundBrush("Brush.TextTertiary");

        var stackPanel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };

        stackPanel.Children.Add(_siteButton);
        stackPanel.Children.Add(_timeBlock);
        Content = stackPanel;
        Height = FooterStatusHeight;
        MinHeight = FooterStatusHeight;

        // Fills the menu and clock once so the widget has content before StartDataFeed.
        // StartDataFeed repeats both after subscribing, which covers any change that happened in
        // between.
        RefreshConnectionSites();
        UpdateServerTime(DateTimeService.ServerTime);
    }

    public override void StartDataFeed()
    {
        // Subscribing before refreshing means a site change arriving in the gap still triggers a
        // later refresh.
        SubscribeConnectionSitesChanged();
        SubscribeServerTime();
        RefreshConnectionSites();
        UpdateServerTime(DateTimeService.ServerTime);
    }

    public override void StopDataFeed()
    {
        UnsubscribeConnectionSitesChanged();
        UnsubscribeServerTime();
        // Cancelling here stops any further ping results from being applied after the feed stops.
        CancelSitePing();
    }

    public override void Dispose()
    {
        _siteButton.Click -= OnSiteButtonClick;
        // Because of the subscription flags, this is a no-op for a feed that was never started.
        StopDataFeed();
        base.Dispose();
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

    private void OnServerTimeChanged(System.DateTime serverTime)
    {
        // The time is posted rather than written directly, so the TextBlock is only changed
        // through the UI dispatcher queue.
        Dispatcher.UIThread.Post(() => UpdateServerTime(serverTime), DispatcherPriority.Background);
    }

    private void UpdateServerTime(System.DateTime serverTime)
    {
        // 24-hour format with seconds, for example 14:05:09.
        _timeBlock.Text = serverTime.ToString("HH:mm:ss");
    }

    private void SubscribeConnectionSitesChanged()
    {
        // Without a service there is nothing to subscribe to. The flag stays false, so the
        // matching unsubscribe also does nothing.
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

    private void OnConnectionSitesChanged()
    {
        Dispatcher.UIThread.Post(RefreshConnectionSites, DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds the whole menu from the visible sites and recolours the icon based on whether any
    /// of them is online. If the menu is showing, the ping restarts for the new entries; the
    /// version bump discards pending results aimed at the old ones.
    /// </summary>
    private void RefreshConnectionSites()
    {
        var sites = FilterVisibleConnectionSites(GetOrderedConnectionSites());
        var hasOnline = sites.Any(site => site.IsOnline);
        _networkIcon.FillColorKey = hasOnline ? "Brush.IconSecondary" : "Brush.TextTertiary";
        _networkIcon.HoverFillResourceKey = hasOnline ? "Brush.IconActive" : "Brush.TextSecondary";
        ToolTip.SetTip(_siteButton, null);
        _siteMenuEntries = BuildSiteMenu(sites);
        RestartSitePingIfMenuOpen();
    }

    private IReadOnlyList<QuoteConnectionSiteInfo> GetOrderedConnectionSites()
    {
        if (_quoteConnectionSiteService == null)
        {
            return [];
        }

        // Sort order is group type first, then the current site, display name, online sites first,
        // address and port. BuildSiteMenu's GroupBy keeps first-appearance order, so group-type
        // sections follow the ordinal order of GroupType.
        return _quoteConnectionSiteService.GetConnectionSites()
            .OrderBy(site => site.GroupType, StringComparer.Ordinal)
            .ThenByDescending(site => site.IsCurrent)
            .ThenBy(site => site.GroupDisplayName, StringComparer.Ordinal)
            .ThenByDescending(site => site.IsOnline)
            .ThenBy(site => site.Address, StringComparer.Ordinal)
            .ThenBy(site => site.Port)
            .ToList();
    }

    private void OnSiteButtonClick(object? sender, RoutedEventArgs e)
    {
        OpenSiteMenu();
        e.Handled = true;
    }

    private void OpenSiteMenu()
    {
        // This rebuild runs only when both collections are empty. An earlier build normally
        // prevents that, since even an empty site list adds the placeholder item.
        if (_siteMenuEntries.Count == 0 && _siteMenu.Items.Count == 0)
        {
            _siteMenuEntries = BuildSiteMenu(FilterVisibleConnectionSites(GetOrderedConnectionSites()));
        }

        _siteMenu.PlacementTarget = _siteButton;
        _siteMenu.Open(_siteButton);
        // Every open starts a fresh ping run, which cancels any earlier run.
        StartSitePing(_siteMenuEntries);
    }

    private void RestartSitePingIfMenuOpen()
    {
        if (!_siteMenu.IsOpen)
        {
            return;
        }

        StartSitePing(_siteMenuEntries);
    }

    private void StartSitePing(IReadOnlyList<SiteMenuEntry> entries)
    {
        // The version is bumped before cancelling, so a result the old run has already posted
        // fails the version check.
        _siteMenuVersion++;
        var version = _siteMenuVersion;
        CancelSitePing();

        _sitePingCts = new CancellationTokenSource();
        var cancellationToken = _sitePingCts.Token;
        var pingRequests = BuildPingRequests(entries);
        // Fire-and-forget. PopulatePingAsync catches its own failures and logs them.
        _ = PopulatePingAsync(pingRequests, version, cancellationToken);
    }

    private List<SiteMenuEntry> BuildSiteMenu(IReadOnlyList<QuoteConnectionSiteInfo> sites)
    {
        // Clears the previous items first. When there are no sites, only the placeholder is added
        // and the returned empty list yields no ping requests.
        _siteMenu.Items.Clear();
        var entries = new List<SiteMenuEntry>();
        if (sites.Count == 0)
        {
            _siteMenu.Items.Add(CreateStaticMenuItem("暂无可连接站点"));
            return entries;
        }

        var isFirstGroupType = true;
        // GroupBy yields groups in order of first appearance, so it keeps the ordering from
        // GetOrderedConnectionSites.
        foreach (var groupTypeItems in sites.GroupBy(site => site.GroupType))
        {
            // A separator goes between group-type sections only, never before the first one.
            if (!isFirstGroupType)
            {
                _siteMenu.Items.Add(CreateSiteMenuSeparator());
            }

            isFirstGroupType = false;
            _siteMenu.Items.Add(CreateStaticMenuItem($"{groupTypeItems.Key} 站点"));

            // Within a group type, a service group holding the current site comes first; the rest
            // follow the ordinal display name of their first site.
            foreach (var serviceGroup in groupTypeItems
                .GroupBy(site => site.GroupKey)
                .OrderByDescending(group => group.Any(site => site.IsCurrent))
                .ThenBy(group => group.First().GroupDisplayName, StringComparer.Ordinal))
            {
                var groupSites = serviceGroup
                    .OrderByDescending(site => site.IsCurrent)
                    .ThenBy(site => site.Address, StringComparer.Ordinal)
                    .ToList();
                // The representative is the current site if the group has one, otherwise the site
                // with the lowest address. Its display name labels the group header.
                var representative = groupSites[0];
                _siteMenu.Items.Add(CreateGroupHeaderMenuItem(representative));
                foreach (var site in groupSites)
                {
                    var item = CreateSiteEndpointMenuItem(site, null, out var headerBlock);
                    _siteMenu.Items.Add(item);
                    // The stored header text lets ApplyPingText skip rewriting a header whose text
                    // would not change.
                    entries.Add(new SiteMenuEntry(site, headerBlock, FormatSiteEndpointHeader(site, null)));
                }
            }
        }

        return entries;
    }

    /// <summary>内部用户（IsInnerUser）看到全部条目；外部用户只看到 core 登录分组的站点。</summary>
    private static IReadOnlyList<QuoteConnectionSiteInfo> FilterVisibleConnectionSites(IReadOnlyList<QuoteConnectionSiteInfo> sites)
    {
        // Only the IsCoreLoginGroup flag decides external visibility.
        return CurrentUser.IsInnerUser
            ? sites
            : sites.Where(IsExternalVisibleCoreQuoteSite).ToList();
    }

    internal static bool IsExternalVisibleCoreQuoteSite(QuoteConnectionSiteInfo site)
        => site.IsCoreLoginGroup;

    /// <summary>
    /// Groups entries by ordinal address so one ping serves every endpoint sharing that address.
    /// For example, one address listed on two ports yields one request with two entries.
    /// </summary>
    private static List<SitePingRequest> BuildPingRequests(IReadOnlyList<SiteMenuEntry> entries)
    {
        var requests = new Dictionary<string, SitePingRequest>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (!requests.TryGetValue(entry.Site.Address, out var request))
            {
                request = new SitePingRequest(entry.Site.Address);
                requests.Add(entry.Site.Address, request);
            }

            request.Entries.Add(entry);
        }

        return requests.Values.ToList();
    }

    private async Task PopulatePingAsync(IReadOnlyList<SitePingRequest> requests, int version,
        CancellationToken cancellationToken)
    {
        const int batchSize = SitePingBatchSize;
        try
        {
            // Each batch finishes completely before the next begins. Cancellation is checked
            // between batches, so a cancelled run stops at the next batch boundary.
            for (var index = 0; index < requests.Count; index += batchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.WhenAll(requests.Skip(index).Take(batchSize)
                    .Select(request => UpdatePingForRequestAsync(request, version, cancellationToken)));
            }
        }
        catch (OperationCanceledException)
        {
            // 刷新或停止数据时主动取消后续 ping，不需要视为异常。
        }
        catch (Exception ex)
        {
            // Any other failure ends the run, skips the remaining batches and is logged.
            LogHelper.Quote.LogError($"[FooterStatusWidget] 站点 ping 刷新失败: {ex}");
        }
    }

    private async Task UpdatePingForRequestAsync(SitePingRequest request, int version,
        CancellationToken cancellationToken)
    {
        var pingText = await PingSiteAsync(request.Address, cancellationToken);
        // A run cancelled while waiting on the ping throws here, so it posts nothing.
        cancellationToken.ThrowIfCancellationRequested();
        // Applies the result on the UI dispatcher. The check rejects results from a superseded
        // menu version or a cancelled run.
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

    private async Task SwitchConnectionSiteAsync(QuoteConnectionSiteInfo site)
    {
        try
        {
            if (_quoteConnectionSiteService == null)
            {
                LogHelper.Quote.LogError("[FooterStatusWidget] IQuoteConnectionSiteService 未注册");
                return;
            }

            // Choosing the site that is already current does nothing.
            if (site.IsCurrent)
            {
                return;
            }

            var result = await _quoteConnectionSiteService.SwitchConnectionSiteAsync(site.SessionKey, site.Address, site.Port);
            if (result.IsSuccess)
            {
                LogHelper.Quote.LogInfo($"[FooterStatusWidget] 站点切换成功: {site.SessionKey} -> {FormatEndpoint(site)}");
                // Rebuilding after success moves the check mark to the newly current site.
                RefreshConnectionSites();
                return;
            }

            // Uses the error code when the service returns a blank message.
            var message = string.IsNullOrWhiteSpace(result.Message) ? $"错误码 {result.ErrorCode}" : result.Message;
            LogHelper.Quote.LogError($"[FooterStatusWidget] 站点切换失败: {site.SessionKey} -> {FormatEndpoint(site)}, message={message}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FooterStatusWidget] 站点切换异常: {site.SessionKey} -> {FormatEndpoint(site)}, error={ex}");
        }
    }

    private MenuItem CreateStaticMenuItem(string text)
    {
        return CreatePassiveMenuItem(CreateMenuHeaderTextBlock(text));
    }

    private MenuItem CreateGroupHeaderMenuItem(QuoteConnectionSiteInfo site)
    {
        // The header shows the display name in cyan, truncated with an ellipsis past 260 units,
        // and the tooltip carries the full name.
        var displayName = ResolveGroupDisplayName(site);
        var headerBlock = CreateMenuHeaderTextBlock(displayName, SiteMenuHeaderMaxWidth);
        headerBlock.BindForegroundBrush("Brush.Cyan1");
        var item = CreatePassiveMenuItem(headerBlock);
        ToolTip.SetTip(item, displayName);
        return item;
    }

    private MenuItem CreateSiteEndpointMenuItem(QuoteConnectionSiteInfo site, string? pingText, out TextBlock headerBlock)
    {
        _ = FormatSiteEndpointHeader(site, pingText);
        // The header starts empty and ApplySiteEndpointHeader fills it, either as plain text or as
        // coloured runs.
        headerBlock = CreateMenuHeaderTextBlock(string.Empty);
        ApplySiteEndpointHeader(headerBlock, site, pingText);
        var item = CreateBaseSiteMenuItem(headerBlock);
        // The returned task is discarded. SwitchConnectionSiteAsync catches and logs its own
        // exceptions.
        item.Click += (_, _) => _ = SwitchConnectionSiteAsync(site);
        return item;
    }

    private static MenuItem CreatePassiveMenuItem(TextBlock headerBlock)
    {
        var item = CreateBaseSiteMenuItem(headerBlock);
        // Passive items cannot take focus and mark pointer presses and releases as handled, so
        // labels and headers do not behave like clickable entries.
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
            MinHeight = 0,
        };
    }

    /// <summary>
    /// The default width is unbounded, so only group headers, which pass a maximum, get truncated.
    /// </summary>
    private static TextBlock CreateMenuHeaderTextBlock(string text, double maxWidth = double.PositiveInfinity)
    {
        return new FxTextBlock
        {
            Text = text,
            MaxWidth = maxWidth,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private static Separator CreateSiteMenuSeparator()
    {
        return new FxSeparator
        {
            Margin = new Thickness(0, SiteMenuSeparatorVerticalMargin),
        };
    }

    /// <summary>
    /// Plain-text form of the header. The current site gets a check mark and space, and every other
    /// site gets four spaces so the addresses roughly line up. Ping text, when present, follows
    /// after one space.
    /// </summary>
    private static string FormatSiteEndpointHeader(QuoteConnectionSiteInfo site, string? pingText)
    {
        var pingSuffix = string.IsNullOrWhiteSpace(pingText) ? string.Empty : $" {pingText}";
        return $"{(site.IsCurrent ? "✓ " : "    ")}{site.Address}{pingSuffix}";
    }

    private static void ApplySiteEndpointHeader(TextBlock headerBlock, QuoteConnectionSiteInfo site, string? pingText)
    {
        var addressText = $"{(site.IsCurrent ? "✓ " : "    ")}{site.Address}";
        // Falls back to plain text when Inlines is null. Otherwise the header is built as an
        // address run in the default colour plus a ping run in the tier colour.
        if (headerBlock.Inlines == null)
        {
            headerBlock.Text = FormatSiteEndpointHeader(site, pingText);
            return;
        }

        // Text is cleared before the runs are added so the plain and inline content do not
        // combine.
        headerBlock.Text = string.Empty;
        headerBlock.Inlines.Clear();
        AddSiteEndpointRun(headerBlock, addressText);
        if (!string.IsNullOrWhiteSpace(pingText))
        {
            AddSiteEndpointRun(headerBlock, $" {pingText}", ResolvePingBrushKey(pingText));
        }
    }

    private static void AddSiteEndpointRun(TextBlock headerBlock, string text, string? brushKey = null)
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
    /// The middle tier and the failure text return null, so their run keeps the default foreground.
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

    private static string ResolveServiceTagsText(QuoteConnectionSiteInfo site)
    {
        if (!string.IsNullOrWhiteSpace(site.ServiceTagsText))
        {
            return site.ServiceTagsText;
        }

        return "默认站点";
    }

    /// <summary>
    /// Fallback chain: GroupDisplayName, then HostOrIp:Port, then the service tags or the default
    /// label followed by the port.
    /// </summary>
    private static string ResolveGroupDisplayName(QuoteConnectionSiteInfo site)
    {
        if (!string.IsNullOrWhiteSpace(site.GroupDisplayName))
        {
            return site.GroupDisplayName;
        }

        return !string.IsNullOrWhiteSpace(site.HostOrIp)
            ? $"{site.HostOrIp}:{site.Port}"
            : $"{ResolveServiceTagsText(site)}:{site.Port}";
    }

    private static string FormatEndpoint(QuoteConnectionSiteInfo site)
    {
        return $"{site.Address}:{site.Port}";
    }

    /// <summary>
    /// Each ping waits up to 1500 ms. The ping call itself does not take the token, so cancellation
    /// is checked before and after it. Any other exception, such as an unresolvable host, gives the
    /// same text as a non-success reply. Cancellation is rethrown so the batch loop stops.
    /// </summary>
    private static async Task<string> PingSiteAsync(string host, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, 1500);
            cancellationToken.ThrowIfCancellationRequested();
            return reply.Status == IPStatus.Success
                ? FormatPingStatus(reply.RoundtripTime)
                : "超时";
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
    /// Boundary examples: 99 ms is fast, 100 ms is middle, 499 ms is middle and 500 ms is slow.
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

    private static void ApplyPingText(SiteMenuEntry entry, string pingText)
    {
        // If the same latency text arrives again, the header is left untouched.
        var newText = FormatSiteEndpointHeader(entry.Site, pingText);
        if (string.Equals(entry.HeaderText, newText, StringComparison.Ordinal))
        {
            return;
        }

        ApplySiteEndpointHeader(entry.HeaderTextBlock, entry.Site, pingText);
        entry.HeaderText = newText;
    }

    private void CancelSitePing()
    {
        // The field is read once into a local. It is cleared only if it still refers to this
        // source, so a source installed meanwhile is not wiped.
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
    /// Links a site to the header block of its menu item and the text last written there.
    /// </summary>
    private sealed class SiteMenuEntry
    {
        public SiteMenuEntry(QuoteConnectionSiteInfo site, TextBlock headerTextBlock, string headerText)
        {
            Site = site;
            HeaderTextBlock = headerTextBlock;
            HeaderText = headerText;
        }

        public QuoteConnectionSiteInfo Site
        {
            get;
        }

        public TextBlock HeaderTextBlock
        {
            get;
        }

        public string HeaderText
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One distinct address, plus every menu entry whose header shows that address's ping result.
    /// </summary>
    private sealed class SitePingRequest
    {
        public SitePingRequest(string address)
        {
            Address = address;
        }

        public string Address
        {
            get;
        }

        public List<SiteMenuEntry> Entries
        {
            get;
        } = [];
    }

}

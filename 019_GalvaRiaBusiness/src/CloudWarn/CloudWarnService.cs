using System.Text.Json;
using GalvaRia.Http;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.Events;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Gms;
using GalvaRia.Util;

namespace GalvaRia.Business.CloudWarn;

/// <summary>
/// Cloud alert state per security, built from what reaches the client: the alert lists the
/// management page reports (ApplyWebWarningInformation), trigger pushes (parsed by
/// CloudWarnTriggerNotificationParser) and config-change pushes. Alerts themselves are managed on
/// the management page. The alert service's query and drawing-alert JSON formats are not defined
/// in the client, so drawing price alerts fail with their reason and no list is read from the
/// server.
/// </summary>
public sealed class CloudWarnService : ICloudWarnService, IDisposable
{
    private const string DrawingUnavailable = "云端画线预警服务暂不可用";

    private readonly object _gate = new();
    /// <summary>
    /// Keyed by "market:code", ignoring case.
    /// </summary>
    private readonly Dictionary<string, SecurityState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly IDisposable _triggerSubscription;
    private readonly IDisposable _configSubscription;

    public CloudWarnService(CalreVioEventBus eventBus)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        _triggerSubscription = eventBus.Subscribe<CloudWarnTriggeredPushedEvent>(OnTriggerPushed);
        _configSubscription = eventBus.Subscribe<CloudWarnConfigChangedPushedEvent>(_ => CloudWarnDataAltered?.Invoke());
    }

    public event Action<Security, bool>? SecurityCloudWarnStateChanged;

    public event Action<Security, CloudWarnSecurityDisplayState>? SecurityCloudWarnDisplayStateChanged;

    public event Action<Security>? DrawingPriceWarnsChanged;

    public event Action<Security>? LocalDrawingPriceWarnsChanged;

    public event Action<CloudWarnTriggerNotification>? CloudWarnTriggered;

    public event Action? CloudWarnDataAltered;

    public string LastDrawingPriceWarnFailureReason { get; private set; } = string.Empty;

    public string BuildManageUrl(Security security, string? displayName = null, bool openAddWarn = false, string themeMode = "dark")
    {
        ArgumentNullException.ThrowIfNull(security);
        return HttpEndpoints.Resolve(
            UrlType.CloudWarnManagementUrl,
            Uri.EscapeDataString(security.Code.ToString() ?? string.Empty),
            Uri.EscapeDataString(displayName ?? string.Empty),
            Uri.EscapeDataString(security.Market.ToString()),
            Uri.EscapeDataString(themeMode),
            openAddWarn ? "true" : "false",
            Uri.EscapeDataString(HardwareHelper.GetOnlineMacAddress()));
    }

    public bool HasCloudWarn(Security security) => GetSecurityDisplayState(security).HasAlert;

    /// <summary>
    /// type is the alert kind as the page spells it (BASIC, FORMULA, ABNORMAL or ANOMALY); listJson
    /// is the page's whole current list of that kind, one object per alert naming its security.
    /// The kind's previous list is replaced, and the number of alerts read is returned.
    /// </summary>
    public int ApplyWebWarningInformation(string type, string? listJson)
    {
        if (!CloudWarnTriggerTypeProtocol.TryParseWebValue(type, out var triggerType))
            throw new ArgumentException("不支持的云端预警类型：" + type, nameof(type));

        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var total = 0;
        using (var document = JsonHelper.ParseDocument(string.IsNullOrWhiteSpace(listJson) ? "[]" : listJson))
        {
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                throw new ArgumentException("预警列表必须是数组。", nameof(listJson));
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var market = ReadFirstString(item, "market", "market_id", "marketId");
                var code = ReadFirstString(item, "security_code", "securityCode", "code", "C");
                if (market.Length == 0 || code.Length == 0)
                    continue;
                var key = Key(market, code);
                counts[key] = counts.GetValueOrDefault(key) + 1;
                total++;
            }
        }

        var changed = new List<(string Key, bool HadAlert)>();
        lock (_gate)
        {
            foreach (var (key, state) in _states)
            {
                var had = state.ToDisplayState().HasAlert;
                if (!counts.ContainsKey(key) && state.AlertCounts.Remove(triggerType))
                    changed.Add((key, had));
            }

            foreach (var (key, count) in counts)
            {
                var state = GetOrAdd(key);
                var had = state.ToDisplayState().HasAlert;
                if (state.AlertCounts.GetValueOrDefault(triggerType) != count)
                {
                    state.AlertCounts[triggerType] = count;
                    changed.Add((key, had));
                }
            }
        }

        foreach (var (key, hadAlert) in changed)
            RaiseStateChanged(key, hadAlert);
        CloudWarnDataAltered?.Invoke();
        return total;
    }

    public CloudWarnSecurityDisplayState GetSecurityDisplayState(Security security)
    {
        if (Security.IsNullOrBad(security))
            return CloudWarnSecurityDisplayState.Empty;
        lock (_gate)
        {
            return _states.TryGetValue(Key(security), out var state) ? state.ToDisplayState() : CloudWarnSecurityDisplayState.Empty;
        }
    }

    public void MarkCloudWarnTriggerAsRead(CloudWarnTriggerNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        var key = Key(notification.MarketId, notification.Code);
        bool hadAlert;
        lock (_gate)
        {
            // Only the trigger still shown as unread is cleared; an older one changes nothing.
            if (!_states.TryGetValue(key, out var state) || state.UnreadTrigger is null
                || !string.Equals(state.UnreadTrigger.WarnId, notification.WarnId, StringComparison.Ordinal))
                return;
            hadAlert = state.ToDisplayState().HasAlert;
            state.UnreadTrigger = null;
        }

        RaiseStateChanged(key, hadAlert);
    }

    /// <summary>
    /// The state is kept from the page and push updates; this re-announces it for the security.
    /// </summary>
    public Task RefreshSecurityStateAsync(Security security, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Security.IsNullOrBad(security))
            SecurityCloudWarnDisplayStateChanged?.Invoke(security, GetSecurityDisplayState(security));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<CloudWarnDrawingPriceWarn>> GetDrawingPriceWarnsAsync(Security security, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<CloudWarnDrawingPriceWarn>>(Array.Empty<CloudWarnDrawingPriceWarn>());
    }

    /// <summary>
    /// Throws: the bounds come from the alert service's user settings, whose reply is not defined
    /// here. The chart then draws without bounds.
    /// </summary>
    public Task<CloudWarnPriceBounds> GetDrawingPriceBoundsAsync(CancellationToken cancellationToken = default) =>
        Task.FromException<CloudWarnPriceBounds>(new InvalidOperationException(DrawingUnavailable));

    public Task<ResultInfo<string>> AddDrawingPriceWarnAsync(CloudWarnDrawingRequest request, CancellationToken cancellationToken = default)
    {
        LastDrawingPriceWarnFailureReason = DrawingUnavailable;
        return Task.FromResult(new ResultInfo<string>(-1, DrawingUnavailable));
    }

    public Task<ResultInfo> UpdateDrawingPriceWarnAsync(CloudWarnDrawingRequest request, CancellationToken cancellationToken = default)
    {
        LastDrawingPriceWarnFailureReason = DrawingUnavailable;
        return Task.FromResult(new ResultInfo(-1, DrawingUnavailable));
    }

    public Task<ResultInfo> DeleteDrawingPriceWarnAsync(Security security, string warnId, CancellationToken cancellationToken = default)
    {
        LastDrawingPriceWarnFailureReason = DrawingUnavailable;
        return Task.FromResult(new ResultInfo(-1, DrawingUnavailable));
    }

    public void Dispose()
    {
        _triggerSubscription.Dispose();
        _configSubscription.Dispose();
    }

    private void OnTriggerPushed(CloudWarnTriggeredPushedEvent pushed)
    {
        if (!CloudWarnTriggerNotificationParser.TryParse(pushed.Data, out var notification, out var reason) || notification is null)
        {
            LogHelper.Quote.LogWarn($"[CloudWarn] trigger push ignored: {reason}");
            return;
        }

        var key = Key(notification.MarketId, notification.Code);
        if (notification.MarketId.Length > 0 && notification.Code.Length > 0)
        {
            bool hadAlert;
            lock (_gate)
            {
                var state = GetOrAdd(key);
                hadAlert = state.ToDisplayState().HasAlert;
                state.HasTriggered = true;
                // An open trigger becomes the unread one; a closed or deleted one clears it.
                state.UnreadTrigger = notification.Status == CloudWarnTriggerStatus.Open ? notification : null;
            }

            RaiseStateChanged(key, hadAlert);
        }

        CloudWarnTriggered?.Invoke(notification);
    }

    private SecurityState GetOrAdd(string key)
    {
        if (!_states.TryGetValue(key, out var state))
        {
            state = new SecurityState();
            _states[key] = state;
        }

        return state;
    }

    /// <summary>
    /// Announces the security's display state, and its alert flag too when that differs from
    /// hadAlert.
    /// </summary>
    private void RaiseStateChanged(string key, bool hadAlert)
    {
        var separator = key.IndexOf(':');
        var security = new Security(key[..separator], key[(separator + 1)..]);
        if (!Security.IsGood(security))
            return;
        CloudWarnSecurityDisplayState display;
        lock (_gate)
        {
            display = _states.TryGetValue(key, out var state) ? state.ToDisplayState() : CloudWarnSecurityDisplayState.Empty;
        }

        if (display.HasAlert != hadAlert)
            SecurityCloudWarnStateChanged?.Invoke(security, display.HasAlert);
        SecurityCloudWarnDisplayStateChanged?.Invoke(security, display);
    }

    private static string Key(Security security) => Key(security.Market.ToString(), security.Code.ToString() ?? string.Empty);

    private static string Key(string market, string code) => market.Trim() + ":" + code.Trim();

    /// <summary>
    /// The first present, non-null name wins; numbers are read as their text.
    /// </summary>
    private static string ReadFirstString(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return string.Empty;
        foreach (var name in names)
        {
            if (!JsonElementHelper.TryGetPropertyIgnoreCase(element, name, out var value)
                || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                continue;
            return (value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString())?.Trim() ?? string.Empty;
        }

        return string.Empty;
    }

    private sealed class SecurityState
    {
        public Dictionary<CloudWarnTriggerType, int> AlertCounts { get; } = [];

        public bool HasTriggered { get; set; }

        public CloudWarnTriggerNotification? UnreadTrigger { get; set; }

        public bool HasAlert => AlertCounts.Values.Any(count => count > 0);

        /// <summary>
        /// The page lists the alerts that stand, so every listed alert counts as running.
        /// </summary>
        public CloudWarnSecurityDisplayState ToDisplayState() => new()
        {
            HasAlert = HasAlert || UnreadTrigger is not null,
            HasRunningAlert = HasAlert,
            HasTriggered = HasTriggered,
            HasUnreadTrigger = UnreadTrigger is not null,
            UnreadTrigger = UnreadTrigger
        };
    }
}

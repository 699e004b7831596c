/*
 * Runs one native push channel through a native interop wrapper and keeps a shared connection
 * state that every transition publishes through StateChanged. StartAsync initializes the SDK and
 * registers the callbacks once per instance. On every start it takes an auth snapshot from the
 * service locator, registers it as a license, closes channel 0 and starts it against the
 * configured server list. After that the native callbacks drive the session: a successful connect
 * sends launch/login, the reply carrying that request's context id triggers device/add, and each
 * server push is parsed, dispatched and, when its LogType is positive, answered with a receipt.
 * Start and stop are serialized by a semaphore, and a Recon event arms a one-minute timer that
 * restarts the whole service.
 */
using System.Text.Json;
using GalvaRia.Model.Gms;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Gms;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Gms;

/// <summary>
/// GMS 推送服务实现。
/// </summary>
public sealed class GmsChannelService : IGmsChannelService, IDisposable
{
    /// <summary>
    /// Every native call here uses channel 0, so the callbacks registered once stay bound to the
    /// channel that later starts and restarts reuse.
    /// </summary>
    private const int ChannelIndex = 0;
    private const int RequestTimeoutMilliseconds = 10000;
    private const int ConnectTimeoutMilliseconds = 5000;
    private const int ReconnectMax = 5;
    private const int ReconnectIntervalMilliseconds = 1000;
    private const string TraceIdPrefix = "sampleclient_app";
    /// <summary>
    /// Service-level retry delay, armed only on a Recon event; it is separate from the native
    /// retries configured by ReconnectMax and ReconnectIntervalMilliseconds.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromMinutes(1);
    private readonly IGmsRuntimeEnvironment _runtimeEnvironment;
    private readonly IGmsPushDispatcher _pushDispatcher;
    private readonly GmsHdpNativeInterop _interop;
    private readonly IGmsEnvironmentSettingsService _environmentSettingsService;
    private readonly GmsUdidStore _udidStore;
    /// <summary>
    /// Serializes StartAsync and StopAsync. RestartAsync takes it twice, once for each step, so
    /// another lifecycle call can run between its stop and its start.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// Guards only _currentState; the boolean flags and context ids are read and written without
    /// it, by lifecycle methods and callbacks alike.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly System.Threading.Timer _reconnectTimer;
    /// <summary>
    /// The delegates handed to native code are held in fields, so they stay reachable for as long
    /// as this object lives.
    /// </summary>
    private readonly HdpLogNotify _logNotifyHandler;
    private readonly HdpFrontNotify _frontNotifyHandler;
    private readonly HdpRtnCommon _pushNotifyHandler;
    private readonly HdpRspCommon _responseNotifyHandler;
    private readonly HdpDnsResolver _dnsResolverHandler;
    private GmsChannelState _currentState;
    /// <summary>
    /// These three flags are set once and never cleared, so SDK init and callback registration run
    /// at most once per instance, even across restarts.
    /// </summary>
    private bool _sdkInitialized;
    private bool _callbacksRegistered;
    private bool _dnsResolverCallbackRegistered;
    private bool _disposed;
    private bool _running;
    private bool _reconnectScheduled;
    /// <summary>
    /// Starts at 10 because GetTraceId pre-increments, so the first trace id ends in _11.
    /// </summary>
    private int _traceCounter = 10;
    private int _contextId = 0;
    /// <summary>
    /// Context id of the latest launch/login request. OnResponse compares incoming ids against it
    /// to decide when to send the device payload, and it stays 0 until the first login is sent.
    /// </summary>
    private int _loginContextId = 0;
    /// <summary>
    /// Set by StartAsync and cleared by StopAsync; the Send* methods skip their request while it is
    /// null.
    /// </summary>
    private GmsAuthSnapshot? _currentSnapshot;

    /// <summary>
    /// 初始化 GMS 推送服务。
    /// </summary>
    public GmsChannelService(
        IGmsRuntimeEnvironment runtimeEnvironment,
        IGmsPushDispatcher pushDispatcher,
        IGmsEnvironmentSettingsService environmentSettingsService)
    {
        ArgumentNullException.ThrowIfNull(runtimeEnvironment);
        ArgumentNullException.ThrowIfNull(pushDispatcher);
        ArgumentNullException.ThrowIfNull(environmentSettingsService);

        _runtimeEnvironment = runtimeEnvironment;
        _pushDispatcher = pushDispatcher;
        _environmentSettingsService = environmentSettingsService;
        _interop = new GmsHdpNativeInterop(runtimeEnvironment.GetNativeLibraryCandidates());
        _udidStore = new GmsUdidStore(runtimeEnvironment);
        _logNotifyHandler = OnNativeLog;
        _frontNotifyHandler = OnFrontNotify;
        _pushNotifyHandler = OnServerPush;
        _responseNotifyHandler = OnResponse;
        _dnsResolverHandler = OnDnsResolved;
        // Created with an infinite due time and period, so it never fires until ScheduleReconnect
        // arms it as a one-shot.
        _reconnectTimer = new System.Threading.Timer(OnReconnectTimerElapsed, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <inheritdoc />
    public GmsChannelState CurrentState
    {
        get
        {
            lock (_stateLock)
            {
                return _currentState;
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler<GmsChannelStateChangedEventArgs>? StateChanged;

    /// <inheritdoc />
    public async Task<bool> StartAsync(CancellationToken cancellationToken = default)
    {
        // WaitAsync can throw on cancellation before the try block, so Release in finally runs
        // only after the semaphore was actually acquired.
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            // A second start while running returns true without refreshing the snapshot or
            // touching the channel.
            if (_running)
            {
                return true;
            }
            // Every failure below sets Faulted and returns false while _running is still false, so
            // a later StartAsync retries the whole sequence.
            SetState(GmsChannelState.Initializing, "开始初始化 GMS 通道。");
            if (!EnsureSdkInitialized())
            {
                return false;
            }
            var authenticationService = ServiceBase.Infrastructure.ServiceLocator.TryGetService<IAuthenticationService>();
            if (authenticationService == null)
            {
                LogHelper.Quote.LogError("[GMS] 无法获取鉴权快照：IAuthenticationService 未注册。");
                APMQuoteBusiness.GMSAuthAddLog("GMSAuthSnapshotMissing", "鉴权快照缺失", "IAuthenticationService 未注册。");
                SetState(GmsChannelState.Faulted, "IAuthenticationService 未注册。");
                return false;
            }
            if (!authenticationService.TryGetCurrentGmsAuthSnapshot(out var snapshot, out var snapshotErrorMessage))
            {
                LogHelper.Quote.LogError($"[GMS] 无法获取鉴权快照：{snapshotErrorMessage}");
                APMQuoteBusiness.GMSAuthAddLog("GMSAuthSnapshotMissing", "鉴权快照缺失", snapshotErrorMessage);
                SetState(GmsChannelState.Faulted, snapshotErrorMessage);
                return false;
            }
            // The snapshot's Udid is replaced by the stored per-account value before
            // CreateAuthInfo serializes it.
            snapshot!.Udid = _udidStore.GetOrCreate(snapshot.Account);
            _currentSnapshot = snapshot;
            // Unlike SDK init and callback registration, the license is registered again on every
            // start with the fresh snapshot.
            if (!RegisterAuthInfo(snapshot))
            {
                return false;
            }
            if (!EnsureCallbacksRegistered())
            {
                return false;
            }
            if (!EnsureDnsResolverCallbackRegistered())
            {
                return false;
            }
            // Server info is reloaded on each start, so an environment change takes effect at the
            // next start or restart.
            var serverInfo = _environmentSettingsService.LoadServerInfo();
            _reconnectScheduled = false;
            // _running is set before the channel starts, and StartChannelCore resets it to false
            // on either kind of start failure.
            _running = true;
            // Closes any channel still open on index 0 before starting. A close failure is only
            // logged, so the start proceeds anyway.
            CloseChannelCore();
            return StartChannelCore(serverInfo);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleLock.WaitAsync(cancellationToken);
        try
        {
            ThrowIfDisposed();
            _reconnectScheduled = false;
            // Disarms a pending reconnect; OnReconnectTimerElapsed also checks _running in case
            // the timer already fired.
            _reconnectTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            if (_running)
            {
                CloseChannelCore();
            }
            _running = false;
            _currentSnapshot = null;
            // The state becomes Stopped even when the service was not running, which gives every
            // stop one final StateChanged event.
            SetState(GmsChannelState.Stopped, "GMS 通道已停止。");
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<bool> RestartAsync(CancellationToken cancellationToken = default)
    {
        await StopAsync(cancellationToken);
        return await StartAsync(cancellationToken);
    }

    private bool EnsureSdkInitialized()
    {
        if (_sdkInitialized)
        {
            return true;
        }
        var logDirectoryPath = _runtimeEnvironment.LogDirectoryPath;
        try
        {
            // Creating a directory that already exists succeeds without error. Any exception here
            // stops initialization with Faulted.
            Directory.CreateDirectory(logDirectoryPath);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[GMS] Create log directory failed: {logDirectoryPath}, error={exception.Message}");
            SetState(GmsChannelState.Faulted, exception.Message);
            return false;
        }
        // The native log level is set to Trace, but OnNativeLog forwards only Error and above, so
        // lower levels are read and then dropped.
        if (!_interop.TryInitializeSdk(1, HdpLogLevel.Trace, _logNotifyHandler, logDirectoryPath, out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] InitSDK failed: {errorMessage}");
            SetState(GmsChannelState.Faulted, errorMessage);
            return false;
        }
        _sdkInitialized = true;
        return true;
    }

    private bool RegisterAuthInfo(GmsAuthSnapshot snapshot)
    {
        // The snapshot's login, device and client fields are mapped into the auth info model and
        // registered as a V3 license JSON.
        var authInfoJson = SerializeForGms(CreateAuthInfo(snapshot));
        if (!_interop.TryRegisterLicense(authInfoJson, HdpLicenseVersion.V3, out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] RegisterLicense failed: {errorMessage}");
            APMQuoteBusiness.GMSAuthAddLog("GMSRegisterLicenseFailed", "注册通行证失败", errorMessage);
            SetState(GmsChannelState.Faulted, errorMessage);
            return false;
        }
        return true;
    }

    private bool EnsureDnsResolverCallbackRegistered()
    {
        if (_dnsResolverCallbackRegistered)
        {
            return true;
        }

        if (!_interop.TrySetDnsResolverCallback(_dnsResolverHandler, out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] SetDnsResolverCallback failed: {errorMessage}");
            SetState(GmsChannelState.Faulted, errorMessage);
            return false;
        }

        _dnsResolverCallbackRegistered = true;
        return true;
    }

    private bool EnsureCallbacksRegistered()
    {
        if (_callbacksRegistered)
        {
            return true;
        }
        // The front, push and response handlers are bound to channel 0 in one call; success or
        // failure covers all three together.
        if (!_interop.TrySetCommonCallback(
            ChannelIndex,
            _frontNotifyHandler,
            _pushNotifyHandler,
            _responseNotifyHandler,
            out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] SetCommonCallback failed: {errorMessage}");
            SetState(GmsChannelState.Faulted, errorMessage);
            return false;
        }
        _callbacksRegistered = true;
        return true;
    }

    private bool StartChannelCore(GmsServerInfo serverInfo)
    {
        // Each site becomes "host:port;", so hosts a:443 and b:8443 give "a:443;b:8443;". An empty
        // site list passes an empty string.
        var serverListText = string.Concat(serverInfo.Sites.Select(site => $"{site.Host}:{site.Port};"));
        // Failure comes in two forms, a failed invocation or a non-Ok start code. Success only
        // means Connecting, because Connected arrives later through OnFrontNotify.
        if (!_interop.TryStartChannel(
            channel: ChannelIndex,
            channelType: HdpChannelType.Gms,
            addressList: serverListText,
            connectTimeout: ConnectTimeoutMilliseconds,
            reconnectMax: ReconnectMax,
            reconnectInterval: ReconnectIntervalMilliseconds,
            out var startCode,
            out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] StartChannel invoke failed: {errorMessage}");
            _running = false;
            SetState(GmsChannelState.Faulted, errorMessage);
            return false;
        }
        if (startCode != HdpStartChannelCode.Ok)
        {
            LogHelper.Quote.LogError($"[GMS] StartChannel returned {startCode}.");
            _running = false;
            SetState(GmsChannelState.Faulted, startCode.ToString());
            return false;
        }
        SetState(GmsChannelState.Connecting, $"GMS 正在连接：{serverListText}");
        return true;
    }

    private void CloseChannelCore()
    {
        if (!_interop.TryCloseChannel(ChannelIndex, out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] CloseChannel failed: {errorMessage}");
        }
    }

    private void OnNativeLog(HdpLogLevel logLevel, IntPtr logMsg, int length)
    {
        // Messages that are empty or whitespace are ignored before the level check.
        var text = GmsInteropEncoding.ReadUtf8String(logMsg, length);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        if (logLevel >= HdpLogLevel.Error)
        {
            LogHelper.Quote.LogError($"[GMS.Native:{logLevel}] {text}");
        }
    }

    private void OnFrontNotify(
        int channel,
        IntPtr context,
        HdpChannelEventCode code,
        IntPtr msg,
        int msgLength,
        IntPtr ep,
        int epLength,
        HdpChannelAuthError authError)
    {
        var eventMessage = GmsInteropEncoding.ReadUtf8String(msg, msgLength);
        // Ok cancels any pending reconnect and starts the login handshake. Failed and Discon only
        // set Disconnected without scheduling a retry, and codes not listed here are ignored.
        switch (code)
        {
            case HdpChannelEventCode.Ok:
                // If a connect succeeds within the one-minute delay, the timer is disarmed so no
                // restart follows.
                _reconnectTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                _reconnectScheduled = false;
                SetState(GmsChannelState.Connected, "GMS 连接建立成功，准备发送登录订阅。");
                SendLaunchPayload(channel);
                break;
            case HdpChannelEventCode.Auth:
                APMQuoteBusiness.GMSAuthAddLog("GMSAuthFailed", "GMS认证失败", eventMessage);
                SetState(GmsChannelState.AuthFailed, eventMessage);
                break;
            case HdpChannelEventCode.Recon:
                SetState(GmsChannelState.Reconnecting, "GMS 进入重连窗口。");
                ScheduleReconnect();
                break;
            case HdpChannelEventCode.Failed:
            case HdpChannelEventCode.Discon:
                SetState(GmsChannelState.Disconnected, eventMessage);
                break;
        }
    }

    private void OnDnsResolved(int channel, IntPtr context, IntPtr host, int hostLength, IntPtr ipList, int ipListLength)
    {
    }

    private void OnServerPush(int channel, IntPtr context, IntPtr head, int headLength, IntPtr body, int bodyLength, ref HdpRspMetrics metrics)
    {
        // A push that fails to parse is logged and dropped, so it is neither dispatched nor
        // acknowledged.
        var bodyJson = GmsInteropEncoding.ReadUtf8String(body, bodyLength);
        if (!GmsPushEnvelopeParser.TryParse(
            GmsInteropEncoding.ReadUtf8String(head, headLength),
            bodyJson,
            out var envelope,
            out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] Parse push envelope failed: {errorMessage}");
            return;
        }
        // Dispatcher exceptions are caught so they never escape into the native callback, and the
        // receipt is still sent afterwards.
        try
        {
            _pushDispatcher.Dispatch(envelope!);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[GMS] Dispatcher threw exception: {exception}");
        }
        // Only envelopes with a positive LogType are acknowledged; a value of zero or below sends
        // no receipt.
        if (envelope!.LogType > 0)
        {
            SendReceipt(channel, envelope!);
        }
    }

    private void OnResponse(int channel, IntPtr context, int contextId, HdpResponseCode code, IntPtr head, int headLength, IntPtr body, int bodyLength, ref HdpRspMetrics metrics)
    {
        // Failed responses are only logged, so a failed login reply never triggers the device
        // payload.
        if (code != HdpResponseCode.Ok)
        {
            LogHelper.Quote.LogError($"[GMS] Response failed. contextId={contextId}, code={code}, bodyLength={bodyLength}");
            return;
        }
        // Only the reply to the latest login request triggers device/add. Replies to device and
        // receipt requests fall through and are ignored.
        if (contextId == _loginContextId)
        {
            SendDevicePayload(channel);
            return;
        }
    }

    private void SendLaunchPayload(int channel)
    {
        if (_currentSnapshot == null)
        {
            LogHelper.Quote.LogError("[GMS] Skip launch payload because snapshot is null.");
            return;
        }
        var requestBody = SerializeForGms(new GmsLaunchDataModel());
        // The new id is stored before the request is sent, so OnResponse can match the reply even
        // if it arrives quickly.
        _loginContextId = GetNewContextId();
        SendCommonRequest(channel, _loginContextId, HdpServiceType.PushSystem, requestBody, "launch/login");
    }

    private void SendDevicePayload(int channel)
    {
        if (_currentSnapshot == null)
        {
            LogHelper.Quote.LogError("[GMS] Skip device payload because snapshot is null.");
            return;
        }
        // The device subscription reports client and system versions, with the MAC address used as
        // the external device id.
        var requestBody = SerializeForGms(new GmsDeviceUpdateDataModel
        {
            Data = new List<GmsDeviceUpdateData>
            {
                new()
                {
                    Object = new GmsDeviceSubscriptionObject
                    {
                        Version = _currentSnapshot.ClientVersion,
                        SystemVersion = _currentSnapshot.SystemVersion,
                        ExtDeviceId = _currentSnapshot.MacAddress
                    }
                }
            }
        });
        SendCommonRequest(channel, GetNewContextId(), HdpServiceType.PushSystem, requestBody, "device/add");
    }

    private void SendReceipt(int channel, GmsPushEnvelope envelope)
    {
        if (_currentSnapshot == null)
        {
            LogHelper.Quote.LogError("[GMS] Skip receipt because snapshot is null.");
            return;
        }
        // The receipt identifies the user and the stored Udid, and echoes the envelope's AppId,
        // Id, Key and ClientUploadCustomize, stamped with the current UTC time in Unix
        // milliseconds.
        var requestBody = SerializeForGms(new GmsMsgReplayModel
        {
            UserId = _currentSnapshot.UserId,
            DeviceId = _currentSnapshot.Udid,
            AppId = envelope.AppId,
            AppType = "free",
            ReceiptList = new List<GmsReceiptModel>
            {
                new()
                {
                    Id = envelope.Id,
                    Key = envelope.Key,
                    Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ReceiptType = 4,
                    LogType = "PR",
                    PushType = 1,
                    ClientUploadCustomize = envelope.ClientUploadCustomize
                }
            }
        });
        // Receipts go out with the PushSystemRsp service type, while login and device updates use
        // PushSystem.
        SendCommonRequest(channel, GetNewContextId(), HdpServiceType.PushSystemRsp, requestBody, "receipt");
    }

    /// <summary>
    /// Each request gets a fresh trace id. Failures are only logged and never reported to the
    /// caller, which has no return value to check.
    /// </summary>
    private void SendCommonRequest(
        int channel,
        int contextId,
        HdpServiceType serviceType,
        string body,
        string purpose)
    {
        var traceId = GetTraceId();
        if (!_interop.TryCommonRequest(
            channel: channel,
            contextId: contextId,
            serviceType: serviceType,
            timeoutMilliseconds: RequestTimeoutMilliseconds,
            traceId: traceId,
            body: body,
            out var requestCode,
            out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] {purpose} request invoke failed: {errorMessage}");
            return;
        }
        if (requestCode != HdpCommonRequestCode.Ok)
        {
            LogHelper.Quote.LogError($"[GMS] {purpose} request returned {requestCode}. contextId={contextId}, traceId={traceId}");
        }
    }

    private GmsAuthInfoModel CreateAuthInfo(GmsAuthSnapshot snapshot)
    {
        // LegacySystemVersion is filled with the same SystemVersion value. Udid must already be
        // set on the snapshot, as StartAsync does before calling this.
        return new GmsAuthInfoModel
        {
            LoginInfo = new GmsLoginInfo
            {
                UserId = snapshot.UserId,
                SessionToken = snapshot.SessionToken,
                Passport = snapshot.Passport,
                Signature = snapshot.Signature
            },
            DeviceInfo = new GmsDeviceInfo
            {
                SystemName = snapshot.SystemName,
                SystemVersion = snapshot.SystemVersion,
                LegacySystemVersion = snapshot.SystemVersion,
                Imei = snapshot.Imei,
                MacAddress = snapshot.MacAddress
            },
            ClientInfo = new GmsClientInfo
            {
                ClientVersion = snapshot.ClientVersion,
                ProgramId = snapshot.ProgramId,
                SourceId = snapshot.SourceId,
                Udid = snapshot.Udid
            }
        };
    }

    private string GetTraceId()
    {
        // Interlocked keeps ids unique when callbacks and lifecycle calls request them at the same
        // time.
        var nextValue = Interlocked.Increment(ref _traceCounter);
        return $"{TraceIdPrefix}_{nextValue}";
    }

    private int GetNewContextId()
    {
        // The first context id is 1, so it cannot collide with the initial _loginContextId of 0.
        return Interlocked.Increment(ref _contextId);
    }

    private static string SerializeForGms<T>(T value)
    {
        return JsonHelper.SerializeObjectByModel(value!, null);
    }

    private void ScheduleReconnect()
    {
        // At most one reconnect is pending at a time, and none is armed once the service has
        // stopped.
        if (!_running || _reconnectScheduled)
        {
            return;
        }
        _reconnectScheduled = true;
        _reconnectTimer.Change(ReconnectDelay, Timeout.InfiniteTimeSpan);
    }

    private void OnReconnectTimerElapsed(object? state)
    {
        // The flag is cleared first so that a later Recon event can arm the timer again.
        _reconnectScheduled = false;
        if (!_running)
        {
            return;
        }
        // The restart runs fire-and-forget. Only faults, such as ObjectDisposedException after
        // Dispose, are logged; a restart that returns false is logged inside StartAsync.
        _ = RestartAsync().ContinueWith(task =>
        {
            LogHelper.Quote.LogError($"[GMS] Reconnect task failed: {task.Exception}");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void SetState(GmsChannelState newState, string message)
    {
        // Only the assignment is locked; the event is raised after the lock is released, on the
        // caller's thread, which may be a native callback.
        lock (_stateLock)
        {
            _currentState = newState;
        }
        StateChanged?.Invoke(this, new GmsChannelStateChangedEventArgs(newState, message));
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(GmsChannelService));
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose is idempotent and does not take _lifecycleLock. It closes the channel if
        // running, releases the SDK, and disposes the timer, the semaphore and then the interop.
        // The SDK is released before the interop that exposes it is disposed.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_running)
        {
            CloseChannelCore();
        }
        if (!_interop.TryReleaseSdk(out var errorMessage))
        {
            LogHelper.Quote.LogError($"[GMS] ReleaseSDK failed: {errorMessage}");
        }
        _reconnectTimer.Dispose();
        _lifecycleLock.Dispose();
        _interop.Dispose();
    }
}

/*
 * Wraps one native condition-order SDK handle, named by apiId, and turns its callback-driven
 * protocol into awaitable calls. InitAsync either attaches to a session another component already
 * opened, registering only the response callback, or tries shuffled gateway addresses in turn:
 * TCP-probe, create the native instance, wait for the connected callback, then log in to the
 * gateway, releasing the instance before moving to the next address. Each request takes an id from
 * the correlator and registers a waiter before the native call. OnResponse then completes that
 * waiter, or appends query pages, from the SDK callback thread. InvestorKey is set by attaching or
 * by an account login response, and while it is zero every SendAsync-based operation is rejected
 * with -101.
 */
namespace GalvaRia.TradeAdapter.ConditionOrders;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.TradeAdapter.Simulation;

/// <summary>
/// <para>条件单网关连接实现</para>
/// </summary>
internal sealed class ConditionGatewayClient : IConditionGatewayClient, IDisposable
{
    /// <summary>
    /// Also used by SendAsync as the wait limit for every ordinary request's response, not only for
    /// the connect handshake.
    /// </summary>
    private const int ConnectTimeoutMilliseconds = 5000; // 直连条件网关的超时时间
    /// <summary>
    /// Applied per address inside ProbeAsync, so an unreachable address costs at most about one
    /// second before InitAsync moves on.
    /// </summary>
    private const int ProbeTimeoutMilliseconds = 1000; // 探测条件网关地址可用性的超时时间
    /// <summary>
    /// Shared by the gateway login and the account login waits.
    /// </summary>
    private const int LoginTimeoutMilliseconds = 5000; // 条件单登录的超时时间

    /// <summary>
    /// Dispose sets _disposed under this lock, and ConnectAsync and AttachToExistingSession recheck
    /// it under the same lock before creating or registering anything. A disposal therefore either
    /// happens before native setup or is followed by ReleaseNative tearing it down.
    /// </summary>
    private readonly object _lifecycleLock = new(); // 保护原生连接的建立与释放、组件停用三方的状态切换
    private readonly ConditionRequestCorrelator _correlator; // 条件单异步请求关联器

    /// <summary>
    /// The three delegate fields keep the instances handed to SubRspMethod referenced from managed
    /// code while they are registered. ReleaseNative clears them only after releasing the matching
    /// callback slots.
    /// </summary>
    private SimTradeAdapter2.FrontConnectedDel? _onFrontConnected; // 操作条件网关连接的委托
    private SimTradeAdapter2.FrontDisConnectedDel? _onFrontDisconnected; // 操作条件网关断开的委托
    private SimTradeAdapter2.RspDel? _onResponse; // 操作条件网关响应的委托
    /// <summary>
    /// Created per connect attempt in ConnectAsync, completed true by OnFrontConnected or false by
    /// the timeout registration, and cleared by ReleaseNative.
    /// </summary>
    private TaskCompletionSource<bool>? _connectSignal; // 等待条件网关连接建立的信号
    private ConditionGatewaySessionCfg? _cfg; // 条件网关会话配置
    /// <summary>
    /// True only on the direct-connect path. In attach mode the native instance belongs to another
    /// component, so ReleaseNative must not call Release_C on it.
    /// </summary>
    private bool _nativeCreated; // 是否已创建条件网关原生实例
    /// <summary>
    /// Set by both RegisterCallbacks and AttachToExistingSession. ReleaseNative combines it with
    /// _nativeCreated to decide whether slots 4 and 5 or only slot 6 get released.
    /// </summary>
    private bool _callbacksRegistered; // 是否已注册回调委托
    private volatile bool _disposed; // 组件是否已停用
    /// <summary>
    /// Stored as long so Interlocked can read and write it atomically. The InvestorKey property
    /// converts with unchecked casts, so a key of 2^63 is held as long.MinValue and read back as
    /// 2^63.
    /// </summary>
    private long _investorKey; // 当前投资者的唯一编号
    /// <summary>
    /// Filled only after LoginAccountAsync succeeds and passed with _wtId to
    /// ConditionNestSerializer; both stay empty until then.
    /// </summary>
    private string _qsId = string.Empty; // 所属渠道号
    private string _wtId = string.Empty; // 委托渠道号

    internal ConditionGatewayClient(string apiId)
    {
        // A blank apiId is rejected up front because every native call and the correlator are
        // keyed by it.
        if (string.IsNullOrWhiteSpace(apiId))
        {
            throw new ArgumentException("条件网关 apiId 不能为空", nameof(apiId));
        }
        ApiId = apiId;
        // Each client owns its own correlator, so request ids and pending waiters are never shared
        // between apiIds.
        _correlator = new ConditionRequestCorrelator(apiId);
    }

    /// <summary>
    /// <para> 功能描述 : 获取条件网关的 apiId</para>
    /// <para> 返    回 : string</para>
    /// </summary>
    public string ApiId { get; }

    /// <summary>
    /// <para> 功能描述 : 获取当前投资者的唯一编号</para>
    /// <para> 返    回 : ulong</para>
    /// </summary>
    public ulong InvestorKey
    {
        // Interlocked.Read keeps the 64-bit read atomic even on 32-bit processes, where callback
        // threads may write the key concurrently.
        get => (ulong)Interlocked.Read(ref _investorKey);
        private set => Interlocked.Exchange(ref _investorKey, unchecked((long)value));
    }

    /// <summary>
    /// Raised through SafeRaise from the SDK callback thread, and only on the direct-connect path,
    /// because attach mode never registers the connected callback.
    /// </summary>
    public event Action<IConditionGatewayClient>? Connected; // 直连条件网关连接成功

    /// <summary>
    /// Raised after all pending requests have already been failed by the correlator, so handlers
    /// see no waiters left from before the drop.
    /// </summary>
    public event Action<IConditionGatewayClient, ConditionDisconnectedInfo>? Disconnected; // 直连条件网关断开

    /// <summary>
    /// Fired from DispatchSuccess on a kick-out notice; no pending request is completed by it.
    /// </summary>
    public event Action<IConditionGatewayClient>? AccountKilled; // 账户被顶下线

    /// <summary>
    /// Carries snapshots from trigger, start and finish notifications, which are not tied to any
    /// request id.
    /// </summary>
    public event Action<IConditionGatewayClient, ConditionOrderSnapshot>? ConditionOrderChanged; // 条件单状态变化

    public event Action<IConditionGatewayClient, ConditionTriggerPriceChanged>? TriggerPriceChanged; // 触发价变化

    /// <summary>
    /// <para> 功能描述: 初始化条件网关连接。当独立条件单登录为假时，接管共交易组件已经建立的条件单会话;当独立条件单登录为真时，直连服务端并完成条件单网关登录。</para>
    /// <para> 参    数: cfg 条件网关会话配置，loginArg 条件网关登录参数，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    public async Task<ResultInfo> InitAsync(ConditionGatewaySessionCfg cfg, ConditionGatewayLoginArg loginArg, CancellationToken cancellationToken = default)
    {
        // Validation failures return -1 without touching the native layer or storing cfg.
        if (cfg == null || loginArg == null)
        {
            return new ResultInfo(-1, "条件网关初始化参数为空");
        }
        if (string.IsNullOrWhiteSpace(cfg.License))
        {
            return new ResultInfo(-1, "条件单授权缺失");
        }
        // Addresses are required only when this client must open its own connection; attach mode
        // ignores them.
        if (cfg.NeedInit)
        {
            if (cfg.GatewayAddresses == null || cfg.GatewayAddresses.Count == 0)
            {
                return new ResultInfo(-1, "条件网关地址为空");
            }
        }
        // Read without the lock as an early exit; the authoritative checks happen later under
        // _lifecycleLock.
        if (_disposed)
        {
            return new ResultInfo(-101, "条件单连接已释放");
        }
        // Stored before any native call because ConnectAsync reads _cfg with a null-forgiving
        // operator.
        _cfg = cfg;
        // Forces the import type's static constructor to run before the first native call on
        // either path.
        EnsureNativeLoaded();
        if (!cfg.NeedInit)
        {
            return AttachToExistingSession();
        }
        // Each failed address overwrites this, so the caller gets the failure of the last address
        // tried. With addresses A and B, if A fails its probe and B fails gateway login, B's login
        // error is returned.
        ResultInfo lastResult = new ResultInfo(-1, "所有条件网关地址不可用");
        foreach (string address in ShuffleAddresses(cfg.GatewayAddresses))
        {
            // Cancellation between addresses throws instead of returning a ResultInfo. Any
            // instance from an earlier address has already been released by then.
            cancellationToken.ThrowIfCancellationRequested();
            // Addresses that fail the raw TCP probe are skipped before a native instance is
            // created for them.
            if (!await ProbeAsync(address, cancellationToken).ConfigureAwait(false))
            {
                AdapterLogger.Warn("Condition gateway probe failed, apiId:" + ApiId + ", address:" + MaskAddress(address));
                lastResult = new ResultInfo(-1, "条件网关连接失败");
                continue;
            }
            ResultInfo connectResult;
            try
            {
                connectResult = await ConnectAsync(address, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // ConnectAsync may already have created the native instance and registered
                // callbacks, so it is torn down before the cancellation propagates.
                ReleaseNative();
                throw;
            }
            if (connectResult.IsError)
            {
                lastResult = connectResult;
                // Releasing here resets _callbacksRegistered and _nativeCreated, so the next
                // address starts from a fresh native instance.
                ReleaseNative();
                continue;
            }
            ResultInfo loginResult = await LoginGatewayAsync(loginArg, cancellationToken).ConfigureAwait(false);
            if (loginResult.IsError)
            {
                lastResult = loginResult;
                // The instance is released even though the connection itself succeeded, because an
                // unauthenticated session is not kept.
                ReleaseNative();
                continue;
            }
            AdapterLogger.Info("Condition gateway ready, apiId:" + ApiId + ", address:" + MaskAddress(address));
            // On success the native instance stays alive and owned by this client until Dispose.
            return new ResultInfo(0, "OK");
        }
        return lastResult;
    }

    /// <summary>
    /// <para>功能描述: 条件单账户登录</para>
    /// <para>参    数: arg 条件单账户登录参数，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;ConditionAccountLoginResult&gt;&gt;</para>
    /// </summary>
    public async Task<ResultInfo<ConditionAccountLoginResult>> LoginAccountAsync(ConditionAccountLoginArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return new ResultInfo<ConditionAccountLoginResult>(-1, "条件单账户登录参数为空", null);
        }
        // The waiter is registered before the native call so that a response arriving immediately
        // on the callback thread finds it.
        int requestId = _correlator.NextRequestId();
        Task<ResultInfo<object?>> waitTask = _correlator.RegisterAsync(requestId, isPaged: false, LoginTimeoutMilliseconds, cancellationToken);
        // Goes straight to the native call instead of SendAsync because SendAsync requires a
        // non-zero InvestorKey, and this login is what supplies the key on the direct path. A null
        // AccountType falls back to "3".
        int callResult = SimTradeImport.LoginAccount_C(ApiId, requestId,
            arg.QsId ?? string.Empty,
            arg.WtId ?? string.Empty,
            arg.ClientId ?? string.Empty,
            arg.InvestorId ?? string.Empty,
            arg.Password ?? string.Empty,
            (int)arg.InterfaceType,
            arg.CollectInfo ?? string.Empty,
            arg.ClientInfo ?? string.Empty,
            arg.AccountType ?? "3",
            arg.AutoConfirmSettlement,
            arg.SyncPosition,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            arg.UserProductInfo ?? string.Empty);
        // Abandon removes the waiter that will never be answered, so it does not linger until its
        // timeout.
        if (callResult != 0)
        {
            _correlator.Abandon(requestId);
            return new ResultInfo<ConditionAccountLoginResult>(-1, "调用条件单账户登录接口失败", null);
        }
        // DispatchSuccess runs RefreshInvestorKey before completing this waiter, so InvestorKey is
        // already updated when this await resumes.
        ResultInfo<object?> response = await waitTask.ConfigureAwait(false);
        if (response.IsError)
        {
            return new ResultInfo<ConditionAccountLoginResult>(response.ErrorNo, response.ErrorMsg, null);
        }
        // A successful response whose payload is not a ConditionAccountLoginResult is still
        // reported as a failure.
        ConditionAccountLoginResult? result = response.Data as ConditionAccountLoginResult;
        if (result == null)
        {
            return new ResultInfo<ConditionAccountLoginResult>(-1, "条件单账户登录回报为空", null);
        }
        // The channel ids are recorded only after a successful login; a failed login leaves any
        // earlier values in place.
        _qsId = arg.QsId ?? string.Empty;
        _wtId = arg.WtId ?? string.Empty;
        return new ResultInfo<ConditionAccountLoginResult>(0, "OK", result);
    }

    /// <summary>
    /// <para> 功能描述: 创建条件单</para>
    /// <para> 参    数: arg 创建条件单参数，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;ResultInfo&lt;ConditionOrderSnapshot&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<ConditionOrderSnapshot?>> InsertAsync(ConditionInsertArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<ConditionOrderSnapshot?>(-1, "创建条件单参数为空", null));
        }
        // The lambda runs inside SendAsync after its checks, so the InvestorKey passed here is
        // read after it was verified non-zero. Here it comes second, but in ModifyAsync it comes
        // third.
        return SendSnapshotAsync(requestId => ConditionNativeMethods.ConditionInsertOrder_C(requestId,
            InvestorKey,
            arg.InvestorId ?? string.Empty,
            arg.InstrumentId ?? string.Empty,
            (uint)arg.InstrumentType,
            arg.ExchangeId ?? string.Empty,
            (int)arg.Direction,
            arg.CombOffsetFlag ?? string.Empty,
            (int)arg.OrderPriceType,
            arg.LimitPrice,
            arg.Volume,
            arg.ValidPeriodCount,
            arg.ConditionExpression ?? string.Empty,
            arg.InitFlag,
            arg.ConditionType,
            arg.ConditionInfo ?? string.Empty,
            arg.BrokerId ?? string.Empty,
            (int)arg.SlidePriceType,
            arg.SlideValue), "调用创建条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 修改条件单</para>
    /// <para>参    数: arg 修改条件单参数，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;ConditionOrderSnapshot&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<ConditionOrderSnapshot?>> ModifyAsync(ConditionModifyArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<ConditionOrderSnapshot?>(-1, "修改条件单参数为空", null));
        }
        // Goes through the same snapshot path as InsertAsync; a response without a snapshot yields
        // null data rather than an error.
        return SendSnapshotAsync(requestId => ConditionNativeMethods.ConditionModifyOrder_C(requestId,
            arg.InvestorId ?? string.Empty,
            InvestorKey,
            arg.OrderNo ?? string.Empty,
            arg.InitFlag,
            (int)arg.OrderPriceType,
            arg.Volume,
            arg.ConditionExpression ?? string.Empty,
            arg.LimitPrice,
            arg.ValidPeriodCount,
            (int)arg.Direction,
            arg.CombOffsetFlag ?? string.Empty,
            arg.ConditionType,
            (int)arg.SlidePriceType,
            arg.SlideValue), "调用修改条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 查询条件单</para>
    /// <para>参    数: investorId 仅管理员系统使用，orderNo 条件单号，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;List&lt;ConditionOrderSnapshot&gt;&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<List<ConditionOrderSnapshot>>> QueryAsync(string investorId, string orderNo, CancellationToken cancellationToken = default)
    {
        // Uses the paged path, so the returned list collects every page until the response marked
        // last.
        return SendQueryAsync(requestId => ConditionNativeMethods.ConditionQueryOrder_C(requestId,
            investorId ?? string.Empty,
            orderNo ?? string.Empty,
            InvestorKey), "调用查询条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para> 功能描述: 批量查询条件单</para>
    /// <para> 参    数: arg 批量查询条件单参数，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;ResultInfo&lt;List&lt;ConditionOrderSnapshot&gt;&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<List<ConditionOrderSnapshot>>> MultiQueryAsync(ConditionMultiQueryArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<List<ConditionOrderSnapshot>>(-1, "批量查询条件单参数为空", null));
        }
        // Enum-typed filters are passed as plain integers to the native call.
        return SendQueryAsync(requestId => ConditionNativeMethods.ConditionMultiQueryOrder_C(requestId,
            arg.InvestorId ?? string.Empty,
            InvestorKey,
            arg.BrokerId ?? string.Empty,
            arg.StartDate,
            arg.EndDate,
            (int)arg.ConditionStatus,
            arg.ConditionType), "调用批量查询条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 暂停条件单</para>
    /// <para>参    数: investorId 仅管理员系统使用，orderNo 条件单号，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    public Task<ResultInfo> PauseAsync(string investorId, string orderNo, CancellationToken cancellationToken = default)
    {
        // SendCommandAsync keeps only the error code and message, so the snapshot DispatchSuccess
        // parses for pause, activate, cancel and delete responses is dropped.
        return SendCommandAsync(requestId => ConditionNativeMethods.ConditionPauseOrder_C(requestId,
            investorId ?? string.Empty,
            orderNo ?? string.Empty,
            InvestorKey), "调用暂停条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 启动条件单</para>
    /// <para>参    数: investorId 仅管理员系统使用，orderNo 条件单号，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    public Task<ResultInfo> ActivateAsync(string investorId, string orderNo, CancellationToken cancellationToken = default)
    {
        return SendCommandAsync(requestId => ConditionNativeMethods.ConditionActivateOrder_C(requestId,
            investorId ?? string.Empty,
            orderNo ?? string.Empty,
            InvestorKey), "调用启动条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 撤销条件单</para>
    /// <para>参    数: investorId 仅管理员系统使用，orderNo 条件单号，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    public Task<ResultInfo> CancelAsync(string investorId, string orderNo, CancellationToken cancellationToken = default)
    {
        return SendCommandAsync(requestId => ConditionNativeMethods.ConditionCancelOrder_C(requestId,
            investorId ?? string.Empty,
            orderNo ?? string.Empty,
            InvestorKey), "调用撤销条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 删除条件单</para>
    /// <para>参    数: investorId 仅管理员系统使用，orderNo 条件单号，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    public Task<ResultInfo> DeleteAsync(string investorId, string orderNo, CancellationToken cancellationToken = default)
    {
        return SendCommandAsync(requestId => ConditionNativeMethods.ConditionDeleteOrder_C(requestId,
            investorId ?? string.Empty,
            orderNo ?? string.Empty,
            InvestorKey), "调用删除条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 设置盘中注册的条件单，断网后自动撤销</para>
    /// <para>参    数: autoCancel 自动撤销标识，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;bool&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<bool>> SetAutoCancelAsync(bool autoCancel, CancellationToken cancellationToken = default)
    {
        // The returned flag comes from the response payload, not from the autoCancel argument
        // sent.
        return SendAutoCancelAsync(requestId => ConditionNativeMethods.ConditionSetAutoCancel_C(requestId, InvestorKey, autoCancel),
            "调用设置条件单自动撤销接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 查询盘中注册的条件单，断网后自动撤销状态</para>
    /// <para>参    数: cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;bool&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<bool>> QueryAutoCancelAsync(CancellationToken cancellationToken = default)
    {
        // The result is false both when the gateway reports false and when the response carries no
        // boolean.
        return SendAutoCancelAsync(requestId => ConditionNativeMethods.ConditionQueryAutoCancel_C(requestId, InvestorKey),
            "调用查询条件单自动撤销接口失败", cancellationToken);
    }

    /// <summary>
    /// <para>功能描述: 创建单层或嵌套条件单</para>
    /// <para>参    数: conditionItemListJson 嵌套条件单集合JSON，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;string&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<string>> ComplexInsertAsync(string conditionItemListJson, CancellationToken cancellationToken = default)
    {
        // This native call takes ApiId rather than InvestorKey, but SendAsync still rejects it
        // while InvestorKey is zero.
        return SendComplexAsync(requestId => ConditionNativeMethods.ComplexConditionInsert_C(ApiId,
            requestId, conditionItemListJson ?? string.Empty), "调用创建嵌套条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para> 功能描述: 创建单层或嵌套条件单，以条件树外形描述，组件按照条件条目集合的JSON格式发送</para>
    /// <para> 参    数: arg 单层或嵌套条件单参数，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;ResultInfo&lt;string&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<string>> ComplexInsertAsync(ConditionNestInsertArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null || arg.Items == null || arg.Items.Count == 0)
        {
            return Task.FromResult(new ResultInfo<string>(-1, "嵌套条件单条目为空", null));
        }
        // Checked here as well as in SendAsync so the serializer never embeds a zero key in the
        // JSON.
        if (InvestorKey == 0)
        {
            return Task.FromResult(new ResultInfo<string>(-101, "条件单：获取投资者唯一编号失败", null));
        }
        // _qsId and _wtId come from the last successful LoginAccountAsync on this instance and are
        // empty otherwise.
        string conditionItemListJson = ConditionNestSerializer.Serialize(arg, InvestorKey, _qsId, _wtId);
        return ComplexInsertAsync(conditionItemListJson, cancellationToken);
    }

    /// <summary>
    /// <para> 功能描述: 修改单层或嵌套条件单</para>
    /// <para> 参    数: conditionItemListJson 嵌套条件单集合JSON，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;ResultInfo&lt;string&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<string>> ComplexModifyAsync(string conditionItemListJson, CancellationToken cancellationToken = default)
    {
        // Same flow as the string overload of ComplexInsertAsync; the result data is the order
        // number parsed from the response, or empty.
        return SendComplexAsync(requestId => ConditionNativeMethods.ComplexConditionModify_C(ApiId,
            requestId, conditionItemListJson ?? string.Empty), "调用修改嵌套条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para> 功能描述: 查询单层或嵌套条件单</para>
    /// <para> 参    数: arg 查询嵌套条件单参数，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;ResultInfo&lt;List&lt;ConditionOrderSnapshot&gt;&gt;&gt;</para>
    /// </summary>
    public Task<ResultInfo<List<ConditionOrderSnapshot>>> ComplexQueryAsync(ComplexConditionQueryArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<List<ConditionOrderSnapshot>>(-1, "查询嵌套条件单参数为空", null));
        }
        // Routed to ComplexQueryRsp in DispatchSuccess, which parses pages in its nested form.
        return SendQueryAsync(requestId => ConditionNativeMethods.ComplexConditionQuery_C(requestId,
            arg.InvestorId ?? string.Empty,
            InvestorKey,
            arg.BrokerId ?? string.Empty,
            arg.StartDate,
            arg.EndDate,
            (int)arg.ConditionStatus,
            arg.ConditionType,
            arg.OrderNo ?? string.Empty,
            (uint)arg.InstrumentType), "调用查询嵌套条件单接口失败", cancellationToken);
    }

    /// <summary>
    /// <para> 功能描述: 释放本组件拥有的条件网关原生实例</para>
    /// <para> 参    数: 无</para>
    /// <para> 返    回: void</para>
    /// </summary>
    public void Dispose()
    {
        // Marking disposed under the lock makes a second Dispose a no-op and blocks new connects
        // and attaches from this point.
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }
        // The correlator is disposed before the native release so no waiter is left attached to a
        // handle about to go away.
        _correlator.Dispose();
        ReleaseNative();
    }

    /// <summary>
    /// <para> 功能描述: 接管共交易组件已经建立的条件单会话，条件单账户登录已经由共交易组件完成，本组件仅需注册响应回调和获取投资者唯一编号</para>
    /// <para> 返    回: ResultInfo</para>
    /// </summary>
    private ResultInfo AttachToExistingSession()
    {
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                return new ResultInfo(-101, "条件单连接已释放");
            }
            // 接管期间仅注册响应回调，连接与断开回调归共交易组件所有，避免同一句柄登记两份连接断开通道
            _onResponse = OnResponse;
            // Slot 6 is the response channel, matching the slot RegisterCallbacks uses for
            // OnResponse.
            SimTradeImport.SubRspMethod(ApiId, _onResponse, 6);
            // Setting this flag without _nativeCreated makes ReleaseNative later remove only slot
            // 6 and leave the shared instance running.
            _callbacksRegistered = true;
        }
        // Read from the already logged-in session; attach mode has no account login response to
        // supply it.
        InvestorKey = ConditionNativeMethods.GetInvestorKey_C(ApiId);
        if (InvestorKey == 0)
        {
            AdapterLogger.Warn("Condition attach failed, investorKey is 0, apiId:" + ApiId);
            // The response callback stays registered after this failure until ReleaseNative runs
            // through Dispose.
            return new ResultInfo(-101, "条件单：获取投资者唯一编号失败");
        }
        AdapterLogger.Info("Condition gateway attached to adapter session, apiId:" + ApiId);
        return new ResultInfo(0, "OK");
    }

    /// <summary>
    /// <para> 功能描述: 打乱地址集合的顺序，以分散各客户端对候选地址的首选顺序</para>
    /// <para> 参    数: addresses 条件网关地址集合</para>
    /// <para> 返    回: List&lt;string&gt;</para>
    /// </summary>
    internal static List<string> ShuffleAddresses(List<string> addresses)
    {
        // The copy leaves the configured list untouched. This is a Fisher-Yates pass: with three
        // addresses, index 2 swaps with a random index from 0 to 2, then index 1 with one from 0
        // to 1.
        List<string> shuffled = new List<string>(addresses);
        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            int swapIndex = Random.Shared.Next(i + 1);
            (shuffled[i], shuffled[swapIndex]) = (shuffled[swapIndex], shuffled[i]);
        }
        return shuffled;
    }

    /// <summary>
    /// <para> 功能描述: 确保本次应用程序进程内已加载条件单SDK</para>
    /// <para> 参    数: 无</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private static void EnsureNativeLoaded()
    {
        // RunClassConstructor runs the static constructor at most once per type, so repeated
        // InitAsync calls cost nothing here.
        RuntimeHelpers.RunClassConstructor(typeof(SimTradeImport).TypeHandle);
    }

    /// <summary>
    /// <para> 功能描述: 直连条件网关并等待连接结果</para>
    /// <para> 参    数: address 条件网关地址，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    private async Task<ResultInfo> ConnectAsync(string address, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps TrySetResult on the SDK callback thread from
        // running InitAsync's continuation inline on that thread.
        TaskCompletionSource<bool> connectSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lifecycleLock)
        {
            if (_disposed)
            {
                return new ResultInfo(-101, "条件单连接已释放");
            }
            // Published before Init_C so a connected callback fired during or right after
            // initialisation finds the signal.
            _connectSignal = connectSignal;
            SimTradeImport.CreateApi_C(ApiId, AdapterPaths.GetSdkLogPath(), true, 1, _cfg!.WriteBusinessLog);
            // Set right after creation so any later failure or cancellation makes ReleaseNative
            // call Release_C.
            _nativeCreated = true;
            SimTradeImport.SetSoftwareLicense_C(ApiId, _cfg.License);
            SimTradeImport.SetHeartBeatInterval_C(ApiId, _cfg.HeartBeatIntervalSeconds);
            SimTradeImport.SetReconnect_C(ApiId, _cfg.EnableAutoReconnect);
            // Callbacks are registered before RegisterFront_C and Init_C, so the first connected
            // notification cannot be missed.
            RegisterCallbacks();
            SimTradeImport.RegisterFront_C(ApiId, address);
            SimTradeImport.Init_C(ApiId);
        }
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on either the caller's token or the five-second limit. Both
        // complete the signal with false, and TrySetResult keeps whichever outcome comes first.
        timeout.CancelAfter(ConnectTimeoutMilliseconds);
        using CancellationTokenRegistration registration = timeout.Token.Register(() => connectSignal.TrySetResult(false));
        // 跳过同步上下文，避免回调线程放行此延续时被阻塞
        if (!await connectSignal.Task.ConfigureAwait(false))
        {
            // Tells the two false outcomes apart. If the caller cancelled, it throws and InitAsync
            // releases the instance; if no connected callback arrived within 5000 ms, it returns
            // -2.
            cancellationToken.ThrowIfCancellationRequested();
            return new ResultInfo(-2, "条件网关连接超时");
        }
        return new ResultInfo(0, "OK");
    }

    /// <summary>
    /// <para>功能描述: 条件单网关登录</para>
    /// <para>参    数: loginArg 条件单网关登录参数，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    public async Task<ResultInfo> LoginGatewayAsync(ConditionGatewayLoginArg loginArg, CancellationToken cancellationToken = default)
    {
        if (loginArg == null)
        {
            return new ResultInfo(-1, "条件单网关登录参数为空");
        }
        // Checked without the lock; once Dispose has run the correlator can no longer be relied on
        // to answer.
        if (_disposed)
        {
            return new ResultInfo(-101, "条件单未初始化或已退出，请重新登录");
        }
        int requestId = _correlator.NextRequestId();
        // Registered before Login_C for the same reason as in LoginAccountAsync.
        Task<ResultInfo<object?>> waitTask = _correlator.RegisterAsync(requestId, isPaged: false, LoginTimeoutMilliseconds, cancellationToken);
        int callResult = SimTradeImport.Login_C(ApiId, requestId,
            loginArg.ClientId ?? string.Empty,
            string.Empty,
            loginArg.Version ?? string.Empty,
            loginArg.PcName ?? string.Empty,
            loginArg.HostName ?? string.Empty);
        if (callResult != 0)
        {
            _correlator.Abandon(requestId);
            return new ResultInfo(-1, "调用条件单登录接口失败");
        }
        ResultInfo<object?> response = await waitTask.ConfigureAwait(false);
        // Only the error code and message matter; any payload of the gateway login response is
        // discarded.
        return response.IsError ? new ResultInfo(response.ErrorNo, response.ErrorMsg) : new ResultInfo(0, "OK");
    }

    /// <summary>
    /// <para> 功能描述: 探测条件网关TCP地址可用性</para>
    /// <para> 参    数: address 条件网关地址，cancellationToken 取消标记</para>
    /// <para> 返    回: Task&lt;bool&gt;</para>
    /// </summary>
    private static async Task<bool> ProbeAsync(string address, CancellationToken cancellationToken)
    {
        // Addresses that do not parse to a literal IP and port count as unreachable, so InitAsync
        // skips them without trying the SDK.
        if (!TryParseEndPoint(address, out IPEndPoint? endPoint))
        {
            return false;
        }
        using Socket socket = new Socket(endPoint!.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(ProbeTimeoutMilliseconds);
        try
        {
            // The socket is disposed right after connecting, so the probe only shows the port
            // accepts TCP; it says nothing about the gateway protocol.
            await socket.ConnectAsync(endPoint, timeout.Token).ConfigureAwait(false);
            return socket.Connected;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// <para> 功能描述: 解析条件网关地址为IP端点，容忍前置 protocol:// 与 IPv6 中括号</para>
    /// <para> 参    数: address 条件网关地址，endPoint IP端点</para>
    /// <para> 返    回: bool</para>
    /// </summary>
    private static bool TryParseEndPoint(string address, out IPEndPoint? endPoint)
    {
        // Only literal IP addresses are accepted, since IPAddress.TryParse does no name
        // resolution.
        endPoint = null;
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }
        string value = address.Trim();
        int schemeIndex = value.IndexOf("://", StringComparison.Ordinal);
        if (schemeIndex >= 0)
        {
            value = value.Substring(schemeIndex + 3);
        }
        int portIndex = value.LastIndexOf(':');
        // Rejects a missing colon (-1), a leading colon (0) and an empty port after a trailing
        // colon.
        if (portIndex <= 0 || portIndex == value.Length - 1)
        {
            return false;
        }
        if (!IPAddress.TryParse(value.Substring(0, portIndex), out IPAddress? ipAddress))
        {
            return false;
        }
        // Invariant culture and the range check admit only ports 1 to 65535; "0" or "70000" fail.
        if (!int.TryParse(value.Substring(portIndex + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port <= 0 || port > 65535)
        {
            return false;
        }
        endPoint = new IPEndPoint(ipAddress, port);
        return true;
    }

    /// <summary>
    /// <para> 功能描述: 脱敏条件网关地址的IP标识，仅保留端口用于日志与错误信息</para>
    /// <para> 参    数: address 条件网关地址</para>
    /// <para> 返    回: string</para>
    /// </summary>
    private static string MaskAddress(string address)
    {
        if (string.IsNullOrEmpty(address))
        {
            return string.Empty;
        }
        int portIndex = address.LastIndexOf(':');
        return portIndex >= 0 ? "***:" + address.Substring(portIndex + 1) : "***";
    }

    /// <summary>
    /// <para> 功能描述: 注册条件单SDK回调</para>
    /// <para> 参    数: 无</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private void RegisterCallbacks()
    {
        // ConnectAsync calls this on every address attempt; the guard skips re-registration, and
        // ReleaseNative clears the flag between attempts.
        if (_callbacksRegistered)
        {
            return;
        }
        _onFrontConnected = OnFrontConnected;
        _onFrontDisconnected = OnFrontDisconnected;
        _onResponse = OnResponse;
        // Slot 4 takes the connected callback, slot 5 the disconnected one and slot 6 responses;
        // ReleaseNative releases the same numbers.
        SimTradeImport.SubRspMethod(ApiId, _onFrontConnected, 4);
        SimTradeImport.SubRspMethod(ApiId, _onFrontDisconnected, 5);
        SimTradeImport.SubRspMethod(ApiId, _onResponse, 6);
        _callbacksRegistered = true;
    }

    /// <summary>
    /// <para> 功能描述: 释放条件网关原生实例</para>
    /// <para> 参    数: 无</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private void ReleaseNative()
    {
        // Idempotent, because every branch is guarded by a flag that it resets. It runs after each
        // failed address, on connect cancellation, and from Dispose.
        lock (_lifecycleLock)
        {
            if (_callbacksRegistered)
            {
                if (_nativeCreated)
                {
                    // 连接与断开回调仅在本组件创建原生实例时注册，也仅在此时清理
                    ConditionNativeMethods.ReleaseCallBack_C(ApiId, 4);
                    ConditionNativeMethods.ReleaseCallBack_C(ApiId, 5);
                }
                // Slot 6 is released in both modes, since attach mode also registers OnResponse.
                ConditionNativeMethods.ReleaseCallBack_C(ApiId, 6);
                _callbacksRegistered = false;
            }
            if (_nativeCreated)
            {
                // Release_C is called only for an instance this client created; an attached
                // session keeps running for its owner.
                SimTradeImport.Release_C(ApiId);
                _nativeCreated = false;
            }
            _onFrontConnected = null;
            _onFrontDisconnected = null;
            _onResponse = null;
            _connectSignal = null;
            // Zeroing the key makes SendAsync reject every later request with -101 until a new
            // init or account login sets it again.
            InvestorKey = 0;
        }
    }

    /// <summary>
    /// <para> 功能描述: 条件单SDK连接成功回调</para>
    /// <para> 参    数: 无</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private void OnFrontConnected()
    {
        // A null or already completed signal makes this a no-op apart from the event, so a
        // connected callback outside ConnectAsync's wait only raises Connected.
        Volatile.Read(ref _connectSignal)?.TrySetResult(true);
        SafeRaise(() => Connected?.Invoke(this), nameof(OnFrontConnected));
    }

    /// <summary>
    /// <para> 功能描述: 条件单SDK连接断开回调</para>
    /// <para> 参    数: reason 连接断开原因，message 连接断开信息</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private void OnFrontDisconnected(int reason, string message)
    {
        // All outstanding waiters fail with the disconnect reason as their error code, so callers
        // are not left waiting for their timeouts.
        _correlator.FailAll(reason, string.IsNullOrEmpty(message) ? "条件单连接已断开" : message);
        // The event keeps the raw message even when it is empty; the fallback text only goes to
        // the failed waiters.
        ConditionDisconnectedInfo info = new ConditionDisconnectedInfo { Reason = reason, Message = message };
        SafeRaise(() => Disconnected?.Invoke(this, info), nameof(OnFrontDisconnected));
    }

    /// <summary>
    /// <para> 功能描述: 条件单SDK响应回调</para>
    /// <para> 参    数: methodType 回调方法类型，code 信息码，message 信息内容，result 业务JSON，requestId 请求号，isLast 是否结束</para>
    /// <para> 返    回: void</para>
    /// </summary>
    internal void OnResponse(int methodType, int code, string message, string result, int requestId, bool isLast)
    {
        try
        {
            // Code 9999 is treated as success with no data for whatever request id it carries,
            // before the generic non-zero error check.
            if (code == 9999)
            {
                _correlator.Complete(requestId, 0, "OK", null);
                return;
            }
            if (code != 0)
            {
                AdapterLogger.Warn($"Condition response error, apiId:{ApiId}, methodType:{methodType}, requestId:{requestId}, code:{code}, message:{message}");
                // Any other non-zero code fails the matching waiter with that code and message.
                _correlator.Complete(requestId, code, message, null);
                return;
            }
            // The raw int is cast without validation; values outside the enum fall to the default
            // branch of DispatchSuccess.
            DispatchSuccess((ConditionRspMethodType)methodType, message, result, requestId, isLast);
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed so none escapes onto the native callback thread. The waiter
            // for this request is then not completed here and ends only by the timeout given to
            // RegisterAsync.
            AdapterLogger.Error($"Condition response dispatch failed, apiId:{ApiId}, methodType:{methodType}: {ex}");
        }
    }

    /// <summary>
    /// <para> 功能描述: 分发成功响应到对应的异步请求或事件</para>
    /// <para> 参    数: methodType 回调方法类型，message 消息内容，result 业务JSON，requestId 请求号，isLast 是否结束</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private void DispatchSuccess(ConditionRspMethodType methodType, string message, string result, int requestId, bool isLast)
    {
        switch (methodType)
        {
            case ConditionRspMethodType.HeartbeatRsp:
                // Completed with no data.
                _correlator.Complete(requestId, 0, "OK", null);
                break;
            case ConditionRspMethodType.AccountLoginRsp:
                ResultInfo<ConditionAccountLoginResult> login = ConditionNativeMapper.ParseAccountLogin(result);
                // Runs before Complete so the key is in place when LoginAccountAsync resumes; a
                // parse error still reaches the waiter through login.ErrorNo.
                RefreshInvestorKey(login, requestId);
                _correlator.Complete(requestId, login.ErrorNo, login.ErrorMsg, login.Data);
                break;
            case ConditionRspMethodType.ClientAccountKilled:
                (string investorId, string killMessage) = ConditionNativeMapper.ParseAccountKilled(result);
                AdapterLogger.Error($"Condition account killed, apiId:{ApiId}, investorId:{investorId}, message:{killMessage}");
                // Only logged and announced; pending requests are left untouched.
                SafeRaise(() => AccountKilled?.Invoke(this), "ClientAccountKilled");
                break;
            case ConditionRspMethodType.CreateRsp:
            case ConditionRspMethodType.ModifyRsp:
            case ConditionRspMethodType.PauseRsp:
            case ConditionRspMethodType.ActivateRsp:
            case ConditionRspMethodType.CancelRsp:
            case ConditionRspMethodType.DeleteRsp:
                // These responses all carry a single order object, parsed into a snapshot as the
                // waiter's data.
                _correlator.Complete(requestId, 0, "OK", ConditionNativeMapper.ParseSnapshot(AdapterJson.ParseObject(result)));
                break;
            case ConditionRspMethodType.QueryRsp:
            case ConditionRspMethodType.MultiQueryRsp:
            case ConditionRspMethodType.ComplexQueryRsp:
                bool isComplex = methodType == ConditionRspMethodType.ComplexQueryRsp;
                // Each page's snapshots are appended to the waiter, and the waiter is completed
                // only on the page marked last. SendQueryAsync then reads the accumulated items as
                // a List<object?>.
                foreach (ConditionOrderSnapshot snapshot in ConditionNativeMapper.ParseSnapshotPage(result, isComplex))
                {
                    _correlator.AppendPage(requestId, snapshot);
                }
                if (isLast)
                {
                    _correlator.Complete(requestId, 0, "OK", null);
                }
                break;
            case ConditionRspMethodType.SetAutoCancelRsp:
            case ConditionRspMethodType.QueryAutoCancelRsp:
                // ParseAutoCancel supplies the value that SendAutoCancelAsync expects as a bool.
                _correlator.Complete(requestId, 0, "OK", ConditionNativeMapper.ParseAutoCancel(result));
                break;
            case ConditionRspMethodType.ComplexInsertRsp:
            case ConditionRspMethodType.ComplexModifyRsp:
            case ConditionRspMethodType.ComplexDeleteRsp:
                // ParseComplexOrderNo supplies the string data that SendComplexAsync reads as the
                // order number.
                _correlator.Complete(requestId, 0, "OK", ConditionNativeMapper.ParseComplexOrderNo(result));
                break;
            case ConditionRspMethodType.TriggerNotify:
            case ConditionRspMethodType.StartNotify:
            case ConditionRspMethodType.FinishNotify:
                ConditionOrderSnapshot? changed = ConditionNativeMapper.ParseEventSnapshot(result);
                // Unparseable notifications are dropped without raising the event.
                if (changed != null)
                {
                    SafeRaise(() => ConditionOrderChanged?.Invoke(this, changed), nameof(ConditionOrderChanged));
                }
                break;
            case ConditionRspMethodType.TriggerPriceNtf:
                ConditionTriggerPriceChanged? triggerPrice = ConditionNativeMapper.ParseTriggerPriceChanged(result);
                if (triggerPrice != null)
                {
                    SafeRaise(() => TriggerPriceChanged?.Invoke(this, triggerPrice), nameof(TriggerPriceChanged));
                }
                break;
            default:
                // Unhandled types are only logged; a request waiting on such a response completes
                // only by its timeout.
                AdapterLogger.Info($"Condition response not handled yet, apiId:{ApiId}, methodType:{(int)methodType}");
                break;
        }
    }

    /// <summary>
    /// <para>功能描述: 发送返回条件单快照的请求并异步等待响应</para>
    /// <para>参    数: nativeCall 调用原生接口的委托，rejectMessage 调用被拒绝的信息，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;ConditionOrderSnapshot&gt;&gt;</para>
    /// </summary>
    private Task<ResultInfo<ConditionOrderSnapshot?>> SendSnapshotAsync(Func<int, int> nativeCall, string rejectMessage, CancellationToken cancellationToken)
    {
        // Data that is not a ConditionOrderSnapshot, including null on errors, becomes a null
        // snapshot with the same error code.
        return SendAsync(nativeCall, rejectMessage, isPaged: false, cancellationToken,
            response => new ResultInfo<ConditionOrderSnapshot?>(response.ErrorNo, response.ErrorMsg, response.Data as ConditionOrderSnapshot));
    }

    /// <summary>
    /// <para>功能描述: 发送返回条件单标识的请求并异步等待响应</para>
    /// <para>参    数: nativeCall 调用原生接口的委托，rejectMessage 调用被拒绝的信息，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;string&gt;&gt;</para>
    /// </summary>
    private Task<ResultInfo<string>> SendComplexAsync(Func<int, int> nativeCall, string rejectMessage, CancellationToken cancellationToken)
    {
        // Missing or non-string data becomes an empty string, never null.
        return SendAsync(nativeCall, rejectMessage, isPaged: false, cancellationToken,
            response => new ResultInfo<string>(response.ErrorNo, response.ErrorMsg, response.Data as string ?? string.Empty));
    }

    /// <summary>
    /// <para>功能描述: 发送无返回数据的命令请求并异步等待响应</para>
    /// <para>参    数: nativeCall 调用原生接口的委托，rejectMessage 调用被拒绝的信息，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&gt;</para>
    /// </summary>
    private Task<ResultInfo> SendCommandAsync(Func<int, int> nativeCall, string rejectMessage, CancellationToken cancellationToken)
    {
        return SendAsync(nativeCall, rejectMessage, isPaged: false, cancellationToken,
            response => new ResultInfo(response.ErrorNo, response.ErrorMsg));
    }

    /// <summary>
    /// <para>功能描述: 发送自动撤销标识请求并异步等待响应</para>
    /// <para>参    数: nativeCall 调用原生接口的委托，rejectMessage 调用被拒绝的信息，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;bool&gt;&gt;</para>
    /// </summary>
    private Task<ResultInfo<bool>> SendAutoCancelAsync(Func<int, int> nativeCall, string rejectMessage, CancellationToken cancellationToken)
    {
        // Yields true only when the data is the boolean true; errors and non-bool data give false.
        return SendAsync(nativeCall, rejectMessage, isPaged: false, cancellationToken,
            response => new ResultInfo<bool>(response.ErrorNo, response.ErrorMsg, response.Data is bool autoCancel && autoCancel));
    }

    /// <summary>
    /// <para>功能描述: 发送返回条件单集合的请求并异步等待响应</para>
    /// <para>参    数: nativeCall 调用原生接口的委托，rejectMessage 调用被拒绝的信息，cancellationToken 取消标记</para>
    /// <para>返    回: Task&lt;ResultInfo&lt;List&lt;ConditionOrderSnapshot&gt;&gt;&gt;</para>
    /// </summary>
    private Task<ResultInfo<List<ConditionOrderSnapshot>>> SendQueryAsync(Func<int, int> nativeCall, string rejectMessage, CancellationToken cancellationToken)
    {
        return SendAsync(nativeCall, rejectMessage, isPaged: true, cancellationToken,
            response =>
            {
                // The list is always non-null, even when the response is an error; items that are
                // not snapshots are skipped.
                List<ConditionOrderSnapshot> snapshots = new List<ConditionOrderSnapshot>();
                if (response.Data is List<object?> items)
                {
                    foreach (object? item in items)
                    {
                        if (item is ConditionOrderSnapshot snapshot)
                        {
                            snapshots.Add(snapshot);
                        }
                    }
                }
                return new ResultInfo<List<ConditionOrderSnapshot>>(response.ErrorNo, response.ErrorMsg, snapshots);
            });
    }

    /// <summary>
    /// <para>功能描述: 发送条件单异步请求并等待响应</para>
    /// <para>参    数: nativeCall 调用原生接口的委托，rejectMessage 调用被拒绝的信息，isPaged 响应是否分页，cancellationToken 取消标记，project 响应到各异步方法结果的投影</para>
    /// <para>返    回: Task&lt;TResult&gt;</para>
    /// </summary>
    private async Task<TResult> SendAsync<TResult>(Func<int, int> nativeCall, string rejectMessage, bool isPaged, CancellationToken cancellationToken, Func<ResultInfo<object?>, TResult> project)
        where TResult : ResultInfo
    {
        // Both guards return the same -101 result, shaped by project, without allocating a request
        // id.
        if (_disposed)
        {
            return project(new ResultInfo<object?>(-101, "条件单未初始化或已退出，请重新登录", null));
        }
        if (InvestorKey == 0)
        {
            return project(new ResultInfo<object?>(-101, "条件单未初始化或已退出，请重新登录", null));
        }
        int requestId = _correlator.NextRequestId();
        // Registered before the native call so a fast response is not lost; every request uses the
        // 5000 ms ConnectTimeoutMilliseconds limit.
        Task<ResultInfo<object?>> waitTask = _correlator.RegisterAsync(requestId, isPaged, ConnectTimeoutMilliseconds, cancellationToken);
        int callResult;
        try
        {
            // Native calls can throw as well as return non-zero; both paths abandon the waiter and
            // return -1 with rejectMessage.
            callResult = nativeCall(requestId);
        }
        catch (Exception ex)
        {
            _correlator.Abandon(requestId);
            AdapterLogger.Error($"Condition native call threw, apiId:{ApiId}, requestId:{requestId}: {ex}");
            return project(new ResultInfo<object?>(-1, rejectMessage, null));
        }
        if (callResult != 0)
        {
            _correlator.Abandon(requestId);
            return project(new ResultInfo<object?>(-1, rejectMessage, null));
        }
        // Completes on a success or error response, on disconnect through FailAll, or by the
        // correlator's timeout.
        ResultInfo<object?> response = await waitTask.ConfigureAwait(false);
        return project(response);
    }

    /// <summary>
    /// <para> 功能描述: 响应携带投资者唯一编号时刷新当前编号，否则保持原编号不变</para>
    /// <para> 参    数: login 条件单账户登录结果，requestId 请求号</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private void RefreshInvestorKey(ResultInfo<ConditionAccountLoginResult> login, int requestId)
    {
        ConditionAccountLoginResult? data = login.Data;
        // A missing or zero key leaves the current key unchanged, so such a login response cannot
        // knock out a working session.
        if (login.IsError || data == null || data.InvestorKey == 0)
        {
            AdapterLogger.Warn($"Condition login account response carries no investor key, apiId:{ApiId}, requestId:{requestId}, code:{login.ErrorNo}, message:{login.ErrorMsg}");
            return;
        }
        ulong previousKey = InvestorKey;
        InvestorKey = data.InvestorKey;
        // Only the fact of a change is logged, never the key itself.
        if (previousKey != InvestorKey)
        {
            AdapterLogger.Info($"Condition investor key refreshed, apiId:{ApiId}, requestId:{requestId}");
        }
    }

    /// <summary>
    /// <para> 功能描述: 安全地触发第三方订阅的事件，捕获订阅者的异常而不影响本机的回调线程</para>
    /// <para> 参    数: raise 事件触发器，source 触发来源</para>
    /// <para> 返    回: void</para>
    /// </summary>
    private void SafeRaise(Action raise, string source)
    {
        try
        {
            // With a multicast event, a throwing subscriber stops later subscribers for that
            // raise, because the whole invocation list runs inside this one call.
            raise();
        }
        catch (Exception ex)
        {
            AdapterLogger.Error($"Condition event handler failed, apiId:{ApiId}, source:{source}: {ex}");
        }
    }
}

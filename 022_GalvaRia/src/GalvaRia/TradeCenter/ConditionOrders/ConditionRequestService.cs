/*
 * Routes conditional-order requests for each broker account to a gateway client owned by a
 * per-account session, and forwards that client's pushes to the service's events. InitAsync
 * registers a session under a lock, subscribes its client events, initializes the client, logs the
 * account in when NeedInit is set, and only then marks the session ready. Every later request
 * looks up the session, stamps the session's investor id onto the argument, and calls the client,
 * or returns a -101 result if no session exists or the service is disposed. All requests and
 * pushes can be mirrored to an optional capture sink. After a disconnect followed by a reconnect,
 * a session re-runs the gateway and account logins in the background.
 */
using GalvaRia.ServiceBase.Kc9Routing;
using System.Diagnostics;
using System.Collections.Concurrent;
using App.ConditionalOrder;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.TradeAdapter;
using GalvaRia.TradeAdapter.ConditionOrders;

namespace GalvaRia.TradeCenter.ConditionOrders;

/// <summary>
/// 条件单请求门面实现。
/// </summary>
public sealed class ConditionRequestService : IConditionRequestService, IDisposable
{
    /// <summary>
    /// Builds one gateway client per session, chosen by the session config's ApiId.
    /// </summary>
    private readonly IConditionGatewayClientFactory clientFactory;
    
    /// <summary>
    /// Wires the service to a ConditionGatewayClientFactory instance.
    /// </summary>
    public static ConditionRequestService CreateDefault()
        => new ConditionRequestService(new ConditionGatewayClientFactory());
    /// <summary>
    /// Message paired with code -101 whenever a request finds no session for the account or the
    /// service is disposed.
    /// </summary>
    private const string NotInitedError = "条件单未初始化或已退出，请重新登录";
    /// <summary>
    /// Holds at most one session per account. An entry is added before the client finishes
    /// initializing, so presence here does not mean ready; only IsReady says that.
    /// </summary>
    private readonly ConcurrentDictionary<BrokerAccount, AccountSession> sessions = new ConcurrentDictionary<BrokerAccount, AccountSession>();
    /// <summary>
    /// Serializes the check, create and add of a session so two concurrent InitAsync calls cannot
    /// both build a client for one account.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Set once by Dispose(); read without the lock by InitAsyncCore and the per-session
    /// ExecuteAsync to refuse new work.
    /// </summary>
    private volatile bool disposed;

    /// <summary>
    /// 获取或设置可选的交易陪跑采集器。传 null 关闭。
    /// </summary>
    public ITradeCaptureSink? CaptureSink { get; set; }

    /// <summary>
    /// 初始化 ConditionRequestService 实例。
    /// </summary>
    public ConditionRequestService(IConditionGatewayClientFactory clientFactory)
    {
        this.clientFactory = clientFactory;
    }

    /// <inheritdoc />
    public event Action<BrokerAccount, bool>? Inited;

    /// <inheritdoc />
    public event Action<BrokerAccount, ConditionOrderSnapshot>? ConditionOrderChanged;

    /// <inheritdoc />
    public event Action<BrokerAccount, ConditionTriggerPriceChanged>? TriggerPriceChanged;

    /// <inheritdoc />
    public event Action<BrokerAccount, ConditionDisconnectedInfo>? Disconnected;

    /// <inheritdoc />
    public event Action<BrokerAccount>? AccountKilled;

    /// <inheritdoc />
    public Task<ResultInfo> InitAsync(BrokerAccount account, ConditionRequestInitArg arg, CancellationToken cancellationToken = default)
    {
        // Goes straight to the capture overload because no session exists yet to supply a gateway
        // address. The init argument is replaced by CaptureArg's summary so the license is never
        // serialized.
        return ExecuteAsync(
            BusinessType.InitCondition,
            CaptureArg(arg),
            account,
            CaptureAddress(arg?.Session),
            () => InitAsyncCore(account, arg, cancellationToken));
    }

    /// <summary>
    /// Returns code 0 both when a new session initializes and when one is already registered,
    /// including one another call is still initializing. Negative codes mean bad input, a disposed
    /// service, or a failed init; every failure path removes the new session again.
    /// </summary>
    private async Task<ResultInfo> InitAsyncCore(BrokerAccount? account, ConditionRequestInitArg arg, CancellationToken cancellationToken)
    {
        // Validates all four required parts before any state is touched, so a bad call leaves no
        // session behind.
        if (account == null || arg?.Session == null || arg.GatewayLogin == null || arg.AccountLogin == null)
        {
            return new ResultInfo(-1, "条件单初始化参数不完整");
        }

        if (disposed)
        {
            return new ResultInfo(-101, NotInitedError);
        }

        // Gateway addresses are required only when NeedInit is set; otherwise an empty or null
        // address list is accepted.
        if (arg.Session.NeedInit)
        {
            if (arg.Session.GatewayAddresses == null || arg.Session.GatewayAddresses.Count == 0)
            {
                return new ResultInfo(-1, "条件单地址为空");
            }
        }

        // Fast path without the lock; the same check is repeated inside the lock below because
        // another call may register the account in between.
        if (sessions.ContainsKey(account))
        {
            return new ResultInfo(0, "OK");
        }

        // License 优先取登录包携带值，未携带则回退本地授权材料；
        // 授权材料缺失则跳过条件单会话创建而不中断普通交易会话。
        if (string.IsNullOrEmpty(arg.Session.License))
        {
            // The fallback value is written back into arg.Session.License, so the caller's session
            // config is changed and the client receives it in InitAsync.
            string? license = Kc9Router.GetTradeLoginMaterial(Kc9TradeLoginMaterialKind.ConditionSdkLicense);
            if (string.IsNullOrEmpty(license))
            {
                LogHelper.Trade.LogInfo("条件单授权材料缺失，跳过条件链路初始化；普通交易不受影响");
                // Returns success without registering a session, so later requests for this
                // account get the -101 not-initialized result.
                return new ResultInfo(0, "OK");
            }

            arg.Session.License = license!;
        }

        AccountSession session;
        lock (sync)
        {
            if (sessions.ContainsKey(account))
            {
                return new ResultInfo(0, "OK");
            }

            // The client is created inside the lock, so at most one client is built per winning
            // registration.
            IConditionGatewayClient client = clientFactory.Create(arg.Session.ApiId);
            session = new AccountSession(account, client, arg.AccountLogin, arg.GatewayLogin, CaptureAddress(arg.Session), arg.Session.NeedInit);
            // If the add still fails, the just-built client is disposed here, because only a
            // registered session has its client released later.
            if (!sessions.TryAdd(account, session))
            {
                client.Dispose();
                return new ResultInfo(0, "OK");
            }
        }

        // Events are bound before InitAsync so pushes and Connected callbacks raised during
        // initialization already reach the session.
        BindEvents(session);
        try
        {
            // A null result is treated as a failure, the same as an error result, and reported
            // with a generic message.
            ResultInfo? initResult = await session.Client.InitAsync(arg.Session, arg.GatewayLogin, cancellationToken).ConfigureAwait(false);
            if (initResult == null || initResult.IsError)
            {
                ReleaseSession(account, session);
                RaiseInited(account, false);
                return initResult ?? new ResultInfo(-1, "条件单初始化失败");
            }

            if (arg.Session.NeedInit)
            {
                // Account login runs only for NeedInit sessions; those are also the only sessions
                // that later re-login after a reconnect.
                ResultInfo<ConditionAccountLoginResult>? accountLoginResult = await session.Client.LoginAccountAsync(arg.AccountLogin, cancellationToken).ConfigureAwait(false);
                if (accountLoginResult == null || accountLoginResult.IsError)
                {
                    ReleaseSession(account, session);
                    RaiseInited(account, false);
                    return new ResultInfo(accountLoginResult?.ErrorNo ?? -1, accountLoginResult?.ErrorMsg ?? "条件单账户登录失败");
                }
            }

            // Only here does the session become visible to GetInitedAccounts. Requests routed
            // earlier already reach the client, since routing checks registration, not readiness.
            session.MarkReady();
            RaiseInited(account, true);
            return new ResultInfo(0, "OK");
        }
        catch (Exception ex)
        {
            // Exceptions are logged and turned into a -1 result, so a failed init never throws to
            // the caller; Inited(false) is raised on every failure path.
            ReleaseSession(account, session);
            RaiseInited(account, false);
            APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.InitAsync", "");
            return new ResultInfo(-1, "条件单初始化异常");
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<BrokerAccount> GetInitedAccounts()
        => sessions.Values.Where(s => s.IsReady).Select(s => s.Account).ToArray();

    /// <inheritdoc />
    public Task<ResultInfo<ConditionOrderSnapshot>> InsertAsync(BrokerAccount account, ConditionInsertArg arg, CancellationToken cancellationToken = default)
    {
        // A null argument returns at once, before any capture record is started, and never reaches
        // the client.
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<ConditionOrderSnapshot>(-1, "创建条件单参数为空", null));
        }

        return ExecuteAsync(account, BusinessType.Create, arg, s =>
        {
            // Overwrites any caller-supplied InvestorId with the session's value, taken from the
            // account login argument at init.
            arg.InvestorId = s.InvestorId;
            return s.Client.InsertAsync(arg, cancellationToken);
        }, () => new ResultInfo<ConditionOrderSnapshot>(-101, NotInitedError, null));
    }

    /// <inheritdoc />
    public Task<ResultInfo<ConditionOrderSnapshot>> ModifyAsync(BrokerAccount account, ConditionModifyArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<ConditionOrderSnapshot>(-1, "修改条件单参数为空", null));
        }

        return ExecuteAsync(account, BusinessType.Modify, arg, s =>
        {
            arg.InvestorId = s.InvestorId;
            return s.Client.ModifyAsync(arg, cancellationToken);
        }, () => new ResultInfo<ConditionOrderSnapshot>(-101, NotInitedError, null));
    }

    /// <inheritdoc />
    public Task<ResultInfo<List<ConditionOrderSnapshot>>> QueryAsync(BrokerAccount account, string? orderNo, CancellationToken cancellationToken = default)
    {
        // orderNo may be null and is passed through unchanged; the anonymous object only shapes
        // the captured argument text.
        return ExecuteAsync(account, BusinessType.Query, new { OrderNo = orderNo }, s => s.Client.QueryAsync(s.InvestorId, orderNo, cancellationToken),
            () => new ResultInfo<List<ConditionOrderSnapshot>>(-101, NotInitedError, null));
    }

    /// <inheritdoc />
    public Task<ResultInfo<List<ConditionOrderSnapshot>>> MultiQueryAsync(BrokerAccount account, ConditionMultiQueryArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<List<ConditionOrderSnapshot>>(-1, "批量查询条件单参数为空", null));
        }

        return ExecuteAsync(account, BusinessType.MultiQuery, arg, s =>
        {
            arg.InvestorId = s.InvestorId;
            return s.Client.MultiQueryAsync(arg, cancellationToken);
        }, () => new ResultInfo<List<ConditionOrderSnapshot>>(-101, NotInitedError, null));
    }

    /// <inheritdoc />
    public Task<ResultInfo> PauseAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
        => ExecuteAsync(account, BusinessType.Pause, new { OrderNo = orderNo }, s => s.Client.PauseAsync(s.InvestorId, orderNo, cancellationToken),
            () => new ResultInfo(-101, NotInitedError));

    /// <inheritdoc />
    public Task<ResultInfo> StartAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
        => ExecuteAsync(account, BusinessType.Start, new { OrderNo = orderNo }, s => s.Client.ActivateAsync(s.InvestorId, orderNo, cancellationToken),
            () => new ResultInfo(-101, NotInitedError));

    /// <inheritdoc />
    public Task<ResultInfo> CancelAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
        => ExecuteAsync(account, BusinessType.Cancel, new { OrderNo = orderNo }, s => s.Client.CancelAsync(s.InvestorId, orderNo, cancellationToken),
            () => new ResultInfo(-101, NotInitedError));

    /// <inheritdoc />
    public Task<ResultInfo> DeleteAsync(BrokerAccount account, string orderNo, CancellationToken cancellationToken = default)
        => ExecuteAsync(account, BusinessType.Delete, new { OrderNo = orderNo }, s => s.Client.DeleteAsync(s.InvestorId, orderNo, cancellationToken),
            () => new ResultInfo(-101, NotInitedError));

    /// <inheritdoc />
    public Task<ResultInfo<bool>> SetAutoCancelAsync(BrokerAccount account, bool autoCancel, CancellationToken cancellationToken = default)
    {
        // Unlike the order calls, no investor id is sent; the client call takes only the flag.
        return ExecuteAsync(account, BusinessType.SetConditionAutoCancel, new { AutoCancel = autoCancel }, s => s.Client.SetAutoCancelAsync(autoCancel, cancellationToken),
            () => new ResultInfo<bool>(-101, NotInitedError, false));
    }

    /// <inheritdoc />
    public Task<ResultInfo<bool>> QueryAutoCancelAsync(BrokerAccount account, CancellationToken cancellationToken = default)
        => ExecuteAsync(account, BusinessType.QueryConditionAutoCancel, null, s => s.Client.QueryAutoCancelAsync(cancellationToken),
            () => new ResultInfo<bool>(-101, NotInitedError, false));

    /// <inheritdoc />
    public Task<ResultInfo<string>> ComplexInsertAsync(BrokerAccount account, string conditionItemListJson, CancellationToken cancellationToken = default)
        => ExecuteAsync(account, BusinessType.CreateNest, conditionItemListJson, s => s.Client.ComplexInsertAsync(conditionItemListJson, cancellationToken),
            () => new ResultInfo<string>(-101, NotInitedError, null));

    /// <inheritdoc />
    public Task<ResultInfo<string>> ComplexInsertAsync(BrokerAccount account, ConditionNestInsertArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<string>(-1, "嵌套条件单参数为空", null));
        }

        // Stamps the session investor id on the nest argument and on every item, so the items
        // cannot keep a different account's id.
        return ExecuteAsync(account, BusinessType.CreateNest, arg, s =>
        {
            arg.InvestorId = s.InvestorId;
            foreach (ConditionInsertArg item in arg.Items)
            {
                item.InvestorId = s.InvestorId;
            }

            return s.Client.ComplexInsertAsync(arg, cancellationToken);
        }, () => new ResultInfo<string>(-101, NotInitedError, null));
    }

    /// <inheritdoc />
    public Task<ResultInfo<string>> ComplexModifyAsync(BrokerAccount account, string conditionItemListJson, CancellationToken cancellationToken = default)
        => ExecuteAsync(account, BusinessType.ModifyNest, conditionItemListJson, s => s.Client.ComplexModifyAsync(conditionItemListJson, cancellationToken),
            () => new ResultInfo<string>(-101, NotInitedError, null));

    /// <inheritdoc />
    public Task<ResultInfo<string>> ComplexModifyAsync(BrokerAccount account, ConditionNestModifyArg arg, CancellationToken cancellationToken = default)
    {
        // An empty Items list is rejected as well as null, before the session lookup.
        if (arg == null || arg.Items.Count == 0)
        {
            return Task.FromResult(new ResultInfo<string>(-1, "嵌套条件单条目为空", null));
        }

        return ExecuteAsync(account, BusinessType.ModifyNest, arg, s =>
        {
            // The typed argument is not sent as is; it is serialized to JSON together with the
            // client's InvestorKey and the session investor id, and the string overload of the
            // client call is used.
            string itemListJson = ConditionNestSerializer.SerializeNestModify(arg, s.Client.InvestorKey, s.InvestorId);
            return s.Client.ComplexModifyAsync(itemListJson, cancellationToken);
        }, () => new ResultInfo<string>(-101, NotInitedError, null));
    }

    /// <inheritdoc />
    public Task<ResultInfo<List<ConditionOrderSnapshot>>> ComplexQueryAsync(BrokerAccount account, ComplexConditionQueryArg arg, CancellationToken cancellationToken = default)
    {
        if (arg == null)
        {
            return Task.FromResult(new ResultInfo<List<ConditionOrderSnapshot>>(-1, "查询嵌套条件单参数为空", null));
        }

        return ExecuteAsync(account, BusinessType.QueryNest, arg, s =>
        {
            arg.InvestorId = s.InvestorId;
            return s.Client.ComplexQueryAsync(arg, cancellationToken);
        }, () => new ResultInfo<List<ConditionOrderSnapshot>>(-101, NotInitedError, null));
    }

    /// <inheritdoc />
    public void Dispose(BrokerAccount account)
    {
        // TryRemove unregisters first, so a second call for the same account, or an account never
        // initialized, simply returns.
        if (account == null || !sessions.TryRemove(account, out AccountSession? session))
        {
            return;
        }

        // keepRegistered is true because the entry was already removed above; removing again by
        // key and value would do nothing.
        ReleaseSession(account, session, true);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first call does any work; the flag is set before the loop so in-flight and new
        // requests start returning -101.
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Iterates a copied key array, since Dispose(account) removes entries from the dictionary
        // while looping.
        foreach (BrokerAccount account in sessions.Keys.ToArray())
        {
            Dispose(account);
        }
    }

    /// <summary>
    /// Resolves the session once at call time and hands either the real call or the not-initialized
    /// result to the capture overload, so both paths are captured the same way.
    /// </summary>
    private Task<TResult> ExecuteAsync<TResult>(BrokerAccount? account, BusinessType businessType, object? argument, Func<AccountSession, Task<TResult>> func, Func<TResult> notInitedResult)
        where TResult : ResultInfo
    {
        AccountSession? session = null;
        // session is assigned through the out argument and captured by the lambda; when the lookup
        // fails it stays null and the gateway address passed below becomes null.
        Func<Task<TResult>> call = account != null && !disposed && sessions.TryGetValue(account, out session)
            ? () => func(session!)
            : () => Task.FromResult(notInitedResult());
        return ExecuteAsync(
            businessType,
            argument,
            account,
            session?.GatewayAddress,
            call);
    }

    /// <summary>
    /// 执行条件单请求并采集一次完整交易陪跑记录。
    /// </summary>
    /// <typeparam name="TResult">条件单结果类型。</typeparam>
    /// <param name="businessType">交易业务类型。</param>
    /// <param name="argument">请求参数。</param>
    /// <param name="account">经纪商账户。</param>
    /// <param name="gatewayAddress">网关地址。</param>
    /// <param name="func">实际执行逻辑。</param>
    /// <returns>请求结果。</returns>
    private async Task<TResult> ExecuteAsync<TResult>(BusinessType businessType, object? argument, BrokerAccount? account, string? gatewayAddress, Func<Task<TResult>> func)
    {
        // The sink is read once so a concurrent change to CaptureSink cannot split one request
        // between two sinks or between capture and no capture.
        ITradeCaptureSink? captureSink = CaptureSink;
        if (captureSink == null)
        {
            return await func().ConfigureAwait(false);
        }

        // Elapsed time starts before the request is started, so the recorded duration covers the
        // whole call, including any synchronous part of func.
        Stopwatch stopwatch = Stopwatch.StartNew();
        long captureId = -1;
        TResult result;
        try
        {
            // The request task is started before the capture record begins; if func throws
            // synchronously, captureId is still -1 and the catch below opens the record.
            Task<TResult> task = func();
            captureId = BeginCapture(captureSink, businessType, argument, account, gatewayAddress);
            result = await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Ensures a record exists even for synchronous failures, so the failure is still ended
            // with its message; the exception is then rethrown unchanged.
            if (captureId < 0)
            {
                captureId = BeginCapture(captureSink, businessType, argument, account, gatewayAddress);
            }

            EndCapture(captureSink, captureId, false, ex.Message, string.Empty, stopwatch);
            throw;
        }

        (bool success, string errorMessage) = ObjectDumper.GetResultStatus(result);
        EndCapture(captureSink, captureId, success, errorMessage, ObjectDumper.SerializeForLog(result), stopwatch);
        return result;
    }

    /// <summary>
    /// 启动交易陪跑记录，记录字符串转换失败时直接忽略采集。
    /// </summary>
    /// <param name="captureSink">采集接收器。</param>
    /// <param name="businessType">交易业务类型。</param>
    /// <param name="argument">请求参数。</param>
    /// <param name="account">经纪商账户。</param>
    /// <param name="gatewayAddress">网关地址。</param>
    /// <returns>采集 Id。</returns>
    private static long BeginCapture(ITradeCaptureSink captureSink, BusinessType businessType, object? argument, BrokerAccount? account, string? gatewayAddress)
    {
        try
        {
            // A string argument, such as the complex-order JSON, is recorded verbatim; other
            // objects are serialized and null becomes an empty string.
            string argumentText = argument == null ? string.Empty : argument is string text ? text : ObjectDumper.SerializeForLog(argument);
            return captureSink.BeginRequest(
                ObjectDumper.GetBusinessTypeName(businessType),
                argumentText,
                account?.AccountID ?? string.Empty,
                CompanyCollection.GetBrokerAccountName(account),
                gatewayAddress ?? string.Empty);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.BeginCapture", "");
            // -1 is the sentinel EndCapture checks, so a failed begin silently disables the end
            // step for this request.
            return -1;
        }
    }

    /// <summary>
    /// 完成交易陪跑记录。
    /// </summary>
    private static void EndCapture(ITradeCaptureSink captureSink, long captureId, bool success, string? errorMessage, string responseJson, Stopwatch stopwatch)
    {
        // Skips requests whose capture never started, so the sink never receives an end without a
        // begin.
        if (captureId < 0)
        {
            return;
        }

        try
        {
            // Sink failures are logged and swallowed so capture problems never change the request
            // result.
            captureSink.EndRequest(captureId, success, errorMessage, responseJson, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.EndCapture", "");
        }
    }

    /// <summary>
    /// 将参数转成可序列化匿名对象，避免直接序列化含 License 的 SDK 请求对象。
    /// </summary>
    /// <param name="arg">初始化参数。</param>
    /// <returns>采集参数。</returns>
    private static object? CaptureArg(ConditionRequestInitArg? arg)
    {
        // A null argument yields a null summary, which BeginCapture records as an empty string.
        if (arg == null)
        {
            return null;
        }

        // Replaces the license with HasLicense; every member is null-propagated so a partly filled
        // argument still serializes.
        return new
        {
            arg.Session?.ApiId,
            arg.Session?.NeedInit,
            GatewayAddresses = arg.Session?.GatewayAddresses,
            HasLicense = !string.IsNullOrEmpty(arg.Session?.License),
            arg.AccountLogin?.InvestorId,
            arg.AccountLogin?.QsId,
            arg.AccountLogin?.WtId,
            arg.AccountLogin?.InterfaceType
        };
    }

    /// <summary>
    /// 解析会话网关地址。
    /// </summary>
    /// <param name="session">会话配置。</param>
    /// <returns>首个网关地址。</returns>
    private static string CaptureAddress(ConditionGatewaySessionCfg? session)
        => session?.GatewayAddresses?.FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? string.Empty;

    /// <summary>
    /// Subscribes the five client events to the session's handlers and attaches the owner last, so
    /// Raise drops callbacks until the owner is set.
    /// </summary>
    private void BindEvents(AccountSession session)
    {
        session.Client.ConditionOrderChanged += session.OnOrderChanged;
        session.Client.TriggerPriceChanged += session.OnTriggerPriceChanged;
        session.Client.Connected += session.OnConnected;
        session.Client.Disconnected += session.OnDisconnected;
        session.Client.AccountKilled += session.OnAccountKilled;
        session.AttachService(this);
    }

    /// <summary>
    /// Undoes BindEvents in reverse: unsubscribes, detaches the owner so late callbacks are
    /// ignored, then disposes the client.
    /// </summary>
    private void ReleaseSession(BrokerAccount account, AccountSession session, bool keepRegistered = false)
    {
        try
        {
            session.Client.ConditionOrderChanged -= session.OnOrderChanged;
            session.Client.TriggerPriceChanged -= session.OnTriggerPriceChanged;
            session.Client.Connected -= session.OnConnected;
            session.Client.Disconnected -= session.OnDisconnected;
            session.Client.AccountKilled -= session.OnAccountKilled;
            session.DetachService();
            session.Client.Dispose();
        }
        catch (Exception ex)
        {
            // Release failures are logged instead of thrown, so init failure paths and Dispose can
            // continue.
            APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.ReleaseSession", "");
        }
        finally
        {
            // Removes the entry only if it still maps to this exact session object, so a newer
            // session registered for the same account is left in place.
            if (!keepRegistered)
            {
                // AccountSession does not override equality, so the value match here is by
                // reference.
                sessions.TryRemove(new KeyValuePair<BrokerAccount, AccountSession>(account, session));
            }
        }
    }

    /// <summary>
    /// Exceptions from Inited subscribers are logged and swallowed, so they cannot turn a finished
    /// init into a thrown error.
    /// </summary>
    private void RaiseInited(BrokerAccount account, bool success)
    {
        try
        {
            Inited?.Invoke(account, success);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.RaiseInited", "");
        }
    }

    /// <summary>
    /// 连接恢复后在后台重新登录网关与账户一次，不阻塞事件线程。
    /// </summary>
    private async void RelaunchAfterReconnect(AccountSession session)
    {
        // Returns at once if another relogin for this session is still running; the flag is
        // cleared in finally whatever the outcome.
        if (!session.TryEnter())
        {
            return;
        }

        try
        {
            // CancellationToken.None is used because no caller token exists on this background
            // path.
            ResultInfo? gatewayResult = await session.Client.LoginGatewayAsync(session.GatewayLoginArg, CancellationToken.None).ConfigureAwait(false);
            // Stops without logging or raising if the session was disposed or replaced while
            // awaiting, so a stale session cannot report for the account.
            if (!IsCurrent(session))
            {
                return;
            }

            if (gatewayResult == null || gatewayResult.IsError)
            {
                LogReconnectFailure(session, "网关重登", gatewayResult?.ErrorMsg);
                return;
            }

            // Account login runs only after the gateway relogin succeeds; either failure ends the
            // attempt, and no retry happens until the next disconnect and reconnect.
            ResultInfo<ConditionAccountLoginResult>? accountResult = await session.Client.LoginAccountAsync(session.LoginArg, CancellationToken.None).ConfigureAwait(false);
            if (!IsCurrent(session))
            {
                return;
            }

            if (accountResult == null || accountResult.IsError)
            {
                LogReconnectFailure(session, "账户重登", accountResult?.ErrorMsg);
                return;
            }

            LogHelper.Trade.LogInfo("[ConditionRequestService] 断线重连后条件单账户重登成功");
            // 重登成功后通知账户刷新。
            RaiseInited(session.Account, true);
        }
        catch (Exception ex)
        {
            // Being async void, any escaping exception would not reach a caller, so all exceptions
            // are caught and logged here.
            APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.ReloginAfterReconnect", "");
        }
        finally
        {
            session.Release();
        }
    }

    /// <summary>
    /// Writes the error log and, when an IUserTradeLogService is registered, publishes a prompt
    /// tied to the session's account.
    /// </summary>
    private static void LogReconnectFailure(AccountSession session, string step, string? errorMsg)
    {
        LogHelper.Trade.LogError($"[ConditionRequestService] 断线重连后条件单{step}失败：{errorMsg ?? "未知原因"}");
        // 向交易日志发一次提示，引导用户重新登录交易以恢复条件单。
        ServiceLocator.TryGetService<IUserTradeLogService>()?.Publish(
            "断线重连后条件单初始化失败，需要重新登录交易才能正常使用条件单",
            session.Account);
    }

    /// <summary>
    /// 判断会话是否仍为当前账户的活动会话（账户未 Dispose 且对象未被替换）。
    /// </summary>
    private bool IsCurrent(AccountSession session)
    {
        // Compares by reference so a new session for the same account does not count as current
        // for an old one.
        return sessions.TryGetValue(session.Account, out AccountSession? current) && ReferenceEquals(current, session);
    }

    /// <summary>
    /// Per-account state: the client, the login arguments kept for reconnect relogin, and two
    /// interlocked flags, plus handlers that turn client callbacks into the owner's events.
    /// </summary>
    private sealed class AccountSession
    {
        /// <summary>
        /// Null before AttachService and after DetachService; while null, Raise drops events and
        /// RecordPush records nothing.
        /// </summary>
        private ConditionRequestService? owner;
        /// <summary>
        /// 1 from a disconnect until the next Connected consumes it; 0 otherwise, so the Connected
        /// seen during initial init triggers no relogin.
        /// </summary>
        private int NeedsLoginState;
        /// <summary>
        /// 1 while a relogin is running; changed only through TryEnter and Release.
        /// </summary>
        private int Relaunching;
        private readonly BrokerAccount account;
        private readonly IConditionGatewayClient client;
        private readonly ConditionAccountLoginArg loginArg;
        private readonly ConditionGatewayLoginArg gatewayLoginArg;
        private readonly bool needsAccountLogin;
        private readonly string gatewayAddress;
        private bool isReady;
        private readonly string investorId;

        public AccountSession(BrokerAccount account, IConditionGatewayClient client, ConditionAccountLoginArg loginArg, ConditionGatewayLoginArg gatewayLoginArg, string gatewayAddress, bool needsAccountLogin)
        {
            this.account = account;
            this.client = client;
            this.loginArg = loginArg;
            this.gatewayLoginArg = gatewayLoginArg;
            this.needsAccountLogin = needsAccountLogin;
            this.gatewayAddress = gatewayAddress ?? string.Empty;
            // A missing investor id becomes an empty string, and that empty string is stamped onto
            // later request arguments.
            investorId = loginArg.InvestorId ?? string.Empty;
        }

        public BrokerAccount Account => account;

        public IConditionGatewayClient Client => client;

        public ConditionAccountLoginArg LoginArg => loginArg;

        public ConditionGatewayLoginArg GatewayLoginArg => gatewayLoginArg;

        public bool NeedsAccountLogin => needsAccountLogin;

        public string GatewayAddress => gatewayAddress;

        public bool IsReady => isReady;

        public void MarkReady()
        {
            isReady = true;
        }

        public string InvestorId => investorId;

        /// <summary>
        /// 仅首个进入的回调获得重新登录权限，避免闪断期间并发回调重复登录。
        /// </summary>
        public bool TryEnter()
        {
            // Exchange returns the previous value: 0 means this caller set the flag and may run; 1
            // means a relogin is already running.
            return Interlocked.Exchange(ref Relaunching, 1) == 0;
        }

        public void Release()
        {
            Interlocked.Exchange(ref Relaunching, 0);
        }

        public void AttachService(ConditionRequestService owner)
        {
            this.owner = owner;
        }

        public void DetachService()
        {
            owner = null;
        }

        public void OnOrderChanged(IConditionGatewayClient sender, ConditionOrderSnapshot snapshot)
        {
            // The push is recorded before the event is raised, so capture order follows arrival
            // order even if a handler throws.
            RecordPush(BusinessType.CondiOrderChanged, snapshot);
            Raise(o => o.ConditionOrderChanged?.Invoke(account, snapshot));
        }

        public void OnTriggerPriceChanged(IConditionGatewayClient sender, ConditionTriggerPriceChanged change)
        {
            RecordPush(BusinessType.TriggerPriceChanged, change);
            Raise(o => o.TriggerPriceChanged?.Invoke(account, change));
        }

        public void OnConnected(IConditionGatewayClient sender)
        {
            // Exchange both reads and clears the flag. For example, a disconnect sets it to 1, the
            // first Connected gets 1 and goes on, and a second Connected gets 0 and returns.
            if (Interlocked.Exchange(ref NeedsLoginState, 0) == 0)
            {
                return;
            }

            // The flag is still cleared for sessions without account login, so they never re-login
            // after a reconnect.
            if (!needsAccountLogin)
            {
                return;
            }

            // Goes through Raise so a detached session, whose owner is null, never starts a
            // relogin.
            Raise(o => o.RelaunchAfterReconnect(this));
        }

        public void OnDisconnected(IConditionGatewayClient sender, ConditionDisconnectedInfo info)
        {
            RecordPush(BusinessType.ConditionDisconnected, info);
            // The flag is set before subscribers run, so a Connected that follows still sees the
            // pending relogin.
            Interlocked.Exchange(ref NeedsLoginState, 1);
            // 5004 认证错误表示会话登录态已失效，等重连恢复不了条件单，
            // 向交易日志发一次提示；其余原因属临时断线，等重连。
            if (info != null && info.Reason == 5004)
            {
                LogHelper.Trade.LogError("条件单认证错误，需要重新登录交易才能正常使用条件单");
                ServiceLocator.TryGetService<IUserTradeLogService>()?.Publish(
                    "条件单认证错误，需要重新登录交易才能正常使用条件单",
                    Account);
            }

            // Subscribers are notified for every disconnect reason, including the authentication
            // case logged above.
            Raise(o => o.Disconnected?.Invoke(account, info));
        }

        public void OnAccountKilled(IConditionGatewayClient sender)
        {
            // Nothing comes with this push, so the record's argument text is empty.
            RecordPush(BusinessType.ConditionAccountKilled, null);
            Raise(owner => owner.AccountKilled?.Invoke(Account));
        }

        private void RecordPush(BusinessType businessType, object? arg)
        {
            // The owner is read once into a local so a concurrent DetachService cannot null it
            // between the check and the use.
            ConditionRequestService? currentOwner = owner;
            ITradeCaptureSink? sink = currentOwner?.CaptureSink;
            if (sink == null)
            {
                return;
            }

            try
            {
                // Sink failures are logged and swallowed, so a capture problem never stops the
                // event from being raised afterwards.
                sink.RecordPush(
                    ObjectDumper.GetBusinessTypeName(businessType),
                    arg == null ? string.Empty : ObjectDumper.SerializeForLog(arg),
                    Account?.AccountID ?? string.Empty,
                    CompanyCollection.GetBrokerAccountName(Account),
                    GatewayAddress);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.RecordPush", "");
            }
        }

        private void Raise(Action<ConditionRequestService> action)
        {
            // Same single read of the owner as RecordPush; subscriber exceptions are logged so one
            // faulty handler does not break the client's callback thread.
            ConditionRequestService? currentOwner = owner;
            if (currentOwner == null)
            {
                return;
            }

            try
            {
                action(currentOwner);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "ConditionRequestService.RaiseEvent", "");
            }
        }
    }
}

/*
 * Checks ConditionRequestService when an account logs out during a slow first init and then logs
 * in again: the first client's late failure must not remove the session from the second login or
 * dispose its client. A fake factory hands out fake clients in order, and only their init result
 * and disposal matter here.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.ConditionOrders;
using GalvaRia.TradeCenter.ConditionOrders;
using Xunit;

namespace GalvaRia.Tests.TradeCenter;

public class ConditionRequestServiceTests
{
    [Fact]
    public async Task AFailedOldInitDoesNotRemoveTheNewerSessionOfTheAccount()
    {
        // Leaves the first init pending until the test sets its result.
        var slowInit = new TaskCompletionSource<ResultInfo>();
        var oldClient = new FakeClient(slowInit.Task);
        // The second client's init succeeds at once with code 0.
        var newClient = new FakeClient(Task.FromResult(new ResultInfo(0, "OK")));
        // Create hands out clients in queue order, old then new; a third Create would throw, since
        // Dequeue on an empty queue throws.
        var clients = new Queue<FakeClient>(new[] { oldClient, newClient });
        var service = new ConditionRequestService(new FakeFactory(clients));
        var account = new BrokerAccount("c1", 1, "1001");
        // Both logins use this one arg.
        var arg = new ConditionRequestInitArg
        {
            Session = new ConditionGatewaySessionCfg { ApiId = "1001", License = "licence", NeedInit = false },
            GatewayLogin = new ConditionGatewayLoginArg(),
            AccountLogin = new ConditionAccountLoginArg { InvestorId = "1001" }
        };

        // Logout while the first init is still running, then a new login for the same account.
        var firstInit = service.InitAsync(account, arg);
        // This Dispose overload takes the account, not the service as a whole.
        service.Dispose(account);
        Assert.False((await service.InitAsync(account, arg)).IsError);
        // The first init now completes late with a failure code of -1.
        slowInit.SetResult(new ResultInfo(-1, "late failure"));
        // Awaiting firstInit lets its failure handling finish before the checks below.
        await firstInit;

        // The account is still listed as initialized, and the second client was not disposed.
        Assert.Contains(account, service.GetInitedAccounts());
        Assert.False(newClient.Disposed);
    }

    /// <summary>
    /// Ignores apiId and returns the next queued client.
    /// </summary>
    private sealed class FakeFactory(Queue<FakeClient> clients) : IConditionGatewayClientFactory
    {
        public IConditionGatewayClient Create(string apiId) => clients.Dequeue();
    }

    /// <summary>
    /// Implements only InitAsync and Dispose; every other member throws NotSupportedException, so
    /// any such call during the test surfaces as that exception.
    /// </summary>
    private sealed class FakeClient(Task<ResultInfo> initResult) : IConditionGatewayClient
    {
        public bool Disposed { get; private set; }
        public ulong InvestorKey => 0;
        /// <summary>
        /// These events are never raised.
        /// </summary>
        public event Action<IConditionGatewayClient>? Connected;
        public event Action<IConditionGatewayClient, ConditionDisconnectedInfo>? Disconnected;
        public event Action<IConditionGatewayClient>? AccountKilled;
        public event Action<IConditionGatewayClient, ConditionOrderSnapshot>? ConditionOrderChanged;
        public event Action<IConditionGatewayClient, ConditionTriggerPriceChanged>? TriggerPriceChanged;
        /// <summary>
        /// Returns the same task on every call, ignoring the arguments and the token.
        /// </summary>
        public Task<ResultInfo> InitAsync(ConditionGatewaySessionCfg cfg, ConditionGatewayLoginArg loginArg, CancellationToken cancellationToken = default) => initResult;
        /// <summary>
        /// Records disposal so the test can check that the newer client stayed alive.
        /// </summary>
        public void Dispose() => Disposed = true;
        public Task<ResultInfo> LoginGatewayAsync(ConditionGatewayLoginArg loginArg, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<ConditionAccountLoginResult>> LoginAccountAsync(ConditionAccountLoginArg arg, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<ConditionOrderSnapshot?>> InsertAsync(ConditionInsertArg arg, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<ConditionOrderSnapshot?>> ModifyAsync(ConditionModifyArg arg, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<List<ConditionOrderSnapshot>>> QueryAsync(string investorId, string orderNo, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<List<ConditionOrderSnapshot>>> MultiQueryAsync(ConditionMultiQueryArg arg, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo> PauseAsync(string investorId, string orderNo, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo> ActivateAsync(string investorId, string orderNo, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo> CancelAsync(string investorId, string orderNo, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo> DeleteAsync(string investorId, string orderNo, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<bool>> SetAutoCancelAsync(bool autoCancel, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<bool>> QueryAutoCancelAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<string>> ComplexInsertAsync(string conditionItemListJson, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<string>> ComplexInsertAsync(ConditionNestInsertArg arg, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<string>> ComplexModifyAsync(string conditionItemListJson, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<ResultInfo<List<ConditionOrderSnapshot>>> ComplexQueryAsync(ComplexConditionQueryArg arg, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}

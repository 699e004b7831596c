/*
 * Checks that ConditionSignService asks the gateway to bind again each time a condition order is
 * signed after a failed bind, instead of letting a later order through. The fake gateway's bind
 * always fails and counts its calls. The prompt always completes with a fixed answer, so both
 * attempts must return an error and the bind count must reach two.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.TradeCenter.ConditionOrders;
using Xunit;

namespace GalvaRia.Tests.TradeCenter;

public class ConditionSignServiceTests
{
    [Fact]
    public async Task AFailedBindIsNotPassedByTheNextOrder()
    {
        var gateway = new FakeGateway();
        var service = new ConditionSignService(gateway, null, new CompletedPrompt());
        var account = new BrokerAccount("c1", 1, "1001");

        Assert.True((await service.EnsureSignedAsync(ConditionSignScene.ConditionOrder, account)).IsError);
        Assert.True((await service.EnsureSignedAsync(ConditionSignScene.ConditionOrder, account)).IsError);
        Assert.Equal(2, gateway.BindCalls);
    }

    private sealed class FakeGateway : IConditionSignGateway
    {
        /// <summary>
        /// Incremented on each bind, so the test can see that the second attempt binds again.
        /// </summary>
        public int BindCalls { get; private set; }
        public string? CurrentUserId => "u1";
        public ConditionSignUser ResolveUser(BrokerAccount account) => new() { UserId = "u1", TradeAccount = account.AccountID };
        public Task<ResultInfo<ConditionSignStatus>> GetStatusAsync(ConditionSignUser user) => Task.FromResult(new ResultInfo<ConditionSignStatus>(0, "OK", new ConditionSignStatus()));
        public Task<ResultInfo> SignAsync(ConditionSignUser user, string answer, int intervalTime) => Task.FromResult(new ResultInfo());
        public Task<ResultInfo> BindAsync(ConditionSignUser user)
        {
            BindCalls++;
            return Task.FromResult(new ResultInfo(-1, "bind failed"));
        }
    }

    /// <summary>
    /// Always reports the prompt as completed with the same answer, so any failure must come from
    /// the bind.
    /// </summary>
    private sealed class CompletedPrompt : IConditionSignPrompt
    {
        public Task<(ConditionSignPromptResult Result, ConditionSignAnswer Answer)> RequestAsync(string url)
            => Task.FromResult((ConditionSignPromptResult.Completed, new ConditionSignAnswer("A", 1)));
    }
}

/*
 * Tests the capability registry and the invoker against every public, non-abstract capability type
 * in the registry's assembly. Each type is built through its widest constructor with every
 * argument null. The tests check that lookup by id ignores case, which error codes an unknown or
 * unconfirmed call returns, and that a partial ranking reply keeps its partial coverage.
 */
using GalvaRia.Capabilities;
using GalvaRia.Capabilities.Futures;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.Capabilities;

public class CapabilityRegistryTests
{
    // The AI terminal registers every public capability of the assembly by reflection, so the
    // registry it builds must accept them all.
    private static IClientCapability[] AllCapabilities() =>
        typeof(CapabilityRegistry).Assembly.GetTypes()
            .Where(t => t.IsPublic && !t.IsAbstract && typeof(IClientCapability).IsAssignableFrom(t))
            .Select(t =>
            {
                // Ordering by parameter count descending and taking the first picks the
                // constructor with the most parameters.
                var ctor = t.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
                // Any capability whose constructor rejects null throws here, which fails both
                // tests that call this helper.
                return (IClientCapability)ctor.Invoke(ctor.GetParameters().Select(p => (object?)null).ToArray());
            })
            .ToArray();

    [Fact]
    public void EveryBuiltCapabilityRegistersUnderItsOwnIdFoundIgnoringCase()
    {
        var capabilities = AllCapabilities();
        var registry = new CapabilityRegistry(capabilities);

        Assert.NotEmpty(capabilities);
        foreach (var capability in capabilities)
            Assert.Same(capability, registry.Find(capability.Descriptor.Id.ToUpperInvariant()));
        Assert.Null(registry.Find("no_such_capability"));
    }

    [Fact]
    public async Task InvokerRefusesUnknownAndUnconfirmedCapabilities()
    {
        var capabilities = AllCapabilities();
        var invoker = new CapabilityInvoker(new CapabilityRegistry(capabilities));
        var context = CapabilityExecutionContext.FromAi(isConfirmed: false);

        Assert.Equal("capability_not_found", (await invoker.InvokeAsync("no_such_capability", null, context)).ErrorCode);
        // First throws if no capability requires confirmation, so the assembly must hold at least
        // one such capability.
        var confirmed = capabilities.First(c => c.Descriptor.RequiresConfirmation);
        Assert.Equal("capability_confirmation_required", (await invoker.InvokeAsync(confirmed.Descriptor.Id, null, context)).ErrorCode);
    }

    [Fact]
    public async Task PartialMemberRankingIsNotReportedAsCompleteCoverage()
    {
        var capability = new GetFuturesMemberPositionRankingCapability(new FuturesResolver(), new PartialRankingPort());

        var result = await capability.ExecuteAsync(
            new GetFuturesMemberPositionRankingCapabilityRequest { Keyword = "cu2609" }, CapabilityExecutionContext.FromAi());

        // The port's envelope carries partial, and the capability must pass that through instead
        // of reporting full coverage.
        Assert.Equal("partial", result.ContextMetadata!.Coverage);
    }

    private sealed class FuturesResolver : ISecurityResolverPort
    {
        /// <summary>
        /// Any keyword resolves to the same futures security, so the request always reaches the
        /// ranking port.
        /// </summary>
        public Task<SecurityResolveResult> ResolveAsync(SecurityResolveRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(SecurityResolveResult.Ok(new Security("UCFS", "cu2609"), "CN:SHFE:FUTURE:CU2609"));
    }

    // The short-position series is missing, so the port reports the ranking as partial.
    private sealed class PartialRankingPort : IFuturesMemberPositionPort
    {
        public Task<QuoteDataEnvelope<FuturesMemberPositionSummary, FuturesMemberPositionRow>> GetRankingAsync(
            Security security, DateOnly? tradeDate, int maxRanks, CancellationToken cancellationToken = default) =>
            Task.FromResult(new QuoteDataEnvelope<FuturesMemberPositionSummary, FuturesMemberPositionRow>(
                new QuoteSecurityContext("cu2609", "UCFS", "沪铜2609"),
                DateTimeOffset.Now,
                "partial",
                "test",
                new FuturesMemberPositionSummary("2026-08-25", "SHFE", "cu2609", "沪铜", 0, string.Empty),
                [],
                ["shortPosition"],
                []));
    }
}

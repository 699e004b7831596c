/*
 * Checks how HdpCommandHandler.ExecuteAsync routes command keys. A key works with or without the
 * BASE_ prefix, a message command's status follows the display delegate's result, and cache
 * clearing passes on only valid, distinct market ids. Update, rollback, script and unknown keys
 * fail without touching the message or cache dependencies.
 */
using GalvaRia.Business.Gms;
using GalvaRia.Interface.Network;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Update;
using GalvaRia.Model;
using GalvaRia.Model.Events.Network;
using GalvaRia.Model.Gms;
using GalvaRia.Model.Models;
using Xunit;

namespace GalvaRia.Tests.Business;

public class HdpCommandHandlerTests
{
    /// <summary>
    /// Reports update support, but every operation throws, so any call into the update flow would
    /// fail the test.
    /// </summary>
    private sealed class SupportedUpdateFlow : IUpdateFlowCoordinator
    {
        public bool IsSupported => true;
        public UpdateFlowSnapshot Snapshot => throw new NotSupportedException();
        public event EventHandler? StateChanged { add { } remove { } }
        public Task InstallPendingAsync() => throw new NotSupportedException();
        public bool HasAvailableUpdate => false;
        public string AvailableVersion => string.Empty;
        public event EventHandler? AvailabilityChanged { add { } remove { } }
        public Task<ResultInfo<UpdatePackageInfo>> CheckAvailabilityAsync(UpdateTriggerType trigger) => throw new NotSupportedException();
        public Task CheckAndPromptAsync(UpdateTriggerType trigger) => throw new NotSupportedException();
        public void CheckAndPromptInBackground(UpdateTriggerType trigger) => throw new NotSupportedException();
    }

    /// <summary>
    /// Records each market passed in, in order, so duplicates or extra ids would show up.
    /// </summary>
    private sealed class RecordingCacheInvalidation : IQuoteMarketCacheInvalidationService
    {
        public List<string> Markets { get; } = [];

        public void InvalidateMarketCache(string market) => Markets.Add(market);
    }

    /// <summary>
    /// Every operation throws; the commands under test never use the DoH service.
    /// </summary>
    private sealed class UnusedDohService : IWebViewDohService
    {
        public int ProxyPort => 0;
        public bool IsEmergencyActive => false;
        public event Action? RouteChanged { add { } remove { } }
        public Task InitializeAsync() => throw new NotSupportedException();
        public Task<bool> ApplyCommandAsync(WebViewDohPolicyReceivedEvent policy, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<HdpHttpEmergencyRoute?> GetHdpHttpRouteAsync(string scope, CancellationToken cancellationToken) => throw new NotSupportedException();
        public void Dispose() { }
    }

    [Fact]
    public async Task CommandsRouteByKeyWithOrWithoutBasePrefixAndUnsupportedOnesFail()
    {
        var cache = new RecordingCacheInvalidation();
        var shown = new List<string>();
        var windowOpen = true;
        // The message delegate records the text and returns windowOpen, so the test controls
        // whether showing counts as a success.
        var handler = new HdpCommandHandler(
            new SupportedUpdateFlow(),
            cache,
            (message, _) => { shown.Add(message); return Task.FromResult(windowOpen); },
            (_, _) => Task.FromResult(false),
            new UnusedDohService());

        // Runs a command key with its extra text and no cancellation.
        Task<HdpCommandOutcome> Run(string key, string? extra) => handler.ExecuteAsync(key, extra, CancellationToken.None);

        // The BASE_ prefix is accepted, and a true result from the delegate gives success.
        Assert.Equal("success", (await Run("BASE_SHOW_MSG", "m1")).Status);
        windowOpen = false;
        // The same command without the prefix still shows m2, but once the delegate returns false
        // the status is failed.
        Assert.Equal("failed", (await Run("SHOW_MSG", "m2")).Status);
        Assert.Equal(["m1", "m2"], shown);

        // Only two-letter market ids are passed on, each once.
        Assert.Equal("success", (await Run("BASE_CLEAR_CACHE", "SH, SZ,SH,HKEX")).Status);
        // The input "SH, SZ,SH,HKEX" is trimmed to SH and SZ; the repeated SH and the four-letter
        // HKEX are dropped.
        Assert.Equal(["SH", "SZ"], cache.Markets);

        // These keys all fail even with a version-like argument.
        foreach (var key in new[] { "UPDATE_VERSION", "BASE_BACK_VERSION", "RUN_BAT", "BASE_NOPE" })
            Assert.Equal("failed", (await Run(key, "1.0.0")).Status);
        // The counts are unchanged, so the failing keys reached neither the message delegate nor
        // the cache service.
        Assert.Equal(2, shown.Count);
        Assert.Equal(2, cache.Markets.Count);
    }
}

/*
 * Checks KeyboardElfSearchCoordinator against two fake server providers. One answers after a short
 * delay on a thread-pool thread. The other answers the keyword "rb" at once and leaves every other
 * keyword on a task that the test completes itself. The tests cover whether cached results count
 * as reusable while a newer keyword is in flight, and on which thread the update callback runs.
 */
using Avalonia.Threading;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Tests.UI;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class KeyboardElfSearchCoordinatorTests
{
    private sealed class PoolThreadServer : IServerKeyboardElfDataProvider
    {
        public Task<List<KeyboardElfItem>> SearchFromServerAsync(string keyword, int maxCount = 20) =>
            Task.Run(async () =>
            {
                await Task.Delay(20);
                return new List<KeyboardElfItem>();
            });
    }

    private sealed class KeywordServer : IServerKeyboardElfDataProvider
    {
        /// <summary>
        /// This task stays incomplete until the test sets it, so any search for a keyword other
        /// than "rb" stays in flight.
        /// </summary>
        public readonly TaskCompletionSource<List<KeyboardElfItem>> Pending = new();

        public Task<List<KeyboardElfItem>> SearchFromServerAsync(string keyword, int maxCount = 20) =>
            keyword == "rb"
                ? Task.FromResult(new List<KeyboardElfItem> { new() { Kind = KeyboardElfCandidateKind.Function, ActionId = "rb" } })
                : Pending.Task;
    }

    [Fact]
    public void ResultsOfAnOlderKeywordAreNotReusableWhileANewKeywordIsSearched()
    {
        var coordinator = new KeyboardElfSearchCoordinator();
        var server = new KeywordServer();
        coordinator.SetServerDataProvider(server);
        // The "rb" answer is an already completed task, so this queued search finishes
        // synchronously.
        Assert.True(coordinator.QueueSearchAsync("rb", _ => { }).IsCompleted);
        Assert.True(coordinator.HasReusableResults("rb"));

        _ = coordinator.QueueSearchAsync("cu", _ => { });

        Assert.False(coordinator.HasReusableResults("cu"));
        // Cancelling and then completing the pending task leaves no search waiting once the test
        // ends.
        coordinator.CancelPendingSearch();
        server.Pending.SetResult(new List<KeyboardElfItem>());
    }

    [Fact]
    public void ASearchThatEndsOnAPoolThreadAppliesItsUpdateOnTheCallersThread()
    {
        HeadlessSession.Run(() =>
        {
            var coordinator = new KeyboardElfSearchCoordinator();
            coordinator.SetServerDataProvider(new PoolThreadServer());
            int? updateThread = null;
            Task search = coordinator.QueueSearchAsync("rb", _ => updateThread = Environment.CurrentManagedThreadId);

            // The nested frame keeps the UI thread processing posted work until the search
            // completes. Its continuation runs off the UI thread and posts the end of the frame.
            var frame = new DispatcherFrame();
            search.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false), TaskScheduler.Default);
            Dispatcher.UIThread.PushFrame(frame);

            Assert.Equal(Environment.CurrentManagedThreadId, updateThread);
        });
    }
}

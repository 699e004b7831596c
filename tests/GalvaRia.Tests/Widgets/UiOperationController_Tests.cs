using Avalonia.Threading;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class UiOperationController_Tests
{
    /// <summary>
    /// The first operation finishing must not forget the second one, which is still pending.
    /// </summary>
    [Fact]
    public void CancelAbortsTheSecondOperationAfterTheFirstHasRun()
    {
        HeadlessSession.Run(() =>
        {
            var controller = new UiOperationController();
            bool secondRan = false;

            controller.Schedule(() => { });
            // Queued between the two operations: runs after the first and before the second.
            Dispatcher.UIThread.Post(controller.Cancel);
            controller.Schedule(() => secondRan = true);
            Dispatcher.UIThread.RunJobs();

            Assert.False(secondRan);
        });
    }
}

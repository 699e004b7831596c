using System.Diagnostics;
using GalvaRia.TradeAdapter;
using Xunit;

namespace GalvaRia.Tests.TradeAdapter;

public class ResponseWaitForTests
{
    [Fact]
    public void WaitersPollingAtOnceEachTimeOutNearTheirOwnTimeout()
    {
        var waitFor = new ResponseWaitFor();
        var watch = Stopwatch.StartNew();
        var threads = Enumerable.Range(0, 8)
            .Select(i => new Thread(() => waitFor.WaitFor<object>("missing" + i, 200)))
            .ToList();

        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());

        // Eight 200 ms waits side by side; polling under the lock would line them up to 1600 ms.
        Assert.True(watch.ElapsedMilliseconds < 1000, $"took {watch.ElapsedMilliseconds} ms");
    }
}

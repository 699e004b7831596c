/*
 * Runs an ApiTestSpeed sequential test for a counter on a thread-pool thread and returns at once
 * for a null counter. The optional callback is attached to ConnectResult only for the duration of
 * the run.
 */
namespace GalvaRia.TradeCenter;

public sealed class TradeGatewaySpeedTestService : GalvaRia.Interface.Trade.ITradeGatewaySpeedTestService
{
    public async Task TestAsync(GalvaRia.Model.Counter counter, Action<int, int, bool>? connectResultCallback)
    {
        if (counter is null)
        {
            return;
        }

        var tester = new ApiTestSpeed(counter);
        if (connectResultCallback is not null)
        {
            tester.ConnectResult += connectResultCallback;
        }

        try
        {
            await Task.Run(tester.Start);
        }
        finally
        {
            if (connectResultCallback is not null)
            {
                tester.ConnectResult -= connectResultCallback;
            }
        }
    }
}

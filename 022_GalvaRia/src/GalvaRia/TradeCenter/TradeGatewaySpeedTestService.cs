/*
 * Runs the sequential gateway speed test of ApiTestSpeed on a thread-pool thread, so the awaiting
 * caller is not blocked, and forwards each per-address result to the supplied callback.
 */
using System;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;


namespace GalvaRia.TradeCenter
{
    public sealed class TradeGatewaySpeedTestService : ITradeGatewaySpeedTestService
    {
        public async Task TestAsync(Counter? counter, Action<int, int, bool>? connectResultCallback)
        {
            // A null counter completes at once and the callback is never invoked.
            if (counter == null)
                return;

            var tester = new ApiTestSpeed(counter);
            if (connectResultCallback != null)
                tester.ConnectResult += connectResultCallback;

            try
            {
                await Task.Run(() => tester.Start());
            }
            finally
            {
                // The callback is detached in finally, so the tester keeps no reference to it once
                // the test ends or throws.
                if (connectResultCallback != null)
                    tester.ConnectResult -= connectResultCallback;
            }
        }
    }
}

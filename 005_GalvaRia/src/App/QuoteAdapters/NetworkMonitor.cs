/*
 * Checks whether any network interface is available, first after waiting _checkInterval
 * milliseconds, then every _failInterval milliseconds until the check callback returns true. Each
 * check measures the time since the previous one and passes it to the slow callback when it
 * exceeds _timeout. An exception ends polling and goes to the fail callback.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace App.QuoteAdapters;

internal sealed class NetworkMonitor
{
    #region FIELD

    private readonly int _checkInterval;
    private readonly int _failInterval;

    private readonly TimeSpan _timeout;

    private readonly Func<bool, Task<bool>> _onCheck;
    private readonly Action<TimeSpan, bool> _onSlow;
    private readonly Action<Exception> _onFail;

    #endregion

    #region INTERNAL

    internal NetworkMonitor(
        int checkInterval,
        int failInterval,
        TimeSpan timeout,
        Func<bool, Task<bool>> onCheck,
        Action<TimeSpan, bool> onSlow,
        Action<Exception> onFail)
    {
        _checkInterval = checkInterval;
        _failInterval = failInterval;
        _timeout = timeout;
        _onCheck = onCheck;
        _onSlow = onSlow;
        _onFail = onFail;
    }

    internal Task Start()
    {
        // StartNew with an async delegate yields a Task<Task>; the outer task returned here
        // completes when PollLoop reaches its first await, not when polling ends.
        return Task.Factory.StartNew<Task>(PollLoop, TaskCreationOptions.LongRunning);
    }

    #endregion

    #region PRIVATE

    private async Task PollLoop()
    {
        await Task.Delay(_checkInterval);

        var sw = Stopwatch.StartNew();

        try
        {
            while (true)
            {
                var isNetwork = NetworkInterface.GetIsNetworkAvailable();
                ElapsedResult(sw, isNetwork);

                if (await _onCheck(isNetwork))
                    break;

                await Task.Delay(_failInterval);
            }
        }
        catch (Exception ex)
        {
            _onFail(ex);
        }
    }

    private void ElapsedResult(
        Stopwatch sw,
        bool isNetwork)
    {
        // Elapsed spans the whole previous cycle, including the check callback and the
        // _failInterval delay. For example, a 1000 ms delay plus a 300 ms callback gives about 1.3
        // s, so any _timeout below that counts every repeat as slow.
        var elapsedMilSec = sw.Elapsed;
        sw.Restart();

        if (elapsedMilSec > _timeout)
            _onSlow(elapsedMilSec, isNetwork);
    }

    #endregion
}

/*
 * Polls an injected query, with growing injected delays, until the account-analysis calculation
 * reports success for a date after the uploaded batch. It gives up after 80 seconds of total
 * waiting.
 */
using System.Globalization;

namespace GalvaRia.Business.AccountAnalysis;

internal static class AccountAnalysisCalculationPoller
{
    private static readonly TimeSpan WaitBudget = TimeSpan.FromSeconds(80);
    private static readonly TimeSpan MaximumInterval = TimeSpan.FromSeconds(8);

    internal static async Task<bool> WaitAsync(
        DateOnly uploadedThrough,
        Func<CancellationToken, Task<AccountAnalysisCalculationObservation>> query,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken cancellationToken)
    {
        var waited = TimeSpan.Zero;
        var interval = TimeSpan.FromSeconds(1);
        while (waited < WaitBudget)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = WaitBudget - waited;
            // Delays run 1, 2, 4, then 8 seconds each, and the last one is clipped to the
            // remaining budget: after 79 seconds only 1 more second is waited.
            var nextDelay = interval < remaining ? interval : remaining;
            await delay(nextDelay, cancellationToken).ConfigureAwait(false);
            waited += nextDelay;
            cancellationToken.ThrowIfCancellationRequested();
            var observation = await query(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (IsCurrentBatchComplete(observation, uploadedThrough))
            {
                return true;
            }
            // If the calculation is still running at the first poll past 8 seconds (the 15-second
            // one), the wait ends early with false. Other unfinished states keep polling until the
            // budget runs out.
            if (observation.State == AccountAnalysisCalculationState.Calculating && waited >= MaximumInterval)
            {
                return false;
            }
            interval = TimeSpan.FromSeconds(Math.Min(
                interval.TotalSeconds * 2d,
                MaximumInterval.TotalSeconds));
        }
        return false;
    }

    internal static bool IsCurrentBatchComplete(AccountAnalysisCalculationObservation observation, DateOnly uploadedThrough)
    {
        // A success whose next date fails to parse as yyyyMMdd, or is not strictly after
        // uploadedThrough, does not count as complete.
        return observation.State == AccountAnalysisCalculationState.Success &&
               DateOnly.TryParseExact(
                   observation.NextSynchronizationDate,
                   "yyyyMMdd",
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out var nextSynchronizationDate) &&
               nextSynchronizationDate > uploadedThrough;
    }
}

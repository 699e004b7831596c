/*
 * Fetches candle bars for one security from the quote core and turns each returned bar into a
 * dictionary keyed by field ID. RequestAsync picks a count-based or start/end request from the
 * range, waits under the caller's token, checks that the reply matches the request, and hands it
 * to Project. Project enforces the bar limit and cleans each value with DshHostApi.Scalar. For
 * periods longer than a day, field 1 is parsed as a compact date and rewritten as legacy Unix
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Models = GalvaRia.Model;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class DshCandleData
{
    internal static async Task<IReadOnlyList<IReadOnlyDictionary<uint, object?>>> RequestAsync(
        IQuoteDataCore core, Models.Security security,
        Models.Period period, Models.RightStatus adjustment, DshCandleRange range,
        IReadOnlyList<Models.QuoteField> fields, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var right = new Models.RightArgs { Status = adjustment, IsVolumeExclude = false };
        var task = range.Count is int count
            ? core.RequestCandleV2(security, period, count, range.EndTime, fields, right)
            : core.RequestCandleV2(security, period, range.StartTime, range.EndTime, fields, right);
        // Runs only when the request faults, and reads its Exception to mark it observed. This
        // matters when WaitAsync below gives up on cancellation while the request keeps running
        // and fails later.
        _ = task.ContinueWith(static task => { _ = task.Exception; },
            CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        var reply = await task.WaitAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Any reply that is null or does not match the requested security and period is treated as
        // a failure.
        if (reply is null || reply.RequestSecurity != security || reply.period != period) throw new InvalidOperationException();
        // Count-based requests may return one bar beyond MaxBars; for example, a count of 1000
        // accepts up to 1001 rows.
        return Project(reply, period, fields, token, range.Count is not null);
    }

    internal static IReadOnlyList<IReadOnlyDictionary<uint, object?>> Project(
        ICandleReplyData? reply, Models.Period period,
        IReadOnlyList<Models.QuoteField> fields,
        CancellationToken token = default, bool allowInclusiveEndBar = false)
    {
        if (reply?.data is null) throw new InvalidOperationException();
        if (reply.data.Count > DshHostCandleApi.MaxBars + (allowInclusiveEndBar ? 1 : 0)) throw new DshCandleLimitException();
        var rows = new List<IReadOnlyDictionary<uint, object?>>(reply.data.Count);
        var calendarDate = default(DateTime);
        foreach (var datum in reply.data)
        {
            token.ThrowIfCancellationRequested();
            var row = new Dictionary<uint, object?>();
            foreach (var field in fields)
            {
                // Fields absent from a bar still get a key whose value is null, so every row has
                // one entry per requested field.
                object? value = datum.TryGetValue(field, out var v) ? DshHostApi.Scalar(v.value) : null;
                if (field.FieldID == 1 && period.IsOverDay && value is not null)
                {
                    // Invalid or unparseable dates abort the whole projection.
                    if (!TimeHelper.TryParseCompactDate(Convert.ToString(value, CultureInfo.InvariantCulture), out calendarDate)) throw new InvalidOperationException();
                    value = TimeHelper.ToLegacyUnixSeconds(calendarDate);
                }
                row[field.FieldID] = DshHostApi.Scalar(value);
            }
            rows.Add(row);
        }
        return rows;
    }
}

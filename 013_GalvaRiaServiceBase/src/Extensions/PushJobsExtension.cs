/*
 * Stops every non-null job in the sequence; a null sequence is ignored.
 */
using GalvaRia.Interface.QuoteResponse;

namespace GalvaRia.ServiceBase.Extensions;

public static class PushJobsExtension
{
    public static void Stop(this IEnumerable<IPushJob> push_jobs) => push_jobs?.ToList().ForEach(job => job?.Stop());
}

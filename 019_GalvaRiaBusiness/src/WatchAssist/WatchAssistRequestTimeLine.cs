/*
 * Keeps an ordered list of request time ranges that callers add to themselves. ChangeRequestTime
 * moves only the newest range's end time and does nothing when the list is empty.
 */
using System.Collections.Generic;

namespace GalvaRia.Business.WatchAssist
{
    internal sealed class WatchAssistRequestTimeLine
    {
        public void ChangeRequestTime(long endTime)
        {
            if (this.RequestTimeRangeList.Count > 0)
            {
                this.RequestTimeRangeList[this.RequestTimeRangeList.Count - 1].EndTime = endTime;
            }
        }

        public List<RequestTimeRange> RequestTimeRangeList { get; } = new List<RequestTimeRange>();
    }

    internal sealed class RequestTimeRange
    {
        public long StartTime { get; set; }

        public long EndTime { get; set; }
    }
}

using System.Collections.Generic;

namespace GalvaRia.Business.WatchAssist
{
    /// <summary>
    /// 异动助手 - 时间区间对象
    /// </summary>
    sealed class WatchAssistRequestTimeLine
    {
        public List<RequestTimeRange> RequestTimeRangeList { get; } =
            [];

        /// <summary>
        /// 修改最后一个时间区间的结束时间为传入的时间
        /// </summary>
        /// <param name="endTime">新的结束时间</param>
        public void ChangeRequestTime(long endTime)
        {
            // An empty list is left unchanged. Only the last range's end time moves; earlier
            // ranges keep theirs.
            if(RequestTimeRangeList.Count > 0)
            {
                RequestTimeRangeList[^1].EndTime = endTime;
            }
        }
    }
    /// <summary>
    /// 异动助手 - 请求时间区间
    /// </summary>
    sealed class RequestTimeRange
    {
        /// <summary>
        /// 开始时间（Unix 时间戳，毫秒）
        /// </summary>
        public long StartTime { get; set; }

        /// <summary>
        /// 结束时间（Unix 时间戳，毫秒）
        /// </summary>
        public long EndTime { get; set; }
    }
}

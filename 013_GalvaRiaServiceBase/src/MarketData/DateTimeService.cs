/*
 * Keeps an estimate of server time as the local clock minus a stored offset, and raises a tick
 * event with it each second. The static constructor sets the offset to zero, starts a sync without
 * awaiting it, and starts a one-second repeating timer. Each tick either raises `DataTimeChange`
 * with `ServerTime` or, once the tick count reaches the threshold, re-fetches the server time and
 * resets the count. A failed fetch falls back to the local clock, which resets the offset to about
 * zero.
 */
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Util;
using System;
using System.Timers;

using System.Threading.Tasks;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class DateTimeService
    {
        #region 字段
        private static int _interval = 1;
        private static Int64 _times = 0;
        private static object _objLock = new object();
        #endregion
        #region 属性
        /// <summary>
        /// 当前采样时间点的服务器时间
        /// </summary>
        /// <returns></returns>
        public static DateTime ServerTime
        {
            // Example: local 10:00:05 with an offset of 5 s gives a server time of 10:00:00.
            get { return DateTime.Now - ClientServerTimeSpan; }
        }
        /// <summary>
        /// 客户端服务器时间差
        /// </summary>
        public static TimeSpan ClientServerTimeSpan { get; set; }
        #endregion
        #region 事件
        public static event Action<DateTime> DataTimeChange;
        #endregion
        static DateTimeService()
        {
            ClientServerTimeSpan = new TimeSpan(0);//默认时间和客户端一致
            // Not awaited: `ServerTime` uses the zero offset until the request completes.
            SetServerTime();

            // `_interval` is in seconds and the timer wants milliseconds, so 1 becomes 1000 ms.
            System.Timers.Timer timer = new System.Timers.Timer(_interval * 1000);//执行间隔时间,单位为毫秒
            timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);//到达时间的时候执行事件；  
            timer.Enabled = true;//是否执行System.Timers.Timer.Elapsed事件；  
            timer.AutoReset = true;//设置是执行一次（false）还是一直执行(true)；  
        }
        #region 方法
        /// <summary>
        ///  定时器 : 获取网络时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //每1小时获取一次，当前采样点时间为确认的服务器时间，然后加上采样时间差，就是当前服务器时间
            //减少对服务器的请求
            if (_times >= 3600 / _interval)
            {
                // With `_interval` = 1 the threshold is 3600, so 3600 ticks raise the event, then
                // one tick resyncs without raising it, and counting restarts at 0.
                SetServerTime();
                _times = 0;
            }
            else
            {

                DataTimeChange?.Invoke(ServerTime);

                _times += 1;
            }

        }
        private static async Task SetServerTime()
        {
            DateTime serverTime = await GetNetDateTime();//当前采样点的服务器时间
            // A positive offset means the local clock is ahead of the server.
            ClientServerTimeSpan = DateTime.Now - serverTime;
            LogHelper.Trade.LogInfo($"--GetServerTime:{serverTime}");
        }
        /// <summary>
        /// 获取网络时间
        /// </summary>
        /// <returns></returns>
        public static async Task<DateTime> GetNetDateTime()
        {
            // Also used as the logged value in `finally`; it stays the local time when parsing
            // fails or an exception is thrown.
            DateTime nowTime = DateTime.Now;
            try
            {
                TimeSpan ts = new TimeSpan(0);
                DateTime wtvDT = DateTime.Now;
                // Expects a JSON object whose `data` member holds whole seconds; a missing or
                // non-integer member is logged and the local time returned.
                string content = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.SystemTimeUrl));
                var JBshopTimeModel = JsonHelper.ParseObject(content);

                if (JBshopTimeModel == null || !long.TryParse(JBshopTimeModel["data"]?.ToString(), out long s1Time))
                {
                    LogHelper.Quote.LogError("DateTimeService.GetNetDateTime resonse error:" + content);
                    return DateTime.Now;
                }
                // The base is 1970-01-01 08:00, eight hours after the Unix epoch, so the seconds
                // are read as wall-clock time eight hours ahead of UTC; `Kind` stays `Utc`.
                DateTime time = new DateTime(1970, 1, 1, 8, 0, 0, DateTimeKind.Utc).AddSeconds(s1Time);
                // Measures the request's round trip; only the whole-second part is logged below.
                ts = DateTime.Now - wtvDT;
                LogHelper.Quote.LogInfo($"DateTimeService.GetNetDateTime:接口延迟:{ts.Seconds}");
                LogHelper.Quote.LogInfo($"DateTimeService.GetNetDateTime:获取网络时间:{time}");
                // Adds the full request duration to the server stamp, e.g. stamp 12:00:00 with a
                // 0.4 s round trip gives 12:00:00.4.
                nowTime = time + ts;
                return nowTime;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("DateTimeService.GetNetDateTime:获取网络时间出现异常,异常信息:" + ex.Message);
                return DateTime.Now;
            }
            finally
            {
                LogHelper.Quote.LogInfo("DateTimeService.GetNetDateTime:获取网络时间:当前网络时间为" + nowTime.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }
        #endregion
    }
}

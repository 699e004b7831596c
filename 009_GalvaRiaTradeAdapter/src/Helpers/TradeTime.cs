/*
 * Answers session-state questions from the local clock (DateTime.Now), using fixed boundaries and
 * no stored state.
 */
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter.Helpers {
    public class TradeTime {
        public static bool StockOptionAfterHours() {
            // True before 09:15 or after 15:30. The boundary instants themselves count as trading
            // hours.
            if (DateTime.Now.TimeOfDay > new TimeSpan(15, 30, 0) || DateTime.Now.TimeOfDay < new TimeSpan(9, 15, 0))
                return true;
            return false;
        }
        public static bool AfterHours() {
            if (DateTime.Now.TimeOfDay > new TimeSpan(15, 30, 0)) {
                if (DateTime.Now.TimeOfDay < new TimeSpan(20, 30, 0))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// True during 11:30–13:30 for every exchange, and also during 10:15–10:30 unless the
        /// exchange is CFFEX.
        /// </summary>
        public static bool IsSleepingForFuture(Exchange_F exchange = Exchange_F.SHFE) {
            TimeSpan nowTime = DateTime.Now.TimeOfDay;
            if (nowTime >= new TimeSpan(11, 30, 0) && nowTime < new TimeSpan(13, 30, 0))
                return true;
            if (exchange != Exchange_F.CFFEX && nowTime >= new TimeSpan(10, 15, 0) && nowTime < new TimeSpan(10, 30, 0))
                return true;

            return false;
        }
    }
}

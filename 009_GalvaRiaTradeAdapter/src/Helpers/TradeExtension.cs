/*
 * Orders transaction and order lists by time of day for a session that starts in the evening, and
 * compares timestamps the same way. Each sorter splits its input at 20:00 into an evening group
 * and a daytime group. It sorts each group by TimeOfDay alone, ignoring the date, and then joins
 * the two groups. Ascending variants put the evening group first, and descending variants put it
 * last. FindAll builds new lists, so the input list is left unchanged.
 */
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter.Helpers {
    public static class TradeExtension {
        public static List<TransactionInfo> OrderByTimeDesc(this List<TransactionInfo> infos) {
            List<TransactionInfo> afterHours = infos.FindAll(x => x.ExecutionTime.TimeOfDay >= new TimeSpan(20, 00, 00)).OrderByDescending(x => x.ExecutionTime.TimeOfDay).ToList();
            List<TransactionInfo> group = infos.FindAll(x => x.ExecutionTime.TimeOfDay < new TimeSpan(20, 00, 00)).OrderByDescending(x => x.ExecutionTime.TimeOfDay).ToList();
            // The evening group is appended last in this descending variant, the reverse of the
            // ascending ones. Each group is descending, so 21:00 follows 09:30.
            group.AddRange(afterHours);
            return group;
        }

        /// <summary>
        /// Inputs at 09:30, 21:00 and 14:00 come back as 21:00, 09:30, 14:00. OrderBy is stable, so
        /// equal times keep their input order.
        /// </summary>
        public static List<TransactionInfo> OrderByTime(this List<TransactionInfo> infos) {
            List<TransactionInfo> afterHours = infos.FindAll(x => x.ExecutionTime.TimeOfDay >= new TimeSpan(20, 00, 00)).OrderBy(x => x.ExecutionTime.TimeOfDay).ToList();
            List<TransactionInfo> group = infos.FindAll(x => x.ExecutionTime.TimeOfDay < new TimeSpan(20, 00, 00)).OrderBy(x => x.ExecutionTime.TimeOfDay).ToList();
            afterHours.AddRange(group);
            return afterHours;
        }

        /// <summary>
        /// Equal times are ordered by ExecutionID compared as strings, so "10" sorts before "9".
        /// </summary>
        public static List<TransactionInfo> OrderByTimeThenID(this List<TransactionInfo> infos) {
            List<TransactionInfo> afterHours = infos.FindAll(x => x.ExecutionTime.TimeOfDay >= new TimeSpan(20, 00, 00)).OrderBy(x => x.ExecutionTime.TimeOfDay).ThenBy(x => x.ExecutionID).ToList();
            List<TransactionInfo> group = infos.FindAll(x => x.ExecutionTime.TimeOfDay < new TimeSpan(20, 00, 00)).OrderBy(x => x.ExecutionTime.TimeOfDay).ThenBy(x => x.ExecutionID).ToList();
            afterHours.AddRange(group);
            return afterHours;
        }

        /// <summary>
        /// This uses the same split, but ties are ordered by ExecutionID parsed as Int64, so "9"
        /// sorts before "10".
        /// </summary>
        public static List<TransactionInfo> OrderByTimeThenNumberID(this List<TransactionInfo> infos) {
            try {
                // The parsing runs inside ToList, so a null, non-numeric or out-of-range ID throws
                // here and is caught below.
                List<TransactionInfo> afterHours = infos.FindAll(x => x.ExecutionTime.TimeOfDay >= new TimeSpan(20, 00, 00)).OrderBy(x => x.ExecutionTime.TimeOfDay).ThenBy(x => Int64.Parse(x.ExecutionID)).ToList();
                List<TransactionInfo> group = infos.FindAll(x => x.ExecutionTime.TimeOfDay < new TimeSpan(20, 00, 00)).OrderBy(x => x.ExecutionTime.TimeOfDay).ThenBy(x => Int64.Parse(x.ExecutionID)).ToList();
                afterHours.AddRange(group);
                return afterHours;
            }
            catch (Exception) {
                // One ID that cannot be parsed makes the whole list fall back to string ordering,
                // so the two orderings are never mixed.
                return infos.OrderByTimeThenID();
            }
        }

        /// <summary>
        /// Orders get the same order as OrderByTimeDesc: daytime orders latest-first, then evening
        /// orders latest-first. Equal OrderTime values are ordered by ConfirmID descending.
        /// </summary>
        public static List<OrderInfo> OrderByTimeDescThenID(this List<OrderInfo> infos) {
            List<OrderInfo> afterHours = infos.FindAll(x => x.OrderTime.TimeOfDay >= new TimeSpan(20, 00, 00)).OrderByDescending(x => x.OrderTime.TimeOfDay).ThenByDescending(x => x.ConfirmID).ToList();
            List<OrderInfo> group = infos.FindAll(x => x.OrderTime.TimeOfDay < new TimeSpan(20, 00, 00)).OrderByDescending(x => x.OrderTime.TimeOfDay).ThenByDescending(x => x.ConfirmID).ToList();
            group.AddRange(afterHours);
            return group;
        }

        public static List<OrderInfo> OrderByTime(this List<OrderInfo> infos) {
            List<OrderInfo> afterHours = infos.FindAll(x => x.OrderTime.TimeOfDay >= new TimeSpan(20, 00, 00)).OrderBy(x => x.OrderTime.TimeOfDay).ToList();
            List<OrderInfo> group = infos.FindAll(x => x.OrderTime.TimeOfDay < new TimeSpan(20, 00, 00)).OrderBy(x => x.OrderTime.TimeOfDay).ToList();
            afterHours.AddRange(group);
            return afterHours;
        }

        /// <summary>
        /// Copies the identifying fields of a fill into a new PositionDetail, and the trade's Price
        /// becomes OpenPrice. PositionDetail members not listed keep their defaults.
        /// </summary>
        public static PositionDetail ConvertToPositionDetail(this TransactionInfo trade) {
            return new PositionDetail() {
                ExecutionID = trade.ExecutionID,
                OrderID = trade.OrderID,
                Symbol = trade.Symbol,
                Exchange = trade.Exchange,
                OrderSide = trade.OrderSide,
                OpenPrice = trade.Price,
                Volume = trade.Volume
            };
        }

        /// <summary>
        /// Compares two times in evening-first order, ignoring the date. With 21:00 and 09:30 it
        /// returns -1, and with 09:30 and 21:00 it returns 1. Otherwise it compares TimeOfDay
        /// directly.
        /// </summary>
        public static int TradeTimeCompare(this DateTime time1, DateTime time2) {
            if (time1.TimeOfDay > new TimeSpan(20, 00, 00)) {
                if (time2.TimeOfDay < new TimeSpan(20, 00, 00))
                    return -1;
                else
                    return time1.TimeOfDay.CompareTo(time2.TimeOfDay);
            }
            else {
                if (time2.TimeOfDay > new TimeSpan(20, 00, 00))
                    return 1;
                else
                    return time1.TimeOfDay.CompareTo(time2.TimeOfDay);
            }
        }
    }
}

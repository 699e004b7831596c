/*
 * One session given as start and end strings with a day offset; isContinuous holds only when
 * TimeType is exactly "continuous", matched case-sensitively.
 */
namespace GalvaRia.Business.TradeDayAndTimeManager
{
	public class TradeTime
	{
		public string StartTime;
		public string EndTime;
		public int DateOffset;
		public bool IsOffsetTradeDay;
		public string TimeType;                                                  //上午盘,下午盘，即是某个自然天的第几天交易时间

		public bool isContinuous { get { return TimeType == "continuous"; } }
	}
}

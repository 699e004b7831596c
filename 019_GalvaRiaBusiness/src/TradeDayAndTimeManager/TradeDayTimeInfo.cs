/*
 * Holds a new, empty TradeDayTime plus two progress values that start at false and 0.
 */
namespace GalvaRia.Business.TradeDayAndTimeManager
{
	public class TradeDayTimeInfo
	{
		public bool IsHaveRequestedAll  { get; set; } = false;     //是否已经请求满数据
		public int RequestYearPosition  { get; set; } = 0;     //未请求满数据时的请求年份位移
		public TradeDayTime TradeDayTime  { get; set; } = new TradeDayTime();
	}
}

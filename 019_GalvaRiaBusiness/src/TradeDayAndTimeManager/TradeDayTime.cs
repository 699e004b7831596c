/*
 * Plain container for one trading calendar: an integer time zone, trade-day strings, session lists
 * keyed by a pair of strings or by a single string, and daylight-saving entries.
 */
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.Util;
using System;

namespace GalvaRia.Business.TradeDayAndTimeManager
{
	public class TradeDayTime
	{
		public int TimeZone    { get; set; }
		public List<string> TradeDays = new List<string>();
		public Dictionary<Tuple<string, string>, List<TradeTime>> CommonTradeTimes = new Dictionary<Tuple<string, string>, List<TradeTime>>();        //通用交易日数据内容
		public Dictionary<string, List<TradeTime>> SpecialTradeTimes = new Dictionary<string, List<TradeTime>>();    //特殊交易数据
		public List<DayLightInfo> DayLightInfos = new List<DayLightInfo>();
	}
}

/*
 * Holds lookup tables that link securities and markets to time-zone values and daylight-saving
 * membership, shared through the static instance. The two getters read the security tables while
 * holding _sync.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.ServiceBase.SecurityData;
namespace GalvaRia.ServiceBase.MarketData
{
	public class PublicDictionary
	{
		public int get_time_zone(Security code)
		{
			lock (_sync)
			{
				if (combinecode_to_time_zone.ContainsKey(code))
					return combinecode_to_time_zone[code];
			}
			// Returned for any security that has no entry in combinecode_to_time_zone.
			return -28800;
		}

		public bool get_time_daylights(Security code)
		{
			lock (_sync)
			{
				// Linear search through the list, so the cost grows with its length.
				if (combinecode_to_daylight.IndexOf(code) >= 0)
				{
					return true;
				}
			}
			return false;
		}
		public Dictionary<Security, int> combinecode_to_time_zone = new Dictionary<Security, int>();
		public Dictionary<Market, int> market_to_time_zone = new Dictionary<Market, int>();
		public List<Market> market_to_daylight = new List<Market>();

		//存在夏令时的标的
		public List<Security> combinecode_to_daylight = new List<Security>();

		//仅仅用于LOCK
		private object _sync = new object();

		private List<Market> _multiMarkets = new List<Market>
		{
			Markets.foreign_exchange,
			Markets.ZhengZhouFutures,
			Markets.ForeignFutures,
			Markets.PreciousMetal,
			Markets.ForeignFutures,
			Markets.DaLianFutures,
			Markets.ShangHaiFutures,
			Markets.ZhengZhouFutures,
			Markets.UsaIndex,
			Markets.IndexFuture,
			Markets.UCTF,
			Markets.UNXF,
			Markets.UCXF,
			Markets.UMEF
		};

		/// <summary>
		/// Callers share this object, but the public constructor still allows separate instances
		/// with their own empty tables.
		/// </summary>
		public static PublicDictionary instance = new PublicDictionary();
		public PublicDictionary()
		{

		}
	}
}

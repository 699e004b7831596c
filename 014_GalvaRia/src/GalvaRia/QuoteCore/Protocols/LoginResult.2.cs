/*
 * Wraps the key/value map from a login reply and derives success, server time and channel list
 * from it. Success means VerifyCode converts to 0. The clock offset is worked out on the first
 * read of ServerTime and kept after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.QuoteCore.Protocols
{
	public class LoginResult
	{
		public TimeSpan ClientServerTimeSpan { get; set; } = new TimeSpan(0);

		public DateTime ServerTime
		{
			get
			{
				// A zero offset means it has not been worked out yet. If the server sends 10:00:00
				// and local time is 10:00:05, the offset is 5 s and later reads return Now minus 5
				// s.
				if ( ClientServerTimeSpan.Ticks == 0 )
				{
					if ( ResultMap.TryGetValue("S-Time", out var ServerTime) )
					{
						var dateTimeServer = ProtocolTimeHelper.FromLegacyUnixSeconds(Convert.ToInt64(ServerTime));
						ClientServerTimeSpan = DateTime.Now - dateTimeServer;
						return dateTimeServer;
					}
					else
					{
						ProtocolLog.LogWarn("No Server time responsed. Use local machine time instead.");
						// Without S-Time the offset stays zero, so every read logs this warning
						// and returns local time.
						return DateTime.Now;
					}
				}
				else
				{
					return DateTime.Now - ClientServerTimeSpan;
				}
			}
		}

		public List<string> CbasChannels
		{
			get
			{
				if ( ResultMap.TryGetValue("S-AnlysisType", out var channels) )
				{
					return channels.Split(',').ToList();
				}
				// Returns null, not an empty list, when the key is missing.
				return null;
			}
		}

		public IDictionary<string, string> ResultMap { get; private set; }

		public bool IsSuccess
		{
			get
			{
				// Convert.ToInt32 throws on a VerifyCode that is not numeric, rather than
				// returning false.
				if ( ResultMap != null
					&& ResultMap.TryGetValue("VerifyCode", out var verify_code)
					&& Convert.ToInt32(verify_code) == 0 )
				{
					return true;
				}

				return false;
			}
		}

		public LoginResult(IDictionary<string, string> result_map)
		{
			ResultMap = result_map;
		}

		public string ToDebugString()
		{
			var result = string.Empty;
			foreach ( var i in ResultMap )
			{
				result += $"{i.Key} : {i.Value}" + "\n";
			}

			return result;
		}
	}
}

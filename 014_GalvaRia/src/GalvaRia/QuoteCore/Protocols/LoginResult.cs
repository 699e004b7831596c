/*
 * Wraps the key-value map returned by a login and reads typed facts from it: success status, a
 * comma-separated channel list and the server time. ServerTime measures the client-minus-server
 * offset on a call that finds the offset at zero and stores it in ClientServerTimeSpan, so later
 * calls derive server time from the local clock without reading the map again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Interop;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    public class LoginResult
    {
        private IDictionary<String, String> m_mapResultMap;

        private TimeSpan m_spTimeSpan = new TimeSpan(0);

        public LoginResult(IDictionary<String, String> result_map)
        {
            ResultMap = result_map;
        }

        public IDictionary<String, String> ResultMap
        {
            get => m_mapResultMap;
            private set => m_mapResultMap = value;
        }

        public TimeSpan ClientServerTimeSpan
        {
            get => m_spTimeSpan;
            set => m_spTimeSpan = value;
        }

        // The code below distinguishes between server time & client time, to correct display the time on the client.
        public DateTime ServerTime
        {
            get
            {
                // A zero offset means not yet measured; if the two clocks happen to match exactly,
                // the map is read again on the next call.
                if (ClientServerTimeSpan.Ticks == 0)
                {
                    if (ResultMap.TryGetValue(StringDecoder.GetString307(), out var value))
                    {
                        var serverTime = UnixTime.FromUnixSeconds(Convert.ToInt64(value));
                        // Example: with local time 10:00:05 and a server value five seconds
                        // earlier the offset is 5 s, so a later call at 10:01:00 returns 10:00:55.
                        ClientServerTimeSpan = DateTime.Now - serverTime;
                        return serverTime;
                    }

                    ProtocolLog.WriteWarn(StringDecoder.GetString308());
                    return DateTime.Now;
                }

                return DateTime.Now - ClientServerTimeSpan;
            }
        }

        public List<String> CbasChannels
        {
            get
            {
                if (ResultMap.TryGetValue(StringDecoder.GetString309(), out var value))
                    return value.Split(',').ToList();

                return null;
            }
        }

        public Boolean IsSuccess => ResultMap != null &&
                                    ResultMap.TryGetValue(StringDecoder.GetString310(), out var value) &&
                                    Convert.ToInt32(value) == 0;

        public String ToDebugString()
        {
            var result = string.Empty;

            foreach (var key_value_pair in ResultMap)
            {
                result += key_value_pair.Key + StringDecoder.GetString311() + key_value_pair.Value + StringDecoder.GetString76();
            }

            return result;
        }
    }
}

/*
 * Turns an adjustment setting and a volume flag into short protocol codes. Any RightStatus outside
 * the three mapped values throws ArgumentException.
 */
using System;
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData
{
    public class RightConverter
    {
        public static string ToProtocolString(RightStatus rights)
        {
            return rights switch
            {
                RightStatus.eADJUST_FORWARD => "Q",
                RightStatus.eADJUST_BACKWARD => "B",
                RightStatus.eNoRights => "",
                _ => throw new ArgumentException(),
            };
        }

        public static string VolumeToProtocolString(bool is_volume_fuquan)
        {
            // A false flag gives an empty string, the same as the no-rights case.
            if (is_volume_fuquan) return "V";
            return string.Empty;
        }
    }
}

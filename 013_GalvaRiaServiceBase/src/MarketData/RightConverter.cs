using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData;

public class RightConverter
{
    /// <summary>
    /// Exclude (no adjustment) maps to the empty string. Any value not listed throws ArgumentException.
    /// </summary>
    public static string ToProtocolString(RightStatus rights)
    {
        return rights switch
        {
            RightStatus.Backward => "B",
            RightStatus.Forward => "Q",
            RightStatus.Exclude => "",
            _ => throw new ArgumentException()
        };
    }

    public static string VolumeToProtocolString(bool is_volume_fuquan)
    {
        if (is_volume_fuquan)
            return "V";
        else
            return string.Empty;
    }
}

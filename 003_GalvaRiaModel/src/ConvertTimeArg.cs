/*
 * Holds the inputs for a time conversion: a timestamp, a DateTime that defaults to 1970-01-01,
 * daylight-saving flags, offsets that default to -28800, and a time-zone name.
 */
namespace GalvaRia.Model;

public class ConvertTimeArg
{
    public long TimeStamp { get; set; }

    public DateTime Time { get; set; } = new DateTime(1970, 1, 1);

    public bool IsDayLight { get; set; }

    public int TimeZone { get; set; } = -28800;

    public string TimeZoneStr { get; set; } = "Eastern Standard Time";

    public bool IsDayLightConvert { get; set; }

    public int TimeZoneConvert { get; set; } = -28800;
}

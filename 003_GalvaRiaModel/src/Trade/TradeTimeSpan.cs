namespace GalvaRia.Model;

/// <summary>
/// A trading session of a variety.
/// </summary>
public class TradeTimeSpan
{
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsNight { get; set; }
}

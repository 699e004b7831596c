namespace GalvaRia.Model;

/// <summary>
/// Margin of one lot, for a long and a short position.
/// </summary>
public class MarginInfo
{
    public double MarginLong { get; set; }
    public double MarginShort { get; set; }
}

namespace GalvaRia.Model;

/// <summary>
/// Direction of a position. None is returned when no direction can be determined.
/// </summary>
public enum PosSide
{
    None,
    Long,
    Short,
    Net,
}

namespace GalvaRia.Model;

/// <summary>
/// Open or close flag of an order or trade. None marks a missing (second) leg.
/// </summary>
public enum Offset
{
    None,
    Open,
    Close,
    CloseToday,
    CloseYesterday,
    ForceClose,
    ForceOff,
    LocalForceClose,
    CombPosition,
}

namespace GalvaRia.Model;

/// <summary>
/// Time or volume condition of an order: GFD (good for day), FAK (fill and kill), FOK (fill or kill), GIS (good in section).
/// </summary>
public enum OrderCommand
{
    None,
    GFD,
    FAK,
    FOK,
    GIS,
}

namespace GalvaRia.Model;

/// <summary>
/// Where an order was placed: in this trade session or in an earlier (history) session.
/// </summary>
public enum OrderSource
{
    Trade,
    History,
}

namespace GalvaRia.Trade.Abstractions;

/// <summary>
/// Constants of the condition-order trade API, grouped by area. No constant of WTAPI_COND is read
/// yet.
/// </summary>
public static class WtApiConst
{
    public static class WTAPI_COND
    {
    }
}

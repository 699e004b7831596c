namespace GalvaRia.Trade.Abstractions;

/// <summary>
/// Constants of the condition-order trade API, grouped by area. Interface/Trade/ConditionOrderModels.2.cs
/// imports WTAPI_COND statically; no constant of it is read yet.
/// </summary>
public static class WtApiConst
{
    public static class WTAPI_COND
    {
    }
}

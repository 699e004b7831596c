namespace GalvaRia.Model;

/// <summary>
/// Counter interface type that a condition-order account logs in with.
/// </summary>
public enum ConditionInterfaceType
{
    KcSouth,
    KcNorth,
    Gold,
    KingstarGoldenBroker,
}

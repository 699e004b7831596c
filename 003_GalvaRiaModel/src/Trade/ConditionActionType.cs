namespace GalvaRia.Model;

/// <summary>
/// Direction of a condition order on the condition-order gateway.
/// </summary>
public enum ConditionActionType
{
    None,
    Buy,
    Sell,
    Subscribe,
    Purchase,
    Redemption,
}

namespace GalvaRia.Model;

/// <summary>
/// Notice that the trigger price of a condition order changed.
/// </summary>
public class ConditionTriggerPriceChanged
{
    public string OrderNo { get; set; }
    public double TriggerPrice { get; set; }
}

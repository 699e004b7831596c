/*
 * Filters a condition order query by investor, broker, date span, status and condition type.
 */
namespace GalvaRia.Model;

/// <summary>
/// Query of condition orders.
/// </summary>
public class ConditionMultiQueryArg
{
    public string InvestorId { get; set; }
    public string BrokerId { get; set; }
    public uint StartDate { get; set; }
    public uint EndDate { get; set; }
    public ConditionOrderStatus ConditionStatus { get; set; }
    public uint ConditionType { get; set; }
}

/*
 * Filters a query of nested condition orders by investor, broker, date span, status, condition
 * type, order number and instrument type. ConditionOrderStatus.All selects every status.
 */
namespace GalvaRia.Model;

/// <summary>
/// Query of nested (complex) condition orders.
/// </summary>
public class ComplexConditionQueryArg
{
    public string InvestorId { get; set; }
    public string BrokerId { get; set; }
    public uint StartDate { get; set; }
    public uint EndDate { get; set; }
    public ConditionOrderStatus ConditionStatus { get; set; }
    public uint ConditionType { get; set; }
    public string OrderNo { get; set; }
    public ConditionInstrumentType InstrumentType { get; set; }
}

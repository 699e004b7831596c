namespace GalvaRia.Model;

/// <summary>
/// Query of the margin rates of a contract.
/// </summary>
public class GetContractMarginArg
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public HedgeFlag HedgeFlag { get; set; }
    public ProductClass ProductClass { get; set; }
}

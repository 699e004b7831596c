namespace GalvaRia.Model;

/// <summary>
/// Query of contracts. ProductClass None and Exchange NONE do not filter.
/// </summary>
public class GetContractArg
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
    public ProductClass ProductClass { get; set; }
}

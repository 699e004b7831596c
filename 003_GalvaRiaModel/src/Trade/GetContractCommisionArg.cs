namespace GalvaRia.Model;

/// <summary>
/// Query of the commission rates of a contract.
/// </summary>
public class GetContractCommisionArg
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
}

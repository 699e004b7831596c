namespace GalvaRia.Model;

/// <summary>
/// A contract, by its symbol and exchange.
/// </summary>
public class SymbolInfo
{
    public string Symbol { get; set; }
    public Exchange_F Exchange { get; set; }
}

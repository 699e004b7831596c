namespace GalvaRia.Model;

/// <summary>
/// Trading parameters of a broker.
/// </summary>
public class BrokerTradingParams
{
    public ProfitAlgorithm ProfitAlgorithm { get; set; }
}

namespace GalvaRia.Model;

/// <summary>
/// Customized rates of a user, current and new.
/// </summary>
public class QueryCustomizedRateRsp
{
    public double CommissionRate { get; set; }
    public int MarginRate { get; set; }
    public string NewCommissionRate { get; set; }
    public string NewMarginRate { get; set; }
}

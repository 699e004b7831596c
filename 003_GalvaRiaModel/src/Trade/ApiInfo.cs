namespace GalvaRia.Model;

/// <summary>
/// Gateway (front address) of a counter.
/// </summary>
public class ApiInfo
{
    public int ApiID { get; set; }
    public string ApiName { get; set; }
    public string TradeIP { get; set; }
    public string QuoteIP { get; set; }
    public string QueryIp { get; set; }
    public string DisplayIP { get; set; }
    public bool IsFens { get; set; }
}

/*
 * Describes one trading counter of a company. It holds its type, broker and authentication
 * settings, its extension settings and the gateways it can reach.
 */
namespace GalvaRia.Model;

/// <summary>
/// Trading counter of a company, with its gateways.
/// </summary>
public class Counter
{
    public int CounterID { get; set; }
    public string CounterName { get; set; }
    public CounterType CounterType { get; set; }
    public string AuthCode { get; set; }
    public string BrokerID { get; set; }
    public string AuthFile { get; set; }
    public string CertFile { get; set; }
    public string EntrustWay { get; set; }
    public CounterEx Extension { get; set; }
    public string OutCompanyID { get; set; }
    public string OutCounterID { get; set; }
    /// <summary>
    /// The gateway list starts empty rather than null.
    /// </summary>
    public List<ApiInfo> ApiInfos { get; set; } = new();
}

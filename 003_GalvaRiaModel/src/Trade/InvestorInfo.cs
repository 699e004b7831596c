namespace GalvaRia.Model;

/// <summary>
/// Investor information of a trade account.
/// </summary>
public class InvestorInfo
{
    public string InvestorID { get; set; }
    public string InvestorName { get; set; }
    public DateTime OpenDate { get; set; }
}

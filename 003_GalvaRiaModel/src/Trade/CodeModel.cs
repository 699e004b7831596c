/*
 * One row of the local contract code list. It holds search keys (short and full pinyin), market
 * identifiers, display and trade codes, and option fields.
 */
namespace GalvaRia.Model;

/// <summary>
/// A contract row of the local code database.
/// </summary>
public class CodeModel
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string Pinyin { get; set; }
    public string AllPinyin { get; set; }
    public string MarketNumber { get; set; }
    public string MarketCode { get; set; }
    public string DisplayCode { get; set; }
    public string TradeCode { get; set; }
    /// <summary>
    /// ExpiryDate is kept as a string, unlike the int dates of ContractInfo.
    /// </summary>
    public string ExpiryDate { get; set; }
    public string Subject { get; set; }
    public string Limits { get; set; }
    public string VarietyCode { get; set; }
    public string OriVarietyCode { get; set; }
    public ProductClass ProductClass { get; set; }
    public OptionSide OptionSide { get; set; }
    public double ExecutePrice { get; set; }
    public double TradeAmount { get; set; }
}

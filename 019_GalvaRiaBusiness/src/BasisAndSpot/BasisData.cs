/*
 * Plain record for one basis row: spot index, variety and contract names, dates and sources, plus
 * futures, close and settle prices with their basis values, rates and averages. Every value except
 * SpotIndexId is a string, so callers parse before doing arithmetic.
 */
namespace GalvaRia.Business.BasisAndSpot;

public class BasisData
{
    public string SpotIndexName { get; set; }
    public string VarietyName { get; set; }
    public string Name { get; set; }
    public string Contract { get; set; }
    public string DataSource { get; set; }
    public string SpotUpdTime { get; set; }
    public string TranDate { get; set; }
    public int SpotIndexId { get; set; }
    public string FuturesPrice { get; set; }
    public string FuturesConvertPrice { get; set; }
    public string ClosePrice { get; set; }
    public string SettlePrice { get; set; }
    public string CloseBasisValue { get; set; }
    public string SettleBasisValue { get; set; }
    public string CloseBasisRate { get; set; }
    public string SettleBasisRate { get; set; }
    public string DefaultValue { get; set; }
    public string AverageClose { get; set; }
    public string AverageSettle { get; set; }
}

/*
 * One ETF holding row with code, market, name and rate, all kept as strings.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid
{
  public class EtfHoldSharesStockMessage
  {
    public string Code { get; set; }
    public string Market { get; set; }
    public string Name { get; set; }
    public string Rate { get; set; }
  }
}

/*
 * Holds one stock's order info, code, market byte and a volume list.
 */
using System.Collections.Generic;

namespace GalvaRia.QuoteCore.Protocols
{
  public class StockOrderData
  {
    public HxStockOrderRank2 info;
    public string code;
    public byte Market;
    public List<int> volumes = new List<int>();
  }
}

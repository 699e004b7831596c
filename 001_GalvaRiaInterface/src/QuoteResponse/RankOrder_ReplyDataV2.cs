/*
 * Reply record of one ranked order row carrying time, price, count, record, total, option flags
 * and a volume list.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
  public class RankOrder_ReplyDataV2
  {
    public uint time;
    public double Price;
    public double Count;
    public uint record;
    public uint Total;
    public uint OrderOptions;
    public List<int> Volumes;
    public int ErrorCode;
    public string old_code;
    public byte old_market;

    /// <summary>
    /// ErrorCode, old_code and old_market are not set here and stay at 0, null and 0.
    /// </summary>
    public RankOrder_ReplyDataV2(uint ltime, double m_hxPrice, double m_hxCount, uint m_record, uint m_nTotal, uint m_lOrderOptions, List<int> lVolume)
    {
      this.time = ltime;
      this.Price = m_hxPrice;
      this.Count = m_hxCount;
      this.record = m_record;
      this.Total = m_nTotal;
      this.OrderOptions = m_lOrderOptions;
      this.Volumes = lVolume;
    }

    /// <summary>
    /// Keeps only the low 12 bits of record, so 0x1234 gives 0x234.
    /// </summary>
    public uint GetRecord()
    {
      return record & 0x0fff;
    }
  }
}

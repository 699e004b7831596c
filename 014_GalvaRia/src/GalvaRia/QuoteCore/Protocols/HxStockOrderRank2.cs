using System.Runtime.InteropServices;

namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
/// Head of one order queue in a stock order record (business types 10204 and 10205), 24 bytes
/// as sent; m_nOrderLength 4-byte order volumes follow it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HxStockOrderRank2
{
    public int m_lTime;
    public HxLong m_hxPrice;
    public HxLong m_hxCount;
    public int m_nRecord;
    public int m_nTotal;
    public int m_nOrderLength;
}

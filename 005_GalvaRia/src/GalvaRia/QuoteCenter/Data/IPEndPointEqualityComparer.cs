/*
 * Compares IP endpoints by address and port only, treating two nulls as equal and one null as
 * unequal.
 */
using System.Net;

namespace GalvaRia.QuoteCenter.Data;

internal sealed class IPEndPointEqualityComparer : IEqualityComparer<IPEndPoint>
{
    public bool Equals(IPEndPoint? x, IPEndPoint? y)
    {
        if (x is null && y is null)
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        return x.Address.Equals(y.Address) && x.Port == y.Port;
    }

    public int GetHashCode(IPEndPoint obj)
    {
        // XOR of the address and port hashes, so endpoints that are equal under Equals hash alike.
        return obj?.Address.GetHashCode() ^ obj?.Port.GetHashCode() ?? 0;
    }
}

/*
 * Holds a market breadth snapshot whose bucket counts give up, flat, down and total figures.
 */
namespace GalvaRia.Product.Pages;








/// <summary>
/// Buckets needs at least six entries: indices 0–4 count as up, 5 as flat, 6 onward as down, so
/// Total counts every bucket once.
/// </summary>
internal sealed record PanoramaBreadth(int[] Buckets, DateTime UpdatedAt, int? LimitUp, int? LimitDown)
{
    /// <summary>上涨家数（前5档，不含平盘）。</summary>
    internal int Up => Buckets.Take(5).Sum();

    /// <summary>平盘家数。</summary>
    internal int Flat => Buckets[5];

    /// <summary>下跌家数（后5档，不含平盘）。</summary>
    internal int Down => Buckets.Skip(6).Sum();

    /// <summary>总家数。</summary>
    internal int Total => Up + Flat + Down;
}

/*
 * Looks up numeric theme metrics such as radii, borders, padding, margins, gaps and shadow values
 * by key, and memoizes them. The indexer checks its cache, then asks ResourceMap quietly, and
 * stores only successful lookups. The named properties are thin wrappers that pass a
 * ComponentMetricKeys constant through the same indexer. Cached values stay until Reset clears
 * them, so a changed resource value is only seen after Reset.
 */
using System.Collections.Concurrent;
using Avalonia;

namespace GalvaRia.UI;

public class SourceDouble
{
    public static SourceDouble Current { get; set; } = new SourceDouble();

    private readonly ConcurrentDictionary<string, double> _cache = new();

    private SourceDouble() { }

    public double this[string doublekey]
    {
        get
        {
            // An empty key and a key that resolves nowhere both yield 0.0, which callers cannot
            // tell apart from a real zero metric.
            if (string.IsNullOrEmpty(doublekey))
                return 0.0;

            if (_cache.TryGetValue(doublekey, out double density))
                return density;

            // Misses are not stored, so an absent key is looked up again on every access and is
            // picked up once it appears.
            if (ResourceMap.TryFindResourceQuiet(doublekey, out double value))
            {
                _cache[doublekey] = value;
                return value;
            }

            return 0.0;
        }
    }

    /// <summary>
    /// Each accessor reads through the indexer on every call; none holds its own copy.
    /// </summary>
    public double RadiusXs => this[ComponentMetricKeys.RadiusXs];
    public double RadiusSm => this[ComponentMetricKeys.RadiusSm];
    public double RadiusMd => this[ComponentMetricKeys.RadiusMd];
    public double RadiusLg => this[ComponentMetricKeys.RadiusLg];
    public double RadiusFull => this[ComponentMetricKeys.RadiusFull];

    public double BorderXs => this[ComponentMetricKeys.BorderXs];
    public double BorderSm => this[ComponentMetricKeys.BorderSm];
    public double BorderMd => this[ComponentMetricKeys.BorderMd];

    public double PaddingXs => this[ComponentMetricKeys.PaddingXs];
    public double PaddingSm => this[ComponentMetricKeys.PaddingSm];
    public double PaddingMd => this[ComponentMetricKeys.PaddingMd];
    public double PaddingLg => this[ComponentMetricKeys.PaddingLg];

    public double MarginXs => this[ComponentMetricKeys.MarginXs];
    public double MarginSm => this[ComponentMetricKeys.MarginSm];
    public double MarginMd => this[ComponentMetricKeys.MarginMd];
    public double MarginLg => this[ComponentMetricKeys.MarginLg];

    public double GapXs => this[ComponentMetricKeys.GapXs];
    public double GapSm => this[ComponentMetricKeys.GapSm];
    public double GapMd => this[ComponentMetricKeys.GapMd];

    public double ShadowSmOffsetY => this[ComponentMetricKeys.ShadowSmOffsetY];
    public double ShadowSmBlur => this[ComponentMetricKeys.ShadowSmBlur];
    public double ShadowSmOpacity => this[ComponentMetricKeys.ShadowSmOpacity];

    public double ShadowMdOffsetY => this[ComponentMetricKeys.ShadowMdOffsetY];
    public double ShadowMdBlur => this[ComponentMetricKeys.ShadowMdBlur];
    public double ShadowMdOpacity => this[ComponentMetricKeys.ShadowMdOpacity];

    public double ShadowLgOffsetY => this[ComponentMetricKeys.ShadowLgOffsetY];
    public double ShadowLgBlur => this[ComponentMetricKeys.ShadowLgBlur];
    public double ShadowLgOpacity => this[ComponentMetricKeys.ShadowLgOpacity];

    public void Reset()
    {
        _cache.Clear();
    }
}

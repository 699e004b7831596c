/*
 * Serves font sizes, line heights, weight and families from theme resources. Sizes and line
 * heights go through a memoizing indexer keyed by FontKeys and LineHeightKeys constants, and the
 * values are held until Reset. Weight and families are looked up afresh on every access. IsBigger
 * and IsBiggest compare the cached Normal size with the current Themes.Fonts value.
 */
using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalvaRia.UI;

public class SourceFont
{
    public static SourceFont Current { get; set; }

    private readonly ConcurrentDictionary<string, double> _cache = new();

    static SourceFont()
    {
        Current = new SourceFont();
    }

    public double this[string fontkey]
    {
        get
        {
            // The first value obtained for a key is kept, so later resource changes are seen only
            // after Reset.
            return _cache.GetOrAdd(fontkey, key =>
                ResourceMap.FindResourceAs<double>(key));
        }
    }

    // Convenience properties
    public double Xxs => this[FontKeys.Xxs];
    public double Smallest => this[FontKeys.Smallest];
    public double Smaller => this[FontKeys.Smaller];
    public double Small => this[FontKeys.Small];
    public double Normal => this[FontKeys.Normal];
    public double Big => this[FontKeys.Big];
    public double Bigger => this[FontKeys.Bigger];
    public double Biggest => this[FontKeys.Biggest];

    public double LineHeight10 => this[LineHeightKeys.Height10];
    public double LineHeight12 => this[LineHeightKeys.Height12];
    public double LineHeight14 => this[LineHeightKeys.Height14];
    public double LineHeight15 => this[LineHeightKeys.Height15];
    public double LineHeight16 => this[LineHeightKeys.Height16];
    public double LineHeight18 => this[LineHeightKeys.Height18];
    public double LineHeight20 => this[LineHeightKeys.Height20];
    public double LineHeight24 => this[LineHeightKeys.Height24];
    public double LineHeight36 => this[LineHeightKeys.Height36];

    public FontWeight FontWeight => ResourceMap.FindResourceAs<FontWeight>(FontKeys.FontWeight);

    /// <summary>
    /// Falls back to a comma-separated family list ending in generic sans-serif when no family
    /// resource exists.
    /// </summary>
    public FontFamily DefaultFontFamily => ResourceMap.FindResourceAs<FontFamily>(FontKeys.Family) 
                                                ?? new FontFamily("PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif");

    public FontFamily JALSAVANJinRongTi => ResourceMap.FindResourceAs<FontFamily>(FontKeys.JALSAVANJinRongTi) 
                                                ?? DefaultFontFamily;

    /// <summary>
    /// Uses exact double equality: true only when the current Normal size is exactly 2.0 above the
    /// cached one, e.g. cached 14 and current 16.
    /// </summary>
    public bool IsBigger => Themes.Fonts[FontKeys.Normal] == Normal + 2.0;

    public bool IsBiggest => Themes.Fonts[FontKeys.Normal] == Normal + 4.0;

    public SourceFont() { }

    public void Reset()
    {
        _cache.Clear();
    }
}

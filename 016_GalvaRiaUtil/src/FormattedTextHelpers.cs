/*
 * Supports Avalonia text drawing. TypefaceCache keeps the Typeface for the most recently requested
 * FontFamily. FitFontSize shrinks a font size until a caller-measured width fits, and
 * MakeFormattedText builds the FormattedText to draw. FitFontSize receives its measurer as a
 * delegate, so its search logic needs no graphics objects.
 */
using System.Globalization;
using Avalonia.Media;

namespace GalvaRia.Util;

/// <summary>
/// 缓存 Avalonia Typeface 字符串解析及 FormattedText 构造。
/// </summary>
public sealed class TypefaceCache
{
    /// <summary>
    /// Holds a single entry, so asking for a different family replaces it, and alternating between
    /// two families rebuilds each time.
    /// </summary>
    private FontFamily? _fontFamily;
    private Typeface? _typeface;

    /// <summary>
    /// 获取与当前 FontFamily 对应的不可变 Typeface。
    /// </summary>
    public Typeface Resolve(FontFamily fontFamily)
    {
        ArgumentNullException.ThrowIfNull(fontFamily);

        // Rebuilt when the cache is empty or the family differs by Equals; style, weight and
        // stretch are always Normal.
        if (!_typeface.HasValue || !Equals(_fontFamily, fontFamily))
        {
            _fontFamily = fontFamily;
            _typeface = new Typeface(
                fontFamily,
                FontStyle.Normal,
                FontWeight.Normal,
                FontStretch.Normal);
        }

        if (!_typeface.HasValue)
        {
            throw new InvalidOperationException("Typeface 缓存初始化失败。");
        }

        return _typeface.Value;
    }

    /// <summary>
    /// 释放缓存，供测试或显式资源切换使用。
    /// </summary>
    public void Clear()
    {
        _fontFamily = null;
        _typeface = null;
    }
}

/// <summary>
/// 纯文本度量辅助方法，便于在无图形资源场景下测试缩放逻辑。
/// </summary>
public static class FormattedTextHelpers
{
    /// <summary>
    /// 在不低于最小字号的前提下，查找优先字号对应的第一个可容纳文本宽度。
    /// </summary>
    /// <param name="text">待绘制文本。</param>
    /// <param name="availableWidth">可用宽度。</param>
    /// <param name="preferredFontSize">优先字号。</param>
    /// <param name="minimumFontSize">最低字号。</param>
    /// <param name="measureWidth">按指定字号测量文本宽度的回调。</param>
    /// <returns>命中的字号与文本宽度。</returns>
    public static (double FontSize, double TextWidth) FitFontSize(string text,
        double availableWidth,
        double preferredFontSize,
        double minimumFontSize,
        Func<string, double, double> measureWidth)
    {
        ArgumentNullException.ThrowIfNull(measureWidth);
        if (!double.IsFinite(preferredFontSize) || preferredFontSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(preferredFontSize));
        }

        if (!double.IsFinite(minimumFontSize) || minimumFontSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumFontSize));
        }

        // If the minimum exceeds the preferred size, the preferred size becomes the floor and no
        // shrinking happens.
        var searchMinimum = Math.Min(preferredFontSize, minimumFontSize);
        var fontSize = preferredFontSize;
        var textWidth = measureWidth(text, fontSize);

        // Steps down one unit at a time and clamps the last step. With preferred 14 and minimum
        // 10.5, while the text stays too wide it measures at 14, 13, 12, 11 and 10.5, stopping at
        // the first size that fits. The result can still be wider than availableWidth once the
        // floor is reached.
        while (fontSize > searchMinimum && textWidth > availableWidth)
        {
            fontSize = Math.Max(searchMinimum, fontSize - 1);
            textWidth = measureWidth(text, fontSize);
        }

        return (fontSize, textWidth);
    }

    // <summary>
    // 创建指定字体、字号和画刷的格式化文本对象
    // </summary>
    // <param name="text">要绘制的文本内容</param>
    // <param name="brush">文本画刷</param>
    // <param name="size">字体大小</param>
    // <param name="typeface">字体对象</param>
    // <returns>配置好的格式化文本对象</returns>
    public static FormattedText MakeFormattedText(string text, IBrush brush, double size, Typeface typeface)
    {
        return new FormattedText( // 格式化文本对象
            text, // 要绘制的文本
            CultureInfo.CurrentCulture, // 当前文化信息
            FlowDirection.LeftToRight, // 文本流向从左到右
            typeface, // 字体对象
            size, // 字体大小
            brush // 文本画刷
        );
    }
}

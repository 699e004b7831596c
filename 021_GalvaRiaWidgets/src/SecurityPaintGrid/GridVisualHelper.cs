/*
 * Draws the text, header sort glyphs, grid lines and inline markers of a painted security grid,
 * and holds the shared pens, brushes and typefaces these use. Callers reach one shared instance
 * through Instance. DrawText and DrawHeaderText measure through GetOrCreateTextLayout, which keeps
 * TextLayout objects in an LRU cache keyed by text and format. They add an ellipsis when text
 * overflows the space left after padding, the main-contract label, the sort glyph and the
 * security-name badges, then place the result from the column's left edge, width and alignment.
 * Hit rectangles for the security name and note badge are written back onto the CellDataModel.
 * HandleThemeColorChanged rebuilds the static resources and drops cached layouts and width
 * estimates, so the next paint measures again.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.Business;
using GalvaRia.Business.QuoteMark;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 提供绘制表格时所需的视觉资源（画笔、画刷、文本格式）以及文本绘制、文本截断等辅助方法
/// </summary>
internal sealed class GridVisualHelper
{
    /// <summary>
    /// Guards only the first creation of the shared instance in Instance; drawing and cache access
    /// take no lock.
    /// </summary>
    private static readonly object _locker = new object();

    /// <summary>数据行高（单位：DIP）</summary>
    internal const Int32 ROWHEIGHT = 28;

    /// <summary>Current data row height, kept in step by GridDataProvider.RowHeight.</summary>
    internal double ActualRowHeight { get; set; } = ROWHEIGHT;

    /// <summary>表头行高固定高度（单位：DIP）</summary>
    internal const Int32 HEADER_HEIGHT = 23;

    /// <summary>文本内容左右边距的一半（单位：DIP）</summary>
    private const Int32 HALF_PADDING = 4;

    /// <summary>文本内容左右边距（单位：DIP）</summary>
    private const Int32 PADDING = HALF_PADDING * 2;

    /// <summary>用于截断文本时显示的省略号字符串</summary>
    private const String DOTSTRING = "...";

    /// <summary>
    /// Static initializers run in the order they are written. _defaultTypeface must stay above
    /// _mainText, because CreateMainText reads _defaultTypeface while it builds the label text.
    /// </summary>
    private static Typeface _defaultTypeface = CreateDefaultTypeface();
    private static FormattedText _mainText = CreateMainText();
    /// <summary>
    /// These pens and brushes are assigned once here and assigned again in HandleThemeColorChanged.
    /// Code that copies them keeps the old theme's values.
    /// </summary>
    private static Pen _mainContractPen = Themes.Pens.MakePen("Brush.BrandBlue7", 1);
    private static IBrush _mainContractBgBrush = Themes.Brushes["Brush.BrandBlue10"];
    private static Pen _noteBadgeBorderPen = Themes.Pens.MakePen("Brush.Border12", 1);
    private static Typeface _contentTypeface = CreateContentTypeface();
    private static Pen _linePen = Themes.Pens.MakePen("Brush.Border04", 1);

    /// <summary>
    /// These sizes read the theme's font table on every access, so they follow theme changes.
    /// Layouts built earlier stay cached under the old size until the cache is cleared.
    /// </summary>
    private static double HEADERICONTSIZE => Themes.Fonts[FontKeys.Smallest];
    private static double CONTENTFONTSIZE => Themes.Fonts[FontKeys.Smaller];
    private static double BADGEFONTSIZE => Themes.Fonts[FontKeys.Smallest];
    private const double SortGlyphSize = 10d;
    private const double SortGlyphGap = 2d;
    /// <summary>
    /// Width kept free for the sort glyph: a 10 DIP glyph plus a 2 DIP gap, 12 DIP in all. It is
    /// reserved at the right of a header cell.
    /// </summary>
    private const double SortGlyphCanvasSize = SortGlyphSize + SortGlyphGap;
    private const double InlineBadgeGap = 4d;
    private const double NumberBadgeWidth = 16d;
    private const double NumberBadgeHeight = 16d;
    private const double NumberBadgeCornerRadius = 3d;
    private const double NoteBadgeHeight = 16d;
    private const double NoteBadgeHorizontalPadding = 4d;
    private const double NoteBadgeMinWidth = 18d;
    private const double NoteBadgeCornerRadius = 3d;
    /// <summary>
    /// Sort glyph geometries are loaded on first use by GetSortGlyphGeometry and kept for the life
    /// of the process.
    /// </summary>
    private static Geometry? _sortAscGeometry;
    private static Geometry? _sortDescGeometry;
    private const Int32 TextCacheCapacity = 4096;

    /// <summary>
    /// Holds up to 4096 layouts and is given a callback that disposes a layout when the cache lets
    /// it go. A layout returned by GetOrCreateTextLayout should therefore not be disposed or kept
    /// by callers.
    /// </summary>
    private readonly FixedCapacityLruCache<GridTextLayoutCacheKey, TextLayout> _textCache = new(TextCacheCapacity, static layout => layout.Dispose());
    /// <summary>
    /// Average width of one character in the header and content fonts. TruncateTextIfNeeded uses
    /// these to guess a first cut length, and they are valid only while _charWidthCacheValid is
    /// true.
    /// </summary>
    private double _avgCharWidthHeader;
    private double _avgCharWidthContent;
    private Boolean _charWidthCacheValid;

    /// <summary>
    /// As a record struct the key compares all six members by value and hashes them together. Two
    /// cells with the same text but a different colour, weight, underline, size or typeface role
    /// get separate layouts.
    /// </summary>
    private readonly record struct GridTextLayoutCacheKey(string Text, double FontSize, bool IsBold, bool IsUnderline, Color BrushColor, GridTextTypefaceRole TypefaceRole)
    {
        // 颜色、字体角色和基础格式共同组成布局缓存键。
        // 只有这些输入都相同，才能安全复用同一个文本布局对象。
    }

    /// <summary>
    /// GridVisualHelper 实例
    /// </summary>
    internal static GridVisualHelper Instance
    {
        get
        {
            // Double-checked creation: the first check avoids taking the lock on every paint, and
            // the check inside the lock stops two threads that both saw null from creating two
            // instances.
            if (_gridVisualhelper == null)
            {
                lock (_locker)
                {
                    if (_gridVisualhelper == null)
                    {
                        _gridVisualhelper = new GridVisualHelper();
                    }
                }
            }

            return _gridVisualhelper;
        }
    }
    private static GridVisualHelper? _gridVisualhelper;

    /// <summary>
    /// The private constructor means the only instance is the one built in Instance.
    /// </summary>
    private GridVisualHelper() { }

    /// <summary>
    /// 清除布局缓存（供外部在主题等字体级属性变化时手动触发）
    /// </summary>
    internal void InvalidateTextCache()
    {
        // Clears only the layouts. The average character widths are reset by
        // HandleThemeColorChanged instead.
        _textCache.Clear();
    }

    /// <summary>
    /// 从缓存获取或创建 TextLayout，复用同内容同格式的文本布局以避免每帧重建
    /// </summary>
    /// <param name="text">文本内容</param>
    /// <param name="brush">文本画刷（参与缓存键比较）</param>
    /// <param name="fontSize">字号</param>
    /// <param name="isBold">是否加粗（参与缓存键比较，区分同文本不同粗细）</param>
    /// <param name="isUnderline">是否下划线（参与缓存键比较，区分同文本不同装饰）</param>
    /// <param name="useFinancialTypeface">行情值是否使用财经字体</param>
    /// <returns>文本布局</returns>
    private TextLayout GetOrCreateTextLayout(string text, IBrush brush, double fontSize, bool isBold = false, bool isUnderline = false,
        bool useFinancialTypeface = false)
    {
        // 将输入格式折叠为不可变键，命中后跳过文本布局构造。
        // 设计思路：键记录文本策略而不是已经创建好的 Typeface；
        // 这样主题字体变化时，只需要让布局缓存整体失效，不需要重建所有格键。
        // 取颜色比较可锁定纯色画刷；非纯色说明调用点违背了缓存契约
        Color brushColor = brush is ISolidColorBrush solidBrush ? solidBrush.Color : Colors.Transparent;
        // The key stores the typeface role instead of a Typeface object. Cached entries stay
        // comparable after the static typefaces are replaced, and clearing the cache is enough to
        // pick up new fonts.
        GridTextTypefaceRole typefaceRole = useFinancialTypeface ? GridTextTypefaceRole.Financial : GridTextTypefaceRole.Default;
        var cacheKey = new GridTextLayoutCacheKey(text, fontSize, isBold, isUnderline, brushColor, typefaceRole);

        if (_textCache.TryGetValue(cacheKey, out TextLayout layout))
        {
            return layout;
        }

        // 只有缓存未命中时才选择具体 Typeface 并创建 TextLayout。
        // 这样可以把 Avalonia 的文本排版成本控制在首次出现或格式发生变化时。
        Typeface baseTypeface = useFinancialTypeface ? _contentTypeface : _defaultTypeface;
        // Bold is made by copying the base typeface's family, style and stretch with a bold
        // weight, so bold and regular text in one column share a family.
        Typeface typeface = isBold
            ? new Typeface(baseTypeface.FontFamily, baseTypeface.Style, FontWeight.Bold, baseTypeface.Stretch)
            : baseTypeface;

        // NoWrap with no trimming keeps each layout to a single line at its natural width. All
        // shortening is done here by building a new layout with a shorter string.
        var newLayout = new TextLayout(text, typeface, fontSize, brush, TextAlignment.Left, TextWrapping.NoWrap,
            TextTrimming.None, textDecorations: isUnderline ? TextDecorations.Underline : null);

        _textCache.Add(cacheKey, newLayout);

        return newLayout;
    }

    /// <summary>
    /// 创建内容字体（财经字体），用于正文数据
    /// </summary>
    private static Typeface CreateContentTypeface() => new Typeface(Themes.Fonts.JALSAVANJinRongTi, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    /// <summary>
    /// 创建默认字体，用于表头和固定内容
    /// </summary>
    private static Typeface CreateDefaultTypeface() => new Typeface(Themes.Fonts.DefaultFontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    private static FormattedText CreateMainText() => FormattedTextHelpers.MakeFormattedText("主", Themes.Brushes["Brush.BrandBlue1"], Themes.Fonts[FontKeys.Smallest], _defaultTypeface);

    /// <summary>
    /// 惰性计算并缓存表头字体与正文字体下的字符平均宽度。
    /// </summary>
    private void EnsureCharWidthCache()
    {
        if (_charWidthCacheValid)
        {
            return;
        }

        // 两种字体需要分别估算，避免默认表头字体和行情数字字体的宽度互相影响。
        var charSample = "国国国国国国国国";

        // Both sample layouts go through the shared layout cache, so after a cache clear they are
        // measured again only if the flag below was also reset.
        var headerLayout = this.GetOrCreateTextLayout(charSample, Themes.Brushes["Brush.TextSecondary"], HEADERICONTSIZE);
        _avgCharWidthHeader = headerLayout.Width / charSample.Length;

        var contentLayout = this.GetOrCreateTextLayout(charSample, Themes.Brushes["Brush.TextSecondary"], CONTENTFONTSIZE,
            useFinancialTypeface: true);
        _avgCharWidthContent = contentLayout.Width / charSample.Length;

        // 两种字体的平均宽度都已准备好。
        _charWidthCacheValid = true;
    }

    /// <summary>
    /// 绘制横线
    /// </summary>
    /// <param name="dc">绘图上下文</param>
    /// <param name="left">左侧锚点</param>
    /// <param name="right">右侧锚点</param>
    internal void DrawLine(DrawingContext dc, Point left, Point right)
    {
        // Y is rounded and then moved by half a unit, so a 1 DIP pen centered there covers exactly
        // one pixel row at scale 1. For example, Y 10.3 becomes 10, then 9.5, and the line covers
        // 9 to 10. X gets the same half-unit shift.
        var y1 = Math.Round(left.Y);
        var y2 = Math.Round(right.Y);

        dc.DrawLine(_linePen, new Point(left.X - 0.5, y1 - 0.5), new Point(right.X - 0.5, y2 - 0.5));
    }

    /// <summary>
    /// 绘制可见的单元格文本（含表头排序图标）
    /// </summary>
    /// <param name="dc">绘图上下文</param>
    /// <param name="cellData">单元格数据模型</param>
    /// <param name="leftRectWidth">单元格左侧边界 X 坐标</param>
    /// <param name="alignment">列对齐方式</param>
    /// <param name="columnWidth">列宽（单位：DIP）</param>
    /// <param name="top">单元格顶部 Y 坐标</param>
    /// <param name="isHeader">是否为表头单元格</param>
    /// <param name="headerSortAscending">表头排序方向；null 表示当前列未参与单列排序。</param>
    /// <param name="rowHeight">数据行高度</param>
    internal void DrawText(DrawingContext dc, CellDataModel cellData, double leftRectWidth,
        ColumnAlignment alignment, int columnWidth, double top, bool isHeader, bool? headerSortAscending = null,
        double rowHeight = ROWHEIGHT)
    {
        // Empty cells draw nothing at all, including no sort glyph, main-contract label or name
        // badges.
        if (String.IsNullOrEmpty(cellData.DisplayText)) return;

        // 表头单列排序才需要预留排序符号空间。
        var reserveSortGlyph = isHeader && headerSortAscending.HasValue;

        // 计算绘制参数
        var drawingParams = this.CalculateDrawingParameters(cellData, columnWidth, isHeader, reserveSortGlyph, rowHeight);

        // 计算文本位置
        var textLocation = this.CalculateTextPosition(leftRectWidth, columnWidth, alignment, cellData.QuoteField, drawingParams);

        // 绘制文本
        DrawTextLayout(dc, drawingParams.TextLayout, textLocation, top, drawingParams.RowHeight, cellData);

        // 绘制排序图标
        if (reserveSortGlyph)
        {
            // The glyph starts 2 DIP after the drawn text. With right alignment the text was
            // already pushed left by the reserved width, so the glyph lands inside that reserved
            // space.
            DrawHeaderSortGlyph(dc, textLocation + drawingParams.TextLayout.Width + SortGlyphGap, top, drawingParams.RowHeight, headerSortAscending!.Value, cellData.ForegroundBrush);
        }

        // 绘制主力合约标记
        if (cellData.IsShowMainContractBorder)
        {
            // Right edge of the cell minus the sort-glyph and badge area. DrawMainContractBorder
            // uses it as the anchor when the text has been cut.
            var rightRectWidth = leftRectWidth + columnWidth - drawingParams.TrailingReservedWidth;
            this.DrawMainContractBorder(dc, textLocation, top, drawingParams, rightRectWidth);
        }

        // 绘制证券名称右侧标记
        if (!isHeader && cellData.QuoteField.FieldID == QuoteFields.security_name.FieldID) DrawSecurityNameBadges(dc, cellData, leftRectWidth, columnWidth, top, drawingParams.SecurityNameBadge, drawingParams.RowHeight);
    }

    /// <summary>
    /// 绘制可见表头文字和可选排序符号。
    /// </summary>
    /// <param name="dc">绘图上下文。</param>
    /// <param name="cellData">表头单元格数据模型。</param>
    /// <param name="visibleCell">可见表头矩形。</param>
    /// <param name="alignment">列对齐方式。</param>
    /// <param name="top">表头顶部 Y 坐标。</param>
    /// <param name="headerSortAscending">表头排序方向；null 表示当前列未参与单列排序。</param>
    internal void DrawHeaderText(DrawingContext dc, CellDataModel cellData, Rect visibleCell,
        ColumnAlignment alignment, double top, bool? headerSortAscending = null)
    {
        // A header with no visible width, for example one scrolled fully out of view, is skipped
        // before any measuring.
        if (String.IsNullOrEmpty(cellData.DisplayText) || visibleCell.Width <= 0)
        {
            return;
        }

        var reservedWidth = headerSortAscending is null ? 0 : SortGlyphCanvasSize;
        var horizontalPadding = PADDING;
        var textLayout = this.GetOrCreateTextLayout(cellData.DisplayText, cellData.ForegroundBrush, HEADERICONTSIZE, cellData.IsBold, cellData.IsUnderLine);
        // Padding is first 8 DIP on each side. Example: a 60 DIP header with a sort glyph leaves
        // 60 − 16 − 12 = 32 DIP. A 40 DIP title then tries 4 DIP padding, which gives 60 − 8 − 12
        // = 40 DIP, and it fits uncut.
        var availableWidth = visibleCell.Width - horizontalPadding * 2 - reservedWidth;

        // 长中文表头优先压紧左右 padding，尽量把空间让给文本本身。
        if (textLayout.Width > availableWidth)
        {
            horizontalPadding = HALF_PADDING;
            availableWidth = visibleCell.Width - horizontalPadding * 2 - reservedWidth;
            textLayout = TruncateHeaderText(cellData, textLayout, availableWidth);
        }

        // Null means not even "..." fits, so the header is left blank.
        if (textLayout is null)
        {
            return;
        }

        var textLeft = alignment is ColumnAlignment.Right || (alignment == ColumnAlignment.Auto && !IsLeftAlignedField(cellData.QuoteField))
            ? visibleCell.Right - horizontalPadding - reservedWidth - textLayout.Width
            : visibleCell.Left + horizontalPadding;

        // The clip keeps text and glyph inside the visible part of a partly scrolled header cell.
        using (dc.PushClip(visibleCell))
        {
            DrawTextLayout(dc, textLayout, textLeft, top, HEADER_HEIGHT, cellData);
            if (headerSortAscending.HasValue)
            {
                DrawHeaderSortGlyph(dc, textLeft + textLayout.Width + SortGlyphGap, top, HEADER_HEIGHT, headerSortAscending.Value, cellData.ForegroundBrush);
            }
        }
    }

    private TextLayout? TruncateHeaderText(CellDataModel cellData, TextLayout textLayout, double availableWidth)
    {
        // Returns the layout unchanged when it already fits the narrower space with half padding.
        if (textLayout.Width <= availableWidth)
        {
            return textLayout;
        }

        var dotLayout = this.GetOrCreateTextLayout(DOTSTRING, cellData.ForegroundBrush, HEADERICONTSIZE, cellData.IsBold, cellData.IsUnderLine);
        if (dotLayout.Width > availableWidth)
        {
            return null;
        }

        // 中文表头复合字符要按组合边界截断，避免重音字符被拆开绘制。
        var cachedTextIndexes = StringInfo.ParseCombiningCharacters(cellData.DisplayText);

        // 用二分在可见字符数中寻找最长可放入文本。
        var lowerBound = 0;
        // The search runs over the count of text elements kept before "...". Since the full text
        // is known not to fit, the most it can keep is all elements but one. Index 0 stands for
        // "..." alone, which is the layout held in dotLayout.
        var upperBound = cachedTextIndexes.Length - 1;
        while (lowerBound < upperBound)
        {
            // The middle rounds up so lowerBound always moves when a probe fits and the loop ends.
            // With 5 elements the probes start at 2, then 3 or 1. Each probe keeps the text up to
            // the start of element middle, so a combining sequence is never split.
            var middle = lowerBound + ((upperBound - lowerBound + 1) / 2);
            var prefix = string.Concat(cellData.DisplayText.AsSpan(0, cachedTextIndexes[middle]), DOTSTRING.AsSpan());
            var prefixLayout = this.GetOrCreateTextLayout(prefix, cellData.ForegroundBrush, HEADERICONTSIZE, cellData.IsBold, cellData.IsUnderLine);
            if (prefixLayout.Width <= availableWidth)
            {
                lowerBound = middle;
                // dotLayout always holds the longest fitting candidate found so far, and that is
                // what the method returns.
                dotLayout = prefixLayout;
            }
            else
            {
                upperBound = middle - 1;
            }
        }

        return dotLayout;
    }
    /// <summary>
    /// 计算绘制参数
    /// </summary>
    /// <param name="cellData">单元格数据</param>
    /// <param name="columnWidth">列宽</param>
    /// <param name="isHeader">是否为表头</param>
    /// <returns>绘制参数</returns>
    private DrawingParameters CalculateDrawingParameters(CellDataModel cellData, Int32 columnWidth, Boolean isHeader,
        Boolean reserveSortGlyph, double dataRowHeight)
    {
        // 计算基础字体大小和行高
        var fontSize = isHeader ? HEADERICONTSIZE : CONTENTFONTSIZE;
        // Headers use the fixed 23 DIP height whatever row height the caller passes.
        var rowHeight = isHeader ? HEADER_HEIGHT : dataRowHeight;

        // 仅对非表头且非证券名称的正文启用财经字体，其余列保持默认字体。
        var useFinancialTypeface = ShouldUseFinancialTypeface(cellData.QuoteField, isHeader);

        // Badge sizes are worked out only for body cells of the security-name column. For any
        // other cell the default value has a TotalWidth of 0 and no badges.
        var securityNameBadge = isHeader || cellData.QuoteField.FieldID != QuoteFields.security_name.FieldID ? default : CalculateSecurityNameBadgeParameters(cellData, columnWidth);
        // Adds a 4 DIP gap between the text and the badges, but only when some badge is shown. The
        // 12 DIP sort-glyph area is then added on top.
        var trailingReservedWidth = securityNameBadge.TotalWidth > 0d ? securityNameBadge.TotalWidth + InlineBadgeGap : 0d;
        if (reserveSortGlyph)
        {
            trailingReservedWidth += SortGlyphCanvasSize;
        }

        // 根据单元格状态创建基础格式文本。
        var textLayout = this.GetOrCreateTextLayout(cellData.DisplayText, cellData.ForegroundBrush, fontSize,
            cellData.IsBold, cellData.IsUnderLine, useFinancialTypeface);
        // The label's width counts the 4 DIP gap, and the main-contract rectangle is drawn at that
        // full width.
        var mainLabelWidth = cellData.IsShowMainContractBorder ? _mainText.Width + InlineBadgeGap : 0d;

        // 根据列宽和右侧辅助区域截断文本，再交给绘制方法居中偏移。
        var (finalTextLayout, isDotVisible) = this.TruncateTextIfNeeded(cellData.DisplayText, textLayout,
            cellData.ForegroundBrush, fontSize, columnWidth, mainLabelWidth, trailingReservedWidth,
            cellData.IsBold, cellData.IsUnderLine, useFinancialTypeface);

        return new DrawingParameters
        {
            TextLayout = finalTextLayout,
            RowHeight = rowHeight,
            MainLabelWidth = mainLabelWidth,
            IsDotVisible = isDotVisible,
            TrailingReservedWidth = trailingReservedWidth,
            SecurityNameBadge = securityNameBadge
        };
    }

    /// <summary>
    /// 判断指定列的正文是否应该使用财经字体样式
    /// </summary>
    internal static bool ShouldUseFinancialTypeface(QuoteField field, bool isHeader)
    {
        // The security-name column and all headers use the default typeface. All other body text
        // uses the financial typeface.
        return !isHeader && !field.Equals(QuoteFields.security_name);
    }

    /// <summary>
    /// 如果需要则截断文本
    /// </summary>
    /// <param name="originalText">原始文本</param>
    /// <param name="textLayout">文本格式</param>
    /// <param name="brush">着色器</param>
    /// <param name="fontSize">字体大小</param>
    /// <param name="columnWidth">列宽</param>
    /// <param name="mainLabelWidth">主力标记宽度</param>
    /// <param name="trailingReservedWidth">右侧辅助区域总宽度</param>
    /// <param name="isBold">是否加粗</param>
    /// <param name="isUnderline">是否下划线</param>
    /// <returns>截断后的文本格式和是否显示省略号</returns>
    private (TextLayout TextLayout, bool IsDotVisible) TruncateTextIfNeeded(string originalText, TextLayout textLayout,
        IBrush brush, double fontSize, Int32 columnWidth, double mainLabelWidth, double trailingReservedWidth,
        bool isBold, bool isUnderline, bool useFinancialTypeface)
    {
        // 正文不会被右侧标记遮挡时保留原始布局
        var availableWidth = columnWidth - PADDING - mainLabelWidth - trailingReservedWidth - HALF_PADDING;
        // The first test uses 8 DIP of left padding and 4 DIP on the right. If the text fits,
        // IsDotVisible is false and CalculateTextPosition uses the full 8 DIP gap.
        if (textLayout.Width <= availableWidth)
        {
            return (textLayout, false);
        }

        // 需要截断时左侧只保留半个边距。
        availableWidth = columnWidth - HALF_PADDING - mainLabelWidth - trailingReservedWidth - HALF_PADDING;

        // The ellipsis is measured in the regular weight, while the final candidates below are
        // measured with the cell's bold and underline settings.
        var dotLayout = this.GetOrCreateTextLayout(DOTSTRING, brush, fontSize, useFinancialTypeface: useFinancialTypeface);
        var dotWidth = dotLayout.Width;
        var remainingWidth = availableWidth - dotWidth;

        // 如果连省略号都放不下，则只显示一个点
        if (remainingWidth <= 0)
        {
            return (this.GetOrCreateTextLayout(".", brush, fontSize, useFinancialTypeface: useFinancialTypeface), true);
        }

        // 计算大概截断位置
        // Use cached character width data to estimate growth/shrink steps and avoid redundant width calculation.
        this.EnsureCharWidthCache();

        // A font size at or above the content size uses the content average; a smaller one uses
        // the header average.
        var avgCharWidth = fontSize >= CONTENTFONTSIZE ? _avgCharWidthContent : _avgCharWidthHeader;
        // Continuing the example: with "..." 9 DIP wide, 63 DIP remain. At an average of 12 DIP
        // per character the first guess is 5 characters, never less than 1 and never more than the
        // text's length.
        var charactersThatFit = Math.Max(1, (int)(remainingWidth / avgCharWidth));

        // 确保不超出文本长度
        charactersThatFit = Math.Min(charactersThatFit, originalText.Length);

        // 从估算的位置开始逐步调整，避免二分查找时添加省略号的性能问题
        var truncatedText = originalText.Substring(0, charactersThatFit);
        var result = this.GetOrCreateTextLayout(truncatedText + DOTSTRING, brush, fontSize, isBold, isUnderline, useFinancialTypeface);

        // 如果估算的长度太长，逐步减少
        while (result.Width > availableWidth && charactersThatFit > 1)
        {
            // 根据超出程度决定减少步长，减少循环次数
            var decrement = charactersThatFit > 4 ? 2 : 1;
            charactersThatFit = Math.Max(1, charactersThatFit - decrement);
            truncatedText = originalText.Substring(0, charactersThatFit);
            result = this.GetOrCreateTextLayout(truncatedText + DOTSTRING, brush, fontSize, isBold, isUnderline, useFinancialTypeface);
        }

        // 如果还有空间容纳更多字符，尝试增加一个字符
        while (charactersThatFit < originalText.Length)
        {
            var testText = originalText.Substring(0, charactersThatFit + 1);
            var testResult = this.GetOrCreateTextLayout(testText + DOTSTRING, brush, fontSize, isBold, isUnderline, useFinancialTypeface);

            if (testResult.Width <= availableWidth)
            {
                charactersThatFit++;
                result = testResult;
            }
            else
            {
                break;
            }
        }

        // 处理特殊情况：没有空间显示任何文本
        if (charactersThatFit == 0)
        {
            return (this.GetOrCreateTextLayout(".", brush, fontSize, useFinancialTypeface: useFinancialTypeface), true);
        }

        return (result, true);
    }

    /// <summary>
    /// 计算文本位置
    /// </summary>
    /// <param name="leftRectWidth">左侧矩形宽度</param>
    /// <param name="columnWidth">列宽</param>
    /// <param name="alignment">对齐方式</param>
    /// <param name="field">字段</param>
    /// <param name="parameters">绘制参数</param>
    /// <returns>文本位置</returns>
    private double CalculateTextPosition(double leftRectWidth, Int32 columnWidth,
        ColumnAlignment alignment, QuoteField field, DrawingParameters parameters)
    {
        // The gap matches the left padding TruncateTextIfNeeded used: 4 DIP after a cut, 8 DIP
        // otherwise. Right-aligned text then ends just before the main label and the trailing
        // reserved area.
        var gaps = parameters.IsDotVisible ? HALF_PADDING : PADDING;
        var rightAlignedLocation = leftRectWidth + columnWidth - parameters.TextLayout.Width -
                                   parameters.MainLabelWidth - parameters.TrailingReservedWidth - gaps;
        var leftAlignedLocation = leftRectWidth + gaps;

        // Auto resolves per field: code, name, industry, LKYY and original code columns align
        // left, and every other field aligns right. Any value besides Auto and Right aligns left.
        return alignment switch
        {
            ColumnAlignment.Auto => IsLeftAlignedField(field) ? leftAlignedLocation : rightAlignedLocation,
            ColumnAlignment.Right => rightAlignedLocation,
            _ => leftAlignedLocation
        };
    }

    private static bool IsLeftAlignedField(QuoteField field)
    {
        return field.Equals(QuoteFields.full_code)
               || field.Equals(QuoteFields.security_name)
               || field.Equals(QuoteFields.LKYY)
               || field.Equals(QuoteFields.industry)
               || field.Equals(QuoteFields.original_code);
    }

    /// <summary>
    /// 绘制文本布局
    /// </summary>
    /// <param name="dc">绘图上下文</param>
    /// <param name="textLayout">文本格式</param>
    /// <param name="textLocation">文本位置</param>
    /// <param name="top">顶部位置</param>
    /// <param name="rowHeight">行高</param>
    /// <param name="cellData">单元格数据</param>
    private static void DrawTextLayout(DrawingContext dc, TextLayout textLayout, double textLocation,
        double top, Double rowHeight, CellDataModel cellData)
    {
        // Centers the layout vertically. For example, a 16 DIP layout in a 28 DIP row starts 6 DIP
        // below the row top.
        var topPosition = top + (rowHeight - textLayout.Height) / 2;

        // 用于判断鼠标悬浮在代码列时能否弹窗
        if (cellData.QuoteField.FieldID == QuoteFields.security_name.FieldID)
        {
            // The rectangle is taken from the text as actually drawn, after any cut and alignment,
            // so hover checks match what the user sees.
            cellData.SecurityNameRect = new Rect(textLocation, topPosition, textLayout.Width,
                textLayout.Height);
        }

        // 绘制文本
        textLayout.Draw(dc, new Point(textLocation, topPosition));
    }

    private static void DrawHeaderSortGlyph(DrawingContext dc, double left, double top, double rowHeight, Boolean ascending, IBrush brush)
    {
        var glyph = GetSortGlyphGeometry(ascending);
        if (glyph is null)
        {
            return;
        }

        // The icon geometry is drawn at 10/12 of its size. With row vectors the scale applies
        // before the translation, so the offset itself is not scaled. In a 23 DIP header the glyph
        // top is 6.5 DIP below the cell top.
        const double scale = SortGlyphSize / SortGlyphCanvasSize;
        var glyphTop = top + ((rowHeight - SortGlyphSize) / 2);
        var transform = Matrix.CreateScale(scale, scale)
            * Matrix.CreateTranslation(left, glyphTop);

        using (dc.PushTransform(transform))
        {
            dc.DrawGeometry(brush, null, glyph);
        }
    }

    private static Geometry? GetSortGlyphGeometry(Boolean ascending)
    {
        // Only successful lookups are cached. A null result is looked up again on the next paint,
        // so icons loaded later are still picked up.
        var cachedGlyph = ascending ? _sortAscGeometry : _sortDescGeometry;
        if (cachedGlyph is not null)
        {
            return cachedGlyph;
        }

        var resources = Application.Current;
        if (resources is null)
        {
            return null;
        }

        var key = ascending ? IconKeys.CommonSortAsc : IconKeys.CommonSortDesc;
        // On a miss the icon set is loaded and the lookup is tried once more. If that also fails,
        // or the resource is not a Geometry, no glyph is drawn.
        if (!resources.Resources.TryGetResource(key, null, out var resource))
        {
            // The grid may be touched before the app bootstrap has loaded the icons.
            GalvaRiaUiInstaller.EnsureFigmaIconsLoaded();
            if (!resources.Resources.TryGetResource(key, null, out resource))
            {
                return null;
            }
        }

        if (resource is not Geometry geometry)
        {
            return null;
        }

        if (ascending)
        {
            _sortAscGeometry = geometry;
        }
        else
        {
            _sortDescGeometry = geometry;
        }

        return geometry;
    }

    private SecurityNameBadgeParameters CalculateSecurityNameBadgeParameters(CellDataModel cellData, Int32 columnWidth)
    {
        var badgeParameters = new SecurityNameBadgeParameters
        {
            NumberMarkIndex = cellData.SecurityNameNumberBadgeIndex < 0 ? null : cellData.SecurityNameNumberBadgeIndex
        };

        // Badges may use the column width less the 4 DIP right padding. The 16 DIP number badge
        // comes out of that space first.
        var remainingWidth = Math.Max(0d, columnWidth - HALF_PADDING);
        var totalWidth = 0d;
        if (badgeParameters.HasNumberBadge)
        {
            totalWidth += NumberBadgeWidth;
            remainingWidth = Math.Max(0d, remainingWidth - NumberBadgeWidth);
        }

        // 备注是“可选补充信息”，不能为了塞小框去挤压正文和主力标。
        // 只有当前列仍然宽到足以容纳一个最小胶囊时，才允许显示备注缩略文字。
        if (!String.IsNullOrEmpty(cellData.SecurityNameNoteBadgeText))
        {
            // Example: a 60 DIP column with a number badge leaves 56 − 16 = 40 DIP, then 36 DIP
            // after the gap. A 20 DIP note wants 20 + 8 = 28 DIP and gets it, so TotalWidth is 16
            // + 28 + 4 = 48 DIP.
            var maxNoteWidth = Math.Max(0d, remainingWidth - (badgeParameters.HasNumberBadge ? InlineBadgeGap : 0d));
            if (maxNoteWidth >= NoteBadgeMinWidth)
            {
                var noteTextLayout = this.GetOrCreateTextLayout(cellData.SecurityNameNoteBadgeText, Themes.Brushes["Brush.TextSecondary"], BADGEFONTSIZE);
                var desiredNoteWidth = noteTextLayout.Width + NoteBadgeHorizontalPadding * 2;
                badgeParameters.NoteTextLayout = noteTextLayout;
                // The note width is clamped between the 18 DIP minimum and the space left. A note
                // text wider than its badge is cut off by the clip in DrawNoteBadge.
                badgeParameters.NoteBadgeWidth = Math.Max(NoteBadgeMinWidth, Math.Min(maxNoteWidth, desiredNoteWidth));
                totalWidth += badgeParameters.NoteBadgeWidth + (badgeParameters.HasNumberBadge ? InlineBadgeGap : 0d);
            }
        }

        badgeParameters.TotalWidth = totalWidth;
        return badgeParameters;
    }

    private void DrawSecurityNameBadges(DrawingContext dc, CellDataModel cellData, double leftRectWidth, Int32 columnWidth,
        double top, SecurityNameBadgeParameters badgeParameters, double rowHeight)
    {
        // Cleared on every paint so a note rectangle from an earlier frame cannot outlive a badge
        // that is no longer drawn.
        cellData.SecurityNameNoteBadgeRect = default;
        if (!badgeParameters.HasNumberBadge && !badgeParameters.HasNoteBadge)
        {
            return;
        }

        // Badges are placed right to left from the cell's right padding, note first and then
        // number. In the 60 DIP example the note covers left + 8 to 36, the gap runs to 40, and
        // the number badge covers 40 to 56.
        var currentLeft = leftRectWidth + columnWidth - HALF_PADDING - badgeParameters.TotalWidth;
        if (badgeParameters.HasNoteBadge)
        {
            DrawNoteBadge(dc, cellData, currentLeft, top, badgeParameters, rowHeight);
            currentLeft += badgeParameters.NoteBadgeWidth + (badgeParameters.HasNumberBadge ? InlineBadgeGap : 0d);
        }

        if (badgeParameters.HasNumberBadge)
        {
            DrawNumberBadge(dc, currentLeft, top, badgeParameters.NumberMarkIndex ?? -1, rowHeight);
        }
    }

    private void DrawNoteBadge(DrawingContext dc, CellDataModel cellData, double left, double top, SecurityNameBadgeParameters badgeParameters, double rowHeight)
    {
        if (badgeParameters.NoteTextLayout is null || badgeParameters.NoteBadgeWidth <= 0)
        {
            return;
        }

        // The badge is 16 DIP high, centered in the row. Its rectangle is stored on the model for
        // hit testing before it is drawn.
        var rect = new Rect(left, top + ((rowHeight - NoteBadgeHeight) / 2), badgeParameters.NoteBadgeWidth, NoteBadgeHeight);
        cellData.SecurityNameNoteBadgeRect = rect;

        dc.DrawRectangle(Themes.Brushes["Brush.SurfaceSecondary"], _noteBadgeBorderPen, rect, NoteBadgeCornerRadius, NoteBadgeCornerRadius);

        var textOffsetTop = rect.Top + ((NoteBadgeHeight - badgeParameters.NoteTextLayout.Height) / 2);
        using (dc.PushClip(rect))
        {
            // The text starts 4 DIP inside the badge, and the clip keeps longer text within the
            // rounded box.
            badgeParameters.NoteTextLayout.Draw(dc, new Point(rect.Left + NoteBadgeHorizontalPadding, textOffsetTop));
        }
    }

    private void DrawNumberBadge(DrawingContext dc, double left, double top, int markIndex, double rowHeight)
    {
        if (markIndex < 0)
        {
            return;
        }

        var rect = new Rect(left, top + ((rowHeight - NumberBadgeHeight) / 2), NumberBadgeWidth, NumberBadgeHeight);
        // The fill comes from a theme key chosen per index by ColorMarkHelper. The label is index
        // + 1, so index 0 shows "1".
        var brushKey = ColorMarkHelper.GetNumberBrushKey(markIndex);
        dc.DrawRectangle(Themes.Brushes[brushKey], null, rect, NumberBadgeCornerRadius, NumberBadgeCornerRadius);

        var text = (markIndex + 1).ToString();
        var textLayout = GetOrCreateTextLayout(text, Themes.Brushes["Brush.White1"], BADGEFONTSIZE);

        // Centers the digit text in the 16 by 16 box; wider labels extend evenly past both sides.
        var badgeLeft = rect.Left + (NumberBadgeWidth - textLayout.Width) / 2;
        var badgeTop = rect.Top + (NumberBadgeHeight - textLayout.Height) / 2;

        textLayout.Draw(dc, new Point(badgeLeft, badgeTop));
    }

    /// <summary>
    /// 绘制主力合约标记
    /// </summary>
    /// <param name="dc">绘图上下文</param>
    /// <param name="textLocation">文本位置</param>
    /// <param name="top">顶部位置</param>
    /// <param name="parameters">绘制参数</param>
    private void DrawMainContractBorder(DrawingContext dc, double textLocation, double top,
        DrawingParameters parameters, double currentCellRightWidth)
    {
        // 计算主力标记位置
        var mainLabelTextLocation = parameters.IsDotVisible
            ? textLocation + parameters.TextLayout.Width - parameters.MainLabelWidth - 2
            : textLocation + parameters.TextLayout.Width + 2;
        var mainLabelPadding = parameters.IsDotVisible ? HALF_PADDING : PADDING;

        // When the text was not cut, the label sits 2 DIP after the text. After a cut the first
        // position always falls left of the text's end, so it is moved to the right edge of the
        // cell: that edge, minus the sort and badge area, the label width and 4 DIP.
        if (mainLabelTextLocation < textLocation + parameters.TextLayout.Width)
        {
            mainLabelTextLocation = currentCellRightWidth - parameters.MainLabelWidth - mainLabelPadding;
        }

        // 绘制边框和背景
        var borderTop = top + (parameters.RowHeight - _mainText.Height - 2) / 2;
        // The border is 2 DIP taller than the label text and centered in the row with it. The text
        // is inset 2 DIP from the border's left edge.
        var borderHeight = _mainText.Height + 2;

        dc.DrawRectangle(_mainContractBgBrush, _mainContractPen,
            new RoundedRect(new Rect(mainLabelTextLocation, borderTop + 0, parameters.MainLabelWidth, borderHeight),
                2));

        // 绘制文本
        dc.DrawText(_mainText, new Point(mainLabelTextLocation + 2, top + (parameters.RowHeight - _mainText.Height) / 2));
    }

    /// <summary>
    /// 绘制无数据文本
    /// </summary>
    /// <param name="dc">绘图上下文</param>
    /// <param name="text">文本内容</param>
    /// <param name="left">左侧位置</param>
    /// <param name="brush">画刷</param>
    /// <param name="width">宽度</param>
    /// <param name="top">顶部位置</param>
    /// <param name="rowHeight">行高</param>
    internal void DrawNoneDataText(DrawingContext dc, string text, double left, IBrush brush, Int32 width, double top, Double rowHeight)
    {
        if (String.IsNullOrEmpty(text)) return;

        // Placeholder text uses the content font size and financial typeface. It is right-aligned
        // 8 DIP from the right edge and centered vertically, with no clipping or cutting.
        var textLayout = GetOrCreateTextLayout(text, brush, CONTENTFONTSIZE, useFinancialTypeface: true);

        // 右对齐计算
        var x = left + width - PADDING - textLayout.Width;
        var y = top + (rowHeight - textLayout.Height) / 2;

        textLayout.Draw(dc, new Point(x, y));
    }

    internal void HandleThemeColorChanged()
    {
        _linePen = Themes.Pens.MakePen("Brush.Border04", 1d);
        // _defaultTypeface is replaced before CreateMainText runs, so the new label text is built
        // with the new default font.
        _defaultTypeface = CreateDefaultTypeface();
        _contentTypeface = CreateContentTypeface();
        _mainText = CreateMainText();
        _mainContractPen = Themes.Pens.MakePen("Brush.BrandBlue7", 1);
        _mainContractBgBrush = Themes.Brushes["Brush.BrandBlue10"];
        _noteBadgeBorderPen = Themes.Pens.MakePen("Brush.Border12", 1);

        // 主题或字体级资源变化后，旧的文本布局已经不能继续代表视图状态。
        // 这里清空布局缓存和字符宽度估算，让后续绘制按需重建。
        _textCache.Clear();
        // Resetting the flag makes the next cut measure the character samples again with the new
        // fonts.
        _charWidthCacheValid = false;
    }

    internal static void AppendLineFigure(StreamGeometryContext ctx, Point left, Point right)
    {
        // Gives the same half-pixel alignment as DrawLine, but adds an open, unfilled figure to a
        // caller's stream geometry, so many lines can be stroked in one draw call.
        var y1 = Math.Round(left.Y) - 0.5;
        var y2 = Math.Round(right.Y) - 0.5;

        ctx.BeginFigure(new Point(left.X - 0.5, y1), false);
        ctx.LineTo(new Point(right.X - 0.5, y2), isStroked: true);
        ctx.EndFigure(false);
    }

    /// <summary>
    /// Returns the current pen. It is replaced on theme change, so callers should read it when
    /// drawing instead of keeping a copy.
    /// </summary>
    internal static Pen LinePen => _linePen;

    /// <summary>
    /// 文本布局缓存键中的字体角色
    /// </summary>
    private enum GridTextTypefaceRole : byte
    {
        /// <summary>
        /// Part of GridTextLayoutCacheKey, so layouts for the two typefaces never collide. The
        /// roles map to _defaultTypeface and _contentTypeface when a layout is built.
        /// </summary>
        Default,
        Financial
    }

    /// <summary>
    /// 文本绘制参数（内部封装）
    /// </summary>
    private struct DrawingParameters
    {
        /// <summary>
        /// Results of CalculateDrawingParameters, passed on to CalculateTextPosition and
        /// DrawMainContractBorder so text, label and badges share one set of measurements.
        /// </summary>
        public TextLayout TextLayout { get; set; }
        public double RowHeight { get; set; }
        public double MainLabelWidth { get; set; }
        /// <summary>
        /// True when TruncateTextIfNeeded cut the text. It selects the 4 DIP padding and the
        /// right-edge placement of the main label.
        /// </summary>
        public bool IsDotVisible { get; set; }
        /// <summary>
        /// The badge width plus its 4 DIP gap when badges are shown, plus 12 DIP when a sort glyph
        /// is reserved.
        /// </summary>
        public double TrailingReservedWidth { get; set; }
        public SecurityNameBadgeParameters SecurityNameBadge { get; set; }
    }

    private struct SecurityNameBadgeParameters
    {
        public int? NumberMarkIndex { get; set; }
        public TextLayout? NoteTextLayout { get; set; }
        public double NoteBadgeWidth { get; set; }
        public double TotalWidth { get; set; }
        /// <summary>
        /// A badge counts only when its data is valid: a non-negative index, or a note layout with
        /// a positive width. A note that did not fit its minimum width is therefore never drawn.
        /// </summary>
        public bool HasNumberBadge => NumberMarkIndex is { } markIndex && markIndex >= 0;
        public bool HasNoteBadge => this.NoteTextLayout is not null && this.NoteBadgeWidth > 0;
    }
}

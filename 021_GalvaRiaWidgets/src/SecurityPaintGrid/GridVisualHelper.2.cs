/*
 * Draws the cells of a quote grid onto an Avalonia DrawingContext: header and content text, a sort
 * triangle on the sorted header, a "主" main-contract label, and, in the security-name column, a
 * note badge and a numbered badge. DrawText is the entry point. CalculateDrawingParameters first
 * sizes the badges and the trailing space they need, then measures the text and shortens it with
 * "..." when it is too wide. CalculateTextPosition then picks the X position from the alignment,
 * and the draw helpers paint in that order. All measured text goes through one shared TextLayout
 * LRU cache and a one-time average character width sample. HandleThemeColorChanged rebuilds the
 * shared pens and typefaces and empties both caches. Drawing also writes hit-test rectangles back
 * into the CellDataModel.
 */
using System;
using System.Buffers;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalvaRia.Business.QuoteMark;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model;
using GalvaRia.Model.QuoteManage;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using Avalonia.Platform;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 行情表格帮助类
/// </summary>
internal sealed class GridVisualHelper
{
    // 定义列表格左侧 右侧的间距
    private const int PADDING = 8;
    // 一半的间距大小
    private const int HALF_PADDING = 4;
    // 点
    private const string DOTSTRING = "...";
    // header 排序小三角图标大小
    private const double SortGlyphSize = 10;
    // 图标和文字间距
    private const double SortGlyphGap = 2;
    // 排序图标的布局尺寸
    private const double SortGlyphCanvasSize = SortGlyphSize + SortGlyphGap;
    // 名称列中徽章和证券名称之间的间距
    private const double InlineBadgeGap = 4;
    // 自选编号圆角矩形宽度
    private const double NumberBadgeWidth = 16;
    // 自选编号圆角矩形高度
    private const double NumberBadgeHeight = 16;
    // 自选编号圆角矩形圆角半径
    private const double NumberBadgeCornerRadius = 3;
    // 备注圆角矩形高度
    private const double NoteBadgeHeight = 16;
    // 备注文字左右 padding
    private const double NoteBadgeHorizontalPadding = 4;
    // 备注圆角矩形最小宽度（留给文字省略的空间）
    private const double NoteBadgeMinWidth = 18;
    // 备注圆角矩形圆角半径
    private const double NoteBadgeCornerRadius = 3;
    // 字体大小
    private static double HEADERICONTSIZE => Themes.Fonts[FontKeys.Smallest];
    /// <summary>
    /// Read from the theme on each access. At 374 a font size at least this large selects the
    /// content average character width instead of the header one.
    /// </summary>
    private static double CONTENTFONTSIZE => Themes.Fonts[FontKeys.Smaller];
    private static double BADGEFONTSIZE => Themes.Fonts[FontKeys.Smallest];

    #region 缓存
    // 文本布局缓存容量
    private const int TextCacheCapacity = 4096;
    /// <summary>
    /// Holds at most 4096 layouts. An entry pushed out by a newer one is disposed through this
    /// callback, so the cache owns every layout it hands out.
    /// </summary>
    private readonly FixedCapacityLruCache<GridTextLayoutCacheKey, TextLayout> _textCache =
        new(TextCacheCapacity, static layout => layout.Dispose());
    #endregion

    // 每行高度
    internal double ActualRowHeight { get; set; } = ROWHEIGHT;
    /// <summary>
    /// Default row height and the starting value of ActualRowHeight. Content rows, badges and
    /// no-data text centre themselves vertically on ActualRowHeight.
    /// </summary>
    internal const int ROWHEIGHT = 28;

    // 添加header大小
    internal const int HEADER_HEIGHT = 23;

    /// <summary>
    /// Created lazily by Instance and then shared by every caller.
    /// </summary>
    private static GridVisualHelper? _gridVisualhelper;
    private static readonly object _locker = new();
    /// <summary>
    /// Filled by GetSortGlyphGeometry after the first successful resource lookup for each
    /// direction, and null until then.
    /// </summary>
    private static Geometry? _sortAscGeometry;
    private static Geometry? _sortDescGeometry;

    #region 缓存tf
    // "主" 文字的typeface 
    private static Typeface _defaultTypeface = CreateDefaultTypeface();
    // "主" 文字信息
    private static FormattedText _mainText = CreateMainText();
    // "主合约"边框
    private static Pen _mainContractPen = Themes.Pens.MakePen("Brush.BrandBlue7", 1);
    /// <summary>
    /// Resolved once here and again on theme change. The null-forgiving operator assumes the theme
    /// defines this key.
    /// </summary>
    private static IBrush _mainContractBgBrush = Themes.Brushes["Brush.BrandBlue10"]!;
    /// <summary>
    /// Border of the note badge, rebuilt together with the other pens in HandleThemeColorChanged.
    /// </summary>
    private static Pen? _noteBadgeBorderPen = Themes.Pens.MakePen("Brush.Border12", 1);
    // 普通内容文字的tf
    private static Typeface _contentTypeface = CreateContentTypeface();
    // 字符宽度缓存（用 '国' 字采样，避免逐字符 MeasureText）
    private double _avgCharWidthHeader;
    /// <summary>
    /// Average width of one character at content size in the financial typeface, measured by
    /// EnsureCharWidthCache.
    /// </summary>
    private double _avgCharWidthContent;
    /// <summary>
    /// Set by EnsureCharWidthCache and cleared by HandleThemeColorChanged, so the averages are
    /// measured again with the new theme fonts.
    /// </summary>
    private bool _charWidthCacheValid;
    // 分割线缓存
    private static Pen _linePen = Themes.Pens.MakePen("Brush.Border04", 1);
    #endregion

    /// <summary>
    /// A private constructor, so the only instance is the one from Instance.
    /// </summary>
    private GridVisualHelper()
    {
    }

    internal static GridVisualHelper Instance
    {
        get
        {
            // The first check skips the lock once the instance exists, which keeps the lock off
            // the per-cell drawing path.
            if (_gridVisualhelper == null)
            {
                lock (_locker)
                {
                    // A second check inside the lock, so two threads that both passed the outer
                    // check do not each create an instance.
                    if (_gridVisualhelper == null)
                    {
                        _gridVisualhelper = new GridVisualHelper();
                    }
                }
            }
            return _gridVisualhelper;
        }
    }

    private static Typeface CreateContentTypeface()
    {
        // The financial typeface used by content cells other than the security name, and by the
        // no-data text.
        return new Typeface(Themes.Fonts.JALSAVANJinRongTi);
    }

    private static Typeface CreateDefaultTypeface()
    {
        // The default typeface used by headers, the security name, badges and the "主" label.
        return new Typeface(Themes.Fonts.DefaultFontFamily);
    }

    private static FormattedText CreateMainText()
    {
        // Reads _defaultTypeface. Static initializers run in textual order, so that field is
        // already set here. HandleThemeColorChanged also rebuilds the typeface before it calls
        // this.
        return FormattedTextHelpers.MakeFormattedText("主", Themes.Brushes["Brush.BrandBlue1"]!, Themes.Fonts[FontKeys.Smallest], _defaultTypeface);
    }

    /// <summary>
    /// 以 8 个 '国' 字采样，分别计算表头字号和内容字号的平均字符宽度。
    /// </summary>
    private void EnsureCharWidthCache()
    {
        // The averages are measured only once per theme, not on every truncation.
        if (_charWidthCacheValid) return;

        // Eight characters are measured and the width divided by 8, which smooths out rounding. A
        // 96 px sample gives 12 px per character. The sample goes through the shared cache like
        // any other layout.
        TextLayout headerSample = GetOrCreateTextLayout("国国国国国国国国", Themes.Brushes["Brush.TextSecondary"]!, HEADERICONTSIZE);
        _avgCharWidthHeader = headerSample.Width / 8;

        // Content cells other than the security name use the financial typeface, so the content
        // average is measured in that face.
        TextLayout contentSample = GetOrCreateTextLayout("国国国国国国国国", Themes.Brushes["Brush.TextSecondary"]!, CONTENTFONTSIZE, useFinancialTypeface: true);
        _avgCharWidthContent = contentSample.Width / 8;

        _charWidthCacheValid = true;
    }

    /// <summary>
    /// 释放或缓存失效时清理文本布局缓存。
    /// </summary>
    internal void InvalidateTextCache()
    {
        // Only the layout cache is emptied. The stored average character widths remain valid.
        _textCache.Clear();
    }

    /// <summary>
    /// 获取文本布局（带缓存）。对"普通单色文本、非加粗、非下划线"场景使用固定容量缓存。
    /// 缓存 key 使用 Color 而非引用对象，避免 brush 看似不同但颜色相同导致假 miss。
    /// </summary>
    private TextLayout GetOrCreateTextLayout(string text, IBrush brush, double fontSize,
        bool isBold = false, bool isUnderline = false, bool useFinancialTypeface = false)
    {
        // A non-solid brush is keyed as Transparent. Such cells therefore share one cached layout,
        // drawn with whichever brush created it first.
        Color brushColor = brush is ISolidColorBrush solid ? solid.Color : Colors.Transparent;
        GridTextTypefaceRole typefaceRole = useFinancialTypeface ? GridTextTypefaceRole.Financial : GridTextTypefaceRole.Default;
        // The brush object itself is not in the key. Two brushes with the same colour reuse one
        // layout, which is why a theme change must clear the cache.
        GridTextLayoutCacheKey cacheKey = new(text, fontSize, isBold, isUnderline, brushColor, typefaceRole);

        // A hit returns the shared instance. Callers draw it but must not dispose it, because
        // eviction does that.
        if (_textCache.TryGetValue(cacheKey, out TextLayout? cached))
            return cached;

        // 粗体文本在基础字体上切换为加粗字重
        Typeface baseTypeface = useFinancialTypeface ? _contentTypeface : _defaultTypeface;
        // Bold keeps the base family, style and stretch and changes only the weight, building a
        // new Typeface each time it misses the cache.
        Typeface typeface = isBold
            ? new Typeface(baseTypeface.FontFamily, baseTypeface.Style, FontWeight.Bold, baseTypeface.Stretch)
            : baseTypeface;
        // 只做文本 shaping，不附带换行省略信息
        TextLayout layout = new(text, typeface, fontSize, brush,
            textDecorations: isUnderline ? TextDecorations.Underline : null,
            maxLines: 1);
        // Adding can evict and dispose the least recently used layout.
        _textCache.Add(cacheKey, layout);
        return layout;
    }
    /// <summary>
    /// 在当前DC上绘制一条从 left 到 right 的分割线
    /// 在行情的header、content、新闻分割用到了该线
    /// </summary>
    /// <param name="dc">画布对象</param>
    /// <param name="left">左Point</param>
    /// <param name="right">右Point</param>
    internal void DrawLine(DrawingContext dc, Point left, Point right)
    {
        // Rounding Y and then subtracting 0.5 centres a 1 px pen on one pixel row instead of
        // blurring it across two. For example, Y = 27.6 becomes 28 and then 27.5, so the stroke
        // covers row 27 to 28.
        double roundedLeftY = Math.Round(left.Y);
        double roundedRightY = Math.Round(right.Y);
        dc.DrawLine(_linePen, new Point(left.X - 0.5, roundedLeftY - 0.5), new Point(right.X - 0.5, roundedRightY - 0.5));
    }

    /// <summary>
    /// 绘制文本
    /// </summary>
    /// <param name="dc">当前Context</param>
    /// <param name="cellData">单元格数据</param>
    /// <param name="leftRectWidth">单元格左侧起点</param>
    /// <param name="alignment">对齐方式</param>
    /// <param name="columnWidth">列宽</param>
    /// <param name="top">顶部Y坐标</param>
    /// <param name="isHeader">是否为表头</param>
    /// <param name="headerSortAscending">非空时表示当前列是排序列，true=asc，false=desc（内容列为 null）</param>
    internal void DrawText(
        DrawingContext dc,
        CellDataModel cellData,
        double leftRectWidth,
        ColumnAlignment alignment,
        int columnWidth,
        double top,
        bool isHeader,
        bool? headerSortAscending = null)
    {
        // An empty cell draws nothing at all. No glyph, border or badges are painted, and
        // SecurityNameRect is not updated.
        if (string.IsNullOrEmpty(cellData.DisplayText)) return;

        // The arrow needs both a header cell and a known sort direction. Content cells ignore
        // headerSortAscending.
        bool showHeaderArrow = isHeader && headerSortAscending.HasValue;

        // 1. 计算绘制参数
        DrawingParameters drawingParameters = CalculateDrawingParameters(
            cellData,
            columnWidth,
            isHeader,
            showHeaderArrow);

        // 2. 计算文本位置
        double textLocation = CalculateTextPosition(
            leftRectWidth,
            columnWidth,
            alignment,
            cellData.QuoteField,
            drawingParameters);

        // 3. 绘制文本
        DrawTextLayout(dc, drawingParameters.TextLayout, textLocation, top, drawingParameters.RowHeight, cellData);

        // 4. 绘制 Header 排序小三角：锚定在文本实际右边缘（覆盖 COMPANY 这类撞满列宽的场景）。
        //    文本位置由 ColumnAlignment 决定，与排序方向无关 —— 排序箭头只是叠加的状态标识。
        if (showHeaderArrow)
        {
            // The glyph starts SortGlyphGap after the text's real right edge. It lands in the
            // SortGlyphCanvasSize that CalculateDrawingParameters reserved, so truncated text
            // leaves room for it.
            double glyphLeft = textLocation + drawingParameters.TextLayout.Width + SortGlyphGap;
            // headerSortAscending has a value here because showHeaderArrow required HasValue.
            DrawHeaderSortGlyph(dc, glyphLeft, top, drawingParameters.RowHeight, headerSortAscending!.Value, cellData.ForegroundBrush);
        }

        // 5. 如果设置了显示主合约边框，绘制边框
        if (cellData.IsShowMainContractBorder)
        {
            // The right edge of the text area, excluding trailing badge and glyph space.
            // CalculateMainLabelX falls back to this edge when the label cannot follow the text.
            double currentCellRightWidth = leftRectWidth + columnWidth - drawingParameters.TrailingReservedWidth;
            DrawMainContractBorder(dc, textLocation, top, drawingParameters, currentCellRightWidth);
        }

        // 非表头的证券名称列需要绘制标记徽章和备注徽章。
        if (!isHeader && cellData.QuoteField.FieldID == QuoteFields.security_name.FieldID)
            DrawSecurityNameBadges(dc, cellData, leftRectWidth, columnWidth, top, drawingParameters.SecurityNameBadge);
    }

    /// <summary>
    /// 计算绘制参数
    /// </summary>
    /// <param name="cellData">单元格数据</param>
    /// <param name="columnWidth">列宽</param>
    /// <param name="isHeader">是否为表头</param>
    /// <param name="reserveSortGlyph">是否为排序图标预留宽度</param>
    /// <returns>绘制参数结构体</returns>
    private DrawingParameters CalculateDrawingParameters(CellDataModel cellData, int columnWidth, bool isHeader, bool reserveSortGlyph = false)
    {
        // 字体大小
        double fontSize = isHeader ? HEADERICONTSIZE : CONTENTFONTSIZE;
        // 窗口形态变化时，通过缓存统一复用行高，避免表头和内容区域各自维护一份高度状态。
        double rowHeight = isHeader ? HEADER_HEIGHT : ActualRowHeight;
        // 内容列（证券名称除外）使用寸金体，表头保留既有排版。
        bool useFinancialTypeface = ShouldUseFinancialTypeface(cellData.QuoteField, isHeader);

        // Only non-header security-name cells get badges. The default struct has a null index and
        // zero widths, so other cells reserve nothing.
        SecurityNameBadgeParameters badgeParameters = (!isHeader && cellData.QuoteField.FieldID == QuoteFields.security_name.FieldID)
            ? CalculateSecurityNameBadgeParameters(cellData, columnWidth)
            : default;

        // 尾部预留宽度：标记徽章和备注徽章宽度之和 + 内部间距。
        double trailingReservedWidth = badgeParameters.TotalWidth > 0 ? badgeParameters.TotalWidth + InlineBadgeGap : 0;
        // Adds the glyph's 12 px (10 px triangle plus 2 px gap) after any badge reservation.
        if (reserveSortGlyph)
            trailingReservedWidth += SortGlyphCanvasSize;
        // The full text is measured first. If it fits, truncation returns this same layout
        // unchanged.
        TextLayout originalLayout = GetOrCreateTextLayout(
            cellData.DisplayText!,
            cellData.ForegroundBrush!,
            fontSize,
            cellData.IsBold,
            cellData.IsUnderLine,
            useFinancialTypeface);

        // 计算主合约标签宽度（如果需要）
        double mainLabelWidth = cellData.IsShowMainContractBorder ? _mainText.Width + 4 : 0;

        // Truncation sees the label and trailing widths, so the text, "主" label, badges and glyph
        // all fit within columnWidth.
        var truncatedResult = TruncateTextIfNeeded(
            cellData.DisplayText!,
            originalLayout,
            cellData.ForegroundBrush!,
            fontSize,
            columnWidth,
            mainLabelWidth,
            trailingReservedWidth,
            cellData.IsBold,
            cellData.IsUnderLine,
            useFinancialTypeface);

        // Carries everything later steps need, so the measurement and truncation are done only
        // once per cell.
        return new DrawingParameters
        {
            TextLayout = truncatedResult.TextLayout,
            RowHeight = rowHeight,
            MainLabelWidth = mainLabelWidth,
            IsDotVisible = truncatedResult.IsDotVisible,
            TrailingReservedWidth = trailingReservedWidth,
            SecurityNameBadge = badgeParameters
        };
    }

    /// <summary>
    /// 判断当前字段是否需要使用寸金体。
    /// </summary>
    internal static bool ShouldUseFinancialTypeface(QuoteField field, bool isHeader)
    {
        // Headers and the security name keep the default typeface, and every other content field
        // uses the financial one. The field is matched with Equals.
        return !isHeader && !field.Equals(QuoteFields.security_name);
    }

    /// <summary>
    /// 如果需要则截断文本
    /// </summary>
    /// <param name="originalText">原始文本</param>
    /// <param name="textLayout">文本布局</param>
    /// <param name="brush">画刷</param>
    /// <param name="fontSize">字体大小</param>
    /// <param name="columnWidth">列宽</param>
    /// <param name="mainLabelWidth">主标签宽度</param>
    /// <param name="trailingReservedWidth">尾部预留宽度</param>
    /// <param name="isBold">是否粗体</param>
    /// <param name="isUnderline">是否下划线</param>
    /// <param name="useFinancialTypeface">是否使用寸金体</param>
    /// <returns>截断后的文本布局和省略号标志</returns>
    private (TextLayout TextLayout, bool IsDotVisible) TruncateTextIfNeeded(
        string originalText,
        TextLayout textLayout,
        IBrush brush,
        double fontSize,
        int columnWidth,
        double mainLabelWidth,
        double trailingReservedWidth,
        bool isBold,
        bool isUnderline,
        bool useFinancialTypeface)
    {
        // 计算目标宽度（考虑主标签宽度）
        double targetWidth = (double)(columnWidth - PADDING - mainLabelWidth - trailingReservedWidth - InlineBadgeGap);

        // 如果文本宽度未超过目标宽度，直接返回
        if (textLayout.Width <= targetWidth) return (textLayout, false);

        // 文本超宽时收紧边距，为省略号留出空间。
        targetWidth = (double)(columnWidth - HALF_PADDING - mainLabelWidth - trailingReservedWidth - InlineBadgeGap);

        // 计算"..."的宽度
        TextLayout ellipsisLayout = GetOrCreateTextLayout(DOTSTRING, brush, fontSize, useFinancialTypeface: useFinancialTypeface);
        // The ellipsis is measured at the same size and face but never bold or underlined.
        double ellipsisWidth = ellipsisLayout.Width;
        // For example, column 100 with no label and no reservations gives a first target of 100 −
        // 8 − 4 = 88. A 120 px text misses it, so the target is widened to 100 − 4 − 4 = 92. A 9
        // px ellipsis then leaves 83 px for characters.
        double availableWidth = targetWidth - ellipsisWidth;

        // 如果省略号都无法显示
        if (availableWidth <= 0)
        {
            // When not even "..." fits, a lone "." stands in, and the cell is still flagged as
            // truncated.
            return (GetOrCreateTextLayout(".", brush, fontSize, useFinancialTypeface: useFinancialTypeface), true);
        }

        // The estimate below needs the sampled averages, so they are measured here on first use.
        EnsureCharWidthCache();
        // Font sizes at or above the content size use the content average, and smaller ones the
        // header average.
        double charWidth = fontSize >= CONTENTFONTSIZE ? _avgCharWidthContent : _avgCharWidthHeader;
        // Continuing the example, 83 / 12 gives 6 characters. Max keeps at least one character and
        // Min stops the range from passing the text length.
        int charsToKeep = Math.Max(1, (int)(availableWidth / charWidth));
        charsToKeep = Math.Min(charsToKeep, originalText.Length);

        // 从最接近预估的长度开始，向下调整到第一个放得下的长度
        string truncatedText = originalText[..charsToKeep];
        // Prefixes are cut by UTF-16 index. Each candidate "prefix..." is measured through the
        // cache, so repeated draws of the same cell cost no shaping.
        TextLayout truncatedLayout = GetOrCreateTextLayout(truncatedText + DOTSTRING, brush, fontSize, isBold, isUnderline, useFinancialTypeface);
        // Stops at one character even if "x..." still overflows the target.
        while (truncatedLayout.Width > targetWidth && charsToKeep > 1)
        {
            // Steps down by 2 while above 4 characters and by 1 after that, so 6 becomes 4, then
            // 3. This may overshoot, and the loop below recovers the lost character.
            charsToKeep = Math.Max(1, charsToKeep - (charsToKeep > 4 ? 2 : 1));
            truncatedText = originalText[..charsToKeep];
            truncatedLayout = GetOrCreateTextLayout(truncatedText + DOTSTRING, brush, fontSize, isBold, isUnderline, useFinancialTypeface);
        }

        // 从截断点继续逐次增加字符直到放不下，选择能放下的最长前缀
        while (charsToKeep < originalText.Length)
        {
            // Grows one character at a time from the current length. If 6 was too wide and 4 fits,
            // 5 is tried next and kept if it fits.
            string longerText = originalText[..(charsToKeep + 1)];
            TextLayout longerLayout = GetOrCreateTextLayout(longerText + DOTSTRING, brush, fontSize, isBold, isUnderline, useFinancialTypeface);
            // The first longer prefix that overflows ends the search, so this keeps the longest
            // fitting prefix above the starting point.
            if (longerLayout.Width > targetWidth)
                break;
            charsToKeep++;
            truncatedLayout = longerLayout;
        }

        if (charsToKeep == 0)
        {
            return (GetOrCreateTextLayout(".", brush, fontSize, useFinancialTypeface: useFinancialTypeface), true);
        }

        // IsDotVisible is true on every path past the early fit check. CalculateTextPosition and
        // CalculateMainLabelX switch to the 4 px edge because of it.
        return (truncatedLayout, true);
    }

    /// <summary>
    /// 计算文本位置
    /// </summary>
    /// <param name="leftRectWidth">左侧矩形宽度</param>
    /// <param name="columnWidth">列宽</param>
    /// <param name="alignment">对齐方式</param>
    /// <param name="field">字段信息</param>
    /// <param name="parameters">绘制参数</param>
    /// <returns>文本X坐标位置</returns>
    private double CalculateTextPosition(
        double leftRectWidth,
        int columnWidth,
        ColumnAlignment alignment,
        QuoteField field,
        DrawingParameters parameters)
    {
        // 文本被截断时使用 4px 边距，否则使用 8px 边距。
        int edgeOffset = parameters.IsDotVisible ? HALF_PADDING : PADDING;

        // 右侧为尾部预留空间。
        double rightTextPosition = CalculateRightTextPosition(leftRectWidth, columnWidth, parameters, edgeOffset);

        // 左侧为内容起始位置
        double leftTextPosition = CalculateLeftTextPosition(leftRectWidth, edgeOffset);

        // 根据对齐方式确定最终位置
        return CalculateAlignedTextPosition(alignment, field, leftTextPosition, rightTextPosition);
    }

    /// <summary>
    /// 计算右侧文本位置（右对齐时使用）
    /// </summary>
    private static double CalculateRightTextPosition(
        double leftRectWidth,
        int columnWidth,
        DrawingParameters parameters,
        int padding)
    {
        // Right-aligned text ends before the label, the trailing reservation and the padding. Cell
        // left 200, width 100, text 50 and padding 8 give 242, so the text ends at 292, 8 px short
        // of the cell edge.
        return leftRectWidth + columnWidth
               - parameters.TextLayout.Width
               - parameters.MainLabelWidth
               - parameters.TrailingReservedWidth
               - padding;
    }

    /// <summary>
    /// 计算左侧文本位置（左对齐时使用）
    /// </summary>
    private double CalculateLeftTextPosition(double leftRectWidth, int padding)
    {
        // Left-aligned text starts at the padding: 8 px, or 4 px when truncated.
        return leftRectWidth + padding;
    }

    /// <summary>
    /// 根据对齐方式计算最终文本位置
    /// </summary>
    private static double CalculateAlignedTextPosition(
        ColumnAlignment alignment,
        QuoteField field,
        double leftTextPosition,
        double rightTextPosition)
    {
        // None of the branches centres text. Center and Right share the right position, and any
        // other value uses the left position.
        switch (alignment)
        {
            // Under Center, the five product fields from IsLeftAlignedField go to the left and
            // every other field goes to the right.
            case ColumnAlignment.Center:
                // Center 也按字段语义区分，代码/名称等产品字段保持左对齐。
                return IsLeftAlignedField(field) ? leftTextPosition : rightTextPosition;

            case ColumnAlignment.Right:
                return rightTextPosition;

            default:
                return leftTextPosition;
        }
    }

    /// <summary>
    /// 判断字段是否应该左对齐
    /// </summary>
    private static bool IsLeftAlignedField(QuoteField field)
    {
        // These five fields stay left-aligned even in a Center column.
        return field.Equals(QuoteFields.full_code) ||
               field.Equals(QuoteFields.security_name) ||
               field.Equals(QuoteFields.LKYY) ||
               field.Equals(QuoteFields.industry) ||
               field.Equals(QuoteFields.original_code);
    }

    /// <summary>
    /// 绘制文本布局
    /// </summary>
    /// <param name="dc">绘制上下文</param>
    /// <param name="textLayout">文本布局</param>
    /// <param name="textLocation">文本X位置</param>
    /// <param name="top">顶部Y坐标</param>
    /// <param name="rowHeight">行高</param>
    /// <param name="cellData">单元格数据</param>
    private static void DrawTextLayout(
        DrawingContext dc,
        TextLayout textLayout,
        double textLocation,
        double top,
        double rowHeight,
        CellDataModel cellData)
    {
        // 垂直居中计算文本位置
        double verticalPosition = top + (rowHeight - textLayout.Height) / 2;

        // 当前列缓存文本真实落点，方便鼠标悬浮时精确命中"证券名称"文字区。
        if (cellData.QuoteField.FieldID == QuoteFields.security_name.FieldID)
            cellData.SecurityNameRect = new Rect(textLocation, verticalPosition, textLayout.Width, textLayout.Height);

        // The layout's top-left corner is drawn at textLocation and centred on rowHeight. For the
        // security-name column the same rectangle was stored on cellData just above for hover
        // hit-testing.
        textLayout.Draw(dc, new Point(textLocation, verticalPosition));
    }

    /// <summary>
    /// 绘制排序列 header 的三角方向图标。
    /// 图标只在 header cell 中绘制，内容 cell 不参与，保持数值区域简洁。
    /// </summary>
    private static void DrawHeaderSortGlyph(
        DrawingContext dc,
        double left,
        double top,
        double rowHeight,
        bool ascending,
        IBrush? brush)
    {
        Geometry? geometry = GetSortGlyphGeometry(ascending);
        // If no icon resource is found, the header draws without a glyph and no error is raised.
        if (geometry == null) return;

        // 12px 图标缩放到 SortGlyphSize 大小，并在行内垂直居中。
        const double scaledRatio = SortGlyphSize / 12.0;
        // The 12 px icon is scaled by 10/12. In a 23 px header the 10 px triangle sits (23 − 10) /
        // 2 = 6.5 px below top.
        double top12 = top + (rowHeight - SortGlyphSize) / 2;

        // Avalonia multiplies transforms left to right, so the geometry is scaled about its own
        // origin first and then moved to (left, top12).
        Matrix matrix = Matrix.CreateScale(scaledRatio, scaledRatio) *
                        Matrix.CreateTranslation(left, top12);

        using (dc.PushTransform(matrix))
        {
            // Filled with the header's foreground brush and no outline. The pushed transform is
            // popped when the using block ends.
            dc.DrawGeometry(brush, null, geometry);
        }
    }

    /// <summary>
    /// 获取并缓存三角 icon 几何；缺失则触发 Figma 图标延迟加载。
    /// </summary>
    private static Geometry? GetSortGlyphGeometry(bool ascending)
    {
        Geometry? cached = ascending ? _sortAscGeometry : _sortDescGeometry;
        // Each direction is looked up once and then served from its static field.
        if (cached != null) return cached;

        Application? app = Application.Current;
        // Without an Application nothing is cached, so the lookup is retried on the next draw.
        if (app == null) return null;

        string resourceKey = ascending
            ? FigmaIconKeys.CommonSortAsc12
            : FigmaIconKeys.CommonSortDesc12;

        // On a miss, EnsureFigmaIconsLoaded is called and the key is tried once more before giving
        // up.
        if (!app.Resources.TryGetResource(resourceKey, null, out object? resource))
        {
            GalvaRiaUiInstaller.EnsureFigmaIconsLoaded();
            if (!app.Resources.TryGetResource(resourceKey, null, out resource))
                return null;
        }

        // A resource that is not a Geometry yields null and is not cached.
        Geometry? geometry = resource as Geometry;
        if (geometry == null) return null;

        if (ascending)
            _sortAscGeometry = geometry;
        else
            _sortDescGeometry = geometry;

        return geometry;
    }

    /// <summary>
    /// 计算证券名称两个徽章需要的宽度和备注文本布局，供截断判断和绘制共用。
    /// </summary>
    private SecurityNameBadgeParameters CalculateSecurityNameBadgeParameters(CellDataModel cellData, int columnWidth)
    {
        // A negative index means no number badge, and it is stored as null.
        var parameters = new SecurityNameBadgeParameters
        {
            NumberMarkIndex = cellData.SecurityNameNumberBadgeIndex >= 0
                ? cellData.SecurityNameNumberBadgeIndex
                : null
        };

        // 预留左右 padding 后的可用宽度
        double availableWidth = Math.Max(0, columnWidth - PADDING + HALF_PADDING);
        // availableWidth is columnWidth − 8 + 4, so a 120 px column gives 116, and it never goes
        // below 0. The badges reserve space independently of the name text, which is truncated
        // around them.
        double usedWidth = 0;
        if (parameters.HasNumberBadge)
        {
            usedWidth += NumberBadgeWidth;
            // In that example, a number badge uses 16 px and leaves 100 for the note.
            availableWidth = Math.Max(0, availableWidth - NumberBadgeWidth);
        }

        // 有备注时，先给备注文字自然宽度留位置；备注和自选编号之间保留间距。
        if (!string.IsNullOrEmpty(cellData.SecurityNameNoteBadgeText))
        {
            // The 4 px gap between the badges is taken only when there is a number badge, leaving
            // 96.
            double noteReservedWidth = Math.Max(0, availableWidth - (parameters.HasNumberBadge ? InlineBadgeGap : 0));
            // Below 18 px the note badge is dropped entirely. NoteTextLayout then stays null and
            // HasNoteBadge is false.
            if (noteReservedWidth >= NoteBadgeMinWidth)
            {
                TextLayout noteTextLayout = GetOrCreateTextLayout(
                    cellData.SecurityNameNoteBadgeText!,
                    Themes.Brushes["Brush.TextSecondary"]!,
                    BADGEFONTSIZE);
                // The note text gets 4 px on each side. 30 px of text needs 38.
                double neededWidth = noteTextLayout.Width + InlineBadgeGap * 2;
                parameters.NoteTextLayout = noteTextLayout;
                // The width is clamped between 18 and the reserved space. 38 fits within 96, so
                // the badge is 38 px wide.
                parameters.NoteBadgeWidth = Math.Max(NoteBadgeMinWidth, Math.Min(noteReservedWidth, neededWidth));
                usedWidth += parameters.NoteBadgeWidth + (parameters.HasNumberBadge ? InlineBadgeGap : 0);
            }
        }

        // The example totals 16 + 38 + 4 = 58. CalculateDrawingParameters adds 4 more, so the name
        // text loses 62 px.
        parameters.TotalWidth = usedWidth;
        return parameters;
    }

    /// <summary>
    /// 绘制证券名称两个徽章，从左往右渲染：备注 → 编号。
    /// </summary>
    private void DrawSecurityNameBadges(
        DrawingContext dc,
        CellDataModel cellData,
        double leftRectWidth,
        int columnWidth,
        double top,
        SecurityNameBadgeParameters badgeParameters)
    {
        // 每次绘制先清空，下面按实际绘制结果写回，避免旧备注命中区残留到下一帧。
        cellData.SecurityNameNoteBadgeRect = default;

        // With nothing to draw, the note hit rectangle cleared above stays default, so a hover
        // test finds no note.
        if (!badgeParameters.HasNumberBadge && !badgeParameters.HasNoteBadge)
            return;

        // 每行尾部预留 4px 留白。
        double currentX = leftRectWidth + columnWidth - InlineBadgeGap - badgeParameters.TotalWidth;

        // Badges are packed right to left from 4 px inside the cell edge. A 120 px column with
        // total 58 starts at 58: the note covers 58–96, the gap runs to 100, and the number covers
        // 100–116.
        if (badgeParameters.HasNoteBadge)
        {
            DrawNoteBadge(dc, cellData, currentX, top, badgeParameters);
            // Advances past the note and, if a number badge follows, past the gap.
            currentX += badgeParameters.NoteBadgeWidth + (badgeParameters.HasNumberBadge ? InlineBadgeGap : 0);
        }

        // The −1 fallback is never drawn, because DrawNumberBadge returns on negative indexes.
        if (badgeParameters.HasNumberBadge)
            DrawNumberBadge(dc, currentX, top, badgeParameters.NumberMarkIndex ?? -1);
    }

    /// <summary>
    /// 证券名标记第 markIndex 号圆角矩形
    /// </summary>
    private void DrawNumberBadge(DrawingContext dc, double left, double top, int markIndex)
    {
        // A negative index draws nothing.
        if (markIndex < 0) return;

        // 垂直方向上使用 rowHeight 均分计算，让标记在整行高度内居中。
        Rect badgeRect = new(left, top + (ActualRowHeight - NumberBadgeHeight) / 2, NumberBadgeWidth, NumberBadgeHeight);

        // The fill colour comes from ColorMarkHelper for this index.
        string brushKey = ColorMarkHelper.GetNumberBrushKey(markIndex);

        dc.DrawRectangle(
            Themes.Brushes[brushKey],
            null,
            badgeRect,
            NumberBadgeCornerRadius, NumberBadgeCornerRadius);

        // 标记里面绘制 markIndex 序号
        TextLayout numberLayout = GetOrCreateTextLayout(
            (markIndex + 1).ToString(),
            Themes.Brushes["Brush.White1"]!,
            BADGEFONTSIZE);

        // The label is markIndex + 1, so index 0 shows "1". It is centred in the 16 × 16 box on
        // both axes.
        double numberX = badgeRect.Left + (NumberBadgeWidth - numberLayout.Width) / 2;
        double numberY = badgeRect.Top + (NumberBadgeHeight - numberLayout.Height) / 2;

        numberLayout.Draw(dc, new Point(numberX, numberY));
    }

    /// <summary>
    /// 证券名标记备注内容的圆角矩形
    /// </summary>
    private void DrawNoteBadge(DrawingContext dc, CellDataModel cellData, double left,
        double top, SecurityNameBadgeParameters badgeParameters)
    {
        // Skips when CalculateSecurityNameBadgeParameters found too little room for the note.
        if (badgeParameters.NoteTextLayout == null || badgeParameters.NoteBadgeWidth <= 0)
            return;

        // 备注徽章用 16px 高度贴近设计稿，垂直居中放在证券名称整行内。
        Rect noteBadgeRect = new(left, top + (ActualRowHeight - NoteBadgeHeight) / 2, badgeParameters.NoteBadgeWidth, NoteBadgeHeight);
        // The hit rectangle is stored before drawing, which replaces the default set in
        // DrawSecurityNameBadges.
        cellData.SecurityNameNoteBadgeRect = noteBadgeRect;
        dc.DrawRectangle(
            Themes.Brushes["Brush.SurfaceSecondary"],
            _noteBadgeBorderPen,
            noteBadgeRect,
            NoteBadgeCornerRadius, NoteBadgeCornerRadius);

        // Centres the note text vertically within the 16 px badge.
        double textY = noteBadgeRect.Top + (NoteBadgeHeight - badgeParameters.NoteTextLayout.Height) / 2;

        // When the badge width was clamped below the text's need, the clip cuts the text at the
        // badge edge instead of ellipsizing it.
        using (dc.PushClip(noteBadgeRect))
        {
            badgeParameters.NoteTextLayout.Draw(dc, new Point(noteBadgeRect.Left + InlineBadgeGap, textY));
        }
    }

    /// <summary>
    /// 绘制"主合约"边框标签
    /// </summary>
    /// <param name="dc">绘制上下文</param>
    /// <param name="textLocation">文本X位置</param>
    /// <param name="top">顶部Y坐标</param>
    /// <param name="parameters">绘制参数</param>
    /// <param name="currentCellRightWidth">当前单元格右侧宽度</param>
    private void DrawMainContractBorder(
        DrawingContext dc,
        double textLocation,
        double top,
        DrawingParameters parameters,
        double currentCellRightWidth)
    {
        // 计算主合约标签的X位置
        double mainLabelX = CalculateMainLabelX(textLocation, parameters, currentCellRightWidth);

        // 计算垂直位置
        double verticalPosition = top + (parameters.RowHeight - _mainText.Height - 2) / 2;

        // 绘制边框矩形
        DrawMainContractRectangle(dc, mainLabelX, verticalPosition, parameters.MainLabelWidth);

        // 绘制"主"字文本
        DrawMainText(dc, mainLabelX, top, parameters.RowHeight);
    }

    /// <summary>
    /// 计算主合约标签的X位置
    /// </summary>
    private double CalculateMainLabelX(
        double textLocation,
        DrawingParameters parameters,
        double currentCellRightWidth)
    {
        // Untruncated text gets the label 2 px after its end. For truncated text the candidate
        // lands inside the text, so the check below moves the label.
        double mainLabelX = parameters.IsDotVisible
            ? textLocation + parameters.TextLayout.Width - parameters.MainLabelWidth - 2
            : textLocation + parameters.TextLayout.Width + 2;

        // 计算主合约标签右侧边距
        int padding = parameters.IsDotVisible ? HALF_PADDING : PADDING;

        // 如果位置不合理则重新计算
        if (mainLabelX < textLocation + parameters.TextLayout.Width)
        {
            // The label is anchored to the right of the text area, before the trailing
            // reservation, using the same 8 or 4 px padding as the text.
            mainLabelX = currentCellRightWidth - parameters.MainLabelWidth - padding;
        }

        return mainLabelX;
    }

    /// <summary>
    /// 绘制主合约边框矩形
    /// </summary>
    private static void DrawMainContractRectangle(DrawingContext dc, double x, double y, double width)
    {
        // The label box is the "主" text plus 2 px in height and plus 4 px in width
        // (MainLabelWidth), leaving 2 px around the glyph.
        double rectHeight = _mainText.Height + 2;
        Rect rect = new(x, y, width, rectHeight);
        // The label is filled and outlined with the brand pen, using 2 px rounded corners.
        dc.DrawRectangle(_mainContractBgBrush, _mainContractPen, new RoundedRect(rect, 2));
    }

    /// <summary>
    /// 绘制"主"字文本
    /// </summary>
    private static void DrawMainText(DrawingContext dc, double labelX, double top, double rowHeight)
    {
        // The text is centred on the row. The box was centred with 2 px extra height, so it begins
        // 1 px above the text.
        double textY = top + (rowHeight - _mainText.Height) / 2;
        var textPosition = new Point(labelX + 2, textY);
        // The 2 px left offset matches the 4 px extra width given to MainLabelWidth.
        dc.DrawText(_mainText, textPosition);
    }

    /// <summary>
    /// 绘制无数据时的文本
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="text"></param>
    /// <param name="left"></param>
    /// <param name="brush"></param>
    /// <param name="width"></param>
    /// <param name="top"></param>
    internal void DrawNoneDataText(DrawingContext dc, string text, double left, IBrush brush, int width, double top)
    {
        if (string.IsNullOrEmpty(text)) return;

        // No-data text uses the content size and financial typeface, and shares the layout cache.
        TextLayout textLayout = GetOrCreateTextLayout(text, brush, CONTENTFONTSIZE, useFinancialTypeface: true);

        // 计算文本位置（右对齐 + 垂直居中）
        double textX = left + width - PADDING - textLayout.Width;
        // Right-aligned with an 8 px right margin and centred on ActualRowHeight, whatever the row
        // type.
        double textY = top + (ActualRowHeight - textLayout.Height) / 2;

        textLayout.Draw(dc, new Point(textX, textY));
    }

    /// <summary>
    /// 主题变化时重新创建画笔、文本格式，使其以新的颜色画表格
    /// </summary>
    internal void HandleThemeColorChanged()
    {
        // 重新创建缓存项
        _linePen = Themes.Pens.MakePen("Brush.Border04", 1);

        // 重新创建typeface
        _defaultTypeface = CreateDefaultTypeface();
        // Both typefaces are rebuilt before the "主" text, because CreateMainText reads
        // _defaultTypeface.
        _contentTypeface = CreateContentTypeface();

        // 重新创建主合约文字
        _mainText = CreateMainText();
        _mainContractPen = Themes.Pens.MakePen("Brush.BrandBlue7", 1);
        _mainContractBgBrush = Themes.Brushes["Brush.BrandBlue10"]!;
        // All pens and the label brush are resolved again from theme keys. Cached layouts and
        // character widths are then discarded, because their colours and fonts may have changed.
        _noteBadgeBorderPen = Themes.Pens.MakePen("Brush.Border12", 1);

        // 主题变化使 brush 引用被替换，清空文本缓存避免色彩不一致。
        _textCache.Clear();

        // 强制重新计算字符宽度
        _charWidthCacheValid = false;
    }

    /// <summary>向几何上下文追加一条与 DrawLine 相同像素对齐方式的线段。</summary>
    internal static void AppendLineFigure(StreamGeometryContext ctx, Point left, Point right)
    {
        // Uses the same rounding and −0.5 offsets as DrawLine, so batched grid lines line up with
        // individually drawn ones.
        double roundedLeftY = Math.Round(left.Y) - 0.5;
        double roundedRightY = Math.Round(right.Y) - 0.5;
        // The figure is neither filled nor closed, so only the stroke shows.
        ctx.BeginFigure(new Point(left.X - 0.5, roundedLeftY), false);
        ctx.LineTo(new Point(right.X - 0.5, roundedRightY));
        ctx.EndFigure(false);
    }

    /// <summary>
    /// Reads the static field on each access, so callers stroking appended figures pick up the pen
    /// rebuilt on theme change.
    /// </summary>
    internal static Pen LinePen => _linePen;

    /// <summary>
    /// 每次绘制单个单元格所需的一组临时参数：文本布局本身（可能已被截断+省略）、行高、主合约标记信息。
    /// 通过抽成 struct 避免在 DrawText 流水线中通过 out 参数传递多个返回值。
    /// </summary>
    private struct DrawingParameters
    {
        /// <summary>绘制用的最终文本布局（必要时已截断为 "前缀..."）</summary>
        public TextLayout TextLayout { get; set; }

        /// <summary>该单元格实际使用的行高（表头 vs 内容）</summary>
        public double RowHeight { get; set; }

        /// <summary>主合约标记占据的宽度，未启用时为 0</summary>
        public double MainLabelWidth { get; set; }

        /// <summary>是否已发生文本截断，用于收紧左右间距以容纳省略号</summary>
        public bool IsDotVisible { get; set; }

        /// <summary>为证券名称两个徽章及排序图标预留的右侧总宽度。</summary>
        public double TrailingReservedWidth { get; set; }

        /// <summary>证券名称列两个徽章的尺寸和绘制文本。</summary>
        public SecurityNameBadgeParameters SecurityNameBadge { get; set; }
    }

    /// <summary>
    /// 证券名称两个徽章的宽度计算结果（计算阶段），以及备注文本的布局（绘制阶段）。
    /// 含 Avalonia 对象，属于绘制期临时状态，不是可复制的不可变值。
    /// </summary>
    private struct SecurityNameBadgeParameters
    {
        /// <summary>标记位置索引，为空时不显示</summary>
        public int? NumberMarkIndex { get; set; }

        /// <summary>预计算的备注文本布局；NoteBadgeWidth &gt; 0 时有效</summary>
        public TextLayout? NoteTextLayout { get; set; }

        /// <summary>备注圆角矩形宽度，0 表示不显示</summary>
        public double NoteBadgeWidth { get; set; }

        /// <summary>徽章总宽度</summary>
        public double TotalWidth { get; set; }

        /// <summary>是否有标记（有自选编号需要绘制）</summary>
        public bool HasNumberBadge => NumberMarkIndex.HasValue && NumberMarkIndex.Value >= 0;

        /// <summary>是否有备注（有备注内容且有可用空间显示备注徽章）</summary>
        public bool HasNoteBadge => NoteTextLayout is not null && NoteBadgeWidth > 0;
    }

    /// <summary>
    /// The typeface is not in the cache key, so this role records which base face a layout was
    /// shaped with.
    /// </summary>
    private enum GridTextTypefaceRole : byte
    {
        Default,
        Financial,
    }

    /// <summary>
    /// Value equality over all six members. Text compares by content and FontSize by exact double
    /// value.
    /// </summary>
    private readonly record struct GridTextLayoutCacheKey(
        string Text,
        double FontSize,
        bool IsBold,
        bool IsUnderline,
        Color BrushColor,
        GridTextTypefaceRole TypefaceRole);

}

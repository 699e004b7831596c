namespace GalvaRia.Workspace.MiniAssist;

public readonly record struct MiniAssistVisibleRowRange(int StartIndex, int EndIndex)
{
    /// <summary>
    /// Never negative, even if the end index is below the start index.
    /// </summary>
    public int Count => Math.Max(0, EndIndex - StartIndex);
}

/// <summary>
/// Mini Assist 상품 요약 등록 목록이 커져도 보이는 행과 위아래 여유 행만 내용물로 만듭니다.
/// ScrollViewer 오프셋과 뷰포트 높이로 표시 구간을 계산해 스크롤 위치 때문에 빈 구간이 생기지 않게 합니다.
/// </summary>
public static class MiniAssistVisibleRowRangeCalculator
{
    public static MiniAssistVisibleRowRange Resolve(
        int itemCount,
        double offsetY,
        double viewportHeight,
        double rowHeight,
        int bufferRows)
    {
        if (itemCount <= 0
            || rowHeight <= 0
            || double.IsNaN(rowHeight))
        {
            return new MiniAssistVisibleRowRange(0, 0);
        }

        // A missing or zero viewport height counts as one row, so something is still drawn.
        var height = viewportHeight > 0 && !double.IsNaN(viewportHeight)
            ? viewportHeight
            : rowHeight;
        var offset = Math.Max(0, double.IsNaN(offsetY) ? 0 : offsetY);
        var buffer = Math.Max(0, bufferRows);
        // Clamped to the last row, so an offset past the end still yields a non-empty range.
        var firstVisible = Math.Clamp((int)Math.Floor(offset / rowHeight), 0, itemCount - 1);
        var visibleRows = Math.Max(1, (int)Math.Ceiling(height / rowHeight));
        var start = Math.Max(0, firstVisible - buffer);
        // The extra row covers a partly shown row at the bottom; for example, offset 45, height
        // 100, row 20 and buffer 2 give rows 0 to 10.
        var end = Math.Min(itemCount, firstVisible + visibleRows + buffer + 1);

        return new MiniAssistVisibleRowRange(start, end);
    }
}

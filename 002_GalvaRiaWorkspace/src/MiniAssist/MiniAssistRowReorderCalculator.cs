/*
 * Pure index arithmetic for drag-reordering fixed-height rows. It maps a pointer position to an
 * insert slot in 0..itemCount, rejects drops that leave the order unchanged, gives the temporary
 * shift for each peer row during the drag, and converts the insert slot into the final index after
 * the dragged row is removed.
 */
using System;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 极简条按行拖拽排序的纯规则计算。
/// insertIndex 使用 List.Insert 的半开区间语义：0..itemCount。
/// </summary>
public static class MiniAssistRowReorderCalculator
{
    public static int ResolveInsertIndex(
        int visibleStartIndex,
        double pointerYInVisibleRows,
        double rowHeight,
        int itemCount)
    {
        if (itemCount <= 0 || rowHeight <= 0)
        {
            // No rows or a non-positive row height always gives slot 0.
            return 0;
        }

        // Adds the scrolled-away rows to the pointer offset and clamps into the list's total
        // height.
        var absoluteY = Math.Clamp(
            Math.Max(0, visibleStartIndex) * rowHeight + pointerYInVisibleRows,
            0,
            itemCount * rowHeight);
        // For example, rowHeight 20, visibleStart 3 and pointerY 25 give absolute 85, slot 4 and
        // offset 5, so the result is 4. A pointerY of 35 gives offset 15, which is past the
        // half-row, so the result is 5.
        var slotIndex = (int)(absoluteY / rowHeight);
        if (slotIndex >= itemCount)
        {
            // Only reached when the pointer is at or past the bottom edge.
            return itemCount;
        }

        var offsetInSlot = absoluteY - slotIndex * rowHeight;
        return offsetInSlot > rowHeight / 2 ? slotIndex + 1 : slotIndex;
    }

    public static bool IsMeaningfulReorder(int sourceIndex, int insertIndex)
    {
        if (sourceIndex < 0 || insertIndex < 0)
        {
            return false;
        }

        // Inserting just before or just after the source row leaves the order as it was.
        return insertIndex != sourceIndex && insertIndex != sourceIndex + 1;
    }

    public static double ResolvePeerOffset(int rowIndex, int sourceIndex, int insertIndex, double rowHeight)
    {
        if (rowHeight <= 0 || !IsMeaningfulReorder(sourceIndex, insertIndex) || rowIndex == sourceIndex)
        {
            return 0;
        }

        if (insertIndex > sourceIndex && rowIndex > sourceIndex && rowIndex < insertIndex)
        {
            // Moving down: rows between the source and the insert point slide up one row.
            return -rowHeight;
        }

        if (insertIndex < sourceIndex && rowIndex >= insertIndex && rowIndex < sourceIndex)
        {
            // Moving up: rows from the insert point to just before the source slide down one row.
            return rowHeight;
        }

        return 0;
    }

    public static int ResolveDroppedIndex(int sourceIndex, int insertIndex)
    {
        if (sourceIndex < 0 || insertIndex < 0)
        {
            return -1;
        }

        // Removing the source shifts later indexes down by one. For example, source 1 with insert
        // 4 lands at index 3.
        return insertIndex <= sourceIndex ? insertIndex : insertIndex - 1;
    }
}

/*
 * Turns list keyboard keys into target indexes using index arithmetic only. ResolveTargetIndex
 * maps a key to a relative step or a list edge, and Move clamps the step into the list's range. A
 * result of -1 means the list is empty or the key is not handled, and Space is among the keys left
 * unhandled.
 */
namespace GalvaRia.Workspace.MiniAssist
{
    using Avalonia.Input;
    using System;

    /// <summary>
    /// 迷你行情助手列表键盘导航纯逻辑。
    ///
    /// 放最小输入假设，保证上下键先移动焦点候选，不偷偷按 Space 选中。
    /// </summary>
    public static class MiniAssistListKeyboardNavigation
    {
        /// <summary>
        /// 按当前索引和偏移量计算目标索引。
        /// </summary>
        public static int Move(int currentIndex, int itemCount, int delta)
        {
            if (itemCount <= 0)
            {
                return -1;
            }

            // A current index out of range, such as -1 when nothing is focused, lands on the first
            // item whatever the direction.
            if (currentIndex < 0 || currentIndex >= itemCount)
            {
                return 0;
            }

            // Example: current 3, count 5, delta 10 gives 13, which is clamped to 4; delta -10
            // gives 0.
            return Math.Clamp(currentIndex + delta, 0, itemCount - 1);
        }

        /// <summary>
        /// 依据 Avalonia ListBox 可识别 Key 计算目标索引。
        /// 方向键、PageUp/Down、Home/End 属于焦点导航；Space 额外被 ListBox 用于选中 focused item。
        /// </summary>
        public static int ResolveTargetIndex(Key key, int currentIndex, int itemCount, int pageStep)
        {
            if (itemCount <= 0)
            {
                return -1;
            }

            // A zero or negative page step becomes 1, so PageUp and PageDown always move by at
            // least one row.
            var safePageStep = Math.Max(1, pageStep);
            // Any key not listed, Space included, returns -1, the same result as an empty list.
            return key switch
            {
                Key.Down => Move(currentIndex, itemCount, 1),
                Key.Up => Move(currentIndex, itemCount, -1),
                Key.PageDown => Move(currentIndex, itemCount, safePageStep),
                Key.PageUp => Move(currentIndex, itemCount, -safePageStep),
                Key.Home => Edge(itemCount, toEnd: false),
                Key.End => Edge(itemCount, toEnd: true),
                _ => -1
            };
        }

        /// <summary>
        /// 跳到顶部或底部。
        /// </summary>
        public static int Edge(int itemCount, bool toEnd)
        {
            if (itemCount <= 0)
            {
                return -1;
            }

            return toEnd ? itemCount - 1 : 0;
        }
    }
}

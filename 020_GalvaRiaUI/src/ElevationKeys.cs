/*
 * Names the box-shadow keys for three elevation levels and gives them surface, popover and modal
 * aliases. It also builds composite strings that join a literal colour part with the matching
 * offset and blur keys from ComponentMetricKeys, separated by commas.
 */
namespace GalvaRia.UI
{
    public static class ElevationKeys
    {
        /// <summary>
        /// The aliases below are constants too, so ShadowSurface holds the same string as
        /// ShadowSmallBox, Shadow.Sm.BoxShadow.
        /// </summary>
        public const string ShadowSmallBox = "Shadow.Sm.BoxShadow";
        public const string ShadowMediumBox = "Shadow.Md.BoxShadow";
        public const string ShadowLargeBox = "Shadow.Lg.BoxShadow";

        /// <summary>Surface 语义别名：底层/普通容器。</summary>
        public const string ShadowSurface = ShadowSmallBox;

        /// <summary>Popover 语义别名：悬浮/下拉类弹层。</summary>
        public const string ShadowPopover = ShadowMediumBox;

        /// <summary>Modal 语义别名：全屏模态层或抽屉。</summary>
        public const string ShadowModal = ShadowLargeBox;

        /// <summary>Surface 阴影规范：底层/普通容器（visual.surface.low）。</summary>
        public static string ShadowSurfaceKeys => ShadowSmallKeys;

        /// <summary>Popover 阴影规范：悬浮/下拉类弹层（visual.surface.high）。</summary>
        public static string ShadowPopoverKeys => ShadowMediumKeys;

        /// <summary>Modal 阴影规范：全屏模态层或抽屉（visual.surface.highest）。</summary>
        public static string ShadowModalKeys => ShadowLargeKeys;

        // 规范化复合键：颜色键、Y 偏移键与模糊半径键，以逗号分隔。
        public static string ShadowSmallKeys { get; } = $"ShadowSmColor,{ComponentMetricKeys.ShadowSmOffsetY},{ComponentMetricKeys.ShadowSmBlur}";
        /// <summary>
        /// Each composite is built once, when ElevationKeys is initialised, and reads
        /// ComponentMetricKeys at that point. For the medium level the result is
        /// ShadowMdColor,Shadow.Md.OffsetY,Shadow.Md.Blur.
        /// </summary>
        public static string ShadowMediumKeys { get; } = $"ShadowMdColor,{ComponentMetricKeys.ShadowMdOffsetY},{ComponentMetricKeys.ShadowMdBlur}";
        public static string ShadowLargeKeys { get; } = $"ShadowLgColor,{ComponentMetricKeys.ShadowLgOffsetY},{ComponentMetricKeys.ShadowLgBlur}";
    }
}

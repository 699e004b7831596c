/*
 * Names the string keys for component metrics: corner radius, border width, padding, margin, gap,
 * and the offset, blur and opacity of three shadow sizes. They are static get-only properties, not
 * constants, so callers read them at run time instead of compiling the strings in, and they cannot
 * be used where a constant is required.
 */
namespace GalvaRia.UI
{
    public static class ComponentMetricKeys
    {
        /// <summary>
        /// Most keys have the form Group.Size, for example Radius.Md, while the shadow keys add a
        /// third segment, as in Shadow.Md.Blur.
        /// </summary>
        public static string RadiusXs { get; } = "Radius.Xs";
        public static string RadiusSm { get; } = "Radius.Sm";
        public static string RadiusMd { get; } = "Radius.Md";
        public static string RadiusLg { get; } = "Radius.Lg";
        public static string RadiusFull { get; } = "Radius.Full";

        public static string BorderXs { get; } = "Border.Xs";
        public static string BorderSm { get; } = "Border.Sm";
        public static string BorderMd { get; } = "Border.Md";

        public static string PaddingNone { get; } = "Padding.None";
        public static string PaddingXxs { get; } = "Padding.Xxs";
        public static string PaddingXs { get; } = "Padding.Xs";
        public static string PaddingSm { get; } = "Padding.Sm";
        public static string PaddingMd { get; } = "Padding.Md";
        public static string PaddingLg { get; } = "Padding.Lg";

        public static string MarginNone { get; } = "Margin.None";
        public static string MarginXs { get; } = "Margin.Xs";
        public static string MarginSm { get; } = "Margin.Sm";
        public static string MarginMd { get; } = "Margin.Md";
        public static string MarginLg { get; } = "Margin.Lg";

        public static string GapXs { get; } = "Gap.Xs";
        public static string GapSm { get; } = "Gap.Sm";
        public static string GapMd { get; } = "Gap.Md";
        public static string GapLg { get; } = "Gap.Lg";

        /// <summary>
        /// ElevationKeys joins each shadow size's OffsetY and Blur keys into its composite strings.
        /// The Opacity keys are not part of those strings.
        /// </summary>
        public static string ShadowSmOffsetY { get; } = "Shadow.Sm.OffsetY";
        public static string ShadowSmBlur { get; } = "Shadow.Sm.Blur";
        public static string ShadowSmOpacity { get; } = "Shadow.Sm.Opacity";

        public static string ShadowMdOffsetY { get; } = "Shadow.Md.OffsetY";
        public static string ShadowMdBlur { get; } = "Shadow.Md.Blur";
        public static string ShadowMdOpacity { get; } = "Shadow.Md.Opacity";

        public static string ShadowLgOffsetY { get; } = "Shadow.Lg.OffsetY";
        public static string ShadowLgBlur { get; } = "Shadow.Lg.Blur";
        public static string ShadowLgOpacity { get; } = "Shadow.Lg.Opacity";
    }
}

/*
 * Groups three sets of typography resource keys as static string properties: font sizes together
 * with a family and a default weight, then line heights, then weights. The classes hold only
 * strings and share no state, and each key's first segment names its group.
 */
namespace GalvaRia.UI {
    public static class FontKeys
    {
        public static string Xxs { get; } = "FontSize.Xxs";
        public static string Smallest { get; } = "FontSize.Smallest";
        public static string Micro { get; } = "FontSize.Micro";
        public static string Smaller { get; } = "FontSize.Smaller";
        public static string Small { get; } = "FontSize.Small";
        public static string Normal { get; } = "FontSize.Normal";
        public static string IndicatorText { get; } = "FontSize.IndicatorText";
        public static string Medium { get; } = "FontSize.Medium";
        public static string Big { get; } = "FontSize.Big";
        public static string Large { get; } = "FontSize.Large";
        public static string Bigger { get; } = "FontSize.Bigger";
        public static string Biggest { get; } = "FontSize.Biggest";
        /// <summary>
        /// FontWeight and Family sit in FontKeys even though the rest use the FontSize prefix.
        /// FontWeight's key uses the FontWeight.Default form, not the lowercase font-weight.NNN
        /// form of FontWeightKeys.
        /// </summary>
        public static string FontWeight { get; } = "FontWeight.Default";
        public static string Family { get; } = "FontFamily.Default";
        public static string JALSAVANJinRongTi { get; } = "FontFamily.JALSAVANJinRongTi";
    };

    /// <summary>
    /// Property names carry the same number as the key; for example, Height14 maps to
    /// line-height.14.
    /// </summary>
    public static class LineHeightKeys
    {
        public static string Height9 { get; } = "line-height.9";
        public static string Height10 { get; } = "line-height.10";
        public static string Height12 { get; } = "line-height.12";
        public static string Height14 { get; } = "line-height.14";
        public static string Height15 { get; } = "line-height.15";
        public static string Height16 { get; } = "line-height.16";
        public static string Height18 { get; } = "line-height.18";
        public static string Height20 { get; } = "line-height.20";
        public static string Height24 { get; } = "line-height.24";
        public static string Height36 { get; } = "line-height.36";
    }

    public static class FontWeightKeys
    {
        /// <summary>
        /// FontWeightKeys.Medium (font-weight.500) is unrelated to FontKeys.Medium
        /// (FontSize.Medium); the two only share a member name.
        /// </summary>
        public static string Normal { get; } = "font-weight.400";
        public static string Medium { get; } = "font-weight.500";
        public static string SemiBold { get; } = "font-weight.600";
        public static string Bold { get; } = "font-weight.700";
    }

}

/*
 * Three resource-key strings, Small, Normal and Big, under the PopWindowWidth prefix.
 */
namespace GalvaRia.UI
{
    public static class PopWindowWidthKeys
    {
        public static string Small { get; } = "PopWindowWidth.Small";

        public static string Normal { get; } = "PopWindowWidth.Normal";

        public static string Big { get; } = "PopWindowWidth.Big";
    }
}

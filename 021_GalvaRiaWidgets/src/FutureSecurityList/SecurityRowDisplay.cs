/*
 * Holds everything one security row needs to draw: the display strings, the resource key of the
 * brush for each string, the centre field list, trend data and flash information. Brush keys are
 * stored as strings alongside the text they colour.
 */
using System;


namespace GalvaRia.Widgets.FutureSecurityList
{
    internal readonly record struct SecurityRowDisplay(
        string Name,
        string NameKey,
        string Code,
        string CodeKey,
        bool IsMainContract,
        string Latest,
        string LatestKey,
        string RisePercentage,
        string RisePctKey,
        SecurityListCenterFieldDisplayList CenterFields,
        double[] TrendValues,
        double PreSettle,
        double TrendProgress,
        bool IsLoaded,
        string FlashBrushKey,
        long FlashToken)
    {
        /// <summary>
        /// The blank row has empty text, a NaN settle value, a trend progress of 1, not loaded, and
        /// no flash brush or token. Because of record equality, any row whose TrendValues array is
        /// a different instance compares unequal to this one.
        /// </summary>
        public static SecurityRowDisplay Empty { get; } = new(
            string.Empty,
            "Brush.TextPrimary",
            string.Empty,
            "Brush.TextTertiary",
            false,
            string.Empty,
            "Brush.TextSecondary",
            string.Empty,
            "Brush.TextSecondary",
            SecurityListCenterFieldDisplayList.Empty,
            Array.Empty<double>(),
            double.NaN,
            1,
            false,
            string.Empty,
            0L);

        /// <summary>
        /// Used before data arrives. Name, latest and rise percentage show "--", and only the code
        /// is filled in. All other values match Empty.
        /// </summary>
        public static SecurityRowDisplay Placeholder(string code) => new(
            "--",
            "Brush.TextPrimary",
            code,
            "Brush.TextTertiary",
            false,
            "--",
            "Brush.TextSecondary",
            "--",
            "Brush.TextSecondary",
            SecurityListCenterFieldDisplayList.Empty,
            Array.Empty<double>(),
            double.NaN,
            1,
            false,
            string.Empty,
            0L);

        /// <summary>
        /// Keeps every other value and clears only the flash brush key and its token (set to 0).
        /// </summary>
        public SecurityRowDisplay ClearFlash() => this with
        {
            FlashBrushKey = string.Empty,
            FlashToken = 0
        };
    }
}

/*
 * Builds a 16-unit Canvas holding one themed link icon for the trade login state, and can refill
 * an existing canvas when that state changes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.TradeLogin
{
    /// <summary>
    /// 로그인/로그아웃 상태 표시용 GalvaRia.Figma.16.24 pack 아이콘.
    /// </summary>
    internal static class TradeLoginStatusIcons
    {
        public const double IconSize = 16;

        /// <summary>
        /// Sizes the canvas to IconSize, then fills it through Apply, so new and refreshed icons
        /// get identical content.
        /// </summary>
        public static Canvas Build(bool isLoggedIn)
        {
            var canvas = new Canvas
            {
                Width = IconSize,
                Height = IconSize
            };
            Apply(canvas, isLoggedIn);
            return canvas;
        }

        public static void Apply(Canvas? canvas, bool isLoggedIn)
        {
            // A null canvas is silently ignored.
            if (canvas == null)
            {
                return;
            }

            // Clearing first keeps exactly one icon on the canvas across repeated calls.
            canvas.Children.Clear();
            AddPaths(canvas, isLoggedIn);
        }

        private static void AddPaths(Canvas canvas, bool isLoggedIn)
        {
            string logicalKey = isLoggedIn
                ? FigmaIconKeys.CommonLink24
                : FigmaIconKeys.CommonLinkOff24;
            // Logged in gives the link icon in Brush.DataFall; logged out gives the link-off icon
            // in Brush.DataRise.
            string stroke = isLoggedIn ? "Brush.DataFall" : "Brush.DataRise";
            string fill = isLoggedIn ? "Brush.DataFall" : "Brush.DataRise";

            canvas.Children.Add(new GalvaRiaIcon(logicalKey, stroke, fill)
            {
                Width = IconSize,
                Height = IconSize,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
    }
}

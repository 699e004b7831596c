/*
 * Turns one order-book level snapshot into ready-to-bind row values, and picks board column
 * layouts from the available width. FromSnapshot derives brush keys, font weights and opacities
 * from three flags: whether the level is primary, has a quote, and has diff text. Ask rows get the
 * fall brush with right-aligned progress, and bid rows get the rise brush with left alignment.
 * Resolve hides the diff column on narrow boards by giving it zero width.
 */
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.Widgets.BidAsk
{
    internal readonly record struct BidAskLevelViewData(
        string LevelText,
        string PriceText,
        string CountText,
        string DiffText,
        string DiffDisplayText,
        bool IsPrimaryLevel,
        string LevelBrushKey,
        string PriceBrushKey,
        string CountBrushKey,
        string DiffBrushKey,
        FontWeight LevelFontWeight,
        FontWeight PriceFontWeight,
        FontWeight CountFontWeight,
        FontWeight DiffFontWeight,
        double LevelOpacity,
        double PriceOpacity,
        double CountOpacity,
        double DiffOpacity,
        string ProgressBrushKey,
        double ProgressOpacity,
        double RowHighlightOpacity,
        HorizontalAlignment ProgressAlignment,
        BidAskOrderRequest OrderRequest,
        double ProgressRatio,
        bool IsVisible,
        bool IsAsk)
    {
        /// <summary>
        /// The progress ratio is stored unchanged; only its sign matters here, since any value at
        /// or below zero hides the progress bar.
        /// </summary>
        public static BidAskLevelViewData FromSnapshot(BidAskLevelSnapshot snapshot, double progressRatio)
        {
            var primary = snapshot.IsPrimaryLevel;
            // Whitespace-only diff text counts as no diff, so DiffDisplayText becomes a single
            // space and DiffOpacity becomes 0.
            var hasDiff = !string.IsNullOrWhiteSpace(snapshot.DiffText);
            var hasQuote = snapshot.HasQuote;

            // Example: a primary level with a quote gets a row highlight of 0.16, while a
            // secondary level with a diff shows that diff at 0.82 opacity.
            return new BidAskLevelViewData(
                LevelText: snapshot.LevelText,
                PriceText: snapshot.PriceText,
                CountText: snapshot.CountText,
                DiffText: snapshot.DiffText,
                DiffDisplayText: hasDiff ? snapshot.DiffText : " ",
                IsPrimaryLevel: primary,
                LevelBrushKey: primary ? "Brush.TextPrimary" : "Brush.TextSecondary",
                PriceBrushKey: snapshot.PriceBrushKey,
                CountBrushKey: "Brush.TextPrimary",
                DiffBrushKey: snapshot.DiffBrushKey,
                LevelFontWeight: primary ? FontWeight.Medium : FontWeight.Normal,
                PriceFontWeight: primary ? FontWeight.Medium : FontWeight.Normal,
                CountFontWeight: primary ? FontWeight.Medium : FontWeight.Normal,
                DiffFontWeight: FontWeight.Normal,
                LevelOpacity: 1,
                PriceOpacity: hasQuote ? 1 : 0.62,
                CountOpacity: hasQuote ? 1 : 0.58,
                DiffOpacity: hasDiff ? (primary ? 1 : 0.82) : 0,
                ProgressBrushKey: snapshot.IsAsk ? "Brush.DataFall10" : "Brush.DataRise10",
                ProgressOpacity: progressRatio <= 0 ? 0 : 1,
                RowHighlightOpacity: primary && hasQuote ? 0.16 : 0,
                ProgressAlignment: snapshot.IsAsk ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                OrderRequest: BidAskOrderRequest.FromSnapshot(snapshot),
                ProgressRatio: progressRatio,
                IsVisible: snapshot.IsVisible,
                IsAsk: snapshot.IsAsk);
        }
    }

    internal readonly record struct BidAskLayoutStyle(
        string BoardColumns,
        string MirroredBoardColumns,
        bool ShowDiff,
        bool ShowLevel = true,
        bool ShowCount = true)
    {
        /// <summary>
        /// The threshold is inclusive, so a width of exactly 340 still shows the diff column.
        /// </summary>
        internal const double DiffColumnMinimumWidth = 340d;

        /// <summary>
        /// Example: a width of 339.9 gives "40,0,*,20,4". The mirrored layout lists the same widths
        /// in reverse order, so the zeroed diff column is fourth there.
        /// </summary>
        public static BidAskLayoutStyle Resolve(double availableWidth)
        {
            var showDiff = availableWidth >= DiffColumnMinimumWidth;
            return new BidAskLayoutStyle(
                BoardColumns: showDiff ? "40,40,*,20,4" : "40,0,*,20,4",
                MirroredBoardColumns: showDiff ? "4,20,*,40,40" : "4,20,*,0,40",
                ShowDiff: showDiff);
        }
    }
}

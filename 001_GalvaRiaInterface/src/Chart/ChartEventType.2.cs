/*
 * Event codes that a chart plugin sends to its host through ChartNotifyHostHandler, which passes
 * the sending plugin, the event type and the event arguments. Values are explicit and run without
 * gaps from 0 to 50, so existing codes keep their numbers and a new event takes the next free one.
 */
namespace GalvaRia.Interface.Chart
{
    public enum ChartEventType
    {
        ChartSizeChanged = 0,
        SecurityChanged = 1,
        PeriodChanged = 2,
        DataLoaded = 3,
        CandlePushed = 4,
        CandleAppended = 5,
        CrosshairMoved = 6,
        CrosshairVisibilityChanged = 7,
        ViewPortChanged = 8,
        MouseDown = 9,
        MouseUp = 10,
        MouseDoubleClick = 11,
        /// <summary>
        /// ReplotAll (12) and ReplotChartVisual (49) are separate codes, and a handler that reacts
        /// to one does not see the other.
        /// </summary>
        ReplotAll = 12,
        ThemeChanged = 13,
        IndicatorActivated = 14,
        IndicatorDeactivated = 15,
        IndicatorParamsChanged = 16,
        OrderUpdated = 17,
        PositionUpdated = 18,
        LimitPriceChanged = 19,
        LocateCandleRequested = 20,
        ChartSettingsRequested = 21,
        TradingRequested = 22,
        /// <summary>
        /// Cloud warning events come in several variants: a plain request (23), a request from a
        /// drawing (24), a request at a price (25), a change notice (26), and a drawing mode change
        /// further down (48).
        /// </summary>
        CloudWarnRequested = 23,
        DrawingCloudWarnRequested = 24,
        DrawingCloudWarnAtPriceRequested = 25,
        CloudWarnChanged = 26,
        DrawLineOrderRequested = 27,
        CoordinateFlipRequested = 28,
        RightChanged = 29,
        AddToWatchListRequested = 30,
        RemoveFromWatchListRequested = 31,
        LayerDisplayChanged = 32,
        NoteRequested = 33,
        ModifyIndicatorFormulaRequested = 34,
        OverlapRequested = 35,
        MultipleTrendRemoveRequested = 36,
        MultipleTrendReset = 37,
        /// <summary>
        /// Drawing events run from 38 to 46, with further drawing codes at 48 and 50.
        /// </summary>
        DrawingToolChanged = 38,
        DrawingItemSelected = 39,
        DrawingVisibilityChanged = 40,
        DrawingMagnetChanged = 41,
        DrawingCrossPeriodChanged = 42,
        DrawingLockToggled = 43,
        DrawingDeleteSelected = 44,
        DrawingItemStyleChanged = 45,
        DrawingContinuousChanged = 46,
        OpenHistoryTrend = 47,
        DrawingCloudWarnModeChanged = 48,
        ReplotChartVisual = 49,
        DrawingItemPreviewChanged = 50,
    }

    /// <summary>
    /// One signature serves every ChartEventType, so the type argument is what tells a handler
    /// which event arrived and how to read args.
    /// </summary>
    public delegate void ChartNotifyHostHandler(IChartPlugin sender, ChartEventType type, ChartEventArgs args);
}

/*
 * Holds the resource keys for vector icons as static string properties, so callers name an icon
 * through a compile-checked member instead of retyping its key. Every key has the same dotted
 * shape: a resource type (GeometryGroup or DrawingGroup), a fixed second segment, a category such
 * as Common, Special, Fill, Status, Login or DrawLine, the icon name, and a trailing number that
 * the property name repeats at its end. The class only supplies strings and checks nothing.
 * Whether a resource with a given key exists is settled at lookup time, and
 * ResourceMap.FindResourceAs, for one, returns default for a missing key instead of failing.
 */
namespace GalvaRia.UI
{
    /// <summary>
    /// The members are get-only static auto-properties, not const fields, so each value is read
    /// from the property at run time rather than inlined into calling assemblies. The trade-off is
    /// that they cannot be used where C# requires a constant, such as a switch case label or an
    /// attribute argument. Every initialiser is a plain literal that references no other member, so
    /// the textual order of the members has no effect.
    /// </summary>
    public static class FigmaIconKeys
    {
        /// <summary>
        /// This first entry sits outside the grouping that follows: it belongs to Common but ends
        /// in 16, while the run of Common keys from CommonFolder24 onward mostly ends in 24. If you
        /// change only the string and not the property name, the name's trailing digits no longer
        /// match the key's last segment.
        /// </summary>
        public static string CommonClock16 { get; } =      "GeometryGroup.Figma.Common.Clock.16"; 
        /// <summary>
        /// The three Special keys are the only ones whose first segment is DrawingGroup instead of
        /// GeometryGroup. If the stored object matches that prefix, asking ResourceMap for a
        /// geometry type with one of these keys fails its type check and yields default.
        /// </summary>
        public static string SpecialEmptyState80 { get; } =      "DrawingGroup.Figma.Special.EmptyState.80";
        /// <summary>
        /// The NoNetwork and SearchHistory variants share the EmptyState name and the 80 ending
        /// with SpecialEmptyState80, which makes 80 the largest trailing number in the class and
        /// one used only by Special.
        /// </summary>
        public static string SpecialNoNetworkEmptyState80 { get; } =      "DrawingGroup.Figma.Special.NoNetworkEmptyState.80";
        public static string SpecialSearchHistoryEmptyState80 { get; } =      "DrawingGroup.Figma.Special.SearchHistoryEmptyState.80";
        public static string CommonFolder24 { get; } =      "GeometryGroup.Figma.Common.Folder.24";
        public static string CommonPlay24 { get; } =      "GeometryGroup.Figma.Common.Play.24";
        public static string CommonUninstall24 { get; } =      "GeometryGroup.Figma.Common.Uninstall.24";
        public static string CommonAccount24 { get; } =      "GeometryGroup.Figma.Common.Account.24";
        public static string CommonAdd24 { get; } =      "GeometryGroup.Figma.Common.Add.24";
        public static string CommonAddCircle24 { get; } =      "GeometryGroup.Figma.Common.AddCircle.24";
        public static string CommonAlert24 { get; } =      "GeometryGroup.Figma.Common.Alert.24";
        public static string CommonAlignLeft24 { get; } =      "GeometryGroup.Figma.Common.AlignLeft.24";
        /// <summary>
        /// CommonArrowDown12 and CommonArrowUp12 end in 12, while the left and right arrows end in
        /// 24, so the four arrows do not form a same-sized set. Pick members by their suffix rather
        /// than assuming every arrow in Common shares one.
        /// </summary>
        public static string CommonArrowDown12 { get; } =      "GeometryGroup.Figma.Common.ArrowDown.12";
        public static string CommonArrowLeft24 { get; } =      "GeometryGroup.Figma.Common.ArrowLeft.24";
        public static string CommonArrowRight24 { get; } =      "GeometryGroup.Figma.Common.ArrowRight.24";
        /// <summary>
        /// The two double arrows end in 16, a third ending used inside Common alongside 12 and 24.
        /// </summary>
        public static string CommonDoubleArrowLeft16 { get; } =      "GeometryGroup.Figma.Common.DoubleArrowLeft.16";
        public static string CommonDoubleArrowRight16 { get; } =      "GeometryGroup.Figma.Common.DoubleArrowRight.16";
        public static string CommonDragHandle24 { get; } =      "GeometryGroup.Figma.Common.DragHandle.24";
        public static string CommonArrowUp12 { get; } =      "GeometryGroup.Figma.Common.ArrowUp.12";
        public static string CommonBankCard24 { get; } =      "GeometryGroup.Figma.Common.BankCard.24";
        public static string CommonBarChart24 { get; } =      "GeometryGroup.Figma.Common.BarChart.24";
        public static string CommonBell24 { get; } =      "GeometryGroup.Figma.Common.Bell.24";
        public static string CommonBot24 { get; } =      "GeometryGroup.Figma.Common.Bot.24";
        public static string CommonCalendar24 { get; } =      "GeometryGroup.Figma.Common.Calendar.24";
        public static string CommonChecked24 { get; } =      "GeometryGroup.Figma.Common.Checked.24";
        public static string CommonClose24 { get; } =      "GeometryGroup.Figma.Common.Close.24";
        public static string CommonCloud24 { get; } =      "GeometryGroup.Figma.Common.Cloud.24";
        public static string CommonCloudCondition24 { get; } =      "GeometryGroup.Figma.Common.CloudCondition.24";
        public static string CommonCompass24 { get; } =      "GeometryGroup.Figma.Common.Compass.24";
        public static string CommonDelete24 { get; } =      "GeometryGroup.Figma.Common.Delete.24";
        public static string CommonDownload24 { get; } =      "GeometryGroup.Figma.Common.Download.24";
        public static string CommonEdit24 { get; } =      "GeometryGroup.Figma.Common.Edit.24";
        public static string CommonEditSquare24 { get; } =      "GeometryGroup.Figma.Common.EditSquare.24";
        public static string CommonEllipsis24 { get; } =      "GeometryGroup.Figma.Common.Ellipsis.24";
        public static string CommonError24 { get; } =      "GeometryGroup.Figma.Common.Error.24";
        public static string CommonFeedback24 { get; } =      "GeometryGroup.Figma.Common.Feedback.24";
        public static string CommonFile24 { get; } =      "GeometryGroup.Figma.Common.File.24";
        public static string CommonFunnel24 { get; } =      "GeometryGroup.Figma.Common.Funnel.24";
        public static string CommonGridTrade24 { get; } =      "GeometryGroup.Figma.Common.GridTrade.24";
        public static string CommonHelp24 { get; } =      "GeometryGroup.Figma.Common.Help.24";
        public static string CommonImage24 { get; } =      "GeometryGroup.Figma.Common.Image.24";
        /// <summary>
        /// CommonInfo24, and CommonWarning24 further down, are read into TipIconKeys.About and
        /// TipIconKeys.Warning when that class initialises, so changing either string also changes
        /// which icon those tip keys point to.
        /// </summary>
        public static string CommonInfo24 { get; } =      "GeometryGroup.Figma.Common.Info.24";
        /// <summary>
        /// LessEqual, SortAsc and SortDesc also end in 12, matching the up and down arrows rather
        /// than the 24 of their neighbours.
        /// </summary>
        public static string CommonLessEqual12 { get; } =      "GeometryGroup.Figma.Common.LessEqual.12";
        public static string CommonLineChart24 { get; } =      "GeometryGroup.Figma.Common.LineChart.24";
        public static string CommonLink24 { get; } =      "GeometryGroup.Figma.Common.Link.24";
        public static string CommonLinkOff24 { get; } =      "GeometryGroup.Figma.Common.LinkOff.24";
        public static string CommonLock24 { get; } =      "GeometryGroup.Figma.Common.Lock.24";
        public static string CommonMenu24 { get; } =      "GeometryGroup.Figma.Common.Menu.24";
        public static string CommonMessage24 { get; } =      "GeometryGroup.Figma.Common.Message.24";
        public static string CommonMessageSquare24 { get; } =      "GeometryGroup.Figma.Common.MessageSquare.24";
        public static string CommonMic24 { get; } =      "GeometryGroup.Figma.Common.Mic.24";
        public static string CommonMinus24 { get; } =      "GeometryGroup.Figma.Common.Minus.24";
        public static string CommonMinusCircle24 { get; } =      "GeometryGroup.Figma.Common.MinusCircle.24";
        public static string CommonRefresh24 { get; } =      "GeometryGroup.Figma.Common.Refresh.24";
        public static string CommonReport24 { get; } =      "GeometryGroup.Figma.Common.Report.24";
        public static string CommonSearch24 { get; } =      "GeometryGroup.Figma.Common.Search.24";
        public static string CommonSend24 { get; } =      "GeometryGroup.Figma.Common.Send.24";
        public static string CommonSetting24 { get; } =      "GeometryGroup.Figma.Common.Setting.24";
        public static string CommonSliders24 { get; } =      "GeometryGroup.Figma.Common.Sliders.24";
        public static string CommonSortAsc12 { get; } =      "GeometryGroup.Figma.Common.SortAsc.12";
        public static string CommonSortDesc12 { get; } =      "GeometryGroup.Figma.Common.SortDesc.12";
        public static string CommonStar24 { get; } =      "GeometryGroup.Figma.Common.Star.24";
        public static string CommonStop24 { get; } =      "GeometryGroup.Figma.Common.Stop.24";
        public static string CommonStopProfitLoss24 { get; } =      "GeometryGroup.Figma.Common.StopProfitLoss.24";
        public static string CommonSuccess24 { get; } =      "GeometryGroup.Figma.Common.Success.24";
        /// <summary>
        /// This is the only key with an extra segment after its number: the last dot-separated part
        /// is Node2165790 rather than 24, and the property name carries it too. Code that splits a
        /// key on dots and reads the final part as the trailing number would get the wrong value
        /// here.
        /// </summary>
        public static string CommonSwap24Node2165790 { get; } =      "GeometryGroup.Figma.Common.Swap.24.Node2165790"; 
        public static string CommonTableT24 { get; } =      "GeometryGroup.Figma.Common.TableT.24";
        public static string CommonTag24 { get; } =      "GeometryGroup.Figma.Common.Tag.24";
        public static string CommonTop24 { get; } =      "GeometryGroup.Figma.Common.Top.24";
        public static string CommonToolbox24 { get; } =      "GeometryGroup.Figma.Common.Toolbox.24";
        public static string CommonUp24 { get; } =      "GeometryGroup.Figma.Common.Up.24";
        public static string CommonUser24 { get; } =      "GeometryGroup.Figma.Common.User.24";
        public static string CommonViewGrid24 { get; } =      "GeometryGroup.Figma.Common.ViewGrid.24";
        public static string CommonViewList24 { get; } =      "GeometryGroup.Figma.Common.ViewList.24";
        public static string CommonVisibilityOff24 { get; } =      "GeometryGroup.Figma.Common.VisibilityOff.24";
        public static string CommonVisibilityOn24 { get; } =      "GeometryGroup.Figma.Common.VisibilityOn.24";
        public static string CommonWarning24 { get; } =      "GeometryGroup.Figma.Common.Warning.24";
        /// <summary>
        /// The Fill category, all ending in 24, reuses several names from Common (Lock,
        /// MinusCircle, Error, Success, Star). Keys such as CommonError24 and FillError24 therefore
        /// differ only in the category segment, yet they are distinct keys, so choose the member by
        /// its category prefix.
        /// </summary>
        public static string FillCaretUp24 { get; } =      "GeometryGroup.Figma.Fill.CaretUp.24";
        public static string FillCaretDown24 { get; } =      "GeometryGroup.Figma.Fill.CaretDown.24";
        public static string FillArrowUp24 { get; } =      "GeometryGroup.Figma.Fill.ArrowUp.24";
        public static string FillArrowDown24 { get; } =      "GeometryGroup.Figma.Fill.ArrowDown.24"; 
        public static string FillAddSquare24 { get; } =      "GeometryGroup.Figma.Fill.AddSquare.24";
        public static string FillLock24 { get; } =      "GeometryGroup.Figma.Fill.Lock.24";
        public static string FillMinusCircle24 { get; } =      "GeometryGroup.Figma.Fill.MinusCircle.24";
        /// <summary>
        /// FillError24 and FillSuccess24 feed TipIconKeys.Fail and TipIconKeys.Success, so renaming
        /// or re-pointing them changes those tip keys as well.
        /// </summary>
        public static string FillError24 { get; } =      "GeometryGroup.Figma.Fill.Error.24";
        public static string FillSuccess24 { get; } =      "GeometryGroup.Figma.Fill.Success.24";
        public static string FillStar24 { get; } =      "GeometryGroup.Figma.Fill.Star.24";
        /// <summary>
        /// StatusUnlocked24 is the only key in the Status category; the Lock names live under
        /// Common, Fill and DrawLine instead.
        /// </summary>
        public static string StatusUnlocked24 { get; } =      "GeometryGroup.Figma.Status.Unlocked.24";
        /// <summary>
        /// The Login group is the only one ending in 20, and its property names follow the key's
        /// casing, so the key segment Qq gives LoginQq20.
        /// </summary>
        public static string LoginWechat20 { get; } =      "GeometryGroup.Figma.Login.Wechat.20";
        public static string LoginQq20 { get; } =      "GeometryGroup.Figma.Login.Qq.20";
        public static string LoginWeibo20 { get; } =      "GeometryGroup.Figma.Login.Weibo.20";
        public static string LoginMail20 { get; } =      "GeometryGroup.Figma.Login.Mail.20";
        public static string LoginQrCode20 { get; } =      "GeometryGroup.Figma.Login.QrCode.20";
        public static string LoginUsers20 { get; } =      "GeometryGroup.Figma.Login.Users.20";
        /// <summary>
        /// The first four DrawLine keys end in 24, while every DrawLine key from
        /// DrawLineRectangle16 to DrawLineCallout16 ends in 16, so the category does not fix the
        /// trailing number.
        /// </summary>
        public static string DrawLinePropertyStroke24 { get; } =      "GeometryGroup.Figma.DrawLine.PropertyStroke.24";
        public static string DrawLinePropertyFill24 { get; } =      "GeometryGroup.Figma.DrawLine.PropertyFill.24";
        public static string DrawLinePropertyText24 { get; } =      "GeometryGroup.Figma.DrawLine.PropertyText.24";
        public static string DrawLineClearAll24 { get; } =      "GeometryGroup.Figma.DrawLine.ClearAll.24";
        public static string DrawLineRectangle16 { get; } =      "GeometryGroup.Figma.DrawLine.Rectangle.16";
        public static string DrawLineText16 { get; } =      "GeometryGroup.Figma.DrawLine.Text.16";
        public static string DrawLineMagnet16 { get; } =      "GeometryGroup.Figma.DrawLine.Magnet.16";
        /// <summary>
        /// DrawLineLock16 shares its name with CommonLock24 and FillLock24 but is a separate key
        /// under DrawLine.
        /// </summary>
        public static string DrawLineLock16 { get; } =      "GeometryGroup.Figma.DrawLine.Lock.16";
        public static string DrawLineRuler16 { get; } =      "GeometryGroup.Figma.DrawLine.Ruler.16";
        public static string DrawLineContinuous16 { get; } =      "GeometryGroup.Figma.DrawLine.Continuous.16";
        public static string DrawLineCrossPeriod16 { get; } =      "GeometryGroup.Figma.DrawLine.CrossPeriod.16";  
        public static string DrawLineSegment16 { get; } =      "GeometryGroup.Figma.DrawLine.Segment.16";
        public static string DrawLineStraight16 { get; } =      "GeometryGroup.Figma.DrawLine.Straight.16";
        public static string DrawLineRay16 { get; } =      "GeometryGroup.Figma.DrawLine.Ray.16";
        public static string DrawLineArrow16 { get; } =      "GeometryGroup.Figma.DrawLine.Arrow.16";
        public static string DrawLineHorizon16 { get; } =      "GeometryGroup.Figma.DrawLine.Horizon.16";
        public static string DrawLineVertical16 { get; } =      "GeometryGroup.Figma.DrawLine.Vertical.16";
        public static string DrawLineParallel16 { get; } =      "GeometryGroup.Figma.DrawLine.Parallel.16";
        public static string DrawLineFibonacci16 { get; } =      "GeometryGroup.Figma.DrawLine.Fibonacci.16";
        public static string DrawLinePolyline16 { get; } =      "GeometryGroup.Figma.DrawLine.Polyline.16";
        public static string DrawLineCircle16 { get; } =      "GeometryGroup.Figma.DrawLine.Circle.16";
        public static string DrawLineTriangle16 { get; } =      "GeometryGroup.Figma.DrawLine.Triangle.16";
        public static string DrawLineChannelLine16 { get; } =      "GeometryGroup.Figma.DrawLine.ChannelLine.16";
        public static string DrawLineAndrewsPitchfork16 { get; } =      "GeometryGroup.Figma.DrawLine.AndrewsPitchfork.16";
        public static string DrawLineGannSquare16 { get; } =      "GeometryGroup.Figma.DrawLine.GannSquare.16";
        public static string DrawLineNewBoxLine16 { get; } =      "GeometryGroup.Figma.DrawLine.NewBoxLine.16";
        /// <summary>
        /// When the icon name itself ends in a digit, an underscore separates it from the trailing
        /// number in the property name, giving DrawLineWave3_16 rather than DrawLineWave316. The
        /// key string has no underscore, only the dots in Wave3.16.
        /// </summary>
        public static string DrawLineWave3_16 { get; } =      "GeometryGroup.Figma.DrawLine.Wave3.16";
        public static string DrawLineWave5_16 { get; } =      "GeometryGroup.Figma.DrawLine.Wave5.16";
        public static string DrawLineWave8_16 { get; } =      "GeometryGroup.Figma.DrawLine.Wave8.16";
        public static string DrawLineFreeDraw16 { get; } =      "GeometryGroup.Figma.DrawLine.FreeDraw.16";
        public static string DrawLineTimeRuler16 { get; } =      "GeometryGroup.Figma.DrawLine.TimeRuler.16";
        public static string DrawLineAmpRuler16 { get; } =      "GeometryGroup.Figma.DrawLine.AmpRuler.16";
        public static string DrawLineUpArrow16 { get; } =      "GeometryGroup.Figma.DrawLine.UpArrow.16";
        public static string DrawLineDownArrow16 { get; } =      "GeometryGroup.Figma.DrawLine.DownArrow.16";
        public static string DrawLineTrendArrow16 { get; } =      "GeometryGroup.Figma.DrawLine.TrendArrow.16";
        public static string DrawLineBullPnl16 { get; } =      "GeometryGroup.Figma.DrawLine.BullPnl.16";
        public static string DrawLineBearPnl16 { get; } =      "GeometryGroup.Figma.DrawLine.BearPnl.16";
        public static string DrawLineFibPeriod16 { get; } =      "GeometryGroup.Figma.DrawLine.FibPeriod.16";
        public static string DrawLineEqPeriod16 { get; } =      "GeometryGroup.Figma.DrawLine.EqPeriod.16";
        public static string DrawLineMeasureTarget16 { get; } =      "GeometryGroup.Figma.DrawLine.MeasureTarget.16";
        public static string DrawLineAnnulus16 { get; } =      "GeometryGroup.Figma.DrawLine.Annulus.16";
        public static string DrawLineArc16 { get; } =      "GeometryGroup.Figma.DrawLine.Arc.16";
        public static string DrawLineRegressionTrend16 { get; } =      "GeometryGroup.Figma.DrawLine.RegressionTrend.16";
        public static string DrawLineEllipse16 { get; } =      "GeometryGroup.Figma.DrawLine.Ellipse.16"; 
        public static string DrawLineWaveRuler16 { get; } =      "GeometryGroup.Figma.DrawLine.WaveRuler.16";
        public static string DrawLineSpeedResistance16 { get; } =      "GeometryGroup.Figma.DrawLine.SpeedResistance.16";
        public static string DrawLinePercentage16 { get; } =      "GeometryGroup.Figma.DrawLine.Percentage.16";
        public static string DrawLineFlagChannel16 { get; } =      "GeometryGroup.Figma.DrawLine.FlagChannel.16";
        public static string DrawLineCallout16 { get; } =      "GeometryGroup.Figma.DrawLine.Callout.16";
        /// <summary>
        /// These five Common keys come after the DrawLine group instead of with the other Common
        /// entries. Placement in the class carries no meaning, so a new key can go either with its
        /// category or here without changing behaviour.
        /// </summary>
        public static string CommonForex24 { get; } =      "GeometryGroup.Figma.Common.Forex.24";
        public static string CommonKline24 { get; } =      "GeometryGroup.Figma.Common.Kline.24";
        public static string CommonOptions24 { get; } =      "GeometryGroup.Figma.Common.Options.24";
        public static string CommonPanelLeft24 { get; } =      "GeometryGroup.Figma.Common.PanelLeft.24";
        /// <summary>
        /// CommonSpot24 is the last member. There is no lookup or enumeration helper, so code that
        /// needs the full set of keys must gather these properties itself, for example by
        /// reflection.
        /// </summary>
        public static string CommonSpot24 { get; } =      "GeometryGroup.Figma.Common.Spot.24";
    }
}

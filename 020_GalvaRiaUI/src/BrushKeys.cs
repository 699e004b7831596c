/*
 * Defines the string keys used to look up brushes, in three groups. The first group holds business
 * keys such as price rise and fall, candle colours, trend, average and position lines. The second
 * holds numbered palette scales: most hues run from step 1 to 10, grey runs from 0 to 10, neutral
 * runs to 13, and there are black and white runs. The third is a semantic token layer for
 * surfaces, borders, text, icons, masks, status, charts and shadows. BusinessToRawMap ties a
 * subset of the business and status keys to one palette key each, and the obsolete LinkBrushesDic
 * is a mutable copy of that map, taken once when the class is first initialised.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.UI
{
    /// <summary>
    /// Every member is a const, so its string is copied into each compiled caller; a changed value
    /// only reaches other assemblies after they are rebuilt. A lookup matches the string value, not
    /// the field name. Static initialisers run in textual order, so BusinessToRawMap is built
    /// before LinkBrushesDic copies it; placing the copy above the map would pass a null source and
    /// fail type initialisation. The map is filled by indexer assignment, so a repeated key keeps
    /// its last value instead of throwing, and two constants that share a value would collapse into
    /// one entry.
    /// </summary>
    public static class BrushKeys
    {
        /// <summary>透明色</summary>
        public const string Transparent = "Brush.Transparent";

        /// <summary>免交易</summary>
        public const string Drop = "Brush.Drop";

        /// <summary>数据涨</summary>
        public const string DataRise = "Brush.DataRise";

        /// <summary>数据涨40%</summary>
        public const string DataRise40 = "Brush.DataRise40";

        /// <summary>数据涨</summary>
        public const string DataRise10 = "Brush.DataRise10";

        /// <summary>不涨不跌</summary>
        public const string DataUnchanged = "Brush.DataUnchanged";

        /// <summary>不涨不跌</summary>
        public const string DataUnchanged10 = "Brush.DataUnchanged10";

        /// <summary>数据跌</summary>
        public const string DataFall = "Brush.DataFall";

        /// <summary>数据跌40%</summary>
        public const string DataFall40 = "Brush.DataFall40";

        /// <summary>数据跌</summary>
        public const string DataFall10 = "Brush.DataFall10";

        /// <summary>K线涨颜色</summary>
        public const string CandleRise = "Brush.CandleRise";

        /// <summary>K线跌颜色</summary>
        public const string CandleFall = "Brush.CandleFall";

        /// <summary>数据字段值</summary>
        public const string DataFieldValue = "Brush.DataFieldValue";

        /// <summary>调仓线</summary>
        public const string DataTrendLine = "Brush.DataTrendLine";

        /// <summary>均线</summary>
        public const string DataAveLine = "Brush.DataAveLine";

        /// <summary>
        /// SelfSecurityName, NightSessionBadgeBackground and SecurityName have no entry in
        /// BusinessToRawMap, so nothing in this class ties them to a palette step.
        /// </summary>
        public const string SelfSecurityName = "Brush.SelfSecurityName";
        public const string NightSessionBadgeBackground = "Brush.NightSessionBadgeBackground";
        public const string SecurityName = "Brush.SecurityName";
        /// <summary>
        /// In BusinessToRawMap, NewTrend1, NewTrend2 and NewTrend3 map to Purple1, DarkBlue1 and
        /// Red1. These are the first steps of three different hues, not three steps of one scale.
        /// </summary>
        public const string NewTrend1 = "Brush.NewTrend1";
        public const string NewTrend2 = "Brush.NewTrend2";
        public const string NewTrend3 = "Brush.NewTrend3";

        /// <summary>持仓线</summary>
        public const string PositionLine = "Brush.PositionLine";

        /// <summary>线型风格</summary>
        public const string Linear = "Brush.Linear";

        /// <summary>生命线</summary>
        public const string Baseline = "Brush.Baseline";

        /// <summary>标准红</summary>
        public const string Red1 = "Brush.Red1";
        /// <summary>
        /// Red2 to Red9 fill the red scale between Red1 and Red10. BusinessToRawMap sends
        /// StatusError100 and NewTrend3 to Red1 and StatusError10 to Red10, so changing either
        /// value changes what those keys resolve to.
        /// </summary>
        public const string Red2 = "Brush.Red2";
        public const string Red3 = "Brush.Red3";
        public const string Red4 = "Brush.Red4";
        public const string Red5 = "Brush.Red5";
        public const string Red6 = "Brush.Red6";
        public const string Red7 = "Brush.Red7";
        public const string Red8 = "Brush.Red8";
        public const string Red9 = "Brush.Red9";
        public const string Red10 = "Brush.Red10";

        /// <summary>标准绿</summary>
        public const string Green1 = "Brush.Green1";
        /// <summary>
        /// StatusSuccess100 and StatusSuccess10 map to Green1 and Green10. The price-fall keys use
        /// the Emerald scale instead, so a success green and a falling-price green can differ.
        /// </summary>
        public const string Green2 = "Brush.Green2";
        public const string Green3 = "Brush.Green3";
        public const string Green4 = "Brush.Green4";
        public const string Green5 = "Brush.Green5";
        public const string Green6 = "Brush.Green6";
        public const string Green7 = "Brush.Green7";
        public const string Green8 = "Brush.Green8";
        public const string Green9 = "Brush.Green9";
        public const string Green10 = "Brush.Green10";

        /// <summary>标准蓝</summary>
        public const string Blue1 = "Brush.Blue1";
        /// <summary>
        /// No BusinessToRawMap entry points into the Blue scale. The info status keys use
        /// BrandBlue, and Link uses Cobalt.
        /// </summary>
        public const string Blue2 = "Brush.Blue2";
        public const string Blue3 = "Brush.Blue3";
        public const string Blue4 = "Brush.Blue4";
        public const string Blue5 = "Brush.Blue5";
        public const string Blue6 = "Brush.Blue6";
        public const string Blue7 = "Brush.Blue7";
        public const string Blue8 = "Brush.Blue8";
        public const string Blue9 = "Brush.Blue9";
        public const string Blue10 = "Brush.Blue10";

        /// <summary>深蓝</summary>
        public const string DarkBlue1 = "Brush.DarkBlue1";
        /// <summary>
        /// Only DarkBlue1 is a map target, for NewTrend2. The other dark-blue steps are reached
        /// only by their own keys.
        /// </summary>
        public const string DarkBlue2 = "Brush.DarkBlue2";
        public const string DarkBlue3 = "Brush.DarkBlue3";
        public const string DarkBlue4 = "Brush.DarkBlue4";
        public const string DarkBlue5 = "Brush.DarkBlue5";
        public const string DarkBlue6 = "Brush.DarkBlue6";
        public const string DarkBlue7 = "Brush.DarkBlue7";
        public const string DarkBlue8 = "Brush.DarkBlue8";
        public const string DarkBlue9 = "Brush.DarkBlue9";
        public const string DarkBlue10 = "Brush.DarkBlue10";

        /// <summary>青色</summary>
        public const string Cyan1 = "Brush.Cyan1";
        /// <summary>
        /// Cyan1 is the map target for DataFieldValue. No other cyan step is referenced in
        /// BusinessToRawMap.
        /// </summary>
        public const string Cyan2 = "Brush.Cyan2";
        public const string Cyan3 = "Brush.Cyan3";
        public const string Cyan4 = "Brush.Cyan4";
        public const string Cyan5 = "Brush.Cyan5";
        public const string Cyan6 = "Brush.Cyan6";
        public const string Cyan7 = "Brush.Cyan7";
        public const string Cyan8 = "Brush.Cyan8";
        public const string Cyan9 = "Brush.Cyan9";
        public const string Cyan10 = "Brush.Cyan10";

        /// <summary>黄色</summary>
        public const string Yellow1 = "Brush.Yellow1";
        /// <summary>
        /// Yellow1 is shared by DataAveLine, StatusWarning100 and PositionLine, and Yellow10 backs
        /// StatusWarning10. A change to Yellow1 therefore moves three business keys at once.
        /// </summary>
        public const string Yellow2 = "Brush.Yellow2";
        public const string Yellow3 = "Brush.Yellow3";
        public const string Yellow4 = "Brush.Yellow4";
        public const string Yellow5 = "Brush.Yellow5";
        public const string Yellow6 = "Brush.Yellow6";
        public const string Yellow7 = "Brush.Yellow7";
        public const string Yellow8 = "Brush.Yellow8";
        public const string Yellow9 = "Brush.Yellow9";
        public const string Yellow10 = "Brush.Yellow10";

        /// <summary>金色</summary>
        public const string Gold1 = "Brush.Gold1";
        /// <summary>
        /// None of the Gold, Orange or Pink steps is a target in BusinessToRawMap.
        /// </summary>
        public const string Gold2 = "Brush.Gold2";
        public const string Gold3 = "Brush.Gold3";
        public const string Gold4 = "Brush.Gold4";
        public const string Gold5 = "Brush.Gold5";
        public const string Gold6 = "Brush.Gold6";
        public const string Gold7 = "Brush.Gold7";
        public const string Gold8 = "Brush.Gold8";
        public const string Gold9 = "Brush.Gold9";
        public const string Gold10 = "Brush.Gold10";

        /// <summary>橙色</summary>
        public const string Orange1 = "Brush.Orange1";
        public const string Orange2 = "Brush.Orange2";
        public const string Orange3 = "Brush.Orange3";
        public const string Orange4 = "Brush.Orange4";
        public const string Orange5 = "Brush.Orange5";
        public const string Orange6 = "Brush.Orange6";
        public const string Orange7 = "Brush.Orange7";
        public const string Orange8 = "Brush.Orange8";
        public const string Orange9 = "Brush.Orange9";
        public const string Orange10 = "Brush.Orange10";

        /// <summary>粉色</summary>
        public const string Pink1 = "Brush.Pink1";
        public const string Pink2 = "Brush.Pink2";
        public const string Pink3 = "Brush.Pink3";
        public const string Pink4 = "Brush.Pink4";
        public const string Pink5 = "Brush.Pink5";
        public const string Pink6 = "Brush.Pink6";
        public const string Pink7 = "Brush.Pink7";
        public const string Pink8 = "Brush.Pink8";
        public const string Pink9 = "Brush.Pink9";
        public const string Pink10 = "Brush.Pink10";

        /// <summary>
        /// Emerald is the price-fall scale. DataFall and CandleFall map to Emerald1, DataFall40 to
        /// Emerald7 and DataFall10 to Emerald10. The 40 and 10 suffixes are not step numbers:
        /// DataFall40, for example, resolves to step 7, not step 4.
        /// </summary>
        public const string Emerald1 = "Brush.Emerald1";
        public const string Emerald2 = "Brush.Emerald2";
        public const string Emerald3 = "Brush.Emerald3";
        public const string Emerald4 = "Brush.Emerald4";
        public const string Emerald5 = "Brush.Emerald5";
        public const string Emerald6 = "Brush.Emerald6";
        public const string Emerald7 = "Brush.Emerald7";
        public const string Emerald8 = "Brush.Emerald8";
        public const string Emerald9 = "Brush.Emerald9";
        public const string Emerald10 = "Brush.Emerald10";

        /// <summary>深红</summary>
        public const string Crimson1 = "Brush.Crimson1";
        /// <summary>
        /// Crimson mirrors Emerald for rises. DataRise, CandleRise and the literal key
        /// Brush.ControlRise all map to Crimson1, DataRise40 maps to Crimson7 and DataRise10 maps
        /// to Crimson10. Brush.ControlRise has no constant in this class, so it can only be reached
        /// by its literal string.
        /// </summary>
        public const string Crimson2 = "Brush.Crimson2";
        public const string Crimson3 = "Brush.Crimson3";
        public const string Crimson4 = "Brush.Crimson4";
        public const string Crimson5 = "Brush.Crimson5";
        public const string Crimson6 = "Brush.Crimson6";
        public const string Crimson7 = "Brush.Crimson7";
        public const string Crimson8 = "Brush.Crimson8";
        public const string Crimson9 = "Brush.Crimson9";
        public const string Crimson10 = "Brush.Crimson10";

        /// <summary>
        /// Cobalt1 is the map target for Link. Steps 2 to 10 are not referenced in
        /// BusinessToRawMap.
        /// </summary>
        public const string Cobalt1 = "Brush.Cobalt1";
        public const string Cobalt2 = "Brush.Cobalt2";
        public const string Cobalt3 = "Brush.Cobalt3";
        public const string Cobalt4 = "Brush.Cobalt4";
        public const string Cobalt5 = "Brush.Cobalt5";
        public const string Cobalt6 = "Brush.Cobalt6";
        public const string Cobalt7 = "Brush.Cobalt7";
        public const string Cobalt8 = "Brush.Cobalt8";
        public const string Cobalt9 = "Brush.Cobalt9";
        public const string Cobalt10 = "Brush.Cobalt10";

        /// <summary>品牌蓝</summary>
        public const string BrandBlue1 = "Brush.BrandBlue1";
        /// <summary>
        /// StatusInfo100 and StatusInfo10 map to BrandBlue1 and BrandBlue10, the two ends of this
        /// scale. As with the other status pairs, a 100 key takes step 1 and a 10 key takes step
        /// 10.
        /// </summary>
        public const string BrandBlue2 = "Brush.BrandBlue2";
        public const string BrandBlue3 = "Brush.BrandBlue3";
        public const string BrandBlue4 = "Brush.BrandBlue4";
        public const string BrandBlue5 = "Brush.BrandBlue5";
        public const string BrandBlue6 = "Brush.BrandBlue6";
        public const string BrandBlue7 = "Brush.BrandBlue7";
        public const string BrandBlue8 = "Brush.BrandBlue8";
        public const string BrandBlue9 = "Brush.BrandBlue9";
        public const string BrandBlue10 = "Brush.BrandBlue10";

        /// <summary>
        /// No BusinessToRawMap entry refers to the Prasinous scale.
        /// </summary>
        public const string Prasinous1 = "Brush.Prasinous1";
        public const string Prasinous2 = "Brush.Prasinous2";
        public const string Prasinous3 = "Brush.Prasinous3";
        public const string Prasinous4 = "Brush.Prasinous4";
        public const string Prasinous5 = "Brush.Prasinous5";
        public const string Prasinous6 = "Brush.Prasinous6";
        public const string Prasinous7 = "Brush.Prasinous7";
        public const string Prasinous8 = "Brush.Prasinous8";
        public const string Prasinous9 = "Brush.Prasinous9";
        public const string Prasinous10 = "Brush.Prasinous10";


        /// <summary>紫色</summary>
        public const string Purple1 = "Brush.Purple1";
        /// <summary>
        /// Only Purple1 is used in BusinessToRawMap, as the target of NewTrend1.
        /// </summary>
        public const string Purple2 = "Brush.Purple2";
        public const string Purple3 = "Brush.Purple3";
        public const string Purple4 = "Brush.Purple4";
        public const string Purple5 = "Brush.Purple5";
        public const string Purple6 = "Brush.Purple6";
        public const string Purple7 = "Brush.Purple7";
        public const string Purple8 = "Brush.Purple8";
        public const string Purple9 = "Brush.Purple9";
        public const string Purple10 = "Brush.Purple10";


        /// <summary>
        /// The grey run starts at step 0, so it has eleven numbered keys, Gray0 to Gray10, while
        /// the colour scales above start at 1.
        /// </summary>
        public const string Gray0 = "Brush.Gray0";

        public const string Gray1 = "Brush.Gray1";
        public const string Gray2 = "Brush.Gray2";
        public const string Gray3 = "Brush.Gray3";
        /// <summary>
        /// ChartFloatBackground, FloatMenuBackground and MenuBackground sit inside the grey run but
        /// are not grey steps. Two of their values add an extra dot segment: ChartFloatBackground
        /// is Brush.Chart.FloatBackground and MenuBackground is Brush.Menu.Background. A key built
        /// by joining "Brush." with the field name would therefore not match them. BusinessToRawMap
        /// maps FloatMenuBackground to ChartFloatBackground, which is itself not a numbered palette
        /// step.
        /// </summary>
        public const string ChartFloatBackground = "Brush.Chart.FloatBackground";
        public const string FloatMenuBackground = "Brush.FloatMenuBackground";
        /// <summary>
        /// 主菜单默认背景色
        /// </summary>
        public const string MenuBackground = "Brush.Menu.Background";
        /// <summary>
        /// Gray4 to Gray10 continue the grey run after the three menu and float keys.
        /// </summary>
        public const string Gray4 = "Brush.Gray4";
        public const string Gray5 = "Brush.Gray5";
        public const string Gray6 = "Brush.Gray6";
        public const string Gray7 = "Brush.Gray7";
        public const string Gray8 = "Brush.Gray8";
        public const string Gray9 = "Brush.Gray9";
        public const string Gray10 = "Brush.Gray10";



        /// <summary>
        /// Primary1 is the map target for DataTrendLine. No other Primary step is referenced in
        /// BusinessToRawMap.
        /// </summary>
        public const string Primary1 = "Brush.Primary1";
        public const string Primary2 = "Brush.Primary2";
        public const string Primary3 = "Brush.Primary3";
        public const string Primary4 = "Brush.Primary4";
        public const string Primary5 = "Brush.Primary5";
        public const string Primary6 = "Brush.Primary6";
        public const string Primary7 = "Brush.Primary7";
        public const string Primary8 = "Brush.Primary8";
        public const string Primary9 = "Brush.Primary9";
        public const string Primary10 = "Brush.Primary10";

        /// <summary>
        /// The neutral run goes up to step 13, three steps past the ten-step scales, and no
        /// BusinessToRawMap entry uses it.
        /// </summary>
        public const string Neutral1 = "Brush.Neutral1";
        public const string Neutral2 = "Brush.Neutral2";
        public const string Neutral3 = "Brush.Neutral3";
        public const string Neutral4 = "Brush.Neutral4";
        public const string Neutral5 = "Brush.Neutral5";
        public const string Neutral6 = "Brush.Neutral6";
        public const string Neutral7 = "Brush.Neutral7";
        public const string Neutral8 = "Brush.Neutral8";
        public const string Neutral9 = "Brush.Neutral9";
        public const string Neutral10 = "Brush.Neutral10";
        public const string Neutral11 = "Brush.Neutral11";
        public const string Neutral12 = "Brush.Neutral12";
        public const string Neutral13 = "Brush.Neutral13";

        /// <summary>
        /// 蒙层颜色
        /// Mask 1
        /// #000000 26%
        /// </summary>
        public const string Black1 = "Brush.Black1";
        /// <summary>
        /// Black2 to Black10 continue the black run. No BusinessToRawMap entry refers to any black
        /// or white step.
        /// </summary>
        public const string Black2 = "Brush.Black2";
        public const string Black3 = "Brush.Black3";
        public const string Black4 = "Brush.Black4";
        public const string Black5 = "Brush.Black5";
        public const string Black6 = "Brush.Black6";
        public const string Black7 = "Brush.Black7";
        public const string Black8 = "Brush.Black8";
        public const string Black9 = "Brush.Black9";
        public const string Black10 = "Brush.Black10";

        /// <summary>
        /// #FFFFFF 100%
        /// </summary>
        public const string White1 = "Brush.White1";
        /// <summary>
        /// #FFFFFF 0%
        /// </summary>
        public const string White2 = "Brush.White2";
        /// <summary>
        /// #FFFFFF 4%
        /// </summary>
        public const string White3 = "Brush.White3";
        /// <summary>
        /// #FFFFFF 8%
        /// </summary>
        public const string White4 = "Brush.White4";
        /// <summary>
        /// #FFFFFF 12%
        /// </summary>
        public const string White5 = "Brush.White5";
        /// <summary>
        /// #FFFFFF 20%
        /// </summary>
        public const string White6 = "Brush.White6";
        /// <summary>
        /// #FFFFFF 40%
        /// </summary>
        public const string White7 = "Brush.White7";
        /// <summary>
        /// #FFFFFF 60%
        /// </summary>
        public const string White8 = "Brush.White8";
        /// <summary>
        /// #FFFFFF 80%
        /// </summary>
        public const string White9 = "Brush.White9";
        /// <summary>
        /// #FFFFFF 90%
        /// </summary>
        public const string White10 = "Brush.White10";

        // GC 语义层：以下键名来自设计 token，以 Avalonia resource key 保留，
        // 便于组件/样式以语义名消费。
        public const string BrandPrimary = "Brush.BrandPrimary";
        /// <summary>
        /// From here on the semantic keys are plain constants. Apart from the status pairs and
        /// Link, none of them has an entry in BusinessToRawMap.
        /// </summary>
        public const string SurfaceBrand = "Brush.SurfaceBrand";
        public const string SurfacePrimary = "Brush.SurfacePrimary";
        public const string SurfaceSecondary = "Brush.SurfaceSecondary";
        public const string SurfaceTertiary = "Brush.SurfaceTertiary";
        public const string SurfaceTertiary2 = "Brush.SurfaceTertiary2";
        public const string SurfaceQuaternary = "Brush.SurfaceQuaternary";
        public const string SurfaceQuaternary2 = "Brush.SurfaceQuaternary2";
        public const string SurfaceQuinary = "Brush.SurfaceQuinary";
        public const string SurfaceInverse = "Brush.SurfaceInverse";
        public const string SurfaceHover = "Brush.SurfaceHover";
        public const string SurfaceActive = "Brush.SurfaceActive";
        /// <summary>
        /// The numbers in Surface04, Surface08, Border04/12/40 and Divider04/08/12 appear only in
        /// the names and values. No code in this class ties them to an opacity or a palette step.
        /// </summary>
        public const string Surface04 = "Brush.Surface04";
        public const string Surface08 = "Brush.Surface08";
        public const string BorderBrand = "Brush.BorderBrand";
        public const string Border12 = "Brush.Border12";
        public const string Border40 = "Brush.Border40";
        public const string Border04 = "Brush.Border04";
        public const string BorderActive = "Brush.BorderActive";
        public const string Divider04 = "Brush.Divider04";
        public const string Divider08 = "Brush.Divider08";
        public const string Divider12 = "Brush.Divider12";
        /// <summary>
        /// SurfaceButtonBrand10 ends in 10 like the status and data keys, but it has no mapping, so
        /// its suffix selects no palette step.
        /// </summary>
        public const string SurfaceButtonBrand = "Brush.SurfaceButtonBrand";
        public const string SurfaceButtonBrand10 = "Brush.SurfaceButtonBrand10";
        public const string SurfaceButtonBrandDisable = "Brush.SurfaceButtonBrandDisable";
        public const string SurfaceButtonBrandActive = "Brush.SurfaceButtonBrandActive";
        public const string SurfaceButtonBase = "Brush.SurfaceButtonBase";
        public const string SurfaceButtonOnColor = "Brush.SurfaceButtonOnColor";
        public const string TextBrand = "Brush.TextBrand";
        public const string TextBrandEmphasis = "Brush.TextBrandEmphasis";
        public const string TextPrimary = "Brush.TextPrimary";
        public const string TextSecondary = "Brush.TextSecondary";
        public const string TextTertiary = "Brush.TextTertiary";
        public const string TextDisable = "Brush.TextDisable";
        public const string TextOnColor = "Brush.TextOnColor";
        public const string TextInverse = "Brush.TextInverse";
        public const string TextHover = "Brush.TextHover";
        public const string TextActive = "Brush.TextActive";
        public const string IconPrimary = "Brush.IconPrimary";
        public const string IconSecondary = "Brush.IconSecondary";
        public const string IconDisable = "Brush.IconDisable";
        public const string IconActive = "Brush.IconActive";
        public const string IconOnColor = "Brush.IconOnColor";
        /// <summary>
        /// The empty-state keys use a dotted sub-path, for example
        /// Brush.EmptyStateIllustration.Primary, rather than the flat Brush.Name form of the keys
        /// around them.
        /// </summary>
        public const string EmptyStateIllustrationPrimary = "Brush.EmptyStateIllustration.Primary";
        public const string EmptyStateIllustrationSecondary = "Brush.EmptyStateIllustration.Secondary";
        public const string EmptyStateIllustrationStrong = "Brush.EmptyStateIllustration.Strong";
        public const string EmptyStateIllustrationAccent = "Brush.EmptyStateIllustration.Accent";
        public const string MaskNeutralPrimary = "Brush.MaskNeutralPrimary";
        public const string MaskSecondary = "Brush.MaskSecondary";
        public const string MaskActive = "Brush.MaskActive";
        public const string MaskDisable = "Brush.MaskDisable";
        /// <summary>
        /// Each status pair resolves through BusinessToRawMap: Error uses Red, Info uses BrandBlue,
        /// Success uses Green and Warning uses Yellow. The 100 key takes step 1 and the 10 key
        /// takes step 10; for example, StatusWarning10 resolves to Yellow10.
        /// </summary>
        public const string StatusError100 = "Brush.StatusError100";
        public const string StatusError10 = "Brush.StatusError10";
        public const string StatusInfo100 = "Brush.StatusInfo100";
        public const string StatusInfo10 = "Brush.StatusInfo10";
        public const string StatusSuccess100 = "Brush.StatusSuccess100";
        public const string StatusSuccess10 = "Brush.StatusSuccess10";
        public const string StatusWarning100 = "Brush.StatusWarning100";
        public const string StatusWarning10 = "Brush.StatusWarning10";
        /// <summary>
        /// In BusinessToRawMap, Link maps to Cobalt1.
        /// </summary>
        public const string Link = "Brush.Link";
        /// <summary>
        /// None of the visualisation keys, including the cross and tooltip keys, has a
        /// BusinessToRawMap entry.
        /// </summary>
        public const string VisualizationPrimary = "Brush.VisualizationPrimary";
        public const string Visualization01 = "Brush.Visualization01";
        public const string Visualization02 = "Brush.Visualization02";
        public const string Visualization03 = "Brush.Visualization03";
        public const string Visualization04 = "Brush.Visualization04";
        public const string Visualization05 = "Brush.Visualization05";
        public const string Visualization06 = "Brush.Visualization06";
        public const string Visualization07 = "Brush.Visualization07";
        public const string Visualization08 = "Brush.Visualization08";
        public const string Visualization09 = "Brush.Visualization09";
        public const string VisualizationCross = "Brush.VisualizationCross";
        public const string VisualizationTooltip = "Brush.VisualizationTooltip";
        /// <summary>
        /// ShadowSm, ShadowMd and ShadowLg are brush keys with the Brush. prefix. The composite
        /// strings in ElevationKeys use the literal colour parts ShadowSmColor, ShadowMdColor and
        /// ShadowLgColor, which are different strings.
        /// </summary>
        public const string ShadowSm = "Brush.ShadowSm";
        public const string ShadowMd = "Brush.ShadowMd";
        public const string ShadowLg = "Brush.ShadowLg";

        /// <summary>
        /// 交互状态 Surface 底色（来源设计稿「交互状态」区块）：hover / pressed 背景
        /// </summary>
        public const string InteractiveHoverSurface = "Brush.Interactive.HoverSurface";
        /// <summary>
        /// The interactive keys share the Brush.Interactive. prefix, so each value differs from its
        /// field name by a dot; for example, InteractivePressedSurface is
        /// Brush.Interactive.PressedSurface.
        /// </summary>
        public const string InteractivePressedSurface = "Brush.Interactive.PressedSurface";

        /// <summary>
        /// 交互状态色（来源设计稿「交互状态」区块）：focus / invalid / hovered 传达
        /// </summary>
        public const string InteractiveFocusRing = "Brush.Interactive.FocusRing";
        /// <summary>
        /// Like the surface keys above, these four focus, error, hover and ripple keys have no
        /// entry in BusinessToRawMap.
        /// </summary>
        public const string InteractiveErrorBorder = "Brush.Interactive.ErrorBorder";
        public const string InteractiveHoverBorder = "Brush.Interactive.HoverBorder";
        public const string InteractivePressRipple = "Brush.Interactive.PressRipple";

        /// <summary>
        /// 匹配返回的指向原始色板层 (Raw) 的映射及向后兼容预留字段
        /// </summary>
        public static IReadOnlyDictionary<string, string> BusinessToRawMap { get; } = new Dictionary<string, string>
        {
            // 数据展示
            [DataRise] = Crimson1,
            [DataRise40] = Crimson7,
            [DataRise10] = Crimson10,
            [CandleRise] = Crimson1,

            [StatusError100] = Red1,
            [StatusError10] = Red10,

            [DataFall] = Emerald1,
            [DataFall40] = Emerald7,
            [DataFall10] = Emerald10,
            [CandleFall] = Emerald1,

            [StatusSuccess100] = Green1,
            [StatusSuccess10] = Green10,

            [DataTrendLine] = Primary1,
            [Link] = Cobalt1,

            [StatusInfo100] = BrandBlue1,
            [StatusInfo10] = BrandBlue10,

            [DataAveLine] = Yellow1,
            [StatusWarning100] = Yellow1,
            [StatusWarning10] = Yellow10,
            [PositionLine] = Yellow1,

            [NewTrend1] = Purple1,
            [NewTrend2] = DarkBlue1,
            [NewTrend3] = Red1,
            [DataFieldValue] = Cyan1,
            ["Brush.ControlRise"] = Crimson1,
            [FloatMenuBackground] = ChartFloatBackground
        };

        /// <summary>
        /// 请改用 BusinessToRawMap。
        /// </summary>
        [Obsolete("请改用 BusinessToRawMap。")]
        public static Dictionary<string, string> LinkBrushesDic = new Dictionary<string, string>(BusinessToRawMap);


    }
}

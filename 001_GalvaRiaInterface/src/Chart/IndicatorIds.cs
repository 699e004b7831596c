/*
 * Holds string keys for chart indicators, grouped by field-name prefix into trend, candle and tick
 * sets, so callers store and compare these values instead of writing literals. Because the fields
 * are static readonly rather than const, their values are read at run time: they cannot serve as
 * switch case labels or attribute arguments, but changing one does not require recompiling
 * assemblies that reference it.
 */
namespace GalvaRia.Interface.Chart;

public static class IndicatorIds
{
    /// <summary>
    /// Fields with the Trend prefix form the first group; most values are long runs of decimal
    /// digits, but the position key two lines down is six characters with lowercase letters, so no
    /// code should assume one format per group.
    /// </summary>
    public static readonly string TrendVolumeIndicatorId = "74430365401571586";
    public static readonly string TrendIndicatorId = "74430365402362115";
    /// <summary>
    /// Copy this value with its exact casing; an ordinal string comparison treats it as different
    /// from the same characters in uppercase.
    /// </summary>
    public static readonly string TrendPositionIndicatorId = "2989d8";
    public static readonly string TrendYesterdayVolumeIndicatorId = "74430365402362114";
    public static readonly string TrendBeatIndicatorId = "74430365402358019";
    public static readonly string TrendFutureQZXVolumeIndicatorId = "73661961245671685";
    public static readonly string Trend9ZhuanIndicatorId = "73661961245663493";
    public static readonly string TrendAverageIndicatorId = "84278276925120774";
    public static readonly string TrendBigVolumeIndicatorId = "74430365401567490";

    /// <summary>
    /// Fields with the Candle prefix form the largest group and mix two shapes of value: decimal
    /// digit strings and short strings containing letters, such as the volume key on the next line.
    /// </summary>
    public static readonly string CandleIndicatorId = "74430365402366210";
    /// <summary>
    /// Values like this one contain letters, so passing them to an integer parser such as
    /// long.Parse throws a FormatException; treat every key as a string, not as a number.
    /// </summary>
    public static readonly string CandleVolumeIndicatorId = "3089DA";
    public static readonly string CandleAmountIndicatorId = "9C89DB";
    public static readonly string CandleMacdIndicatorId = "3E8C93";
    public static readonly string CandleKdjIndicatorId = "1A09C8";
    public static readonly string CandleBollIndicatorId = "3D09CB";
    public static readonly string Candle9ZhuanIndicatorId = "73661961245667588";
    public static readonly string CandleBbiIndicatorId = "80371282532307207";
    public static readonly string CandleRsiIndicatorId = "3009C8";
    public static readonly string CandleBiasIndicatorId = "3509C8";
    public static readonly string CandleExpmaIndicatorId = "2809C8";
    public static readonly string CandleWrIndicatorId = "50C83";
    public static readonly string CandleAsiIndicatorId = "2E09C8";
    public static readonly string CandleVrIndicatorId = "2C09C8";
    public static readonly string CandleCciIndicatorId = "3189D4";
    /// <summary>
    /// This key is made only of letters, another case that rules out numeric handling or a
    /// fixed-length check.
    /// </summary>
    public static readonly string CandleEneIndicatorId = "QIHUOENE";
    /// <summary>
    /// At three characters this is the shortest value here, so code that validates keys by length
    /// must accept values this short.
    /// </summary>
    public static readonly string CandleDkxIndicatorId = "432";
    public static readonly string CandleDmiIndicatorId = "2609C8";
    public static readonly string CandlePositionIndicatorId = "20A9F";
    public static readonly string CandleMaIndicatorId = "1C09C8";
    public static readonly string CandleOBVIndicatorId = "2D09C8";
    public static readonly string CandleLgtPositionIndicatorId = "74430365402358018";
    public static readonly string CandleLgtMoneyIndicatorId = "74430365402353923";
    public static readonly string CandleFutureQZXIndicatorId = "73661961245675780";
    public static readonly string CandleWuXianPuIndicatorId = "73661961245663492";
    public static readonly string CandleBasisIndicatorId = "73661961245671684";
    public static readonly string CandleKDIndicatorId = "80DAF";
    /// <summary>
    /// Many Candle keys from here on share a long common digit prefix and differ only in their last
    /// few digits, so a typo in a trailing digit can yield another existing key rather than an
    /// obvious failure.
    /// </summary>
    public static readonly string CandleMTMIndicatorId = "61942286711509255";
    public static readonly string CandlePSYIndicatorId = "61942286711521543";
    public static readonly string CandleARBRIndicatorId = "2A09C8";
    public static readonly string CandleROCIndicatorId = "61942286711525638";
    public static readonly string CandleADTMIndicatorId = "61942286711492870";
    public static readonly string CandleATRIndicatorId = "2109CE";
    public static readonly string CandleB3612IndicatorId = "61942286711488775";
    public static readonly string CandleCRIndicatorId = "61942286711488774";
    public static readonly string CandleDBCDIndicatorId = "61942286711484679";
    public static readonly string CandleDDIIndicatorId = "61942286711484678";
    public static readonly string CandleMIIndicatorId = "61942286711480583";
    public static readonly string CandleMICDIndicatorId = "61942286711480582";
    public static readonly string CandleQHLSRIndicatorId = "61942286711476487";
    public static readonly string CandleRCIndicatorId = "61942286711476486";
    public static readonly string CandleRCCDIndicatorId = "61942286711472391";
    public static readonly string CandleSRDMIndicatorId = "61942286711472390";
    public static readonly string CandleZDZBIndicatorId = "61942286711468295";
    public static readonly string CandleShortLineIndicatorId = "61942286711468294";
    public static readonly string CandleLongLineIndicatorId = "61942286711464199";
    public static readonly string CandleMainSarIndicatorId = "1609D3";
    public static readonly string CandleFunctionIndicatorId = "74430365401583875";
    public static readonly string CandleMyLanguageIndicatorId = "74430365401575682";
    public static readonly string CandleMainMyLanguageIndicatorId = "74430365401571587";
    public static readonly string CandleMASSIndicatorId = "80371282532315398";
    public static readonly string CandleMFIIndicatorId = "80371282532315399";
    public static readonly string CandlePRICEOSCIndicatorId = "80371282532319494";
    public static readonly string CandleSLOWKDIndicatorId = "80371282532319495";
    public static readonly string CandleSRMIIndicatorId = "78959030999257354";
    public static readonly string CandleZLJCIndicatorId = "78959030999257355";
    public static readonly string CandleZLMMIndicatorId = "78959030999261450";
    public static readonly string CandleADIndicatorId = "78959030999261451";
    public static readonly string CandleMVIndicatorId = "78959030999265546";
    public static readonly string CandlePVTIndicatorId = "78959030999265547";
    public static readonly string CandleVOSCIndicatorId = "78959030999269642";
    public static readonly string CandleVROCIndicatorId = "78959030999269643";
    public static readonly string CandleVRSIIndicatorId = "78959030999273738";
    public static readonly string CandleWADIndicatorId = "78959030999273739";
    public static readonly string CandleWVADIndicatorId = "75492750799409416";
    public static readonly string CandleBBIBOLLIndicatorId = "75492750799409417";
    public static readonly string CandleCDPIndicatorId = "75492750799413512";
    public static readonly string CandleENVIndicatorId = "75492750799413513";
    public static readonly string CandleSPIndicatorId = "75492750799417608";
    public static readonly string CandleHCLIndicatorId = "75492750799417609";
    public static readonly string CandlePUBUIndicatorId = "75492750799421704";
    public static readonly string CandleMIKEIndicatorId = "75492750799421705";
    public static readonly string CandleRiseFallIndicatorId = "74430365401575683";
    public static readonly string CandleCommodityIndicatorId = "74360288657096969";
    /// <summary>
    /// This value has eighteen digits while most digit-only keys have seventeen, so fixed-width
    /// assumptions fail here too.
    /// </summary>
    public static readonly string CandleVIXIndicatorId = "114842439084552450";
    public static readonly string CandleDMAIndicatorId = "3F09CF";
    public static readonly string CandleSARViceIndicatorId = "78874741137617033";
    /// <summary>
    /// This cloud key and the key on the line above are separate fields with separate values; the
    /// same pairing holds for the NewDMA and Donchian keys, so code must pick the variant it needs.
    /// </summary>
    public static readonly string CandleSARViceCloudIndicatorId = "80371282532307206";
    public static readonly string CandleBBIViceIndicatorId = "1F09CF";
    public static readonly string CandleDPOIndicatorId = "50CCC";
    public static readonly string CandleTRIXIndicatorId = "2909C8";
    public static readonly string CandleNewDMAIndicatorId = "78874741137617032";
    public static readonly string CandleNewDMACloudIndicatorId = "80371282532303111";
    public static readonly string CandleZLJEIndicatorId = "75492750799425801";
    public static readonly string CandleYMJHBYSIndicatorId = "75190785138962692";
    public static readonly string CandleDonchianIndicatorId = "75492750799425802";
    /// <summary>
    /// Nothing in this class ties a field to its group; the Trend, Candle and Tick prefixes are
    /// naming only.
    /// </summary>
    public static readonly string CandleDonchianCloudIndicatorId = "DQATD";

    /// <summary>
    /// Fields with the Tick prefix form the last group of two keys, both seventeen digits long like
    /// most Trend keys.
    /// </summary>
    public static readonly string TickIndicatorId = "74430365401579778";
    public static readonly string TickVolumeIndicatorId = "74430365401567491";
}

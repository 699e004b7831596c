namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Keys of the built-in indicator packs. The string value is the key, not the field name. The
/// values use mixed styles (PascalCase, snake_case, plain indicator names, Chinese names), so each
/// one must be kept exactly as written. Changing a value changes which pack the key refers to.
/// </summary>
public static class IndicatorKeys
{
    /// <summary>
    /// The fields are static readonly rather than const, so callers read the value at run time
    /// instead of copying it into their own assemblies.
    /// </summary>
    public static readonly string VolumePack = "VolumePack";

    public static readonly string TrendAndMaPack = "TrendAndMaPack";

    public static readonly string PositionPack = "PositionPack";

    /// <summary>
    /// The stored value is spelled differently from the field name. The value, not the field name,
    /// is what gets compared, so leave it as it stands.
    /// </summary>
    public static readonly string YesterdayVolumePack = "YestodayVolumePack";

    public static readonly string BeatPack = "BeatPack";

    /// <summary>
    /// The key of the trend pack. It sits apart from Candle9ZhuanPack, which has a different value.
    /// </summary>
    public static readonly string Trend9ZhuanPack = "Trend9ZhuanPack";

    public static readonly string BigVolumePack = "BigVolumePack";

    /// <summary>
    /// The Candle prefix is shared by the K-line packs below. Some of those keys drop the prefix in
    /// their values, so do not build or parse keys from the prefix.
    /// </summary>
    public static readonly string CandlePack = "CandlePack";

    /// <summary>
    /// K线成交量指标包
    /// </summary>
    public static readonly string CandleVolumePack = "candle_volume_pack";

    /// <summary>
    /// K线成交额指标包
    /// </summary>
    public static readonly string CandleAmountPack = "candle_amount_pack";

    /// <summary>
    /// K线MACD 指标包
    /// </summary>
    public static readonly string CandleMacdPack = "CandleMacdPack";

    /// <summary>
    /// K线KDJ 指标包
    /// </summary>
    public static readonly string CandleKdjPack = "CandleKdjPack";

    /// <summary>
    /// K线BOLL 指标包
    /// </summary>
    public static readonly string CandleBollPack = "CandleBollPack";

    /// <summary>
    /// K线9转指标包
    /// </summary>
    public static readonly string Candle9ZhuanPack = "Candle9ZhuanPack";

    /// <summary>
    /// K线BBI 指标包
    /// </summary>
    public static readonly string CandleBbiPack = "CandleBbiPack";

    /// <summary>
    /// K线RSI 指标包
    /// </summary>
    public static readonly string CandleRsiPack = "CandleRsiPack";

    /// <summary>
    /// K线Bias 指标包
    /// </summary>
    public static readonly string CandleBiasPack = "CandleBiasPack";

    /// <summary>
    /// K线Expma 指标包
    /// </summary>
    public static readonly string CandleExpmaPack = "CandleExpmaPack";

    /// <summary>
    /// K线WR 指标包
    /// </summary>
    public static readonly string CandleWrPack = "CandleWrPack";

    /// <summary>
    /// K线ASI 指标包
    /// </summary>
    public static readonly string CandleAsiPack = "CandleAsiPack";

    /// <summary>
    /// K线VR 指标包
    /// </summary>
    public static readonly string CandleVrPack = "CandleVrPack";

    /// <summary>
    /// K线CCI 指标包
    /// </summary>
    public static readonly string CandleCciPack = "CandleCciPack";

    /// <summary>
    /// K线ENE 指标包
    /// </summary>
    public static readonly string CandleEnePack = "CandleEnePack";

    /// <summary>
    /// K线DKX 指标包
    /// </summary>
    public static readonly string CandleDkxPack = "CandleDkxPack";

    /// <summary>
    /// K线DMI 指标包
    /// </summary>
    public static readonly string CandleDmiPack = "CandleDmiPack";

    /// <summary>
    /// K线持仓指标包
    /// </summary>
    public static readonly string CandlePositionPack = "CandlePositionPack";
    /// <summary>
    /// K线均线指标包
    /// </summary>
    public static readonly string CandleMaPack = "CandleMaPack";
    /// <summary>
    /// K线OBV指标包
    /// </summary>
    public static readonly string CandleOBVPack = "CandleOBV_Pack";

    /// <summary>
    /// K线领头持仓指标包
    /// </summary>
    public static readonly string CandleLgtPositionPack = "CandleLgtPositionPack";

    /// <summary>
    /// K线领头资金指标包
    /// </summary>
    public static readonly string CandleLgtMoneyPack = "CandleLgtMoneyPack";

    /// <summary>
    /// K线无线谱指标包
    /// </summary>    
    public static readonly string CandleWuXianPuPack = "CandleWuXianPuPack";

    /// <summary>
    /// K线BASIS指标包
    /// </summary>
    public static readonly string CandleBasisPack = "CandleBasisPack";

    /// <summary>
    /// K线KD指标包
    /// </summary>
    public static readonly string CandleKDPack = "CandleKDPack";

    /// <summary>
    /// K线MTM指标包
    /// </summary>
    public static readonly string CandleMTMPack = "CandleMTMPack";

    /// <summary>
    /// K线PSY指标包
    /// </summary>
    public static readonly string CandlePSYPack = "CandlePSYPack";

    /// <summary>
    /// K线ARBR指标包
    /// </summary>
    public static readonly string CandleARBRPack = "CandleARBRPack";

    /// <summary>
    /// K线ROC指标包
    /// </summary>
    public static readonly string CandleROCPack = "CandleROCPack";

    /// <summary>
    /// K线ADTM指标包
    /// </summary>
    public static readonly string CandleADTMPack = "CandleADTMPack";

    /// <summary>
    /// K线ATR指标包
    /// </summary>
    public static readonly string CandleATRPack = "CandleATRPack";

    /// <summary>
    /// K线B3612指标包
    /// </summary>
    public static readonly string CandleB3612Pack = "CandleB3612Pack";

    /// <summary>
    /// K线CR指标包
    /// </summary>
    public static readonly string CandleCRPack = "CandleCRPack";

    /// <summary>
    /// K线DBCD指标包
    /// </summary>
    public static readonly string CandleDBCDPack = "CandleDBCDPack";

    /// <summary>
    /// K线DDI指标包
    /// </summary>
    public static readonly string CandleDDIPack = "CandleDDIPack";

    /// <summary>
    /// K线MI指标包
    /// </summary>
    public static readonly string CandleMIPack = "CandleMIPack";

    /// <summary>
    /// K线MICD指标包
    /// </summary>
    public static readonly string CandleMICDPack = "CandleMICDPack";

    /// <summary>
    /// K线QHLSR指标包
    /// </summary>
    public static readonly string CandleQHLSRPack = "CandleQHLSRPack";

    /// <summary>
    /// K线RC指标包
    /// </summary>
    public static readonly string CandleRCPack = "CandleRCPack";

    /// <summary>
    /// K线RCCD指标包
    /// </summary>
    public static readonly string CandleRCCDPack = "CandleRCCDPack";

    /// <summary>
    /// K线SRDM指标包
    /// </summary>
    public static readonly string CandleSRDMPack = "CandleSRDMPack";

    /// <summary>
    /// K线ZDZB指标包
    /// </summary>
    public static readonly string CandleZDZBPack = "CandleZDZBPack";

    /// <summary>
    /// K线短线精灵指标包
    /// </summary>
    public static readonly string CandleShortLinePack = "CandleShortLinePack";

    /// <summary>
    /// K线长线精灵指标包
    /// </summary>
    public static readonly string CandleLongLinePack = "CandleLongLinePack";

    /// <summary>
    /// K线主图SAR指标包
    /// </summary>
    public static readonly string CandleMainSarPack = "SAR主图";

    /// <summary>
    /// K线大师功能开关指标
    /// </summary> 
    public static readonly string CandleFunctionPack = "CandleFunctionPack";

    /// <summary>
    /// K线我的语言指标
    /// </summary>    
    public static readonly string CandleMyLanguagePack = "CandleMyLanguagePack";

    /// <summary>
    /// K线主图我的语言指标
    /// </summary>   
    public static readonly string CandleMainMyLanguagePack = "CandleMainMyLanguagePack";
    /// <summary>
    /// K线MASS指标
    /// </summary>   
    public static readonly string CandleMASSPack = "CandleMASSPack";
    /// <summary>
    /// K线MFI指标
    /// </summary>
    public static readonly string CandleMFIPack = "CandleMFIPack";
    /// <summary>
    /// K线PRICEOSC指标
    /// </summary>   
    public static readonly string CandlePRICEOSCPack = "CandlePRICEOSCPack";

    /// <summary>
    /// K线SLOWKD指标
    /// </summary>   
    public static readonly string CandleSLOWKDPack = "CandleSLOWKDPack";

    /// <summary>
    /// K线SRMI指标
    /// </summary>   
    public static readonly string CandleSRMIPack = "CandleSRMIPack";

    /// <summary>
    /// K线ZLJC指标
    /// </summary>   
    public static readonly string CandleZLJCPack = "CandleZLJCPack";

    /// <summary>
    /// K线ZLMM指标
    /// </summary>   
    public static readonly string CandleZLMMPack = "CandleZLMMPack";

    /// <summary>
    /// K线AD指标
    /// </summary>
    public static readonly string CandleADPack = "CandleADPack";

    /// <summary>
    /// K线MV指标
    /// </summary>
    public static readonly string CandleMVPack = "CandleMVPack";

    /// <summary>
    /// K线PVT指标
    /// </summary>
    public static readonly string CandlePVTPack = "CandlePVTPack";

    /// <summary>
    /// K线VOSC指标
    /// </summary>
    public static readonly string CandleVOSCPack = "CandleVOSCPack";

    /// <summary>
    /// K线VROC指标
    /// </summary>
    public static readonly string CandleVROCPack = "CandleVROCPack";

    /// <summary>
    /// K线VRSI指标
    /// </summary>
    public static readonly string CandleVRSIPack = "CandleVRSIPack";

    /// <summary>
    /// K线WAD指标
    /// </summary>
    public static readonly string CandleWADPack = "CandleWADPack";

    /// <summary>
    /// K线WVAD指标
    /// </summary>
    public static readonly string CandleWVADPack = "CandleWVADPack";

    /// <summary>
    /// K线BBIBOLL指标
    /// </summary>
    public static readonly string CandleBBIBOLLPack = "CandleBBIBOLLPack";

    /// <summary>
    /// K线CDP指标
    /// </summary>
    public static readonly string CandleCDPPack = "CandleCDPPack";

    /// <summary>
    /// K线ENV指标
    /// </summary>
    public static readonly string CandleENVPack = "CandleENVPack";

    /// <summary>
    /// K线SP指标
    /// </summary>
    public static readonly string CandleSPPack = "CandleSPPack";

    /// <summary>
    /// K线HCL指标
    /// </summary>
    public static readonly string CandleHCLPack = "CandleHCLPack";

    /// <summary>
    /// K线PUBU指标
    /// </summary>
    public static readonly string CandlePUBUPack = "CandlePUBUPack";

    /// <summary>
    /// K线MIKE指标
    /// </summary>
    public static readonly string CandleMIKEPack = "CandleMIKEPack";

    /// <summary>
    /// K线ZLJimport类型指标
    /// </summary>
    public static readonly string CandleRiseFallPack = "CandleRiseFallPack";

    /// <summary>
    /// 期货精灵指标包
    /// </summary>
    public static readonly string CandleCommodityPack = "CandleCommodityPack";

    /// <summary>
    /// DMA 副图附图指标
    /// </summary>
    public static readonly string CandleDMAPack = "DMA";

    /// <summary>
    /// SAR 副图附图指标
    /// </summary>
    public static readonly string CandleSARVicePack = "SAR";

    /// <summary>
    /// BBI 副图附图指标
    /// </summary>
    public static readonly string CandleBBIVicePack = "BBI";

    /// <summary>
    /// DPO 副图附图指标
    /// </summary>
    public static readonly string CandleDPOPack = "DPO";

    /// <summary>
    /// TRIX 副图附图指标
    /// </summary>
    public static readonly string CandleTRIXPack = "TRIX";

    /// <summary>
    /// 新DMA 副图附图指标
    /// </summary>
    public static readonly string CandleNewDMAPack = "新DMA";

    /// <summary>
    /// 主力净额 副图附图指标
    /// </summary>
    public static readonly string CandleZLJEPack = "主力净额";
    /// <summary>
    /// 一目均衡表演示 K线指标
    /// </summary>
    public static readonly string CandleYMJHBYSPack = "一目均衡表演示";
    #region TICK  实时数据指标
    /// <summary>
    /// TICK指标
    /// </summary>
    public static readonly string TickPack = "TickPack";

    /// <summary>
    /// TICK指标
    /// </summary>
    public static readonly string TickVolumePack = "TickVolumePack";

    #endregion
} 

namespace GalvaRia.Business.Ugc;

/// <summary>
/// These values are server-side keys. Changing one addresses different stored data.
/// </summary>
public static class UgcBizTypes
{
    /// <summary>
    /// 饼币套利
    /// </summary>
    public static readonly string DiyArbitrageBizType = "futures_diyarbitrage";

    /// <summary>
    /// 交易设置模块名
    /// </summary>
    public static readonly string TradeSettingModule = "trade_setting";

    /// <summary>
    /// 合约列表
    /// </summary>
    public static readonly string ContractListModule = "contract_list";

    /// <summary>
    /// 行情表格表头设置
    /// </summary>
    public static readonly string SecurityGridHeaderSettingBizType = "futures_headersetting";

    /// <summary>
    /// 单列信息数据模块
    /// </summary>
    public static readonly string SecurityGridHeaderDataModule = "futuresheader_data";
}

namespace GalvaRia.Business.Ugc
{
    /// 业务类型与模块名描述在应用中的定义
    public static class UgcBizTypes
    {       
        /*交易设置配置：合约列表、套利配置、交易配置、买卖时间窗账户*/
        public static readonly string DiyArbitrageBizType = "futures_diyarbitrage";
        /*交易设置配置：交易相关的配置*/
        public static readonly string TradeSettingModule = "trade_setting";
        /*交易设置配置：合约列表*/
        public static readonly string ContractListModule = "contract_list";

        /*表头配置：表头列表信息（包含新增，修改，移除，隐藏）--表头功能*/
        public static readonly string SecurityGridHeaderSettingBizType = "futures_headersetting";

        /*表头数据：支持合约数量取值、买卖笔数小计等表头类字段*/
        public static readonly string SecurityGridHeaderDataModule = "futuresheader_data";
    }
}

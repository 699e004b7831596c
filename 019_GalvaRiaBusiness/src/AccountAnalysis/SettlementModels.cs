/*
 * Settlement-report record shapes for the Ctp, Femas, Ksft and Ufx prefixed classes, with every
 * column held as a public string field. Each field is tagged with SettlementDescriptorAttribute,
 * which pairs a numeric code with the report label for that column. Codes are grouped by record
 * kind: 10xx for asset classes, 11xx for trades, 12xx for bank serials, 13xx for close positions
 * and 14xx for position details. A code lands on a like-named field in each class, but its label
 * text follows each class's report wording. For example, 1002 is 期初结存 in CtpAsset, 上日权益 in
 * FemasAsset, 上日结存 in KsftAsset and 期初余额 in UfxAsset.
 */
using System;
using NLua;

namespace GalvaRia.Business.AccountAnalysis
{
    /// <summary>
    /// The attribute can target fields only, which matches the models below since every column is
    /// declared as a field. AllowMultiple = false limits each field to a single code/label pair.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    internal sealed class SettlementDescriptorAttribute : Attribute
    {
        /// <summary>
        /// Stores both arguments unchanged; neither is checked.
        /// </summary>
        internal SettlementDescriptorAttribute(string capitalCode, string settleFieldName)
        {
            CapitalCode = capitalCode;
            SettleFieldName = settleFieldName;
        }

        /// <summary>
        /// The same code recurs across classes of one kind. For example, 1014 is labelled 客户权益 in
        /// all four asset classes.
        /// </summary>
        internal string CapitalCode { get; }

        /// <summary>
        /// For the same code, the label can differ between classes. 1016 is 可用资金 in every asset
        /// class, but 1015 is 保证金占用 in Ctp, 总保证金占用 in Femas and Ksft, and 持仓保证金 in Ufx.
        /// </summary>
        internal string SettleFieldName { get; }
    }

    /// <summary>
    /// Ctp asset summary. Its codes run from 1001 to 1035 but skip 1004, 1005, 1010 and 1027.
    /// </summary>
    internal class CtpAsset
    {
        [SettlementDescriptor("1001", "统计日期")]
        public string StatisticalDate;
        [SettlementDescriptor("1002", "期初结存")]
        public string Begin;
        [SettlementDescriptor("1003", "期末结存")]
        public string End;
        /// <summary>
        /// Code 1006 holds one combined 出入金 value, as in KsftAsset. FemasAsset and UfxAsset carry
        /// separate 1004 入金 and 1005 出金 fields instead.
        /// </summary>
        [SettlementDescriptor("1006", "出入金")]
        public string InOut;
        /// <summary>
        /// Here 1007 and 1009 share the label 平仓盈亏, so only the code tells these two fields apart.
        /// FemasAsset labels 1007 as 盯市平仓盈亏.
        /// </summary>
        [SettlementDescriptor("1007", "平仓盈亏")]
        public string CloseProfitFloat;
        [SettlementDescriptor("1008", "持仓盯市盈亏")]
        public string PositionProfit;
        [SettlementDescriptor("1009", "平仓盈亏")]
        public string CloseProfit;
        [SettlementDescriptor("1011", "手续费")]
        public string Fee;
        [SettlementDescriptor("1012", "行权手续费")]
        public string DoOptionFee;
        [SettlementDescriptor("1013", "交割手续费")]
        public string DeliveryFee;
        [SettlementDescriptor("1014", "客户权益")]
        public string Property;
        [SettlementDescriptor("1015", "保证金占用")]
        public string Margin;
        [SettlementDescriptor("1016", "可用资金")]
        public string Avaliable;
        /// <summary>
        /// Codes 1017 and 1018 hold premium income and expense, and 1019 holds their combined
        /// 权利金收支. CtpAsset is the only class with 1017 and 1018; the other asset classes have 1019
        /// alone.
        /// </summary>
        [SettlementDescriptor("1017", "权利金收入")]
        public string OptionQLJIn;
        [SettlementDescriptor("1018", "权利金支出")]
        public string OptionQLJOut;
        [SettlementDescriptor("1019", "权利金收支")]
        public string OptionQLJ;
        /// <summary>
        /// Codes 1020 to 1026 are pledge and margin columns that appear in CtpAsset. KsftAsset
        /// shares only 1024 基础保证金 from this range.
        /// </summary>
        [SettlementDescriptor("1020", "货币质入")]
        public string MonetaryIn;
        [SettlementDescriptor("1021", "货币质出")]
        public string MonetaryOut;
        [SettlementDescriptor("1022", "货币质押变化金额")]
        public string MonetaryChanged;
        [SettlementDescriptor("1023", "质押变化金额")]
        public string MassChanged;
        [SettlementDescriptor("1024", "基础保证金")]
        public string BaseMargin;
        [SettlementDescriptor("1025", "质押金")]
        public string Mass;
        [SettlementDescriptor("1026", "货币质押保证金占用")]
        public string MassMargin;
        [SettlementDescriptor("1028", "交割保证金")]
        public string DeliveryMargin;
        [SettlementDescriptor("1029", "多头期权市值")]
        public string LongOptionMarketValue;
        [SettlementDescriptor("1030", "空投期权市值")]
        public string ShortOptionMarketValue;
        [SettlementDescriptor("1031", "市值权益")]
        public string MarketValue;
        [SettlementDescriptor("1032", "风险度")]
        public string Risk;
        [SettlementDescriptor("1033", "应追加资金")]
        public string Asked;
        [SettlementDescriptor("1034", "浮动盈亏")]
        public string ProfitFloat;
        /// <summary>
        /// CtpAsset stops at 1035, while the Femas, Ksft and Ufx asset classes also carry 1037.
        /// </summary>
        [SettlementDescriptor("1035", "期权执行盈亏")]
        public string OptionDoPrifit;
    }

    /// <summary>
    /// Bank serial row for Ctp. Deposits (1203) and withdrawals (1204) are separate columns, and
    /// 1202 and 1205 are skipped. FemasBankSerial and UfxBankSerial use the same four codes.
    /// </summary>
    internal class CtpBankSerial
    {
        [SettlementDescriptor("1201", "发生日期")]
        public string Date;
        [SettlementDescriptor("1203", "入金")]
        public string InCount;
        [SettlementDescriptor("1204", "出金")]
        public string OutCount;
        [SettlementDescriptor("1206", "币种")]
        public string Currency;
    }

    /// <summary>
    /// Ctp closed-position row. It has no 1306 hedge column, which FemasClosePosition and
    /// UfxClosePosition carry. It keeps both 1313 浮动盈亏 and 1314 平仓盈亏.
    /// </summary>
    internal class CtpClosePosition
    {
        [SettlementDescriptor("1301", "统计日期")]
        public string StatisticalDate;
        [SettlementDescriptor("1302", "合约")]
        public string Symbol;
        [SettlementDescriptor("1303", "品种")]
        public string Variety;
        [SettlementDescriptor("1304", "交易所")]
        public string Exchange;
        [SettlementDescriptor("1305", "买卖")]
        public string OrderSide;
        /// <summary>
        /// A row carries both its open date (1307) and close date (1308), so a single row covers
        /// one open-to-close span.
        /// </summary>
        [SettlementDescriptor("1307", "开仓日期")]
        public string OpenDate;
        [SettlementDescriptor("1308", "平仓日期")]
        public string CloseDate;
        [SettlementDescriptor("1309", "手数")]
        public string Quantity;
        [SettlementDescriptor("1310", "开仓价")]
        public string OpenPrice;
        [SettlementDescriptor("1311", "昨结算")]
        public string PreSettlementPrice;
        [SettlementDescriptor("1312", "成交价")]
        public string TradePrice;
        [SettlementDescriptor("1313", "浮动盈亏")]
        public string DropIncomeFloat;
        [SettlementDescriptor("1314", "平仓盈亏")]
        public string DropIncome;
        /// <summary>
        /// Code 1315 权利金收支 is shared with UfxClosePosition. FemasClosePosition and
        /// KsftClosePosition stop before it.
        /// </summary>
        [SettlementDescriptor("1315", "权利金收支")]
        public string Royalty;
    }

    /// <summary>
    /// Ctp position detail, codes 1401 to 1415. Code 1415 期权市值 appears only in this class.
    /// FemasPositionDetail has 1416 and 1417 instead, and KsftPositionDetail ends at 1414.
    /// </summary>
    internal class CtpPositionDetail
    {
        [SettlementDescriptor("1401", "统计日期")]
        public string StatisticalDate;
        [SettlementDescriptor("1402", "合约")]
        public string Symbol;
        [SettlementDescriptor("1403", "品种")]
        public string Variety;
        [SettlementDescriptor("1404", "交易所")]
        public string Exchange;
        [SettlementDescriptor("1405", "买卖")]
        public string OrderSide;
        [SettlementDescriptor("1406", "投保")]
        public string Hedge;
        [SettlementDescriptor("1407", "持仓量")]
        public string Quantity;
        [SettlementDescriptor("1408", "开仓日期")]
        public string OpenDate;
        [SettlementDescriptor("1409", "开仓价")]
        public string OpenPrice;
        [SettlementDescriptor("1410", "昨结算")]
        public string PreSettlementPrice;
        [SettlementDescriptor("1411", "结算价")]
        public string SettlementPrice;
        [SettlementDescriptor("1412", "浮动盈亏")]
        public string DropIncomeFloat;
        [SettlementDescriptor("1413", "盯市盈亏")]
        public string DropIncome;
        [SettlementDescriptor("1414", "保证金")]
        public string Margin;
        [SettlementDescriptor("1415", "期权市值")]
        public string OptionMarketValue;
    }

    /// <summary>
    /// Ctp trade row. The trade date (1101 成交日期) is stored in the field named Begin. The class
    /// skips 1110 and 1113.
    /// </summary>
    internal class CtpTrade
    {
        [SettlementDescriptor("1101", "成交日期")]
        public string Begin;
        [SettlementDescriptor("1102", "合约")]
        public string Symbol;
        [SettlementDescriptor("1103", "品种")]
        public string Variety;
        [SettlementDescriptor("1104", "交易所")]
        public string Exchange;
        [SettlementDescriptor("1105", "买卖")]
        public string OrderSide;
        [SettlementDescriptor("1106", "投保")]
        public string Hedge;
        [SettlementDescriptor("1107", "成交价")]
        public string TradePrice;
        [SettlementDescriptor("1108", "手数")]
        public string Quantity;
        [SettlementDescriptor("1109", "成交额")]
        public string TradeAmount;
        [SettlementDescriptor("1111", "开平")]
        public string Offset;
        [SettlementDescriptor("1112", "手续费")]
        public string Fee;
        /// <summary>
        /// Codes 1114 and 1115 both carry the label 平仓盈亏 here. FemasTrade labels them 盯市平仓盈亏 and
        /// 浮动平仓盈亏, and KsftTrade labels them 平仓盈亏 and 平仓逐笔盈亏.
        /// </summary>
        [SettlementDescriptor("1114", "平仓盈亏")]
        public string CloseProfit;
        [SettlementDescriptor("1115", "平仓盈亏")]
        public string CloseProfitFloat;
        [SettlementDescriptor("1116", "权利金收支")]
        public string Royalty;
        /// <summary>
        /// Code 1117 is labelled 成交序号 here and 成交编号 in FemasTrade; KsftTrade has no 1117 column.
        /// </summary>
        [SettlementDescriptor("1117", "成交序号")]
        public string TradeNo;
    }

    /// <summary>
    /// Femas asset summary, using the same code layout as CtpAsset. Opening and closing values are
    /// labelled 上日权益 and 当日权益, and it adds 1037 当日期权市值.
    /// </summary>
    internal class FemasAsset
    {
        [SettlementDescriptor("1001", "统计日期")]
        public string StatisticalDate;
        [SettlementDescriptor("1002", "上日权益")]
        public string Begin;
        [SettlementDescriptor("1003", "当日权益")]
        public string End;
        [SettlementDescriptor("1004", "入金")]
        public string In;
        [SettlementDescriptor("1005", "出金")]
        public string Out;
        /// <summary>
        /// Unlike CtpAsset, 1007 and 1009 carry distinct labels here: 盯市平仓盈亏 and 平仓盈亏.
        /// </summary>
        [SettlementDescriptor("1007", "盯市平仓盈亏")]
        public string CloseProfitFloat;
        [SettlementDescriptor("1008", "盯市持仓盈亏")]
        public string PositionProfit;
        [SettlementDescriptor("1009", "平仓盈亏")]
        public string CloseProfit;
        [SettlementDescriptor("1011", "手续费")]
        public string Fee;
        [SettlementDescriptor("1012", "行权手续费")]
        public string DoOptionFee;
        [SettlementDescriptor("1014", "客户权益")]
        public string Property;
        [SettlementDescriptor("1015", "总保证金占用")]
        public string Margin;
        [SettlementDescriptor("1016", "可用资金")]
        public string Avaliable;
        [SettlementDescriptor("1019", "权利金收支")]
        public string OptionQLJ;
        [SettlementDescriptor("1028", "交割保证金")]
        public string DeliveryMargin;
        [SettlementDescriptor("1031", "客户市值权益")]
        public string MarketValue;
       [SettlementDescriptor("1032", "风险度")]
        public string Risk;
        [SettlementDescriptor("1033", "追加保证金")]
        public string Asked;
        [SettlementDescriptor("1034", "浮动持仓盈亏")]
        public string ProfitFloat;
        [SettlementDescriptor("1035", "期权执行盈亏")]
        public string OptionDoPrifit;
        [SettlementDescriptor("1037", "当日期权市值")]
        public string OptionMarketValue;
    }

    /// <summary>
    /// Same four codes as CtpBankSerial. Only the 1201 label differs: 结算日期 here versus 发生日期 in Ctp.
    /// </summary>
    internal class FemasBankSerial
    {
        [SettlementDescriptor("1201", "结算日期")]
        public string Date;
        [SettlementDescriptor("1203", "入金")]
        public string InCount;
        [SettlementDescriptor("1204", "出金")]
        public string OutCount;
        [SettlementDescriptor("1206", "币种")]
        public string Currency;
    }

    /// <summary>
    /// Femas closed-position row. It adds 1306 投保 and the 1317/1318 number columns. It has no 1313
    /// floating profit column and no 1315 premium column.
    /// </summary>
    internal class FemasClosePosition
    {
        [SettlementDescriptor("1301", "统计日期")]
        public string StatisticalDate;
        [SettlementDescriptor("1302", "合约")]
        public string Symbol;
        [SettlementDescriptor("1303", "品种")]
        public string Variety;
        [SettlementDescriptor("1304", "交易所")]
        public string Exchange;
        [SettlementDescriptor("1305", "买卖")]
        public string OrderSide;
        [SettlementDescriptor("1306", "投保")]
        public string Hedge;
        [SettlementDescriptor("1307", "开仓日期")]
        public string OpenDate;
        [SettlementDescriptor("1308", "平仓日期")]
        public string CloseDate;
        [SettlementDescriptor("1309", "手数")]
        public string Quantity;
        [SettlementDescriptor("1310", "开仓价")]
        public string OpenPrice;
        [SettlementDescriptor("1311", "昨结算")]
        public string PreSettlementPrice;
        [SettlementDescriptor("1312", "成交价")]
        public string TradePrice;
        [SettlementDescriptor("1314", "平仓盈亏")]
        public string DropIncome;
        /// <summary>
        /// Here 1317 is labelled 开仓编号 and 1318 成交编号. UfxClosePosition labels the same codes 成交编号
        /// and 平仓编号, so the report label for a code varies by class.
        /// </summary>
        [SettlementDescriptor("1317", "开仓编号")]
        public string TradeNo;
        [SettlementDescriptor("1318", "成交编号")]
        public string CloseNo;
    }

    /// <summary>
    /// Femas position detail. It skips 1415 and adds 1416 成交编号 and 1417 结算日期.
    /// </summary>
    internal class FemasPositionDetail
    {
        [SettlementDescriptor("1401", "统计日期")]
        public string StatisticalDate;
        [SettlementDescriptor("1402", "合约")]
        public string Symbol;
        [SettlementDescriptor("1403", "品种")]
        public string Variety;
        [SettlementDescriptor("1404", "交易所")]
        public string Exchange;
        [SettlementDescriptor("1405", "买卖")]
        public string OrderSide;
        [SettlementDescriptor("1406", "投保")]
        public string Hedge;
        [SettlementDescriptor("1407", "持仓量")]
        public string Quantity;
        [SettlementDescriptor("1408", "开仓日期")]
        public string OpenDate;
        /// <summary>
        /// Code 1409 is labelled 成交价 here, while CtpPositionDetail labels it 开仓价. The field it maps
        /// to is OpenPrice in both.
        /// </summary>
        [SettlementDescriptor("1409", "成交价")]
        public string OpenPrice;
        [SettlementDescriptor("1410", "昨结算")]
        public string PreSettlementPrice;
        [SettlementDescriptor("1411", "今结算")]
        public string SettlementPrice;
        [SettlementDescriptor("1412", "浮动持仓盈亏")]
        public string DropIncomeFloat;
        [SettlementDescriptor("1413", "盯市持仓盈亏")]
        public string DropIncome;
        [SettlementDescriptor("1414", "保证金")]
        public string Margin;
        [SettlementDescriptor("1416", "成交编号")]
        public string TradeNo;
        [SettlementDescriptor("1417", "结算日期")]
        public string SettlementDate;
    }

    /// <summary>
    /// Femas trade row. It is the fullest trade layout here, running from 1101 to 1117 and skipping
    /// only 1110.
    /// </summary>
    internal class FemasTrade
    {
        [SettlementDescriptor("1101", "成交日期")]
        public string Begin;
        [SettlementDescriptor("1102", "合约")]
        public string Symbol;
        [SettlementDescriptor("1103", "品种")]
        public string Variety;
        [SettlementDescriptor("1104", "交易所")]
        public string Exchange;
        [SettlementDescriptor("1105", "买卖")]
        public string OrderSide;
        [SettlementDescriptor("1106", "投保")]
        public string Hedge;
        [SettlementDescriptor("1107", "成交价")]
        public string TradePrice;
        [SettlementDescriptor("1108", "手数")]
        public string Quantity;
        [SettlementDescriptor("1109", "成交额")]
        public string TradeAmount;
        [SettlementDescriptor("1111", "开平")]
        public string Offset;
        [SettlementDescriptor("1112", "手续费")]
        public string Fee;
        /// <summary>
        /// Code 1113 平今手续费 appears only in FemasTrade among the trade classes.
        /// </summary>
        [SettlementDescriptor("1113", "平今手续费")]
        public string CloseTodayFee;
        [SettlementDescriptor("1114", "盯市平仓盈亏")]
        public string CloseProfit;
        [SettlementDescriptor("1115", "浮动平仓盈亏")]
        public string CloseProfitFloat;
        [SettlementDescriptor("1116", "权利金")]
        public string Royalty;
        [SettlementDescriptor("1117", "成交编号")]
        public string TradeNo;
    }

    /// <summary>
    /// Ksft asset summary with Ksft-prefixed field names. Code 1036 is 总盈亏 here, while UfxAsset
    /// uses 1036 for 盯市盈亏, so a code's label can change between classes.
    /// </summary>
    internal class KsftAsset
    {
        [SettlementDescriptor("1001", "统计日期")]
        public string KsftStatisticalDate;
        [SettlementDescriptor("1002", "上日结存")]
        public string KsftBegin;
        [SettlementDescriptor("1003", "当日结存")]
        public string KsftEnd;
        [SettlementDescriptor("1006", "出入金")]
        public string KsftInOut;
        [SettlementDescriptor("1007", "平仓盈亏")]
        public string KsftCloseProfitFloat;
        [SettlementDescriptor("1008", "持仓盯市盈亏")]
        public string KsftPositionProfit;
        /// <summary>
        /// Code 1009 is labelled 平仓逐笔盈亏 here, where CtpAsset and FemasAsset use 平仓盈亏.
        /// </summary>
        [SettlementDescriptor("1009", "平仓逐笔盈亏")]
        public string KsftCloseProfit;
        [SettlementDescriptor("1011", "手续费")]
        public string KsftFee;
        [SettlementDescriptor("1012", "行权手续费")]
        public string KsftDoOptionFee;
        [SettlementDescriptor("1013", "交割手续费")]
        public string KsftDeliveryFee;
        [SettlementDescriptor("1014", "客户权益")]
        public string KsftProperty;
        [SettlementDescriptor("1015", "总保证金占用")]
        public string KsftMargin;
        [SettlementDescriptor("1016", "可用资金")]
        public string KsftAvaliable;
        [SettlementDescriptor("1019", "权利金收支")]
        public string KsftOptionQLJ;
        [SettlementDescriptor("1024", "基础保证金")]
        public string KsftBaseMargin;
        [SettlementDescriptor("1028", "交割保证金")]
        public string KsftDeliveryMargin;
        [SettlementDescriptor("1031", "客户市值权益")]
        public string KsftMarketValue;
        [SettlementDescriptor("1032", "风险度")]
        public string KsftRisk;
        [SettlementDescriptor("1033", "追加保证金")]
        public string KsftAsked;
        [SettlementDescriptor("1035", "执行盈亏")]
        public string KsftOptionDoPrifit;
        [SettlementDescriptor("1036", "总盈亏")]
        public string KsftTotalPrifit;
        [SettlementDescriptor("1037", "当日期权市值")]
        public string KsftOptionMarketValue;
    }

    /// <summary>
    /// Besides the four codes shared with the other bank serials, this class has 方向 and 金额 fields.
    /// These two are the only descriptors in these models whose code is empty, so they carry a
    /// label but no numeric code.
    /// </summary>
    internal class KsftBankSerial
    {
        [SettlementDescriptor("1201", "发生日期")]
        public string KsftDate;
        [SettlementDescriptor("","方向")]
        public string KsftDirection;
        [SettlementDescriptor("","金额")]
        public string KsftAmount;
        [SettlementDescriptor("1203", "入金")]
        public string KsftInCount;
        [SettlementDescriptor("1204", "出金")]
        public string KsftOutCount;
        [SettlementDescriptor("1206", "币种")]
        public string KsftCurrency;
    }

    /// <summary>
    /// Ksft closed-position row, with codes 1301 to 1314 and no 1306. Code 1308 is labelled 成交日期
    /// here, while the other close-position classes use 平仓日期.
    /// </summary>
    internal class KsftClosePosition
    {
        [SettlementDescriptor("1301", "统计日期")]
        public string KsftStatisticalDate;
        [SettlementDescriptor("1302", "合约")]
        public string KsftSymbol;
        [SettlementDescriptor("1303", "品种")]
        public string Variety;
        [SettlementDescriptor("1304", "交易所")]
        public string KsftExchange;
        [SettlementDescriptor("1305", "买卖")]
        public string KsftOrderSide;
        [SettlementDescriptor("1307", "开仓日期")]
        public string KsftOpenDate;
        [SettlementDescriptor("1308", "成交日期")]
        public string KsftCloseDate;
        [SettlementDescriptor("1309", "手数")]
        public string KsftQuantity;
        [SettlementDescriptor("1310", "开仓价")]
        public string KsftOpenPrice;
        [SettlementDescriptor("1311", "昨结算")]
        public string KsftPreSettlementPrice;
        [SettlementDescriptor("1312", "成交价")]
        public string KsftTradePrice;
        [SettlementDescriptor("1313", "浮动盈亏")]
        public string KsftDropIncomeFloat;
        [SettlementDescriptor("1314", "平仓盈亏")]
        public string KsftDropIncome;
    }

    /// <summary>
    /// Ksft position detail. Its codes run without gaps from 1401 to 1414, with no extra columns.
    /// </summary>
    internal class KsftPositionDetail
    {
        [SettlementDescriptor("1401", "统计日期")]
        public string KsftStatisticalDate;
        [SettlementDescriptor("1402", "合约")]
        public string KsftSymbol;
        [SettlementDescriptor("1403", "品种")]
        public string KsftVariety;
        [SettlementDescriptor("1404", "交易所")]
        public string KsftExchange;
        [SettlementDescriptor("1405", "买卖")]
        public string KsftOrderSide;
        [SettlementDescriptor("1406", "投保")]
        public string KsftHedge;
        [SettlementDescriptor("1407", "持仓量")]
        public string KsftQuantity;
        [SettlementDescriptor("1408", "开仓日期")]
        public string KsftOpenDate;
        [SettlementDescriptor("1409", "成交价")]
        public string KsftOpenPrice;
        [SettlementDescriptor("1410", "昨结算")]
        public string KsftPreSettlementPrice;
        [SettlementDescriptor("1411", "今结算")]
        public string KsftSettlementPrice;
        [SettlementDescriptor("1412", "浮动盈亏")]
        public string KsftDropIncomeFloat;
        [SettlementDescriptor("1413", "持仓盯市盈亏")]
        public string KsftDropIncome;
        [SettlementDescriptor("1414", "保证金")]
        public string KsftMargin;
    }

    /// <summary>
    /// Ksft trade row. It has no 1113 平今手续费 and no 1117 trade number, so it ends at 1116 权利金收支.
    /// </summary>
    internal class KsftTrade
    {
        [SettlementDescriptor("1101", "成交日期")]
        public string KsftBegin;
        [SettlementDescriptor("1102", "合约")]
        public string KsftSymbol;
        [SettlementDescriptor("1103", "品种")]
        public string KsftVariety;
        [SettlementDescriptor("1104", "交易所")]
        public string KsftExchange;
        [SettlementDescriptor("1105", "买卖")]
        public string KsftOrderSide;
        [SettlementDescriptor("1106", "投保")]
        public string KsftHedge;
        [SettlementDescriptor("1107", "成交价")]
        public string KsftTradePrice;
        [SettlementDescriptor("1108", "手数")]
        public string KsftQuantity;
        [SettlementDescriptor("1109", "成交额")]
        public string KsftTradeAmount;
        [SettlementDescriptor("1111", "开平")]
        public string KsftOffset;
        [SettlementDescriptor("1112", "手续费")]
        public string KsftFee;
        [SettlementDescriptor("1114", "平仓盈亏")]
        public string KsftCloseProfit;
        [SettlementDescriptor("1115", "平仓逐笔盈亏")]
        public string KsftCloseProfitFloat;
        [SettlementDescriptor("1116", "权利金收支")]
        public string KsftRoyalty;
    }

    /// <summary>
    /// Ufx asset summary. It uses 期初余额 and 当前余额 for 1002 and 1003 and 风险率 for 1032. It has no 1009,
    /// 1028 or 1035 column.
    /// </summary>
    internal class UfxAsset
    {
        [SettlementDescriptor("1001", "统计日期")]
        public string UfxStatisticalDate;
        [SettlementDescriptor("1002", "期初余额")]
        public string UfxBegin;
        [SettlementDescriptor("1003", "当前余额")]
        public string UfxEnd;
        [SettlementDescriptor("1004", "入金")]
        public string UfxIn;
        [SettlementDescriptor("1005", "出金")]
        public string UfxOut;
        [SettlementDescriptor("1007", "平仓盈亏")]
        public string UfxCloseProfitFloat;
        [SettlementDescriptor("1008", "持仓盈亏")]
        public string UfxPositionProfit;
        [SettlementDescriptor("1011", "手续费")]
        public string UfxFee;
        [SettlementDescriptor("1012", "行权手续费")]
        public string UfxDoOptionFee;
        [SettlementDescriptor("1013", "期间交割手续费")]
        public string UfxDeliveryFee;
        [SettlementDescriptor("1014", "客户权益")]
        public string UfxProperty;
        [SettlementDescriptor("1015", "持仓保证金")]
        public string UfxMargin;
        [SettlementDescriptor("1016", "可用资金")]
        public string UfxAvaliable;
        [SettlementDescriptor("1019", "权利金")]
        public string UfxOptionQLJ;
        [SettlementDescriptor("1031", "客户市值")]
        public string UfxMarketValue;
        [SettlementDescriptor("1032", "风险率")]
        public string UfxRisk;
        [SettlementDescriptor("1033", "追加保证金")]
        public string UfxAsked;
        [SettlementDescriptor("1034", "浮动持仓盈亏")]
        public string UfxProfitFloat;
        /// <summary>
        /// Code 1036 is labelled 盯市盈亏 here, unlike KsftAsset's 总盈亏 for the same code.
        /// </summary>
        [SettlementDescriptor("1036", "盯市盈亏")]
        public string UfxSettlePriceProfit;
        [SettlementDescriptor("1037", "期权市值")]
        public string UfxOptionMarketValue;
    }

    /// <summary>
    /// Same four codes as the other bank serials, with 1201 labelled simply 日期.
    /// </summary>
    internal class UfxBankSerial
    {
        [SettlementDescriptor("1201", "日期")]
        public string UfxDate;
        [SettlementDescriptor("1203", "入金")]
        public string UfxInCount;
        [SettlementDescriptor("1204", "出金")]
        public string UfxOutCount;
        [SettlementDescriptor("1206", "币种")]
        public string UfxCurrency;
    }

    /// <summary>
    /// Ufx closed-position row. It has no 1303 variety column, but it carries 1306 套投, 1315 权利金,
    /// and 1317/1318 trade and close numbers.
    /// </summary>
    internal class UfxClosePosition
    {
        [SettlementDescriptor("1301", "统计日期")]
        public string UfxStatisticalDate;
        [SettlementDescriptor("1302", "合约代码")]
        public string UfxSymbol;
        [SettlementDescriptor("1304", "交易所")]
        public string UfxExchange;
        [SettlementDescriptor("1305", "买卖")]
        public string UfxOrderSide;
        [SettlementDescriptor("1306", "套投")]
        public string UfxHedge;
        [SettlementDescriptor("1307", "开仓日期")]
        public string UfxOpenDate;
        [SettlementDescriptor("1308", "平仓日期")]
        public string UfxCloseDate;
        [SettlementDescriptor("1309", "手数")]
        public string UfxQuantity;
        /// <summary>
        /// For the same codes, the labels differ from Ctp's. Here 1310 is 成交价格 on UfxOpenPrice,
        /// 1311 is 结算价 on UfxPreSettlementPrice, and 1312 is 开平仓价格, where Ctp uses 开仓价, 昨结算 and
        /// 成交价.
        /// </summary>
        [SettlementDescriptor("1310", "成交价格")]
        public string UfxOpenPrice;
        [SettlementDescriptor("1311", "结算价")]
        public string UfxPreSettlementPrice;
        [SettlementDescriptor("1312", "开平仓价格")]
        public string UfxTradePrice;
        [SettlementDescriptor("1313", "平仓浮动盈亏")]
        public string UfxDropIncomeFloat;
        [SettlementDescriptor("1314", "平仓盈亏")]
        public string UfxDropIncome;
        [SettlementDescriptor("1315", "权利金")]
        public string UfxRoyalty;
        /// <summary>
        /// Code 1317 is labelled 成交编号 and 1318 is 平仓编号. FemasClosePosition uses 开仓编号 and 成交编号 for
        /// the same two codes.
        /// </summary>
        [SettlementDescriptor("1317", "成交编号")]
        public string UfxTradeNo;
        [SettlementDescriptor("1318", "平仓编号")]
        public string UfxCloseNo;
    }
}

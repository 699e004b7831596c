/*
 * Declares row models whose role in the parser is to carry SettlementDescriptor attributes: each
 * public field pairs an output capital code with the header text expected in a segment's "attr"
 * array. ConvertRows reads these attributes through reflection and never sets the fields, so a
 * column is emitted when a field here names both its code and its header. Code ranges follow the
 * sections: 10xx funds, 11xx trades, 12xx bank transfers, 13xx closed positions and 14xx position
 * details.
 */
namespace GalvaRia.Business.AccountAnalysis;

/// <summary>UFX 柜台成交记录模型。</summary>
internal class UfxTrade
{
    /// <summary>
    /// A header name here can match only if it consists of CJK characters or '*', because incoming
    /// headers are reduced to those characters before lookup.
    /// </summary>
    [SettlementDescriptor("1101", "成交日期")] public string? UfxBegin;
    [SettlementDescriptor("1102", "合约代码")] public string? UfxSymbol;
    [SettlementDescriptor("1104", "交易所")] public string? UfxExchange;
    /// <summary>
    /// Under UFX every underscore is removed from this value before output.
    /// </summary>
    [SettlementDescriptor("1105", "买卖")] public string? UfxOrderSide;
    [SettlementDescriptor("1106", "套投")] public string? UfxHedge;
    [SettlementDescriptor("1107", "成交价格")] public string? UfxTradePrice;
    [SettlementDescriptor("1108", "手数")] public string? UfxQuantity;
    [SettlementDescriptor("1109", "成交金额")] public string? UfxTradeAmount;
    /// <summary>
    /// For UFX trades "仓" is stripped from this value, so "平仓" is emitted as "平".
    /// </summary>
    [SettlementDescriptor("1111", "开平")] public string? UfxOffset;
    [SettlementDescriptor("1112", "手续费")] public string? UfxFee;
    /// <summary>
    /// Here 1114 and 1115 are two separate profit columns, while XoneTrade emits its single 平仓盈亏
    /// under 1115.
    /// </summary>
    [SettlementDescriptor("1114", "平仓盯市盈亏")] public string? UfxCloseProfit;
    [SettlementDescriptor("1115", "平仓浮动盈亏")] public string? UfxCloseProfitFloat;
    [SettlementDescriptor("1116", "权利金")] public string? UfxRoyalty;
    [SettlementDescriptor("1117", "成交编号")] public string? UfxTradeNo;
}

/// <summary>UFX 柜台持仓明细模型。</summary>
internal class UfxPositionDetail
{
    /// <summary>
    /// Filled with the settlement date instead of the row value, and key 1401 is overwritten again
    /// once Parse knows the final date.
    /// </summary>
    [SettlementDescriptor("1401", "统计日期")] public string? UfxStatisticalDate;
    [SettlementDescriptor("1402", "合约代码")] public string? UfxSymbol;
    [SettlementDescriptor("1406", "套投")] public string? UfxHedge;
    /// <summary>
    /// Code 1408 is matched against 交易日期 here but against 开仓日期 in XonePositionDetail, so each
    /// counter's header text has to be kept exactly.
    /// </summary>
    [SettlementDescriptor("1408", "交易日期")] public string? UfxOpenDate;
    [SettlementDescriptor("1410", "昨结算价")] public string? UfxPreSettlementPrice;
    [SettlementDescriptor("1411", "结算价")] public string? UfxSettlementPrice;
    [SettlementDescriptor("1412", "持仓浮动盈亏")] public string? UfxDropIncomeFloat;
    [SettlementDescriptor("1413", "盯市盈亏")] public string? UfxDropIncome;
    [SettlementDescriptor("1414", "持仓保证金")] public string? UfxMargin;
    [SettlementDescriptor("1416", "成交编号")] public string? UfxTradeNo;
    [SettlementDescriptor("1420", "买手")] public string? UfxBuyQuantity;
    [SettlementDescriptor("1421", "买价")] public string? UfxBuyPrice;
    [SettlementDescriptor("1422", "卖手")] public string? UfxSellQuantity;
    [SettlementDescriptor("1423", "卖价")] public string? UfxSellPrice;
}

/// <summary>Xone 柜台资金账户结算模型。</summary>
internal class XoneAsset
{
    /// <summary>
    /// Declaration order differs from code order (1008 before 1007, 1015 after 1035); output keys
    /// come from the codes, so this order does not affect matching.
    /// </summary>
    [SettlementDescriptor("1001", "统计日期")] public string? StatisticalDate;
    [SettlementDescriptor("1002", "上日结存")] public string? Begin;
    [SettlementDescriptor("1003", "当日结存")] public string? End;
    [SettlementDescriptor("1006", "出入金")] public string? InOut;
    [SettlementDescriptor("1008", "盯市持仓盈亏")] public string? PositionProfit;
    [SettlementDescriptor("1007", "平仓盈亏")] public string? CloseProfit;
    [SettlementDescriptor("1011", "手续费")] public string? Fee;
    [SettlementDescriptor("1012", "行权手续费")] public string? DoOptionFee;
    [SettlementDescriptor("1013", "交割手续费")] public string? DeliveryFee;
    /// <summary>
    /// No counter rule fills 客户权益 for this model; only UfxAsset derives it from 当前余额, so here it
    /// comes straight from the column.
    /// </summary>
    [SettlementDescriptor("1014", "客户权益")] public string? Property;
    [SettlementDescriptor("1016", "可用资金")] public string? Avaliable;
    [SettlementDescriptor("1017", "权利金收入")] public string? OptionQLJIn;
    [SettlementDescriptor("1018", "权利金支出")] public string? OptionQLJOut;
    [SettlementDescriptor("1020", "货币质入")] public string? MonetaryIn;
    [SettlementDescriptor("1021", "货币质出")] public string? MonetaryOut;
    [SettlementDescriptor("1022", "货币质押变动金额")] public string? MonetaryChanged;
    [SettlementDescriptor("1023", "质押变动金额")] public string? MassChanged;
    [SettlementDescriptor("1025", "质押金")] public string? Mass;
    [SettlementDescriptor("1031", "市值权益")] public string? MarketValue;
    [SettlementDescriptor("1032", "风险度")] public string? Risk;
    [SettlementDescriptor("1033", "追加保证金")] public string? Asked;
    [SettlementDescriptor("1035", "期权执行盈亏")] public string? OptionDoPrifit;
    [SettlementDescriptor("1015", "保证金占用")] public string? MarginOccupation;
    [SettlementDescriptor("1024", "基础保证金")] public string? BasicMargin;
    [SettlementDescriptor("1026", "货币质押保证金占用")] public string? oocpm;
    [SettlementDescriptor("1028", "交割保证金")] public string? DeliveryDeposit;
}

/// <summary>Xone 柜台出入金明细模型。</summary>
internal class XoneBankSerial
{
    /// <summary>
    /// The bank date 1201 is taken from the row; unlike 1001, 1301 and 1401 it is not rewritten
    /// with the settlement date.
    /// </summary>
    [SettlementDescriptor("1201", "日期")] public string? Date;
    /// <summary>
    /// Read directly from separate 入金 and 出金 columns; the split of one 金额 by 方向 applies only to
    /// KsftBankSerial under XONE.
    /// </summary>
    [SettlementDescriptor("1203", "入金")] public string? InCount;
    [SettlementDescriptor("1204", "出金")] public string? OutCount;
    /// <summary>
    /// Every 1206 value is replaced by the payload's final currency, whatever this row held.
    /// </summary>
    [SettlementDescriptor("1206", "币种")] public string? Currency;
    [SettlementDescriptor("1205", "摘要")] public string? Summary;
    [SettlementDescriptor("1202", "出入金方向")] public string? InOutDirection;
}

/// <summary>Xone 柜台平仓明细模型。</summary>
internal class XoneClosePosition
{
    /// <summary>
    /// 1301 receives the settlement date both at conversion and again in the final pass of Parse.
    /// </summary>
    [SettlementDescriptor("1301", "统计日期")] public string? StatisticalDate;
    [SettlementDescriptor("1302", "合约")] public string? Symbol;
    [SettlementDescriptor("1303", "品种")] public string? Variety;
    [SettlementDescriptor("1304", "交易所")] public string? Exchange;
    [SettlementDescriptor("1305", "买卖")] public string? OrderSide;
    [SettlementDescriptor("1307", "开仓日期")] public string? OpenDate;
    [SettlementDescriptor("1308", "平仓日期")] public string? CloseDate;
    [SettlementDescriptor("1309", "手数")] public string? Quantity;
    [SettlementDescriptor("1310", "开仓价")] public string? OpenPrice;
    [SettlementDescriptor("1311", "昨结算")] public string? PreSettlementPrice;
    [SettlementDescriptor("1312", "成交价")] public string? TradePrice;
    [SettlementDescriptor("1314", "平仓盈亏")] public string? DropIncome;
}

/// <summary>Xone 柜台成交记录模型。</summary>
internal class XoneTrade
{
    /// <summary>
    /// The trade date 1101 is kept as read; Parse does not overwrite trade-section dates.
    /// </summary>
    [SettlementDescriptor("1101", "成交日期")] public string? Begin;
    [SettlementDescriptor("1102", "合约")] public string? Symbol;
    [SettlementDescriptor("1103", "品种")] public string? Variety;
    [SettlementDescriptor("1104", "交易所")] public string? Exchange;
    [SettlementDescriptor("1105", "买卖")] public string? OrderSide;
    [SettlementDescriptor("1106", "投保")] public string? Hedge;
    [SettlementDescriptor("1107", "成交价")] public string? TradePrice;
    [SettlementDescriptor("1108", "手数")] public string? Quantity;
    [SettlementDescriptor("1109", "成交额")] public string? TradeAmount;
    [SettlementDescriptor("1111", "开平")] public string? Offset;
    [SettlementDescriptor("1112", "手续费")] public string? Fee;
    [SettlementDescriptor("1115", "平仓盈亏")] public string? CloseProfitFloat;
    [SettlementDescriptor("1116", "权利金收支")] public string? Royalty;
    [SettlementDescriptor("1117", "成交序号")] public string? TradeNo;
}

/// <summary>Xone 柜台持仓明细模型。</summary>
internal class XonePositionDetail
{
    /// <summary>
    /// Header names such as 合约 and 投保 differ from UfxPositionDetail's 合约代码 and 套投 although the
    /// codes match.
    /// </summary>
    [SettlementDescriptor("1401", "统计日期")] public string? StatisticalDate;
    [SettlementDescriptor("1402", "合约")] public string? Symbol;
    [SettlementDescriptor("1403", "品种")] public string? Variety;
    [SettlementDescriptor("1404", "交易所")] public string? Exchange;
    [SettlementDescriptor("1405", "买卖")] public string? OrderSide;
    [SettlementDescriptor("1406", "投保")] public string? Hedge;
    [SettlementDescriptor("1407", "持仓量")] public string? Quantity;
    [SettlementDescriptor("1408", "开仓日期")] public string? OpenDate;
    [SettlementDescriptor("1409", "开仓价")] public string? OpenPrice;
    [SettlementDescriptor("1410", "昨结算")] public string? PreSettlementPrice;
    [SettlementDescriptor("1411", "结算价")] public string? SettlementPrice;
    [SettlementDescriptor("1412", "浮动盈亏")] public string? DropIncomeFloat;
    [SettlementDescriptor("1413", "持仓盯市盈亏")] public string? DropIncome;
    [SettlementDescriptor("1414", "保证金")] public string? Margin;
    /// <summary>
    /// As with every field here, a value missing from the row is emitted as an empty string rather
    /// than left out.
    /// </summary>
    [SettlementDescriptor("1415", "期权市值")] public string? OptionMarketValue;
}

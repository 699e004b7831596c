/*
 * Defines fixed-layout query request records that are marshaled to native code. Each struct stores
 * its text fields as fixed-length byte arrays. With sequential layout, the native offsets follow
 * declaration order exactly. Each string property converts between a .NET string and its buffer
 * through StringHelper. Every setter passes ToBytes the same length as the field's SizeConst, so
 * the stored array matches the size the layout declares. The structs share no state. Callers fill
 * one through its properties and then hand it to marshaling code.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 汇率查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryExchangeRateField
{
    /// <summary>
    /// All members are bytes, so sequential layout adds no padding. brokerId sits at offset 0,
    /// fromCurrencyId at 11 and toCurrencyId at 15, for 19 bytes in all. Inserting, removing or
    /// resizing any field shifts every later offset.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] fromCurrencyId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    private byte[] toCurrencyId;

    /// <summary>
    /// The length passed to ToBytes must stay equal to the SizeConst above, and an array shorter
    /// than SizeConst is rejected when the struct is marshaled, so change both numbers together.
    /// The setter replaces the whole array reference rather than writing into the old buffer.
    /// </summary>
    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// Copying this struct copies the array references, not their contents. Two copies therefore
    /// share a buffer until a setter on one of them assigns the field again.
    /// </summary>
    public string FromCurrencyId { get => StringHelper.GetString(fromCurrencyId); set { fromCurrencyId = StringHelper.ToBytes(value, 4); } }
    public string ToCurrencyId { get => StringHelper.GetString(toCurrencyId); set { toCurrencyId = StringHelper.ToBytes(value, 4); } }
}

/// <summary>
/// 执行宣告查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryExecOrderField
{
    /// <summary>
    /// Byte offsets follow declaration order: brokerId 0, investorId 11, reserve1 24, exchangeId
    /// 55, execOrderSysId 64, insertTimeStart 85, insertTimeEnd 94, instrumentId 103, for 134 bytes
    /// in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    /// <summary>
    /// reserve1 has no logic here, but its 31 bytes hold exchangeId at offset 55. Dropping it would
    /// move every later field back by 31 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
    private byte[] execOrderSysId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertTimeStart;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertTimeEnd;
    /// <summary>
    /// Here instrumentId comes last, after the two time fields. Other structs in this file place it
    /// elsewhere, so copy each layout field by field rather than from a neighbour.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// Reserve1 is exposed like any other text field; its setter still writes exactly 31 bytes.
    /// </summary>
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string ExecOrderSysId { get => StringHelper.GetString(execOrderSysId); set { execOrderSysId = StringHelper.ToBytes(value, 21); } }
    public string InsertTimeStart { get => StringHelper.GetString(insertTimeStart); set { insertTimeStart = StringHelper.ToBytes(value, 9); } }
    public string InsertTimeEnd { get => StringHelper.GetString(insertTimeEnd); set { insertTimeEnd = StringHelper.ToBytes(value, 9); } }
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set { instrumentId = StringHelper.ToBytes(value, 31); } }
}

/// <summary>
/// 询价查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryForQuoteField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11, reserve1 24, exchangeId 55, insertTimeStart 64,
    /// insertTimeEnd 73, investUnitId 82 and instrumentId 99, for 130 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertTimeStart;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] insertTimeEnd;
    /// <summary>
    /// investUnitId comes before instrumentId here, while the execution-order query above has no
    /// such field. The two structs diverge after exchangeId.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string InsertTimeStart { get => StringHelper.GetString(insertTimeStart); set { insertTimeStart = StringHelper.ToBytes(value, 9); } }
    public string InsertTimeEnd { get => StringHelper.GetString(insertTimeEnd); set { insertTimeEnd = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// Uses 17 as the length, matching investUnitId's SizeConst.
    /// </summary>
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set { investUnitId = StringHelper.ToBytes(value, 17); } }
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set { instrumentId = StringHelper.ToBytes(value, 31); } }
}

/// <summary>
/// 合约手续费率查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInstrumentCommissionRateField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11, reserve1 24, exchangeId 55, investUnitId 64 and
    /// instrumentId 81, for 112 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    /// <summary>
    /// instrumentId is 31 bytes here, as in most structs in this file, unlike the 81-byte field in
    /// the order commission query.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set { investUnitId = StringHelper.ToBytes(value, 17); } }
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set { instrumentId = StringHelper.ToBytes(value, 31); } }
}

/// <summary>
/// 合约保证金率查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInstrumentMarginRateField
{
    /// <summary>
    /// Same opening fields as the commission-rate query, with one extra byte inserted after
    /// reserve1.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    /// <summary>
    /// HedgeFlag is a public raw byte with no StringHelper conversion, so callers assign the byte
    /// value directly. It sits at offset 55, and because every neighbour is byte-aligned, no
    /// padding surrounds it. exchangeId then starts at 56, investUnitId at 65 and instrumentId at
    /// 82, for 113 bytes in all.
    /// </summary>
    public byte HedgeFlag;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set { investUnitId = StringHelper.ToBytes(value, 17); } }
    /// <summary>
    /// A field-for-field comparison with the commission-rate query shows every later offset is one
    /// byte higher because of HedgeFlag.
    /// </summary>
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set { instrumentId = StringHelper.ToBytes(value, 31); } }
}

/// <summary>
/// 合约报单手续费率查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInstrumentOrderCommRateField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11, reserve1 24 and instrumentId 55, for 136 bytes in
    /// all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    /// <summary>
    /// instrumentId is 81 bytes here instead of the 31 used in most other structs. The setter below
    /// passes 81 to match.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] instrumentId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    /// <summary>
    /// The 81 must track the SizeConst on instrumentId; reusing 31 from the other structs would
    /// store an array shorter than the declared length.
    /// </summary>
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set { instrumentId = StringHelper.ToBytes(value, 81); } }
}

/// <summary>
/// 投资者商品组SPMM保证金查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorCommodityGroupSPMMMarginField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11 and commodityGroupId 24, for 65 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] commodityGroupId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string CommodityGroupId { get => StringHelper.GetString(commodityGroupId); set { commodityGroupId = StringHelper.ToBytes(value, 41); } }
}

/// <summary>
/// 投资者商品SPMM保证金查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorCommoditySPMMMarginField
{
    /// <summary>
    /// Same 11, 13 and 41 byte layout as the commodity-group struct above, 65 bytes in all, with
    /// commodityId in the last slot.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] commodityId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string CommodityId { get => StringHelper.GetString(commodityId); set { commodityId = StringHelper.ToBytes(value, 41); } }
}

/// <summary>
/// 投资者查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorField
{
    /// <summary>
    /// The smallest record here: brokerId at 0 and investorId at 11, 24 bytes in all. The other
    /// structs repeat these two fields with the same sizes at the same offsets, except the ones
    /// that put exchangeId first.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
}

/// <summary>
/// 投资者产品组合保证金比例查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorPortfMarginRatioField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11, exchangeId 24 and productGroupId 33, for 74 bytes in
    /// all. There is no reserve1 between investorId and exchangeId in this struct.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] productGroupId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// productGroupId is 41 bytes here, while the product-group margin query at the end of the file
    /// declares it with 81.
    /// </summary>
    public string ProductGroupId { get => StringHelper.GetString(productGroupId); set { productGroupId = StringHelper.ToBytes(value, 41); } }
}

/// <summary>
/// 投资者产品组合保证金设置查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorPortfSettingField
{
    /// <summary>
    /// exchangeId comes first in this struct, so its offsets are exchangeId 0, brokerId 9 and
    /// investorId 20, for 33 bytes in all. Reordering it to match the other structs would change
    /// the native layout.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;

    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
}

/// <summary>
/// 投资者持仓组合明细查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorPositionCombineDetailField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11, reserve1 24, exchangeId 55, investUnitId 64 and
    /// combInstrumentId 81, for 162 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    /// <summary>
    /// combInstrumentId is 81 bytes, and its setter below passes 81 to match.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] combInstrumentId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set { investUnitId = StringHelper.ToBytes(value, 17); } }
    public string CombInstrumentId { get => StringHelper.GetString(combInstrumentId); set { combInstrumentId = StringHelper.ToBytes(value, 81); } }
}

/// <summary>
/// 投资者持仓明细查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorPositionDetailField
{
    /// <summary>
    /// Same sizes and order as the commission-rate query: brokerId 0, investorId 11, reserve1 24,
    /// exchangeId 55, investUnitId 64 and instrumentId 81, for 112 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set { investUnitId = StringHelper.ToBytes(value, 17); } }
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set { instrumentId = StringHelper.ToBytes(value, 31); } }
}

/// <summary>
/// 投资者产品相关RCAMS保证金参数信息查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorProdRCAMSMarginField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11, combProductId 24 and productGroupId 65, for 106 bytes
    /// in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] combProductId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
    private byte[] productGroupId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string CombProductId { get => StringHelper.GetString(combProductId); set { combProductId = StringHelper.ToBytes(value, 41); } }
    public string ProductGroupId { get => StringHelper.GetString(productGroupId); set { productGroupId = StringHelper.ToBytes(value, 41); } }
}

/// <summary>
/// 投资者产品相关RULE保证金参数信息查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorProdRULEMarginField
{
    /// <summary>
    /// exchangeId leads here as well. The byte arrays occupy offsets 0, 9, 20 and 33, and
    /// prodFamilyCode ends at byte 114.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] prodFamilyCode;
    /// <summary>
    /// The only int in the file. Sequential layout aligns it to 4 bytes, so two padding bytes
    /// follow prodFamilyCode, placing CommodityGroupId at offset 116 and making the struct 120
    /// bytes. It is a plain public field with no conversion, and inserting or resizing any array
    /// above can change both the padding and the offset.
    /// </summary>
    public int CommodityGroupId;

    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string ProdFamilyCode { get => StringHelper.GetString(prodFamilyCode); set { prodFamilyCode = StringHelper.ToBytes(value, 81); } }
}

/// <summary>
/// 投资者产品SPBM明细查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorProdSPBMDetailField
{
    /// <summary>
    /// Matches the RULE query's first four fields, exchangeId 0, brokerId 9, investorId 20 and
    /// prodFamilyCode 33, but has no trailing int. It is therefore 114 bytes with no padding.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] prodFamilyCode;

    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string ProdFamilyCode { get => StringHelper.GetString(prodFamilyCode); set { prodFamilyCode = StringHelper.ToBytes(value, 81); } }
}

/// <summary>
/// 投资者产品组保证金查询
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestorProductGroupMarginField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11, reserve1 24, HedgeFlag 55, exchangeId 56,
    /// investUnitId 65 and productGroupId 82, for 163 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] reserve1;
    /// <summary>
    /// As in the margin-rate query, HedgeFlag is a raw byte set directly. Its single byte shifts
    /// every later field by one.
    /// </summary>
    public byte HedgeFlag;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 81)]
    private byte[] productGroupId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    public string Reserve1 { get => StringHelper.GetString(reserve1); set { reserve1 = StringHelper.ToBytes(value, 31); } }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set { exchangeId = StringHelper.ToBytes(value, 9); } }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set { investUnitId = StringHelper.ToBytes(value, 17); } }
    /// <summary>
    /// productGroupId is written with length 81 here, matching its SizeConst, unlike the 41-byte
    /// productGroupId in the portfolio and RCAMS queries.
    /// </summary>
    public string ProductGroupId { get => StringHelper.GetString(productGroupId); set { productGroupId = StringHelper.ToBytes(value, 81); } }
}

/// <summary>
/// 查询投资单元
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct QryInvestUnitField
{
    /// <summary>
    /// Offsets are brokerId 0, investorId 11 and investUnitId 24, for 41 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;

    public string BrokerId { get => StringHelper.GetString(brokerId); set { brokerId = StringHelper.ToBytes(value, 11); } }
    public string InvestorId { get => StringHelper.GetString(investorId); set { investorId = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// Like every setter in this file, it derives the buffer from StringHelper.ToBytes with the
    /// field's declared size. Any text that does not fit is handled there, not here.
    /// </summary>
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set { investUnitId = StringHelper.ToBytes(value, 17); } }
}

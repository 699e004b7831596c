/*
 * Describes an option instrument's commission rates as a sequentially laid out struct. Identifiers
 * are fixed-size inline byte buffers exposed as strings through StringHelper, the rates are public
 * doubles, and an RspInfoField is embedded last.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 期权手续费率
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct OptionInstrCommRateField
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
    private byte[] instrumentId;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] exchangeId;
    
    /// <summary>投资者范围</summary>
    public byte InvestorRange;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;
    
    /// <summary>
    /// The buffers and the InvestorRange byte before OpenRatioByMoney total 65 bytes
    /// (31+9+1+11+13). With default packing, that first double is aligned up to offset 72 after
    /// seven padding bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;
    
    /// <summary>开仓手续费率</summary>
    public double OpenRatioByMoney;
    
    /// <summary>开仓手续费</summary>
    public double OpenRatioByVolume;
    
    /// <summary>平仓手续费率</summary>
    public double CloseRatioByMoney;
    
    /// <summary>平仓手续费</summary>
    public double CloseRatioByVolume;
    
    /// <summary>平今手续费率</summary>
    public double CloseTodayRatioByMoney;
    
    /// <summary>平今手续费</summary>
    public double CloseTodayRatioByVolume;
    
    /// <summary>执行手续费率</summary>
    public double StrikeRatioByMoney;
    
    /// <summary>执行手续费</summary>
    public double StrikeRatioByVolume;
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;

    /// <summary>响应信息</summary>
    public RspInfoField RspInfo;

    /// <summary>
    /// Each setter passes its buffer's SizeConst, from 31 for InstrumentId to 9 for ExchangeId, so
    /// each array keeps the length the marshaler requires.
    /// </summary>
    public string InstrumentId { get => StringHelper.GetString(instrumentId); set => instrumentId = StringHelper.ToBytes(value, 31); }
    public string ExchangeId { get => StringHelper.GetString(exchangeId); set => exchangeId = StringHelper.ToBytes(value, 9); }
    public string BrokerId { get => StringHelper.GetString(brokerId); set => brokerId = StringHelper.ToBytes(value, 11); }
    public string InvestorId { get => StringHelper.GetString(investorId); set => investorId = StringHelper.ToBytes(value, 13); }
    public string InvestUnitId { get => StringHelper.GetString(investUnitId); set => investUnitId = StringHelper.ToBytes(value, 17); }
}

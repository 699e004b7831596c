using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 移除预埋单
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RemoveParkedOrderField
{
    /// <summary>
    /// 经纪公司代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;

    /// <summary>
    /// 投资者代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] investorId;

    /// <summary>
    /// 预埋报单编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] parkedOrderId;

    /// <summary>
    /// 投资单元代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    private byte[] investUnitId;

    /// <summary>
    /// 经纪公司代码
    /// </summary>
    public string BrokerId { get { return StringHelper.GetString(brokerId); } set { brokerId = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 投资者代码
    /// </summary>
    public string InvestorId { get { return StringHelper.GetString(investorId); } set { investorId = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 预埋报单编号
    /// </summary>
    public string ParkedOrderId { get { return StringHelper.GetString(parkedOrderId); } set { parkedOrderId = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 投资单元代码
    /// </summary>
    public string InvestUnitId { get { return StringHelper.GetString(investUnitId); } set { investUnitId = StringHelper.ToBytes(value, 17); } }
}

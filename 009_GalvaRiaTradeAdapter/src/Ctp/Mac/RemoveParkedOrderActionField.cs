using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 移除预埋撤单
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RemoveParkedOrderActionField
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
    /// 预埋撤单单编号
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
    private byte[] parkedOrderActionId;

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
    /// 预埋撤单单编号
    /// </summary>
    public string ParkedOrderActionId { get { return StringHelper.GetString(parkedOrderActionId); } set { parkedOrderActionId = StringHelper.ToBytes(value, 13); } }
    /// <summary>
    /// 投资单元代码
    /// </summary>
    public string InvestUnitId { get { return StringHelper.GetString(investUnitId); } set { investUnitId = StringHelper.ToBytes(value, 17); } }
}

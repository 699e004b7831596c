using System.Runtime.InteropServices;

namespace GalvaRia.TradeAdapter.Ctp.Mac;

/// <summary>
/// 请求生成验证码
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ReqGenUserCaptchaField
{
    /// <summary>
    /// 交易日
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
    private byte[] tradingDay;
    /// <summary>
    /// 经纪公司代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
    private byte[] brokerId;

    /// <summary>
    /// 用户代码
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    private byte[] userId;

    /// <summary>
    /// 交易日
    /// </summary>
    public string TradingDay { get { return StringHelper.GetString(tradingDay); } set { tradingDay = StringHelper.ToBytes(value, 9); } }
    /// <summary>
    /// 经纪公司代码
    /// </summary>
    public string BrokerId { get { return StringHelper.GetString(brokerId); } set { brokerId = StringHelper.ToBytes(value, 11); } }
    /// <summary>
    /// 用户代码
    /// </summary>
    public string UserId { get { return StringHelper.GetString(userId); } set { userId = StringHelper.ToBytes(value, 16); } }
}

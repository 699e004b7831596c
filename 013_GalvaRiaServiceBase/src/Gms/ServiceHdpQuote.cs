using System.Runtime.InteropServices;
namespace GalvaRia.ServiceBase.Gms;
/// <summary>启动通道结果码</summary>
internal enum HdpStartChannelCode
{
    /// <summary>成功</summary>
    Ok = 0,
    /// <summary>请求地址错误</summary>
    Addr = 1,
    /// <summary>客户端繁忙</summary>
    Client = 2,
    /// <summary>请求客户端初始化失败</summary>
    Init = 3,
    /// <summary>请求Session失败</summary>
    Session = 4,
    /// <summary>请求Channel未就绪</summary>
    Channel = 5
}
/// <summary>
/// GMS服务类型
/// </summary>
internal enum HdpServiceType
{
    //通用服务系统(1~9)===============================
    /// <summary>1、登录认证请求及订阅返回</summary>
    LoginAuthenticate = 1,
    //行情服务系统(10~50)=============================
    RequestQuotation = 10,    /* 行情组件-标准行情请求 */
    /// <summary>
    /// Values inside a group are not contiguous, so nothing may assume a dense range; 11 to 13
    /// follow the standard request 10.
    /// </summary>
    RequestSubscribe = 11,    /* 行情组件-行情订阅*/
    RequestSort = 12,         /* 行情组件-行情排序*/
    RequestIndicator = 13,    /* 行情组件-行情技术指标*/
    /// <summary>
    /// Index requests begin at 20 and leave 14 to 19 unused; these values are wire codes and must
    /// not be renumbered.
    /// </summary>
    RequestIndex = 20,        /* 行情组件-指数行情请求接口*/
    RequestIndexSub = 21,     /* 行情组件-指数行情订阅*/
    /// <summary>
    /// 51 sits just past the 10 to 50 quote band written above, so a band check on 10 to 50 would
    /// miss it.
    /// </summary>
    UniversalSubscribe = 51,  /* 通用订阅 */
    //拓展服务系统====================================
    RequestExtend = 61,       /* 扩展服务请求*/
    /// <summary>
    /// The extension group has no stated range; 61 and 62 are the only values defined.
    /// </summary>
    ExtendQuotaFuyao = 62,    /* 扩展数据源服务*/
    //基础服务与工具类(1000~1500)=====================
    PushSystem = 1000,        /* 请求推系统包*/
    /// <summary>
    /// The response code is the request code plus one, so the pair must stay adjacent.
    /// </summary>
    PushSystemRsp = 1001,     /* 应答推系统包*/
}
/// <summary>
/// 监听行情模式回调委托
/// </summary>
/// <returns>void</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void HdpRtnCommon(
    int channel,                //物理链路
    IntPtr context,             //上下文
    IntPtr head,                //包头
    int headLength,             //首部长度
    IntPtr body,                //包体
    int bodyLength,             //包体长度
    ref HdpRspMetrics metrics   //辅助指标
    );

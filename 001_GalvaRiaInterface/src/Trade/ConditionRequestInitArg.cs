using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 条件单请求上下文快照，由调用方提前取出后传入窗口。
/// </summary>
public sealed class ConditionRequestInitArg
{
    /// <summary>当前请求会话配置。</summary>
    public ConditionGatewaySessionCfg? Session { get; set; }

    /// <summary>条件单网关登录信息。</summary>
    public ConditionGatewayLoginArg? GatewayLogin { get; set; }

    /// <summary>条件单账号登录信息。</summary>
    public ConditionAccountLoginArg? AccountLogin { get; set; }
}

using System.Text.Json;

using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Trade.Abstractions;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 描述条件单网关请求的初始化参数。
/// </summary>
public sealed class ConditionRequestInitArg
{
    /// <summary>
    /// 获取或设置请求设置，平台网络设置、App ID、客户端系统信息。
    /// </summary>
    /// <remarks>此项必填。</remarks>
    public ConditionGatewaySessionCfg Session { get; set; } = null!;

    /// <summary>
    /// 获取或设置交易网关登录凭据，对接SDK登录指令。
    /// </summary>
    /// <remarks>首次连接时需要。</remarks>
    public ConditionGatewayLoginArg? GatewayLogin { get; set; }

    /// <summary>
    /// 获取或设置交易账户的登录参数，SDK支持服务端条件单查询。
    /// </summary>
    /// <remarks>查询时需要。</remarks>
    public ConditionAccountLoginArg? AccountLogin { get; set; }
}

/// <summary>
/// 提供高级追价修改参数（对应 SDK 的 <c>CNestCondiModify</c> 结构）。
/// </summary>
public sealed class ConditionNestModifyArg
{
    /// <summary>
    /// 获取或设置主单服务端委托号。
    /// </summary>
    public string OrderNo { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置原高级追价前置单服务端委托号。
    /// </summary>
    public string PreOrderNo { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置组合条件类型，默认为 <c>NestConditionType_OpenAndStop</c>。
    /// </summary>
    public string NestType { get; set; } = "NestConditionType_OpenAndStop";

    /// <summary>
    /// 获取组合条件行，第一项为主单条件，后续项为子单条件。
    /// </summary>
    public List<ConditionInsertArg> Items { get; } = new();
}

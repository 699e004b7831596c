using System;

namespace GalvaRia.Interface.Diagnostics;

/// <summary>
/// 交易分组记录。
/// 同一次请求的请求包、响应/异常/超时作为同一组统一显示。
/// </summary>
public sealed class TradePacketRecord
{
    /// <summary>
    /// 记录编号。
    /// 什么场景下使用：诊断面板中按接收顺序编号,列表悬浮提示。
    /// </summary>
    public long Sequence { get; init; }

    /// <summary>
    /// 包记录种类。
    /// 什么场景下使用：面板用来区分请求包、响应包、异常结果、超时结果，按种类上色以便快速浏览。
    /// </summary>
    public TradePacketKind Kind { get; init; }

    /// <summary>
    /// 当前请求的业务名称。
    /// 什么场景下使用：分组展示、报文详情与业务筛选菜单。
    /// </summary>
    public string BusinessName { get; init; } = string.Empty;

    /// <summary>
    /// 接收到该条分组的时间。
    /// 什么场景下使用：分组展示时间列。
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// 账户 ID（仅交易查询/交易推送包有效）。
    /// 什么场景下使用：报文详情在携带账户时用于复述。
    /// </summary>
    public string AccountId { get; init; } = string.Empty;

    /// <summary>
    /// 交易组名称（仅交易请求/交易异步回调存在）。
    /// 什么场景下使用：报文详情中用于识别发出该请求的交易组。
    /// </summary>
    public string BrokerName { get; init; } = string.Empty;

    /// <summary>
    /// 交易组服务地址（仅交易请求/交易异步结果有效）。
    /// 什么场景下使用：报文详情用于协助定位发起请求的服务端。
    /// </summary>
    public string ServerAddress { get; init; } = string.Empty;

    /// <summary>
    /// 原始请求 JSON 报文。
    /// 什么场景下使用：报文详情显示原始协议包；面板不做美化，避免掩盖格式问题。
    /// </summary>
    public string RequestJson { get; init; } = string.Empty;

    /// <summary>
    /// 记录的请求结果状态。
    /// 什么场景下使用：面板与详情用来区分成功 / 请求错误 / 异常 / 超时 四类结果。
    /// </summary>
    public TradePacketStatus Status { get; set; }

    /// <summary>
    /// 当前分组的请求结果耗时（毫秒）。
    /// 什么场景下使用：用于判断请求耗时，暴露下游性能问题。
    /// </summary>
    public long ElapsedMs { get; set; }

    /// <summary>
    /// 响应结果包。
    /// 什么场景下使用：报文详情在前一个 Tab 显示除去 Items 外的响应头字段。
    /// </summary>
    public string? ResponseJson { get; set; }

    /// <summary>
    /// 结果包的错误信息（异常/超时时有效）。
    /// 什么场景下使用：卡片展示错误摘要；报文详情显于第一个 Tab 便于快速定位失败原因。
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 克隆当前交易诊断记录。
    /// 什么场景下使用：执行线程异步结果回跳到 UI 线程前复制记录，避免跨线程共享可变对象。
    /// </summary>
    public TradePacketRecord Clone()
    {
        // Every property must be copied here; a field added to the class but not to this
        // initializer would silently reset to its default in the UI-side copy.
        return new TradePacketRecord
        {
            Sequence = Sequence,
            Kind = Kind,
            BusinessName = BusinessName,
            Timestamp = Timestamp,
            AccountId = AccountId,
            BrokerName = BrokerName,
            ServerAddress = ServerAddress,
            RequestJson = RequestJson,
            Status = Status,
            ElapsedMs = ElapsedMs,
            ResponseJson = ResponseJson,
            ErrorMessage = ErrorMessage
        };
    }
}

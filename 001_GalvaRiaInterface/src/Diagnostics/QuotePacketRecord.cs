using System;

namespace GalvaRia.Interface.Diagnostics;

/// <summary>
/// 请求结果分组记录。
/// </summary>
public sealed class QuotePacketRecord
{
    /// <summary>
    /// 记录编号。
    /// 什么场景下使用：诊断面板在 UI 线程收到数据桥接线程写入的包记录后，按发生顺序编号展示与追踪。
    /// </summary>
    public long Sequence { get; init; }

    /// <summary>
    /// 包记录类型。
    /// 什么场景下使用：数据桥接层已经明确判断本次写入是请求还是终止，UI 层直接复用该类型做分组展示。
    /// </summary>
    public QuotePacketKind Kind { get; init; }

    /// <summary>
    /// 包记录来源协议。
    /// 什么场景下使用：交易面板备查使用的旧版行情协议，诊断面板通过该字段区分老版和新版 WebSocket 包，并决定是否按自描述二进制继续解析。
    /// </summary>
    public QuotePacketProtocol Protocol { get; init; }

    /// <summary>
    /// 协议实例号。
    /// 什么场景下使用：桥接层记录当前请求属于哪一份协议实例，供关注点过滤器匹配源实例与补推子连接。
    /// </summary>
    public int InstanceId { get; init; }

    /// <summary>
    /// 主请求的业务主键。
    /// 什么场景下使用：协议已无该字段时可保留 `0`；诊断面板不再用该字段显示或过滤请求结果包。
    /// </summary>
    public uint BusinessId { get; init; }

    /// <summary>
    /// 同源补推归组名称。
    /// 什么场景下使用：协议描述已经确认多个业务使用同一个 push_name 时，桥接层用它把同源补推放到同一个“接收包记录组”。
    /// </summary>
    public string BusinessKey { get; init; } = string.Empty;

    /// <summary>
    /// 业务名称。
    /// 什么场景下使用：桥接层记录请求包来自哪个已知业务，UI 展示与关注点过滤直接复用该字段。
    /// </summary>
    public string BusinessName { get; init; } = string.Empty;

    /// <summary>
    /// 数据桥接层记录的请求时间。
    /// 什么场景下使用：小窗口请求组、接收包记录组与请求详情查看都直接读取该字段展示时间。
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// 请求结果分组的显示状态。
    /// 什么场景下使用：数据桥接层写入原始请求包记录后，后台解码线程补写当前请求分组的结果状态；UI 通过克隆后读取该状态刷新显示。
    /// </summary>
    public QuotePacketStatus Status { get; set; }

    /// <summary>
    /// 当前分组的结构摘要。
    /// 什么场景下使用：小窗口与报文组详情显示该分组结构。
    /// </summary>
    public QuotePacketStructure Structure { get; set; }

    /// <summary>
    /// 当前分组的包体是否压缩。
    /// 什么场景下使用：小窗口与报文组详情显示当前正确压缩标志。
    /// </summary>
    public bool IsCompressed { get; set; }

    /// <summary>
    /// 当前分组的包体长度。
    /// 什么场景下使用：小窗口与报文组详情显示当前正确包大小，并在序列模式下判断当前是否属于右侧对照分组。
    /// </summary>
    public int SizeBytes { get; set; }

    /// <summary>
    /// 请求到结果闭合的耗时。
    /// 什么场景下使用：小窗口与报文组详情显示来回时间。
    /// </summary>
    public TimeSpan? RoundTrip { get; set; }

    /// <summary>
    /// 请求结果分组的签名。
    /// 什么场景下使用：请求签名过滤器与“一样请求清空”逻辑统一使用；源请求与同源补推会被收敛到同一个业务名称签名。
    /// </summary>
    public string Signature { get; init; } = string.Empty;

    /// <summary>
    /// 当前分组的 table 与 data 字段。
    /// 什么场景下使用：诊断面板的小窗口与报文组详情使用，后续解析、搜索、导出与批注定位都复用该文本。
    /// </summary>
    public string RequestString { get; init; } = string.Empty;

    /// <summary>
    /// 最近一次读取 Xml 包体时的解析错误。
    /// 什么场景下使用：诊断面板使用该字段在报文组详情中标记当前结构损坏；新包会刷新该状态。
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// 克隆当前请求结果分组记录。
    /// </summary>
    /// <returns>新的请求结果分组记录。</returns>
    public QuotePacketRecord Clone()
    {
        // Copies every property, including the mutable status fields, so the copy can be read on
        // the UI thread while the decoder keeps updating the original. Any new property must also
        // be added here.
        return new QuotePacketRecord
        {
            Sequence = Sequence,
            Kind = Kind,
            Protocol = Protocol,
            InstanceId = InstanceId,
            BusinessId = BusinessId,
            BusinessKey = BusinessKey,
            BusinessName = BusinessName,
            Timestamp = Timestamp,
            Signature = Signature,
            RequestString = RequestString,
            Status = Status,
            Structure = Structure,
            IsCompressed = IsCompressed,
            SizeBytes = SizeBytes,
            RoundTrip = RoundTrip,
            Error = Error
        };
    }
}

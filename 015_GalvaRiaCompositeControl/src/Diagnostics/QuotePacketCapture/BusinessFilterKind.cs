namespace GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture;

/// <summary>
/// EventProcessor 业务过滤选项。
/// </summary>
public enum BusinessFilterKind
{
    /// <summary>
    /// 全部包（既不过滤 V3 也不过滤业务 id）。
    /// </summary>
    All,

    /// <summary>
    /// 全部请求（V3Request=0）。
    /// </summary>
    AllRequests,

    /// <summary>
    /// 全部推送（V3Push=1）。
    /// </summary>
    AllPushes,

    /// <summary>
    /// 指定 V2 业务 id。
    /// </summary>
    SpecificV2,

    /// <summary>
    /// 仅 V3 分组包（含 V3 背压 3006）。
    /// </summary>
    V3Only
}

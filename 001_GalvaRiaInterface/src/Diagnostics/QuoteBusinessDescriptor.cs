namespace GalvaRia.Interface.Diagnostics;

/// <summary>
/// 行情业务描述。
/// </summary>
public sealed class QuoteBusinessDescriptor
{
    /// <summary>
    /// 业务所属协议。
    /// </summary>
    public QuotePacketProtocol Protocol { get; init; }

    /// <summary>
    /// 业务编号。
    /// </summary>
    public uint Id { get; init; }

    /// <summary>
    /// 是否为订阅类业务。
    /// </summary>
    public bool IsSubscription { get; init; }

    /// <summary>
    /// 是否为同源补推业务。
    /// </summary>
    public bool IsSharedPush { get; init; }

    /// <summary>
    /// 业务键。
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// 备注。
    /// </summary>
    public string Remarks { get; init; } = string.Empty;
}

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 控件在品种选择聚合网络中的角色。
/// </summary>
public enum SecuritySelectionRole
{
    /// <summary>
    /// 不参与品种联动。
    /// </summary>
    None,

    /// <summary>
    /// 仅作为发送端。
    /// </summary>
    Sender,

    /// <summary>
    /// 仅作为接收端。
    /// </summary>
    Receiver,

    /// <summary>
    /// 既能发送也能接收。
    /// </summary>
    SenderReceiver,
}

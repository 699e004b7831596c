namespace GalvaRia.Interface.CloudWarn;

/// <summary>云预警在品种上的显示状态</summary>
public enum CloudWarnDisplayStatus
{
    /// <summary>
    /// None is the zero value, so an unset status defaults to it.
    /// </summary>
    None = 0,
    Running = 1,
    Active = 2,
    Disabled = 3,
    Triggered = 4,
}

/// <summary>价格预警方向</summary>
public enum CloudWarnPriceDirection
{
    /// <summary>涨到或高于</summary>
    RiseToOrAbove = 0,

    /// <summary>跌到或低于</summary>
    FallToOrBelow = 1,
}

/// <summary>预警运行状态</summary>
public enum CloudWarnRunningState
{
    /// <summary>
    /// Running is the zero value, so an unset state reads as running.
    /// </summary>
    Running = 0,
    Closed = 1,
    Expired = 2,
    /// <summary>
    /// State not known; a drawing price warn in this state does not send it.
    /// </summary>
    Unknown = 3,
}

/// <summary>预警触发记录状态</summary>
public enum CloudWarnTriggerStatus
{
    Open = 0,
    Close = 1,
    Deleted = 2,
}

/// <summary>预警触发类型</summary>
public enum CloudWarnTriggerType
{
    Basic = 0,
    Formula = 1,
    Abnormal = 2,
}

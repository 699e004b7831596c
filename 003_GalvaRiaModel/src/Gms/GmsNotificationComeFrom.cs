namespace GalvaRia.Model.Gms;

/// <summary>
/// GMS notification 的 comeFrom 来源标识。
/// </summary>
public static class GmsNotificationComeFrom
{
    /// <summary>云预警触发</summary>
    public const string CloudWarnTriggered = "999695";
}

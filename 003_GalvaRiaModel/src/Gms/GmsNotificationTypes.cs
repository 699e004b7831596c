namespace GalvaRia.Model.Gms;

/// <summary>
/// GMS 消息类型。
/// </summary>
public static class GmsNotificationTypes
{
    /// <summary>重新登录提醒</summary>
    public const int AuthUpdate = 11;
    /// <summary>云预警触发通知</summary>
    public const int CloudWarnTriggered = 12;
    /// <summary>意见反馈消息</summary>
    public const int Feedback = 13;
    /// <summary>社区消息</summary>
    public const int Community = 14;
}

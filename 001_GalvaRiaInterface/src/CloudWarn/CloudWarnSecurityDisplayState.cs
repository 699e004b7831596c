/*
 * Immutable per-security cloud-warn flags from which Status and IsVisible are derived; Empty has
 * every flag false and so gives None.
 */
namespace GalvaRia.Interface.CloudWarn;

public sealed record CloudWarnSecurityDisplayState
{
    public static CloudWarnSecurityDisplayState Empty { get; } = new();

    public bool HasAlert { get; init; }

    public bool HasRunningAlert { get; init; }

    public bool HasTriggered { get; init; }

    public bool HasUnreadTrigger { get; init; }

    public CloudWarnTriggerNotification? UnreadTrigger { get; init; }

    public CloudWarnDisplayStatus Status
    {
        get
        {
            // Without an alert the other flags are ignored. Otherwise an unread trigger wins over
            // the running state. For example, an unread trigger with no running alert gives
            // Active.
            if (!HasAlert)
            {
                return CloudWarnDisplayStatus.None;
            }

            return HasUnreadTrigger
                ? CloudWarnDisplayStatus.Active
                : HasRunningAlert ? CloudWarnDisplayStatus.Running : CloudWarnDisplayStatus.Disabled;
        }
    }

    public bool IsVisible => Status != CloudWarnDisplayStatus.None;
}

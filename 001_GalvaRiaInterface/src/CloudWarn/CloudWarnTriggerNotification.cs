/*
 * Immutable data for one cloud-warn trigger. It identifies the alert, market and security code,
 * records the trigger's time, status and type, and keeps the raw payload; string fields default to
 * empty rather than null.
 */
namespace GalvaRia.Interface.CloudWarn;

public sealed record CloudWarnTriggerNotification
{
    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string WarnId { get; init; } = string.Empty;

    public string MarketId { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;

    public DateTimeOffset? TriggerTime { get; init; }

    public CloudWarnTriggerStatus Status { get; init; }

    public CloudWarnTriggerType TriggerType { get; init; }

    public string RawData { get; init; } = string.Empty;

    public string NotificationId { get; init; } = string.Empty;
}

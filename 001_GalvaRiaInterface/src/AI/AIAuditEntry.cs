namespace GalvaRia.Interface.AI;

/// <summary>
/// One assistant audit record; Level is a plain text such as "Info" or "Warn".
/// </summary>
public sealed class AIAuditEntry
{
    public DateTime Timestamp { get; set; }

    public string EventName { get; set; } = string.Empty;

    public string Level { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? CommandName { get; set; }

    public string? PageKey { get; set; }

    public string? UserId { get; set; }

    public string? SessionId { get; set; }

    public string? TraceId { get; set; }
}

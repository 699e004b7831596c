/*
 * Holds one message-center entry: its text, source, receipt time, read flag and an optional action
 * link.
 */
namespace GalvaRia.Model.MessageCenter;

public sealed class MessageCenterMessage
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string? Source { get; set; }

    public DateTimeOffset ReceivedAt { get; set; }

    public bool IsRead { get; set; }

    public MessageCenterActionKind ActionKind { get; set; }

    public string? ActionUrl { get; set; }

    /// <summary>
    /// Needs both a real action kind and a non-blank URL; either one alone gives false.
    /// </summary>
    public bool HasAction => ActionKind != MessageCenterActionKind.None && !string.IsNullOrWhiteSpace(ActionUrl);
}

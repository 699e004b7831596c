/*
 * Carries a list of messages plus an unread count that is set separately; HasUnreadMessages reads
 * only that count.
 */
namespace GalvaRia.Model.MessageCenter;

public sealed class MessageCenterSnapshot
{
    public IReadOnlyList<MessageCenterMessage> Messages { get; init; } = [];

    public int UnreadCount { get; init; }

    public bool HasUnreadMessages => UnreadCount > 0;
}

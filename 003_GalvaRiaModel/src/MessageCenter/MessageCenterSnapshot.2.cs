/*
 * Immutable view of the message list together with a separately supplied unread count.
 */
namespace GalvaRia.Model.MessageCenter
{
    public sealed class MessageCenterSnapshot
    {
        public IReadOnlyList<MessageCenterMessage> Messages { get; init; } = Array.Empty<MessageCenterMessage>();
        public int UnreadCount { get; init; }
        /// <summary>
        /// Reads only UnreadCount and never counts the IsRead flags in Messages.
        /// </summary>
        public bool HasUnreadMessages => UnreadCount > 0;
    }
}

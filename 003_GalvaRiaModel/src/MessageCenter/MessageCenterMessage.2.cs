/*
 * Mutable message for the message center, carrying text, a received time, read state and an
 * optional action with its URL.
 */
namespace GalvaRia.Model.MessageCenter
{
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
        /// True only when a kind other than None is set and ActionUrl has non-whitespace text, so a
        /// URL with kind None gives false.
        /// </summary>
        public bool HasAction => ActionKind != MessageCenterActionKind.None && !string.IsNullOrWhiteSpace(ActionUrl);
    }
}

/*
 * A message list with add, remove, clear and read-marking operations. Readers take a snapshot and
 * re-read it when StateChanged fires.
 */
using GalvaRia.Model.MessageCenter;

namespace GalvaRia.Interface.MessageCenter;

public interface IMessageCenterService
{
    event EventHandler? StateChanged;

    MessageCenterSnapshot GetSnapshot();

    void AddMessage(MessageCenterMessage message);

    void MarkAllAsRead();

    void MarkAsRead(string messageId);

    void RemoveMessage(string messageId);

    void Clear();
}

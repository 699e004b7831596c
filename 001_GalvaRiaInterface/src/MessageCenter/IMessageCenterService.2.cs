/*
 * Keeps a message list with a snapshot read, adding, marking one or all as read, removal by id,
 * and clearing. StateChanged carries no details, so listeners re-read the snapshot.
 */
using System;

namespace GalvaRia.Interface.MessageCenter;


public interface IMessageCenterService
{
    event EventHandler? StateChanged;

    GalvaRia.Model.MessageCenter.MessageCenterSnapshot GetSnapshot();

    void AddMessage(GalvaRia.Model.MessageCenter.MessageCenterMessage message);

    void MarkAllAsRead();

    void MarkAsRead(string messageId);

    void RemoveMessage(string messageId);

    void Clear();
}

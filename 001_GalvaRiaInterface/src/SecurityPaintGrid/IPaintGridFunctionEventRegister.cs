/*
 * Lets a grid component declare which grid events it needs, receive them, notify its host back and
 * detach itself.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridFunctionEventRegister
{
    IReadOnlySet<PaintGridEventType> NeededEvents { get; }
    bool IsNeedReverseNotify { get; set; }

    event GridNotifyHostEventHandler NotifyHostEvent;

    void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e);
    void RemoveComponent();
}

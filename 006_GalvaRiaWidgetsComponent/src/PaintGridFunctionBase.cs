/*
 * Base for paint grid components: it keeps the event types a component wants as a set, holds the
 * data provider, containers and security grid assigned from outside, and relays component events
 * back to the host through NotifyHostEvent. Subclasses supply ComponentType and
 * OnNotifyCustomizedEvent and may override RemoveComponent for cleanup.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Interface.SecurityPaintGrid;
using System.Collections.Generic;
using Avalonia;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component
{
    internal abstract class PaintGridFunctionBase:  IPaintGridFunction, IPaintGridDataProvider, IPaintGridContainerProvider, IPaintGridFunctionEventRegister
    {
        /// <summary>
        /// 功能类型
        /// </summary>
        public abstract PaintGridComponentType ComponentType { get; }


        public IPaintGridOuterDataProvider DataProvider { get; set; }

        public IPaintGridContainer Containers { get; set; }

        public IReadOnlySet<PaintGridEventType> NeededEvents { get; }

        public ISecurityGrid SecurityGrid { get ; set ; }

        public bool IsNeedReverseNotify { get; set; }

        public event GridNotifyHostEventHandler? NotifyHostEvent;

        protected PaintGridFunctionBase(IEnumerable<PaintGridEventType> neededEvents, bool isNeedReverseNotify = false)
        {
            // Copying into a HashSet collapses duplicate event types passed by subclasses.
            this.NeededEvents = new HashSet<PaintGridEventType>(neededEvents);
            this.IsNeedReverseNotify = isNeedReverseNotify;
        }

        protected Widget? SecurityGridWidget => SecurityGrid as Widget;
        /// <summary>
        /// This is false when SecurityGrid is null or is not a Widget.
        /// </summary>
        protected bool IsSecurityGridVisible => SecurityGridWidget?.IsVisible == true;


        protected void NotifyHost(PaintGridEventType type, DataGridBaseEventArgs? e = null, object? sender = null)
        {
            // The sender defaults to this component; with no subscriber the call does nothing.
            NotifyHostEvent?.Invoke(type, sender ?? this, e);
        }

        public abstract void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs? e);

        public virtual void RemoveComponent()
        {
        }
    }
}

/*
 * Common base for paint grid functions, holding the data provider, container and security grid
 * that are set from outside, the event types a function reacts to, and a notification channel back
 * to the host.
 */
using System.Collections.Generic;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Widget;
using Avalonia;

namespace GalvaRia.Widgets.Component;

internal abstract  class PaintGridFunctionBase : IPaintGridFunction, IPaintGridDataProvider, IPaintGridContainerProvider, IPaintGridFunctionEventRegister
{
    public abstract PaintGridComponentType ComponentType{get;}
    public IPaintGridOuterDataProvider DataProvider { get; set; }
    public IPaintGridContainer Containers { get; set; }
    public IReadOnlySet<PaintGridEventType> NeededEvents { get; }

    public ISecurityGrid SecurityGrid{get;set;}

    // 相关属性
    protected Widget SecurityGridWidget => SecurityGrid as Widget;
    /// <summary>
    /// False when no security grid is set or it is not a Widget.
    /// </summary>
    protected bool IsSecurityGridVisible => SecurityGridWidget?.IsVisible ?? false;

    #region Notify Host
    public event GridNotifyHostEventHandler NotifyHostEvent; // 通知宿主的具体实施

    /// <summary>
    /// The sender defaults to this function; with no subscribers the call does nothing.
    /// </summary>
    protected void NotifyHost(PaintGridEventType type, DataGridBaseEventArgs e = null, object sender = null)
    {
        NotifyHostEvent?.Invoke(type, sender ?? this, e);
    }
    #endregion

    public abstract void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e);

    public bool IsNeedReverseNotify { get; set; } = false;

    protected PaintGridFunctionBase(IEnumerable<PaintGridEventType> neededEvents, bool isNeedReverseNotify = false)
    {
        // Copied into a set, so duplicate event types collapse to one entry.
        NeededEvents = new HashSet<PaintGridEventType>(neededEvents);
        IsNeedReverseNotify = isNeedReverseNotify;
    }

    /// <summary>
    /// No-op by default, for functions that add no visuals.
    /// </summary>
    public virtual void RemoveComponent()
    {
    }
}

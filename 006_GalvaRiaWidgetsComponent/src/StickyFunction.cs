/*
 * Opens the note window for a selected security when the grid raises a `SetStickyWindow` event.
 * The note window uses the first selected entry that is neither null nor bad and the widget's
 * top-level window, through the located note window service.
 */
using Avalonia.Controls;
using Avalonia.Controls.Mixins;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Component
{
    /// <summary>
    /// 便签功能组件，为当前选中的合约打开便签窗口
    /// </summary>
    internal sealed class StickyFunction : PaintGridFunctionBase
    {
        public override PaintGridComponentType ComponentType => PaintGridComponentType.Sticky;

        public StickyFunction() : base(new PaintGridEventType[]
        {
             PaintGridEventType.SetStickyWindow,
        }, false)
        { }

        public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
        {
            switch (type)
            {
                case PaintGridEventType.SetStickyWindow:
                    {
                        if (DataProvider?.SelectedSecurities == null)
                            break;

                        // `Find` returns null when every selected entry is null or bad, and the
                        // check below then exits without opening anything.
                        var security = DataProvider.SelectedSecurities.Find(item => !GalvaRia.Model.Security.IsNullOrBad(item));

                        if (security == null || GalvaRia.Model.Security.IsNullOrBad(security))
                            return;

                        // The top level is null when it is not a `Window`, and that null is passed
                        // on to the service as is.
                        var statusBar = TopLevel.GetTopLevel(SecurityGridWidget) as Window;

                        // If no note window service is registered, nothing is shown.
                        var service = ServiceLocator.GetService<ISecurityNoteWindowService>();
                        service?.Show(statusBar, security);
                        break;
                    }
                default:
                    break;
            }
        }

    }
}

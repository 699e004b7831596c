/*
 * Listens for quote-mark and note changes from the located services and asks the host grid to
 * redraw the extra icons in the name column. A change to one security redraws only that security,
 * and only if it is currently displayed. A full mark reload redraws every displayed security. Grid
 * reads and host notifications are posted to the Avalonia UI thread, and Dispose detaches the
 * handlers that the constructor attached.
 */
using System;
using System.Collections.Generic;
using Avalonia.Threading;
using GalvaRia.Interface.Notes;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Widgets.Component
{
    /// <summary>
    /// 名称列附加图标组件，订阅标记/备注变更事件触发重绘。
    /// </summary>
    internal sealed class CellNameExtraIconFunction : PaintGridFunctionBase, IDisposable
    {
        /// <summary>
        /// Field initializers run before this body, so both services are already resolved when
        /// these null checks run. A missing service simply gets no handlers.
        /// </summary>
        public CellNameExtraIconFunction() : base(Array.Empty<PaintGridEventType>(), true)
        {
            if (_markService != null)
            {
                _markService.QuoteMarkChanged += OnQuoteMarkChanged;
                _markService.QuoteMarksReloaded += OnQuoteMarksReloaded;
            }
            if (_noteService != null)
            {
                _noteService.NoteChanged += OnNoteChanged;
            }
        }

        public override PaintGridComponentType ComponentType => PaintGridComponentType.CellNameExtraIcon;

        private readonly IQuoteMarkService _markService = ServiceLocator.GetService<IQuoteMarkService>();
        private readonly INoteService _noteService = ServiceLocator.GetService<INoteService>();

        /// <summary>
        /// Custom grid events are ignored here; redraws come only from the service events.
        /// </summary>
        public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
        {
        }

        /// <summary>
        /// Uses the same null checks as the constructor, so only handlers that were attached get
        /// removed.
        /// </summary>
        public void Dispose()
        {
            if (_markService != null)
            {
                _markService.QuoteMarkChanged -= OnQuoteMarkChanged;
                _markService.QuoteMarksReloaded -= OnQuoteMarksReloaded;
            }
            if (_noteService != null)
            {
                _noteService.NoteChanged -= OnNoteChanged;
            }
        }

        private void OnQuoteMarkChanged(Security security)
        {
            NotifyRefreshForSecurity(security);
        }

        private void OnQuoteMarksReloaded()
        {
            // If no securities are displayed, the reload has nothing to redraw and returns early.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (SecurityGrid?.DisplayedSecurities == null || SecurityGrid.DisplayedSecurities.Count == 0)
                {
                    return;
                }
                // The displayed list is copied, so later changes to the grid's collection do not
                // change the arguments sent to the host.
                NotifyHost(PaintGridEventType.ReplotCellNameExtraData,
                    new SelectedSecuritiesArgs(new List<Security>(SecurityGrid.DisplayedSecurities), -1, SecuritySelectionSource.RestoreSelection),
                    null);
            });
        }

        private void OnNoteChanged(Security security)
        {
            NotifyRefreshForSecurity(security);
        }

        private void NotifyRefreshForSecurity(Security security)
        {
            // Null or bad securities are dropped before any UI work is queued.
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The check runs on the UI thread when the posted work executes, so a security
                // that is no longer displayed by then is skipped.
                if (SecurityGrid?.DisplayedSecurities == null || !SecurityGrid.DisplayedSecurities.Contains(security))
                {
                    return;
                }

                NotifyHost(PaintGridEventType.ReplotCellNameExtraData,
                    new SelectedSecuritiesArgs(new List<Security> { security }, -1, SecuritySelectionSource.RestoreSelection),
                    null);
            });
        }
    }
}

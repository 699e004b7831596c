/*
 * Shows one note window per security. If a window for that security is already open, it is
 * restored and brought forward instead of a second one being opened. Windows are created only on
 * the UI thread, and each one removes itself from the map when it closes.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Interface.Notes;
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Chart.Controls;

/// <summary>
/// 行情品种便签窗口服务。
/// </summary>
/// <remarks>
/// 负责维护品种与便签窗口的单实例映射，同一证券只保留一个便签窗口。
/// </remarks>
public sealed class SecurityNoteWindowService : ISecurityNoteWindowService
{
    /// <summary>
    /// Keys are security.ToString() compared case-insensitively, so two strings differing only in
    /// case share one window.
    /// </summary>
    private readonly Dictionary<string, NoteWindow> _windowMap = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 显示指定证券的便签窗口。
    /// </summary>
    /// <param name="owner">图表视图宿主窗口。</param>
    /// <param name="security">便签所属证券。</param>
    public void Show(Window? owner, Security? security)
    {
        // A null or bad security opens nothing.
        if (Security.IsNullOrBad(security))
        {
            return;
        }

        // Off the UI thread, the work is posted and runs later, so Show can return before the
        // window appears.
        if (Dispatcher.UIThread.CheckAccess())
        {
            ShowCore(owner, security);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ShowCore(owner, security));
        }
    }

    private void ShowCore(Window? owner, Security security)
    {
        string securityKey = security.ToString();
        if (_windowMap.TryGetValue(securityKey, out NoteWindow? existingWindow))
        {
            // Restoring to Normal brings back a minimized window before it is activated.
            existingWindow.WindowState = WindowState.Normal;
            existingWindow.Activate();
            return;
        }

        var noteWindow = new NoteWindow(security);
        // Removing the entry on close lets the next Show for this security create a new window.
        noteWindow.Closed += (_, _) => _windowMap.Remove(securityKey);
        _windowMap[securityKey] = noteWindow;

        // With no owner, the window is shown unowned.
        if (owner is not null)
        {
            noteWindow.Show(owner);
            return;
        }

        noteWindow.Show();
    }
}

/*
 * Shows the close-today panel in a fixed 320×264 dialog. Restore-defaults calls the panel's
 * RestoreDefaults, and saving runs panel.Save before handing the same settings object to the
 * optional onSave callback.
 */
using System;
using Avalonia.Controls;
using GalvaRia.Business.TradeSettings;

namespace GalvaRia.CompositeControl.Settings.Trade;

/// <summary>
/// 优先平今品种设置弹窗。
/// </summary>
internal sealed class CloseTodaySettingsWindow : TradeSettingsDialogWindow
{
    private const double DialogWidth = 320;
    private const double DialogHeight = 264;

    public CloseTodaySettingsWindow(CloseTodayPrioritySettings settings)
        : this(settings, null)
    {
    }

    public CloseTodaySettingsWindow(
        CloseTodayPrioritySettings settings,
        Action<CloseTodayPrioritySettings>? onSave)
        : this(new CloseTodaySettingsPanel(settings), settings, onSave)
    {
    }

    /// <summary>
    /// One panel instance is both placed in the dialog and captured by both actions.
    /// </summary>
    private CloseTodaySettingsWindow(
        CloseTodaySettingsPanel panel,
        CloseTodayPrioritySettings settings,
        Action<CloseTodayPrioritySettings>? onSave) : base("优先平今品种设置", panel, DialogWidth, DialogHeight, panel.RestoreDefaults,
            () =>
            {
                panel.Save();
                // The callback receives the settings object after Save has changed it in place.
                onSave?.Invoke(settings);
            })
    {
    }
}

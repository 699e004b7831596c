using System;
using GalvaRia.Business.TradeSettings;

namespace GalvaRia.CompositeControl.Settings.Trade;

/// <summary>
/// 默认下单手数设置弹窗（按品种）。Opened from the trade settings page and from 025's dialog
/// preview; the caller passes a copy and receives it back through onSave after 保存.
/// </summary>
public sealed class VarietyQtySettingsWindow : TradeSettingsDialogWindow
{
    private const double DialogWidth = 520;
    private const double DialogHeight = 480;

    public VarietyQtySettingsWindow(TradeDefaultQuantitySettings settings)
        : this(settings, null)
    {
    }

    public VarietyQtySettingsWindow(
        TradeDefaultQuantitySettings settings,
        Action<TradeDefaultQuantitySettings>? onSave)
        : this(new VarietyQtySettingsPanel(settings), settings, onSave)
    {
    }

    /// <summary>
    /// Chained so one panel instance is both the dialog content and the target of the reset and
    /// save callbacks.
    /// </summary>
    private VarietyQtySettingsWindow(
        VarietyQtySettingsPanel panel,
        TradeDefaultQuantitySettings settings,
        Action<TradeDefaultQuantitySettings>? onSave)
        : base("默认下单手数设置", panel, DialogWidth, DialogHeight, panel.RestoreDefaults,
            () =>
            {
                panel.Save();
                onSave?.Invoke(settings);
            })
    {
    }
}

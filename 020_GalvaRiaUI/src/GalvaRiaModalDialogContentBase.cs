/*
 * A base Avalonia user control for modal dialog content: by default it allows confirming, hides
 * restore-defaults, closes on a successful confirm, and raises DialogStateChanged whenever a
 * subclass calls NotifyDialogStateChanged.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public abstract class GalvaRiaModalDialogContentBase : UserControl, CalreVioModalDialogContent
{
    public virtual bool CanConfirm => true;

    public virtual bool CanRestoreDefaults => false;

    public virtual bool CloseOnConfirmSuccess => true;

    public virtual Task<bool> ConfirmAsync()
    {
        return Task.FromResult(true);
    }

    public virtual void RestoreDefaults()
    {
    }

    public virtual void OnDialogOpened()
    {
    }

    public event Action? DialogStateChanged;

    protected void NotifyDialogStateChanged()
    {
        DialogStateChanged?.Invoke();
    }
}

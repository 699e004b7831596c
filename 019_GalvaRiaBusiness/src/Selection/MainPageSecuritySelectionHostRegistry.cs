/*
 * Holds one current main-page selection host that readers fetch through CurrentHost. Attaching
 * replaces any earlier host, and the volatile field lets readers on other threads see the latest
 * assignment.
 */
using GalvaRia.Interface.Selection;

namespace GalvaRia.Business.Selection;

public sealed class MainPageSecuritySelectionHostRegistry : IMainPageSecuritySelectionHostProvider
{
    private volatile IMainPageSecuritySelectionHost? _currentHost;

    public IMainPageSecuritySelectionHost? CurrentHost
    {
        get => this._currentHost;
        private set => this._currentHost = value;
    }

    public void Attach(IMainPageSecuritySelectionHost host)
    {
        this.CurrentHost = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>
    /// Clears the slot only if this exact host is still attached, so a late detach cannot remove a
    /// newer host. A null argument is ignored.
    /// </summary>
    public void Detach(IMainPageSecuritySelectionHost? host)
    {
        if (host == null)
        {
            return;
        }

        if (ReferenceEquals(this.CurrentHost, host))
        {
            this.CurrentHost = null;
        }
    }
}

/*
 * Keeps the one main-page selection host most recently attached, so it can be read through the
 * provider interface by code with no visual path to that host.
 */
using GalvaRia.Interface.Selection;

namespace GalvaRia.Business.Selection
{
    public sealed class MainPageSecuritySelectionHostRegistry : IMainPageSecuritySelectionHostProvider
    {
        private volatile IMainPageSecuritySelectionHost _currentHost;

        public IMainPageSecuritySelectionHost CurrentHost
        {
            get { return _currentHost; }
            private set { _currentHost = value; }
        }

        public void Attach(IMainPageSecuritySelectionHost host)
        {
            CurrentHost = host ?? throw new System.ArgumentNullException(nameof(host));
        }

        public void Detach(IMainPageSecuritySelectionHost host)
        {
            if (host == null)
                return;

            // Clears only when the given host is still the current one, so detaching an older host
            // after a newer one was attached leaves the newer one in place.
            if (ReferenceEquals(CurrentHost, host))
                CurrentHost = null;
        }
    }
}

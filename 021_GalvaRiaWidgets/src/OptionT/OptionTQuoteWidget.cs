/*
 * Wraps an OptionTQuoteView and connects it to the host. The restored JSON config sets the view's
 * auto-select and double-click behavior, and also supplies the selection role. A received security
 * is passed to the view and kept, because the option kinds load asynchronously on the first
 * successful data feed start and the security is then applied again. Selections made in the view
 * go to local subscribers first, and then to the workspace dispatcher when broadcasting is
 * allowed.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using System;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.OptionT
{
    /// <summary>
    /// Hosts the option T-quote view: gives it the option kinds, applies the host's
    /// <see cref="OptionTQuoteWidgetConfig"/>, loads the kind of a received security and forwards
    /// user selections to the workspace.
    /// </summary>
    internal sealed class OptionTQuoteWidget : Widget, ISecuritySettable, ISecuritySelectionObservable,
        IInitialSecuritySelectionObservable, IWidgetPersistentConfigurable
    {
        private readonly OptionTQuoteView _optionTQuoteView = new OptionTQuoteView();
        private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();
        /// <summary>
        /// Stays the default until RestoreWidgetConfigJson replaces it; SecuritySelectionRole reads
        /// it each time it is asked.
        /// </summary>
        private OptionTQuoteWidgetConfig _config = new OptionTQuoteWidgetConfig();
        private Security _security = Security.BadSecurity;
        /// <summary>
        /// Set only after a non-empty kind list has been applied to the view.
        /// </summary>
        private bool _hasOptionKinds;
        private EventHandler<SecuritySelectionChangedEventArgs>? _securitySelectionChanged;

        public OptionTQuoteWidget()
        {
            _optionTQuoteView.SecuritySelectionChanged += OnViewSecuritySelectionChanged;
            Content = _optionTQuoteView;
        }

        public override SecuritySelectionRole SecuritySelectionRole => _config.SelectionRole;

        public Security SelectedSecurity => _optionTQuoteView.SelectedSecurity;

        /// <summary>
        /// A received security selects its option kind; before the kinds are known it is kept and
        /// applied once they arrive.
        /// </summary>
        public Security security
        {
            get => _security;
            set
            {
                // There is no equality check, so setting the same security again still calls the
                // view.
                _security = value;
                _optionTQuoteView.SelectOptionKindBySecurity(value);
            }
        }

        public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged
        {
            add => _securitySelectionChanged += value;
            remove => _securitySelectionChanged -= value;
        }

        public event Action<Security> InitialSecuritySelectionReady
        {
            // Subscribers attach straight to the view's event, so the view decides when it fires.
            add => _optionTQuoteView.InitialSecuritySelectionReady += value;
            remove => _optionTQuoteView.InitialSecuritySelectionReady -= value;
        }

        /// <summary>
        /// The config only comes from the host, so the widget never reports a change.
        /// </summary>
        public event EventHandler? WidgetConfigChanged
        {
            add { }
            remove { }
        }

        public string? CaptureWidgetConfigJson()
        {
            return JsonHelper.SerializeObjectByModel(_config);
        }

        public void RestoreWidgetConfigJson(string? json)
        {
            // A null json becomes an empty string before deserialization, and a null result falls
            // back to the default config. Only these two settings are pushed to the view; the
            // selection role is read later through the property.
            _config = JsonHelper.DeserializeObjectByString<OptionTQuoteWidgetConfig>(json ?? string.Empty)
                ?? new OptionTQuoteWidgetConfig();
            _optionTQuoteView.AutoSelectOnLoad = _config.AutoSelectOnLoad;
            _optionTQuoteView.RowDoubleClickBehavior = _config.RowDoubleClickBehavior;
        }

        public override void StartDataFeed()
        {
            // Fire-and-forget, because LoadOptionKindsAsync catches and logs its own exceptions.
            if (!_hasOptionKinds)
            {
                _ = LoadOptionKindsAsync();
            }
        }

        public override void StopDataFeed()
        {
        }

        protected override bool ShouldHandleGlobalMarketInitial(string market)
        {
            return IsUIStatusReady() && _optionTQuoteView.ShouldHandleMarketInitial(market);
        }

        public override void MarketInitial(string market)
        {
            try
            {
                // Exceptions are logged so a failed market initialization does not reach the
                // caller.
                _optionTQuoteView.MarketInitial(market);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[OptionTQuoteWidget] MarketInitial failed: market={market}, ex={ex}");
            }
        }

        public override void Dispose()
        {
            // Detaches the handler so the view no longer calls back into a disposed widget.
            _optionTQuoteView.SecuritySelectionChanged -= OnViewSecuritySelectionChanged;
            base.Dispose();
        }

        /// <summary>
        /// An empty kind list (no answer yet) is not kept, so the next start asks again. With a
        /// received security its kind loads instead of the default one.
        /// </summary>
        private async Task LoadOptionKindsAsync()
        {
            try
            {
                var kinds = await OptionKindClass.Getinstance().GetOptionKindList();
                // Checked again after the await, so if two starts overlap, only the first
                // non-empty answer is applied.
                if (_hasOptionKinds || kinds is not { Count: > 0 })
                {
                    return;
                }

                _hasOptionKinds = true;
                // The view loads its default kind only when no valid security has been received.
                _optionTQuoteView.SetOptionKinds(kinds, autoLoadDefault: Security.IsNullOrBad(_security));
                if (Security.IsGood(_security))
                {
                    _optionTQuoteView.SelectOptionKindBySecurity(_security);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTQuoteWidget] LoadOptionKindsAsync failed: {ex}");
            }
        }

        private void OnViewSecuritySelectionChanged(object? sender, SecuritySelectionChangedEventArgs e)
        {
            try
            {
                // Bad selections are neither reported locally nor broadcast.
                if (Security.IsNullOrBad(e.Security))
                {
                    return;
                }

                // Local subscribers are always notified, even when the workspace broadcast below
                // is skipped.
                _securitySelectionChanged?.Invoke(this, e);

                // The selection role decides whether a user's choice goes to the workspace
                // dispatcher.
                if (!ShouldBroadcastSecuritySelection(SecuritySelectionSource.UserInteraction))
                {
                    return;
                }

                _securitySelectionDispatcher.Dispatch(
                    this,
                    e.Security,
                    SecuritySelectionScopeKind.Auto,
                    SecuritySelectionSource.UserInteraction);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[OptionTQuoteWidget] OnViewSecuritySelectionChanged failed: {ex}");
            }
        }
    }
}

/*
 * Hosts TemporaryOptionQuoteView as a layout widget and connects it to the application's selection
 * system. Starting the data feed asks the view to load, which respects the view's cache.
 * Market-initial events are accepted only once the UI is ready, and failures are logged. Valid
 * securities chosen in the view are re-raised by this widget and, when the base widget allows,
 * broadcast through the shared dispatcher.
 */
using Avalonia.Controls;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using System;

namespace GalvaRia.Widgets.OptionT
{
    internal sealed class TemporaryOptionQuoteWidget : Widget, ISecuritySelectionObservable
    {
        private readonly TemporaryOptionQuoteView _temporaryOptionQuoteView = new TemporaryOptionQuoteView();
        /// <summary>
        /// Resolved from the service locator when the widget is constructed, not on each dispatch.
        /// </summary>
        private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();
        private EventHandler<SecuritySelectionChangedEventArgs>? _securitySelectionChanged;

        public TemporaryOptionQuoteWidget()
        {
            _temporaryOptionQuoteView.SecuritySelectionChanged += OnViewSecuritySelectionChanged;
            Content = _temporaryOptionQuoteView;
        }

        public override SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.Receiver;

        public Security? SelectedSecurity => _temporaryOptionQuoteView.SelectedSecurity;

        public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged
        {
            add => _securitySelectionChanged += value;
            remove => _securitySelectionChanged -= value;
        }

        public override void StartDataFeed()
        {
            _temporaryOptionQuoteView.EnsureLoaded();
        }

        public override void StopDataFeed()
        {
        }

        protected override bool ShouldHandleGlobalMarketInitial(string market)
        {
            // The widget's UI must be ready before the view's own market check is consulted.
            return IsUIStatusReady() && _temporaryOptionQuoteView.ShouldHandleMarketInitial(market);
        }

        public override void MarketInitial(string market)
        {
            try
            {
                _temporaryOptionQuoteView.MarketInitial(market);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[TemporaryOptionQuoteWidget] MarketInitial failed: market={market}, ex={ex}");
            }
        }

        public override void Dispose()
        {
            // The view subscription is removed before base disposal, so later view selections no
            // longer reach this widget.
            _temporaryOptionQuoteView.SecuritySelectionChanged -= OnViewSecuritySelectionChanged;
            base.Dispose();
        }

        private void OnViewSecuritySelectionChanged(object? sender, SecuritySelectionChangedEventArgs e)
        {
            try
            {
                // Null or bad securities are dropped before either the local event or the
                // broadcast.
                if (Security.IsNullOrBad(e.Security))
                {
                    return;
                }

                // Local subscribers are notified even when the broadcast check below refuses.
                _securitySelectionChanged?.Invoke(this, e);

                if (!ShouldBroadcastSecuritySelection(SecuritySelectionSource.UserInteraction))
                {
                    return;
                }

                // Sent with automatic scope and marked as a user interaction, matching the source
                // passed to the broadcast check.
                _securitySelectionDispatcher.Dispatch(
                    this,
                    e.Security,
                    SecuritySelectionScopeKind.Auto,
                    SecuritySelectionSource.UserInteraction);
            }
            catch (Exception ex)
            {
                // Exceptions are logged here rather than propagating back into the view's event
                // raise.
                LogHelper.Quote.LogError(
                    $"[TemporaryOptionQuoteWidget] OnViewSecuritySelectionChanged failed: {ex}");
            }
        }
    }
}

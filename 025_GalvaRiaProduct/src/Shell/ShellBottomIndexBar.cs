/*
 * A 32-pixel bar pinned to the bottom of the shell that hosts two widgets created through
 * ModuleHost: a footer status widget and an indices widget configured from
 * ShellBottomIndexCatalog. Attaching to the visual tree subscribes to market and reconnect
 * notifications and requests initialization. Requests that arrive while one is running are merged
 * into a single rerun, and a failed attempt logs the error and starts a 10-second retry timer.
 * BottomBarLayout places the indices on the left and the status on the right, dropping detail step
 * by step when space runs short. A right-click or context request opens a settings menu, and
 * Dispose cancels any pending config fetch and releases both widgets.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell
{
    /// <summary>
    /// Detaching only unsubscribes and stops retries; the widgets are stopped and disposed only by
    /// Dispose.
    /// </summary>
    internal sealed class ShellBottomIndexBar : FxBorder, IDisposable
    {
        private readonly BottomBarLayout _layout;
        /// <summary>
        /// Cancelled in Dispose, so an awaited config fetch ends with OperationCanceledException,
        /// which InitializeAsync swallows once _disposed is set.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        private readonly FxPopup _settingsMenu;
        private readonly DispatcherTimer _initializationRetry;
        /// <summary>
        /// Non-null only after a fully successful initialization, and from then on
        /// RequestInitialization does nothing.
        /// </summary>
        private Widget? _indices;
        private Widget? _status;
        private readonly IQuoteMarketInitialNotificationService? _marketInitial;
        private readonly IQuoteReconnectNotificationService? _quoteRecovery;
        private bool _attached;
        /// <summary>
        /// Set when a request arrives during a running attempt, so the finally block of
        /// InitializeAsync reruns once.
        /// </summary>
        private bool _retryRequested;
        private bool _initializing;
        private bool _disposed;

        public ShellBottomIndexBar()
        {
            _layout = new();
            _initializationRetry = new() { Interval = TimeSpan.FromSeconds(10) };
            // Either service may be missing; without them, initialization is triggered only by
            // attaching and by the retry timer.
            _marketInitial = ServiceLocator.TryGetService<IQuoteMarketInitialNotificationService>();
            _quoteRecovery = ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
            Name = "ShellBottomIndexBar";
            Height = 32;
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
            ClipToBounds = true;
            this.SetBackgroundKey("Brush.SurfacePrimary");
            Child = _layout;
            var settings = new FxContextMenuItem(FxContextMenuVariant.Default)
            {
                Text = "指数显示设置",
                Height = 36,
                MinHeight = 36
            };
            var menu = new FxContextMenuSurface(FxContextMenuVariant.Default) { Width = 168, MinWidth = 168, Focusable = true };
            menu.ItemsPanel.Children.Add(settings);
            _settingsMenu = new FxPopup {
                Child = menu,
                PlacementTarget = this,
                Placement = Avalonia.Controls.PlacementMode.Pointer,
                IsLightDismissEnabled = true,
                ShouldUseOverlayLayer = false
            };
            // Tunnel routing lets the menu see Escape before the focused item does.
            menu.AddHandler(KeyDownEvent, (_, e) => {
                if (e.Key != Avalonia.Input.Key.Escape) return;
                _settingsMenu.IsOpen = false;
                e.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // Moving focus onto the item makes key presses route through the menu, which the
            // Escape handler relies on.
            _settingsMenu.Opened += (_, _) => settings.Focus();
            settings.Clicked += (_, _) => {
                _settingsMenu.IsOpen = false;
                // Does nothing while the indices widget has not been created yet.
                ExecuteWidgetCommand(_indices, "BottomIndex.OpenSettingsCommand");
            };
            _initializationRetry.Tick += OnInitializationRetry;
            // Tunnel handlers let the bar see right-clicks and context requests before its child
            // widgets do.
            AddHandler(PointerReleasedEvent, OnBarPointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            AddHandler(ContextRequestedEvent, OnContextRequested, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Guards against subscribing twice; _attached is cleared again on detach, so a later
            // reattach subscribes afresh.
            if (_disposed || _attached) return;
            _attached = true;
            if (_marketInitial is not null)
                _marketInitial.MarketInitial += OnMarketInitial;
            if (_quoteRecovery is not null)
            {
                _quoteRecovery.Onlined += OnQuoteRecovered;
                _quoteRecovery.ResumeRecovered += OnQuoteRecovered;
            }
            RequestInitialization();
        }

        private void OnMarketInitial(string market)
        {
            // Only these two market codes trigger a new attempt; other markets are ignored.
            if (market == "SH" || market == "SZ") OnQuoteRecovered();
        }

        /// <summary>
        /// Notifications may arrive on other threads; posting keeps every flag and widget change on
        /// the UI thread.
        /// </summary>
        private void OnQuoteRecovered() => Dispatcher.UIThread.Post(RequestInitialization);

        private void RequestInitialization()
        {
            if (_disposed || !_attached || _indices is not null) return;
            if (_initializing) { _retryRequested = true; return; }
            // Stops a pending timer so that it does not start a second attempt after this one.
            _initializationRetry.Stop();
            _initializing = true;
            _retryRequested = false;
            // The task is discarded because InitializeAsync catches its own failures.
            _ = InitializeAsync();
        }

        private void OnInitializationRetry(object? sender, EventArgs e)
        {
            _initializationRetry.Stop();
            RequestInitialization();
        }

        private void EnsureStatusWidget()
        {
            // The status widget outlives failed index attempts, since failures clear only the
            // indices, so later retries reuse it.
            if (_status is not null) return;
            var status = ModuleHost.CreateWidget(WidgetKeys.FooterStatus);
            try
            {
                status.Name = "ShellBottomStatus";
                PrepareWidget(status);
                _layout.SetStatus(status);
                _status = status;
            }
            catch
            {
                // Clears the layout, disposes the new status widget and rethrows, so
                // InitializeAsync logs the error and schedules a retry.
                _layout.ClearWidgets();
                status.StopDataFeed();
                status.Dispose();
                throw;
            }
        }

        private async Task InitializeAsync()
        {
            try
            {
                EnsureStatusWidget();
                var configJson = await ShellBottomIndexCatalog.CreateConfigAsync(_lifetime.Token);
                // Dispose may have run during the await; in that case no indices widget is
                // created.
                if (_disposed) return;
                _indices = ModuleHost.CreateWidget(WidgetKeys.BottomIndex, configJson);
                _indices.Name = "ShellBottomIndices";
                PrepareWidget(_indices);
                _layout.SetIndices(_indices);
            }
            catch (OperationCanceledException) when (_disposed) { }
            catch (Exception ex)
            {
                // The indices widget may have been created before the failure; it is removed and
                // disposed so the next attempt starts from null.
                _layout.ClearIndices();
                _indices?.StopDataFeed();
                _indices?.Dispose();
                _indices = null;
                LogHelper.Quote.LogError($"[ShellBottomIndexBar] 初始化全局底栏失败，将在行情恢复或稍后重试: {ex}");
                // The timer starts only while the bar is attached; after a detach, the next attach
                // requests initialization again.
                if (!_disposed && _attached) _initializationRetry.Start();
            }
            finally
            {
                _initializing = false;
                // The rerun exits at once if this attempt already created the indices.
                if (_retryRequested) RequestInitialization();
            }
        }

        private static void PrepareWidget(Widget widget)
        {
            widget.SetBackgroundKey("Brush.Transparent");
            // One pixel less than the bar's 32-pixel height.
            widget.Height = 31;
            widget.MinHeight = 0;
        }

        private sealed class BottomBarLayout : Panel
        {
            private Widget? _indices;
            private Widget? _status;
            private double _statusWidth;

            public void SetStatus(Widget status)
            {
                _status = status;
                SetFlag(status, "FooterStatus.ShowDate", true);
                Children.Add(status);
            }

            public void SetIndices(Widget indices)
            {
                _indices = indices;
                SetFlag(indices, "BottomIndex.CompactFields", false);
                SetFlag(indices, "BottomIndex.HideOverflow", false);
                Children.Add(indices);
            }

            public void ClearIndices()
            {
                if (_indices is not null) Children.Remove(_indices);
                _indices = null;
            }

            public void ClearWidgets()
            {
                ClearIndices();
                if (_status is not null)
                    Children.Remove(_status);
                _status = null;
            }

            /// <summary>
            /// Writes and invalidates only on a real change, because MeasureOverride sets these
            /// flags on every pass.
            /// </summary>
            private static void SetFlag(Widget widget, string key, bool value)
            {
                if (widget.Resources.TryGetValue(key, out var existing) && existing is bool current)
                {
                    if (current == value) return;
                }
                widget.Resources[key] = value;
                widget.InvalidateMeasure();
            }

            protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
            {
                // Infinite width yields each widget's natural, unconstrained width.
                var natural = new Avalonia.Size(double.PositiveInfinity, 31);
                double MeasureNatural()
                {
                    _indices!.Measure(natural);
                    _status!.Measure(natural);
                    return _indices.DesiredSize.Width + _status.DesiredSize.Width;
                }
                // Reset so that ArrangeOverride gives the status no width when there is none.
                _statusWidth = 0;
                if (_status is null) return new(0, 31);
                if (_indices is null) {
                    _status.Measure(natural);
                    _statusWidth = _status.DesiredSize.Width;
                    return new(Math.Min(_statusWidth, availableSize.Width), 31);
                }
                // Restoring full detail on each pass lets the bar grow back when more space
                // becomes available.
                SetFlag(_indices, "BottomIndex.HideOverflow", false);
                SetFlag(_indices, "BottomIndex.CompactFields", false);
                SetFlag(_status, "FooterStatus.ShowDate", true);
                double metric = MeasureNatural();
                // Detail is reduced one step at a time. For example, with 800 available and a
                // natural width of 900, the fields are compacted first; at 850 the date is hidden;
                // at 820 the overflow is hidden and the indices are measured against 800 minus the
                // status width.
                if (metric > availableSize.Width) { SetFlag(_indices, "BottomIndex.CompactFields", true); metric = MeasureNatural(); }
                if (metric > availableSize.Width) { SetFlag(_status, "FooterStatus.ShowDate", false); metric = MeasureNatural(); }
                // Taken after the date decision, so it matches the status's final width.
                _statusWidth = _status.DesiredSize.Width;
                if (metric > availableSize.Width) { SetFlag(_indices, "BottomIndex.HideOverflow", true); _indices.Measure(new(Math.Max(0, availableSize.Width - _statusWidth), 31)); }
                // The reported width never exceeds the available width; here it would be 800.
                return new(Math.Min(metric, availableSize.Width), 31);
            }

            protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
            {
                // For example, with a final width of 800 and a status width of 180, the indices
                // fill 0–620 and the status starts at 620.
                var indicesWidth = Math.Max(0, finalSize.Width - _statusWidth);
                _indices?.Arrange(new(0, 0, indicesWidth, finalSize.Height));
                _status?.Arrange(new(indicesWidth, 0, _statusWidth, finalSize.Height));
                return finalSize;
            }
        }

        private void OnBarPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            // Only right-button releases open the menu; right-clicks on buttons inside the status
            // widget keep their own behaviour.
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Right || IsStatusActionSource(e.Source))
                return;

            ShowSettingsMenu();
            e.Handled = true;
        }

        private void OnContextRequested(object? sender, Avalonia.Input.ContextRequestedEventArgs e)
        {
            if (IsStatusActionSource(e.Source)) return;
            ShowSettingsMenu();
            e.Handled = true;
        }

        private bool IsStatusActionSource(object? source)
        {
            // Walks up from the source and stops at the status widget itself or the root; it
            // returns true only when a Button inside the status lies on that path.
            for (var visual = source as Avalonia.Visual; visual is not null && !ReferenceEquals(visual, _status); visual = visual.GetVisualParent())
                if (visual is Button && _status?.IsVisualAncestorOf(visual) == true) return true;
            return false;
        }

        private void ShowSettingsMenu()
        {
            if (_disposed) return;
            // Closes the widgets' own popups first, so only the settings menu is shown.
            ExecuteWidgetCommand(_indices, "BottomIndex.ClosePopupCommand");
            ExecuteWidgetCommand(_status, "FooterStatus.ClosePopupCommand");
            // Closing before opening makes a menu that is already open reopen at the current
            // pointer position.
            _settingsMenu.IsOpen = false;
            _settingsMenu.IsOpen = true;
        }

        private static void ExecuteWidgetCommand(Widget? widget, string key)
        {
            // Silently does nothing if the widget is null, the resource is missing or not an
            // ICommand, or CanExecute returns false.
            if (widget?.Resources.TryGetValue(key, out var value) == true
                && value is System.Windows.Input.ICommand command
                && command.CanExecute(null))
                command.Execute(null);
        }

        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            // Detaching keeps the widgets alive, so a reattach shows them without initializing
            // again.
            DetachRecoveryNotifications();
            _settingsMenu.IsOpen = false;
            base.OnDetachedFromVisualTree(e);
        }

        private void DetachRecoveryNotifications()
        {
            // Returns early if already detached, so it is harmless when reached from both detach
            // and Dispose.
            if (!_attached) return;
            _attached = false;
            _initializationRetry.Stop();
            // Drops any pending rerun, so an attempt finishing after detach does not start another
            // one.
            _retryRequested = false;
            if (_marketInitial is not null)
                _marketInitial.MarketInitial -= OnMarketInitial;
            if (_quoteRecovery is not null)
            {
                _quoteRecovery.Onlined -= OnQuoteRecovered;
                _quoteRecovery.ResumeRecovered -= OnQuoteRecovered;
            }
        }

        private void ReleaseWidgets()
        {
            _layout.ClearWidgets();
            _indices?.StopDataFeed();
            _indices?.Dispose();
            _indices = null;
            _status?.StopDataFeed();
            _status?.Dispose();
            _status = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set first, so that an InitializeAsync resuming after the await sees it and stops.
            _disposed = true;
            DetachRecoveryNotifications();
            // Cancelled before being disposed, so a pending fetch is cancelled rather than left
            // running.
            _lifetime.Cancel();
            _lifetime.Dispose();
            _settingsMenu.IsOpen = false;
            RemoveHandler(ContextRequestedEvent, OnContextRequested);
            RemoveHandler(PointerReleasedEvent, OnBarPointerReleased);
            _initializationRetry.Tick -= OnInitializationRetry;
            // Stops each widget's data feed before disposing it.
            ReleaseWidgets();
        }
    }
}

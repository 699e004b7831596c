/*
 * Base UserControl for layout widgets that starts and stops a subclass-defined data feed from UI
 * state and takes part in security selection. Loaded, size changes, visibility changes, attach and
 * quote-recovery notifications all go through RestartDataFeed, which stops and then starts the
 * feed only when the control is visible, loaded and has a positive size. An interactive resize
 * holds back restarts until EndInteractiveResize. Market-initial and quote-reconnect subscriptions
 * are held only while the control is attached to the visual tree, and flags keep repeated attach,
 * detach or Dispose calls from adding or removing a handler twice.
 */
namespace GalvaRia.Business.Layout
{
    using Avalonia;
    using Avalonia.Controls;
    using GalvaRia.Interface.DiyPage;
    using GalvaRia.Interface.Quote;
    using GalvaRia.Interface.Selection;
    using GalvaRia.Model;
    using GalvaRia.ServiceBase.Infrastructure;
    using GalvaRia.UI;
    using global::Avalonia.Controls;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Threading;
    using global::Avalonia.VisualTree;
    using System;

    public abstract class Widget
        : UserControl, IInteractiveResizeAware, ISecuritySelectionReceiver, IDisposable
    {
        /// <summary>
        /// InitializeLinkageParam fills LayoutScopeHashCode on Loaded, before RegisterLinkage runs.
        /// </summary>
        public DiyGroupLinkageParam LinkageParam { get; set; } = new DiyGroupLinkageParam();
        /// <summary>
        /// Raised with true on attach and with false on detach, and on every IsVisible change,
        /// after the feed has been restarted or stopped.
        /// </summary>
        public event Action<bool>? AvaloniaIsVisibleChanged;
        private Size _currentSize;
        /// <summary>
        /// True only once a size with positive width and height has been seen; it is one of the
        /// three conditions in IsUIStatusReady.
        /// </summary>
        private bool _isHasValidSize = false;
        /// <summary>
        /// Either service may be null when it is not registered; the subscription methods then do
        /// nothing.
        /// </summary>
        private readonly IQuoteMarketInitialNotificationService? _quoteMarketInitialNotificationService;
        private readonly IQuoteReconnectNotificationService? _quoteReconnectNotificationService;
        private bool _isMarketInitialSubscribed;
        private bool _isQuoteRecoverySubscribed;
        private bool _isDisposed;
        private bool _isInteractiveResizeActive;
        /// <summary>
        /// Records that a size change during an interactive resize wanted a restart; it is consumed
        /// by EndInteractiveResize.
        /// </summary>
        private bool _hasPendingInteractiveResizeDataFeedRestart;
        /// <summary>
        /// True only while a quote-recovery restart is running, so subclasses can tell that restart
        /// apart through IsRestartingForQuoteRecovery.
        /// </summary>
        private bool _isRestartingForQuoteRecovery;

        public abstract void StartDataFeed();

        public abstract void StopDataFeed();

        protected bool IsRestartingForQuoteRecovery => _isRestartingForQuoteRecovery;

        public virtual SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.Receiver;

        public bool CanSendSecuritySelection =>
            SecuritySelectionRole == SecuritySelectionRole.Sender || SecuritySelectionRole == SecuritySelectionRole.SenderReceiver;

        public bool CanReceiveSecuritySelection =>
            SecuritySelectionRole == SecuritySelectionRole.Receiver || SecuritySelectionRole == SecuritySelectionRole.SenderReceiver;

        public virtual bool CanApplySecuritySelection(SecuritySelectionSource selectionSource)
        {
            // The base ignores selectionSource; it needs a live control, a receiving role and an
            // ISecuritySettable implementation.
            return !_isDisposed && CanReceiveSecuritySelection && this is ISecuritySettable;
        }

        public Widget()
        {
            ThemeMetricAutoBinder.EnableFor(this);
            this.SetBackgroundKey("Brush.SurfaceSecondary");
            this.SetBorderBrushKey("Brush.Border12");
            _quoteMarketInitialNotificationService = ServiceLocator.TryGetService<IQuoteMarketInitialNotificationService>();
            _quoteReconnectNotificationService = ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
            this.SizeChanged += Widget_SizeChanged;
            this.Loaded += Widget_Loaded;
        }

        private void Widget_Loaded(object? sender, RoutedEventArgs e)
        {
            // 复用大小变化后的同一条刷新路径：Loaded 时 IsVisible/IsLoaded/Size 的最终值可能还未一起就绪。
            this.RestartDataFeed();
            InitializeLinkageParam();
            RegisterLinkage();
        }

        /// <summary>
        /// Example: 0x0 to 300x200 is the first valid size and restarts; 300x200 to 300x250
        /// restarts if ShouldRestartDataFeedOnSizeChanged agrees; 300x250 to 0x250 stops the feed
        /// and marks the size invalid.
        /// </summary>
        public virtual void Widget_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            var newSize = e.NewSize;

            // A zero or negative dimension stops the feed and drops any pending resize restart, so
            // a later valid size counts as a first valid size again.
            if (newSize.Width <= 0 || newSize.Height <= 0)
            {
                _isHasValidSize = false;
                _hasPendingInteractiveResizeDataFeedRestart = false;
                StopDataFeed();
            }

            // Read after the reset above, so a size that returns from zero is always treated as
            // first.
            var isFirstValidSize = !_isHasValidSize;
            if (newSize.Width > 0 && newSize.Height > 0)
            {
                if (isFirstValidSize || newSize != _currentSize)
                {
                    var oldSize = _currentSize;
                    _currentSize = newSize;
                    _isHasValidSize = true;

                    var shouldRestartDataFeed = isFirstValidSize || ShouldRestartDataFeedOnSizeChanged(oldSize, newSize);
                    // During an interactive resize _currentSize is still updated but the restart
                    // is only remembered, with |= keeping an earlier request.
                    if (_isInteractiveResizeActive)
                    {
                        _hasPendingInteractiveResizeDataFeedRestart |= shouldRestartDataFeed;
                        return;
                    }

                    if (shouldRestartDataFeed)
                    {
                        this.RestartDataFeed();
                    }
                }
            }
        }

        /// <summary>
        /// Override to skip restarts for size changes that do not affect the feed; the first valid
        /// size restarts regardless.
        /// </summary>
        protected virtual bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
        {
            return true;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsVisibleProperty)
            {
                // 不受父控件限制的Visible状态
                bool visible = e.NewValue is bool v && v;
                this.OnAvaloniaIsVisibleChanged(visible);
            }
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Subscribing before raising visibility lets the restart see the services already
            // hooked up.
            this.UpdateMarketInitialSubscription(subscribe: true);
            this.UpdateQuoteRecoverySubscription(subscribe: true);
            OnAvaloniaIsVisibleChanged(true);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            // On detach the feed stops first, then linkage and service subscriptions are released.
            OnAvaloniaIsVisibleChanged(false);
            UnregisterLinkage();
            this.UpdateQuoteRecoverySubscription(subscribe: false);
            this.UpdateMarketInitialSubscription(subscribe: false);
            base.OnDetachedFromVisualTree(e);
        }

        private void OnAvaloniaIsVisibleChanged(bool isVisible)
        {
            // 外部响应Visible Changed事件
            if (isVisible)
            {
                RestartDataFeed();
            }
            else
            {
                this.StopDataFeed();
            }
            this.AvaloniaIsVisibleChanged?.Invoke(isVisible);
        }

        public bool IsUIStatusReady()
        {
            return this.IsVisible && this.IsLoaded && _isHasValidSize;
        }

        public void RestartDataFeed()
        {
            // Does nothing when not ready; stopping before starting means each start begins from a
            // stopped feed.
            if (this.IsUIStatusReady())
            {
                // Base Layout Control解决消除大小判定毛刺后统一刷新，子类只实现具体数据源启停。
                this.StopDataFeed();
                this.StartDataFeed();
            }
        }

        protected virtual Security ResolveMarketInitialSecurity()
        {
            // Default security for market-initial matching; BadSecurity when the widget cannot
            // hold one, which makes IsMatchedMarketInitial return false.
            return this is ISecuritySettable settable ? settable.security : Security.BadSecurity;
        }

        public virtual bool TryApplySecuritySelection(Security security, SecuritySelectionSource selectionSource)
        {
            // Returns true only when the security was actually assigned.
            if (!CanApplySecuritySelection(selectionSource) || Security.IsNullOrBad(security))
            {
                return false;
            }

            if (this is ISecuritySettable settable)
            {
                settable.security = security;
                return true;
            }

            return false;
        }

        protected virtual bool ShouldBroadcastSecuritySelection(SecuritySelectionSource selectionSource)
        {
            return this.CanSendSecuritySelection && SecuritySelectionSourceHelper.CanBroadcast(selectionSource);
        }

        protected bool IsMatchedMarketInitial(string market)
        {
            // The market must be non-blank and exactly two characters long before it is compared
            // with the widget's security.
            if (string.IsNullOrWhiteSpace(market) || market.Length != 2)
            {
                return false;
            }

            var security = ResolveMarketInitialSecurity();
            if (Security.IsNullOrBad(security))
            {
                return false;
            }

            return security.Market.IsMatchMainMarketName(market);
        }

        protected virtual bool ShouldHandleGlobalMarketInitial(string market)
        {
            // Ignores the notification unless the widget is ready and its security belongs to that
            // market.
            return this.IsUIStatusReady() && IsMatchedMarketInitial(market);
        }

        /// <summary>
        /// Empty hook; subclasses reload their data for the given market here.
        /// </summary>
        public virtual void MarketInitial(string market)
        {
        }

        protected virtual void InitializeLinkageParam()
        {
            LinkageParam.LayoutScopeHashCode = GetLayoutScopeHashCode();
        }

        public virtual void RegisterLinkage()
        {
        }

        public virtual void UnregisterLinkage()
        {
        }

        protected int GetLayoutScopeHashCode()
        {
            // Walks up the visual ancestors to the nearest IDiyPage; returns -1 when there is
            // none, for example before the control is attached.
            var ancestor = this.GetVisualParent();
            while (ancestor != null)
            {
                if (ancestor is IDiyPage page)
                {
                    return page.GetLayoutScopeHashCode();
                }

                ancestor = ancestor.GetVisualParent();
            }

            return -1;
        }

        public virtual void Dispose()
        {
            // Repeated calls return at once; the flag is set first so CanApplySecuritySelection
            // rejects selections during teardown.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            try
            {
                // A failing StopDataFeed is logged so the unsubscribe and unlink steps below still
                // run.
                this.StopDataFeed();
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError($"Widget.Dispose StopDataFeed failed: widget={this.GetType().Name}, exception={ex}");
            }

            this.UpdateQuoteRecoverySubscription(subscribe: false);
            this.UpdateMarketInitialSubscription(subscribe: false);
            this.UnregisterLinkage();
            GC.SuppressFinalize(this);
        }

        public virtual void BeginInteractiveResize()
        {
            _isInteractiveResizeActive = true;
            // Clears leftovers so only size changes within this resize can trigger a restart at
            // its end.
            _hasPendingInteractiveResizeDataFeedRestart = false;
        }

        public virtual void EndInteractiveResize()
        {
            // An End without a matching Begin is ignored.
            if (!_isInteractiveResizeActive)
            {
                return;
            }

            _isInteractiveResizeActive = false;
            if (_hasPendingInteractiveResizeDataFeedRestart)
            {
                _hasPendingInteractiveResizeDataFeedRestart = false;
                // RestartDataFeed still checks readiness, so a resize that ended at zero size does
                // not start the feed.
                RestartDataFeed();
            }
        }

        private void OnGlobalMarketInitial(string market)
        {
            if (ShouldHandleGlobalMarketInitial(market))
            {
                GalvaRia.Logging.LogHelper.Quote.LogInfo($"Widget.OnGlobalMarketInitial: widget={this.GetType().Name}, market={market}");
                MarketInitial(market);
            }
        }

        private void OnQuoteOnlined()
        {
            RestartDataFeedFromQuoteRecovery(nameof(OnQuoteOnlined));
        }

        private void OnQuoteResumeRecovered()
        {
            RestartDataFeedFromQuoteRecovery(nameof(OnQuoteResumeRecovered));
        }

        private void RestartDataFeedFromQuoteRecovery(string source)
        {
            // 这些通知来自 QuoteBase 的监听线程，Widget 子类可能直接创建 AvaloniaObject。
            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    // Readiness is checked again on the UI thread because the state may have
                    // changed since the notification was raised.
                    if (!this.IsUIStatusReady())
                    {
                        return;
                    }

                    GalvaRia.Logging.LogHelper.Quote.LogInfo($"Widget.{source}: widget={this.GetType().Name}, action=RestartDataFeed");

                    // Set around the restart and cleared in finally, so a throwing StartDataFeed
                    // cannot leave it true.
                    _isRestartingForQuoteRecovery = true;
                    try
                    {
                        RestartDataFeed();
                    }
                    finally
                    {
                        _isRestartingForQuoteRecovery = false;
                    }
                }
                catch (Exception ex)
                {
                    GalvaRia.Logging.LogHelper.Quote.LogError($"Widget.{source} failed: widget={this.GetType().Name}, exception={ex}");
                }
            });
        }

        /// <summary>
        /// 市场初始化只由真正展示的 Widget 订阅；Layout/DIY 编辑状态下不参与，避免离屏控件捕获全局初始化通知。
        /// </summary>
        private void UpdateMarketInitialSubscription(bool subscribe)
        {
            if (_quoteMarketInitialNotificationService is null)
            {
                return;
            }

            if (subscribe)
            {
                if (_isMarketInitialSubscribed)
                {
                    return;
                }

                // The flag keeps a second attach from adding the same handler twice.
                _quoteMarketInitialNotificationService.MarketInitial += OnGlobalMarketInitial;
                _isMarketInitialSubscribed = true;
                return;
            }

            if (!_isMarketInitialSubscribed)
            {
                return;
            }

            // Only removes a handler that this instance added.
            _quoteMarketInitialNotificationService.MarketInitial -= OnGlobalMarketInitial;
            _isMarketInitialSubscribed = false;
        }

        /// <summary>
        /// 行情恢复事件必须按“挂载期间”订阅。
        /// </summary>
        private void UpdateQuoteRecoverySubscription(bool subscribe)
        {
            if (_quoteReconnectNotificationService is null)
            {
                return;
            }

            if (subscribe)
            {
                if (_isQuoteRecoverySubscribed)
                {
                    return;
                }

                _quoteReconnectNotificationService.Onlined += OnQuoteOnlined;
                _quoteReconnectNotificationService.ResumeRecovered += OnQuoteResumeRecovered;
                _isQuoteRecoverySubscribed = true;
                return;
            }

            if (!_isQuoteRecoverySubscribed)
            {
                return;
            }

            _quoteReconnectNotificationService.Onlined -= OnQuoteOnlined;
            _quoteReconnectNotificationService.ResumeRecovered -= OnQuoteResumeRecovered;
            _isQuoteRecoverySubscribed = false;
        }
    }
}

/*
 * Shows a horizontal strip of index quote items for a list of securities. The list is either fixed
 * or loaded per user account through BottomIndexConfigStore, and loading and saving run off the UI
 * thread. StartDataFeed subscribes the realtime feed and StopDataFeed cancels it. Each call bumps
 * a lifecycle version, and every async continuation compares against it so it can drop results
 * that arrive after a stop or restart. Pushed rows are posted to the UI thread, merged per
 * security, flushed in one batch and kept in a per-security snapshot. Hovering an item opens a
 * delayed trend popup, right-click opens a settings menu, and items that do not fit are hidden
 * using reserved widths with hysteresis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Quote;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 底部指数带 Widget。
    /// 内部持有 QuoteDataCore，由 StartDataFeed/StopDataFeed 控制行情订阅。
    /// </summary>
    public sealed class BottomIndexWidget : GalvaRia.Business.Layout.Widget
    {
        /// <summary>
        /// Fields requested from the realtime feed. full_code must stay in the list, because
        /// TryResolveSecurity reads it to map each pushed row to its security.
        /// </summary>
        private static readonly List<QuoteField> RealtimeFields =
        [
            QuoteFields.full_code,
            QuoteFields.latest,
            QuoteFields.rise_amount,
            QuoteFields.transaction_amount,
            QuoteFields.rise_percentage,
            QuoteFields.futures_rise_percentage,
            QuoteFields.rise_percentage_byPreClose,
            QuoteFields.rise_percentage_byOpen,
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.open,
            QuoteFields.security_name
        ];

        /// <summary>
        /// Lives as long as the widget: StopDataFeed leaves it alone and only Dispose releases it.
        /// </summary>
        private IDisposable _riseTypeSubscription;
        /// <summary>
        /// Default gap between items; UpdateOverflow uses it when no presentation options are
        /// given.
        /// </summary>
        private const double ItemSpacing = 2.0;
        /// <summary>
        /// Passed to BottomIndexOverflowLayout.Compute together with the previous visibility, so
        /// small width changes do not make items flicker in and out.
        /// </summary>
        private const double OverflowHysteresis = 8.0;
        /// <summary>
        /// Applied on both sides of the host margin, so UpdateOverflow and MeasureOverride count it
        /// twice.
        /// </summary>
        private const double HorizontalPadding = 4.0;
        private readonly IQuoteDataCore _quoteDataCore;
        private readonly ISecuritySelectionDispatcher _selectionDispatcher;
        private readonly StackPanel _itemHost;
        private readonly Border _root;
        private readonly BottomIndexPresenterCollection _presenters;
        private readonly bool _userConfigurable;
        private readonly IReadOnlyList<BottomIndexSpec> _defaults;
        private readonly IReadOnlyList<BottomIndexPresetCategory> _categories;
        private readonly IQuoteConnectionSiteService _connectionSites;
        private readonly BottomIndexTrendFeed _trendFeed;
        private readonly DispatcherTimer _hoverCloseTimer;
        /// <summary>
        /// Specs in use after DisplayCode normalization; ApplyFields ignores any security not in
        /// this list.
        /// </summary>
        private IReadOnlyList<BottomIndexSpec> _specs;
        private bool _isStarted;
        private bool _overflowUpdateScheduled;
        /// <summary>
        /// Forces the next UpdateOverflow to recompute even when the available width has not
        /// changed. It is set whenever item widths, spacing or display mode change.
        /// </summary>
        private bool _overflowLayoutDirty;
        /// <summary>
        /// UpdateOverflow returns before this comparison when the width is NaN, so a stored NaN
        /// never matches and the first pass always computes.
        /// </summary>
        private double _lastComputedAvailableWidth;
        /// <summary>
        /// Visibility from the last overflow pass, one flag per presenter. Null means no pass has
        /// run since the last BuildItems.
        /// </summary>
        private IReadOnlyList<bool> _previousVisible;
        private bool _pushUpdateScheduled;
        /// <summary>
        /// Push rows waiting for the next Background flush, merged per security so each field keeps
        /// only its latest value.
        /// </summary>
        private readonly Dictionary<Security, Dictionary<QuoteField, object>> _pendingPushFieldsBySecurity;
        private FxPopup _contextMenuPopup;
        private CancellationTokenSource _hoverWait;
        private Window _trendOwnerWindow;
        private FxPopup _trendPopup;
        private BottomIndexItemControl _hoverItem;
        /// <summary>
        /// Every field value received per security since BuildItems. It seeds the trend card and
        /// lets a rise-type change re-render without new data.
        /// </summary>
        private readonly Dictionary<Security, Dictionary<QuoteField, object>> _latestFieldsBySecurity;
        private BottomIndexSettingsWindow _settingsWindow;
        /// <summary>
        /// Account whose saved configuration is currently built; StartDataFeed reloads only when
        /// the current account differs.
        /// </summary>
        private string _loadedAccount;
        /// <summary>
        /// Incremented by every start and stop. An async step that captured an older value treats
        /// its result as stale.
        /// </summary>
        private int _lifecycleVersion;
        /// <summary>
        /// Feed version of the newest enqueued push; FlushPendingPushData discards the batch if the
        /// feed has moved past it.
        /// </summary>
        private int _pendingPushVersion;
        private bool _disposed;
        /// <summary>
        /// False until a snapshot or push has been applied after BuildItems. While false,
        /// StartDataFeed resets the items; once true, a restart keeps showing the last values.
        /// </summary>
        private bool _hasAppliedData;
        private readonly BottomIndexPresentationOptions _presentation;
        private readonly BottomIndexRealtimeFeed _realtimeFeed;

        /// <summary>指数紧凑显示（开关）。</summary>
        public bool CompactFields
        {
            get => GetValue(CompactFieldsProperty);
            set => SetValue(CompactFieldsProperty, value);
        }
        public static readonly StyledProperty<bool> CompactFieldsProperty =
            AvaloniaProperty.Register<BottomIndexWidget, bool>(nameof(CompactFields), false);

        /// <summary>指数超出可用空间后隐藏超出项（开关）。</summary>
        public bool HideOverflow
        {
            get => GetValue(HideOverflowProperty);
            set => SetValue(HideOverflowProperty, value);
        }
        public static readonly StyledProperty<bool> HideOverflowProperty =
            AvaloniaProperty.Register<BottomIndexWidget, bool>(nameof(HideOverflow), true);

        public BottomIndexWidget()
            : this(null)
        {
        }

        internal BottomIndexWidget(IReadOnlyList<BottomIndexSpec> fixedIndices)
            : this(fixedIndices, null, false, null)
        {
        }

        internal BottomIndexWidget(
            IReadOnlyList<BottomIndexSpec> fixedIndices,
            BottomIndexPresentationOptions presentation,
            bool userConfigurable = false,
            IReadOnlyList<BottomIndexPresetCategory> categories = null)
        {
            _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
            _selectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();
            _itemHost = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = ItemSpacing,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(HorizontalPadding, 0, HorizontalPadding, 0)
            };
            _root = new FxBorder { ClipToBounds = true, Padding = new Thickness(0) };
            _presenters = new BottomIndexPresenterCollection();
            _connectionSites = ServiceLocator.TryGetService<IQuoteConnectionSiteService>();
            _hoverCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _specs = Array.Empty<BottomIndexSpec>();
            _overflowLayoutDirty = true;
            _lastComputedAvailableWidth = double.NaN;
            _pendingPushFieldsBySecurity = new();
            _latestFieldsBySecurity = new();
            _presentation = presentation;
            // With no fixed list, as in the parameterless constructor, the strip is always
            // user-configurable.
            _userConfigurable = userConfigurable || fixedIndices == null;
            // Used as the initial items, as the load fallback, and as the DisplayCode lookup of
            // last resort.
            _defaults = fixedIndices ?? BottomIndexConfigStore.DefaultFuturesSpecs;
            _categories = categories ?? Array.Empty<BottomIndexPresetCategory>();
            _trendFeed = new BottomIndexTrendFeed(_quoteDataCore);
            _hoverCloseTimer.Tick += OnHoverCloseTimerTick;
            // Exposed as resources so templates or styles can close popups through a command.
            Resources["BottomIndex.ClosePopupCommand"] = new RelayCommand(() =>
            {
                CloseTrendCard();
                CloseContextMenuPopup();
            });
            // CanExecute keeps the settings command disabled for fixed strips and after Dispose.
            Resources["BottomIndex.OpenSettingsCommand"] = new RelayCommand(OpenSettingsWindow, () => _userConfigurable && !_disposed);

            // 绑定紧凑模式和隐藏开关属性
            this.Bind(CompactFieldsProperty, new DynamicResourceExtension("BottomIndex.CompactFields"));
            // Both switches follow application resources; OnPropertyChanged reacts when either
            // resolved value changes.
            this.Bind(HideOverflowProperty, new DynamicResourceExtension("BottomIndex.HideOverflow"));
            // Optional service: without it RefreshConnectionState treats every item as connected.
            if (_connectionSites != null) _connectionSites.SitesChanged += OnConnectionSitesChanged;
            _itemHost.PropertyChanged += OnItemHostPropertyChanged;
            ICollection<QuoteField> fields = presentation == null
                ? RealtimeFields
                : RealtimeFields
                    .Concat([QuoteFields.rise_amount, QuoteFields.transaction_amount])
                    .Distinct()
                    .ToList();
            _realtimeFeed = new BottomIndexRealtimeFeed(_quoteDataCore, fields);
            _realtimeFeed.PushArrived += OnRealtimePushArrived;
            Background = null;
            BorderBrush = null;
            BorderThickness = new Thickness(0);
            // Only configurable strips offer the settings context menu.
            if (_userConfigurable)
            {
                _root.ContextRequested += OnRootContextRequested;
            }
            _root.Child = _itemHost;
            // A resource-driven gap replaces ItemSpacing. UpdateOverflow then reads the live
            // Spacing, and OnItemHostPropertyChanged recomputes when it changes.
            if (!string.IsNullOrWhiteSpace(presentation?.ItemGapResourceKey))
            {
                _itemHost.Bind(
                    StackPanel.SpacingProperty,
                    new DynamicResourceExtension(presentation.ItemGapResourceKey));
            }
            Content = _root;
            Height = 32;
            MinHeight = 32;
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
            // Builds the default items at once so the strip has content before StartDataFeed loads
            // any account configuration.
            BuildItems(_defaults);
            // Size changes recompute overflow here rather than restarting the feed, as
            // ShouldRestartDataFeedOnSizeChanged returns false.
            SizeChanged += OnSizeChanged;

            // 涨跌幅模式变更：把最近快照按新模式重渲染。订阅生命周期与 Widget 一致，StopDataFeed 不取消。
            _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ =>
            {
                OnRiseTypeChanged();
            });
        }

        /// <summary>
        /// Runs as async void, so every failure is caught and logged here. startVersion is captured
        /// before the try so the catch can tell whether this call is still the latest lifecycle.
        /// </summary>
        public override async void StartDataFeed()
        {
            var startVersion = _lifecycleVersion;
            try
            {
                // A second start while running, or a start after Dispose, does nothing, and the
                // overflow update below is skipped as well.
                if (_isStarted || _disposed) return;
                _isStarted = true;
                var version = ++_lifecycleVersion;
                startVersion = version;
                if (_userConfigurable)
                {
                    var account = CurrentUserStorageIdentity.Require(nameof(BottomIndexWidget));
                    if (_loadedAccount != account)
                    {
                        // The configuration store is read on a worker thread; the await resumes on
                        // the UI thread.
                        var specs = await Task.Run(() => BottomIndexConfigStore.LoadOrCreate(_defaults, account));
                        // Drops the loaded specs if the widget was stopped, restarted or switched
                        // account during the load. Example: StopDataFeed during the load moves
                        // _lifecycleVersion from 5 to 6, so version 5 no longer matches and
                        // nothing is built.
                        if (!_isStarted || version != _lifecycleVersion || account != CurrentUserStorageIdentity.Require(nameof(BottomIndexWidget))) return;
                        _loadedAccount = account;
                        BuildItems(specs);
                    }
                }
                // Stops any earlier subscription before the new one starts, so pushes for old
                // securities are not mixed in.
                _realtimeFeed.Stop();
                if (!_hasAppliedData) ResetAllItems();
                // With no items there is nothing to subscribe, but the layout is still refreshed.
                if (_specs.Count == 0)
                {
                    UpdateOverflow();
                    return;
                }
                await StartRealtimeFeedAsync();
            }
            catch (Exception ex)
            {
                // Stops only if no later start or stop has run meanwhile, so a failure here never
                // cancels a newer session.
                if (startVersion == _lifecycleVersion) StopDataFeed();
                LogHelper.Quote.LogError($"[{nameof(BottomIndexWidget)}] 底部指数栏启动失败: {ex}");
            }
            // Runs after both success and failure so visibility matches the final item set.
            try { UpdateOverflow(); }
            catch (Exception ex) { LogHelper.Quote.LogError($"[{nameof(BottomIndexWidget)}] 底部指数栏布局更新失败: {ex}"); }
        }

        /// <summary>
        /// The version bump makes in-flight start steps and queued pushes stale. Latest field
        /// values and item contents are kept, so a restart shows the previous quotes until new data
        /// arrives.
        /// </summary>
        public override void StopDataFeed()
        {
            _isStarted = false;
            _lifecycleVersion++;
            CloseTrendCard();
            _realtimeFeed.Stop();
            ClearPendingPushData();
        }

        /// <summary>
        /// _disposed is set first so posted callbacks and the settings command see it and do
        /// nothing. Handlers are detached and the feed is stopped before the items and feeds are
        /// released.
        /// </summary>
        public override void Dispose()
        {
            _disposed = true;
            _settingsWindow?.Close();
            _settingsWindow = null;
            if (_connectionSites != null) _connectionSites.SitesChanged -= OnConnectionSitesChanged;
            _itemHost.PropertyChanged -= OnItemHostPropertyChanged;
            SizeChanged -= OnSizeChanged;
            _root.ContextRequested -= OnRootContextRequested;
            CloseContextMenuPopup();
            StopDataFeed();
            ReleaseItems();
            _realtimeFeed.PushArrived -= OnRealtimePushArrived;
            _realtimeFeed.Dispose();
            _trendFeed.Dispose();
            _hoverCloseTimer.Tick -= OnHoverCloseTimerTick;
            _riseTypeSubscription?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Resizing only changes which items are visible; OnSizeChanged handles that without
        /// restarting the quote subscription.
        /// </summary>
        protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
        {
            return false;
        }

        /// <summary>
        /// Replaces the whole item set. Cached overflow state, visibility and the trend card are
        /// reset because they refer to the old presenters.
        /// </summary>
        private void BuildItems(IReadOnlyList<BottomIndexSpec> specs)
        {
            ReleaseItems();
            _overflowLayoutDirty = true;
            _lastComputedAvailableWidth = double.NaN;
            _previousVisible = null;
            CloseTrendCard();
            // DisplayCode resolution order: the spec's own value, then the first preset category
            // item for the same security, then the first default spec for it.
            specs = specs.Select(spec =>
            {
                var normalized = spec;
                normalized = normalized with
                {
                    DisplayCode = spec.DisplayCode
                        ?? _categories.SelectMany(category => category.Items)
                        .FirstOrDefault(item => item.Security == spec.Security).DisplayCode
                        ?? _defaults.FirstOrDefault(item => item.Security == spec.Security).DisplayCode
                };
                return normalized;
            }).ToArray();
            _specs = specs;
            _hasAppliedData = false;
            // Stored fields are cleared because the new list may contain different securities.
            _latestFieldsBySecurity.Clear();
            _itemHost.Children.Clear();
            _presenters.Rebuild(specs, _presentation);
            // Each new control is wired for hover, click, visibility and width changes, and takes
            // the current compact mode before being added to the host.
            foreach (var presenter in _presenters.Items)
            {
                presenter.Control.PointerPressed += OnItemPointerPressed;
                presenter.Control.PointerEntered += OnItemPointerEntered;
                presenter.Control.PointerExited += OnItemPointerExited;
                presenter.Control.PropertyChanged += OnItemVisibilityChanged;
                presenter.Control.SetCompact(CompactFields);
                presenter.Control.ReservedWidthChanged += OnItemReservedWidthChanged;
                _itemHost.Children.Add(presenter.Control);
            }
            // New presenters start without a connection state, so it is applied right away.
            RefreshConnectionState();
        }

        /// <summary>
        /// Only detaches handlers; BuildItems clears the host children and the presenter collection
        /// rebuilds the controls.
        /// </summary>
        private void ReleaseItems()
        {
            foreach (var presenter in _presenters.Items)
            {
                presenter.Control.PointerPressed -= OnItemPointerPressed;
                presenter.Control.PointerEntered -= OnItemPointerEntered;
                presenter.Control.PointerExited -= OnItemPointerExited;
                presenter.Control.PropertyChanged -= OnItemVisibilityChanged;
                presenter.Control.ReservedWidthChanged -= OnItemReservedWidthChanged;
            }
        }

        private void ResetAllItems()
        {
            _presenters.ResetAll();
            ScheduleOverflowUpdate();
        }

        /// <summary>
        /// A null or empty snapshot leaves _hasAppliedData false, so a later start still resets the
        /// items.
        /// </summary>
        private void ApplyReply(Dictionary<Security, Dictionary<QuoteField, object>> data)
        {
            if (data == null || data.Count == 0) return;
            if (ApplySnapshot(data)) ScheduleOverflowUpdate();
            _hasAppliedData = true;
        }

        /// <summary>
        /// Posts at Render priority. The version check drops pushes from a subscription stopped
        /// before this callback ran.
        /// </summary>
        private void OnRealtimePushArrived(int version, IRealTimePushData pushData)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!_realtimeFeed.IsCurrent(version) || !_isStarted) return;
                _pendingPushVersion = version;
                EnqueuePushData((List<Dictionary<QuoteField, object>>)pushData.data);
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// The security list and version are captured before the await. A stop or restart during
        /// subscription makes the returned snapshot be ignored.
        /// </summary>
        private async Task StartRealtimeFeedAsync()
        {
            var securities = _specs.Select(spec => spec.Security).ToList();
            var version = _lifecycleVersion;
            var snapshot = await _realtimeFeed.StartAsync(securities);
            if (!_isStarted || version != _lifecycleVersion) return;
            ApplyReply(snapshot != null ? (Dictionary<Security, Dictionary<QuoteField, object>>)snapshot.data : null);
        }

        /// <summary>
        /// Uses |= instead of || so every security is applied even after one has reported a change.
        /// </summary>
        private bool ApplySnapshot(IEnumerable<KeyValuePair<Security, Dictionary<QuoteField, object>>> data)
        {
            var changed = false;
            foreach (var (security, fields) in data)
            {
                changed |= ApplyFields(security, fields);
            }
            return changed;
        }

        /// <summary>
        /// Rows without a Security in full_code are dropped. Example: rows A{latest=10} and then
        /// A{latest=11, open=9} leave one pending entry A{latest=11, open=9}.
        /// </summary>
        private void EnqueuePushData(IEnumerable<Dictionary<QuoteField, object>> data)
        {
            if (!_isStarted) return;
            foreach (var fields in data)
            {
                if (TryResolveSecurity(fields, out var security))
                {
                    // Coalesces a burst: a later push for the same security is merged into an
                    // earlier one still waiting. At most one flush is posted per batch, at Background
                    // priority.
                    if (_pendingPushFieldsBySecurity.TryGetValue(security, out var pending))
                    {
                        foreach (var (field, value) in fields) pending[field] = value;
                    }
                    else
                    {
                        _pendingPushFieldsBySecurity[security] = new Dictionary<QuoteField, object>(fields);
                    }
                }
            }
            if (_pushUpdateScheduled || _pendingPushFieldsBySecurity.Count == 0) return;
            _pushUpdateScheduled = true;
            Dispatcher.UIThread.Post(FlushPendingPushData, DispatcherPriority.Background);
        }

        /// <summary>
        /// The flag is cleared first so pushes arriving during this flush schedule another one.
        /// </summary>
        private void FlushPendingPushData()
        {
            _pushUpdateScheduled = false;
            // A stop, or a feed newer than the batch's version, discards the whole batch instead
            // of applying stale values.
            if (!_isStarted || !_realtimeFeed.IsCurrent(_pendingPushVersion))
            {
                _pendingPushFieldsBySecurity.Clear();
                return;
            }
            if (_pendingPushFieldsBySecurity.Count == 0) return;
            var changed = false;
            foreach (var (security, fields) in _pendingPushFieldsBySecurity)
            {
                changed |= ApplyFields(security, fields);
            }
            _pendingPushFieldsBySecurity.Clear();
            _hasAppliedData = true;
            if (changed) ScheduleOverflowUpdate();
        }

        private void ClearPendingPushData()
        {
            _pushUpdateScheduled = false;
            _pendingPushFieldsBySecurity.Clear();
        }

        /// <summary>
        /// Merges the new fields into the stored dictionary for the security and passes that full
        /// dictionary to the presenters. The return value tells whether the presenter changed, and
        /// callers use it to decide on an overflow update.
        /// </summary>
        private bool ApplyFields(Security security, Dictionary<QuoteField, object> fields)
        {
            if (!_specs.Any(spec => spec.Security == security)) return false;
            if (!_latestFieldsBySecurity.TryGetValue(security, out var previousFields))
            {
                previousFields = new Dictionary<QuoteField, object>();
                _latestFieldsBySecurity[security] = previousFields;
            }
            // OnRiseTypeChanged passes the stored dictionaries themselves; copying a dictionary
            // into itself would change it while it is being enumerated.
            if (!ReferenceEquals(previousFields, fields))
            {
                foreach (var (field, value) in fields) previousFields[field] = value;
            }
            // Keeps an open trend card for the hovered security in step with the strip.
            if (_hoverItem?.Security == security &&
                _trendPopup?.Child is BottomIndexTrendCard card)
            {
                card.UpdateQuote(previousFields);
            }
            return _presenters.Apply(security, previousFields);
        }

        /// <summary>
        /// The event may arrive on any thread, so the work is posted. It re-renders from stored
        /// values only, and nothing happens after Dispose or before any data has arrived.
        /// </summary>
        private void OnRiseTypeChanged()
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed || _latestFieldsBySecurity.Count == 0) return;
                if (ApplySnapshot(_latestFieldsBySecurity)) ScheduleOverflowUpdate();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Accepts a row only when full_code holds a Security instance; other rows are ignored by
        /// the caller.
        /// </summary>
        private static bool TryResolveSecurity(Dictionary<QuoteField, object> fields, out Security security)
        {
            if (fields.TryGetValue(QuoteFields.full_code, out var value) &&
                value is Security resolved)
            {
                security = resolved;
                return true;
            }
            security = default;
            return false;
        }

        /// <summary>
        /// Hover is ignored while stopped or while the owning window is inactive. The close timer
        /// is stopped first, so returning to the same item keeps its open card.
        /// </summary>
        private void OnItemPointerEntered(object sender, PointerEventArgs e)
        {
            if (!_isStarted || sender is not BottomIndexItemControl item) return;
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner != null && !owner.IsActive) return;
            _hoverCloseTimer.Stop();
            if (_hoverItem == item) return;
            CloseTrendCard();
            // The owner window is watched so deactivating, hiding or minimizing it closes the
            // card; CloseTrendCard detaches these handlers.
            if (owner != null)
            {
                _trendOwnerWindow = owner;
                owner.Deactivated += OnTrendOwnerDeactivated;
                owner.PropertyChanged += OnTrendOwnerPropertyChanged;
            }
            _hoverItem = item;
            // A fresh token per hover lets CloseTrendCard cancel the 300 ms wait and the trend
            // subscription together.
            _hoverWait = new CancellationTokenSource();
            _ = ShowTrendCardAsync(item, _hoverWait.Token);
        }

        private void OnTrendOwnerDeactivated(object sender, EventArgs e)
        {
            if (sender == _trendOwnerWindow) CloseTrendCard();
        }

        private void OnTrendOwnerPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender != _trendOwnerWindow) return;
            // Closes the card on minimize or hide, but not on restore or other property changes.
            if ((e.Property == Window.WindowStateProperty &&
                 e.NewValue is WindowState state &&
                 state == WindowState.Minimized) ||
                (e.Property == Visual.IsVisibleProperty &&
                 e.NewValue is bool visible &&
                 !visible))
            {
                CloseTrendCard();
            }
        }

        /// <summary>
        /// While the delayed show is still pending there is no popup, so the wait is cancelled at
        /// once. Otherwise the 150 ms timer gives the pointer time to move onto the card.
        /// </summary>
        private void OnItemPointerExited(object sender, PointerEventArgs e)
        {
            if (!ReferenceEquals(sender, _hoverItem)) return;
            if (_trendPopup == null) CloseTrendCard();
            else _hoverCloseTimer.Start();
        }

        /// <summary>
        /// Entering the card cancels a pending close; leaving it starts the same delay as leaving
        /// the item.
        /// </summary>
        private void OnTrendCardPointerEntered(object sender, PointerEventArgs e) => _hoverCloseTimer.Stop();

        private void OnTrendCardPointerExited(object sender, PointerEventArgs e) => _hoverCloseTimer.Start();

        private void OnHoverCloseTimerTick(object sender, EventArgs e) => CloseTrendCard();

        /// <summary>
        /// Closes the card when overflow hides the hovered item.
        /// </summary>
        private void OnItemVisibilityChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Visual.IsVisibleProperty &&
                ReferenceEquals(sender, _hoverItem) &&
                _hoverItem?.IsVisible == false) CloseTrendCard();
        }

        /// <summary>
        /// Shows the trend card after a 300 ms hover and then streams trend snapshots into it.
        /// Cancellation through the token is silent, and other failures are logged by exception
        /// type and shown on the card.
        /// </summary>
        private async Task ShowTrendCardAsync(
            BottomIndexItemControl item,
            CancellationToken token)
        {
            try
            {
                await Task.Delay(300, token);
                // Conditions are checked again after the delay because the widget, item or window
                // may have changed meanwhile.
                if (token.IsCancellationRequested || !_isStarted || !item.IsVisible ||
                    TopLevel.GetTopLevel(this) is not { } topLevel ||
                    topLevel is Window owner && !owner.IsActive) return;
                // The item was built from _specs, so a matching spec exists unless the items were
                // rebuilt, which also cancels this token.
                var spec = _specs.First(spec => spec.Security == item.Security);
                var card = new BottomIndexTrendCard(
                    spec,
                    _latestFieldsBySecurity.GetValueOrDefault(item.Security));
                var popup = new FxPopup
                {
                    Child = card,
                    PlacementTarget = item,
                    Placement = PlacementMode.TopEdgeAlignedLeft,
                    IsLightDismissEnabled = false,
                    ShouldUseOverlayLayer = false,
                    IsHitTestVisible = true
                };
                UpdateTrendCardPosition(popup, item, card, topLevel);
                _trendPopup = popup;
                card.PointerEntered += OnTrendCardPointerEntered;
                card.PointerExited += OnTrendCardPointerExited;
                // Closes only if this popup is still current, so a late Closed event from an old
                // popup cannot close a newer card.
                popup.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_trendPopup, popup)) CloseTrendCard();
                };
                popup.IsOpen = true;
                if (token.IsCancellationRequested) return;
                // Snapshot callbacks are posted to the UI thread and applied only while this
                // hover's popup is still shown. A conversion failure puts the card into its
                // failure state instead of ending the feed.
                await _trendFeed.StartAsync(
                    item.Security, snapshot =>
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (!token.IsCancellationRequested &&
                                ReferenceEquals(_trendPopup, popup))
                            {
                                try
                                {
                                    card.Apply(snapshot);
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Quote.LogError(
                                        $"[{nameof(BottomIndexWidget)}] 分时转换失败: " +
                                        ex.GetType().Name);
                                    card.ShowFailure();
                                }
                            }
                        });
                    }, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[{nameof(BottomIndexWidget)}] 悬停分时加载失败: " +
                    ex.GetType().Name);
                // Shows the failure on the card only if this hover is still active.
                if (!token.IsCancellationRequested &&
                    _trendPopup?.Child is BottomIndexTrendCard failedCard)
                {
                    failedCard.ShowFailure();
                }
            }
        }

        /// <summary>以当前可视指数项为锚点，将分时面板摆放到顶部栏下沿。</summary>
        private void UpdateTrendCardPosition(
            FxPopup popup,
            BottomIndexItemControl item,
            BottomIndexTrendCard card,
            TopLevel topLevel)
        {
            // Offsets are computed relative to the item's top-left, which is treated as (0,0) if
            // it cannot be mapped to the top level. 424 is the width the card is measured with.
            var itemPosition = item.TranslatePoint(
                new Point(0, 0),
                topLevel) ?? default;
            // Keeps the card inside the window horizontally. Example: window width 1000 and item X
            // 900 give left = clamp(900, 0, 576) = 576, so HorizontalOffset is -324.
            var left = Math.Clamp(
                itemPosition.X,
                0,
                Math.Max(0, topLevel.Bounds.Width - 424));
            card.Measure(new Size(424, double.PositiveInfinity));
            var cardHeight = card.DesiredSize.Height;
            var barPosition = _root.TranslatePoint(
                new Point(0, 0),
                topLevel) ?? itemPosition;
            // Places the card 6 px above the strip, but never above the window top or past its
            // bottom.
            var top = Math.Clamp(
                barPosition.Y - 6 - cardHeight,
                0,
                Math.Max(0, topLevel.Bounds.Height - cardHeight));
            popup.HorizontalOffset = left - itemPosition.X;
            // TopEdgeAlignedLeft puts the popup's bottom at the item's top, so adding cardHeight
            // turns the target top edge into an offset. Example: item Y 700, top 494 and height
            // 200 give 494 - 700 + 200 = -6.
            popup.VerticalOffset = top - itemPosition.Y + cardHeight;
        }

        /// <summary>
        /// Safe to call repeatedly. It detaches owner handlers, cancels the hover wait, stops the
        /// trend feed and closes the popup.
        /// </summary>
        private void CloseTrendCard()
        {
            var owner = _trendOwnerWindow;
            if (owner != null)
            {
                _trendOwnerWindow = null;
                owner.Deactivated -= OnTrendOwnerDeactivated;
                owner.PropertyChanged -= OnTrendOwnerPropertyChanged;
            }
            _hoverCloseTimer.Stop();
            _hoverWait?.Cancel();
            _hoverWait?.Dispose();
            _hoverWait = null;
            _hoverItem = null;
            _trendFeed?.Stop();
            var popup = _trendPopup;
            // The field is cleared before IsOpen is set to false, so the popup's Closed handler
            // fails its ReferenceEquals check and does not call this method again.
            _trendPopup = null;
            if (popup?.Child is BottomIndexTrendCard card)
            {
                card.PointerEntered -= OnTrendCardPointerEntered;
                card.PointerExited -= OnTrendCardPointerExited;
            }
            if (popup != null) popup.IsOpen = false;
        }

        /// <summary>
        /// Any press closes the hover card. Only a left press dispatches a selection, and the event
        /// is marked handled whether or not a target took the selection.
        /// </summary>
        private void OnItemPointerPressed(object sender, PointerPressedEventArgs e)
        {
            CloseTrendCard();
            if (sender is not BottomIndexItemControl item) return;
            if (e.GetCurrentPoint(item).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
            if (_selectionDispatcher.Dispatch(
                    item,
                    item.Security,
                    SecuritySelectionScopeKind.Auto,
                    SecuritySelectionSource.UserInteraction))
            {
                e.Handled = true;
            }
            else
            {
                LogSelectionDebug($"Bottom index selection not handled, security={DescribeSecurity(item.Security)}");
                e.Handled = true;
            }
        }

        /// <summary>
        /// A resize can hide items, so visibility is updated first and an open card is moved back
        /// onto its still-visible item.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateOverflow();
            if (_trendPopup?.Child is BottomIndexTrendCard card &&
                _hoverItem is { } item &&
                item.IsVisible &&
                TopLevel.GetTopLevel(this) is { } topLevel)
            {
                UpdateTrendCardPosition(_trendPopup, item, card, topLevel);
            }
        }

        /// <summary>
        /// A width change of any item invalidates the cached layout even if the strip width is
        /// unchanged.
        /// </summary>
        private void OnItemReservedWidthChanged(object sender, EventArgs e)
        {
            _overflowLayoutDirty = true;
            ScheduleOverflowUpdate();
        }

        private void OnItemHostPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != StackPanel.SpacingProperty) return;
            _overflowLayoutDirty = true;
            ScheduleOverflowUpdate();
        }

        /// <summary>
        /// Builds a one-item menu at the pointer position each time, replacing any open menu or
        /// card.
        /// </summary>
        private void OnRootContextRequested(object sender, ContextRequestedEventArgs e)
        {
            CloseTrendCard();
            CloseContextMenuPopup();
            var surface = new FxContextMenuSurface(FxContextMenuVariant.Default);
            var item = new FxContextMenuItem(FxContextMenuVariant.Default, new FxItemConfig(), FxItemVariant.Default) { Text = "指数显示设置" };
            item.Clicked += (_, _) => { CloseContextMenuPopup(); OpenSettingsWindow(); };
            surface.ItemsPanel.Children.Add(item);
            var popup = new FxPopup
            {
                Child = surface,
                PlacementTarget = _root,
                Placement = PlacementMode.Pointer,
                IsLightDismissEnabled = true,
                IsOpen = true
            };
            _contextMenuPopup = popup;
            // Clears the field only if this popup is still current, so a late Closed event from an
            // old menu cannot clear a newer one.
            popup.Closed += (_, _) => { if (ReferenceEquals(_contextMenuPopup, popup)) _contextMenuPopup = null; };
            e.Handled = true;
        }

        private void CloseContextMenuPopup()
        {
            if (_contextMenuPopup == null) return;
            _contextMenuPopup.IsOpen = false;
            _contextMenuPopup = null;
        }

        /// <summary>
        /// Runs as async void with its own catch. At most one settings window exists, and the
        /// account is captured when the window opens.
        /// </summary>
        private async void OpenSettingsWindow()
        {
            try
            {
                CloseTrendCard();
                if (!_userConfigurable || _disposed || _settingsWindow != null ||
                    TopLevel.GetTopLevel(this) is not Window owner) return;
                var account = CurrentUserStorageIdentity.Require(nameof(BottomIndexWidget));
                _settingsWindow = new BottomIndexSettingsWindow(
                    _specs.Select(spec => new BottomIndexSelectionItem(
                        spec.Security, spec.Name, spec.ShortName,
                        spec.DisplayCode)).ToList(),
                    _defaults.Select(spec => new BottomIndexSelectionItem(
                        spec.Security, spec.Name, spec.ShortName,
                        spec.DisplayCode)).ToArray(),
                    _categories,
                    items => ApplyConfiguredItemsAsync(items, account));
                // The field is reset in finally so the window can be opened again after it closes
                // or throws.
                try { await _settingsWindow.ShowDialog(owner); }
                finally { _settingsWindow = null; }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[{nameof(BottomIndexWidget)}] 打开底部指数设置失败: {ex}");
            }
        }

        /// <summary>
        /// Called from the settings window to save the chosen items for the account captured when
        /// it opened. If the account has changed, it throws and nothing is saved.
        /// </summary>
        private async Task ApplyConfiguredItemsAsync(
            IReadOnlyList<BottomIndexSelectionItem> items,
            string account)
        {
            if (account != CurrentUserStorageIdentity.Require(nameof(BottomIndexWidget)))
            {
                throw new InvalidOperationException("账号已切换，请重新打开设置。");
            }
            var specs = items.Select(item => new BottomIndexSpec(
                item.Security,
                item.Name,
                item.ShortName,
                item.DisplayCode)).ToList();
            // The save runs on a worker thread. Dispose or an account switch during it skips the
            // rebuild, but the save has already happened.
            await Task.Run(() => BottomIndexConfigStore.SaveFutures(specs, account));
            if (_disposed || account != CurrentUserStorageIdentity.Require(nameof(BottomIndexWidget))) return;
            // Marks this account as loaded so a later StartDataFeed does not reload what was just
            // saved.
            _loadedAccount = account;
            RebuildConfiguredItems(specs);
        }

        /// <summary>
        /// Stops, rebuilds and restarts so the subscription matches the new securities; it restarts
        /// only if the feed was running and the base reports the UI as ready.
        /// </summary>
        private void RebuildConfiguredItems(IReadOnlyList<BottomIndexSpec> specs)
        {
            var wasStarted = _isStarted;
            StopDataFeed();
            BuildItems(specs);
            UpdateOverflow();
            if (wasStarted && IsUIStatusReady()) StartDataFeed();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Both switches change item widths or layout rules, so widths are pushed to the items
            // and the overflow cache is invalidated.
            if (change.Property == CompactFieldsProperty || change.Property == HideOverflowProperty)
            {
                foreach (var presenter in _presenters.Items)
                {
                    presenter.Control.SetCompact(CompactFields);
                }
                _overflowLayoutDirty = true;
                InvalidateMeasure();
                ScheduleOverflowUpdate();
            }
            // A hidden widget cannot anchor a card.
            if (change.Property == Visual.IsVisibleProperty && !IsVisible) CloseTrendCard();
        }

        /// <summary>
        /// Visibility is decided before the base measure so hidden items are not counted. With
        /// overflow hiding off and unlimited width, reports the full content width. Example: widths
        /// 80, 90 and 100, spacing 2 and padding 4 give 270 + 4 + 8 = 282.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            UpdateOverflow(availableSize.Width);
            var measured = base.MeasureOverride(availableSize);
            if (!HideOverflow && double.IsPositiveInfinity(availableSize.Width))
            {
                var contentWidth = _presenters.Items.Sum(item => item.Control.ReservedWidth) +
                        Math.Max(0, _presenters.Items.Count - 1) * _itemHost.Spacing + HorizontalPadding * 2;
                return new Size(contentWidth, measured.Height);
            }
            return measured;
        }

        /// <summary>
        /// The sites event may come from another thread, so it is posted to the UI thread and
        /// ignored after Dispose.
        /// </summary>
        private void OnConnectionSitesChanged() => Dispatcher.UIThread.Post(() =>
        {
            if (!_disposed) RefreshConnectionState();
        });

        private void RefreshConnectionState()
        {
            var sites = _connectionSites?.GetConnectionSites();
            // Without the service, items count as connected. With it, at least one online
            // core-login-group site is needed.
            var connected = sites == null || sites.Any(site => site.IsOnline && site.IsCoreLoginGroup);
            foreach (var presenter in _presenters.Items) presenter.SetConnected(connected);
        }

        /// <summary>
        /// At most one overflow update is queued at a time; later calls before it runs are merged
        /// into it.
        /// </summary>
        private void ScheduleOverflowUpdate()
        {
            if (_overflowUpdateScheduled) return;
            _overflowUpdateScheduled = true;
            Dispatcher.UIThread.Post(() =>
            {
                _overflowUpdateScheduled = false;
                UpdateOverflow();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Takes the width from a measure pass or from the current Bounds, less padding. Example:
        /// Bounds.Width 300 gives 292. Nothing is recomputed when that width, the item count and
        /// the dirty flag are unchanged since the last pass.
        /// </summary>
        private void UpdateOverflow(double? measuredWidth = null)
        {
            if (_presenters.Items.Count == 0) return;
            var availableWidth = Math.Max(0, (measuredWidth ?? Bounds.Width) - HorizontalPadding * 2);
            if (double.IsNaN(availableWidth)) return;
            if (!_overflowLayoutDirty && _previousVisible is { Count: var count } &&
                count == _presenters.Items.Count &&
                availableWidth.Equals(_lastComputedAvailableWidth))
            {
                return;
            }

            var itemWidths = new double[_presenters.Items.Count];
            for (var i = 0; i < _presenters.Items.Count; i++)
                itemWidths[i] = _presenters.Items[i].Control.ReservedWidth;

            var previousVisible = _previousVisible;
            var itemGap = _presentation == null ? ItemSpacing : _itemHost.Spacing;
            // With overflow hiding off or unlimited width every item is shown. Otherwise Compute
            // picks visibility from the widths, gap, previous visibility and hysteresis.
            IReadOnlyList<bool> visible = !HideOverflow || double.IsPositiveInfinity(availableWidth)
                ? Enumerable.Repeat(true, itemWidths.Length).ToArray()
                : BottomIndexOverflowLayout.Compute(availableWidth, itemWidths, itemGap, previousVisible,
                    OverflowHysteresis);
            // IsVisible is written only when visibility actually changed, which avoids extra
            // layout passes.
            var changed = previousVisible == null || !previousVisible.SequenceEqual(visible);
            if (changed)
            {
                for (var i = 0; i < _presenters.Items.Count; i++)
                    _presenters.Items[i].Control.IsVisible = visible[i];
            }
            _previousVisible = visible;
            _lastComputedAvailableWidth = availableWidth;
            _overflowLayoutDirty = false;

            if (changed && LogHelper.Quote.EnableDebugLog)
            {
                LogHelper.Quote.LogDebug(
                    $"[{nameof(BottomIndexWidget)}] overflow changed " +
                    $"boundsWidth={Bounds.Width.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"availableWidth={availableWidth.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}, " +
                    $"items={DescribeOverflowItems()}, " +
                    $"visible={DescribeVisibility(previousVisible)}->{DescribeVisibility(visible)}");
            }
        }

        /// <summary>
        /// Debug text listing each item's reserved width, cached desired width and visibility.
        /// </summary>
        private string DescribeOverflowItems()
        {
            var parts = new List<string>(_presenters.Items.Count);
            foreach (var presenter in _presenters.Items)
            {
                var item = presenter.Control;
                parts.Add(
                    $"{presenter.DisplayName}:" +
                    $"reserved={item.ReservedWidth.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}," +
                    $"desiredCached={item.DesiredSize.Width.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}," +
                    $"visible={item.IsVisible}");
            }
            return string.Join(";", parts);
        }

        private static string DescribeVisibility(IReadOnlyList<bool> visible)
        {
            return visible == null ? "<none>" : string.Concat(visible.Select(value => value ? '1' : '0'));
        }

        private static void LogSelectionDebug(string message)
        {
            if (!LogHelper.Quote.EnableDebugLog) return;
            LogHelper.Quote.LogDebug($"[{nameof(BottomIndexWidget)}] {message}");
        }

        private static string DescribeSecurity(Security security)
        {
            // Invalid securities are logged as a placeholder instead of calling ToString on them.
            return Security.IsNullOrBad(security) ? "<invalid>" : security.ToString();
        }
    }
}

/*
 * Shows a horizontal strip of index quotes whose securities come from BottomIndexConfigStore, one
 * presenter control per security. StartDataFeed starts the realtime feed and applies its first
 * reply. Pushes are posted to the UI thread, merged per security into a pending buffer, and
 * flushed at lower priority into _latestFieldsBySecurity, which the presenters render from. Any
 * visible change queues one coalesced overflow pass that hides items that do not fit. A
 * right-click menu opens a settings dialog whose result is saved and rebuilds the items,
 * restarting the feed if it was running, and rise-type events replay the cached fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Widgets;

public sealed class BottomIndexWidget : Widget
{
    /// <summary>
    /// Disposed in Dispose.
    /// </summary>
    private IDisposable? _riseTypeSubscription;

    /// <summary>
    /// Used both as the panel's spacing and in UpdateOverflow's width sum, so the measured fit
    /// matches the real layout.
    /// </summary>
    private const double ItemSpacing = 44.1;
    /// <summary>
    /// Applied to both sides of the host margin and subtracted twice from the available width in
    /// UpdateOverflow.
    /// </summary>
    private const double HorizontalPadding = 4;

    /// <summary>
    /// full_code must stay in this list, because TryResolveSecurity keys every push on it.
    /// </summary>
    private static readonly List<QuoteField> RealtimeFields = new()
    {
        QuoteFields.full_code,
        QuoteFields.latest,
        QuoteFields.rise_percentage,
        QuoteFields.futures_rise_percentage,
        QuoteFields.rise_percentage_byPreClose,
        QuoteFields.rise_percentage_byOpen,
        QuoteFields.prev_close,
        QuoteFields.pre_settlement,
        QuoteFields.open,
        QuoteFields.security_name,
    };

    private readonly IQuoteDataCore _quoteDataCore;
    private readonly ISecuritySelectionDispatcher _selectionDispatcher;
    private readonly StackPanel _itemHost;
    private readonly Border _root;
    private readonly BottomIndexPresenterCollection _presenters;
    private readonly BottomIndexRealtimeFeed _realtimeFeed;
    /// <summary>
    /// Replaced only by BuildItems. It supplies the securities for the feed and the rows shown in
    /// the settings dialog.
    /// </summary>
    private IReadOnlyList<BottomIndexSpec> _specs;

    /// <summary>
    /// Set before the first await so that re-entrant starts return early. A reply or flush that
    /// arrives after StopDataFeed sees false and is discarded.
    /// </summary>
    private bool _isStarted;
    /// <summary>
    /// Set while an overflow pass is queued, so repeated changes post only one pass.
    /// </summary>
    private bool _overflowUpdateScheduled;
    /// <summary>
    /// Set while a flush is queued and cleared when it runs or by ClearPendingPushData.
    /// </summary>
    private bool _pushUpdateScheduled;

    /// <summary>
    /// Latest push per security waiting for the next flush; a newer push for the same security
    /// is merged over the older one, so bursts collapse to one apply per security.
    /// </summary>
    private readonly Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object>> _pendingPushFieldsBySecurity;
    /// <summary>
    /// The open context menu, if any. Its Closed handler clears it only if it is still this same
    /// popup.
    /// </summary>
    private FxPopup? _contextMenuPopup;

    /// <summary>
    /// Last known fields per security, accumulated across replies and pushes. It is cleared only by
    /// BuildItems and is replayed on rise-type changes.
    /// </summary>
    private readonly Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object>> _latestFieldsBySecurity;
    /// <summary>
    /// False after BuildItems until a reply or flush applies data. While false, StartDataFeed
    /// resets all presenters first.
    /// </summary>
    private bool _hasAppliedData;

    public BottomIndexWidget()
    {
        _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
        _selectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();

        _itemHost = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = ItemSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(HorizontalPadding, 0, HorizontalPadding, 0),
        };

        _root = new FxBorder
        {
            ClipToBounds = true,
            Padding = new Thickness(0),
        };
        _presenters = new BottomIndexPresenterCollection();
        _specs = Array.Empty<BottomIndexSpec>();
        _pendingPushFieldsBySecurity = new Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object>>();
        _latestFieldsBySecurity = new Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object>>();
        // The handler is attached here, once. It is detached only in Dispose, just before the feed
        // is disposed.
        _realtimeFeed = new BottomIndexRealtimeFeed(_quoteDataCore, RealtimeFields);
        _realtimeFeed.PushArrived += OnRealtimePushArrived;

        Background = null;
        BorderBrush = null;
        BorderThickness = new Thickness(0);
        _root.ContextRequested += OnRootContextRequested;
        _root.Child = _itemHost;
        Content = _root;

        Height = 32;
        MinHeight = 32;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        // Items exist before any data arrives. Values appear only after StartDataFeed.
        BuildItems(BottomIndexConfigStore.LoadOrCreate());

        SizeChanged += OnSizeChanged;
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
    }

    /// <summary>
    /// Because this is async void, every failure is caught and logged here rather than thrown to
    /// the caller.
    /// </summary>
    public override async void StartDataFeed()
    {
        try
        {
            if (_isStarted)
            {
                return;
            }

            // Set before the await so that a second call during startup returns at the check
            // above.
            _isStarted = true;
            // Stops any previous feed session before a new one starts.
            _realtimeFeed.Stop();

            // A restart after StopDataFeed keeps the values already shown, because the cached data
            // survives a stop.
            if (!_hasAppliedData)
            {
                ResetAllItems();
            }

            // With no configured securities no feed starts. The return skips the second layout
            // pass below.
            if (_specs.Count == 0)
            {
                UpdateOverflow();
                return;
            }

            await StartRealtimeFeedAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[BottomIndexWidget] 底部指数栏启动失败: {ex}");
        }

        // Runs after the first reply is applied, or after a start failure. It has its own catch so
        // layout errors are logged separately.
        try
        {
            UpdateOverflow();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[BottomIndexWidget] 底部指数栏布局更新失败: {ex}");
        }
    }

    /// <summary>
    /// Cached fields and _hasAppliedData are kept, so the next start shows old values until new
    /// data arrives.
    /// </summary>
    public override void StopDataFeed()
    {
        _isStarted = false;
        _realtimeFeed.Stop();
        ClearPendingPushData();
    }

    /// <summary>
    /// Popup, feed, item handlers and the feed handler are all released before the base cleanup.
    /// The feed handler is detached before the feed is disposed.
    /// </summary>
    public override void Dispose()
    {
        SizeChanged -= OnSizeChanged;
        _root.ContextRequested -= OnRootContextRequested;
        CloseContextMenuPopup();
        StopDataFeed();
        ReleaseItems();
        _realtimeFeed.PushArrived -= OnRealtimePushArrived;
        _realtimeFeed.Dispose();
        _riseTypeSubscription?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// A resize only reruns UpdateOverflow through OnSizeChanged and never restarts the feed.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        return false;
    }

    /// <summary>
    /// Handlers are detached from the old controls before the presenters are rebuilt. Otherwise the
    /// old controls would still point at this widget.
    /// </summary>
    private void BuildItems(IReadOnlyList<BottomIndexSpec> specs)
    {
        ReleaseItems();

        _specs = specs;

        // Clearing the cache and the flag means the next StartDataFeed resets the new presenters
        // and no stale security data is replayed.
        _hasAppliedData = false;
        _latestFieldsBySecurity.Clear();
        _itemHost.Children.Clear();
        _presenters.Rebuild(specs);

        foreach (var presenter in _presenters.Items)
        {
            presenter.Control.PointerPressed += OnItemPointerPressed;
            _itemHost.Children.Add(presenter.Control);
        }
    }

    /// <summary>
    /// Only detaches handlers. Removing the controls from the host is left to BuildItems.
    /// </summary>
    private void ReleaseItems()
    {
        foreach (var presenter in _presenters.Items)
        {
            presenter.Control.PointerPressed -= OnItemPointerPressed;
        }
    }

    private void ResetAllItems()
    {
        _presenters.ResetAll();

        ScheduleOverflowUpdate();
    }

    /// <summary>
    /// A null or empty reply leaves _hasAppliedData unchanged.
    /// </summary>
    private void ApplyReply(Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object>>? data)
    {
        if (data == null || data.Count == 0)
        {
            return;
        }

        if (ApplySnapshot(data))
        {
            ScheduleOverflowUpdate();
        }

        _hasAppliedData = true;
    }

    /// <summary>
    /// The subscription covers every configured security, in spec order.
    /// </summary>
    private async Task StartRealtimeFeedAsync()
    {
        var securities = _specs.Select(spec => spec.Security).ToList();
        var reply = await _realtimeFeed.StartAsync(securities).ConfigureAwait(true);

        // The widget may have been stopped during the await. Discarding the reply then keeps a
        // stale snapshot off a stopped or rebuilt strip.
        if (!_isStarted)
        {
            return;
        }

        ApplyReply((Dictionary<GalvaRia.Model.Security, Dictionary<QuoteField, object>>?)reply?.data);
    }

    /// <summary>
    /// The |= operator does not short-circuit, so every entry is applied even after one reports a
    /// change.
    /// </summary>
    private bool ApplySnapshot(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<QuoteField, object>>> data)
    {
        var changed = false;
        foreach (var (security, fields) in data)
        {
            changed |= ApplyFields(security, fields);
        }

        return changed;
    }

    /// <summary>
    /// Pushes that arrive while the widget is stopped are dropped.
    /// </summary>
    private void EnqueuePushData(IEnumerable<Dictionary<QuoteField, object>> data)
    {
        if (!_isStarted)
        {
            return;
        }

        foreach (var fieldsDict in data)
        {
            // An entry without a Security value under full_code is dropped.
            if (TryResolveSecurity(fieldsDict, out var security))
            {
                // Newer values overwrite older ones field by field. For example, {latest=10,
                // rise=1%} followed by {latest=11} leaves {latest=11, rise=1%} pending.
                if (_pendingPushFieldsBySecurity.TryGetValue(security, out var pendingFields))
                {
                    foreach (var (field, value) in fieldsDict)
                    {
                        pendingFields[field] = value;
                    }
                }
                else
                {
                    // A new dictionary is stored, so later merges never write into the pushed
                    // object.
                    _pendingPushFieldsBySecurity[security] = new Dictionary<QuoteField, object>(fieldsDict);
                }
            }
        }

        // Only one flush is queued at a time, however many pushes arrive.
        if (_pushUpdateScheduled || _pendingPushFieldsBySecurity.Count == 0)
        {
            return;
        }

        _pushUpdateScheduled = true;
        // Background runs after the Render-priority posts from OnRealtimePushArrived. Queued
        // pushes therefore merge before a single flush applies them.
        Dispatcher.UIThread.Post(FlushPendingPushData, DispatcherPriority.Background);
    }

    private void FlushPendingPushData()
    {
        // The flag is cleared first so that any push enqueued after this point can schedule the
        // next flush.
        _pushUpdateScheduled = false;

        // A flush that runs after a stop discards what was buffered.
        if (!_isStarted)
        {
            _pendingPushFieldsBySecurity.Clear();
            return;
        }

        if (_pendingPushFieldsBySecurity.Count == 0)
        {
            return;
        }

        var changed = false;

        foreach (var kv in _pendingPushFieldsBySecurity)
        {
            changed |= ApplyFields(kv.Key, kv.Value);
        }

        _pendingPushFieldsBySecurity.Clear();
        _hasAppliedData = true;

        if (changed)
        {
            ScheduleOverflowUpdate();
        }
    }

    private void ClearPendingPushData()
    {
        _pushUpdateScheduled = false;
        _pendingPushFieldsBySecurity.Clear();
    }

    /// <summary>
    /// Merges the incoming fields into the cached set, then lets the presenter render from the full
    /// merged set. It returns the presenter's changed flag.
    /// </summary>
    private bool ApplyFields(GalvaRia.Model.Security security, Dictionary<QuoteField, object> fields)
    {
        if (!_latestFieldsBySecurity.TryGetValue(security, out var latestFields))
        {
            latestFields = new Dictionary<QuoteField, object>();
            _latestFieldsBySecurity[security] = latestFields;
        }

        // OnRiseTypeChanged passes the cached dictionaries back in, so this skips copying a
        // dictionary into itself.
        if (!ReferenceEquals(latestFields, fields))
        {
            foreach (var (field, value) in fields)
            {
                latestFields[field] = value;
            }
        }

        return _presenters.Apply(security, latestFields);
    }

    /// <summary>
    /// Posted to the UI thread, where all the pending and cached dictionaries are touched.
    /// </summary>
    private void OnRealtimePushArrived(IRealTimePushData pushData)
    {
        Dispatcher.UIThread.Post(() => EnqueuePushData((List<Dictionary<QuoteField, object>>)pushData.data), DispatcherPriority.Render);
    }

    /// <summary>
    /// Replays the cached fields so presenters can recompute under the new rise type. Nothing
    /// happens if no data has arrived yet.
    /// </summary>
    private void OnRiseTypeChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_latestFieldsBySecurity.Count == 0)
            {
                return;
            }

            if (ApplySnapshot(_latestFieldsBySecurity))
            {
                ScheduleOverflowUpdate();
            }
        }, DispatcherPriority.Background);
    }

    private static bool TryResolveSecurity(Dictionary<QuoteField, object> fields, out GalvaRia.Model.Security security)
    {
        // The full_code value must already be a Security object. Any other value yields false with
        // a null security.
        if (fields.TryGetValue(QuoteFields.full_code, out var fullCodeObj) && fullCodeObj is GalvaRia.Model.Security fc)
        {
            security = fc;
            return true;
        }

        security = null!;
        return false;
    }

    private void OnItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not BottomIndexItemControl control)
        {
            return;
        }

        // Only the left button selects. Other buttons fall through, so the root can still raise
        // its context menu.
        if (e.GetCurrentPoint(control).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
        {
            return;
        }

        var handled = _selectionDispatcher.Dispatch(
            control,
            control.Security,
            SecuritySelectionScopeKind.ClickScope,
            SecuritySelectionSource.UserClickSelect);

        if (!handled)
        {
            LogSelectionDebug($"Bottom index selection not handled, security={DescribeSecurity(control.Security)}");
        }

        // The press is marked handled even when the dispatcher does not handle it.
        e.Handled = true;
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Runs immediately on resize rather than through ScheduleOverflowUpdate.
        UpdateOverflow();
    }

    private void OnRootContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Any earlier menu is closed first, so at most one is open.
        CloseContextMenuPopup();

        var menuSurface = new FxContextMenuSurface(FxContextMenuVariant.Normal);

        var settingsItem = new FxContextMenuItem(FxContextMenuVariant.Normal, new FxItemConfig(), FxItemVariant.Primary)
        {
            Text = "指数显示设置",
        };
        settingsItem.Clicked += (_, _) =>
        {
            CloseContextMenuPopup();
            OpenSettingsWindow();
        };

        menuSurface.ItemsPanel.Children.Add(settingsItem);

        var popup = new FxPopup
        {
            Child = menuSurface,
            PlacementTarget = _root,
            Placement = PlacementMode.Pointer,
            IsLightDismissEnabled = true,
            IsOpen = true,
        };

        _contextMenuPopup = popup;
        // The identity check stops an older popup that closes late from clearing the reference to
        // a newer one.
        popup.Closed += (_, _) =>
        {
            if (ReferenceEquals(_contextMenuPopup, popup))
            {
                _contextMenuPopup = null;
            }
        };
        e.Handled = true;
    }

    private void CloseContextMenuPopup()
    {
        if (_contextMenuPopup == null)
        {
            return;
        }

        // Closing raises Closed after the reference is nulled below, so that handler's check fails
        // and changes nothing.
        _contextMenuPopup.IsOpen = false;
        _contextMenuPopup = null;
    }

    private async void OpenSettingsWindow()
    {
        try
        {
            // The dialog is seeded with the current specs. ApplyConfiguredItems receives the
            // edited list.
            var selectedItems = _specs
                .Select(spec => new BottomIndexSelectionItem(spec.Security, spec.Name))
                .ToList();

            var window = new BottomIndexSettingsWindow(selectedItems, ApplyConfiguredItems);
            // The dialog is modal when the widget sits in a Window and modeless otherwise.
            if (TopLevel.GetTopLevel(this) is Window ownerWindow)
            {
                await window.ShowDialog(ownerWindow).ConfigureAwait(true);
            }
            else
            {
                window.Show();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[BottomIndexWidget] 打开底部指数设置失败: {ex}");
        }
    }

    private void ApplyConfiguredItems(IReadOnlyList<BottomIndexSelectionItem> items)
    {
        var specs = items
            .Select(item => new BottomIndexSpec(item.Security, item.Name))
            .ToList();

        // The settings are saved before the rebuild.
        BottomIndexConfigStore.SaveFutures(specs);
        RebuildConfiguredItems(specs);
    }

    private void RebuildConfiguredItems(IReadOnlyList<BottomIndexSpec> specs)
    {
        // Captured first, because StopDataFeed clears _isStarted.
        var wasStarted = _isStarted;

        StopDataFeed();
        BuildItems(specs);
        UpdateOverflow();

        // Restarts only if the feed was running and the UI is ready. Since BuildItems cleared
        // _hasAppliedData, the restart resets the new presenters.
        if (wasStarted && IsUIStatusReady())
        {
            StartDataFeed();
        }
    }

    private void ScheduleOverflowUpdate()
    {
        if (_overflowUpdateScheduled)
        {
            return;
        }

        _overflowUpdateScheduled = true;
        // Background priority lets a burst of changes finish before a single layout pass.
        Dispatcher.UIThread.Post(() =>
        {
            _overflowUpdateScheduled = false;
            UpdateOverflow();
        }, DispatcherPriority.Background);
    }

    private void UpdateOverflow()
    {
        if (_presenters.Items.Count == 0)
        {
            return;
        }

        // Before layout the height is 0, so measuring uses unbounded height.
        var availableHeight = Bounds.Height > 0 ? Bounds.Height : double.PositiveInfinity;
        var availableWidth = Bounds.Width - (HorizontalPadding * 2);
        // Skips the pass until the widget has a usable width.
        if (availableWidth <= 0 || double.IsNaN(availableWidth))
        {
            return;
        }

        var consumedWidth = 0.0;
        for (var i = 0; i < _presenters.Items.Count; i++)
        {
            var control = _presenters.Items[i].Control;
            // Made visible before measuring, so a previously hidden item is measured at its real
            // size.
            control.IsVisible = true;
            control.Measure(new Size(double.PositiveInfinity, availableHeight));
            var itemWidth = Math.Ceiling(control.DesiredSize.Width);
            if (i > 0)
            {
                itemWidth += ItemSpacing;
            }

            // The first item is always shown. There is no break, so a later narrower item can
            // still fit after a wider one was hidden. With 300 available and widths 100, 100, 100,
            // 10, the totals are 100, 244.1, third hidden (388.2), then 298.2, so the fourth
            // shows.
            var fits = i == 0 || consumedWidth + itemWidth <= availableWidth;
            control.IsVisible = fits;
            if (fits)
            {
                consumedWidth += itemWidth;
            }
        }
    }

    private static void LogSelectionDebug(string message)
    {
        if (!LogHelper.Quote.EnableDebugLog)
        {
            return;
        }

        LogHelper.Quote.LogDebug($"[BottomIndexWidget] {message}");
    }

    /// <summary>
    /// Gives "&lt;invalid&gt;" for a null or bad security instead of calling ToString on it.
    /// </summary>
    private static string DescribeSecurity(GalvaRia.Model.Security security)
    {
        if (!GalvaRia.Model.Security.IsNullOrBad(security))
        {
            return security.ToString();
        }

        return "<invalid>";
    }
}

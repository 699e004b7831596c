/*
 * Connects the chart host's pointer input, render passes and events to a drawing manager and an
 * interaction controller, which are created in OnAttached and dropped in OnDetached. Render
 * records each panel's plot area, Y axis and indicator, and pointer handlers use that record to
 * find the panel under the pointer before the controller sees the event. Edits the manager commits
 * are turned into cloud mutations and queued in order on a background task chain. Cloud snapshots
 * come in through a binding registry, are parsed off the UI thread and applied on it after
 * revision and scope checks. A separate flow turns a clicked or supplied price into a price-warn
 * request. Detaching flushes persistence and hands the unfinished work to a background registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.CloudWarn;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.AI;
using GalvaRia.Widgets.Component.Chart.Drawing.Interaction;
using GalvaRia.Widgets.Component.Chart.Drawing.Persistence;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;
using GalvaRia.Widgets.Component.Chart.Drawing.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Plugin
{
    /// <summary>
    /// 画线工具插件（二级菜单子工具、属性弹窗、Undo/Redo）。
    /// </summary>
    public sealed partial class DrawingToolPlugin : IChartPlugin, IPointerInputInterceptor, IAIDrawingConfigAdapter, IDrawingFeatureUi
    {
        /// <summary>
        /// Largest gap between two press timestamps for IsDoubleClick to treat them as one double
        /// click; it is compared with the raw difference of PointerEventArgs.Timestamp values.
        /// </summary>
        private const ulong DoubleClickThresholdMs = 420;
        /// <summary>
        /// Pixel radius for a double click; IsDoubleClick compares squared distances, so the second
        /// press must fall within 6 * 6 = 36 squared pixels of the first.
        /// </summary>
        private const double DoubleClickMaxDistance = 6;
        /// <summary>
        /// IsDeleteAllDrawingRequest trims the payload and ignores case, so " ALL " also asks for
        /// delete-all, while an empty payload deletes only the selection.
        /// </summary>
        private const string DeleteAllDrawingPayload = "all";
        /// <summary>
        /// Used both as the toast duration in ShowLockedTip and as the timer interval that removes
        /// the overlay tip in ShowLockedTipCore.
        /// </summary>
        private const int LockedTipDurationMs = 2000;
        private const double SelectionHandleBodySize = 10;
        private const double SelectionHandleBorderThickness = 1.5;
        private const double SelectionHandleHaloExtent = 4;
        /// <summary>
        /// 10 + 4 * 2 = 18 pixels. It sets the side of the square halo behind non-free handles and
        /// how far PositionTipAtPoint lifts hover tips above their point.
        /// </summary>
        private const double SelectionHandleHaloSize = SelectionHandleBodySize + SelectionHandleHaloExtent * 2;
        /// <summary>
        /// Twice the 5.75 ring radius in DrawSelectionHandle, so a square handle's outline matches
        /// the size of a round handle's ring.
        /// </summary>
        private const double SelectionHandleOutlineSize = 11.5;
        /// <summary>
        /// A snapshot apply is logged as slow when its total time, dispatcher wait, apply time or
        /// replot request time reaches this many milliseconds.
        /// </summary>
        private const long SlowSnapshotApplyThresholdMilliseconds = 50;
        /// <summary>
        /// ObserveDetachedWorkAsync logs a warning when draining persistence and the mutation queue
        /// after detach takes at least this long.
        /// </summary>
        private const long SlowDetachedDrainThresholdMilliseconds = 250;
        /// <summary>
        /// 50 squared; magnet snapping only accepts a candle price point within 50 pixels of the
        /// pointer.
        /// </summary>
        private const double MagnetSnapDistanceSquared = 2500;

        /// <summary>
        /// Created in OnAttached and set to null in OnDetached; most members check for null and
        /// then do nothing, so the plugin is inert while detached.
        /// </summary>
        private DrawingToolManager? _manager;
        private DrawingInteractionController? _controller;
        /// <summary>
        /// The overlay canvas. GetLocalPosition measures pointer positions against it first, so
        /// they share one coordinate space with the overlay tips.
        /// </summary>
        private Visual? _hostVisual;
        /// <summary>
        /// The single transient message tip and its canvas and timer; ShowLockedTipCore removes any
        /// existing tip before adding a new one.
        /// </summary>
        private Control? _lockedTipControl;
        private Canvas? _lockedTipCanvas;
        private DispatcherTimer? _lockedTipTimer;
        /// <summary>
        /// Identifies the anchor or extra handle the current hover tip describes, so
        /// UpdateAnchorHoverTip can reuse the control and only refresh its text and position.
        /// </summary>
        private Control? _anchorHoverTipControl;
        private Canvas? _anchorHoverTipCanvas;
        private string _anchorHoverTipItemId = string.Empty;
        private int _anchorHoverTipIndex = -1;
        private bool _anchorHoverTipIsExtraHandle;
        /// <summary>
        /// The hovered control point last seen. RenderDrawingItem highlights it, and pointer
        /// handlers compare it before and after an event to decide whether to replot.
        /// </summary>
        private string _hoveredControlPointItemId = string.Empty;
        private int _hoveredAnchorIndex = -1;
        private int _hoveredExtraHandleIndex = -1;
        /// <summary>
        /// Set from DrawingMagnetChanged and read by ResolveSnappedPoint and
        /// RenderMagnetSnapGuideLine.
        /// </summary>
        private bool _isMagnetEnabled;
        /// <summary>
        /// Keyed by SubChartIndex, where -1 is the main plot. Render writes it under the lock and
        /// TryResolvePlotContext reads it, so input only works on panels that have been rendered.
        /// </summary>
        private readonly Dictionary<int, (Rect plotArea, IYAxisConverter yAxisConverter, string indicatorId, string indicatorKey)> _panelRenderContext = new();
        private readonly object _panelRenderContextLock = new();
        /// <summary>
        /// Set for the length of one pointer event by SetActiveInputContext and cleared when its
        /// scope is disposed. ResolveSnappedPoint reads it when the controller calls back during
        /// that event.
        /// </summary>
        private IYAxisConverter? _activeInputYAxis;
        private Rect? _activeInputPlotArea;
        /// <summary>
        /// Remembers the previous press for IsDoubleClick; _hasLastPress is cleared after a
        /// detected pair so a third press starts a new pair.
        /// </summary>
        private ulong _lastPressTimestamp;
        private Point _lastPressPosition;
        private bool _hasLastPress;
        /// <summary>
        /// Set on security or period change and cleared on DataLoaded. While it is set, Render
        /// draws nothing and pointer handlers decline events, so drawings of the old context are
        /// not shown on new data.
        /// </summary>
        private bool _suspendRenderingUntilDataLoaded;
        /// <summary>
        /// True while waiting for a click that places a cloud-warn line; TryHandlePressed submits
        /// on the next left press and TryHandleMoved moves the preview.
        /// </summary>
        private bool _pendingCloudWarnLine;
        /// <summary>
        /// Screen point and display price of the preview line. RenderPendingCloudWarnPreview needs
        /// both before it draws.
        /// </summary>
        private Point? _pendingCloudWarnPreviewPoint;
        private double? _pendingCloudWarnPreviewPrice;
        /// <summary>
        /// True from submission until CompleteCloudWarnSubmissionPreview runs. New cloud-warn
        /// requests are ignored in this time, and a tool change keeps the preview.
        /// </summary>
        private bool _isSubmittingCloudWarnLine;
        /// <summary>
        /// The mode state last reported to the host; SetCloudWarnDrawingMode raises the event only
        /// when it changes.
        /// </summary>
        private bool _isCloudWarnDrawingModeActive;
        private IDrawLineCloudSyncService? _cloudSyncService;
        private DrawLineCloudBindingRegistry? _cloudBindingRegistry;
        /// <summary>
        /// Keep warnings about unsupported indicators and line types to one per value;
        /// ClearCloudBindings empties them on context change.
        /// </summary>
        private readonly HashSet<string> _unsupportedCloudIndicators = new(StringComparer.Ordinal);
        private readonly HashSet<int> _unsupportedCloudLineTypes = new();
        /// <summary>
        /// Tail of a chain of continuations. Each queued batch runs after the previous one, so
        /// batches reach EnqueueBatch in commit order.
        /// </summary>
        private readonly object _localMutationQueueLock = new();
        private Task _localMutationQueueTail = Task.CompletedTask;
        private readonly DrawingFeatureUiCoordinator _uiCoordinator;
        private readonly IAIDrawingEditor _aiEditor;
        private readonly Func<string, Task<string>>? _checkSensitiveWordAsync;
        private IOverlayUIContainer? _overlayContainer;

        public DrawingToolPlugin()
            : this(null)
        {
        }

        /// <summary>
        /// A null checker leaves the controller on its default sensitive-word service.
        /// </summary>
        internal DrawingToolPlugin(Func<string, Task<string>>? checkSensitiveWordAsync)
        {
            // A null checker is passed on to the controller unchanged.
            _checkSensitiveWordAsync = checkSensitiveWordAsync;
            // Both helpers call back into this instance, so they are built before any host call
            // can reach them.
            _aiEditor = new PluginDrawingEditor(this);
            _uiCoordinator = new DrawingFeatureUiCoordinator(this);
        }

        public ChartPluginType PluginType => ChartPluginType.DrawLine;
        public ChartRenderLayer RenderLayer => ChartRenderLayer.Drawing;
        public IChartDataProvider? DataProvider { get; set; }
        public IChartViewContext? ViewContext { get; set; }
        /// <summary>
        /// A cross cursor while a tool is active, else whatever the controller asks for, and an
        /// arrow when detached.
        /// </summary>
        public StandardCursorType? RequestedCursorType =>
            _manager?.ActiveToolType != null
                ? StandardCursorType.Cross
                : _controller?.RequestedCursorType ?? StandardCursorType.Arrow;
        public IOverlayUIContainer? OverlayUIContainer
        {
            get => _overlayContainer;
            // Setting the container also refreshes the visual that pointer positions are measured
            // against.
            set
            {
                _overlayContainer = value;
                _hostVisual = value?.GetCanvas();
            }
        }
        public ChartRenderScope RenderScope => ChartRenderScope.AllPanels;
        /// <summary>
        /// Events the host forwards to ReceiveHostEvent.
        /// </summary>
        public IReadOnlyList<ChartEventType> NeededEvents { get; } = new[]
        {
            ChartEventType.ThemeChanged,
            ChartEventType.ViewPortChanged,
            ChartEventType.SecurityChanged,
            ChartEventType.PeriodChanged,
            ChartEventType.IndicatorParamsChanged,
            ChartEventType.IndicatorActivated,
            ChartEventType.IndicatorDeactivated,
            ChartEventType.LayerDisplayChanged,
            ChartEventType.DrawingToolChanged,
            ChartEventType.DrawingCloudWarnRequested,
            ChartEventType.DrawingVisibilityChanged,
            ChartEventType.DrawingMagnetChanged,
            ChartEventType.ChartSizeChanged,
            ChartEventType.DrawingContinuousChanged,
            ChartEventType.DrawingCrossPeriodChanged,
            ChartEventType.DrawingLockToggled,
            ChartEventType.DrawingDeleteSelected,
            ChartEventType.DrawingItemStyleChanged,
            ChartEventType.DrawingItemPreviewChanged,
            ChartEventType.DataLoaded,
            ChartEventType.DataLoaded,
            ChartEventType.CandleAppended,
        };
        public event ChartNotifyHostHandler? NotifyHost;

        public void OnAttached()
        {
            // The manager gets lambdas rather than values, so it reads DataProvider and
            // ViewContext at call time and sees values the host assigns later.
            _manager = new DrawingToolManager(() => DataProvider, () => ViewContext);
            // Commits from the manager feed the cloud sync path in OnLocalMutationsCommitted.
            _manager.LocalMutationsCommitted += OnLocalMutationsCommitted;
            _controller = new DrawingInteractionController(_manager, _checkSensitiveWordAsync);
            _controller.LockedInteractionRequested += OnLockedInteractionRequested;
            _controller.ActiveToolChanged += OnControllerActiveToolChanged;
            _controller.TextEditingCompleted += OnTextEditingCompleted;
            // The snapper and the visibility filter let the controller use this plugin's magnet
            // logic and cross-period rule while it hit-tests and edits.
            _controller.SetOverlayContainer(_overlayContainer);
            _controller.SetPointSnapper(ResolveSnappedPoint);
            _controller.SetItemVisibilityFilter(IsDrawingItemVisibleInCurrentPeriod);
            // Cloud sync is optional; without the service, no registry is built, local commits are
            // not queued and snapshots never arrive.
            _cloudSyncService = ServiceLocator.TryGetService<IDrawLineCloudSyncService>();
            if (_cloudSyncService is not null)
            {
                _cloudBindingRegistry = new DrawLineCloudBindingRegistry(
                    _cloudSyncService,
                    OnCloudSnapshot);
                // The session start is not awaited, so attaching does not block on it.
                _ = _cloudSyncService.StartSessionAsync();
            }
            // Loads drawings at once if security and period are already known; otherwise the
            // DataLoaded event does it later.
            TryLoadCurrentSecurity();
        }

        public void OnDetached()
        {
            // UI teardown comes first so no popup acts on the controller while it is being
            // dropped.
            _uiCoordinator.Dispose();
            if (_controller is not null)
            {
                // Selection is cleared before unsubscribing, so selection side effects still run
                // with the handlers attached.
                _controller.ClearSelection("detach");
                _controller.LockedInteractionRequested -= OnLockedInteractionRequested;
                _controller.ActiveToolChanged -= OnControllerActiveToolChanged;
                _controller.TextEditingCompleted -= OnTextEditingCompleted;
            }
            var persistenceTask = Task.CompletedTask;
            if (_manager is not null)
            {
                _manager.LocalMutationsCommitted -= OnLocalMutationsCommitted;
                // Save queues the current state; FlushPendingPersistenceAsync returns the task
                // that finishes writing it.
                _manager.Save();
                persistenceTask = _manager.FlushPendingPersistenceAsync();
            }
            // The queue tail is captured under its lock so the detach drain waits for every batch
            // queued so far.
            var localMutationTask = CaptureLocalMutationQueue();
            // Detach does not wait; the registry tracks the drain, and ObserveDetachedWorkAsync
            // logs slow or failed drains.
            DrawLineBackgroundWorkRegistry.Track(
                ObserveDetachedWorkAsync(persistenceTask, localMutationTask));
            ClearCloudBindings();
            _cloudBindingRegistry?.Dispose();
            _cloudBindingRegistry = null;
            ClearLockedTip();
            ClearAnchorHoverTip();
            // After this reset every pointer handler and ReceiveHostEvent return early until
            // OnAttached runs again.
            _manager = null;
            _cloudSyncService = null;
            _controller = null;
            _hostVisual = null;
            _hasLastPress = false;
            _isMagnetEnabled = false;
            _pendingCloudWarnLine = false;
            _isSubmittingCloudWarnLine = false;
            _isCloudWarnDrawingModeActive = false;
            ClearPendingCloudWarnPreview();
            _suspendRenderingUntilDataLoaded = false;
            lock (_panelRenderContextLock)
            {
                _panelRenderContext.Clear();
            }

            ClearActiveInputContext();
        }

        public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
        {
            // Host events are ignored while detached.
            if (_manager is null) return;

            // Arms click placement of a cloud-warn line: selection, tips and the active tool are
            // cleared so the next left press in TryHandlePressed places the warn.
            if (type == ChartEventType.DrawingCloudWarnRequested)
            {
                // A request already in flight blocks a second one until
                // CompleteCloudWarnSubmissionPreview resets the flag.
                if (_isSubmittingCloudWarnLine)
                {
                    return;
                }
                ClearPendingCloudWarnPreview();
                _pendingCloudWarnLine = true;
                _controller?.ClearSelection(type.ToString());
                NotifySelectionCleared();
                ClearAnchorHoverTip();
                ClearLockedTip();
                _manager.ActivateTool(null);
                SetCloudWarnDrawingMode(true);
                RequestReplot();
                return;
            }

            // Price-based warn: the price comes with the event, so no click placement is armed and
            // the request is sent at once.
            if (type == ChartEventType.DrawingCloudWarnAtPriceRequested)
            {
                if (args is not DrawingCloudWarnAtPriceEventArgs priceArgs)
                {
                    return;
                }
                if (_isSubmittingCloudWarnLine)
                {
                    return;
                }
                var latestPrice = priceArgs.Price;
                // An invalid price shows a centred tip and leaves the current state alone.
                if (!CloudWarnPriceValidation.IsValid(DataProvider?.CurrentSecurity, latestPrice))
                {
                    ShowLockedTipMessage("画线预警价格无效");
                    return;
                }
                ClearPendingCloudWarnPreview();
                // Placement mode is turned off because the price is already known; only the
                // submitting flag keeps the warn state active.
                _pendingCloudWarnLine = false;
                _controller?.ClearSelection(type.ToString());
                NotifySelectionCleared();
                ClearAnchorHoverTip();
                ClearLockedTip();
                _manager.ActivateTool(null);
                SetCloudWarnDrawingMode(true);
                _isSubmittingCloudWarnLine = true;
                _pendingCloudWarnPreviewPrice = latestPrice;
                LogHelper.Quote.LogInfo(
                    $"[CloudWarn] Crosshair quick warn submitted: price={latestPrice.ToString(CultureInfo.InvariantCulture)}");
                // Fire-and-forget; AddCloudWarnAtPriceAsync posts its own completion back to the
                // UI thread.
                _ = AddCloudWarnAtPriceAsync(latestPrice);
                RequestReplot();
                return;
            }

            // A tool change cancels cloud-warn placement. An empty payload deactivates tools, a
            // payload naming a DrawingToolType activates it, and an unparsable payload leaves the
            // current tool as it is.
            if (type == ChartEventType.DrawingToolChanged)
            {
                if (args is DrawingEventArgs activateArgs)
                {
                    _pendingCloudWarnLine = false;
                    SetCloudWarnDrawingMode(false);
                    // While a submission is in flight its preview is kept, so it stays on screen
                    // until the request finishes.
                    if (!_isSubmittingCloudWarnLine)
                    {
                        ClearPendingCloudWarnPreview();
                    }
                    _controller?.ClearSelection(type.ToString());
                    NotifySelectionCleared();
                    ClearAnchorHoverTip();
                    if (string.IsNullOrEmpty(activateArgs.StringPayload))
                    {
                        _manager.ActivateTool(null);
                    }
                    else if (Enum.TryParse<DrawingToolType>(activateArgs.StringPayload, out var toolType))
                    {
                        _manager.ActivateTool(toolType);
                    }
                    RequestReplot();
                }
            }
            else if (type == ChartEventType.DrawingVisibilityChanged)
            {
                // Payload rules: empty or blank toggles, a bool string such as "True" sets it, and
                // "1"/"on"/"yes" or "0"/"off"/"no" set it. Other text keeps the current value.
                // Unlike ParseBoolPayload, these word forms are not trimmed.
                if (args is DrawingEventArgs toggleVisArgs)
                {
                    var visible = _manager.DrawingsVisible;
                    if (string.IsNullOrWhiteSpace(toggleVisArgs.StringPayload))
                    {
                        visible = !visible;
                    }
                    else if (bool.TryParse(toggleVisArgs.StringPayload, out var explicitVisible))
                    {
                        visible = explicitVisible;
                    }
                    else if (toggleVisArgs.StringPayload is "1" or "on" or "yes")
                    {
                        visible = true;
                    }
                    else if (toggleVisArgs.StringPayload is "0" or "off" or "no")
                    {
                        visible = false;
                    }
                    _manager.SetDrawingsVisible(visible);
                    // Hiding drawings also ends placement mode and selection, since Render and
                    // input are disabled while hidden.
                    if (!visible)
                    {
                        _pendingCloudWarnLine = false;
                        SetCloudWarnDrawingMode(false);
                        _controller?.ClearSelection(type.ToString());
                        ClearAnchorHoverTip();
                    }
                    RequestReplot();
                }
            }
            else if (type == ChartEventType.DrawingMagnetChanged)
            {
                if (args is DrawingEventArgs toggleMagnetArgs)
                {
                    // ParseBoolPayload keeps the current value when the payload is empty or not
                    // recognized.
                    _isMagnetEnabled = ParseBoolPayload(toggleMagnetArgs.StringPayload, _isMagnetEnabled);
                }
            }
            else if (type == ChartEventType.DrawingContinuousChanged)
            {
                if (args is DrawingEventArgs toggleContinuousArgs)
                {
                    if (_controller is not null)
                    {
                        _controller.IsContinuousMode = ParseBoolPayload(toggleContinuousArgs.StringPayload, _controller.IsContinuousMode);
                    }
                }
            }
            else if (type == ChartEventType.DrawingCrossPeriodChanged)
            {
                if (args is DrawingEventArgs toggleCrossPeriodArgs)
                {
                    // Changes the default for new drawings; selection is cleared so a popup does
                    // not show a stale cross-period value.
                    _manager.SetDefaultCrossPeriod(
                        ParseBoolPayload(toggleCrossPeriodArgs.StringPayload, _manager.DefaultIsCrossPeriod));
                    _controller?.ClearSelection(type.ToString());
                    NotifySelectionCleared();
                    RequestReplot();
                }
            }
            else if (type == ChartEventType.DrawingLockToggled)
            {
                // Replots only when the controller reports that a lock state changed.
                if (_controller?.ToggleSelectedLock() == true)
                {
                    RequestReplot();
                }
            }
            else if (type == ChartEventType.DrawingDeleteSelected)
            {
                // A payload of "all" clears stored scopes and cloud lines too; any other payload
                // deletes only the current selection.
                if (args is DrawingEventArgs toggleDeleteArgs && IsDeleteAllDrawingRequest(toggleDeleteArgs))
                {
                    DeleteAllDrawingScopes();
                    return;
                }
                if (_controller?.DeleteSelected() == true)
                {
                    RequestReplot();
                    ClearAnchorHoverTip();
                }
            }
            else if (type == ChartEventType.DrawingItemStyleChanged)
            {
                if (args is DrawingFeatureEventArgs styleArgs)
                {
                    if (styleArgs.Item is { } item)
                    {
                        // A null PreviousIsCrossPeriod means the sender did not report the old
                        // value, so the change is treated as a plain modification.
                        var wasCrossPeriod = styleArgs.PreviousIsCrossPeriod ?? item.IsCrossPeriod;
                        var crossPeriodChanged = styleArgs.PreviousIsCrossPeriod is not null
                                                 && wasCrossPeriod != item.IsCrossPeriod;
                        if (crossPeriodChanged)
                        {
                            LogHelper.Quote.LogInfo(
                                $"[DrawLineSync][CrossPeriodPropertyCommitted] line={CreateDiagnosticHash(item.CloudLineId?.ToString() ?? item.Id)}, " +
                                $"from={wasCrossPeriod}, to={item.IsCrossPeriod}, sourcePeriod={item.SourcePeriod}");
                        }
                        // Text-edit style is refreshed before the manager applies the style, so an
                        // open text editor matches the committed item.
                        _controller?.RefreshTextEditStyle(item);
                        _manager.ApplyStyleFrom(item, styleArgs.ApplyToNewLines);
                        // A cross-period change moves the item between period scopes, so it needs
                        // its own commit with the old flag instead of a plain modification.
                        if (crossPeriodChanged)
                        {
                            _manager.CommitItemCrossPeriodChanged(item, wasCrossPeriod);
                        }
                        else
                        {
                            _manager.CommitItemModified(item);
                        }
                    }
                }
                RequestReplot();
            }
            else if (type == ChartEventType.DrawingItemPreviewChanged)
            {
                // A live preview changes what is drawn without committing, so no undo entry or
                // cloud mutation follows from this branch.
                if (args is DrawingFeatureEventArgs liveArgs)
                {
                    if (liveArgs.Item is { } liveItem)
                    {
                        _manager.ApplyLivePreviewFrom(liveItem);
                    }
                }
                RequestReplot();
            }
            else if (type == ChartEventType.IndicatorParamsChanged ||
                     type == ChartEventType.IndicatorActivated ||
                     type == ChartEventType.IndicatorDeactivated)
            {
                // Indicator changes can move or replace panels, so selection and the panel
                // contexts are cleared; Render records them again on the next pass.
                if (args is IndicatorEventArgs indicatorArgs)
                {
                    if (type == ChartEventType.IndicatorDeactivated)
                    {
                        // A deactivated indicator's cloud bindings are dropped so later snapshots
                        // for it are not applied.
                        _cloudBindingRegistry?.RemoveIndicator(indicatorArgs.IndicatorId);
                    }
                    _controller?.ClearSelection(type.ToString());
                    NotifySelectionCleared();
                    ClearAnchorHoverTip();
                    lock (_panelRenderContextLock)
                    {
                        _panelRenderContext.Clear();
                    }
                }
            }
            else if (type == ChartEventType.SecurityChanged ||
                     type == ChartEventType.PeriodChanged)
            {
                // Current drawings are saved under the old context, and rendering and input stop
                // until DataLoaded brings the new data.
                _suspendRenderingUntilDataLoaded = true;
                ClearCloudBindings();
                _manager.Save();
                _controller?.ClearSelection(type.ToString());
                NotifySelectionCleared();
                ClearAnchorHoverTip();
                RequestReplot();
            }
            else if (type == ChartEventType.DataLoaded)
            {
                // Loads drawings for the new security and period before rendering resumes, so the
                // first new frame already shows them.
                TryLoadCurrentSecurity();
                _suspendRenderingUntilDataLoaded = false;
                RequestReplot();
            }
        }

        private static bool IsDeleteAllDrawingRequest(DrawingEventArgs args)
        {
            return string.Equals(
                args.StringPayload?.Trim(),
                DeleteAllDrawingPayload,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes drawings in three places: the loaded items through the controller, every stored
        /// scope in the background, and the cloud lines of the current security. The current scope
        /// is read before deleting, so the cloud request targets the context in view.
        /// </summary>
        private void DeleteAllDrawingScopes()
        {
            var manager = _manager;
            if (manager is null)
            {
                return;
            }
            var hasCurrentScope = manager.TryGetCurrentScope(out var currentSecurity, out var currentPeriod);

            // Locked items are left in place; the result reports whether any were deleted and
            // whether any were locked.
            var localDeleteAll = _controller?.DeleteAll()
                                 ?? new ClearAllResult(false, false);
            if (localDeleteAll.HasDeletedItems)
            {
                RequestReplot();
                ClearAnchorHoverTip();
            }
            if (localDeleteAll.HasLockedItems)
            {
                ShowLockedTipMessage("存在锁定画线，请先解锁后再删除");
            }

            // ClearStoredScopesAsync may throw before it returns a task, so that failure is logged
            // here rather than reaching the host.
            try
            {
                var storedDeleteAllTask = manager.ClearStoredScopesAsync();
                DrawLineBackgroundWorkRegistry.Track(ObserveStoredScopeCleanupAsync(
                    manager,
                    storedDeleteAllTask,
                    localDeleteAll.HasLockedItems));
            }
            catch (Exception cloudEx)
            {
                LogHelper.Quote.LogError(
                    $"[DrawLineSync][LocalDeleteAllQueueFailed] error={cloudEx.GetType().Name}");
            }

            // The cloud request covers the current security in its non-cross-period form; without
            // a sync service or a known scope it is skipped.
            if (_cloudSyncService is not null && hasCurrentScope
                                              && currentSecurity is not null
                                              && currentPeriod is not null)
            {
                try
                {
                    _cloudSyncService.EnqueueDeleteAllUnlocked(
                        new DrawLineCloudDeleteAllScope(
                            currentSecurity.Market.ToString(),
                            currentSecurity.Code.ToString(),
                            DrawLineCloudProtocol.ResolvePeriod(currentPeriod, isCrossPeriod: false)));
                }
                catch (Exception cloudEx)
                {
                    LogHelper.Quote.LogError(
                        $"[DrawLineSync][DeleteAllQueueFailed] security={CreateDiagnosticHash($"{currentSecurity.Market}|{currentSecurity.Code}")}, " +
                        $"error={cloudEx.GetType().Name}");
                }
            }
        }

        /// <summary>
        /// Waits for stored-scope cleanup and reports the result. The await may resume off the UI
        /// thread, so the tip is posted back. It is shown only when no locked tip was shown already
        /// and this manager is still the attached one.
        /// </summary>
        private async Task ObserveStoredScopeCleanupAsync(
            DrawingToolManager manager,
            Task<ClearStoredDrawingScopesResult> cleanupTask,
            bool lockedTipAlreadyShown)
        {
            try
            {
                var storedDeleteAll = await cleanupTask.ConfigureAwait(false);
                if (storedDeleteAll.FailedFileCount > 0)
                {
                    LogHelper.Quote.LogError(
                        $"[DrawLineSync][LocalDeleteAllIncomplete] failedFiles={storedDeleteAll.FailedFileCount}");
                }
                if (!lockedTipAlreadyShown && storedDeleteAll.LockedCount > 0)
                {
                    Dispatcher.UIThread.Post(
                        () =>
                        {
                            // A detach or reattach during cleanup replaces _manager, and then the
                            // tip would belong to a context that is gone.
                            if (ReferenceEquals(_manager, manager))
                            {
                                ShowLockedTipMessage("存在锁定画线，请先解锁后再删除");
                            }
                        });
                }
            }
            catch (Exception cleanupEx)
            {
                LogHelper.Quote.LogError(
                    $"[DrawLineSync][LocalDeleteAllFailed] error={cleanupEx.GetType().Name}");
            }
        }

        /// <summary>
        /// Turns a toggle payload into a bool with a fallback. For example " off " is trimmed and
        /// gives false, "True" gives true, and "maybe" or an empty payload returns the fallback.
        /// </summary>
        private static bool ParseBoolPayload(string? payload, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return fallback;
            }
            if (bool.TryParse(payload, out var parsed))
            {
                return parsed;
            }
            return payload.Trim() switch
            {
                "1" or "on" or "yes" => true,
                "0" or "off" or "no" => false,
                _ => fallback,
            };
        }

        /// <summary>
        /// Called for each panel. It draws the committed items scoped to this panel's indicator,
        /// then the unfinished item, then the cloud-warn preview and the magnet guide line, so the
        /// last two appear on top.
        /// </summary>
        public void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            if (_manager is null || _suspendRenderingUntilDataLoaded
                || !_manager.DrawingsVisible
                || ViewContext is null || ctx.PlotArea.Width <= 0 || ctx.PlotArea.Height <= 0)
                return;

            // Records this panel's context so later pointer events can resolve it, and makes sure
            // its indicator scope and cloud targets exist.
            RegisterRenderContext(ctx);

            var projection = new ChartDrawingProjection(ViewContext, DataProvider, ctx.PlotArea, ctx.YAxisConverter);
            // Display settings are read lazily, only once a cross-period item appears in this
            // pass.
            ChartDisplaySettings? display = null;
            foreach (var item in _manager.Items)
            {
                if (!item.IsVisible || !DrawingToolManager.IsInIndicatorScope(item, ctx.DrawingIndicatorId))
                    continue;
                // Items whose protocol anchors are not yet resolved get a hydration attempt;
                // CanRenderDrawingItem still skips any that stay pending.
                if (DrawingProtocolAnchorMapper.IsPending(item))
                {
                    _manager.TryHydrateProtocolAnchors(item);
                }
                if (item.IsCrossPeriod)
                {
                    display ??= ChartDisplaySettings.Instance;
                    if (!CrossPeriodDrawingVisibility.ShouldRender(
                            item,
                            DataProvider?.CurrentPeriod,
                            display))
                    {
                        continue;
                    }
                }
                // Selected items are drawn with their handles.
                RenderDrawingItem(dc, item, projection, item.IsSelected);
            }

            // 当前正在绘制的待完成图元（尚未插入主列表）也属于当前面板画面，不能跨面板渲染。
            var pending = _controller?.PendingItem;
            // The unfinished item always gets handles, but only once it has at least one key
            // point.
            if (pending is not null && DrawingToolManager.IsInIndicatorScope(pending, ctx.DrawingIndicatorId)
                                 && pending.KeyPoints.Count > 0)
            {
                RenderDrawingItem(dc, pending, projection, true);
            }

            RenderPendingCloudWarnPreview(dc, ctx);
            RenderMagnetSnapGuideLine(dc);
        }

        /// <summary>
        /// Given to the controller as its item filter, so hit-testing hides cross-period items by
        /// the same rule Render uses.
        /// </summary>
        private bool IsDrawingItemVisibleInCurrentPeriod(DrawingItem item)
        {
            if (!item.IsCrossPeriod)
            {
                return true;
            }

            return CrossPeriodDrawingVisibility.ShouldRender(
                item,
                DataProvider?.CurrentPeriod,
                ChartDisplaySettings.Instance);
        }

        /// <summary>
        /// Handles a press in this order: gates for detached, suspended or hidden state,
        /// outside-click text commit, panel resolution, cloud-warn placement, right button, double
        /// click, then a normal mouse down. Returning false lets the chart handle the event.
        /// </summary>
        public bool TryHandlePressed(PointerPressedEventArgs e)
        {
            if (_manager is null || _controller is null) return false;
            if (ViewContext is null || _suspendRenderingUntilDataLoaded || !_manager.DrawingsVisible)
            {
                ResetPointerHoverState();
                return false;
            }
            // With no placement, no tool, no selection and no items, nothing can react to the
            // press, so the event goes to the chart.
            if (!_pendingCloudWarnLine && _manager.ActiveToolType == null && _controller.SelectedItem == null && _manager.Items.Count == 0)
            {
                _controller.ResetRequestedCursor();
                return false;
            }

            var pos = GetLocalPosition(e);
            // Right-click cancels placement before the panel is resolved, so it works even outside
            // a plot area.
            if (IsRightButtonPressed(e) && _pendingCloudWarnLine)
            {
                CancelPendingCloudWarnPlacement();
                e.Handled = true;
                RequestReplot();
                return true;
            }
            if (!IsRightButtonPressed(e) && e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                // A left press outside an open text editor only commits the text. The press is
                // consumed, and the double-click state is cleared so the next press does not pair
                // with this one.
                if (_controller.TrySubmitTextInputFromOutsideClick())
                {
                    _hasLastPress = false;
                    e.Handled = true;
                    return true;
                }
            }
            if (!TryResolvePlotContext(pos, out var plotArea, out var yAxisConverter, out var drawingIndicatorId, out var drawingIndicatorKey))
            {
                ResetPointerHoverState();
                return false;
            }

            // 入口固定，避免指针移动跨面板触发工具预览/线段后放串位。
            _controller.SetActiveIndicatorId(drawingIndicatorId);
            _manager.SetActiveIndicatorScope(drawingIndicatorId, drawingIndicatorKey);

            // The scope clears the active input context when the method returns, so the
            // controller's snapper sees this panel's area and axis during the calls below.
            using var _ = SetActiveInputContext(plotArea, yAxisConverter);
            var projection = new ChartDrawingProjection(ViewContext, DataProvider, plotArea, yAxisConverter);
            ClearAnchorHoverTip();
            if (_pendingCloudWarnLine)
            {
                // -1 marks the main plot and 0 stands for any sub panel; the cloud-warn methods
                // only check for -1.
                var cloudWarnSubChartIndex = ViewContext.MainPlotArea.Contains(pos)
                    ? -1
                    : 0;
                return TrySubmitCloudWarnAtPoint(pos, cloudWarnSubChartIndex, projection);
            }

            // A right press first cancels an unfinished drawing while keeping the tool. With only
            // a tool active the press is swallowed, and otherwise it passes through.
            if (IsRightButtonPressed(e))
            {
                if (_controller.CancelPendingButKeepActiveTool())
                {
                    e.Handled = true;
                    RequestReplot();
                    NotifySelectionCleared();
                    return true;
                }
                if (_manager.ActiveToolType != null)
                {
                    e.Handled = true;
                    return true;
                }

                return false;
            }

            // The second press of a pair goes to OnDoubleClick instead of OnMouseDown.
            if (IsDoubleClick(e, pos))
            {
                var doubleClickHandled = _controller.OnDoubleClick(pos, projection);
                if (doubleClickHandled)
                {
                    RequestReplot();
                    NotifySelectionChanged(pos);
                }
                return doubleClickHandled;
            }

            var handled = _controller.OnMouseDown(pos, projection);
            if (handled)
            {
                RequestReplot();
                NotifySelectionChanged(pos);
            }
            return handled;
        }

        private static bool IsRightButtonPressed(PointerPressedEventArgs e)
        {
            return e.GetCurrentPoint(null).Properties.IsRightButtonPressed;
        }

        /// <summary>
        /// Handles a move with the same gates as a press. In placement mode it only moves the warn
        /// preview; otherwise it forwards the move with the left-button state so the controller can
        /// drag, and then updates the hover tip and highlight.
        /// </summary>
        public bool TryHandleMoved(PointerEventArgs e)
        {
            if (_manager is null || _controller is null) return false;
            if (ViewContext is null || _suspendRenderingUntilDataLoaded || !_manager.DrawingsVisible)
            {
                ResetPointerHoverState();
                return false;
            }
            if (!_pendingCloudWarnLine && _manager.ActiveToolType == null && _controller.SelectedItem == null && _manager.Items.Count == 0)
            {
                ResetPointerHoverState();
                return false;
            }

            var pos = GetLocalPosition(e);
            if (!TryResolvePlotContext(pos, out var plotArea, out var yAxisConverter, out var drawingIndicatorId, out var drawingIndicatorKey))
            {
                ResetPointerHoverState();
                return false;
            }

            // 入口固定，避免指针移动跨面板触发工具预览/线段后放串位。
            _controller.SetActiveIndicatorId(drawingIndicatorId);
            _manager.SetActiveIndicatorScope(drawingIndicatorId, drawingIndicatorKey);

            using var _ = SetActiveInputContext(plotArea, yAxisConverter);
            // The hover target is captured before the controller runs, so a hover change alone
            // still triggers a replot when the move is not handled.
            var previousHoverTarget = CurrentHoverVisualTarget;
            var projection = new ChartDrawingProjection(ViewContext, DataProvider, plotArea, yAxisConverter);
            if (_pendingCloudWarnLine)
            {
                var cloudWarnSubChartIndex = ViewContext.MainPlotArea.Contains(pos)
                    ? -1
                    : 0;
                return UpdatePendingCloudWarnPreview(pos, cloudWarnSubChartIndex, projection);
            }

            var handled = _controller.OnMouseMove(pos, projection,
                e.GetCurrentPoint(null).Properties.IsLeftButtonPressed);
            // Anchor tips appear only while editing existing items, not while a tool is drawing.
            if (_manager.ActiveToolType == null)
            {
                UpdateAnchorHoverTip(projection, pos);
            }
            else
            {
                ClearAnchorHoverTip();
            }
            UpdateHoveredControlPointVisual();
            if (handled || previousHoverTarget != CurrentHoverVisualTarget)
            {
                RequestReplot();
            }
            return handled;
        }

        /// <summary>
        /// Unlike press and move there is no check for an empty chart, so once the gates and panel
        /// resolution pass, the controller can finish a gesture.
        /// </summary>
        public bool TryHandleReleased(PointerReleasedEventArgs e)
        {
            if (_manager is null || _controller is null) return false;
            if (ViewContext is null || _suspendRenderingUntilDataLoaded || !_manager.DrawingsVisible)
            {
                ResetPointerHoverState();
                return false;
            }

            var pos = GetLocalPosition(e);
            if (!TryResolvePlotContext(pos, out var plotArea, out var yAxisConverter, out var drawingIndicatorId, out var drawingIndicatorKey))
            {
                ResetPointerHoverState();
                return false;
            }

            // 入口固定，避免指针移动跨面板触发工具预览/线段后放串位。
            _controller.SetActiveIndicatorId(drawingIndicatorId);
            _manager.SetActiveIndicatorScope(drawingIndicatorId, drawingIndicatorKey);

            using var _ = SetActiveInputContext(plotArea, yAxisConverter);
            var previousHoverTarget = CurrentHoverVisualTarget;
            var projection = new ChartDrawingProjection(ViewContext, DataProvider, plotArea, yAxisConverter);
            var handled = _controller.OnMouseUp(pos, projection);
            // After release the tip is kept only for a remaining selection with no active tool.
            if (_manager.ActiveToolType == null && _controller.SelectedItem != null)
            {
                UpdateAnchorHoverTip(projection, pos);
            }
            else
            {
                ClearAnchorHoverTip();
            }
            UpdateHoveredControlPointVisual();
            if (handled || previousHoverTarget != CurrentHoverVisualTarget)
            {
                RequestReplot();
            }
            return handled;
        }

        /// <summary>
        /// Prefers the overlay canvas, then the event source, then the top level, so positions
        /// match overlay coordinates whenever a canvas exists.
        /// </summary>
        private Point GetLocalPosition(PointerEventArgs e)
        {
            if (_hostVisual is not null)
            {
                return e.GetPosition(_hostVisual);
            }

            if (e.Source is Visual sourceVisual)
            {
                return e.GetPosition(sourceVisual);
            }

            return e.GetCurrentPoint(null).Position;
        }

        /// <summary>
        /// Pairs a press with the previous one. Example: first press at t=1000 at (100,100), second
        /// at t=1300 at (103,104): dt 300 ≤ 420 and 9 + 16 = 25 ≤ 36, so it is a double click and
        /// the stored press is cleared. A timestamp earlier than the stored one never pairs; it
        /// just becomes the new stored press.
        /// </summary>
        private bool IsDoubleClick(PointerPressedEventArgs e, Point pos)
        {
            if (_hasLastPress && e.Timestamp >= _lastPressTimestamp)
            {
                var dt = e.Timestamp - _lastPressTimestamp;
                var dx = pos.X - _lastPressPosition.X;
                var dy = pos.Y - _lastPressPosition.Y;
                if (dt <= DoubleClickThresholdMs && dx * dx + dy * dy <= DoubleClickMaxDistance * DoubleClickMaxDistance)
                {
                    _hasLastPress = false;
                    return true;
                }
            }

            _hasLastPress = true;
            _lastPressTimestamp = e.Timestamp;
            _lastPressPosition = pos;
            return false;
        }

        /// <summary>
        /// Loads the main plot's drawings (empty indicator id) and registers its cloud targets once
        /// security and period are both known.
        /// </summary>
        private void TryLoadCurrentSecurity()
        {
            if (_manager is null) return;
            if (DataProvider?.CurrentSecurity is not null && DataProvider.CurrentPeriod is not null)
            {
                _manager.SetCurrentSecurity(DataProvider.CurrentSecurity, DataProvider.CurrentPeriod, string.Empty);
                EnsureCloudTargets(string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Picks the warn direction by comparing display-normalized prices. Example: latest 10.00
        /// and target 10.50 gives a rise; a target equal to the latest price gives a fall, since
        /// the test is strictly greater. Without a latest price it logs and defaults to rise.
        /// </summary>
        private CloudWarnPriceDirection ResolveCloudWarnDirection(double price)
        {
            var latestPrice = TryGetLatestChartPrice();
            if (latestPrice.HasValue)
            {
                var security = DataProvider?.CurrentSecurity;
                var displayPrice = CloudWarnPriceHelper.NormalizeToDisplayPrice(security, price);
                var displayLatestPrice = CloudWarnPriceHelper.NormalizeToDisplayPrice(security, latestPrice.Value);
                return displayPrice > displayLatestPrice ? CloudWarnPriceDirection.RiseToOrAbove : CloudWarnPriceDirection.FallToOrBelow;
            }
            LogHelper.Quote.LogWarn(
                $"[CloudWarn] Drawing warn latest price missing, default rise direction. security={DataProvider?.CurrentSecurity}, price={price.ToString(CultureInfo.InvariantCulture)}");
            return CloudWarnPriceDirection.RiseToOrAbove;
        }

        private double? TryGetLatestChartPrice()
        {
            return ChartLatestPriceReader.Read(DataProvider);
        }

        /// <summary>
        /// Every path returns true, so moves are consumed during placement. Outside the main plot
        /// or at an invalid price the preview is cleared and a tip is shown at the pointer.
        /// </summary>
        private bool UpdatePendingCloudWarnPreview(Point pos, int subChartIndex, IDrawingProjection projection)
        {
            if (subChartIndex != -1)
            {
                ClearPendingCloudWarnPreview();
                ShowLockedTipCore("画线预警仅支持主图价格区域", pos, useCenter: false);
                return true;
            }

            // The price comes from the panel's projection and is normalized before validation, so
            // the preview shows the same value a click would submit.
            var point = projection.Unproject(pos);
            var displayPrice = CloudWarnPriceHelper.NormalizeToDisplayPrice(DataProvider?.CurrentSecurity, point.Price);
            if (!CloudWarnPriceValidation.IsValid(DataProvider?.CurrentSecurity, displayPrice))
            {
                ClearPendingCloudWarnPreview();
                ShowLockedTipCore("画线预警价格无效", pos, useCenter: false);
                return true;
            }

            _pendingCloudWarnPreviewPoint = pos;
            _pendingCloudWarnPreviewPrice = displayPrice;
            ClearLockedTip();
            RequestReplot();
            return true;
        }

        public bool IsSettingsEditorOpen => _uiCoordinator.IsSettingsEditorOpen;

        /// <summary>
        /// These members forward to the UI coordinator, which owns the toolbar, popups and settings
        /// editor.
        /// </summary>
        public void AttachHost(
            Panel toolbarSlot,
            IChartPluginHost pluginHost,
            IDrawingFavoritePreferenceStore favoritePreferenceStore)
        {
            _uiCoordinator.AttachHost(toolbarSlot, pluginHost, favoritePreferenceStore, _overlayContainer);
        }

        public void SetToolbarVisible(bool visible)
        {
            _uiCoordinator.SetToolbarVisible(visible);
        }

        public void RefreshPreferences()
        {
            _uiCoordinator.RefreshPreferences();
        }

        public void UpdateOverlayLayout()
        {
            _uiCoordinator.UpdateOverlayLayout();
        }

        public bool ContainsOwnedPointer(PointerEventArgs e)
        {
            return _uiCoordinator.ContainsOwnedPointer(e);
        }

        public void PrepareForContextChange()
        {
            _uiCoordinator.PrepareForContextChange();
        }

        public void CancelActiveSession()
        {
            _uiCoordinator.CancelActiveSession();
        }

        /// <summary>
        /// Draws the preview line while placing or submitting, on the main plot only, and only with
        /// both a point and a valid price.
        /// </summary>
        private void RenderPendingCloudWarnPreview(DrawingContext dc, ChartRenderContext ctx)
        {
            if (!_pendingCloudWarnLine && !_isSubmittingCloudWarnLine)
            {
                return;
            }
            if (ctx.SubChartIndex != -1
                || !_pendingCloudWarnPreviewPoint.HasValue
                || !_pendingCloudWarnPreviewPrice.HasValue)
            {
                return;
            }
            if (!CloudWarnPriceValidation.IsValid(DataProvider?.CurrentSecurity, _pendingCloudWarnPreviewPrice.Value))
            {
                return;
            }

            var point = _pendingCloudWarnPreviewPoint.Value;
            // Flooring and adding 0.5 puts a 1-pixel line on a pixel centre; for example y = 120.7
            // is drawn at 120.5.
            var yPos = Math.Floor(point.Y) + 0.5;
            if (yPos < ctx.PlotArea.Top || yPos > ctx.PlotArea.Bottom)
            {
                return;
            }

            var price = _pendingCloudWarnPreviewPrice.Value;
            var priceText = FormatCloudWarnPrice(price);
            var direction = ResolveCloudWarnDirection(price);
            var displayText = direction == CloudWarnPriceDirection.RiseToOrAbove
                ? $"价格上涨到 {priceText}"
                : $"价格下跌到 {priceText}";
            // The label goes right only for trend data and when CloudWarnLineVisual decides so for
            // the current time.
            var placeOnRight = DataProvider is ITrendDataProvider && CloudWarnLineVisual.ShouldPlaceOnRight(DateTime.Now);
            CloudWarnLineVisual.Draw(dc, ctx.PlotArea, yPos, priceText, displayText, placeOnRight, CloudWarnLineVisualState.Preview);
            CloudWarnLineVisual.DrawPreviewPointer(dc, point, ctx.PlotArea);
        }

        private void ClearPendingCloudWarnPreview()
        {
            _pendingCloudWarnPreviewPoint = null;
            _pendingCloudWarnPreviewPrice = null;
        }

        /// <summary>
        /// Leaves placement mode without touching a submission in flight.
        /// </summary>
        private void CancelPendingCloudWarnPlacement()
        {
            _pendingCloudWarnLine = false;
            ClearPendingCloudWarnPreview();
            SetCloudWarnDrawingMode(false);
            ClearAnchorHoverTip();
        }

        private string FormatCloudWarnPrice(double price)
        {
            return CodeDecimalHelper.FormatDisplayPrice(DataProvider?.CurrentSecurity, price);
        }

        /// <summary>
        /// Shows the service's last failure reason, or a generic message when it has none.
        /// </summary>
        private void ShowCloudWarnAddFailedTip(ICloudWarnService service)
        {
            GalvaRiaGlobalPromptService.ShowWarning(
                string.IsNullOrWhiteSpace(service.LastDrawingPriceWarnFailureReason)
                    ? "画线预警创建失败"
                    : service.LastDrawingPriceWarnFailureReason);
        }
        /// <summary>
        /// Ends placement on the first click whatever the outcome. Outside the main plot or at an
        /// invalid price it cancels with a tip. Otherwise it marks the submission, pins the preview
        /// at the click point and sends the request.
        /// </summary>
        private bool TrySubmitCloudWarnAtPoint(
            Point pos,
            int subChartIndex,
            IDrawingProjection projection)
        {
            _pendingCloudWarnLine = false;
            if (subChartIndex != -1)
            {
                CancelPendingCloudWarnPlacement();
                ShowLockedTipCore("画线预警仅支持主图价格区域", pos, useCenter: false);
                RequestReplot();
                return true;
            }
            var point = projection.Unproject(pos);
            var price = CloudWarnPriceHelper.NormalizeToDisplayPrice(DataProvider?.CurrentSecurity, point.Price);
            if (!CloudWarnPriceValidation.IsValid(DataProvider?.CurrentSecurity, price))
            {
                CancelPendingCloudWarnPlacement();
                ShowLockedTipCore("画线预警价格无效", pos, useCenter: false);
                RequestReplot();
                return true;
            }
            _isSubmittingCloudWarnLine = true;
            _pendingCloudWarnPreviewPoint = pos;
            _pendingCloudWarnPreviewPrice = price;
            ClearLockedTip();
            LogHelper.Quote.LogInfo(
                $"[CloudWarn] Drawing warn point submitted: x={pos.X.ToString(CultureInfo.InvariantCulture)}, " +
                $"y={pos.Y.ToString(CultureInfo.InvariantCulture)}, price={price.ToString(CultureInfo.InvariantCulture)}");
            _ = AddCloudWarnAtPriceAsync(price);
            RequestReplot();
            return true;
        }

        /// <summary>
        /// Sends the warn request. The await may resume off the UI thread, so every completion path
        /// posts back to end the submission preview. Success tells the host warns changed;
        /// rejection, failure or an exception shows a tip.
        /// </summary>
        private async Task AddCloudWarnAtPriceAsync(double price)
        {
            var service = TryGetCloudWarnService();
            var security = DataProvider?.CurrentSecurity;
            var serviceAvailable = service is not null;
            var dataProviderAvailable = DataProvider is not null;
            var securityAvailable = security is not null;
            var securityValid = security is not null && !Security.IsNullOrBad(security);
            LogHelper.Quote.LogDebug(
                $"[CloudWarn] Drawing warn add precheck: serviceAvailable={serviceAvailable}, " +
                $"dataProviderAvailable={dataProviderAvailable}, securityAvailable={securityAvailable}, " +
                $"securityValid={securityValid}, security={security?.ToString() ?? "<null>"}, " +
                $"price={price.ToString(CultureInfo.InvariantCulture)}");
            // Without the service or a valid security no request is made, but the preview is still
            // ended so the mode does not stay stuck.
            if (service is null || security is null || Security.IsNullOrBad(security))
            {
                LogHelper.Quote.LogWarn(
                    $"[CloudWarn] Drawing warn add rejected by plugin: " +
                    $"reason=missing service or invalid security, serviceAvailable={serviceAvailable}, " +
                    $"dataProviderAvailable={dataProviderAvailable}, securityAvailable={securityAvailable}, " +
                    $"securityValid={securityValid}, security={security?.ToString() ?? "<null>"}");
                CompleteCloudWarnSubmissionPreview();
                ShowLockedTipMessage("当前合约不支持画线预警");
                return;
            }

            try
            {
                var code = security.Code.ToString();
                // The security name falls back to the code when lookup gives nothing.
                var securityName = CodeDBManager.GetSecurityName(code, security.Market);
                var direction = ResolveCloudWarnDirection(price);
                var request = new CloudWarnDrawingRequest
                {
                    Security = security,
                    SecurityName = string.IsNullOrWhiteSpace(securityName) ? code : securityName,
                    Price = price,
                    Direction = direction,
                    // A new warn has no server id yet; the service returns the one it assigns.
                    WarnId = string.Empty,
                };
                LogHelper.Quote.LogDebug(
                    $"[CloudWarn] Drawing warn request prepared: security={security}, code={code}, " +
                    $"nameResolved={!string.IsNullOrWhiteSpace(securityName)}, price={price.ToString(CultureInfo.InvariantCulture)}, direction={direction}");
                var warnVm = await service.AddDrawingPriceWarnAsync(request).ConfigureAwait(false);
                // A null result or one flagged as an error is treated as a failure.
                if (warnVm is { IsError: false })
                {
                    Dispatcher.UIThread.Post(
                        () =>
                        {
                            CompleteCloudWarnSubmissionPreview();
                            NotifyHost?.Invoke(this, ChartEventType.CloudWarnChanged, new ChartEventArgs());
                        });
                    return;
                }

                Dispatcher.UIThread.Post(
                    () =>
                    {
                        CompleteCloudWarnSubmissionPreview();
                        ShowCloudWarnAddFailedTip(service);
                    });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[CloudWarn] Drawing warn add failed: " +
                    $"security={security}, price={price.ToString(CultureInfo.InvariantCulture)}, error={ex}");
                Dispatcher.UIThread.Post(
                    () =>
                    {
                        CompleteCloudWarnSubmissionPreview();
                        ShowCloudWarnAddFailedTip(service);
                    });
            }
        }

        /// <summary>
        /// Resets the submission state started by TrySubmitCloudWarnAtPoint or the price event,
        /// removes the preview and turns the mode off.
        /// </summary>
        private void CompleteCloudWarnSubmissionPreview()
        {
            _isSubmittingCloudWarnLine = false;
            ClearPendingCloudWarnPreview();
            SetCloudWarnDrawingMode(false);
            RequestReplot();
        }

        private ICloudWarnService? TryGetCloudWarnService()
        {
            var service = ServiceLocator.TryGetService<ICloudWarnService>();
            if (service is null)
            {
                LogHelper.Quote.LogWarn("[CloudWarn] Drawing warn service missing.");
            }
            return service;
        }

        /// <summary>
        /// Asks the host to redraw every panel.
        /// </summary>
        private void RequestReplot()
        {
            NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
        }

        /// <summary>
        /// Raises the host event only on a real change, so repeated calls with the same state are
        /// silent.
        /// </summary>
        private void SetCloudWarnDrawingMode(bool isActive)
        {
            if (_isCloudWarnDrawingModeActive == isActive)
            {
                return;
            }
            _isCloudWarnDrawingModeActive = isActive;
            NotifyHost?.Invoke(
                this,
                ChartEventType.DrawingCloudWarnModeChanged,
                new DrawingCloudWarnModeChangedEventArgs { IsActive = isActive });
        }

        /// <summary>
        /// A value tuple, so != compares item id and both indices and detects any hover change
        /// between two points in time.
        /// </summary>
        private HoverVisualTarget CurrentHoverVisualTarget => new(
            _hoveredControlPointItemId,
            _hoveredAnchorIndex,
            _hoveredExtraHandleIndex);

        /// <summary>
        /// Records a hover only when no tool is active and the selected item has a hovered anchor
        /// or extra handle; otherwise it clears the record.
        /// </summary>
        private void UpdateHoveredControlPointVisual()
        {
            var selected = _manager?.ActiveToolType == null
                ? _controller?.SelectedItem
                : null;
            var anchorIndex = selected?.HoveredAnchorIndex ?? -1;
            var extraHandleIndex = _controller?.HoveredExtraHandleIndex ?? -1;
            if (selected == null || (anchorIndex < 0 && extraHandleIndex < 0))
            {
                ClearHoveredControlPointVisual();
                return;
            }

            _hoveredControlPointItemId = selected.Id;
            _hoveredAnchorIndex = anchorIndex;
            _hoveredExtraHandleIndex = extraHandleIndex;
        }

        private void ClearHoveredControlPointVisual()
        {
            _hoveredControlPointItemId = string.Empty;
            _hoveredAnchorIndex = -1;
            _hoveredExtraHandleIndex = -1;
        }

        /// <summary>
        /// Clears cursor and tip when a pointer leaves the usable area, and replots only if a
        /// highlighted handle was actually cleared.
        /// </summary>
        private void ResetPointerHoverState()
        {
            var previousHoverTarget = CurrentHoverVisualTarget;
            _controller?.ResetRequestedCursor();
            ClearAnchorHoverTip();
            if (previousHoverTarget != CurrentHoverVisualTarget)
            {
                RequestReplot();
            }
        }

        private void OnTextEditingCompleted()
        {
            RequestReplot();
        }

        /// <summary>
        /// Reports the controller's tool changes to the host; a null tool becomes a null payload.
        /// </summary>
        private void OnControllerActiveToolChanged(DrawingToolType? toolType)
        {
            NotifyHost?.Invoke(
                this,
                ChartEventType.DrawingToolChanged,
                new DrawingEventArgs
                {
                    StringPayload = toolType?.ToString(),
                });
        }

        /// <summary>
        /// The popup point is passed only with a selection, so clearing the selection also closes
        /// popups. The host receives the selected id or null.
        /// </summary>
        private void NotifySelectionChanged(Point popupPoint)
        {
            var selectedItem = _controller?.SelectedItem;
            if (selectedItem == null)
            {
                ClearAnchorHoverTip();
            }
            _uiCoordinator.HandleSelection(selectedItem, selectedItem == null ? null : popupPoint);
            var args = new DrawingEventArgs
            {
                StringPayload = selectedItem?.Id,
            };
            NotifyHost?.Invoke(
                this,
                ChartEventType.DrawingItemSelected,
                args);
        }

        private void NotifySelectionCleared()
        {
            ClearAnchorHoverTip();
            var args = new DrawingEventArgs
            {
                StringPayload = null,
            };
            _uiCoordinator.HandleSelection(null, null);
            NotifyHost?.Invoke(
                this,
                ChartEventType.DrawingItemSelected,
                args);
        }

        /// <summary>
        /// Replots even when detached, since the manager call is skipped but the host request is
        /// harmless.
        /// </summary>
        public void Undo()
        {
            _manager?.Undo();
            RequestReplot();
        }

        public void Redo()
        {
            _manager?.Redo();
            RequestReplot();
        }

        internal void CancelPendingDrawing()
        {
            _controller?.CancelPending();
            RequestReplot();
        }

        public void ExitDrawingMode()
        {
            _controller?.ClearSelection("ExitDrawingMode");
            _manager?.ActivateTool(null);
            NotifySelectionCleared();
            RequestReplot();
        }

        internal IReadOnlyList<DrawingItem> GetDrawingItems() => _manager?.Items ?? Array.Empty<DrawingItem>();

        /// <summary>
        /// Checks that the plugin is attached, that the tool exists, and that the anchor count
        /// matches exactly. For example a tool needing 2 anchors given 3 returns null with a
        /// message. The new item takes the manager's default cross-period setting and the options
        /// before its anchors are added.
        /// </summary>
        internal DrawingItem? AddDrawing(DrawingToolType toolType, IReadOnlyList<DrawingAnchor> anchors, DrawingAddOptions? options, out string message)
        {
            if (_manager is null)
            {
                message = "画线插件尚未就绪";
                return null;
            }

            var tool = DrawingToolRegistry.Get(toolType);
            if (tool is null)
            {
                message = $"不支持的画线工具类型: {toolType}";
                return null;
            }

            if (anchors.Count != tool.RequiredAnchorCount)
            {
                message = $"{tool.DisplayName} 需要 {tool.RequiredAnchorCount} 个锚点，实际提供了 {anchors.Count} 个";
                return null;
            }

            var item = new DrawingItem
            {
                ToolType = toolType,
                IsCrossPeriod = _manager.DefaultIsCrossPeriod,
            };
            ApplyAddOptions(item, options);

            foreach (var anchor in anchors) item.KeyPoints.Add(anchor);

            _manager.AddItem(item);
            RequestReplot();
            message = $"已添加 {tool.DisplayName}";
            return item;
        }

        /// <summary>
        /// Copies the fields the request named onto the new item; unset fields keep the default
        /// style. Text is the item's line name, which text tools display.
        /// </summary>
        private static void ApplyAddOptions(DrawingItem item, DrawingAddOptions? options)
        {
            if (options is null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(options.Color)) item.Style.LineColor = options.Color;
            if (!string.IsNullOrEmpty(options.Text)) item.LineName = options.Text;
            if (options.LineOpacity is { } lineOpacity) item.Style.LineOpacity = lineOpacity;
            if (options.Width is { } width) item.Style.LineWidth = width;
            // The option value is cast directly to the dash style enum.
            if (options.DashStyle is { } dashStyle) item.Style.DashStyle = (DrawingDashStyle)dashStyle;
            if (!string.IsNullOrWhiteSpace(options.TextColor)) item.Style.TextColor = options.TextColor;
            if (options.TextSize is { } textSize) item.Style.FontSize = textSize;
            // A fill colour also turns the background on, so the colour is shown.
            if (!string.IsNullOrWhiteSpace(options.FillColor))
            {
                item.Style.BackgroundEnabled = true;
                item.Style.BackgroundColor = options.FillColor;
            }
            if (options.FillOpacity is { } fillOpacity) item.Style.BackgroundOpacity = fillOpacity;
        }

        internal bool RemoveDrawing(string drawingId)
        {
            if (_manager is null)
            {
                return false;
            }

            // Ids are matched exactly and case-sensitively; an unknown id returns false with no
            // change.
            var item = _manager.Items.FirstOrDefault(entry => string.Equals(entry.Id, drawingId, StringComparison.Ordinal));
            if (item is null)
            {
                return false;
            }

            _manager.RemoveItem(item);
            RequestReplot();
            return true;
        }

        /// <summary>
        /// Returns how many items actually left the list, which can be fewer than were there if
        /// ClearAll keeps some, and replots only when that is above zero.
        /// </summary>
        internal int ClearDrawings()
        {
            if (_manager is null)
            {
                return 0;
            }

            var removed = _manager.Items.Count;
            _manager.ClearAll();
            var cleared = removed - _manager.Items.Count;
            if (cleared > 0)
            {
                RequestReplot();
            }
            return cleared;
        }

        internal void SetDrawingsVisible(bool visible)
        {
            _manager?.SetDrawingsVisible(visible);
            RequestReplot();
        }

        /// <summary>
        /// Both AI members work through the editor adapter, which forwards to the add, remove,
        /// clear and visibility methods above.
        /// </summary>
        public object BuildAIStateFragment() => AIDrawingConfigHelper.BuildStateFragment(_aiEditor);

        public bool TryApplyAIConfig(string key, string value, out string message) =>
            AIDrawingConfigHelper.TryApply(key, value, _aiEditor, out message);

        private sealed partial class ChartDrawingProjection : IDrawingProjection
        {
            private readonly IChartViewContext _view;
            private readonly IChartDataProvider? _dataProvider;
            private readonly Rect _plotArea;
            private readonly IYAxisConverter? _yAxisConverter;

            public ChartDrawingProjection(IChartViewContext view, IChartDataProvider? dataProvider, Rect plotArea, IYAxisConverter? yAxisConverter)
            {
                _view = view;
                _dataProvider = dataProvider;
                _plotArea = plotArea;
                _yAxisConverter = yAxisConverter;
            }

            public Rect PlotArea => _plotArea;
            public IChartDataProvider? DataProvider => _dataProvider;

            /// <summary>
            /// The view maps X relative to the plot area's left edge and the axis maps Y relative to
            /// its top, so both offsets are added. Trend protocol anchors use their display time,
            /// anchors without a real time (or whose time is off the timeline but whose index
            /// matches) use their index, and all others their display time.
            /// </summary>
            public Point Project(DrawingAnchor anchor)
            {
                double x;
                if (TryProjectTrendProtocolAnchorX(anchor, out var protocolX))
                {
                    x = protocolX;
                }
                else if (ShouldProjectTrendAnchorByIndex(anchor))
                {
                    x = _view.IndexToX(anchor.Distance);
                }
                else
                {
                    x = _view.TimeToX(ResolveDisplayTime(anchor));
                }

                // Example: plot area at (50, 300), view X 120 and axis Y 40 give the screen point
                // (170, 340).
                return new Point(x + _plotArea.Left, GetY(anchor.Price) + _plotArea.Top);
            }

            /// <summary>
            /// The reverse of Project: index and time come from the X inside the plot area, price
            /// from the Y on this panel's axis. On candles the bar's open is kept so a later rights
            /// adjustment can rescale the price.
            /// </summary>
            public DrawingAnchor Unproject(Point screenPoint)
            {
                var x = screenPoint.X - _plotArea.Left;
                var index = _view.XToIndex(x);
                var time = _view.XToTime(x);
                var price = YToPrice(screenPoint.Y - _plotArea.Top);
                // NaN when the data is not candles or the index has no candle.
                var openPrice = (_dataProvider as ICandleDataProvider)?.GetCandleAtIndex(index)?.Open ?? double.NaN;
                return new DrawingAnchor(index, time, price, openPrice);
            }

            /// <summary>
            /// Trend protocol anchors (no real time, a display time, trend data) need a finite
            /// protocol X. Other anchors pass with no real time, a visible display time, or a round
            /// trip on the trend timeline that lands within a second.
            /// </summary>
            public bool CanProject(DrawingAnchor anchor)
            {
                var displayTime = ResolveDisplayTime(anchor);
                if (anchor.RealTime == DateTime.MinValue && _dataProvider is ITrendDataProvider && anchor.CurrentDisplayTime != DateTime.MinValue)
                {
                    return TryProjectTrendProtocolAnchorX(anchor, out _);
                }
                return anchor.RealTime == DateTime.MinValue || _view.ContainsDisplayTime(displayTime) ||
                       CanProjectTrendAnchorByTimelineIndex(anchor) ||
                       CanProjectTrendAnchorByTimelineTime(anchor);
            }

            /// <summary>
            /// Only for trend data, no real time and a set display time; fails when the view maps
            /// that time to a non-finite X.
            /// </summary>
            private bool TryProjectTrendProtocolAnchorX(DrawingAnchor anchor, out double x)
            {
                x = double.NaN;
                if (_dataProvider is not ITrendDataProvider || anchor.RealTime != DateTime.MinValue
                                                          || anchor.CurrentDisplayTime == DateTime.MinValue)
                {
                    return false;
                }

                x = _view.TimeToX(anchor.CurrentDisplayTime);
                return double.IsFinite(x);
            }

            /// <summary>
            /// Candle data prefers a set display time; trend data and anchors without one use the
            /// real time.
            /// </summary>
            private DateTime ResolveDisplayTime(DrawingAnchor anchor)
            {
                if (_dataProvider is ICandleDataProvider && anchor.CurrentDisplayTime != DateTime.MinValue)
                {
                    return anchor.CurrentDisplayTime;
                }

                return anchor.RealTime;
            }

            /// <summary>
            /// Anchors without a real time use their index. Anchors whose time is off the view also
            /// use it, when the index maps back to their time.
            /// </summary>
            private bool ShouldProjectTrendAnchorByIndex(DrawingAnchor anchor)
            {
                return anchor.RealTime == DateTime.MinValue ||
                       (!_view.ContainsDisplayTime(anchor.RealTime) &&
                        CanProjectTrendAnchorByTimelineIndex(anchor));
            }

            /// <summary>
            /// Checks that the stored index still means the anchor's time. Example: index 30 maps
            /// back to 10:30:00 and the anchor's time is 10:30:00.5, so the 1-second tolerance
            /// passes. Negative indices and non-trend data fail.
            /// </summary>
            private bool CanProjectTrendAnchorByTimelineIndex(DrawingAnchor anchor)
            {
                if (_dataProvider is not ITrendDataProvider)
                {
                    return false;
                }

                if (anchor.Distance < 0)
                {
                    return false;
                }

                var time = _view.XToTime(_view.IndexToX(anchor.Distance));
                return time != DateTime.MinValue &&
                       Math.Abs((time - anchor.RealTime).TotalSeconds) <= 1;
            }

            /// <summary>
            /// The same round trip from the anchor's time; it fails when the view cannot map the
            /// time back within a second.
            /// </summary>
            private bool CanProjectTrendAnchorByTimelineTime(DrawingAnchor anchor)
            {
                if (_dataProvider is not ITrendDataProvider || anchor.RealTime == DateTime.MinValue)
                {
                    return false;
                }

                var time = _view.XToTime(_view.TimeToX(anchor.RealTime));
                return time != DateTime.MinValue &&
                       Math.Abs((time - anchor.RealTime).TotalSeconds) <= 1;
            }

            /// <summary>
            /// Uses the panel's own axis when present, else the view's main axis.
            /// </summary>
            private double GetY(double price) => _yAxisConverter?.PriceToY(price) ?? _view.PriceToY(price);

            private double YToPrice(double y) => _yAxisConverter?.YToPrice(y) ?? _view.YToPrice(y);
        }

        private sealed class PluginDrawingEditor : IAIDrawingEditor
        {
            private DrawingToolPlugin _plugin;

            public PluginDrawingEditor(DrawingToolPlugin plugin)
            {
                _plugin = plugin;
            }

            public IReadOnlyList<DrawingItem> GetDrawingItems() => _plugin.GetDrawingItems();

            public DrawingItem? AddDrawing(DrawingToolType toolType, IReadOnlyList<DrawingAnchor> anchors, DrawingAddOptions? options, out string message)
            {
                return _plugin.AddDrawing(toolType, anchors, options, out message);
            }

            public bool RemoveDrawing(string drawingId) => _plugin.RemoveDrawing(drawingId);

            public int ClearDrawings() => _plugin.ClearDrawings();

            public void SetDrawingsVisible(bool visible) => _plugin.SetDrawingsVisible(visible);
        }

        /// <summary>
        /// Used through CurrentHoverVisualTarget.
        /// </summary>
        private readonly record struct HoverVisualTarget(
            string ItemId,
            int AnchorIndex,
            int ExtraHandleIndex);

        /// <summary>
        /// Returns a scope that clears the context on Dispose, so `using var` ties the context to
        /// one pointer handler call.
        /// </summary>
        private PanelInputContextScope SetActiveInputContext(Rect plotArea, IYAxisConverter yAxisConverter)
        {
            _activeInputPlotArea = plotArea;
            _activeInputYAxis = yAxisConverter;
            return new PanelInputContextScope(this);
        }

        private void ClearActiveInputContext()
        {
            _activeInputPlotArea = null;
            _activeInputYAxis = null;
        }

        private sealed class PanelInputContextScope : IDisposable
        {
            private readonly DrawingToolPlugin _owner;

            public PanelInputContextScope(DrawingToolPlugin owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner.ClearActiveInputContext();
            }
        }

        /// <summary>
        /// Outside a pointer handler no context is set, so the point is returned unchanged.
        /// </summary>
        private Point ResolveSnappedPoint(Point screenPoint)
        {
            if (ViewContext is null || _activeInputPlotArea is null)
            {
                return screenPoint;
            }
            return ResolveSnappedPointCore(
                screenPoint,
                ViewContext,
                DataProvider,
                _activeInputPlotArea.Value,
                _activeInputYAxis,
                _isMagnetEnabled);
        }

        /// <summary>
        /// First clamps into the plot area with a 1-pixel inset; for a plot from 0 to 500 wide, X
        /// ends up between 1 and 498. Then one of three rules applies: magnet on candle data, snap
        /// to a trend point's time on trend data, or else snap X to the nearest bar centre. Y is
        /// kept except in magnet mode.
        /// </summary>
        internal static Point ResolveSnappedPointCore(
            Point screenPoint,
            IChartViewContext viewContext,
            IChartDataProvider? dataProvider,
            Rect plotArea,
            IYAxisConverter? yAxis,
            bool isMagnetEnabled)
        {
            var x = Math.Clamp(screenPoint.X, plotArea.Left + 1, plotArea.Right - 2);
            var y = Math.Clamp(screenPoint.Y, plotArea.Top + 1, plotArea.Bottom - 2);
            screenPoint = new Point(x, y);

            var hoveredIndex = viewContext.XToIndex(screenPoint.X - plotArea.Left);
            var visibleStart = viewContext.VisibleStartIndex;
            var visibleEnd = viewContext.VisibleEndIndex;
            // The visible range is half-open: VisibleEndIndex itself is not hovered.
            var hasHoveredIndex = hoveredIndex >= visibleStart && hoveredIndex < visibleEnd;

            // Magnet looks at the hovered bar and two bars each side and picks the nearest open,
            // high, low or close within 50 pixels. Example: pointer at (200, 150) with a high at
            // (203, 146) is 25 squared pixels away and wins over a close at (203, 160), which is
            // 109.
            if (isMagnetEnabled && dataProvider is ICandleDataProvider candleProvider)
            {
                if (!hasHoveredIndex)
                {
                    return screenPoint;
                }

                var lastIndex = visibleEnd - 1;
                var bestPoint = screenPoint;
                var bestDistanceSquared = MagnetSnapDistanceSquared;
                var rangeStart = Math.Max(visibleStart, hoveredIndex - 2);
                var rangeEnd = Math.Min(lastIndex, hoveredIndex + 2);
                for (var index = rangeStart; index <= rangeEnd; index++)
                {
                    var candle = candleProvider.GetCandleAtIndex(index);
                    if (candle is null)
                    {
                        continue;
                    }

                    var xPosition = viewContext.IndexToX(index) + plotArea.Left;
                    var yOpen = ToYAxisY(candle.Open, yAxis, plotArea.Top);
                    var yHigh = ToYAxisY(candle.High, yAxis, plotArea.Top);
                    var yLow = ToYAxisY(candle.Low, yAxis, plotArea.Top);
                    var yClose = ToYAxisY(candle.Close, yAxis, plotArea.Top);

                    TryUpdateMagnetCandidate(new Point(xPosition, yOpen), plotArea, screenPoint, ref bestPoint, ref bestDistanceSquared);
                    TryUpdateMagnetCandidate(new Point(xPosition, yHigh), plotArea, screenPoint, ref bestPoint, ref bestDistanceSquared);
                    TryUpdateMagnetCandidate(new Point(xPosition, yLow), plotArea, screenPoint, ref bestPoint, ref bestDistanceSquared);
                    TryUpdateMagnetCandidate(new Point(xPosition, yClose), plotArea, screenPoint, ref bestPoint, ref bestDistanceSquared);
                }

                // With no candidate within range the clamped pointer is returned.
                return bestPoint;
            }

            // Trend data ignores the magnet flag. X snaps to the hovered point's time only when it
            // lies within half a candle width, at least 1; for a width of 6 that is 3 pixels.
            if (dataProvider is ITrendDataProvider trendProvider)
            {
                var hoveredItem = hoveredIndex >= 0 ? trendProvider.GetTrendItemAtIndex(hoveredIndex) : null;
                if (hoveredItem is null)
                {
                    return screenPoint;
                }

                var targetX = viewContext.TimeToX(hoveredItem.Time) + plotArea.Left;
                var tolerance = Math.Max(1, viewContext.CandleUnitWidth / 2);
                if (Math.Abs(screenPoint.X - targetX) > tolerance)
                {
                    return screenPoint;
                }

                return new Point(targetX, screenPoint.Y);
            }

            // Other data snaps only X, to the closest of the hovered bar and its two neighbours; a
            // neighbour must be strictly closer to win.
            if (!hasHoveredIndex)
            {
                return screenPoint;
            }

            var bestIndex = hoveredIndex;
            var bestX = viewContext.IndexToX(bestIndex) + plotArea.Left;
            var bestDistance = Math.Abs(screenPoint.X - bestX);
            for (var delta = -1; delta <= 1; delta += 2)
            {
                var index = bestIndex + delta;
                if (index < visibleStart || index >= visibleEnd)
                {
                    continue;
                }

                var candidateX = viewContext.IndexToX(index) + plotArea.Left;
                var distance = Math.Abs(screenPoint.X - candidateX);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                bestX = candidateX;
            }

            return new Point(bestX, screenPoint.Y);
        }

        /// <summary>
        /// Non-finite points or points outside the plot are rejected. An equal distance replaces
        /// the current best, so at a tie the later candidate wins.
        /// </summary>
        private static void TryUpdateMagnetCandidate(
            Point candidate,
            Rect plotArea,
            Point rawPoint,
            ref Point bestPoint,
            ref double bestDistanceSquared)
        {
            if (double.IsNaN(candidate.X) ||
                double.IsNaN(candidate.Y) ||
                double.IsInfinity(candidate.X) ||
                double.IsInfinity(candidate.Y))
            {
                return;
            }

            if (!plotArea.Contains(candidate))
            {
                return;
            }

            var dx = candidate.X - rawPoint.X;
            var dy = candidate.Y - rawPoint.Y;
            var distanceSquared = dx * dx + dy * dy;
            if (distanceSquared > bestDistanceSquared)
            {
                return;
            }

            bestDistanceSquared = distanceSquared;
            bestPoint = candidate;
        }

        /// <summary>
        /// Without a panel axis every price maps to NaN, so magnet snapping finds no candidates
        /// there.
        /// </summary>
        private static double ToYAxisY(double price, IYAxisConverter? yAxis, double plotTop)
        {
            if (double.IsNaN(price) || double.IsInfinity(price) || yAxis is null)
            {
                return double.NaN;
            }
            return yAxis.PriceToY(price) + plotTop;
        }

        /// <summary>
        /// Called for each panel in Render. It loads the panel's indicator scope, registers its
        /// cloud targets, and records its area, axis and indicator for pointer resolution.
        /// </summary>
        private void RegisterRenderContext(ChartRenderContext ctx)
        {
            _manager?.EnsureIndicatorScopeLoaded(
                ctx.DrawingIndicatorId,
                ctx.DrawingIndicatorKey);
            EnsureCloudTargets(ctx.DrawingIndicatorId, ctx.DrawingIndicatorKey);
            lock (_panelRenderContextLock)
            {
                // 每帧的主图 (-1) 先刷新，防止主图上下文过期。
                if (ctx.SubChartIndex == -1)
                {
                    _panelRenderContext.Clear();
                }
                // The entry is replaced, so the newest frame's axis and indicator are what pointer
                // events use.
                _panelRenderContext[ctx.SubChartIndex] = (ctx.PlotArea, ctx.YAxisConverter, ctx.DrawingIndicatorId, ctx.DrawingIndicatorKey);
            }
        }

        /// <summary>
        /// Keeps commits whose tool has a cloud line type and whose scope resolves, then queues
        /// them. Nothing is queued after detach or without a security and period, and errors are
        /// logged so the manager's commit is not disturbed.
        /// </summary>
        private void OnLocalMutationsCommitted(
            IReadOnlyList<DrawingLocalMutationCommit> commits)
        {
            try
            {
                // 解绑/切页后为 null，此时不再同步。
                var cloudSyncService = _cloudSyncService;
                if (cloudSyncService is null
                    || DataProvider?.CurrentSecurity is null
                    || DataProvider.CurrentPeriod is null)
                {
                    return;
                }

                var pendingMutations = new List<PendingCloudMutation>(commits.Count);
                foreach (var commit in commits)
                {
                    var item = commit.Item;
                    if (!DrawLineLegacyNodeAdapter.TryResolveCloudLineType(
                            item.ToolType,
                            out var cloudLineType))
                    {
                        // HashSet.Add returns false on a repeat, so each unsupported type is
                        // logged once until ClearCloudBindings.
                        if (_unsupportedCloudLineTypes.Add((int)item.ToolType))
                        {
                            LogHelper.Quote.LogWarn(
                                $"[DrawLineSync][LocalOnlyType] lineType={(int)item.ToolType}");
                        }
                        continue;
                    }

                    var indicatorKey = DrawingToolManager.GetDrawingIndicatorKey(item);
                    if (!TryCreateCloudScope(
                            indicatorKey,
                            item.IsCrossPeriod,
                            out var scope))
                    {
                        continue;
                    }

                    pendingMutations.Add(new PendingCloudMutation(
                        commit,
                        scope,
                        cloudLineType));
                }
                if (pendingMutations.Count > 0)
                {
                    QueueLocalMutations(
                        cloudSyncService, pendingMutations, commits.Count);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[DrawLineSync][LocalCommitFailed] count={commits.Count}, error={ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Chains the batch onto the tail under the lock. ContinueWith with no options runs whether
        /// the earlier task succeeded or failed, and ProcessLocalMutations catches its own errors,
        /// so one bad batch does not stop later ones.
        /// </summary>
        private void QueueLocalMutations(
            IDrawLineCloudSyncService cloudSyncService,
            IReadOnlyList<PendingCloudMutation> pendingMutations,
            int inputCount)
        {
            Task queuedTask;
            lock (_localMutationQueueLock)
            {
                _localMutationQueueTail = _localMutationQueueTail.ContinueWith(
                    _ => ProcessLocalMutations(
                        cloudSyncService,
                        pendingMutations,
                        inputCount),
                    TaskScheduler.Default);
                queuedTask = _localMutationQueueTail;
            }
            DrawLineBackgroundWorkRegistry.Track(queuedTask);
        }

        /// <summary>
        /// Runs on the thread pool: exports each item's XML and hands the batch to the sync
        /// service. Deletes carry empty data since only the ids matter.
        /// </summary>
        private static void ProcessLocalMutations(
            IDrawLineCloudSyncService cloudSyncService,
            IReadOnlyList<PendingCloudMutation> pendingMutations,
            int inputCount)
        {
            try
            {
                var mutations = new List<DrawLineCloudMutation>(pendingMutations.Count);
                foreach (var pending in pendingMutations)
                {
                    var commit = pending.Commit;
                    var item = commit.Item;
                    var lineXmlData = commit.Kind == DrawLineCloudMutationKind.Delete
                        ? string.Empty
                        : DrawLineLegacyNodeAdapter.ExportLineXmlData(item);
                    mutations.Add(new DrawLineCloudMutation(
                        pending.Scope,
                        commit.Kind,
                        item.Id,
                        item.CloudLineId,
                        pending.CloudLineType,
                        lineXmlData));
                }
                cloudSyncService.EnqueueBatch(mutations);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[DrawLineSync][LocalCommitFailed] count={inputCount}, error={ex.GetType().Name}");
            }
        }

        private sealed record PendingCloudMutation(
            DrawingLocalMutationCommit Commit,
            DrawLineCloudScope Scope,
            int CloudLineType);

        private Task CaptureLocalMutationQueue()
        {
            lock (_localMutationQueueLock)
            {
                return _localMutationQueueTail;
            }
        }

        /// <summary>
        /// Waits for both tasks and logs only elapsed time or the exception type; it is not awaited
        /// by OnDetached.
        /// </summary>
        private static async Task ObserveDetachedWorkAsync(
            Task persistenceTask,
            Task localMutationTask)
        {
            var startedTimestamp = Stopwatch.GetTimestamp();
            try
            {
                await Task.WhenAll(persistenceTask, localMutationTask).ConfigureAwait(false);
                var elapsedMilliseconds = (long)Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
                if (elapsedMilliseconds >= SlowDetachedDrainThresholdMilliseconds)
                {
                    LogHelper.Quote.LogWarn(
                        $"[DrawLineSync][DetachedDrainSlow] elapsedMs={elapsedMilliseconds}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(
                    $"[DrawLineSync][DetachedDrainFailed] error={ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Normalizes the id by trimming and the key by trimming and lower-casing, so " Ab " and
        /// "ab" register the same target. Then it registers both the period scope and the
        /// cross-period scope.
        /// </summary>
        private void EnsureCloudTargets(string indicatorId, string indicatorKey)
        {
            if (_cloudBindingRegistry is null || DataProvider?.CurrentPeriod is null)
            {
                return;
            }

            var normalizedIndicatorId = indicatorId?.Trim() ?? string.Empty;
            var normalizedIndicatorKey = string.IsNullOrWhiteSpace(indicatorKey)
                ? string.Empty
                : indicatorKey.Trim().ToLowerInvariant();
            EnsureCloudTarget(normalizedIndicatorId, normalizedIndicatorKey, isCrossPeriod: false);
            EnsureCloudTarget(normalizedIndicatorId, normalizedIndicatorKey, isCrossPeriod: true);
        }

        private void EnsureCloudTarget(
            string indicatorId,
            string indicatorKey,
            bool isCrossPeriod)
        {
            if (_cloudBindingRegistry is null
                || !TryCreateCloudScope(indicatorKey, isCrossPeriod, out var scope))
            {
                return;
            }
            _cloudBindingRegistry.RegisterTarget(
                scope,
                new DrawLineCloudBindingTarget(indicatorId, indicatorKey, isCrossPeriod));
        }

        /// <summary>
        /// Builds the scope from market, code, resolved period and page. An indicator key with no
        /// page fails and is logged once per trimmed key.
        /// </summary>
        private bool TryCreateCloudScope(
            string? indicatorKey,
            bool isCrossPeriod,
            out DrawLineCloudScope scope)
        {
            scope = default!;
            if (DataProvider?.CurrentSecurity is null || DataProvider.CurrentPeriod is null)
            {
                return false;
            }
            if (!DrawLineCloudProtocol.TryResolvePage(
                    DataProvider.CurrentPeriod,
                    indicatorKey,
                    out var page))
            {
                var normalized = indicatorKey?.Trim() ?? string.Empty;
                if (_unsupportedCloudIndicators.Add(normalized))
                {
                    LogHelper.Quote.LogWarn(
                        $"[DrawLineSync][UnsupportedIndicator] indicatorHash={CreateDiagnosticHash(normalized)}");
                }
                return false;
            }
            scope = new DrawLineCloudScope(
                DataProvider.CurrentSecurity.Market.ToString(),
                DataProvider.CurrentSecurity.Code.ToString(),
                DrawLineCloudProtocol.ResolvePeriod(DataProvider.CurrentPeriod, isCrossPeriod),
                page);
            return true;
        }

        /// <summary>
        /// Parsing is moved off the UI thread when the callback arrives on it; on other threads it
        /// runs inline.
        /// </summary>
        private void OnCloudSnapshot(
            DrawLineCloudSnapshot snapshot,
            DrawLineCloudBindingTarget target)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                _ = Task.Run(() => PrepareCloudSnapshotForUi(snapshot, target));
                return;
            }
            PrepareCloudSnapshotForUi(snapshot, target);
        }

        /// <summary>
        /// Parses once, then posts the apply to the UI thread at Background priority. Timing of
        /// each phase feeds LogSlowSnapshotApply.
        /// </summary>
        private void PrepareCloudSnapshotForUi(
            DrawLineCloudSnapshot snapshot,
            DrawLineCloudBindingTarget target)
        {
            var callbackStartedTimestamp = Stopwatch.GetTimestamp();
            var items = ConvertCloudSnapshotItems(snapshot);
            var parseElapsedMilliseconds = (long)Stopwatch.GetElapsedTime(
                callbackStartedTimestamp).TotalMilliseconds;
            var queuedTimestamp = Stopwatch.GetTimestamp();
            Dispatcher.UIThread.Post(
                () =>
                {
                    try
                    {
                        var dispatcherDelayMilliseconds = (long)Stopwatch.GetElapsedTime(
                            queuedTimestamp).TotalMilliseconds;
                        var registry = _cloudBindingRegistry;
                        // A detach or context loss between parse and apply drops the snapshot.
                        if (_manager is null
                            || registry is null
                            || DataProvider?.CurrentSecurity is null
                            || DataProvider.CurrentPeriod is null)
                        {
                            return;
                        }

                        var applyStartedTimestamp = Stopwatch.GetTimestamp();
                        _manager.EnsureCurrentAccountScope();
                        // An unknown scope or target, for example after bindings were cleared,
                        // discards the snapshot.
                        if (!registry.TryGetLastAppliedRevision(
                                snapshot.Scope,
                                target,
                                out var lastAppliedRevision))
                        {
                            return;
                        }
                        // Revisions must rise: with last applied revision 7, revisions 6 and 7 are
                        // discarded and 8 is applied.
                        if (snapshot.Revision <= lastAppliedRevision)
                        {
                            LogHelper.Quote.LogInfo(
                                $"[DrawLineSync][SnapshotDiscardedOutOfOrder] scope={snapshot.Scope.DiagnosticKey}, " +
                                $"revision={snapshot.Revision}, lastApplied={lastAppliedRevision}, " +
                                $"target={CreateDiagnosticHash($"{target.IndicatorId}|{target.IndicatorKey}")}, " +
                                $"reason={snapshot.Reason}");
                            return;
                        }
                        // The scope is rebuilt from the current data, so a snapshot for an earlier
                        // security, period or page is dropped.
                        if (!TryCreateCloudScope(
                                target.IndicatorKey,
                                target.IsCrossPeriod,
                                out var currentScope)
                            || currentScope != snapshot.Scope)
                        {
                            return;
                        }

                        // The manager gets clones, so the parsed list is not shared with it; the
                        // callback clears selection before the manager changes items.
                        var applyResult = _manager.ApplyCloudSnapshot(
                            target.IndicatorId,
                            target.IndicatorKey,
                            target.IsCrossPeriod,
                            items.Select(DrawingToolManager.CloneItem).ToArray(),
                            snapshot.DeletedLocalIds,
                            snapshot.PendingLocalIds,
                            snapshot.IsFullSnapshot,
                            () => _controller?.ClearSelection("cloud-snapshot"));
                        // If the registry refuses to record the revision, no replot or slow-log
                        // follows.
                        if (!registry.MarkApplied(
                                snapshot.Scope,
                                target,
                                snapshot.Revision))
                        {
                            return;
                        }

                        var applyElapsedMilliseconds = (long)Stopwatch.GetElapsedTime(
                            applyStartedTimestamp).TotalMilliseconds;
                        var replotElapsedMilliseconds = 0L;
                        // Only visual changes cost a replot; data-only changes skip it.
                        if (applyResult == CloudSnapshotApplyResult.VisualChanged)
                        {
                            var replotStartedTimestamp = Stopwatch.GetTimestamp();
                            RequestReplot();
                            replotElapsedMilliseconds = (long)Stopwatch.GetElapsedTime(
                                replotStartedTimestamp).TotalMilliseconds;
                        }
                        LogSlowSnapshotApply(
                            snapshot,
                            items.Count,
                            applyResult,
                            parseElapsedMilliseconds,
                            dispatcherDelayMilliseconds,
                            applyElapsedMilliseconds,
                            replotElapsedMilliseconds,
                            (long)Stopwatch.GetElapsedTime(
                                callbackStartedTimestamp).TotalMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Quote.LogError(
                            $"[DrawLineSync][SnapshotApplyFailed] scope={snapshot.Scope.DiagnosticKey}, " +
                            $"revision={snapshot.Revision}, error={ex.GetType().Name}");
                    }
                },
                DispatcherPriority.Background);
        }

        /// <summary>
        /// Logs when any checked phase or the total reaches the threshold; parse time counts only
        /// through the total.
        /// </summary>
        private static void LogSlowSnapshotApply(
            DrawLineCloudSnapshot snapshot,
            int lineCount,
            CloudSnapshotApplyResult applyResult,
            long parseElapsedMilliseconds,
            long dispatcherDelayMilliseconds,
            long applyElapsedMilliseconds,
            long replotRequestElapsedMilliseconds,
            long totalElapsedMilliseconds)
        {
            if (totalElapsedMilliseconds < SlowSnapshotApplyThresholdMilliseconds
                && dispatcherDelayMilliseconds < SlowSnapshotApplyThresholdMilliseconds
                && applyElapsedMilliseconds < SlowSnapshotApplyThresholdMilliseconds
                && replotRequestElapsedMilliseconds < SlowSnapshotApplyThresholdMilliseconds)
            {
                return;
            }

            LogHelper.Quote.LogWarn(
                $"[DrawLineSync][SlowSnapshotApply] scope={snapshot.Scope.DiagnosticKey}, " +
                $"revision={snapshot.Revision}, lines={lineCount}, " +
                $"deleted={snapshot.DeletedLocalIds.Count}, full={snapshot.IsFullSnapshot}, " +
                $"apply={applyResult}, parseMs={parseElapsedMilliseconds}, " +
                $"dispatcherDelayMs={dispatcherDelayMilliseconds}, " +
                $"applyMs={applyElapsedMilliseconds}, replotRequestMs={replotRequestElapsedMilliseconds}, " +
                $"elapsedMs={totalElapsedMilliseconds}, reason={snapshot.Reason}");
        }

        /// <summary>
        /// Converts each line on its own, so a line that fails to parse or has an unsupported type
        /// is logged and skipped while the others are kept.
        /// </summary>
        private static List<DrawingItem> ConvertCloudSnapshotItems(DrawLineCloudSnapshot snapshot)
        {
            var items = new List<DrawingItem>(snapshot.Lines.Count);
            foreach (var line in snapshot.Lines)
            {
                try
                {
                    var item = DrawLineLegacyNodeAdapter.ToDrawingItem(
                        DrawLineLegacyNodeAdapter.ImportLineXmlData(line.LineXmlData),
                        line.LocalId);
                    item.CloudLineId = line.CloudLineId;
                    DrawingLegacyAnchorRules.Normalize(item);
                    if (!DrawLineCloudProtocol.IsSupportedLineType(item.ToolType))
                    {
                        LogHelper.Quote.LogWarn(
                            $"[DrawLineSync][RemoteLineRejected] scope={snapshot.Scope.DiagnosticKey}, " +
                            $"lineType={(int)item.ToolType}, reason=unsupported-type");
                        continue;
                    }
                    items.Add(item);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogWarn(
                        $"[DrawLineSync][SnapshotLineRejected] scope={snapshot.Scope.DiagnosticKey}, " +
                        $"error={ex.GetType().Name}");
                }
            }
            return items;
        }

        /// <summary>
        /// Also resets the once-only warning sets, so a new context logs its unsupported items
        /// again.
        /// </summary>
        private void ClearCloudBindings()
        {
            _cloudBindingRegistry?.Clear();
            _unsupportedCloudIndicators.Clear();
            _unsupportedCloudLineTypes.Clear();
        }

        /// <summary>
        /// The first 6 bytes of the SHA-256 hash give 12 hex characters, which correlate log lines
        /// without writing the raw value.
        /// </summary>
        private static string CreateDiagnosticHash(string value)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
            return Convert.ToHexString(bytes.AsSpan(0, 6));
        }

        /// <summary>
        /// The main plot resolves even before it was rendered; then the axis is null and the ids
        /// are empty. A sub panel resolves only with a recorded context, and a position outside
        /// every panel fails.
        /// </summary>
        private bool TryResolvePlotContext(Point pos, out Rect plotArea, out IYAxisConverter yAxisConverter, out string drawingIndicatorId, out string drawingIndicatorKey)
        {
            plotArea = default;
            yAxisConverter = null;
            drawingIndicatorId = string.Empty;
            drawingIndicatorKey = string.Empty;
            if (ViewContext is null) return false;

            // gate：只有命中面板区域的指针事件才参与绘图/拖动，避免跨面板透传指针事件。
            if (ViewContext.MainPlotArea.Contains(pos))
            {
                plotArea = ViewContext.MainPlotArea;
                lock (_panelRenderContextLock)
                {
                    if (_panelRenderContext.TryGetValue(-1, out var ctx))
                    {
                        yAxisConverter = ctx.yAxisConverter;
                        drawingIndicatorId = ctx.indicatorId;
                        drawingIndicatorKey = ctx.indicatorKey;
                    }
                }
                return true;
            }

            // The loop index matches the SubChartIndex key that RegisterRenderContext stores.
            for (int si = 0; si < ViewContext.SubPlotAreas.Count; si++)
            {
                var sp = ViewContext.SubPlotAreas[si];
                if (!sp.Contains(pos))
                {
                    continue;
                }
                plotArea = sp;
                lock (_panelRenderContextLock)
                {
                    if (_panelRenderContext.TryGetValue(si, out var ctx))
                    {
                        yAxisConverter = ctx.yAxisConverter;
                        drawingIndicatorId = ctx.indicatorId;
                        drawingIndicatorKey = ctx.indicatorKey;
                        return true;
                    }
                }

                // 指针命中某个子图区域但尚无该面板的渲染上下文时，必须直接 gate 掉，
                // 避免后续误走主图/其它面板分支触发跨面板透传。
                return false;
            }

            return false;
        }

        private void OnLockedInteractionRequested(Point position) => ShowLockedTip();

        /// <summary>
        /// Shows a tip for the selected item's hovered anchor, or else for an extra handle within 8
        /// pixels. When the target is unchanged the existing tip only gets new text and position;
        /// otherwise a new tip replaces it.
        /// </summary>
        private void UpdateAnchorHoverTip(IDrawingProjection projection, Point mousePoint)
        {
            var selected = _controller?.SelectedItem;
            if (selected == null || selected.KeyPoints.Count == 0 ||
                _overlayContainer is null || _manager?.ActiveToolType != null)
            {
                ClearAnchorHoverTip();
                return;
            }

            var hoveredIndex = selected.HoveredAnchorIndex;
            var isExtraHandle = false;
            Point popupPoint;
            DrawingAnchor hoveredAnchor;
            if (hoveredIndex >= 0 && hoveredIndex < selected.KeyPoints.Count)
            {
                var anchor = selected.KeyPoints[hoveredIndex];
                hoveredAnchor = anchor;
                popupPoint = projection.Project(anchor);
            }
            else if (TryResolveHoveredExtraHandle(
                         selected,
                         projection,
                         mousePoint,
                         out hoveredIndex,
                         out popupPoint,
                         out hoveredAnchor))
            {
                isExtraHandle = true;
            }
            else
            {
                ClearAnchorHoverTip();
                return;
            }

            if (_anchorHoverTipControl is not null &&
                _anchorHoverTipItemId == selected.Id &&
                _anchorHoverTipIndex == hoveredIndex &&
                _anchorHoverTipIsExtraHandle == isExtraHandle)
            {
                if (_anchorHoverTipControl is FxBorder existingTip &&
                    existingTip.Child is FxTextBlock existingText)
                {
                    // The text is refreshed because a dragged anchor changes time and price while
                    // the target stays the same.
                    existingText.Text = BuildAnchorHoverTipText(hoveredAnchor);
                }
                PositionTipAtPoint(_anchorHoverTipControl, _anchorHoverTipCanvas, popupPoint, useCenter: false);
                return;
            }

            var text = new FxTextBlock
            {
                Text = BuildAnchorHoverTipText(hoveredAnchor),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            text.SetForegroundKey("Brush.TextPrimary");
            text.SetFontSizeKey(FontKeys.Smaller);

            var tip = new FxBorder
            {
                Padding = new Avalonia.Thickness(8, 3),
                CornerRadius = new Avalonia.CornerRadius(4),
                Child = text,
                IsHitTestVisible = false,
                ZIndex = 1180
            };
            tip.SetBackgroundKey("Brush.Menu.Background");
            tip.SetBorderBrushKey("Brush.Border04");
            tip.BorderThickness = new Avalonia.Thickness(1);

            // Without a canvas nothing is shown and the old tip stays.
            var canvas = _overlayContainer.GetCanvas();
            if (canvas is null)
            {
                return;
            }

            // ClearAnchorHoverTip also resets the hovered-handle record; pointer handlers call
            // UpdateHoveredControlPointVisual after this, which sets it again.
            ClearAnchorHoverTip();
            canvas.Children.Add(tip);
            _anchorHoverTipControl = tip;
            _anchorHoverTipCanvas = canvas;
            _anchorHoverTipItemId = selected.Id;
            _anchorHoverTipIndex = hoveredIndex;
            _anchorHoverTipIsExtraHandle = isExtraHandle;
            PositionTipAtPoint(tip, canvas, popupPoint, useCenter: false);
        }

        /// <summary>
        /// Picks the nearest extra handle within 8 pixels, the later one on a tie, and unprojects
        /// its screen point to get the time and price for the tip.
        /// </summary>
        private static bool TryResolveHoveredExtraHandle(
            DrawingItem selected,
            IDrawingProjection projection,
            Point mousePoint,
            out int handleIndex,
            out Point handlePoint,
            out DrawingAnchor handleAnchor)
        {
            handleIndex = -1;
            handlePoint = default;
            handleAnchor = new DrawingAnchor();
            var handles = DrawingToolRegistry.Get(selected.ToolType)?.GetExtraHandles(selected, projection);
            if (handles is null || handles.Count == 0)
            {
                return false;
            }
            var bestDistanceSquared = 8D * 8D;
            for (var index = 0; index < handles.Count; index++)
            {
                var dx = mousePoint.X - handles[index].X;
                var dy = mousePoint.Y - handles[index].Y;
                var distanceSquared = dx * dx + dy * dy;
                if (distanceSquared > bestDistanceSquared)
                {
                    continue;
                }
                bestDistanceSquared = distanceSquared;
                handleIndex = index;
                handlePoint = handles[index];
            }
            if (handleIndex < 0)
            {
                return false;
            }
            handleAnchor = projection.Unproject(handlePoint);
            return true;
        }

        /// <summary>
        /// A NaN price shows "--". Without a real time only the price line is shown.
        /// </summary>
        private string BuildAnchorHoverTipText(DrawingAnchor anchor)
        {
            var priceText = double.IsNaN(anchor.Price)
                ? "--"
                : CodeDecimalHelper.FormatDisplayPrice(DataProvider?.CurrentSecurity, anchor.Price);
            if (anchor.RealTime == DateTime.MinValue)
            {
                return $"价格: {priceText}";
            }

            var timeText = FormatAnchorTime(anchor.RealTime, DataProvider?.CurrentPeriod);
            return $"时间: {timeText}{Environment.NewLine}价格: {priceText}";
        }

        /// <summary>
        /// The time format follows the period: time of day for trend, date for day, month-day with
        /// time for minute periods, and full date and time otherwise.
        /// </summary>
        private static string FormatAnchorTime(DateTime time, Period? period)
        {
            if (period == Periods.trend)
            {
                return time.ToString("HH:mm");
            }

            if (period == Periods.day)
            {
                return time.ToString("yyyy-MM-dd");
            }

            if (period?.IsMinute == true)
            {
                return time.ToString("MM-dd HH:mm");
            }

            return time.ToString("yyyy/MM/dd HH:mm");
        }

        /// <summary>
        /// Always clears the hovered-handle record, even when no tip exists.
        /// </summary>
        private void ClearAnchorHoverTip()
        {
            ClearHoveredControlPointVisual();
            if (_anchorHoverTipControl == null)
                return;

            _anchorHoverTipCanvas?.Children.Remove(_anchorHoverTipControl);
            _anchorHoverTipControl = null;
            _anchorHoverTipCanvas = null;
            _anchorHoverTipItemId = string.Empty;
            _anchorHoverTipIndex = -1;
            _anchorHoverTipIsExtraHandle = false;
        }

        /// <summary>
        /// Keeps the tip at least 4 pixels inside the canvas; when the canvas is smaller than the
        /// tip the upper bound falls to 4 and the tip is pinned there.
        /// </summary>
        private static void PositionTipAtPoint(Control tip, Canvas? canvas, Point popupPoint, bool useCenter)
        {
            if (canvas is null)
                return;

            // Measuring with unlimited size gives the tip's natural size before it is placed.
            tip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var canvasWidth = Math.Max(0, canvas.Bounds.Width);
            var canvasHeight = Math.Max(0, canvas.Bounds.Height);
            var maxX = Math.Max(4, canvasWidth - tip.DesiredSize.Width - 4);
            var maxY = Math.Max(4, canvasHeight - tip.DesiredSize.Height - 4);

            double left;
            double top;
            if (useCenter)
            {
                left = Math.Clamp((canvasWidth - tip.DesiredSize.Width) / 2, 4, maxX);
                top = Math.Clamp((canvasHeight - tip.DesiredSize.Height) / 2, 4, maxY);
            }
            else
            {
                // The tip sits 12 pixels right of the point and a halo size above it. Example:
                // canvas 300 wide and tip 80 wide give maxX 216, so a point at X 250 places the
                // tip at 216 instead of 262.
                left = Math.Clamp(popupPoint.X + 12, 4, maxX);
                top = Math.Clamp(popupPoint.Y - SelectionHandleHaloSize, 4, maxY);
            }

            Canvas.SetLeft(tip, left);
            Canvas.SetTop(tip, top);
        }

        /// <summary>
        /// Uses a toast rather than the overlay, so it works without a canvas.
        /// </summary>
        private static void ShowLockedTip()
        {
            ToastService.ShowWarning(
                "该画线已锁定",
                FigmaIconKeys.CommonWarning24,
                LockedTipDurationMs);
        }

        /// <summary>
        /// Centres the message on the overlay canvas; without a container or canvas nothing is
        /// shown.
        /// </summary>
        private void ShowLockedTipMessage(string message)
        {
            if (_overlayContainer is null)
            {
                return;
            }
            var canvas = _overlayContainer.GetCanvas();
            if (canvas is null)
            {
                return;
            }
            var center = new Point(canvas.Bounds.Width / 2, canvas.Bounds.Height / 2);
            ShowLockedTipCore(message, center);
        }

        /// <summary>
        /// Replaces any existing tip. ZIndex 1200 keeps it above the hover tip at 1180, and a fresh
        /// timer removes it after the duration.
        /// </summary>
        private void ShowLockedTipCore(string message, Point popupPoint, bool useCenter = true)
        {
            if (_overlayContainer is null) return;
            ClearLockedTip();

            var text = new FxTextBlock
            {
                Text = message,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            text.SetForegroundKey("Brush.TextPrimary");
            text.SetFontSizeKey(FontKeys.Smaller);

            var tip = new FxBorder
            {
                Padding = new Avalonia.Thickness(8, 3),
                CornerRadius = new Avalonia.CornerRadius(4),
                Child = text,
                IsHitTestVisible = false,
                ZIndex = 1200
            };
            tip.SetBackgroundKey("Brush.Menu.Background");
            tip.SetBorderBrushKey("Brush.Border04");
            tip.BorderThickness = new Avalonia.Thickness(1);

            var canvas = _overlayContainer.GetCanvas();
            canvas.Children.Add(tip);

            PositionTipAtPoint(tip, canvas, popupPoint, useCenter);

            _lockedTipControl = tip;
            _lockedTipCanvas = canvas;

            _lockedTipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LockedTipDurationMs) };
            _lockedTipTimer.Tick += OnLockedTipTimerTick;
            _lockedTipTimer.Start();
        }

        private void OnLockedTipTimerTick(object? sender, EventArgs e) => ClearLockedTip();

        /// <summary>
        /// Unhooks the timer before dropping it, so a late tick cannot remove a newer tip.
        /// </summary>
        private void ClearLockedTip()
        {
            if (_lockedTipTimer is not null)
            {
                _lockedTipTimer.Stop();
                _lockedTipTimer.Tick -= OnLockedTipTimerTick;
                _lockedTipTimer = null;
            }
            if (_lockedTipControl is not null)
            {
                _lockedTipCanvas?.Children.Remove(_lockedTipControl);
                _lockedTipControl = null;
                _lockedTipCanvas = null;
            }
        }

        /// <summary>
        /// Draws a dashed line from the raw pointer to its snapped point while a tool is active and
        /// nothing is being drawn yet, only when the two differ by at least 0.001 pixels.
        /// </summary>
        private void RenderMagnetSnapGuideLine(DrawingContext dc)
        {
            if (!_isMagnetEnabled)
            {
                return;
            }

            if (_controller is null || _controller.PendingItem is not null)
            {
                return;
            }

            if (_manager?.ActiveToolType == null)
            {
                return;
            }

            var rawPoint = _controller.LastRawPointerPosition;
            if (rawPoint is null)
            {
                return;
            }

            var snappedPoint = _controller.LastSnappedPointerPosition;
            if (snappedPoint is null)
            {
                return;
            }

            if (Math.Abs(rawPoint.Value.X - snappedPoint.Value.X) < 0.001 &&
                Math.Abs(rawPoint.Value.Y - snappedPoint.Value.Y) < 0.001)
            {
                return;
            }

            var guidePen = new Pen(
                Themes.SolidColorBrushes.MakeOpacityBrush("Brush.Yellow6", 1.0),
                2,
                new DashStyle([3], 1));
            dc.DrawLine(guidePen, rawPoint.Value, snappedPoint.Value);
        }

        /// <summary>
        /// ArgumentException from a tool is swallowed only when an anchor projects to a non-finite
        /// point; other exceptions reach the caller.
        /// </summary>
        private void RenderDrawingItem(DrawingContext dc, DrawingItem item, IDrawingProjection projection, bool renderHandles)
        {
            if (!CanRenderDrawingItem(item, projection))
            {
                return;
            }

            var tool = DrawingToolRegistry.Get(item.ToolType);
            try
            {
                tool?.Render(dc, item, projection);
            }
            catch (ArgumentException) when (HasNonFiniteAnchorProjection(item, projection))
            {
                return;
            }

            // Handles are skipped while text is being edited and for transient tools.
            if (renderHandles && !item.IsTextEditing && tool is not { IsTransient: true })
            {
                var isHovered = _hoveredControlPointItemId == item.Id;
                RenderSelectionHandles(
                    dc,
                    item,
                    projection,
                    isHovered ? _hoveredAnchorIndex : -1,
                    isHovered ? _hoveredExtraHandleIndex : -1);
            }
        }

        /// <summary>
        /// Items that are not cross-period need every anchor projectable and finite. Cross-period
        /// items on non-trend data also count anchors that land inside the plot and ignore the
        /// rest, so an item with 1 of 2 anchors usable still renders. An item with no key points
        /// renders nothing.
        /// </summary>
        internal static bool CanRenderDrawingItem(DrawingItem item, IDrawingProjection projection)
        {
            // 协议锚点尚未水合时跳过渲染。
            if (DrawingProtocolAnchorMapper.IsPending(item))
            {
                return false;
            }

            var shouldUseTimelineToolFallback = item.IsCrossPeriod
                                                && projection.DataProvider is not ITrendDataProvider;
            var validAnchorCount = 0;
            foreach (var anchor in item.KeyPoints)
            {
                if (projection.CanProject(anchor) && HasFiniteProjection(anchor, projection))
                {
                    validAnchorCount++;
                    continue;
                }

                if (shouldUseTimelineToolFallback && CanRenderAnchorInViewport(anchor, projection))
                {
                    validAnchorCount++;
                    continue;
                }

                if (!shouldUseTimelineToolFallback)
                {
                    return false;
                }
            }

            return validAnchorCount > 0;
        }

        /// <summary>
        /// A point with any NaN or infinite coordinate counts as not projectable.
        /// </summary>
        private static bool HasFiniteProjection(DrawingAnchor anchor, IDrawingProjection projection)
        {
            var point = projection.Project(anchor);
            return !(double.IsNaN(point.X) || double.IsNaN(point.Y) ||
                     double.IsInfinity(point.X) || double.IsInfinity(point.Y));
        }

        private static bool HasNonFiniteAnchorProjection(DrawingItem item, IDrawingProjection projection)
        {
            foreach (var anchor in item.KeyPoints)
            {
                if (!HasFiniteProjection(anchor, projection))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool CanRenderAnchorInViewport(DrawingAnchor anchor, IDrawingProjection projection)
        {
            var point = projection.Project(anchor);
            if (double.IsNaN(point.X) || double.IsNaN(point.Y) ||
                double.IsInfinity(point.X) || double.IsInfinity(point.Y))
            {
                return false;
            }

            return projection.PlotArea.Contains(point);
        }

        /// <summary>
        /// Draws handles for the tool's editable anchors, skipping indices outside the key points
        /// and non-finite projections, then for its extra handles. The hovered one of each kind is
        /// highlighted.
        /// </summary>
        internal static void RenderSelectionHandles(
            DrawingContext dc,
            DrawingItem item,
            IDrawingProjection projection,
            int hoveredAnchorIndex = -1,
            int hoveredExtraHandleIndex = -1)
        {
            var ringPen = new Pen(
                Themes.Brushes["Brush.BorderActive"],
                SelectionHandleBorderThickness);
            var hollowFill = Themes.Brushes["Brush.SurfaceSecondary"];
            var haloFill = Themes.Brushes["Brush.Primary9"];
            var tool = DrawingToolRegistry.Get(item.ToolType);

            var anchorIndices = tool?.GetEditableAnchorIndices(item);
            if (anchorIndices is not null)
            {
                foreach (var anchorIndex in anchorIndices)
                {
                    if (anchorIndex < 0 || anchorIndex >= item.KeyPoints.Count)
                    {
                        continue;
                    }

                    if (!TryProjectFinite(item.KeyPoints[anchorIndex], projection, out var active))
                    {
                        continue;
                    }
                    var movement = tool?.GetAnchorMovement(item, anchorIndex)
                                   ?? DrawingControlPointMovement.Free;
                    DrawSelectionHandle(
                        dc,
                        active,
                        movement,
                        hoveredAnchorIndex == anchorIndex,
                        hollowFill,
                        haloFill,
                        ringPen);
                }
            }

            var handles = tool?.GetExtraHandles(item, projection);
            if (handles is null || handles.Count == 0)
            {
                return;
            }

            for (var handleIndex = 0; handleIndex < handles.Count; handleIndex++)
            {
                var hidden = handles[handleIndex];
                if (double.IsNaN(hidden.X) || double.IsNaN(hidden.Y) ||
                    double.IsInfinity(hidden.X) || double.IsInfinity(hidden.Y))
                {
                    continue;
                }

                var movement = tool?.GetExtraHandleMovement(item, handleIndex)
                               ?? DrawingControlPointMovement.Free;
                DrawSelectionHandle(
                    dc,
                    hidden,
                    movement,
                    hoveredExtraHandleIndex == handleIndex,
                    hollowFill,
                    haloFill,
                    ringPen);
            }
        }

        /// <summary>
        /// Draws in layers: a hover halo of radius 10, an outer halo of radius 9, then a filled
        /// body of radius 5 and a ring of radius 5.75. Free handles are circles and other movement
        /// kinds are squares of matching size (18, 10 and 11.5).
        /// </summary>
        private static void DrawSelectionHandle(
            DrawingContext dc,
            Point center,
            DrawingControlPointMovement movement,
            bool isHovered,
            IBrush hollowFill,
            IBrush haloFill,
            Pen ringPen)
        {
            if (isHovered)
            {
                var haloSize = SelectionHandleBodySize;
                if (movement == DrawingControlPointMovement.Free)
                {
                    dc.DrawEllipse(haloFill, null, center, haloSize, haloSize);
                }
                else
                {
                    dc.DrawRectangle(haloFill,
                                     null,
                                     new RoundedRect(new Rect(center.X - haloSize, center.Y - haloSize, haloSize * 2, haloSize * 2), 4, 4));
                }
            }

            var outerRadius = 5 + SelectionHandleHaloExtent;
            if (movement == DrawingControlPointMovement.Free)
            {
                dc.DrawEllipse(haloFill, null, center, outerRadius, outerRadius);
            }
            else
            {
                dc.DrawRectangle(haloFill,
                                 null,
                                 new RoundedRect(new Rect(center.X - outerRadius, center.Y - outerRadius, SelectionHandleHaloSize, SelectionHandleHaloSize), 4, 4));
            }

            var innerRadius = 5;
            var ringRadius = 5.75;
            if (movement == DrawingControlPointMovement.Free)
            {
                dc.DrawEllipse(hollowFill, null, center, innerRadius, innerRadius);
                dc.DrawEllipse(null, ringPen, center, ringRadius, ringRadius);
                return;
            }

            dc.DrawRectangle(hollowFill, null, new Rect(center.X - innerRadius, center.Y - innerRadius, SelectionHandleBodySize, SelectionHandleBodySize));
            dc.DrawRectangle(null, ringPen, new Rect(center.X - ringRadius, center.Y - ringRadius, SelectionHandleOutlineSize, SelectionHandleOutlineSize));
        }

        /// <summary>
        /// Returns false for NaN or infinite coordinates so RenderSelectionHandles skips that
        /// anchor.
        /// </summary>
        private static bool TryProjectFinite(DrawingAnchor anchor, IDrawingProjection projection, out Point point)
        {
            point = projection.Project(anchor);
            return double.IsFinite(point.X) && double.IsFinite(point.Y);
        }
    }
}

/*
 * Builds the drawing feature's toolbar and floating property panel, places them in a host panel
 * and overlay canvas, and turns their UI events into chart events sent through the plugin host.
 * AttachHost must run first. Until it does, the host, toolbar and panel are null and most public
 * calls do nothing. Selection binds the chosen item into the property panel. The delete and
 * settings actions first look up an owner window for a modal confirmation or settings dialog, then
 * broadcast their result. At most one settings dialog is tracked. Switching hosts, a context
 * change or Dispose closes it and unhooks the handlers wired on attach.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.VisualTree;
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.UI;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI
{
    /// <summary>
    /// Owns the Avalonia presentation of the drawing feature.
    /// </summary>
    internal sealed class DrawingFeatureUiCoordinator : IDisposable
    {
        private const double ToolbarHeight = 20;
        private const int ToolbarZIndex = 1020;
        // Manual properties panel keeps this below the toolbar.
        private const int PropertyPanelZIndex = 1000;
        /// <summary>
        /// Fallback placement for the property panel, used when a selection supplies no popup point
        /// and the user has not moved the panel.
        /// </summary>
        private static readonly Point DefaultPropertyPanelPoint = new(12, 32);
        /// <summary>
        /// Text of the warning toast that BlockConfirmedDelete shows whenever a delete confirmation
        /// cannot be shown or fails.
        /// </summary>
        private const string DeleteConfirmationUnavailableMessage = "删除确认暂不可用，请稍后重试。";

        private readonly DrawingToolPlugin _plugin;
        /// <summary>
        /// When supplied, this resolver fully replaces the visual-tree lookup in
        /// ResolveDialogHostWindow, even when it returns null.
        /// </summary>
        private readonly Func<Window?>? _dialogHostResolver;
        private IChartPluginHost? _pluginHost;
        private Panel? _toolbarSlot;
        private Canvas? _overlayCanvas;
        private DrawingIconToolbar? _toolbar;
        private DrawingPropertyPanel? _propertyPanel;
        private DrawingSettingsDialog? _settingsDialog;

        internal DrawingFeatureUiCoordinator(DrawingToolPlugin plugin, Func<Window?>? dialogHostResolver = null)
        {
            _plugin = plugin ?? throw new ArgumentNullException(nameof(plugin));
            _dialogHostResolver = dialogHostResolver;
        }

        /// <summary>
        /// True only while a dialog opened by OnPropertySettingsRequested is still tracked. Its
        /// Closed handler or CloseSettingsDialog clears it.
        /// </summary>
        public bool IsSettingsEditorOpen => _settingsDialog != null;

        public void AttachHost(
            Panel toolbarSlot,
            IChartPluginHost pluginHost,
            IDrawingFavoritePreferenceStore favoritePreferenceStore,
            IOverlayUIContainer? overlayContainer)
        {
            ArgumentNullException.ThrowIfNull(toolbarSlot);
            ArgumentNullException.ThrowIfNull(pluginHost);
            ArgumentNullException.ThrowIfNull(favoritePreferenceStore);

            // Re-attaching to the same slot and host is a no-op, so the favorites store and
            // overlay container passed in that second call are ignored.
            if (_toolbar != null && ReferenceEquals(_toolbarSlot, toolbarSlot) && ReferenceEquals(_pluginHost, pluginHost))
                return;

            // Teardown must happen before the fields are reassigned, because DetachControls
            // removes controls from the slot and canvas held in the fields and then nulls them.
            // Running it afterwards would discard the new host.
            CloseSettingsDialog();
            DetachControls();

            _pluginHost = pluginHost;
            _toolbarSlot = toolbarSlot;
            // With no overlay container, the canvas stays null: the panel is still created but is
            // never added to any canvas.
            _overlayCanvas = overlayContainer?.GetCanvas();

            _toolbar = new DrawingIconToolbar(favoritePreferenceStore)
            {
                Height = ToolbarHeight,
                ZIndex = ToolbarZIndex
            };
            _toolbar.ToolActivated += OnToolActivated;
            _toolbar.ToggleMagnet += OnMagnetChanged;
            _toolbar.ToggleCrossPeriod += OnCrossPeriodChanged;
            _toolbar.ToggleContinuous += OnContinuousChanged;
            _toolbar.DeleteAllRequested += OnDeleteAllRequested;
            _toolbar.VisibilityChanged += OnVisibilityChanged;
            // The magnet toggle is enabled only when the plugin's data provider implements
            // ICandleDataProvider.
            _toolbar.SetMagnetEnabled(_plugin.DataProvider is ICandleDataProvider);
            // Inserted at index 0, so the toolbar becomes the slot's first child ahead of any
            // existing children.
            toolbarSlot.Children.Insert(0, _toolbar);

            _propertyPanel = new DrawingPropertyPanel
            {
                ZIndex = PropertyPanelZIndex
            };
            _propertyPanel.StyleChanged += OnPropertyStyleChanged;
            _propertyPanel.DeleteRequested += OnPropertyDeleteRequested;
            _propertyPanel.SettingsRequested += OnPropertySettingsRequested;
            _overlayCanvas?.Children.Add(_propertyPanel);

            // Announces the toolbar's current cross-period state on attach, so listeners learn it
            // without waiting for a toggle.
            BroadcastDrawingEvent(
                ChartEventType.DrawingCrossPeriodChanged,
                new DrawingEventArgs { StringPayload = _toolbar.CrossPeriodEnabled.ToString() });
        }

        public void SetToolbarVisible(bool visible)
        {
            if (_toolbar != null)
                _toolbar.IsVisible = visible;
        }

        public void RefreshPreferences()
        {
            _toolbar?.RefreshFavoriteTools();
        }

        public void UpdateOverlayLayout()
        {
            // Only a visible panel is clamped back into the overlay, for example after the overlay
            // is resized.
            if (_propertyPanel?.IsVisible == true)
                _propertyPanel.EnsureVisibleInOverlay();
        }

        /// <summary>
        /// A pointer counts as owned when the property panel contains it, when its source is the
        /// toolbar or lies inside it, or when the source or any visual parent carries the
        /// drawing-text-edit-overlay class.
        /// </summary>
        public bool ContainsOwnedPointer(PointerEventArgs e)
        {
            if (_propertyPanel?.ContainsPointer(e) == true)
                return true;

            if (e.Source is not Visual visual)
                return false;

            if (_toolbar != null && (visual == _toolbar || visual.GetVisualAncestors().Any(ancestor => ancestor == _toolbar)))
                return true;

            // The walk starts at the source itself, so a source that carries the class matches,
            // not only its ancestors.
            for (Visual? current = visual; current != null; current = current.GetVisualParent())
            {
                if (current is StyledElement styled && styled.Classes.Contains("drawing-text-edit-overlay"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unbinds the panel, closes any settings dialog and clears the active tool, broadcasting a
        /// null tool.
        /// </summary>
        public void PrepareForContextChange()
        {
            _propertyPanel?.Bind(null);
            CloseSettingsDialog();
            ResetToolSelection();
        }

        public void CancelActiveSession()
        {
            _plugin.CancelPendingDrawing();
            ResetToolSelection();
        }

        /// <summary>
        /// A null item only unbinds the panel. A non-null item clears the toolbar tool before
        /// binding. A panel the user has dragged keeps its spot and is only clamped into view;
        /// otherwise it goes to popupPoint, or to (12, 32) when that is null.
        /// </summary>
        public void HandleSelection(DrawingItem? item, Point? popupPoint)
        {
            if (_propertyPanel == null)
                return;

            if (item == null)
            {
                _propertyPanel.Bind(null);
                return;
            }

            _toolbar?.ActivateTool(null);
            _propertyPanel.Bind(item);
            if (_propertyPanel.HasUserMoved)
                _propertyPanel.EnsureVisibleInOverlay();
            else
                _propertyPanel.PlaceInOverlay(popupPoint ?? DefaultPropertyPanelPoint);
        }

        private void OnToolActivated(DrawingToolType? toolType)
        {
            BroadcastDrawingEvent(
                ChartEventType.DrawingToolChanged,
                new DrawingEventArgs { StringPayload = toolType?.ToString() });
        }

        /// <summary>
        /// Broadcasts the null tool explicitly, rather than relying on the toolbar to raise
        /// ToolActivated for ActivateTool(null).
        /// </summary>
        private void ResetToolSelection()
        {
            _toolbar?.ActivateTool(null);
            BroadcastDrawingEvent(
                ChartEventType.DrawingToolChanged,
                new DrawingEventArgs { StringPayload = null });
        }

        /// <summary>
        /// Hiding drawings also unbinds the panel. This is the only handler that calls
        /// DispatchEvent instead of BroadcastEvent.
        /// </summary>
        private void OnVisibilityChanged(bool visible)
        {
            if (!visible)
                _propertyPanel?.Bind(null);
            _pluginHost?.DispatchEvent(
                ChartEventType.DrawingVisibilityChanged,
                new DrawingEventArgs { StringPayload = visible.ToString() });
        }

        private void OnMagnetChanged(bool enabled)
        {
            BroadcastDrawingEvent(
                ChartEventType.DrawingMagnetChanged,
                new DrawingEventArgs { StringPayload = enabled.ToString() });
        }

        private void OnCrossPeriodChanged(bool enabled)
        {
            BroadcastDrawingEvent(
                ChartEventType.DrawingCrossPeriodChanged,
                new DrawingEventArgs { StringPayload = enabled.ToString() });
        }

        private void OnContinuousChanged(bool enabled)
        {
            BroadcastDrawingEvent(
                ChartEventType.DrawingContinuousChanged,
                new DrawingEventArgs { StringPayload = enabled.ToString() });
        }

        private void OnPropertyStyleChanged(DrawingItem? item, bool applyToNewLines)
        {
            BroadcastPropertyStyleChanged(item, applyToNewLines, previousIsCrossPeriod: null);
        }

        /// <summary>
        /// Panel edits pass null for previousIsCrossPeriod. The settings dialog passes its
        /// InitialIsCrossPeriod, so listeners can compare it with the item's new state.
        /// </summary>
        private void BroadcastPropertyStyleChanged(DrawingItem? item, bool applyToNewLines, bool? previousIsCrossPeriod)
        {
            _propertyPanel?.RefreshBoundItem(item);
            BroadcastDrawingEvent(
                ChartEventType.DrawingItemStyleChanged,
                new DrawingFeatureEventArgs
                {
                    Item = item,
                    ApplyToNewLines = applyToNewLines,
                    PreviousIsCrossPeriod = previousIsCrossPeriod
                });
        }

        private void OnPropertyLivePreview(DrawingItem? item)
        {
            BroadcastDrawingEvent(
                ChartEventType.DrawingItemPreviewChanged,
                new DrawingFeatureEventArgs { Item = item });
        }

        /// <summary>
        /// Confirmation is asked only for a cross-period item while
        /// ConfirmCrossPeriodDrawingDeletion is on. If no owner window is found, the delete is
        /// blocked with a toast instead of going ahead unconfirmed. The handler is async void, so
        /// every exception is caught here.
        /// </summary>
        private async void OnPropertyDeleteRequested()
        {
            try
            {
                DrawingItem? item = _propertyPanel?.BoundItem;
                if (item?.IsCrossPeriod == true && ChartDisplaySettings.Instance.ConfirmCrossPeriodDrawingDeletion)
                {
                    Window? owner = ResolveDialogHostWindow();
                    if (owner == null)
                    {
                        BlockConfirmedDelete("single-cross-period", "dialog-host-unavailable");
                        return;
                    }

                    CrossPeriodDrawingDeleteConfirmDialog.DeleteConfirmResult confirmation =
                        await CrossPeriodDrawingDeleteConfirmDialog.ShowAsync(owner);
                    if (!confirmation.Confirmed)
                        return;
                    // Choosing not to be asked again switches the setting off and saves it, so
                    // later cross-period deletes skip the dialog.
                    if (confirmation.DoNotAskAgain)
                    {
                        ChartDisplaySettings.Instance.ConfirmCrossPeriodDrawingDeletion = false;
                        ChartDisplaySettings.Instance.Save();
                    }
                }

                DeleteSelectedDrawing();
            }
            catch (Exception ex)
            {
                // Exceptions thrown by DeleteSelectedDrawing are also caught here and logged as
                // dialog-failed.
                BlockConfirmedDelete("single-cross-period", "dialog-failed", ex);
            }
        }

        private void DeleteSelectedDrawing()
        {
            _propertyPanel?.Bind(null);
            // A single delete sends plain ChartEventArgs. Delete-all reuses the same event type
            // with the payload "all".
            BroadcastDrawingEvent(ChartEventType.DrawingDeleteSelected, new ChartEventArgs());
        }

        /// <summary>
        /// Delete-all always requires confirmation. Any result other than Confirmed deletes
        /// nothing.
        /// </summary>
        private async void OnDeleteAllRequested()
        {
            try
            {
                Window? owner = ResolveDialogHostWindow();
                if (owner == null)
                {
                    BlockConfirmedDelete("all", "dialog-host-unavailable");
                    return;
                }

                GalvaRiaDialogResult result = await GalvaRiaDialogService.ShowConfirmAsync(
                    owner,
                    "清空画线",
                    "是否要删除当前图表所有未锁定画线？",
                    tone: GalvaRiaOverlayTone.Error);
                if (result == GalvaRiaDialogResult.Confirmed)
                    DeleteAllDrawings();
            }
            catch (Exception ex)
            {
                BlockConfirmedDelete("all", "dialog-failed", ex);
            }
        }

        private void DeleteAllDrawings()
        {
            _propertyPanel?.Bind(null);
            BroadcastDrawingEvent(ChartEventType.DrawingDeleteSelected, new DrawingEventArgs { StringPayload = "all" });
        }

        /// <summary>
        /// Without an owner window this returns silently, with no toast. The panel stays unbound
        /// while the dialog is open, and the Closed handler rebinds the same item.
        /// </summary>
        private async void OnPropertySettingsRequested(DrawingItem? item, int anchorIndex)
        {
            try
            {
                if (ResolveDialogHostWindow() is not { } owner)
                    return;

                CloseSettingsDialog();
                _propertyPanel?.Bind(null);
                DrawingSettingsDialog dialog = new(item, anchorIndex, _plugin.DataProvider, null);
                _settingsDialog = dialog;
                dialog.Closed += (_, _) =>
                {
                    // A dialog that was replaced, or closed through CloseSettingsDialog (which
                    // clears the field first), fails this check. Its late Closed event then
                    // neither clears the newer dialog nor rebinds the panel.
                    if (ReferenceEquals(_settingsDialog, dialog))
                    {
                        _settingsDialog = null;
                        _propertyPanel?.Bind(item);
                    }
                };
                // Live previews and confirmations are broadcast as they arrive, while ShowDialog
                // is still awaited.
                dialog.LivePreviewRequested += () => OnPropertyLivePreview(item);
                dialog.Confirmed += (changedItem, applyToNewLines) =>
                    BroadcastPropertyStyleChanged(changedItem, applyToNewLines, dialog.InitialIsCrossPeriod);

                await dialog.ShowDialog(owner);
            }
            catch (Exception ex)
            {
                // On failure the error is logged and any tracked dialog is closed without
                // confirmation, so IsSettingsEditorOpen goes back to false.
                LogHelper.Quote.LogError($"[DrawingFeatureUiCoordinator] Failed to show drawing settings dialog: {ex}");
                CloseSettingsDialog();
            }
        }

        private void CloseSettingsDialog()
        {
            if (_settingsDialog == null)
                return;

            // The field is cleared before closing, so this dialog's Closed handler finds a
            // mismatch and skips the rebind.
            DrawingSettingsDialog dialog = _settingsDialog;
            _settingsDialog = null;
            dialog.CloseWithoutConfirmation();
        }

        /// <summary>
        /// Lookup order is the injected resolver, then the toolbar slot's top level, then the
        /// overlay canvas's top level, then the desktop main window. Each top level counts only if
        /// it is a Window, and null is returned if every step fails.
        /// </summary>
        private Window? ResolveDialogHostWindow()
        {
            if (_dialogHostResolver != null)
                return _dialogHostResolver();

            Window? owner = TopLevel.GetTopLevel(_toolbarSlot) as Window;
            if (owner == null)
            {
                owner = TopLevel.GetTopLevel(_overlayCanvas) as Window;
                if (owner == null && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime
                    {
                        MainWindow: var mainWindow
                    })
                {
                    owner = mainWindow;
                }
            }

            return owner;
        }

        /// <summary>
        /// With an exception, only its type name is logged, as an error; otherwise a warning is
        /// logged. Either way, a 3000 ms warning toast follows.
        /// </summary>
        private static void BlockConfirmedDelete(string kind, string reason, Exception? exception = null)
        {
            if (exception == null)
                LogHelper.Quote.LogWarn($"[DrawLineUi][DeleteBlocked] kind={kind}, reason={reason}");
            else
                LogHelper.Quote.LogError($"[DrawLineUi][DeleteBlocked] kind={kind}, reason={reason}, error={exception.GetType().Name}");

            ToastService.ShowWarning(DeleteConfirmationUnavailableMessage, 3000);
        }

        private void BroadcastDrawingEvent(ChartEventType type, ChartEventArgs args)
        {
            // Does nothing before AttachHost or after DetachControls, because the host is null
            // then.
            _pluginHost?.BroadcastEvent(type, args);
        }

        public void Dispose()
        {
            CloseSettingsDialog();
            DetachControls();
        }

        /// <summary>
        /// Handlers are removed as each control leaves the tree. All host references are then
        /// cleared, while the plugin and dialog resolver are kept, so a later AttachHost can
        /// rebuild everything.
        /// </summary>
        private void DetachControls()
        {
            if (_toolbar != null)
            {
                _toolbar.ToolActivated -= OnToolActivated;
                _toolbar.ToggleMagnet -= OnMagnetChanged;
                _toolbar.ToggleCrossPeriod -= OnCrossPeriodChanged;
                _toolbar.ToggleContinuous -= OnContinuousChanged;
                _toolbar.DeleteAllRequested -= OnDeleteAllRequested;
                _toolbar.VisibilityChanged -= OnVisibilityChanged;
                _toolbarSlot?.Children.Remove(_toolbar);
            }

            if (_propertyPanel != null)
            {
                _propertyPanel.StyleChanged -= OnPropertyStyleChanged;
                _propertyPanel.DeleteRequested -= OnPropertyDeleteRequested;
                _propertyPanel.SettingsRequested -= OnPropertySettingsRequested;
                _overlayCanvas?.Children.Remove(_propertyPanel);
            }

            _toolbar = null;
            _propertyPanel = null;
            _toolbarSlot = null;
            _overlayCanvas = null;
            _pluginHost = null;
        }
    }
}

/*
 * Manages one popup search widget that is shared by many panels, each keyed by a Guid, and lets
 * only the panel in _openPanelId drive it at a time. Each panel keeps its own open-flag context,
 * its own lazily built pipeline and its most recently bound control. The open paths (Open,
 * HandleExternalFocused, HandleExternalTextChanged) follow the same order: check CanOpen, close
 * the previous owner, bind the control, mark the panel open, point the shared widget at this
 * panel's pipeline, then show or refresh. A chosen result goes to the selection handler for the
 * owning panel's control. Release drops a panel's state, and the widget is released once no
 * contexts remain.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// Holds the open flag for one panel. GetOrCreateContext creates it on demand, so even a query adds
/// an entry.
/// </summary>
internal sealed class PanelSecuritySearchContext
{
    public PanelSecuritySearchContext(Guid panelId)
    {
        PanelId = panelId;
    }

    public Guid PanelId { get; }

    public bool IsOpen { get; set; }
}

internal sealed class PanelSecuritySearchController : IPanelSecuritySearchController
{
    /// <summary>
    /// The number of entries here decides in Release whether the shared widget is dropped, so any
    /// context left behind keeps the widget alive.
    /// </summary>
    private readonly Dictionary<Guid, PanelSecuritySearchContext> _contexts = new();
    /// <summary>
    /// Keeps one pipeline per panel, each created with that panel's id, so each panel's history
    /// stays separate.
    /// </summary>
    private readonly Dictionary<Guid, KeyboardElfPipeline> _pipelines = new();
    private readonly RecentSearchStore _recentSearchStore;
    /// <summary>
    /// Holds the last control bound for each panel. It serves as the widget's favorite context and
    /// as the target when a selection is applied.
    /// </summary>
    private readonly Dictionary<Guid, Control> _activeWidgets = new();
    private readonly IPanelSecuritySearchSelectionHandler _selectionHandler;
    /// <summary>
    /// The single popup used by every panel. It is built on first use and dropped by
    /// ReleaseSharedWidget.
    /// </summary>
    private KeyboardElf? _sharedWidget;
    /// <summary>
    /// Names the panel that currently owns the popup. HandleWidgetHidden resets it to null whenever
    /// the widget hides.
    /// </summary>
    private Guid? _openPanelId;
    /// <summary>
    /// Caches the input mode last pushed to the widget, so SetUseExternalSearchInput is only called
    /// when the mode actually changes.
    /// </summary>
    private bool _isExternalInputMode;

    public PanelSecuritySearchController(
        RecentSearchStore recentSearchStore,
        IPanelSecuritySearchSelectionHandler selectionHandler)
    {
        _recentSearchStore = recentSearchStore;
        _selectionHandler = selectionHandler;
    }

    /// <summary>
    /// This goes through GetOrCreateContext, so asking about an unknown panel registers a context
    /// for it. That context then delays ReleaseSharedWidget until the panel is released.
    /// </summary>
    public bool IsOpen(Guid panelId)
    {
        return GetOrCreateContext(panelId).IsOpen;
    }

    /// <summary>
    /// Opening only requires a control to be present; the panel id plays no part.
    /// </summary>
    public bool CanOpen(Guid panelId, Control? activeWidget)
    {
        _ = panelId;
        return activeWidget is not null;
    }

    public bool CanApply(Guid panelId, Control? activeWidget)
    {
        return _selectionHandler.CanHandleSelection(panelId, activeWidget);
    }

    /// <summary>
    /// Picks one of three texts. With no control it returns the cannot-open message. With a control
    /// the handler cannot apply to, it returns the explanation that results need direct switching
    /// or a linked group. Otherwise it returns the short search label.
    /// </summary>
    public string GetOpenHint(Guid panelId, Control? activeWidget)
    {
        if (!CanOpen(panelId, activeWidget))
        {
            return "当前面板没有可用控件，无法打开合约搜索。";
        }

        return CanApply(panelId, activeWidget)
            ? "搜索合约"
            : "可以打开合约搜索。要想应用结果，当前控件需要支持直接切换，或先加入联动分组。";
    }

    /// <summary>
    /// When the panel being bound currently owns the popup, the widget's favorite context is
    /// updated at once; a null control unbinds and clears it.
    /// </summary>
    public void BindActiveWidget(Guid panelId, Control? activeWidget)
    {
        if (activeWidget is null)
        {
            _activeWidgets.Remove(panelId);
            if (_openPanelId == panelId)
            {
                _sharedWidget?.SetFavoriteContext(null);
            }

            return;
        }

        _activeWidgets[panelId] = activeWidget;
        if (_openPanelId == panelId)
        {
            _sharedWidget?.SetFavoriteContext(activeWidget);
        }
    }

    public bool Toggle(Guid panelId, Control placementTarget, Control? activeWidget)
    {
        // Binding runs before the open check, so the stored control is refreshed even when this
        // call ends up closing the panel.
        BindActiveWidget(panelId, activeWidget);
        if (IsOpen(panelId))
        {
            Close(panelId);
            return false;
        }

        return Open(panelId, placementTarget, activeWidget);
    }

    public bool Open(Guid panelId, Control placementTarget, Control? activeWidget)
    {
        // A panel without a control is closed instead of being left marked open.
        if (!CanOpen(panelId, activeWidget))
        {
            Close(panelId);
            return false;
        }

        CloseOpenPanelIfDifferent(panelId);
        BindActiveWidget(panelId, activeWidget);
        GetOrCreateContext(panelId).IsOpen = true;
        // The owner is set only after CloseOpenPanelIfDifferent has run, because
        // HandleWidgetHidden clears _openPanelId when the previous owner's popup hides.
        _openPanelId = panelId;

        var widget = GetOrCreateWidget();
        ConfigureWidgetForPanel(panelId, widget, useExternalInput: false);
        // In built-in input mode the popup starts with an empty query.
        widget.Show(placementTarget, string.Empty);
        return true;
    }

    public void HandleExternalFocused(Guid panelId, Control placementTarget, Control? activeWidget, string? searchText)
    {
        if (!CanOpen(panelId, activeWidget))
        {
            Close(panelId);
            return;
        }

        CloseOpenPanelIfDifferent(panelId);
        BindActiveWidget(panelId, activeWidget);
        GetOrCreateContext(panelId).IsOpen = true;
        _openPanelId = panelId;

        var widget = GetOrCreateWidget();
        ConfigureWidgetForPanel(panelId, widget, useExternalInput: true);
        // The widget is told that the outside input has focus before it is shown or refreshed with
        // that input's text.
        widget.HandleExternalInputFocusChanged(true);
        ShowOrRefreshExternal(widget, placementTarget, searchText);
    }

    /// <summary>
    /// Only forwards focus loss from the owning panel. The popup itself is not hidden here.
    /// </summary>
    public void HandleExternalLostFocus(Guid panelId)
    {
        if (_openPanelId != panelId || _sharedWidget is null)
        {
            return;
        }

        _sharedWidget.HandleExternalInputFocusChanged(false);
    }

    public void HandleExternalTextChanged(Guid panelId, Control placementTarget, Control? activeWidget, string? searchText)
    {
        if (!CanOpen(panelId, activeWidget))
        {
            Close(panelId);
            return;
        }

        CloseOpenPanelIfDifferent(panelId);
        BindActiveWidget(panelId, activeWidget);
        GetOrCreateContext(panelId).IsOpen = true;
        _openPanelId = panelId;

        var widget = GetOrCreateWidget();
        ConfigureWidgetForPanel(panelId, widget, useExternalInput: true);
        ShowOrRefreshExternal(widget, placementTarget, searchText);
    }

    /// <summary>
    /// Unlike the other external handlers, this one neither closes nor claims ownership when a key
    /// arrives. The exception is a navigation key while the popup is hidden: then it goes through
    /// HandleExternalFocused first, so for example Down in the box opens the list before the widget
    /// handles the key. The return value reports whether the widget consumed the key.
    /// </summary>
    public bool HandleExternalKeyDown(Guid panelId, Control placementTarget, Control? activeWidget, string? searchText, KeyEventArgs e)
    {
        if (!CanOpen(panelId, activeWidget))
        {
            return false;
        }

        var widget = GetOrCreateWidget();
        ConfigureWidgetForPanel(panelId, widget, useExternalInput: true);
        if (!widget.IsVisible && e.Key is (Key.Down or Key.Up or Key.Tab or Key.Enter))
        {
            HandleExternalFocused(panelId, placementTarget, activeWidget, searchText);
        }

        return widget.HandleKeyDown(e);
    }

    /// <summary>
    /// The panel's flag is always cleared, but the shared popup is hidden only if this panel owns
    /// it.
    /// </summary>
    public void Close(Guid panelId)
    {
        if (_contexts.TryGetValue(panelId, out var context))
        {
            context.IsOpen = false;
        }

        if (_openPanelId == panelId)
        {
            _sharedWidget?.Hide();
        }
    }

    /// <summary>
    /// Example: panels A and B are registered. Release(A) leaves B's context, so the widget stays.
    /// Release(B) empties _contexts and the shared widget is released.
    /// </summary>
    public void Release(Guid panelId)
    {
        Close(panelId);
        _activeWidgets.Remove(panelId);
        _contexts.Remove(panelId);
        _pipelines.Remove(panelId);
        if (_contexts.Count == 0)
        {
            ReleaseSharedWidget();
        }
    }

    private PanelSecuritySearchContext GetOrCreateContext(Guid panelId)
    {
        if (!_contexts.TryGetValue(panelId, out var context))
        {
            context = new PanelSecuritySearchContext(panelId);
            _contexts[panelId] = context;
        }

        return context;
    }

    /// <summary>
    /// The selection and hide callbacks are wired once, when the widget is created, so they apply
    /// to every panel that later uses it.
    /// </summary>
    private KeyboardElf GetOrCreateWidget()
    {
        if (_sharedWidget is null)
        {
            _sharedWidget = new KeyboardElf
            {
                KeepBelowPlacementTarget = true
            };
            _sharedWidget.OnItemSelected(HandleItemSelected);
            _sharedWidget.OnHidden(HandleWidgetHidden);
        }

        return _sharedWidget;
    }

    private KeyboardElfPipeline GetOrCreatePipeline(Guid panelId)
    {
        if (!_pipelines.TryGetValue(panelId, out var pipeline))
        {
            pipeline = new KeyboardElfPipeline(
                panelId,
                _recentSearchStore,
                new FuturesKeyboardElfDataProvider(),
                new ServerKeyboardElfDataProvider());
            _pipelines[panelId] = pipeline;
        }

        return pipeline;
    }

    /// <summary>
    /// Because one widget serves every panel, each call rewires it to this panel's pipeline and
    /// favorite context. Width matching is turned on only in external-input mode.
    /// </summary>
    private void ConfigureWidgetForPanel(Guid panelId, KeyboardElf widget, bool useExternalInput)
    {
        var pipeline = GetOrCreatePipeline(panelId);
        widget.SetDataProvider(pipeline);
        widget.SetServerDataProvider(pipeline);
        if (_isExternalInputMode != useExternalInput)
        {
            _isExternalInputMode = useExternalInput;
            widget.SetUseExternalSearchInput(useExternalInput);
        }

        widget.SetMatchPlacementTargetWidth(useExternalInput);
        _activeWidgets.TryGetValue(panelId, out var activeWidget);
        widget.SetFavoriteContext(activeWidget);
    }

    private static void ShowOrRefreshExternal(KeyboardElf widget, Control placementTarget, string? searchText)
    {
        if (!widget.IsVisible)
        {
            widget.Show(placementTarget, searchText);
            return;
        }

        widget.UpdateExternalSearch(searchText);
    }

    /// <summary>
    /// The selection is applied to the owning panel's bound control. With no item, BadSecurity is
    /// passed and the handler decides what to do. Only a successful apply records the item in this
    /// panel's recent history.
    /// </summary>
    private bool HandleItemSelected(KeyboardElfResultArgs args)
    {
        if (_openPanelId is not { } panelId)
        {
            return false;
        }

        if (!_activeWidgets.TryGetValue(panelId, out var activeWidget) || activeWidget is null)
        {
            return false;
        }

        var item = args.SelectedItem;
        var security = item?.Security ?? Security.BadSecurity;
        var applied = _selectionHandler.Apply(panelId, activeWidget, security);
        if (applied)
        {
            _recentSearchStore.Remember(panelId, item, 20);
        }

        return applied;
    }

    /// <summary>
    /// Runs when the widget reports it was hidden. It clears the owner's flag and ownership, so the
    /// next open starts unowned.
    /// </summary>
    private void HandleWidgetHidden()
    {
        if (_openPanelId.HasValue && _contexts.TryGetValue(_openPanelId.Value, out var context))
        {
            context.IsOpen = false;
        }

        _openPanelId = null;
    }

    private void CloseOpenPanelIfDifferent(Guid panelId)
    {
        if (_openPanelId is { } openPanelId && openPanelId != panelId)
        {
            Close(openPanelId);
        }
    }

    /// <summary>
    /// Clears ownership and resets the cached input mode so it matches a widget that has not yet
    /// been configured, then lets go of the popup's host window.
    /// </summary>
    private void ReleaseSharedWidget()
    {
        _openPanelId = null;
        _isExternalInputMode = false;
        if (_sharedWidget is not null)
        {
            _sharedWidget.ReleaseHostWindow();
            _sharedWidget = null;
        }
    }
}

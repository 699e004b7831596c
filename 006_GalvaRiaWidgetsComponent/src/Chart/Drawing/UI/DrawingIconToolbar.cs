/*
 * Builds a horizontal chart drawing toolbar. It holds a host of favorite tool buttons rebuilt from
 * a preference store, an ellipsis trigger that opens a flyout picker of all tools, magnet,
 * cross-period and continuous toggles, a visibility toggle, a clear-all command and a measurement
 * tool button. Clicks update private state and raise events for the host, and the host pushes
 * state back through ActivateTool and the Set*Enabled methods. Favorite edits made in the flyout
 * are staged against a baseline and applied and written only when the flyout closes with a changed
 * list. The shared _toolButtons map decides whether the active tool shows on its own button or on
 * the all-tools trigger.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

/// <summary>
/// 画线图标工具栏：常用画线工具、全部工具下拉、吸附/跨周期/连续画线开关、显示与清空画线、测量工具
/// </summary>
internal sealed class DrawingIconToolbar : FxStackPanel
{
    /// <summary>
    /// Static, so one cursor instance serves every button of every toolbar.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    /// <summary>
    /// Side length for the command button and the all-tools trigger, matching the 20-pixel toggle
    /// buttons built in CreateToolbarToggleButton.
    /// </summary>
    private const double ToolbarButtonSide = 20;
    /// <summary>
    /// When true, the next toggle or command click is swallowed and the flag is reset; a left press
    /// on a command button also clears it.
    /// </summary>
    private bool _suppressNextClick;
    /// <summary>
    /// Read at construction and on every refresh; written only when a flyout edit session closes
    /// with a changed list.
    /// </summary>
    private readonly IDrawingFavoritePreferenceStore _preferenceStore;
    /// <summary>
    /// Committed favorites, always stored as NormalizeFavoriteToolTypes output; the favorite
    /// buttons are built from this list in order.
    /// </summary>
    private IReadOnlyList<DrawingToolType> _favoriteToolTypes;
    /// <summary>
    /// Holds only the favorite buttons, so a rebuild can clear it without touching the rest of the
    /// toolbar.
    /// </summary>
    private FxStackPanel _favoriteToolHost;
    /// <summary>
    /// Receives the pending list during an edit session and the committed list otherwise.
    /// </summary>
    private DrawingToolPickerPanel _toolPickerPanel;
    /// <summary>
    /// Prevents a double subscription on repeated attach, and makes detach unsubscribe only when a
    /// subscription exists.
    /// </summary>
    private bool _isFavoritePreferenceSubscribed;
    /// <summary>
    /// Snapshot of committed favorites at the start of a flyout edit session; null means no session
    /// is open.
    /// </summary>
    private IReadOnlyList<DrawingToolType> _favoriteEditBaseline;
    /// <summary>
    /// Staged favorites for the open session, compared with the baseline on close; set and cleared
    /// together with the baseline.
    /// </summary>
    private IReadOnlyList<DrawingToolType> _pendingFavoriteToolTypes;

    // Events
    public event Action<DrawingToolType?> ToolActivated;
    /// <summary>
    /// Each toggle event carries the button's new checked state and is raised only by a user click,
    /// never by the Set*Enabled methods.
    /// </summary>
    public event Action<bool>? ToggleMagnet;
    public event Action<bool>? ToggleCrossPeriod;
    public event Action<bool>? ToggleContinuous;
    /// <summary>
    /// Carries true when drawings are shown, which is the inverse of the visibility button's
    /// checked state.
    /// </summary>
    public event Action<bool>? VisibilityChanged;
    /// <summary>
    /// Raised from a dispatcher post after the clear-all command fires, not inside the input
    /// handler.
    /// </summary>
    public event Action? DeleteAllRequested;

    public bool HasUserMoved { get; private set; }

    /// <summary>
    /// Currently active tool or null; used to restore its button's checked look after rebuilds and
    /// to decide the trigger's look.
    /// </summary>
    private DrawingToolType? _activeType;
    /// <summary>
    /// Subset of _toolButtons tracked separately, so a rebuild removes exactly the old favorite
    /// entries.
    /// </summary>
    private readonly Dictionary<DrawingToolType, FxToggleButton> _favoriteToolbarButtons = [];
    /// <summary>
    /// Every tool button currently on the toolbar; a missing key means the active tool is reachable
    /// only through the flyout, and the trigger then shows it.
    /// </summary>
    private readonly Dictionary<DrawingToolType, FxToggleButton> _toolButtons = [];
    private FxBorder _allToolsTriggerBorder;
    private GalvaRiaIcon _allToolsTriggerIcon;
    private Flyout _allToolsFlyout;
    /// <summary>
    /// Lets a press on the trigger close an open flyout instead of queuing another ShowAt.
    /// </summary>
    private bool _isAllToolsFlyoutOpen;

    // Toggleable states
    private bool _isDrawingsVisible = true;
    private bool _isMagnetActive;
    private FxToggleButton _magnetToggleButton;
    private bool _isCrossPeriodActive;
    private FxToggleButton _crossPeriodToggleButton;
    private bool _isContinuousActive;
    private FxToggleButton _continuousToggleButton;
    /// <summary>
    /// Checked means drawings are hidden.
    /// </summary>
    private FxToggleButton _visibilityToggleButton;

    /// <summary>
    /// Uses the shared default store instance.
    /// </summary>
    public DrawingIconToolbar()
        : this(DefaultDrawingFavoritePreferenceStore.Instance)
    {
    }

    /// <summary>
    /// Accepts any store, so a different preference source can be supplied.
    /// </summary>
    internal DrawingIconToolbar(IDrawingFavoritePreferenceStore preferenceStore)
    {
        _preferenceStore = preferenceStore ?? throw new ArgumentNullException(nameof(preferenceStore));
        // The catalog default is passed along with the read, and the result is normalized before
        // the first Build uses it.
        _preferenceStore.TryRead(DrawingToolGroupCatalog.DefaultFavoriteToolTypes, out var favoriteToolTypes);
        _favoriteToolTypes = DrawingToolGroupCatalog.NormalizeFavoriteToolTypes(favoriteToolTypes);

        Orientation = Orientation.Horizontal;
        Spacing = 8;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(0);
        this.SetBackgroundKey("Brush.Transparent");
        GalvaRiaAutomation.SetControl(this, "画线工具栏", "选择、切换和管理图表画线工具", AutomationControlType.ToolBar);

        // Applies to flyout presenters under this toolbar, stripping padding, background, border
        // and rounding so only the picker panel's own look is visible.
        Styles.Add(new Style(x => x.OfType<FlyoutPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0))
            }
        });

        // The favorite-change subscription exists only while attached, so a detached toolbar is
        // not kept listening to the store.
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;

        // Runs after _favoriteToolTypes is set, because the first favorite buttons are built from
        // it.
        Build();
    }

    private static string ResolveIcon(DrawingToolType toolType) => DrawingToolIconResolver.Resolve(toolType);

    // ─── Build ───

    private void Build()
    {
        // Copies the toolbar's Spacing of 8 so favorite buttons are spaced like the rest of the
        // row.
        _favoriteToolHost = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = Spacing,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The host must be a child and assigned before the rebuild, which returns early while it
        // is null.
        Children.Add(_favoriteToolHost);
        RebuildFavoriteToolbarButtons();

        // Children are added in sequence, so this call order is the left-to-right order of the
        // toolbar.
        AddAllToolsDropdown();

        // Separator
        Children.Add(CreateSeparator());

        // Toggle states
        _magnetToggleButton = AddToggleButton(
            FigmaIconKeys.DrawLineMagnet16, "吸附",
            _isMagnetActive, v =>
            {
                // Each toggle callback stores the new state first, so handlers of the event read
                // an up-to-date field.
                _isMagnetActive = v;
                ToggleMagnet?.Invoke(v);
            });

        _crossPeriodToggleButton = AddToggleButton(
            FigmaIconKeys.DrawLineCrossPeriod16, "跨周期画线",
            _isCrossPeriodActive, v =>
            {
                _isCrossPeriodActive = v;
                ToggleCrossPeriod?.Invoke(v);
            });

        _continuousToggleButton = AddToggleButton(
            FigmaIconKeys.DrawLineContinuous16, "连续画线",
            _isContinuousActive, v =>
            {
                _isContinuousActive = v;
                ToggleContinuous?.Invoke(v);
            });

        // Separator
        Children.Add(CreateSeparator());

        // Visibility toggle
        _visibilityToggleButton = AddToggleButton(
            FigmaIconKeys.CommonVisibilityOff24, "隐藏画线",
            !_isDrawingsVisible,
            isHidden =>
            {
                // The button's checked state means hidden, so it is inverted here; checked shows
                // the visibility-off icon and unchecked the visibility-on icon.
                _isDrawingsVisible = !isHidden;
                UpdateVisibilityButtonToolTip();
                VisibilityChanged?.Invoke(_isDrawingsVisible);
            },
            FigmaIconKeys.CommonVisibilityOn24);

        // Clear all
        AddCommandButton(FigmaIconKeys.DrawLineClearAll24, "清空画线", "cmd:delete-all", () => DeleteAllRequested?.Invoke());

        // Separator
        Children.Add(CreateSeparator());

        // Added to the toolbar itself rather than the favorite host, so favorite rebuilds leave
        // this button in place.
        AddToolButton(ResolveIcon(DrawingToolType.MeasurementTool), DrawingToolType.MeasurementTool, "测量工具");
    }

    // ─── Buttons ───

    private FxToggleButton AddToolButton(
        string iconKey,
        DrawingToolType toolType,
        string tooltip,
        Panel targetPanel = null)
    {
        // Same icon for both states; the checked look comes from the background set in
        // ApplyVisibleToolButtonState.
        var btn = CreateToolbarToggleButton(iconKey, iconKey, true);
        btn.IsChecked = false;
        
        // The click is marked handled, and ActivateToolFromToolbar decides whether it activates or
        // clears the tool.
        btn.Click += (_, e) => 
        { 
            e.Handled = true;
            ActivateToolFromToolbar(toolType); 
        };
        // The indexer replaces any earlier button registered for the same tool type.
        _toolButtons[toolType] = btn;
        ToolTip.SetTip(btn, tooltip);
        GalvaRiaAutomation.SetControl(btn, $"画线工具 {tooltip}", "选择该图表画线工具", AutomationControlType.Button);
        (targetPanel ?? this).Children.Add(btn);
        // The tag holds the enum member name as text.
        btn.Tag = toolType.ToString();
        return btn;
    }

    /// <summary>
    /// Rereads the store and applies it; ApplyFavoriteTools does nothing when the normalized list
    /// is unchanged.
    /// </summary>
    internal void RefreshFavoriteTools()
    {
        _preferenceStore.TryRead(DrawingToolGroupCatalog.DefaultFavoriteToolTypes, out var favoriteToolTypes);
        ApplyFavoriteTools(favoriteToolTypes);
    }

    private void OnAttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
    {
        if (!_isFavoritePreferenceSubscribed)
        {
            _preferenceStore.FavoritesChanged += OnDrawingFavoriteToolsChanged;
            _isFavoritePreferenceSubscribed = true;
        }

        // Refreshing on each attach picks up store changes made while the toolbar was detached.
        RefreshFavoriteTools();
    }

    private void OnDetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e)
    {
        if (!_isFavoritePreferenceSubscribed)
        {
            return;
        }

        _preferenceStore.FavoritesChanged -= OnDrawingFavoriteToolsChanged;
        _isFavoritePreferenceSubscribed = false;
    }

    /// <summary>
    /// FavoritesChanged may arrive on another thread, so the refresh is posted to the UI thread
    /// unless already on it.
    /// </summary>
    private void OnDrawingFavoriteToolsChanged(object sender, EventArgs e)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            RefreshFavoriteTools();
            return;
        }

        Dispatcher.UIThread.Post(RefreshFavoriteTools);
    }

    /// <summary>
    /// Called by the picker. A favorited tool is moved to the front and an unfavorited one is
    /// removed; for example, pending [A, B, C] with C favorited becomes [C, A, B], then B
    /// unfavorited becomes [C, A], before normalization.
    /// </summary>
    private void ChangeFavoriteState(DrawingToolType toolType, bool isFavorite)
    {
        if (!DrawingToolGroupCatalog.IsSelectableTool(toolType))
        {
            return;
        }
        // Opens a session if none is open, so edits made before Opened fires still get a baseline.
        EnsureFavoriteEditSession();
        var nextToolTypes = (_pendingFavoriteToolTypes ?? _favoriteToolTypes).ToList();
        nextToolTypes.Remove(toolType);
        if (isFavorite)
        {
            nextToolTypes.Insert(0, toolType);
        }

        StageFavoriteTools(nextToolTypes);
    }

    /// <summary>
    /// Only the picker sees staged changes; the toolbar buttons and the store stay unchanged until
    /// the flyout closes.
    /// </summary>
    private void StageFavoriteTools(IEnumerable<DrawingToolType> favoriteToolTypes)
    {
        EnsureFavoriteEditSession();
        _pendingFavoriteToolTypes = DrawingToolGroupCatalog.NormalizeFavoriteToolTypes(favoriteToolTypes);
        _toolPickerPanel?.UpdateFavoriteTools(_pendingFavoriteToolTypes);
    }

    /// <summary>
    /// Copies into fresh arrays so staged edits never alias the committed list or each other.
    /// </summary>
    private void EnsureFavoriteEditSession()
    {
        if (_favoriteEditBaseline is not null)
        {
            return;
        }

        _favoriteEditBaseline = _favoriteToolTypes.ToArray();
        _pendingFavoriteToolTypes = _favoriteEditBaseline.ToArray();
    }

    /// <summary>
    /// Each opening starts a fresh session from the committed list, discarding anything staged
    /// earlier.
    /// </summary>
    private void OnAllToolsFlyoutOpened(object? sender, EventArgs e)
    {
        _isAllToolsFlyoutOpen = true;
        _favoriteEditBaseline = _favoriteToolTypes.ToArray();
        _pendingFavoriteToolTypes = _favoriteEditBaseline.ToArray();
        _toolPickerPanel?.UpdateFavoriteTools(_pendingFavoriteToolTypes);
    }

    /// <summary>
    /// Clears the session before applying, so ApplyFavoriteTools sees no session and updates the
    /// picker too. Applying before writing means a later refresh that reads back the same list
    /// finds nothing to change.
    /// </summary>
    private void OnAllToolsFlyoutClosed(object? sender, EventArgs e)
    {
        _isAllToolsFlyoutOpen = false;
        var baseline = _favoriteEditBaseline;
        var pending = _pendingFavoriteToolTypes;
        _favoriteEditBaseline = null;
        _pendingFavoriteToolTypes = null;
        // The null checks cover a close without a matching open; an unchanged list just resets the
        // picker to the committed favorites.
        if (baseline == null || pending == null || pending.SequenceEqual(baseline))
        {
            _toolPickerPanel?.UpdateFavoriteTools(_favoriteToolTypes);
            return;
        }

        ApplyFavoriteTools(pending);
        _preferenceStore.TryWrite(pending);
    }

    /// <summary>
    /// Normalizes, then compares with the committed list, so an equal sequence causes no rebuild.
    /// During an edit session the picker is left showing staged edits. The trigger is restyled last
    /// because the active tool may have gained or lost a visible button.
    /// </summary>
    private void ApplyFavoriteTools(IReadOnlyList<DrawingToolType> favoriteToolTypes)
    {
        var normalizedFavorites = DrawingToolGroupCatalog.NormalizeFavoriteToolTypes(favoriteToolTypes);
        if (_favoriteToolTypes.SequenceEqual(normalizedFavorites))
        {
            return;
        }

        _favoriteToolTypes = normalizedFavorites;
        RebuildFavoriteToolbarButtons();
        if (_favoriteEditBaseline is null)
        {
            _toolPickerPanel?.UpdateFavoriteTools(normalizedFavorites);
        }
        ApplyAllToolsTriggerState(_activeType);
    }

    /// <summary>
    /// Returns early when called before Build has created the host.
    /// </summary>
    private void RebuildFavoriteToolbarButtons()
    {
        if (_favoriteToolHost is null)
        {
            return;
        }

        // Old favorite entries leave _toolButtons first, so a tool dropped from favorites no
        // longer counts as visible for the trigger.
        foreach (var toolType in _favoriteToolbarButtons.Keys)
        {
            _toolButtons.Remove(toolType);
        }

        _favoriteToolbarButtons.Clear();
        _favoriteToolHost.Children.Clear();

        foreach (var toolType in _favoriteToolTypes)
        {
            var button = AddToolButton(ResolveIcon(toolType), toolType, DrawingToolGroupCatalog.ResolveDisplayName(toolType), _favoriteToolHost);
            _favoriteToolbarButtons[toolType] = button;
        }

        // An empty host is hidden, so it takes no layout space and adds no extra gap before the
        // trigger.
        _favoriteToolHost.IsVisible = _favoriteToolbarButtons.Count > 0;
        // New buttons start unchecked, so the active tool's button is re-checked if it is among
        // the favorites.
        if (_activeType.HasValue)
        {
            ApplyVisibleToolButtonState(_activeType.Value, true);
        }
    }

    /// <summary>
    /// Clicking the active tool clears it, unless drawings were hidden; that click only reveals
    /// drawings and keeps the tool. For example, with X active and drawings visible, clicking X
    /// gives null; with drawings hidden, clicking X shows them and X stays active.
    /// </summary>
    private void ActivateToolFromToolbar(DrawingToolType toolType)
    {
        var wasHidden = !_isDrawingsVisible;
        EnsureDrawingsVisibleForNewTool();
        var shouldToggleOff = _activeType == toolType && !wasHidden;
        var nextTool = shouldToggleOff ? (DrawingToolType?)null : toolType;
        ActivateTool(nextTool);
        ToolActivated?.Invoke(nextTool);
    }

    /// <summary>
    /// Starting a tool while drawings are hidden makes them visible, resets the visibility button
    /// to unchecked, and raises VisibilityChanged(true).
    /// </summary>
    private void EnsureDrawingsVisibleForNewTool()
    {
        if (_isDrawingsVisible)
        {
            return;
        }

        _isDrawingsVisible = true;
        if (_visibilityToggleButton is not null)
        {
            ApplyToggleButtonState(
                _visibilityToggleButton,
                false,
                FigmaIconKeys.CommonVisibilityOff24,
                FigmaIconKeys.CommonVisibilityOn24);
            UpdateVisibilityButtonToolTip();
        }
        VisibilityChanged?.Invoke(true);
    }

    /// <summary>
    /// A left press is caught in the tunnel phase, including already-handled events, and the
    /// release then invokes the command. Click also invokes it, for input that has no pointer
    /// press. The commandInvoked guard, reset by a posted callback, stops a release and a Click
    /// from running the command twice in one dispatcher turn.
    /// </summary>
    private FxButton AddCommandButton(string iconKey, string tooltip, string actionTag, Action onClick)
    {
        var btn = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            IconKey = iconKey,
            IconSize = 16,
            IconFillColorKey = "Brush.IconSecondary",
            Width = ToolbarButtonSide,
            Height = ToolbarButtonSide,
            MinWidth = ToolbarButtonSide,
            MinHeight = ToolbarButtonSide,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Cursor = HandCursor
        };
        btn.BindThemeTokens(() =>
        {
            btn.CornerRadius = new CornerRadius(
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
        }, ComponentMetricKeys.RadiusSm);
        var commandInvoked = false;
        var invokeFromPointer = false;
        btn.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(btn).Properties.IsLeftButtonPressed)
            {
                return;
            }

            invokeFromPointer = true;
            e.Handled = true;
            _suppressNextClick = false;
        }, RoutingStrategies.Tunnel, true);
        // Acts only when the press began on this button with the left button.
        btn.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (!invokeFromPointer)
            {
                return;
            }

            invokeFromPointer = false;
            e.Handled = true;
            InvokeCommand();
        }, RoutingStrategies.Tunnel, true);
        // Losing capture cancels the pending release, so a drag away with capture lost does not
        // fire the command.
        btn.PointerCaptureLost += (_, _) =>
        {
            invokeFromPointer = false;
        };
        btn.Click += (_, e) =>
        {
            e.Handled = true;
            InvokeCommand();
        };
        void InvokeCommand()
        {
            if (commandInvoked)
            {
                return;
            }

            commandInvoked = true;
            // The reset is posted, so the guard lasts only until work already queued has run.
            Dispatcher.UIThread.Post(() => commandInvoked = false);
            if (_suppressNextClick)
            {
                _suppressNextClick = false;
                return;
            }

            // The action is posted, so it runs after the current input handling completes.
            Dispatcher.UIThread.Post(onClick);
        }

        ToolTip.SetTip(btn, tooltip);
        GalvaRiaAutomation.SetControl(btn, tooltip, "执行画线工具栏命令", AutomationControlType.Button);
        Children.Add(btn);
        btn.Tag = actionTag;
        return btn;
    }

    /// <summary>
    /// iconKey is shown when checked and inactiveIconKey when unchecked; without inactiveIconKey
    /// the icon is never swapped here.
    /// </summary>
    private FxToggleButton AddToggleButton(
        string iconKey,
        string tooltip,
        bool initialState,
        Action<bool> onToggle,
        string inactiveIconKey = null)
    {
        var btn = CreateToolbarToggleButton(inactiveIconKey ?? iconKey, iconKey, true);
        btn.IsChecked = initialState;
        ApplyToggleButtonState(btn, initialState, iconKey, inactiveIconKey);
        // Reads IsChecked after the toggle button has flipped it, then restyles and reports the
        // new state.
        btn.Click += (_, e) =>
        {
            e.Handled = true;

            if (_suppressNextClick)
            {
                _suppressNextClick = false;
                return;
            }

            var isChecked = btn.IsChecked == true;
            ApplyToggleButtonState(btn, isChecked, iconKey, inactiveIconKey);
            onToggle(isChecked);
        };
        // Keeps icon and chrome in step when IsChecked is set in code, as the Set*Enabled methods
        // do, without calling onToggle or raising any event.
        btn.IsCheckedChanged += (_, _) =>
        {
            if (_suppressNextClick)
            {
                return;
            }

            ApplyToggleButtonState(btn, btn.IsChecked == true, iconKey, inactiveIconKey);
        };
        ToolTip.SetTip(btn, tooltip);
        GalvaRiaAutomation.SetControl(btn, tooltip, "切换画线工具栏状态", AutomationControlType.Button);
        Children.Add(btn);
        return btn;
    }

    // ─── Public API ───

    /// <summary>
    /// 左侧工具活跃状态变化时由 Chart 调用
    /// </summary>
    public void ActivateTool(DrawingToolType? toolType)
    {
        if (_activeType.HasValue)
        {
            ApplyVisibleToolButtonState(_activeType.Value, false);
        }

        _activeType = toolType;
        if (toolType.HasValue)
        {
            ApplyVisibleToolButtonState(toolType.Value, true);
        }

        ApplyAllToolsTriggerState(toolType);
    }

    /// <summary>
    /// 吸附按钮仅 K 线模式可用
    /// </summary>
    public void SetMagnetEnabled(bool enabled)
    {
        if (_magnetToggleButton is null) return;
        if (!enabled)
        {
            _isMagnetActive = false;
            _magnetToggleButton.IsChecked = false;
        }
        _magnetToggleButton.IsEnabled = enabled;
        _magnetToggleButton.Opacity = enabled ? 1.0 : 0.5;
        ToolTip.SetTip(_magnetToggleButton, enabled ? "吸附" : "吸附（仅 K 线支持）");
    }

    /// <summary>
    /// Unlike the other setters, this one sets the checked state rather than IsEnabled, and raises
    /// no event.
    /// </summary>
    public void SetCrossPeriodEnabled(bool enabled)
    {
        _isCrossPeriodActive = enabled;
        if (_crossPeriodToggleButton is not null)
        {
            _crossPeriodToggleButton.IsChecked = enabled;
        }
    }

    public bool CrossPeriodEnabled => _isCrossPeriodActive;

    /// <summary>
    /// 连续画线按钮仅 K 线模式可用
    /// </summary>
    public void SetContinuousEnabled(bool enabled)
    {
        if (_continuousToggleButton is null) return;
        if (!enabled)
        {
            _isContinuousActive = false;
            _continuousToggleButton.IsChecked = false;
        }
        _continuousToggleButton.IsEnabled = enabled;
        _continuousToggleButton.Opacity = enabled ? 1.0 : 0.5;
    }

    // ─── All-tools dropdown ───

    private void AddAllToolsDropdown()
    {
        var trigger = CreateToolbarIcon(FigmaIconKeys.CommonEllipsis24);
        ApplyPassiveIconState(trigger);
        _allToolsTriggerIcon = trigger;

        var triggerBorder = new FxBorder
        {
            Width = ToolbarButtonSide,
            Height = ToolbarButtonSide,
            Child = trigger,
            Cursor = HandCursor
        };
        triggerBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        triggerBorder.SetBackgroundKey("Brush.Transparent");

        // Trigger button (FxButton) wraps the carrier Border; FxButton owns pointer/focus state.
        var triggerBtn = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            Content = triggerBorder,
            Padding = new Thickness(0),
            Width = ToolbarButtonSide,
            Height = ToolbarButtonSide,
            MinWidth = ToolbarButtonSide,
            MinHeight = ToolbarButtonSide
        };
        _allToolsTriggerBorder = triggerBorder;
        ToolTip.SetTip(triggerBtn, "全部画线工具");
        GalvaRiaAutomation.SetControl(triggerBtn, "全部画线工具", "打开全部画线工具面板", AutomationControlType.Button);

        // Hover treatment: SurfaceHover swell unless active tool sits outside visible buttons.
        triggerBtn.PointerEntered += (_, _) =>
        {
            // While the active tool has no visible button, the trigger keeps the active background
            // instead of showing hover.
            var suppress = _activeType.HasValue && !_toolButtons.ContainsKey(_activeType.Value);
            triggerBorder.SetBackgroundKey(suppress ? "Brush.SurfaceActive" : "Brush.SurfaceHover");
        };
        triggerBtn.PointerExited += (_, _) =>
        {
            // Leaving restores the look chosen by the active tool.
            ApplyAllToolsTriggerState(_activeType);
        };

        // Picking a tool hides the flyout and then uses the same toggle-off rule as a toolbar
        // click; favorite changes go to ChangeFavoriteState and StageFavoriteTools.
        _toolPickerPanel = new DrawingToolPickerPanel(
            _favoriteToolTypes,
            tool =>
            {
                _allToolsFlyout?.Hide();
                ActivateToolFromToolbar(tool);
            },
            ChangeFavoriteState,
            StageFavoriteTools);
        var allToolsFlyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = _toolPickerPanel
        };
        allToolsFlyout.Opened += OnAllToolsFlyoutOpened;
        allToolsFlyout.Closed += OnAllToolsFlyoutClosed;
        _allToolsFlyout = allToolsFlyout;

        // Handled in the tunnel phase on press, so the flyout toggles on press.
        triggerBtn.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(triggerBtn).Properties.IsLeftButtonPressed)
            {
                return;
            }

            e.Handled = true;
            ToggleAllToolsFlyout(triggerBtn);
        }, RoutingStrategies.Tunnel, true);

        Children.Add(triggerBtn);
    }

    /// <summary>
    /// An open flyout is hidden. Otherwise showing is posted to a later dispatcher turn and skipped
    /// if the anchor no longer has a top level.
    /// </summary>
    private void ToggleAllToolsFlyout(Control anchor)
    {
        if (_allToolsFlyout is null)
        {
            return;
        }

        if (_isAllToolsFlyoutOpen)
        {
            _allToolsFlyout.Hide();
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (TopLevel.GetTopLevel(anchor) is not null)
            {
                _allToolsFlyout.ShowAt(anchor);
            }
        });
    }

    // ─── Helpers ───

    private void ApplyVisibleToolButtonState(DrawingToolType toolType, bool isChecked)
    {
        // Tools without a visible button are ignored; the trigger shows them instead.
        if (!_toolButtons.TryGetValue(toolType, out var button))
        {
            return;
        }

        button.IsChecked = isChecked;
        button.Background = Themes.Brushes[isChecked ? "Brush.SurfaceActive" : "Brush.Transparent"];
        button.BorderBrush = Themes.Brushes["Brush.Transparent"];
    }

    /// <summary>
    /// Sets checked state, icon and chrome together so a programmatic change looks the same as a
    /// click.
    /// </summary>
    private static void ApplyToggleButtonState(FxToggleButton button, bool isChecked, string activeIconKey, string inactiveIconKey)
    {
        button.IsChecked = isChecked;

        if (inactiveIconKey is not null)
        {
            button.IconKey = isChecked ? activeIconKey : inactiveIconKey;
        }

        ApplyToggleChromeState(button, isChecked);
    }

    private static void ApplyToggleChromeState(FxToggleButton button, bool isChecked)
    {
        button.Background = Themes.Brushes[isChecked ? "Brush.SurfaceActive" : "Brush.Transparent"];
        button.BorderBrush = Themes.Brushes["Brush.Transparent"];
    }

    /// <summary>
    /// The tooltip names the action the next click performs: hide while visible, show while hidden.
    /// </summary>
    private void UpdateVisibilityButtonToolTip()
    {
        if (_visibilityToggleButton is null)
        {
            return;
        }

        var actionName = _isDrawingsVisible ? "隐藏画线" : "显示画线";
        ToolTip.SetTip(_visibilityToggleButton, actionName);
        GalvaRiaAutomation.SetControl(_visibilityToggleButton, actionName, "切换画线显示状态", AutomationControlType.Button);
    }

    /// <summary>
    /// When the active tool has no visible button, the trigger takes that tool's icon in the
    /// primary color over the active background. For example, with favorites [A, B] and C chosen
    /// from the flyout, the trigger shows C; activating A brings back the ellipsis.
    /// </summary>
    private void ApplyAllToolsTriggerState(DrawingToolType? toolType)
    {
        var activeToolOutsideVisibleButtons = toolType.HasValue && !_toolButtons.ContainsKey(toolType.Value);
        _allToolsTriggerBorder?.SetBackgroundKey(activeToolOutsideVisibleButtons ? "Brush.SurfaceActive" : "Brush.Transparent");
        _allToolsTriggerBorder?.SetBorderBrushKey("Brush.Transparent");
        if (_allToolsTriggerIcon is not null)
        {
            _allToolsTriggerIcon.IconKey = activeToolOutsideVisibleButtons && toolType.HasValue
                ? ResolveIcon(toolType.Value)
                : FigmaIconKeys.CommonEllipsis24;
            _allToolsTriggerIcon.FillColorKey = activeToolOutsideVisibleButtons ? "Brush.IconPrimary" : "Brush.IconSecondary";
        }
    }

    /// <summary>
    /// Not hit-test visible, so pointer input goes to the enclosing button.
    /// </summary>
    private static GalvaRiaIcon CreateToolbarIcon(string iconKey) => new(iconKey)
    {
        SizePattern = IconSizePattern.Large,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Width = 16,
        Height = 16,
        IsHitTestVisible = false,
        NormalizeSourceOpacity = true
    };

    /// <summary>
    /// Every caller in this class passes true for useActiveBackground. The radius and brush
    /// assignments are given to BindThemeTokens together with the token keys they read.
    /// </summary>
    private static FxToggleButton CreateToolbarToggleButton(string iconKey, string activeIconKey, bool useActiveBackground)
    {
        var button = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Icon,
            IconKey = iconKey,
            ActiveIconKey = activeIconKey,
            IconFillColorKey = "Brush.IconSecondary",
            ActiveIconFillColorKey = "Brush.IconPrimary",
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            Cursor = HandCursor
        };
        // Only applies when the button's content is already an icon control.
        if (button.Content is GalvaRiaIcon icon)
        {
            icon.NormalizeSourceOpacity = true;
        }
        button.BindThemeTokens(() =>
        {
            button.CornerRadius = new CornerRadius(
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
            button.NormalBackground = Themes.Brushes["Brush.Transparent"];
            button.HoverBackground = Themes.Brushes["Brush.SurfaceHover"];
            button.ActiveBackground = Themes.Brushes[useActiveBackground ? "Brush.SurfaceActive" : "Brush.Transparent"];
            button.ActiveHoverBackground = Themes.Brushes[useActiveBackground ? "Brush.SurfaceActive" : "Brush.SurfaceHover"];
            button.NormalBorderBrush = Themes.Brushes["Brush.Transparent"];
            button.ActiveBorderBrush = Themes.Brushes["Brush.Transparent"];
        }, "Brush.SurfaceActive", "Brush.SurfaceHover", ComponentMetricKeys.RadiusSm);
        return button;
    }

    private static void ApplyPassiveIconState(GalvaRiaIcon icon)
    {
        icon.FillColorKey = "Brush.IconSecondary";
        icon.HoverFillResourceKey = "Brush.IconActive";
    }

    /// <summary>
    /// Same lookup as ResolveIcon, exposed to other internal code.
    /// </summary>
    internal static string GetIconKeyForTool(DrawingToolType toolType) => DrawingToolIconResolver.Resolve(toolType);

    internal static IReadOnlyList<(string GroupName, IReadOnlyList<(DrawingToolType Tool, string Label)> Items)> AllToolGroups =>
        DrawingToolGroupCatalog.AllToolGroups;

    /// <summary>
    /// The position is clamped right after being set, so the toolbar starts inside its parent
    /// canvas.
    /// </summary>
    public void PlaceInCanvas(double left, double top)
    {
        Canvas.SetLeft(this, left);
        Canvas.SetTop(this, top);
        ClampToCanvas();
    }

    private static Border CreateSeparator()
    {
        var separator = new Border
        {
            Width = 1,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        separator.SetBackgroundKey("Brush.Divider08");
        return separator;
    }

    /// <summary>
    /// Outside a Canvas parent the position is stored unclamped. Inside one, left is kept in [0,
    /// parent width minus toolbar width]; for example, width 800 with a 300-wide toolbar turns 650
    /// into 500 and -20 into 0. Math.Max keeps the upper bound at 0 when the toolbar is larger than
    /// the canvas.
    /// </summary>
    private void SetCanvasPosition(double left, double top)
    {
        if (Parent is not Canvas parent)
        {
            Canvas.SetLeft(this, left);
            Canvas.SetTop(this, top);
            return;
        }

        var size = GetMeasuredSize();
        var maxLeft = Math.Max(0, parent.Bounds.Width - size.Width);
        var maxTop = Math.Max(0, parent.Bounds.Height - size.Height);
        Canvas.SetLeft(this, Math.Clamp(left, 0, maxLeft));
        Canvas.SetTop(this, Math.Clamp(top, 0, maxTop));
    }

    private void ClampToCanvas()
    {
        SetCanvasPosition(GetCanvasLeft(), GetCanvasTop());
    }

    private double GetCanvasLeft()
    {
        // An unset Canvas.Left reads as NaN and is treated as 0.
        return Canvas.GetLeft(this) is var left && !double.IsNaN(left) ? left : 0;
    }

    private double GetCanvasTop()
    {
        return Canvas.GetTop(this) is var top && !double.IsNaN(top) ? top : 0;
    }

    /// <summary>
    /// Measures with infinite space to get the natural size, falling back to the current bounds
    /// when the desired size has a zero side.
    /// </summary>
    private Size GetMeasuredSize()
    {
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (DesiredSize.Width > 0 && DesiredSize.Height > 0)
        {
            return DesiredSize;
        }

        return Bounds.Size;
    }
}

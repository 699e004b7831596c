/*
 * Shows an option T-quote board under a navigation bar and a second toolbar that can be collapsed,
 * and turns every toolbar choice into a call on the board. The navigation bar handles kind, month,
 * call/put and moneyness. The second toolbar holds the ATM-window combo, five top-N toggles and a
 * header preset popup. Option kinds are ordered by a market order, and that order and the last
 * chosen kind are both saved as JSON files. Every kind switch goes through LoadKindAsync, and its
 * reason string decides what else the load does. Detaching from the logical tree saves the kind
 * and month and unloads the board, and the next visual attach reloads them. Selection by an
 * outside security uses a version counter so that only the newest request switches kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using GalvaRia.Util;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Business;
using GalvaRia.Business.Paths;
using GalvaRia.Business.Options;
using GalvaRia.CompositeControl.Option;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// Raises SecuritySelectionChanged by re-raising the board's own event with this view as the
/// sender. Apart from that, most public members pass straight through to _board.
/// </summary>
public sealed class OptionTQuoteView : UserControl, ISecuritySelectionObservable {
    /// <summary>
    /// Mirrors OptionNavigationOptionType. OnSharedNavigationSelectionChanged maps navigation
    /// values into this enum, and UpdateCpButtonStyles maps them back so the bar shows the same
    /// state.
    /// </summary>
    private enum CallPutFilter {
        All,
        CallOnly,
        PutOnly
    }

    /// <summary>
    /// Mirrors OptionNavigationMoneyness. It is turned into OptionMoneynessFilter for the board and
    /// back into the navigation value for the bar.
    /// </summary>
    private enum ItmOtmFilter {
        All,
        Itm,
        Otm
    }

    /// <summary>
    /// These three members hold no state of their own and only read or write the board.
    /// </summary>
    public GridRowActivateBehavior RowDoubleClickBehavior {
        get => _board.RowDoubleClickBehavior;
        set => _board.RowDoubleClickBehavior = value;
    }

    public bool AutoSelectOnLoad {
        get => _board.AutoSelectOnLoad;
        set => _board.AutoSelectOnLoad = value;
    }

    public Security SelectedSecurity => _board.SelectedSecurity;

    /// <summary>
    /// Meant to be paired with EndInteractiveResize. Both only forward to the board.
    /// </summary>
    public void BeginInteractiveResize() {
        _board.BeginInteractiveResize();
    }

    public void EndInteractiveResize() {
        _board.EndInteractiveResize();
    }

    private static readonly string ToolbarHorizontalInsetMetric = ComponentMetricKeys.GapLg;
    /// <summary>
    /// ToString returns Label so the combo box shows the label text. Count is the value passed to
    /// OptionTBoard.SetAtmWindow.
    /// </summary>
    private sealed record AtmWindowItem(string Label, int Count) {
        public override string ToString() => Label;
    }
    /// <summary>
    /// The order here is the order shown in the combo. The last entry sends int.MaxValue as the
    /// window size. SyncCountSelectionFromBoard falls back to the first entry (6) when the board's
    /// window matches no Count.
    /// </summary>
    private static readonly AtmWindowItem[] AtmWindowChoices = [
        new("6", 6),
        new("8", 8),
        new("10", 10),
        new("20", 20),
        new("全部合约", int.MaxValue)
    ];
    private const double ToolbarHeight = 36;
    private const double ToolbarToggleButtonWidth = 20;
    private const string ToolbarModuleSecondaryComponentKey = "avalonia.navigation.moduleSecondaryTabBar";
    private const string CountComboComponentKey = "avalonia.datetime.comboBox.filled.medium";
    /// <summary>
    /// These three reasons are compared ordinally in LoadKindAsync. Any other reason, such as
    /// "set-option-kinds" or "market-initial", gets the default behaviour: it clears the saved
    /// detached state and the external focus, and it does not save the kind.
    /// </summary>
    private const string ExternalSecurityLoadReason = "external-security";
    private const string AttachReloadReason = "attach";
    private const string KindNavigationLoadReason = "kind-navigation";
    private OptionNavigationBar _navigationBar;
    private Border _toolbar2Container;
    private FxButton _toolbarToggleButton;
    /// <summary>
    /// Set in CaptureDetachedNavigationState on logical detach. OnAttachedToVisualTree prefers it
    /// over _currentKind. Every load that is not an attach reload clears it.
    /// </summary>
    private OptionKind _detachedKindToRestore;
    /// <summary>
    /// The second toolbar starts expanded, so the toggle button first shows the up arrow.
    /// </summary>
    private bool _isToolbar2Expanded = true;
    private FxToggleButton _btnTopVol, _btnTopPos, _btnTopRise, _btnTopFall, _btnTopIv;
    private FxButton _btnHeaderPreset;
    private FxPopup _headerPresetPopup;
    private const double HeaderPresetPopupWidth = 181;
    private const double HeaderPresetRowHeight = 28;
    private const double HeaderPresetTextHeight = 16;
    private const double HeaderPresetLineHeight = 16;
    private const double HeaderPresetCheckColumnWidth = 16;
    private const double HeaderPresetButtonIconSize = 12;
    private const string HeaderPresetDefault = "默认表头";
    private const string HeaderPresetMarket = "行情";
    private const string HeaderPresetTrade = "交易";
    private const string HeaderPresetCustom = "自定义";
    private const string HeaderPresetDerived = "衍生指标";
    private bool _isHeaderPresetProviderSubscribed;
    /// <summary>
    /// True only while a settings window opened from this view is open. Only then are edits to a
    /// preset provider copied into the OptionT field configuration.
    /// </summary>
    private bool _isHeaderSettingsOpenFromThisView;
    private string _mainMonthKey = string.Empty;
    private string _selectedMonthKey = string.Empty;
    private string _detachedMonthToRestore = string.Empty;
    /// <summary>
    /// Links a preset's display name to the provider that holds its field keys. TabIndex is the tab
    /// that the settings window opens on for this preset.
    /// </summary>
    private sealed class OptionHeaderPreset {
        public OptionHeaderPreset(string name, Widgets.FieldSettings.IFieldConfigProvider provider, int tabIndex) {
            Name = name;
            Provider = provider;
            TabIndex = tabIndex;
        }

        public string Name { get; }
        public Widgets.FieldSettings.IFieldConfigProvider Provider { get; }
        public int TabIndex { get; }
    }

    /// <summary>
    /// The order matters. ResolveActiveHeaderPreset returns the first preset whose keys match, so
    /// an earlier entry wins a tie. ResolveActiveHeaderPresetTabIndex falls back to the last
    /// entry's TabIndex.
    /// </summary>
    private static readonly IReadOnlyList<OptionHeaderPreset> HeaderPresets = [
        new(HeaderPresetDefault, Widgets.FieldSettings.FieldConfigProviders.OptionTDefault, 1),
        new(HeaderPresetMarket, Widgets.FieldSettings.FieldConfigProviders.OptionTMarket, 2),
        new(HeaderPresetTrade, Widgets.FieldSettings.FieldConfigProviders.OptionTTrade, 3),
        new(HeaderPresetDerived, Widgets.FieldSettings.FieldConfigProviders.OptionTDerived, 4),
        new(HeaderPresetCustom, Widgets.FieldSettings.FieldConfigProviders.OptionTCustom, 5),
    ];

    /// <summary>
    /// The handlers are cached per provider so that unsubscribing removes the very delegate that
    /// was added. A new lambda would not compare equal, and the old one would stay attached.
    /// </summary>
    private readonly Dictionary<Widgets.FieldSettings.IFieldConfigProvider, Action<IReadOnlyList<string>>> _headerPresetProviderHandlers
        = new();
    private string _activeHeaderPreset = HeaderPresetDefault;

    private CallPutFilter _cpFilter = CallPutFilter.All;
    private ItmOtmFilter _itmFilter = ItmOtmFilter.All;

    private readonly OptionTBoard _board = new();
    private readonly Grid _rootGrid = new();
    private List<OptionKind> _optionKinds = [];
    private FxComboBox _countCombo;
    private bool _countComboSuppressOpen;
    private OptionKind _currentKind;
    /// <summary>
    /// Both values are read from disk when the view is built. The market order is already
    /// normalized by OptionMarketSortStore.Load.
    /// </summary>
    private List<string> _marketOrder = OptionMarketSortStore.Load();
    private string _selectedKindKeyToRestore = OptionSelectedKindStore.Load();
    /// <summary>
    /// Incremented for each SelectOptionKindBySecurityAsync call. A request whose number is no
    /// longer the latest after its await does not switch kinds.
    /// </summary>
    private int _selectOptionKindVersion;
    /// <summary>
    /// Backing delegate for the explicit SecuritySelectionChanged event.
    /// </summary>
    private EventHandler<SecuritySelectionChangedEventArgs> _securitySelectionChanged;

    public event EventHandler<SecuritySelectionChangedEventArgs> SecuritySelectionChanged {
        add => _securitySelectionChanged += value;
        remove => _securitySelectionChanged -= value;
    }

    private static IBrush HoverBg => Themes.Brushes["Brush.SurfaceHover"];

    /// <summary>
    /// BuildToolbar1 runs before _toolbar2Container is assigned. Its UpdateToolbar2Visibility call
    /// therefore only sets the arrow icon, and the container keeps its default visibility. The
    /// toolbar host is docked at the top, and the board, added last, fills the rest of the
    /// DockPanel.
    /// </summary>
    public OptionTQuoteView() {
        var leftToolbar = BuildToolbar1();
        _toolbar2Container = BuildToolbar2();

        var toolbarHost = new StackPanel { Orientation = Orientation.Vertical };
        toolbarHost.Children.Add(leftToolbar);
        toolbarHost.Children.Add(_toolbar2Container);

        var contentHost = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(toolbarHost, Dock.Top);
        contentHost.Children.Add(toolbarHost);
        contentHost.Children.Add(_board);

        _rootGrid.Children.Add(contentHost);
        Content = _rootGrid;

        // The board's selection events are re-raised from this view. MonthListChanged feeds the
        // month items in the navigation bar.
        _board.SecuritySelectionChanged += OnBoardSecuritySelectionChanged;
        _board.InitialSecuritySelectionReady += OnBoardInitialSecuritySelectionReady;
        _board.MonthListChanged += OnBoardMonthListChanged;

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// Replaces the board as sender so subscribers see this view.
    /// </summary>
    private void OnBoardSecuritySelectionChanged(object sender, SecuritySelectionChangedEventArgs e) =>
        _securitySelectionChanged?.Invoke(this, e);

    internal event Action<Security> InitialSecuritySelectionReady;

    private void OnBoardInitialSecuritySelectionReady(Security security) =>
        InitialSecuritySelectionReady?.Invoke(security);

    /// <summary>
    /// Visual detach only drops the preset-provider subscriptions. The navigation state is captured
    /// in OnDetachedFromLogicalTree instead.
    /// </summary>
    private void OnDetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e) {
        UnsubscribeHeaderPresetProviderChanges();
    }

    /// <summary>
    /// Subscriptions are renewed on every attach. A reload happens only if the board has no data.
    /// The kind comes first from the one saved at detach, then from the current kind, then from the
    /// first kind in the list. The attach reason keeps the saved month so it can be restored.
    /// </summary>
    private void OnAttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e) {
        SubscribeHeaderPresetProviderChanges();

        if (_board.HasData) {
            return;
        }

        var reloadKind = _detachedKindToRestore ?? _currentKind ?? _optionKinds.FirstOrDefault();
        if (reloadKind == null) {
            return;
        }

        _ = LoadKindAsync(reloadKind, AttachReloadReason);
    }

    /// <summary>
    /// The kinds are first normalized and ordered by the saved market order. An existing current
    /// kind is matched by key against the new list and replaced by the new instance, or kept as it
    /// is if no match exists. Without a current kind, the saved key is tried only when
    /// autoLoadDefault is true.
    /// </summary>
    public void SetOptionKinds(List<OptionKind> kinds, bool autoLoadDefault = true) {
        _optionKinds = NormalizeOptionKinds(kinds);
        if (_currentKind != null) {
            _currentKind = FindOptionKindByKey(BuildOptionKindKey(_currentKind), _optionKinds) ?? _currentKind;
        } else if (autoLoadDefault && !string.IsNullOrWhiteSpace(_selectedKindKeyToRestore)) {
            _currentKind = FindOptionKindByKey(_selectedKindKeyToRestore, _optionKinds);
        }

        SyncSharedNavigationKinds();
        UpdateKindSelection();

        // The current kind is loaded only if the board is empty. If no kind was restored and
        // autoLoadDefault is true, the first kind is loaded. For example, a board that already has
        // data and a kept current kind gives null, so nothing reloads.
        var targetKind = _currentKind != null && !_board.HasData
            ? _currentKind
            : autoLoadDefault && _currentKind == null && _optionKinds.Count > 0
                ? _optionKinds[0]
                : null;
        if (targetKind != null) {
            _ = LoadKindAsync(targetKind, "set-option-kinds");
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper. The core method logs its own errors.
    /// </summary>
    public void SelectOptionKindBySecurity(Security security) {
        _ = SelectOptionKindBySecurityAsync(security);
    }

    /// <summary>
    /// The board decides first. Otherwise the market initial is handled when it matches the market
    /// parsed from the current kind's market_code, which may be empty. With no current kind the
    /// result is false.
    /// </summary>
    internal bool ShouldHandleMarketInitial(string market) {
        if (_board.ShouldHandleMarketInitial(market)) return true;
        if (_currentKind != null) {
            return OptionTBoard.IsMarketMatchedMarketInitial(Market.Parse(_currentKind.market_code ?? string.Empty), market);
        }
        return false;
    }

    /// <summary>
    /// With data on the board, the market is re-initialised in place. Otherwise the current kind,
    /// or the first kind, is loaded from scratch.
    /// </summary>
    internal void MarketInitial(string market) {
        if (_board.HasData) {
            _board.MarketInitial(market);
            return;
        }

        var kind = _currentKind ?? _optionKinds.FirstOrDefault();
        if (kind != null) {
            _ = LoadKindAsync(kind, "market-initial");
        }
    }

    /// <summary>
    /// The version is taken before the thread check, so requests posted from other threads keep the
    /// order in which they were made. The result is false when there are no kinds or no match. It
    /// is true when the security is null or bad, the request is stale, the kind is already shown, a
    /// load was done, or an error was logged.
    /// </summary>
    public Task<bool> SelectOptionKindBySecurityAsync(Security security) {
        var requestVersion = Interlocked.Increment(ref _selectOptionKindVersion);
        if (Dispatcher.UIThread.CheckAccess()) {
            return SelectOptionKindBySecurityCoreAsync(security, requestVersion);
        }

        // RunContinuationsAsynchronously keeps a caller's await from resuming inline on the UI
        // thread inside TrySetResult.
        var completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () => {
            try {
                var result = await SelectOptionKindBySecurityCoreAsync(security, requestVersion);
                completionSource.TrySetResult(result);
            } catch (Exception ex) {
                completionSource.TrySetException(ex);
            }
        });
        return completionSource.Task;
    }

    /// <summary>
    /// 外部联动聚焦：不改变当前期权品种，仅在当前 board 内聚焦目标 security。
    /// </summary>
    public Task SetExternalFocusSecurityAsync(Security security) {
        // Same dispatch pattern as SelectOptionKindBySecurityAsync, but there is no version check
        // and the current kind never changes.
        if (Dispatcher.UIThread.CheckAccess()) {
            _board.SetExternalFocusSecurity(security);
            return Task.CompletedTask;
        }

        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() => {
            try {
                _board.SetExternalFocusSecurity(security);
                completionSource.TrySetResult();
            } catch (Exception ex) {
                completionSource.TrySetException(ex);
            }
        });
        return completionSource.Task;
    }

    /// <summary>
    /// Errors are logged and not thrown, because most callers discard the returned task.
    /// </summary>
    private async Task LoadKindAsync(OptionKind kind, string reason) {
        try {
            // Any load except an attach reload clears the saved detached kind and month, so a
            // later attach cannot bring back an older choice.
            var isAttachReload = string.Equals(reason, AttachReloadReason, StringComparison.Ordinal);
            if (!isAttachReload) {
                ClearDetachedNavigationState();
            }

            // An external focus survives only a load that was started by an outside security.
            // Every other load resets it to Security.BadSecurity.
            if (!string.Equals(reason, ExternalSecurityLoadReason, StringComparison.Ordinal)) {
                _board.SetExternalFocusSecurity(Security.BadSecurity);
            }
            _currentKind = kind;
            // Only a user choice in the navigation bar is saved as the kind to restore at the next
            // start.
            if (string.Equals(reason, KindNavigationLoadReason, StringComparison.Ordinal)) {
                _selectedKindKeyToRestore = BuildOptionKindKey(kind);
                OptionSelectedKindStore.Save(_selectedKindKeyToRestore);
            }
            UpdateKindSelection();
            // The month must be handed to the board before LoadByOptionKindAsync so that this load
            // selects it.
            if (isAttachReload) {
                RestoreDetachedMonthSelectionOnNextBoardLoad();
            }
            // The flag passed to the board is true only for kind-navigation loads.
            await _board.LoadByOptionKindAsync(kind, string.Equals(reason, KindNavigationLoadReason, StringComparison.Ordinal));
            // The detached state is cleared only after the attach reload finishes, so it has been
            // used before it is dropped.
            if (isAttachReload) {
                ClearDetachedNavigationState();
            }
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[OptionTQuoteView] LoadKindAsync failed reason={reason}: {ex}");
        }
    }

    private async Task<bool> SelectOptionKindBySecurityCoreAsync(Security security, int requestVersion) {
        try {
            // A null or bad security counts as handled, not as a failed match.
            if (Security.IsNullOrBad(security)) {
                return true;
            }
            if (_optionKinds.Count == 0) {
                return false;
            }

            var kind = await ResolveOptionKindBySecurityAsync(security);
            // Another request arrived during the await, so this one gives up without loading and
            // reports true.
            if (requestVersion != Volatile.Read(ref _selectOptionKindVersion)) {
                return true;
            }
            if (kind == null) {
                return false;
            }

            // IsSameOptionKind compares only market_code and display_name, ignoring case, so no
            // reload happens for the kind already shown.
            if (IsSameOptionKind(kind, _currentKind)) {
                return true;
            }

            await LoadKindAsync(kind, ExternalSecurityLoadReason);
            return true;
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[OptionTQuoteView] SelectOptionKindBySecurityAsync failed: {ex}");
            return true;
        }
    }

    /// <summary>
    /// Clears the kind and the navigation highlight before unloading. Unlike logical detach, it
    /// saves nothing for a later restore.
    /// </summary>
    internal void UnloadSecurities() {
        _currentKind = null;
        UpdateKindSelection();
        _board.UnloadSecurities();
    }

    /// <summary>
    /// The first toolbar is the shared navigation bar. The collapse toggle sits in the bar's
    /// trailing slot.
    /// </summary>
    private Control BuildToolbar1() {
        _toolbarToggleButton = new FxButton {
            Variant = GalvaRiaButtonVariant.TextSecondary,
            IconKey = FigmaIconKeys.CommonArrowUp12,
            IconSize = 16,
            Width = ToolbarToggleButtonWidth,
            Height = 18,
            MinWidth = ToolbarToggleButtonWidth,
            MinHeight = 18,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false
        };
        _toolbarToggleButton.Click += OnToolbarToggleClicked;

        _navigationBar = new OptionNavigationBar(false) {
            TrailingContent = _toolbarToggleButton
        };
        _navigationBar.SelectionChanged += OnSharedNavigationSelectionChanged;
        _navigationBar.SortRequested += OnSharedNavigationSortRequested;

        UpdateToolbar2Visibility();
        return _navigationBar;
    }

    /// <summary>
    /// The active preset is resolved before the button is built so that its first label is right.
    /// </summary>
    private Border BuildToolbar2() {
        _activeHeaderPreset = ResolveActiveHeaderPreset();

        _btnHeaderPreset = new FxButton {
            Content = FormatHeaderPresetButtonLabel(),
            Size = GalvaRiaControlSize.Small,
            Variant = GalvaRiaButtonVariant.Secondary,
            TrailingIconKey = FigmaIconKeys.CommonArrowDown12,
            IconSize = HeaderPresetButtonIconSize,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        _btnHeaderPreset.SetFontSizeKey(FontKeys.Smallest);
        _btnHeaderPreset.Click += (_, _) => OpenHeaderPresetMenu();

        // The board may raise these events from another thread. Posting them keeps the control
        // updates on the UI thread.
        _board.TopFilterChanged += _ =>
            Dispatcher.UIThread.Post(RefreshTopFilterButtonStates);
        _board.AtmWindowChanged += _ =>
            Dispatcher.UIThread.Post(SyncCountSelectionFromBoard);

        _countCombo = new FxComboBox {
            Variant = FxComboBoxVariant.FilledMedium,
            ItemsSource = AtmWindowChoices,
            HorizontalAlignment = HorizontalAlignment.Left,
            ItemVariant = FxItemVariant.Default,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _countCombo.SetDropDownBackgroundKey("Brush.Menu.Background");
        ApplyModuleSecondaryComboChrome(_countCombo);

        // The selection is set before SelectionChanged is subscribed, so the first sync does not
        // call SetAtmWindow on the board.
        SyncCountSelectionFromBoard();
        _countCombo.SelectionChanged += OnCountSelectionChanged;
        // The handlers are on the tunnel route, so they run before the combo's own pointer
        // handling and can stop the drop-down from opening.
        _countCombo.AddHandler(PointerPressedEvent, OnCountComboPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        _countCombo.AddHandler(PointerReleasedEvent, OnCountComboPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: false);

        var rightPanel = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rightPanel.Children.Add(_countCombo);
        rightPanel.Children.Add(BuildTopFilterGroup());

        // Column 0 holds the combo and the toggles, the star column pushes the preset button to
        // the right, and column 2 holds the button.
        var headerBar = new Grid {
            Height = ToolbarHeight,
        };
        headerBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        headerBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        headerBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(rightPanel, 0);
        headerBar.Children.Add(rightPanel);
        headerBar.SetMarginMetrics(ToolbarHorizontalInsetMetric, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        if (_btnHeaderPreset != null) {
            _btnHeaderPreset.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(_btnHeaderPreset, 2);
            headerBar.Children.Add(_btnHeaderPreset);
        }

        var toolbar = new Border {
            Child = headerBar,
            Height = ToolbarHeight,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        toolbar.BindBackgroundBrush("Brush.SurfaceSecondary");
        toolbar.BindBorderBrush("Brush.Border04");
        return toolbar;
    }

    /// <summary>
    /// A click on an open popup closes it. Otherwise a new popup is built each time, so the check
    /// marks show the current preset.
    /// </summary>
    private void OpenHeaderPresetMenu() {
        if (_btnHeaderPreset == null) {
            return;
        }

        if (_headerPresetPopup is { IsOpen: true }) {
            _headerPresetPopup.IsOpen = false;
            return;
        }

        // A stored name that is not a known preset is replaced by the name found from the live
        // OptionT keys.
        _activeHeaderPreset = ResolveKnownHeaderPresetName(_activeHeaderPreset) ?? ResolveActiveHeaderPreset();
        _headerPresetPopup = CreateHeaderPresetPopup(_btnHeaderPreset);
        _btnHeaderPreset.Content = FormatHeaderPresetButtonLabel();
        _headerPresetPopup.Open();
    }

    /// <summary>
    /// Rows are created in HeaderPresets order, followed by a divider and the header-settings row.
    /// </summary>
    private FxPopup CreateHeaderPresetPopup(Control anchor) {
        var stack = new FxStackPanel {
            Width = HeaderPresetPopupWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        foreach (var preset in HeaderPresets) {
            stack.Children.Add(BuildHeaderPresetRow(preset));
        }

        stack.Children.Add(BuildSeparator());
        stack.Children.Add(BuildSettingsRow());

        var border = new FxBorder {
            Width = HeaderPresetPopupWidth,
            Child = stack,
            ClipToBounds = true,
        };
        border.SetBackgroundKey("Brush.Menu.Background");
        border.SetBorderBrushKey("Brush.Border12");
        border.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        border.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm);
        border.SetShadowMetrics("ShadowMdColor", ComponentMetricKeys.ShadowSmOffsetY, ComponentMetricKeys.ShadowSmBlur, 0, 0);

        var popup = new FxPopup {
            Child = border,
            PlacementTarget = anchor,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            IsLightDismissEnabled = true,
            WindowManagerAddShadowHint = false,
            HorizontalOffset = 0,
        };

        // The popup's host top level is made transparent so that the rounded border and shadow of
        // the content show without a square backdrop.
        popup.Opened += (_, _) => {
            if (popup.Child is not null and var child && TopLevel.GetTopLevel(child) is { } window) {
                window.Background = Brushes.Transparent;
                window.TransparencyLevelHint = [WindowTransparencyLevel.Transparent, WindowTransparencyLevel.None];
            }
        };

        // Closing by light dismiss also goes through here, so the label is refreshed however the
        // popup closes.
        popup.Closed += (_, _) => {
            if (_btnHeaderPreset != null) {
                _btnHeaderPreset.Content = FormatHeaderPresetButtonLabel();
            }
        };

        return popup;
    }
    /// <summary>
    /// Every row has the check icon. Inactive rows only set its opacity to 0, so all labels line up
    /// in the same column.
    /// </summary>
    private FxBorder BuildHeaderPresetRow(OptionHeaderPreset preset) {
        var isActive = string.Equals(preset.Name, _activeHeaderPreset, StringComparison.Ordinal);
        var check = new GalvaRiaIcon(FigmaIconKeys.CommonChecked24) {
            SizePattern = IconSizePattern.Large,
            FillColorKey = "Brush.IconPrimary",
            Width = HeaderPresetCheckColumnWidth,
            Height = HeaderPresetCheckColumnWidth,
            Opacity = isActive ? 1 : 0,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var text = new FxTextBlock {
            Text = preset.Name,
            Height = HeaderPresetTextHeight,
            LineHeight = HeaderPresetLineHeight,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.SetForegroundKey("Brush.TextPrimary");
        text.SetFontSizeKey(FontKeys.Smaller);

        var content = new FxGrid {
            ColumnDefinitions = new ColumnDefinitions($"{HeaderPresetCheckColumnWidth},*"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.SetColumnSpacingMetric(ComponentMetricKeys.MarginSm);
        Grid.SetColumn(check, 0);
        content.Children.Add(check);
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        var row = new FxBorder {
            MinHeight = HeaderPresetRowHeight,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
            Background = Brushes.Transparent,
        };
        ApplyHeaderPresetDropdownRowMetrics(row);

        row.PointerEntered += (_, _) => row.Background = HoverBg;
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        // The event is marked handled so the press does not reach the light-dismiss logic first.
        // The popup closes before the preset is applied.
        row.PointerPressed += (_, e) => {
            e.Handled = true;
            if (_headerPresetPopup != null) {
                _headerPresetPopup.IsOpen = false;
            }
            ApplyHeaderPreset(preset);
        };

        return row;
    }

    private static FxBorder BuildSeparator() {
        return new FxBorder {
            Height = 1,
            Background = Themes.Brushes["Brush.Divider08"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    /// <summary>
    /// This row reacts to Tapped rather than PointerPressed. Opening the settings window is posted
    /// at Background priority so it happens after the popup has closed.
    /// </summary>
    private FxBorder BuildSettingsRow() {
        var icon = new GalvaRiaIcon {
            IconKey = FigmaIconKeys.CommonEdit24,
            FillColorKey = "Brush.IconSecondary",
            SizePattern = IconSizePattern.Large,
            Width = HeaderPresetCheckColumnWidth,
            Height = HeaderPresetCheckColumnWidth,
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new FxTextBlock {
            Text = "表头设置",
            Height = HeaderPresetTextHeight,
            LineHeight = HeaderPresetLineHeight,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
        };
        text.SetForegroundKey("Brush.TextPrimary");
        text.SetFontSizeKey(FontKeys.Smaller);

        var content = new FxGrid {
            ColumnDefinitions = new ColumnDefinitions($"{HeaderPresetCheckColumnWidth},*"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.SetColumnSpacingMetric(ComponentMetricKeys.MarginSm);
        Grid.SetColumn(icon, 0);
        content.Children.Add(icon);
        Grid.SetColumn(text, 1);
        content.Children.Add(text);

        var row = new FxBorder {
            MinHeight = HeaderPresetRowHeight,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content,
            Background = Brushes.Transparent,
        };
        ApplyHeaderPresetDropdownRowMetrics(row);

        row.PointerEntered += (_, _) => row.Background = HoverBg;
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        row.Tapped += (_, e) => {
            e.Handled = true;
            if (_headerPresetPopup != null) {
                _headerPresetPopup.IsOpen = false;
            }
            Dispatcher.UIThread.Post(OpenHeaderSettingsSafely, DispatcherPriority.Background);
        };

        return row;
    }

    private static void ApplyHeaderPresetDropdownRowMetrics(FxBorder row) {
        row.MinWidth = HeaderPresetPopupWidth;
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.ClipToBounds = true;
        row.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
    }

    /// <summary>
    /// Copies the preset provider's current keys into the OptionT provider and saves them. The
    /// label becomes the preset's name without checking the keys again.
    /// </summary>
    private void ApplyHeaderPreset(OptionHeaderPreset preset) {
        var keys = preset.Provider.CurrentKeys;
        Widgets.FieldSettings.FieldConfigProviders.OptionT.Save(keys);
        UpdateHeaderPresetLabel(preset.Name);
    }

    /// <summary>
    /// The flag keeps repeated attach events from adding the same handler twice.
    /// </summary>
    private void SubscribeHeaderPresetProviderChanges() {
        if (_isHeaderPresetProviderSubscribed) {
            return;
        }
        foreach (var preset in HeaderPresets) {
            if (!_headerPresetProviderHandlers.TryGetValue(preset.Provider, out var handler)) {
                handler = keys => OnHeaderPresetProviderKeysChanged(preset, keys);
                _headerPresetProviderHandlers[preset.Provider] = handler;
            }
            preset.Provider.CurrentKeysChanged += handler;
        }
        _isHeaderPresetProviderSubscribed = true;
    }

    /// <summary>
    /// Also resets the settings-open flag, so edits made after detach are not forwarded even if the
    /// window stays open.
    /// </summary>
    private void UnsubscribeHeaderPresetProviderChanges() {
        if (!_isHeaderPresetProviderSubscribed) {
            return;
        }
        foreach (var preset in HeaderPresets) {
            if (_headerPresetProviderHandlers.TryGetValue(preset.Provider, out var handler)) {
                preset.Provider.CurrentKeysChanged -= handler;
            }
        }
        _isHeaderSettingsOpenFromThisView = false;
        _isHeaderPresetProviderSubscribed = false;
    }

    /// <summary>
    /// Edits are forwarded only from the preset that is currently active, and only while the
    /// settings window from this view is open. For example, editing the trade preset while the
    /// market preset is active changes nothing here.
    /// </summary>
    private void OnHeaderPresetProviderKeysChanged(OptionHeaderPreset preset, IReadOnlyList<string> keys) {
        if (!_isHeaderSettingsOpenFromThisView || !string.Equals(_activeHeaderPreset, preset.Name, StringComparison.Ordinal)) {
            return;
        }

        Widgets.FieldSettings.FieldConfigProviders.OptionT.Save(keys);
        UpdateHeaderPresetLabel(preset.Name);
    }

    /// <summary>
    /// Compares key lists in order, ignoring case. When no preset matches, the custom name is
    /// returned.
    /// </summary>
    private string ResolveActiveHeaderPreset() {
        var currentKeys = Widgets.FieldSettings.FieldConfigProviders.OptionT.CurrentKeys;
        foreach (var preset in HeaderPresets) {
            if (currentKeys.SequenceEqual(preset.Provider.CurrentKeys, StringComparer.OrdinalIgnoreCase)) {
                return preset.Name;
            }
        }
        return HeaderPresetCustom;
    }

    /// <summary>
    /// If the custom preset's keys are an exact match for an earlier preset's, that earlier name
    /// wins, since ResolveActiveHeaderPreset returns the first match.
    /// </summary>
    private int ResolveActiveHeaderPresetTabIndex() {
        var presetName = ResolveKnownHeaderPresetName(_activeHeaderPreset) ?? ResolveActiveHeaderPreset();
        foreach (var preset in HeaderPresets) {
            if (string.Equals(presetName, preset.Name, StringComparison.Ordinal)) {
                return preset.TabIndex;
            }
        }
        return HeaderPresets[^1].TabIndex;
    }

    /// <summary>
    /// Returns the preset's own name string, or null for an empty or unknown name, so callers can
    /// fall back with ??.
    /// </summary>
    private static string ResolveKnownHeaderPresetName(string presetName) {
        if (string.IsNullOrEmpty(presetName)) {
            return null;
        }
        foreach (var preset in HeaderPresets) {
            if (string.Equals(preset.Name, presetName, StringComparison.Ordinal)) {
                return preset.Name;
            }
        }
        return null;
    }

    private void UpdateHeaderPresetLabel(string label) {
        _activeHeaderPreset = label;
        if (_btnHeaderPreset != null) {
            _btnHeaderPreset.Content = FormatHeaderPresetButtonLabel();
        }
    }

    private void OpenHeaderSettingsSafely() {
        _ = OpenHeaderSettingsSafelyAsync();
    }

    private async Task OpenHeaderSettingsSafelyAsync() {
        try {
            await OpenHeaderSettingsAsync();
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[OptionTQuoteView] Open header settings failed: {ex}");
        }
    }

    /// <summary>
    /// The window is opened as detached and modeless, so this method returns at once. The flag is
    /// set only after the window is shown. The final await is there only so the method can be
    /// async.
    /// </summary>
    private async Task OpenHeaderSettingsAsync() {
        var selectedTabIndex = ResolveActiveHeaderPresetTabIndex();
        var window = new Widgets.FutureSecurityList.SecurityListFieldSettingsWindow(Widgets.FieldSettings.FieldConfigProviders.All, selectedTabIndex);
        window.Closed += OnHeaderSettingsWindowClosed;
        window.ShowDetachedModeless(this);
        _isHeaderSettingsOpenFromThisView = true;
        UpdateHeaderPresetLabel(ResolveKnownHeaderPresetName(_activeHeaderPreset) ?? ResolveActiveHeaderPreset());
        await Task.CompletedTask;
    }

    /// <summary>
    /// Removes its own handler so the closed window's handler list no longer points at this view.
    /// </summary>
    private void OnHeaderSettingsWindowClosed(object sender, EventArgs e) {
        if (sender is Avalonia.Controls.Window window) {
            window.Closed -= OnHeaderSettingsWindowClosed;
        }
        _isHeaderSettingsOpenFromThisView = false;
    }

    /// <summary>
    /// All five toggles share one board filter. RefreshTopFilterButtonStates checks at most one of
    /// them.
    /// </summary>
    private StackPanel BuildTopFilterGroup() {
        _btnTopVol = CreateTopFilterToggle("成交量前5", OptionTopFilter.Volume);
        _btnTopPos = CreateTopFilterToggle("持仓量前5", OptionTopFilter.OpenInterest);
        _btnTopRise = CreateTopFilterToggle("涨幅前5", OptionTopFilter.RisePercent);
        _btnTopFall = CreateTopFilterToggle("跌幅前5", OptionTopFilter.FallPercent);
        _btnTopIv = CreateTopFilterToggle("隐含波动率前5", OptionTopFilter.ImpliedVolatility);

        var panel = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(_btnTopVol);
        panel.Children.Add(_btnTopPos);
        panel.Children.Add(_btnTopRise);
        panel.Children.Add(_btnTopFall);
        panel.Children.Add(_btnTopIv);
        RefreshTopFilterButtonStates();
        return panel;
    }

    private FxToggleButton CreateTopFilterToggle(string text, OptionTopFilter filter) {
        var toggle = new FxToggleButton {
            Content = CreateToolbarChoiceText(text),
            Variant = FxToggleButtonVariant.Toggle,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ApplyToolbarToggleChrome(toggle, ToolbarModuleSecondaryComponentKey, ToolbarModuleSecondaryComponentKey);
        // The click handler does not use the toggle's own IsChecked. ToggleTopFilter sets the
        // checked states again from the board.
        toggle.Click += (_, _) => ToggleTopFilter(filter);
        return toggle;
    }

    private static FxTextBlock CreateToolbarChoiceText(string text) {
        return new FxTextBlock {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
        };
    }

    /// <summary>
    /// Negative metrics are clamped to 0. A missing brush becomes transparent, a missing
    /// active-hover brush falls back to the active background, and a missing border thickness
    /// becomes 0.5. BindThemeTokens reruns ApplyChrome when any token in the list changes.
    /// </summary>
    private static void ApplyToolbarToggleChrome(FxToggleButton toggle, string visualComponentKey, string typographyComponentKey) {
        double ResolveMetric(string propertyName) {
            return ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(visualComponentKey, propertyName));
        }

        double ResolveTypographyMetric(string propertyName) {
            return ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(typographyComponentKey, propertyName));
        }

        void ApplyChrome() {
            var height = ResolveMetric("Height");
            var paddingX = ResolveMetric("Padding.X");
            var paddingY = ResolveMetric("Padding.Y");
            var radius = ResolveMetric("Radius.Medium");
            var fontSize = ResolveTypographyMetric("FontSize");
            var lineHeight = ResolveTypographyMetric("LineHeight");
            var borderThickness = ResolveComponentMetric(visualComponentKey, "BorderThickness", 0.5);

            toggle.Height = height;
            toggle.MinHeight = height;
            toggle.MaxHeight = height;
            toggle.Padding = new Thickness(Math.Max(0, paddingX), Math.Max(0, paddingY));
            toggle.CornerRadius = new CornerRadius(Math.Max(0, radius));
            toggle.BorderThickness = new Thickness(Math.Max(0, borderThickness));
            toggle.FontSize = fontSize;
            toggle.NormalBackground = ResolveComponentBrush(visualComponentKey, "background");
            toggle.NormalBorderBrush = ResolveComponentBrush(visualComponentKey, "border");
            toggle.ActiveBackground = ResolveComponentBrush(visualComponentKey, "activeBackground");
            toggle.ActiveHoverBackground = ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(visualComponentKey, "activeHoverBackground"))
                                           ?? toggle.ActiveBackground;
            toggle.ActiveBorderBrush = ResolveComponentBrush(visualComponentKey, "activeBorder");
            toggle.NormalForeground = ResolveComponentBrush(visualComponentKey, "foreground");
            toggle.ActiveForeground = ResolveComponentBrush(visualComponentKey, "activeForeground");

            // Font metrics are pushed into the content as well, because the text block sets its
            // own values rather than inheriting the toggle's.
            if (toggle.Content != null) {
                ApplyToolbarTextMetrics(toggle.Content, fontSize, lineHeight);
            }
        }

        toggle.BindThemeTokens(ApplyChrome, new[] {
            FxComponentThemeTokens.BrushKey(visualComponentKey, "foreground"),
            FxComponentThemeTokens.BrushKey(visualComponentKey, "border"),
            FxComponentThemeTokens.BrushKey(visualComponentKey, "activeForeground"),
            FxComponentThemeTokens.BrushKey(visualComponentKey, "activeBackground"),
            FxComponentThemeTokens.BrushKey(visualComponentKey, "activeHoverBackground"),
            FxComponentThemeTokens.BrushKey(visualComponentKey, "activeBorder"),
            FxComponentThemeTokens.MetricKey(visualComponentKey, "Height"),
            FxComponentThemeTokens.MetricKey(visualComponentKey, "Padding.X"),
            FxComponentThemeTokens.MetricKey(visualComponentKey, "Padding.Y"),
            FxComponentThemeTokens.MetricKey(visualComponentKey, "BorderThickness"),
            FxComponentThemeTokens.MetricKey(visualComponentKey, "Radius.Medium"),
            FxComponentThemeTokens.MetricKey(typographyComponentKey, "FontSize"),
            FxComponentThemeTokens.MetricKey(typographyComponentKey, "LineHeight")
        });
    }

    /// <summary>
    /// Points the combo's own brush and metric tokens at the module-secondary tokens, so it looks
    /// like the top-N toggles next to it.
    /// </summary>
    private static void ApplyModuleSecondaryComboChrome(FxComboBox combo) {
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "foreground");
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "background");
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "border");
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "hoverBackground");
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "activeBackground");
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "activeForeground");
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "activeBorder");
        OverrideComboBrushToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "iconForeground");

        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "Height");
        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "FontSize");
        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "LineHeight");
        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "Padding.X");
        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "Padding.Y");
        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "Radius.Medium");
        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "IconSize");
        OverrideComboMetricToken(combo, CountComboComponentKey, ToolbarModuleSecondaryComponentKey, "Gap");
    }

    private static void OverrideComboBrushToken(FxComboBox combo, string targetComponentKey, string sourceComponentKey, string propertyName) {
        combo.OverrideToken(
            FxComponentThemeTokens.BrushKey(targetComponentKey, propertyName),
            FxComponentThemeTokens.BrushKey(sourceComponentKey, propertyName));
    }

    private static void OverrideComboMetricToken(FxComboBox combo, string targetComponentKey, string sourceComponentKey, string propertyName) {
        combo.OverrideToken(
            FxComponentThemeTokens.MetricKey(targetComponentKey, propertyName),
            FxComponentThemeTokens.MetricKey(sourceComponentKey, propertyName));
    }

    /// <summary>
    /// Returns a transparent brush rather than null when the resource is missing.
    /// </summary>
    private static IBrush ResolveComponentBrush(string componentKey, string propertyName) {
        return ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, propertyName))
               ?? Brushes.Transparent;
    }

    /// <summary>
    /// Unlike EvaluateMetricExpression, this lookup takes an explicit fallback for a missing
    /// metric.
    /// </summary>
    private static double ResolveComponentMetric(string componentKey, string propertyName, double fallback) {
        return ResourceMap.TryFindResource<double>(FxComponentThemeTokens.MetricKey(componentKey, propertyName), out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Walks down through panels to every TextBlock. Content that is neither a TextBlock nor a
    /// Panel is left unchanged.
    /// </summary>
    private static void ApplyToolbarTextMetrics(object content, double fontSize, double lineHeight) {
        switch (content) {
            case TextBlock textBlock:
                textBlock.FontSize = fontSize;
                textBlock.LineHeight = lineHeight;
                break;
            case Panel panel:
                foreach (var child in panel.Children) {
                    ApplyToolbarTextMetrics(child, fontSize, lineHeight);
                }
                break;
        }
    }


    /// <summary>
    /// A null key clears the selection in the bar.
    /// </summary>
    private void UpdateKindSelection() {
        _navigationBar?.SetSelectedKind(_currentKind == null ? null : BuildOptionKindKey(_currentKind));
    }

    /// <summary>
    /// Each item's label is the market text and the display name joined by a space. The market text
    /// is MarketName, or market_code when MarketName is blank.
    /// </summary>
    private void SyncSharedNavigationKinds() {
        if (_navigationBar == null) {
            return;
        }

        var mainKind = _currentKind == null ? null : BuildOptionKindKey(_currentKind);
        var items = _optionKinds
            .Select(kind => {
                var marketText = string.IsNullOrWhiteSpace(kind.MarketName) ? kind.market_code : kind.MarketName;
                return new OptionNavigationKindItem(BuildOptionKindKey(kind), marketText + " " + kind.display_name, marketText, kind.display_name);
            })
            .ToArray();
        _navigationBar.SetKinds(items, mainKind);
    }

    private async Task OpenMarketSortWindowSafeAsync() {
        try {
            await OpenMarketSortWindowAsync();
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[OptionTQuoteView] 打开交易所排序窗口失败: {ex}");
        }
    }

    private void OnSharedNavigationSortRequested(object sender, System.EventArgs e) {
        _ = OpenMarketSortWindowSafeAsync();
    }

    /// <summary>
    /// A kind is loaded only when it is found in the current list and differs from the kind shown.
    /// Choosing the shown kind again does nothing.
    /// </summary>
    private void OnSharedNavigationSelectionChanged(object sender, OptionNavigationChangedEventArgs e) {
        switch (e.Dimension) {
            case OptionNavigationDimension.Kind:
                if (e.Kind != null) {
                    var kind = FindOptionKindByKey(e.Kind.Key, _optionKinds);
                    if (kind != null && !IsSameOptionKind(kind, _currentKind)) {
                        _ = LoadKindAsync(kind, KindNavigationLoadReason);
                    }
                }
                break;
            case OptionNavigationDimension.Month:
                OnMonthSelected(e.Month);
                break;
            case OptionNavigationDimension.OptionType:
                var optionType = e.OptionType switch {
                    OptionNavigationOptionType.Call => CallPutFilter.CallOnly,
                    OptionNavigationOptionType.Put => CallPutFilter.PutOnly,
                    _ => CallPutFilter.All,
                };
                OnCpFilterChanged(optionType);
                break;
            case OptionNavigationDimension.Moneyness:
                var moneyness = e.Moneyness switch {
                    OptionNavigationMoneyness.InTheMoney => ItmOtmFilter.Itm,
                    OptionNavigationMoneyness.OutOfTheMoney => ItmOtmFilter.Otm,
                    _ => ItmOtmFilter.All,
                };
                OnItmFilterChanged(moneyness);
                break;
        }
    }

    /// <summary>
    /// The dialog is modal when the top level is a Window, otherwise modeless. In both cases the
    /// new order arrives through the ApplyMarketSortOrder callback.
    /// </summary>
    private async Task OpenMarketSortWindowAsync() {
        var dialog = new OptionTMarketSortDialog(_marketOrder, DefaultMarketOrder, ApplyMarketSortOrder);

        if (TopLevel.GetTopLevel(this) is Avalonia.Controls.Window window) {
            await dialog.ShowDialog(window);
        } else {
            dialog.Show();
        }
    }

    /// <summary>
    /// The kinds are sorted again in memory and the bar is refreshed before the order is saved. A
    /// failed save is logged and the new order stays in use.
    /// </summary>
    private void ApplyMarketSortOrder(IEnumerable<string> marketOrder) {
        _marketOrder = NormalizeMarketOrder(marketOrder);
        _optionKinds = SortOptionKindsByMarketOrder(_optionKinds);
        SyncSharedNavigationKinds();
        OptionMarketSortStore.Save(_marketOrder);
    }

    private List<OptionKind> NormalizeOptionKinds(List<OptionKind> kinds) {
        return OptionMarketGroupCatalog.NormalizeKinds(kinds, _marketOrder);
    }

    /// <summary>
    /// OrderBy is a stable sort, so kinds in the same group keep their order. A group missing from
    /// the order gets int.MaxValue and sorts after every known group.
    /// </summary>
    private List<OptionKind> SortOptionKindsByMarketOrder(IEnumerable<OptionKind> kinds) {
        return kinds
            .OrderBy(k => GetGroupOrder(string.IsNullOrEmpty(k.MarketName) ? k.market_code : k.MarketName))
            .ToList();
    }

    private int GetGroupOrder(string groupName) {
        for (int i = 0; i < _marketOrder.Count; i++) {
            if (string.Equals(_marketOrder[i], groupName, StringComparison.Ordinal))
                return i;
        }
        return int.MaxValue;
    }

    /// <summary>
    /// Unknown and repeated markets are dropped, and any missing defaults are added in default
    /// order. For example, with defaults [A, B, C] the input [C, X, C] gives [C, A, B]. A null
    /// input gives the defaults.
    /// </summary>
    private static List<string> NormalizeMarketOrder(IEnumerable<string> marketOrder) {
        var result = new List<string>();
        var knownMarkets = new HashSet<string>(DefaultMarketOrder, StringComparer.Ordinal);
        var added = new HashSet<string>(StringComparer.Ordinal);
        if (marketOrder != null) {
            foreach (var market in marketOrder) {
                if (knownMarkets.Contains(market) && added.Add(market)) {
                    result.Add(market);
                }
            }
        }

        foreach (var market in DefaultMarketOrder) {
            if (added.Add(market)) {
                result.Add(market);
            }
        }
        return result;
    }

    private static readonly IReadOnlyList<string> DefaultMarketOrder = OptionMarketGroupCatalog.DefaultMarketOrder;

    private sealed class OptionSelectedKindConfig {
        public string SelectedKindKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Load returns an empty key when the file is missing or unreadable, and logs only the
    /// unreadable case. Save skips a blank key and logs I/O or permission errors instead of
    /// throwing.
    /// </summary>
    private static class OptionSelectedKindStore {
        private static string FilePath => AppPaths.GetOptionTSelectedKindPath();

        public static string Load() {
            if (!File.Exists(FilePath)) {
                return string.Empty;
            }

            var config = JsonHelper.ReadJsonFileData<OptionSelectedKindConfig>(FilePath, out var success);
            if (!success || config == null) {
                LogHelper.Quote.LogError($"[OptionTQuoteView] 读取品种选择配置失败: {FilePath}");
                return string.Empty;
            }

            return config.SelectedKindKey ?? string.Empty;
        }

        public static void Save(string selectedKindKey) {
            if (string.IsNullOrWhiteSpace(selectedKindKey)) {
                return;
            }

            try {
                JsonHelper.SaveJsonFile(new OptionSelectedKindConfig {
                    SelectedKindKey = selectedKindKey
                }, FilePath);
            } catch (IOException ex) {
                LogHelper.Quote.LogError($"[OptionTQuoteView] 保存品种选择配置失败: {ex}");
            } catch (UnauthorizedAccessException ex) {
                LogHelper.Quote.LogError($"[OptionTQuoteView] 保存品种选择配置无权限: {ex}");
            }
        }
    }

    private sealed class OptionMarketSortConfig {
        public List<string> MarketSortList { get; set; } = new();
    }

    /// <summary>
    /// Every Load path returns a normalized order, so a damaged or partial file still gives every
    /// default market exactly once.
    /// </summary>
    private static class OptionMarketSortStore {
        private static string FilePath => AppPaths.GetOptionTMarketSortPath();

        public static List<string> Load() {
            if (!File.Exists(FilePath)) {
                return NormalizeMarketOrder(DefaultMarketOrder);
            }

            var config = JsonHelper.ReadJsonFileData<OptionMarketSortConfig>(FilePath, out var success);
            if (!success || config == null) {
                LogHelper.Quote.LogError($"[OptionTQuoteView] 读取交易所排序配置失败: {FilePath}");
                return NormalizeMarketOrder(DefaultMarketOrder);
            }

            return NormalizeMarketOrder(config.MarketSortList);
        }

        public static void Save(IReadOnlyList<string> marketOrder) {
            try {
                JsonHelper.SaveJsonFile(new OptionMarketSortConfig {
                    MarketSortList = NormalizeMarketOrder(marketOrder)
                }, FilePath);
            } catch (IOException ex) {
                LogHelper.Quote.LogError($"[OptionTQuoteView] 保存交易所排序配置失败: {ex}");
            } catch (UnauthorizedAccessException ex) {
                LogHelper.Quote.LogError($"[OptionTQuoteView] 保存交易所排序配置无权限: {ex}");
            }
        }
    }

    /// <summary>
    /// The match ignores case. A blank key or an empty list returns null without searching.
    /// </summary>
    private static OptionKind FindOptionKindByKey(string selectedKindKey, IReadOnlyList<OptionKind> optionKinds) {
        if (string.IsNullOrWhiteSpace(selectedKindKey) || optionKinds.Count == 0) {
            return null;
        }

        return optionKinds.FirstOrDefault(kind => string.Equals(BuildOptionKindKey(kind), selectedKindKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The four fields are joined with '|', and null fields become empty segments. For example,
    /// market "M", futures "F", link "L" and display "D" give "M|F|L|D".
    /// </summary>
    private static string BuildOptionKindKey(OptionKind kind) {
        if (kind == null) {
            return string.Empty;
        }
        return string.Join("|", kind.market_code ?? string.Empty, kind.futures_code ?? string.Empty, kind.link_code ?? string.Empty, kind.display_name ?? string.Empty);
    }

    private static bool IsSameOptionKind(OptionKind left, OptionKind right) {
        return left != null && right != null
            && string.Equals(left.market_code, right.market_code, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.display_name, right.display_name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For an option security, the kind is looked up by its resolved target security. If the target
    /// cannot be resolved to a good security, the option's own security is used.
    /// </summary>
    private async Task<OptionKind> ResolveOptionKindBySecurityAsync(Security security) {
        var targetSecurity = security;
        if (security.Market.IsOption()) {
            var resolvedTarget = await OptionSecurityCatalog.GetTargetSecurityAsync(security);
            if (Security.IsGood(resolvedTarget)) {
                targetSecurity = resolvedTarget;
            }
        }

        return FindOptionKindBySecurity(targetSecurity, _optionKinds);
    }

    /// <summary>
    /// link_code is compared with the full code for any market. For futures or spot markets the
    /// code with its digits removed is also compared with futures_code and link_name. For example,
    /// "ab2405" becomes "ab". Every comparison ignores case, and the first match in list order
    /// wins.
    /// </summary>
    private static OptionKind FindOptionKindBySecurity(Security security, IReadOnlyList<OptionKind> optionKinds) {
        if (Security.IsNullOrBad(security) || optionKinds.Count == 0) {
            return null;
        }

        var securityCode = security.Code.ToString();
        var isFutures = security.Market.IsFutureOrSpot();
        var varietyCode = isFutures ? RemoveDigitsForOptionKind(securityCode) : securityCode;

        return optionKinds.FirstOrDefault(kind =>
            string.Equals(kind.link_code, securityCode, StringComparison.OrdinalIgnoreCase)
            || (isFutures && string.Equals(kind.futures_code, varietyCode, StringComparison.OrdinalIgnoreCase))
            || (isFutures && string.Equals(kind.link_name, varietyCode, StringComparison.OrdinalIgnoreCase)));
    }

    private static string RemoveDigitsForOptionKind(string value) {
        if (string.IsNullOrEmpty(value)) {
            return string.Empty;
        }

        return new string(value.Where(c => !char.IsDigit(c)).ToArray());
    }

    /// <summary>
    /// The board sends the month list together with its selected and main months. The navigation
    /// bar gets items with markers and the board's selection.
    /// </summary>
    private void OnBoardMonthListChanged(IReadOnlyList<string> months, string selectedMonth, string mainMonth) {
        _mainMonthKey = mainMonth ?? string.Empty;
        _selectedMonthKey = selectedMonth;
        var items = months
            .Select(month => new OptionNavigationMonthItem(month, BuildMonthOverflowText(month, IsMainMonth(month))))
            .ToArray();
        _navigationBar?.SetMonths(items, _selectedMonthKey);
        InvalidateMonthToolbarLayout();
    }

    private void InvalidateMonthToolbarLayout() {
        _navigationBar?.InvalidateMeasure();
    }

    private bool IsMainMonth(string month) {
        return !string.IsNullOrEmpty(_mainMonthKey) && string.Equals(month, _mainMonthKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// displayMonth is always assigned. It keeps the input unchanged when the suffix is absent.
    /// </summary>
    private static bool TrySplitSerialMonth(string month, out string displayMonth) {
        displayMonth = month;
        if (string.IsNullOrEmpty(month) || !month.EndsWith(" 系列", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        displayMonth = month[..^" 系列".Length];
        return true;
    }

    /// <summary>
    /// The suffix is removed and the markers are appended in a fixed order. For example, "2406 系列"
    /// as the main month gives "2406系主", and a plain non-main "2406" stays "2406".
    /// </summary>
    private static string BuildMonthOverflowText(string month, bool isMainMonth) {
        var hasSerial = TrySplitSerialMonth(month, out var displayMonth);
        var marker = string.Empty;
        if (hasSerial) {
            marker += "系";
        }
        if (isMainMonth) {
            marker += "主";
        }
        return string.IsNullOrEmpty(marker) ? displayMonth : displayMonth + marker;
    }

    /// <summary>
    /// Selecting the month already chosen, ignoring case, does not call the board's month filter
    /// again.
    /// </summary>
    private void OnMonthSelected(string month) {
        if (string.Equals(month, _selectedMonthKey, StringComparison.OrdinalIgnoreCase)) return;
        _selectedMonthKey = month;
        _board.SetMonthFilter(month);
        UpdateMonthSelection();
    }

    private void UpdateMonthSelection() {
        _navigationBar?.SetSelectedMonth(_selectedMonthKey);
    }

    /// <summary>
    /// The three filter values map to two flags. CallOnly gives (true, false), PutOnly gives
    /// (false, true), and All gives (true, true).
    /// </summary>
    private void OnCpFilterChanged(CallPutFilter f) {
        _cpFilter = f;
        UpdateCpButtonStyles();
        var showCall = f != CallPutFilter.PutOnly;
        var showPut = f != CallPutFilter.CallOnly;
        _board.SetCpFilter(showCall, showPut);
    }

    private void UpdateCpButtonStyles() {
        if (_navigationBar is null) return;
        var optionType = _cpFilter switch {
            CallPutFilter.CallOnly => OptionNavigationOptionType.Call,
            CallPutFilter.PutOnly => OptionNavigationOptionType.Put,
            _ => OptionNavigationOptionType.All,
        };
        _navigationBar?.SetOptionType(optionType);
    }

    private void OnItmFilterChanged(ItmOtmFilter f) {
        _itmFilter = f;
        UpdateItmButtonStyles();
        _board.SetMoneynessFilter(f switch {
            ItmOtmFilter.Itm => OptionMoneynessFilter.InTheMoney,
            ItmOtmFilter.Otm => OptionMoneynessFilter.OutOfTheMoney,
            _ => OptionMoneynessFilter.All
        });
    }

    private void UpdateItmButtonStyles() {
        if (_navigationBar is null) return;
        var moneyness = _itmFilter switch {
            ItmOtmFilter.Itm => OptionNavigationMoneyness.InTheMoney,
            ItmOtmFilter.Otm => OptionNavigationMoneyness.OutOfTheMoney,
            _ => OptionNavigationMoneyness.All,
        };
        _navigationBar?.SetMoneyness(moneyness);
    }

    /// <summary>
    /// Clicking the active filter's toggle clears it to None. Any other toggle replaces the current
    /// filter.
    /// </summary>
    private void ToggleTopFilter(OptionTopFilter filter) {
        var next = _board.CurrentTopFilter == filter ? OptionTopFilter.None : filter;
        _board.SetTopFilter(next);
        RefreshTopFilterButtonStates();
    }

    private void RefreshTopFilterButtonStates() {
        var f = _board.CurrentTopFilter;
        SetTopFilterToggleState(_btnTopVol, f == OptionTopFilter.Volume);
        SetTopFilterToggleState(_btnTopPos, f == OptionTopFilter.OpenInterest);
        SetTopFilterToggleState(_btnTopRise, f == OptionTopFilter.RisePercent);
        SetTopFilterToggleState(_btnTopFall, f == OptionTopFilter.FallPercent);
        SetTopFilterToggleState(_btnTopIv, f == OptionTopFilter.ImpliedVolatility);
        RefreshCountComboSegmentedState();
    }

    private static void SetTopFilterToggleState(FxToggleButton toggle, bool isChecked) {
        if (toggle == null) {
            return;
        }

        toggle.IsChecked = isChecked;
    }

    /// <summary>
    /// The handler is removed while SelectedItem is set, so syncing from the board does not call
    /// SetAtmWindow on the board again.
    /// </summary>
    private void SyncCountSelectionFromBoard() {
        if (_countCombo == null) return;

        var n = _board.CurrentAtmWindow;
        var item = AtmWindowChoices.FirstOrDefault(c => c.Count == n) ?? AtmWindowChoices[0];

        _countCombo.SelectionChanged -= OnCountSelectionChanged;
        _countCombo.SelectedItem = item;
        _countCombo.SelectionChanged += OnCountSelectionChanged;
        RefreshCountComboSegmentedState();
    }

    private void OnCountSelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e) {
        if (_countCombo?.SelectedItem is AtmWindowItem item) {
            _board.SetAtmWindow(item.Count);
            RefreshCountComboSegmentedState();
        }
    }

    /// <summary>
    /// While a top filter is active, a left press on the combo's text area clears the filter. The
    /// press is marked handled, so the drop-down stays closed. A press on the caret zone still
    /// opens it. The flag lets the matching release be swallowed too.
    /// </summary>
    private void OnCountComboPointerPressed(object sender, PointerPressedEventArgs e) {
        _countComboSuppressOpen = false;
        if (_countCombo == null || !e.GetCurrentPoint(_countCombo).Properties.IsLeftButtonPressed) {
            return;
        }
        if (_board.CurrentTopFilter == OptionTopFilter.None) {
            return;
        }

        var caretZoneWidth = ResolveCountComboCaretZoneWidth();
        if (e.GetPosition(_countCombo).X > _countCombo.Bounds.Width - caretZoneWidth) {
            return;
        }

        _countComboSuppressOpen = true;
        e.Handled = true;
        _board.SetTopFilter(OptionTopFilter.None);
        RefreshTopFilterButtonStates();
    }

    private void OnCountComboPointerReleased(object sender, PointerReleasedEventArgs e) {
        if (!_countComboSuppressOpen) {
            return;
        }

        _countComboSuppressOpen = false;
        e.Handled = true;
    }

    /// <summary>
    /// The caret zone is gap + icon size + right padding, and right padding falls back to the gap.
    /// For example, gap 4 and icon 12 with no padding metric give 20. The result is never below 16.
    /// </summary>
    private static double ResolveCountComboCaretZoneWidth() {
        var gap = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(CountComboComponentKey, "Gap"));
        var iconSize = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(CountComboComponentKey, "IconSize"));
        var paddingRight = ResolveComponentMetric(CountComboComponentKey, "Padding.Right", gap);
        return Math.Max(16, gap + iconSize + paddingRight);
    }

    /// <summary>
    /// The combo is drawn active only when no top filter is set, which is when the ATM window
    /// decides the rows shown.
    /// </summary>
    private void RefreshCountComboSegmentedState() {
        if (_countCombo == null) return;
        _countCombo.IsSegmentedActive = _board.CurrentTopFilter == OptionTopFilter.None;
    }

    /// <summary>
    /// The label is normally the stored preset name. Only an empty name leads to matching against
    /// the live keys.
    /// </summary>
    private string FormatHeaderPresetButtonLabel() {
        if (!string.IsNullOrEmpty(_activeHeaderPreset)) {
            return _activeHeaderPreset;
        }

        return ResolveActiveHeaderPreset();
    }

    private void OnToolbarToggleClicked(object sender, RoutedEventArgs e) {
        if (_toolbarToggleButton == null) return;
        _isToolbar2Expanded = !_isToolbar2Expanded;
        UpdateToolbar2Visibility();
    }

    private void UpdateToolbar2Visibility() {
        if (_toolbar2Container != null) {
            _toolbar2Container.IsVisible = _isToolbar2Expanded;
        }

        if (_toolbarToggleButton != null) {
            _toolbarToggleButton.IconKey = _isToolbar2Expanded ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12;
        }
    }

    /// <summary>
    /// The kind and expiry are captured before the board unloads, so a later visual attach can
    /// reload them through the attach reason.
    /// </summary>
    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e) {
        base.OnDetachedFromLogicalTree(e);

        CaptureDetachedNavigationState();
        _board.UnloadSecurities();
    }

    /// <summary>
    /// The board's selected expiry is preferred, and the last month from the navigation bar is the
    /// fallback.
    /// </summary>
    private void CaptureDetachedNavigationState() {
        _detachedKindToRestore = _currentKind;
        var selectedExpiry = _board.SelectedExpiry;
        _detachedMonthToRestore = string.IsNullOrWhiteSpace(selectedExpiry) ? _selectedMonthKey : selectedExpiry;
    }

    private void RestoreDetachedMonthSelectionOnNextBoardLoad() {
        if (string.IsNullOrWhiteSpace(_detachedMonthToRestore)) return;
        _board.RestoreSelectedExpiryOnNextLoad(_detachedMonthToRestore);
    }

    /// <summary>
    /// Called after an attach reload completes, or at the start of any other load, so a saved state
    /// is used at most once.
    /// </summary>
    private void ClearDetachedNavigationState() {
        _detachedKindToRestore = null;
        _detachedMonthToRestore = string.Empty;
    }
}

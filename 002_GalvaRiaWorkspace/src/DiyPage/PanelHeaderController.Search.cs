/*
 * Runs a panel-header search box that switches between a passive display (custom content or
 * fallback text) and an inline text box. Focus, text and key events from the text box go to the
 * security search controller, keyed by the node's panel id. Editing starts from an icon click,
 * from Enter or Space on the host, or when the text box gains focus. Each of these fetches fresh
 * header state to check that search is available. Editing ends on Escape, on a second icon toggle,
 * or after a deferred lost-focus check finds the controller's search closed. When drag callbacks
 * are configured, pressing the idle box and moving 5 pixels becomes a panel drag reported in
 * screen coordinates.
 */
using Avalonia.Controls;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Selection;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Interactivity;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

internal sealed class PanelHeaderSecuritySearchBox : FxBorder
{
    internal const string SearchIconHoverBrushKey = "Brush.SurfaceHover";
    private const double SearchBoxHeight = 28d;
    /// <summary>
    /// Milliseconds that EndEditingIfSearchClosed waits after the text box loses focus before
    /// asking the controller whether this panel's search is still open.
    /// </summary>
    private const int EndEditingDeferralMilliseconds = 120;

    private readonly DiyLayoutNode _node;
    private readonly PanelHeaderController _panelHeaderController;
    private readonly IPanelSecuritySearchController _securitySearchController;
    private readonly ContentControl _displayHost;
    private readonly FxBorder _iconHoverHost;
    private readonly FxTextBlock _fallbackDisplayText;
    private readonly TextBox _inputBox;
    private readonly FxButton _clearButton;
    /// <summary>
    /// Set by BeginEditing and cleared by EndEditing. While set, display updates are ignored and
    /// panel drags are not started.
    /// </summary>
    private bool _isEditing;
    private Action<PixelPoint>? _panelDragBegin;
    private Func<PixelPoint, bool>? _panelDragUpdate;
    private Action<PixelPoint>? _panelDragEnd;
    /// <summary>
    /// _panelDragPressed marks a captured left press that may become a drag. _panelDragging turns
    /// true only once the pointer passes the 5-pixel threshold, so a plain click never calls the
    /// begin or end callbacks.
    /// </summary>
    private bool _panelDragPressed;
    private bool _panelDragging;
    private Point _panelDragPressPos;

    /// <summary>
    /// Invoked with true when editing starts and with false when it ends.
    /// </summary>
    internal Action<bool>? FocusExpansionRequested { get; set; }

    public PanelHeaderSecuritySearchBox(
        DiyLayoutNode node,
        PanelHeaderState panelHeaderState,
        PanelHeaderController panelHeaderController,
        IPanelSecuritySearchController securitySearchController,
        string displayText,
        Control? displayContent = null)
    {
        _node = node ?? throw new ArgumentNullException(nameof(node));
        _panelHeaderController = panelHeaderController ?? throw new ArgumentNullException(nameof(panelHeaderController));
        _securitySearchController = securitySearchController ?? throw new ArgumentNullException(nameof(securitySearchController));

        MinWidth = 0;
        Height = SearchBoxHeight;
        MinHeight = SearchBoxHeight;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        this.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone);
        CornerRadius = new CornerRadius(4d);
        ClipToBounds = true;
        Focusable = true;
        FxComponentThemeBinder.SetPreserveBackgroundBinding(this, true);
        // The box is hidden when the header shows no search button. It is shown dimmed to 0.45
        // when the button is shown but there is no active widget; BeginEditing recomputes this
        // opacity from fresh state.
        IsVisible = panelHeaderState.ShowSearchButton;
        Opacity = IsSearchAvailable(panelHeaderState) ? 1d : 0.45;
        GalvaRiaAutomation.SetControl(
            this,
            "面板合约搜索",
            "点击后输入代码、名称或简称搜索合约",
            AutomationControlType.Edit);

        var grid = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.VerticalAlignment = VerticalAlignment.Center;

        var searchIcon = new GalvaRiaIcon(IconKeys.CommonSearch, "Brush.IconSecondary", "Brush.IconSecondary");
        searchIcon.Width = 14d;
        searchIcon.Height = 14d;
        searchIcon.VerticalAlignment = VerticalAlignment.Center;
        // The icon is not hit-testable, so presses reach _iconHoverHost, which owns the hover and
        // press handlers.
        searchIcon.IsHitTestVisible = false;

        _iconHoverHost = new FxBorder
        {
            CornerRadius = new CornerRadius(4d),
            Padding = new Avalonia.Thickness(3d),
            Margin = new Avalonia.Thickness(0d, 0d, 6d, 0d),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Child = searchIcon,
        };
        GalvaRiaAutomation.SetControl(
            _iconHoverHost,
            "面板合约搜索",
            "点击显示搜索输入框，再次点击或失焦后隐藏",
            AutomationControlType.Button);
        _iconHoverHost.PointerEntered += (_, _) => _iconHoverHost.SetBackgroundKey(SearchIconHoverBrushKey);
        _iconHoverHost.PointerExited += (_, _) => _iconHoverHost.Background = Brushes.Transparent;
        // The press handler marks left presses as handled, so they toggle editing without also
        // starting a panel drag on the host.
        _iconHoverHost.PointerPressed += OnSearchIconPressed;
        grid.Children.Add(_iconHoverHost);

        _fallbackDisplayText = new FxTextBlock
        {
            Text = NormalizeDisplayText(displayText),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false
        };
        _fallbackDisplayText.SetFontSizeKey(FontKeys.Normal);
        _fallbackDisplayText.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("Brush.TextSecondary"));

        // The display host shares grid column 1 with the input box, and editing shows exactly one
        // of the two.
        _displayHost = new FxContentControl
        {
            Content = PrepareDisplayContent(displayContent) ?? _fallbackDisplayText,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        Grid.SetColumn(_displayHost, 1);
        grid.Children.Add(_displayHost);

        _inputBox = new TextBox
        {
            Height = SearchBoxHeight,
            MinHeight = SearchBoxHeight,
            MinWidth = 0d,
            PlaceholderText = "请输入代码/名称/简拼",
            Padding = new Avalonia.Thickness(0d),
            BorderThickness = new Avalonia.Thickness(0d),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false
        };
        _inputBox.SetForegroundKey("Brush.TextSecondary");
        _inputBox.TemplateApplied += OnInputBoxTemplateApplied;
        GalvaRiaAutomation.SetControl(
            _inputBox,
            "面板合约搜索输入框",
            "输入代码、名称或简称搜索当前面板合约",
            AutomationControlType.Edit);
        _inputBox.TextChanged += OnInputTextChanged;
        // Focusing the text box by any route enters editing. If editing is already on, the call
        // only re-sends the current text to the controller through HandleExternalFocused.
        _inputBox.GotFocus += (_, _) => BeginEditing(openSearch: true);
        _inputBox.LostFocus += (_, _) => HandleLostFocus();
        _inputBox.KeyDown += OnInputKeyDown;
        Grid.SetColumn(_inputBox, 1);
        grid.Children.Add(_inputBox);

        _clearButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = IconKeys.CommonClose,
            IconSize = 12d,
            Size = GalvaRiaControlSize.Small,
            Width = 18d,
            Height = 18d,
            MinWidth = 18d,
            MinHeight = 18d,
            BorderThickness = new Avalonia.Thickness(0d),
            Background = Brushes.Transparent,
            IsVisible = false,
            IsTabStop = false
        };
        GalvaRiaAutomation.SetControl(
            _clearButton,
            "清空面板合约搜索",
            "清空当前面板标题栏搜索关键字",
            AutomationControlType.Button);
        // Clearing the text raises TextChanged, which hides the button and sends empty text to the
        // controller; refocusing then keeps the box in editing.
        _clearButton.Click += (_, _) =>
        {
            _inputBox.Text = string.Empty;
            _inputBox.Focus();
        };
        Grid.SetColumn(_clearButton, 2);
        grid.Children.Add(_clearButton);
        Child = grid;

        UpdateVisualState();
        KeyDown += OnHostKeyDown;
    }

    public void UpdateDisplayText(string displayText)
    {
        // While editing, refreshes are dropped so the visible text box is not disturbed. After
        // editing ends, the display keeps what was set before until the next update call.
        if (_isEditing)
        {
            return;
        }

        _fallbackDisplayText.Text = NormalizeDisplayText(displayText);
    }

    public void UpdateDisplayContent(Control displayContent, string fallbackText)
    {
        if (_isEditing)
        {
            return;
        }

        _fallbackDisplayText.Text = NormalizeDisplayText(fallbackText);
        _displayHost.Content = PrepareDisplayContent(displayContent) ?? _fallbackDisplayText;
    }

    /// <summary>
    /// Detaches the control from any Panel or ContentControl parent so it can be hosted here, since
    /// an Avalonia control has only one parent. A null input returns null, and callers then fall
    /// back to the text block.
    /// </summary>
    private static Control? PrepareDisplayContent(Control? displayContent)
    {
        if (displayContent?.Parent is Panel parent)
        {
            parent.Children.Remove(displayContent);
        }

        if (displayContent?.Parent is ContentControl contentParent)
        {
            contentParent.Content = null;
        }
        if (displayContent is not null)
        {
            displayContent.IsHitTestVisible = false;
            displayContent.HorizontalAlignment = HorizontalAlignment.Left;
        }

        return displayContent;
    }

    private static string NormalizeDisplayText(string? displayText)
    {
        // For example, "  ABC " becomes "ABC", while null, empty or whitespace input gives the
        // default prompt text.
        return string.IsNullOrWhiteSpace(displayText) ? "搜索合约" : displayText.Trim();
    }

    private static bool IsSearchAvailable(PanelHeaderState panelHeaderState)
    {
        // ActiveWidget comes from a weak reference, so this turns false once the widget has been
        // collected, even if the button is shown.
        return panelHeaderState.ShowSearchButton && panelHeaderState.ActiveWidget is not null;
    }

    private void OnSearchIconPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button toggles; other buttons fall through unhandled.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            ToggleEditing();
            e.Handled = true;
        }
    }

    private void OnHostKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into the input box bubble up here and must stay with the text box.
        if (ReferenceEquals(e.Source, _inputBox))
        {
            return;
        }

        // Enter or Space on the focused host toggles editing, matching the icon click for keyboard
        // users.
        if (e.Key is Key.Enter or Key.Space)
        {
            ToggleEditing();
            e.Handled = true;
        }
    }

    private void ToggleEditing()
    {
        if (_isEditing)
        {
            // Toggling off closes the controller's search for this panel before restoring the
            // display.
            _securitySearchController.Close(_node.PanelId);
            EndEditing();
            return;
        }

        BeginEditing(openSearch: true);
    }

    /// <summary>
    /// Stores the drag callbacks and hooks the host's pointer events. Begin and end receive screen
    /// points, and update returns whether a drop is allowed at the point.
    /// </summary>
    internal void ConfigurePanelDrag(Action<PixelPoint> begin, Func<PixelPoint, bool> update, Action<PixelPoint> end)
    {
        _panelDragBegin = begin;
        _panelDragUpdate = update;
        _panelDragEnd = end;
        PointerPressed += OnPanelDragPointerPressed;
        PointerMoved += OnPanelDragPointerMoved;
        PointerReleased += OnPanelDragPointerReleased;
    }

    private void OnPanelDragPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // No drag starts while editing, without callbacks, or for a non-left button. Capturing the
        // pointer keeps moves and the release coming here even outside the box.
        if (_isEditing || _panelDragBegin is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _panelDragPressed = true;
        _panelDragging = false;
        _panelDragPressPos = e.GetPosition(this);
        e.Pointer.Capture(this);
    }

    private void OnPanelDragPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_panelDragPressed)
        {
            return;
        }
        Point position = e.GetPosition(this);
        if (!_panelDragging)
        {
            // For example, a press at (10,10) then a move to (14,13) stays a press, while a move
            // to (15,10) starts the drag because dx reaches 5. The crossing move only calls begin,
            // with the current point, not update.
            if (System.Math.Abs(position.X - _panelDragPressPos.X) >= 5 || System.Math.Abs(position.Y - _panelDragPressPos.Y) >= 5)
            {
                _panelDragging = true;
                _panelDragBegin?.Invoke(this.PointToScreen(position));
            }
            return;
        }
        bool allowDrop = _panelDragUpdate?.Invoke(this.PointToScreen(position)) == true;
        // Shows the arrow cursor when a drop is allowed; null resets the cursor to the inherited
        // one.
        Cursor = allowDrop ? new Cursor(StandardCursorType.Arrow) : null;
    }

    private void OnPanelDragPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_panelDragPressed)
        {
            return;
        }
        // Release always ends the capture and resets the cursor, but calls end only if the drag
        // threshold was crossed.
        _panelDragPressed = false;
        e.Pointer.Capture(null);
        Cursor = null;
        if (_panelDragging)
        {
            _panelDragging = false;
            _panelDragEnd?.Invoke(this.PointToScreen(e.GetPosition(this)));
        }
    }

    private void BeginEditing(bool openSearch)
    {
        // Builds fresh state on every call instead of using the constructor's snapshot, so
        // availability tracks the current active widget.
        PanelHeaderState panelHeaderState = _panelHeaderController.CreateState(_node);
        (Control? activeWidget, bool searchAvailable, _) = _panelHeaderController.GetSearchState(_node, panelHeaderState);
        Opacity = searchAvailable ? 1d : 0.45;
        // When search is unavailable the box only dims and never enters editing.
        if (!searchAvailable)
        {
            return;
        }

        if (!_isEditing)
        {
            _isEditing = true;
            _displayHost.IsVisible = false;
            _inputBox.IsVisible = true;
            _clearButton.IsVisible = !string.IsNullOrWhiteSpace(_inputBox.Text);
            FocusExpansionRequested?.Invoke(true);
            UpdateVisualState();
            // Focus is posted to the dispatcher because the text box has just been made visible.
            // When focus lands, GotFocus calls BeginEditing again, which skips this block and only
            // calls HandleExternalFocused again.
            Dispatcher.UIThread.Post(() => _inputBox.Focus(), DispatcherPriority.Input);
        }

        if (openSearch)
        {
            // Passes the current text so the controller opens with any query still in the box.
            _securitySearchController.HandleExternalFocused(_node.PanelId, this, activeWidget!, _inputBox.Text ?? string.Empty);
        }
    }

    private void EndEditing()
    {
        if (!_isEditing)
        {
            return;
        }

        // The flag is cleared before the text is emptied, so OnInputTextChanged returns early and
        // no empty-text change reaches the controller.
        _isEditing = false;
        _inputBox.Text = string.Empty;
        _inputBox.IsVisible = false;
        _clearButton.IsVisible = false;
        _displayHost.IsVisible = true;
        FocusExpansionRequested?.Invoke(false);
        UpdateVisualState();
    }

    /// <summary>
    /// Removes the template's own border and background so the text box blends into the host's
    /// border.
    /// </summary>
    private static void OnInputBoxTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (e.NameScope.Find<Border>("PART_BorderElement") is { } borderElement)
        {
            borderElement.BorderThickness = new Avalonia.Thickness(0d);
            borderElement.BorderBrush = Brushes.Transparent;
            borderElement.Background = Brushes.Transparent;
        }
    }

    private void HandleLostFocus()
    {
        // Tells the controller at once, but defers the decision to end editing until the
        // controller has had time to settle.
        _securitySearchController.HandleExternalLostFocus(_node.PanelId);
        Dispatcher.UIThread.Post(EndEditingIfSearchClosed, DispatcherPriority.Background);
    }

    /// <summary>
    /// This is async void, so the catch logs any failure from the delay or the checks.
    /// </summary>
    private async void EndEditingIfSearchClosed()
    {
        try
        {
            await Task.Delay(EndEditingDeferralMilliseconds);
            // If the controller still reports this panel's search open, the box stays in editing
            // mode.
            if (_securitySearchController.IsOpen(_node.PanelId))
            {
                return;
            }

            EndEditing();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[PanelHeaderSecuritySearchBox] Deferred end-editing failed: {ex}");
        }
    }

    private void OnInputTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Ignores changes outside editing, including the clearing done by EndEditing.
        if (!_isEditing)
        {
            return;
        }

        var text = _inputBox.Text ?? string.Empty;
        _clearButton.IsVisible = !string.IsNullOrWhiteSpace(text);

        // Text changes are forwarded only while search is available; the clear-button visibility
        // above is updated either way.
        PanelHeaderState panelHeaderState = _panelHeaderController.CreateState(_node);
        (Control? activeWidget, bool searchAvailable, _) = _panelHeaderController.GetSearchState(_node, panelHeaderState);
        if (searchAvailable)
        {
            _securitySearchController.HandleExternalTextChanged(_node.PanelId, this, activeWidget!, text);
        }
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        PanelHeaderState panelHeaderState = _panelHeaderController.CreateState(_node);
        (Control? activeWidget, bool searchAvailable, _) = _panelHeaderController.GetSearchState(_node, panelHeaderState);
        // The controller handles keys first. If it handles Escape, editing is not ended here.
        if (searchAvailable &&
            _securitySearchController.HandleExternalKeyDown(_node.PanelId, this, activeWidget!, _inputBox.Text ?? string.Empty, e))
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            _securitySearchController.Close(_node.PanelId);
            EndEditing();
            e.Handled = true;
        }
    }

    private void UpdateVisualState()
    {
        // Editing shows the brand border, the primary surface background and a 1-pixel border;
        // idle shows a transparent background with zero border thickness.
        if (_isEditing)
        {
            this.SetBorderBrushKey("Brush.BorderBrand");
            this.SetBackgroundKey("Brush.SurfacePrimary");
            BorderThickness = new Avalonia.Thickness(1d);
            return;
        }

        this.SetBorderBrushKey("Brush.Transparent");
        Background = Brushes.Transparent;
        BorderThickness = new Avalonia.Thickness(0d);
    }
}

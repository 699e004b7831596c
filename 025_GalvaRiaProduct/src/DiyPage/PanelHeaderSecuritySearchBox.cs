/*
 * Shows a compact search field in a panel header that switches between a read-only display (icon
 * plus supplied content or fallback text) and an editable text box. It passes focus, typing, keys
 * and close requests to the security search controller, keyed by the node's panel id. Clicking the
 * icon, or pressing Enter or Space on the host, toggles editing. Each time editing starts or text
 * changes, the header controller is asked again whether search is available, so a stale header
 * state cannot open search. Editing ends on Escape, on a second toggle, or after focus loss once
 * the controller reports the search as closed. After ConfigurePanelDrag, left presses outside edit
 * mode can also drag the panel, starting after a 5-pixel move.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

internal sealed class PanelHeaderSecuritySearchBox : FxBorder
{
    internal const string SearchIconHoverBrushKey = "Brush.SurfaceHover";
    private const double SearchBoxHeight = 28.0;
    /// <summary>
    /// Milliseconds that EndEditingIfSearchClosed waits after focus leaves the input before it asks
    /// the controller whether the search is still open.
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
    /// True while the text box is shown; it blocks display updates and drag starts, and it lets
    /// text changes through to the controller.
    /// </summary>
    private bool _isEditing;
    /// <summary>
    /// The drag callbacks stay null until ConfigurePanelDrag runs; while _panelDragBegin is null, a
    /// press never starts tracking.
    /// </summary>
    private Action<PixelPoint>? _panelDragBegin;
    private Func<PixelPoint, bool>? _panelDragUpdate;
    private Action<PixelPoint>? _panelDragEnd;
    /// <summary>
    /// _panelDragPressed marks a captured left press, and _panelDragging turns true only once the
    /// pointer moves 5 or more pixels on either axis from _panelDragPressPos.
    /// </summary>
    private bool _panelDragPressed;
    private bool _panelDragging;
    private Point _panelDragPressPos;

    /// <summary>
    /// Invoked with true when editing begins and with false when it ends.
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
        if (node is null) throw new ArgumentNullException(nameof(node));
        _node = node;
        _panelHeaderController = panelHeaderController ?? throw new ArgumentNullException(nameof(panelHeaderController));
        _securitySearchController = securitySearchController ?? throw new ArgumentNullException(nameof(securitySearchController));

        MinWidth = 0;
        Height = SearchBoxHeight;
        MinHeight = SearchBoxHeight;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        this.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone);
        CornerRadius = new CornerRadius(4);
        ClipToBounds = true;
        Focusable = true;
        FxComponentThemeBinder.SetPreserveBackgroundBinding(this, true);
        // Hidden unless the header shows a search button, and dimmed to 0.45 when the button is
        // shown but the panel has no active widget.
        IsVisible = panelHeaderState.ShowSearchButton;
        Opacity = IsSearchAvailable(panelHeaderState) ? 1.0 : 0.45;
        GalvaRiaAutomation.SetControl(this, "面板合约搜索", "点击后输入代码、名称或简称搜索合约", AutomationControlType.Edit);

        FxGrid grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        grid.VerticalAlignment = VerticalAlignment.Center;

        FxBorder searchIconHoverHost = new FxBorder
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Child = new GalvaRiaIcon(FigmaIconKeys.CommonSearch24, "Brush.IconSecondary", "Brush.IconSecondary")
            {
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            },
        };
        _iconHoverHost = searchIconHoverHost;
        GalvaRiaAutomation.SetControl(_iconHoverHost, "面板合约搜索", "点击显示搜索输入框，再次点击或失焦后隐藏", AutomationControlType.Button);
        _iconHoverHost.PointerEntered += (_, _) => _iconHoverHost.SetBackgroundKey(SearchIconHoverBrushKey);
        _iconHoverHost.PointerExited += (_, _) => _iconHoverHost.Background = Brushes.Transparent;
        // A left press on the icon toggles editing.
        _iconHoverHost.PointerPressed += OnSearchIconPressed;
        grid.Children.Add(_iconHoverHost);

        FxTextBlock fallbackDisplayText = new FxTextBlock
        {
            Text = NormalizeDisplayText(displayText),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false,
        };
        _fallbackDisplayText = fallbackDisplayText;
        _fallbackDisplayText.SetFontSizeKey(FontKeys.Normal);
        _fallbackDisplayText.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextSecondary"));

        FxContentControl displayHost = new FxContentControl
        {
            Content = PrepareDisplayContent(displayContent) ?? _fallbackDisplayText,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        _displayHost = displayHost;
        Grid.SetColumn(_displayHost, 1);
        grid.Children.Add(_displayHost);

        // Starts hidden and shares column 1 with the display host; BeginEditing and EndEditing
        // flip the two so that only one is visible.
        var inputBox = new TextBox
        {
            Height = SearchBoxHeight,
            MinHeight = SearchBoxHeight,
            MinWidth = 0,
            PlaceholderText = "请输入代码/名称/简拼",
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = false,
        };
        _inputBox = inputBox;
        _inputBox.SetForegroundKey("Brush.TextSecondary");
        // The template hook strips the TextBox's own border and background so that only the host's
        // border shows.
        _inputBox.TemplateApplied += OnInputBoxTemplateApplied;
        GalvaRiaAutomation.SetControl(_inputBox, "面板合约搜索输入框", "输入代码、名称或简称搜索当前面板合约", AutomationControlType.Edit);
        _inputBox.TextChanged += OnInputTextChanged;
        // Focusing the input directly, for example by Tab, also enters editing and notifies the
        // controller.
        _inputBox.GotFocus += (_, _) => BeginEditing(openSearch: true);
        _inputBox.LostFocus += (_, _) => HandleLostFocus();
        _inputBox.KeyDown += OnInputKeyDown;
        Grid.SetColumn(_inputBox, 1);
        grid.Children.Add(_inputBox);

        var clearButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = FigmaIconKeys.CommonClose24,
            IconSize = 12,
            Size = GalvaRiaControlSize.Small,
            Width = 18,
            Height = 18,
            MinWidth = 18,
            MinHeight = 18,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            IsVisible = false,
            IsTabStop = false,
        };
        _clearButton = clearButton;
        GalvaRiaAutomation.SetControl(_clearButton, "清空面板合约搜索", "清空当前面板标题栏搜索关键字", AutomationControlType.Button);
        // Setting empty text raises TextChanged, which forwards an empty query while editing;
        // refocusing keeps the box in edit mode.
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
        // Updates made while editing are dropped, not stored, so the display shows the older text
        // after editing ends until the next update.
        if (_isEditing) return;
        _fallbackDisplayText.Text = NormalizeDisplayText(displayText);
    }

    public void UpdateDisplayContent(Control? displayContent, string fallbackText)
    {
        if (_isEditing) return;
        _fallbackDisplayText.Text = NormalizeDisplayText(fallbackText);
        _displayHost.Content = PrepareDisplayContent(displayContent) ?? _fallbackDisplayText;
    }

    /// <summary>
    /// Detaches the control from any Panel or ContentControl parent, because a control can have
    /// only one parent before it goes into _displayHost. It then disables hit testing so that
    /// presses reach the host. Null passes through unchanged, and callers then use the fallback
    /// text.
    /// </summary>
    private static Control? PrepareDisplayContent(Control? displayContent)
    {
        if (displayContent?.Parent is Panel panel)
        {
            panel.Children.Remove(displayContent);
        }

        if (displayContent?.Parent is ContentControl contentControl)
        {
            contentControl.Content = null;
        }

        if (displayContent is not null)
        {
            displayContent.IsHitTestVisible = false;
            displayContent.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        return displayContent;
    }

    private static string NormalizeDisplayText(string? displayText)
    {
        // For example, "  abc " becomes "abc", and null or whitespace gives the default label.
        return string.IsNullOrWhiteSpace(displayText) ? "搜索合约" : displayText.Trim();
    }

    private static bool IsSearchAvailable(PanelHeaderState panelHeaderState)
    {
        return panelHeaderState.ShowSearchButton && panelHeaderState.ActiveWidget is not null;
    }

    private void OnSearchIconPressed(object? sender, PointerPressedEventArgs e)
    {
        // Right and middle presses are ignored.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        ToggleEditing();
        // Marking the press handled stops it bubbling to the host's PointerPressed, so an icon
        // click never starts a panel drag.
        e.Handled = true;
    }

    private void OnHostKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed in the input bubble up to the host and must not toggle editing;
        // OnInputKeyDown deals with them.
        if (e.Key is not (Key.Enter or Key.Space) || ReferenceEquals(e.Source, _inputBox))
        {
            return;
        }

        ToggleEditing();
        e.Handled = true;
    }

    private void ToggleEditing()
    {
        if (_isEditing)
        {
            // The controller is closed first, then the view leaves edit mode.
            _securitySearchController.Close(_node.PanelId);
            EndEditing();
            return;
        }

        BeginEditing(openSearch: true);
    }

    /// <summary>
    /// Stores the drag callbacks and subscribes the host's pointer handlers on every call.
    /// </summary>
    internal void ConfigurePanelDrag(
        Action<PixelPoint> begin,
        Func<PixelPoint, bool> update,
        Action<PixelPoint> end)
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
        if (_isEditing
            || _panelDragBegin is null
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _panelDragPressed = true;
        _panelDragging = false;
        _panelDragPressPos = e.GetPosition(this);
        // Capturing the pointer keeps moves and the release coming to this control when the
        // pointer leaves its bounds.
        e.Pointer.Capture(this);
    }

    private void OnPanelDragPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_panelDragPressed)
        {
            return;
        }

        Point current = e.GetPosition(this);
        if (!_panelDragging)
        {
            // A press at (10,10) that moves to (14,12) stays below the threshold; a move to
            // (15,10) starts the drag, because 5 is not less than 5.
            if (Math.Abs(current.X - _panelDragPressPos.X) < 5
                && Math.Abs(current.Y - _panelDragPressPos.Y) < 5)
            {
                return;
            }

            _panelDragging = true;
            // The first move past the threshold only calls begin, and update calls start with the
            // next move; all callbacks receive screen coordinates.
            _panelDragBegin?.Invoke(this.PointToScreen(current));
            return;
        }

        // A missing update callback counts as false and leaves the default cursor.
        bool canDrop = _panelDragUpdate?.Invoke(this.PointToScreen(current)) ?? false;
        Cursor = canDrop ? new Avalonia.Input.Cursor(StandardCursorType.No) : null;
    }

    private void OnPanelDragPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_panelDragPressed)
        {
            return;
        }

        _panelDragPressed = false;
        // End is called only if a drag actually started, so a plain click releases capture without
        // calling end.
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
        // Builds a fresh header state on each call instead of trusting the state captured at
        // construction.
        PanelHeaderState state = _panelHeaderController.CreateState(_node);
        (Control? searchWidget, bool isSearchAvailable, _) = _panelHeaderController.GetSearchState(_node, state);

        Opacity = isSearchAvailable ? 1.0 : 0.45;
        // When search is unavailable the box only updates its opacity and never enters edit mode.
        if (!isSearchAvailable) return;

        // The GotFocus raised by the posted Focus call re-enters here with _isEditing already
        // true, so only the controller notification below runs again.
        if (!_isEditing)
        {
            _isEditing = true;
            _displayHost.IsVisible = false;
            _inputBox.IsVisible = true;
            _clearButton.IsVisible = !string.IsNullOrWhiteSpace(_inputBox.Text);
            FocusExpansionRequested?.Invoke(true);
            UpdateVisualState();
            // Focus is posted because a control that is not yet effectively visible cannot take
            // focus.
            Dispatcher.UIThread.Post(() => _inputBox.Focus(), DispatcherPriority.Input);
        }

        if (openSearch)
        {
            _securitySearchController.HandleExternalFocused(_node.PanelId, this, searchWidget, _inputBox.Text ?? string.Empty);
        }
    }

    private void EndEditing()
    {
        if (!_isEditing) return;

        _isEditing = false;
        // _isEditing is cleared first, so the TextChanged this raises returns early and no empty
        // query goes to the controller.
        _inputBox.Text = string.Empty;
        _inputBox.IsVisible = false;
        _clearButton.IsVisible = false;
        _displayHost.IsVisible = true;
        FocusExpansionRequested?.Invoke(false);
        UpdateVisualState();
    }

    private static void OnInputBoxTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        // If the template has no part with this name, the template is left as it is.
        if (e.NameScope.Find<Border>("PART_BorderElement") is not { } border)
        {
            return;
        }

        border.BorderThickness = new Thickness(0);
        border.BorderBrush = Brushes.Transparent;
        border.Background = Brushes.Transparent;
    }

    private void HandleLostFocus()
    {
        _securitySearchController.HandleExternalLostFocus(_node.PanelId);
        // The check is posted at Background priority and then delayed, so the box stays in edit
        // mode if the controller reports the search as still open at that point.
        Dispatcher.UIThread.Post(EndEditingIfSearchClosed, DispatcherPriority.Background);
    }

    /// <summary>
    /// The continuation after the await resumes on the UI thread through the dispatcher's
    /// synchronization context.
    /// </summary>
    private async void EndEditingIfSearchClosed()
    {
        await Task.Delay(EndEditingDeferralMilliseconds);
        if (_securitySearchController.IsOpen(_node.PanelId))
        {
            return;
        }

        EndEditing();
    }

    private void OnInputTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Ignores changes made outside edit mode, such as the clear in EndEditing.
        if (!_isEditing) return;

        string query = _inputBox.Text ?? string.Empty;
        _clearButton.IsVisible = !string.IsNullOrWhiteSpace(query);

        PanelHeaderState state = _panelHeaderController.CreateState(_node);
        (Control? searchWidget, bool isSearchAvailable, _) = _panelHeaderController.GetSearchState(_node, state);
        if (isSearchAvailable)
        {
            _securitySearchController.HandleExternalTextChanged(_node.PanelId, this, searchWidget, query);
        }
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        PanelHeaderState state = _panelHeaderController.CreateState(_node);
        (Control? searchWidget, bool isSearchAvailable, _) = _panelHeaderController.GetSearchState(_node, state);

        // The controller sees each key first; if it reports the key consumed, nothing else runs.
        if (isSearchAvailable &&
            _securitySearchController.HandleExternalKeyDown(_node.PanelId, this, searchWidget, _inputBox.Text ?? string.Empty, e))
        {
            e.Handled = true;
            return;
        }

        // Escape, when not consumed by the controller, closes the search and leaves edit mode.
        if (e.Key == Key.Escape)
        {
            _securitySearchController.Close(_node.PanelId);
            EndEditing();
            e.Handled = true;
        }
    }

    private void UpdateVisualState()
    {
        // Editing shows a 1-pixel brand border on a primary surface, while the idle state has no
        // border and a transparent background.
        if (_isEditing)
        {
            this.SetBorderBrushKey("Brush.BorderBrand");
            this.SetBackgroundKey("Brush.SurfacePrimary");
            BorderThickness = new Thickness(1);
            return;
        }

        this.SetBorderBrushKey("Brush.Transparent");
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
    }
}

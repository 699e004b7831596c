/*
 * Places and sizes the copilot chat beside the native content in a three-column body grid: chat
 * column, an 8-wide splitter column, then native column, with chat at 0 or 2 by dock side. The
 * public setters for floating, detached, dock side and sidebar width stop any layout animation or
 * middle-pane resize, capture the current split width, reapply columns and frames, and then raise
 * LayoutChanged and CopilotPresentationChanged only when the reported state differs from the last
 * one raised. Widths pass through clamps built from CopilotLayoutRules and the body's measured
 * width. Once a width is chosen (_embeddedWidthChosen), body resizes no longer replace it with the
 * default. Layout modes are plain strings such as "split" and "aiExpanded".
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Animation;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.UI;
using System;
using System.Diagnostics.CodeAnalysis;

using AvaRect = Avalonia.Rect;
using AvaPointerPressedEventArgs = Avalonia.Input.PointerPressedEventArgs;
using AvaMoveVector = Avalonia.Vector;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow
{
    public bool StartupChatHidden { get; set; }
    public event Action<bool>? StartupChatHiddenChanged;

    /// <summary>
    /// Stores the inverse of visible and raises StartupChatHiddenChanged only when the stored value
    /// actually changes.
    /// </summary>
    public void RememberStartupChatVisibility(bool visible)
    {
        if (StartupChatHidden == !visible)
        {
            return;
        }

        StartupChatHidden = !visible;
        StartupChatHiddenChanged?.Invoke(StartupChatHidden);
    }
    /// <summary>
    /// While floating, split mode is reported as "nativeExpanded" because the chat is not embedded
    /// beside the native pane.
    /// </summary>
    public string ProjectedCopilotLayoutMode =>
        _assistantFloating && _layoutMode == "split" ? "nativeExpanded" : _layoutMode;
    public void SetAssistantFloating(bool floating)
    {
        if (_closed || _assistantFloating == floating)
        {
            return;
        }

        _layoutIntentRevision++;
        // The live split width is copied into _chatWidth before the mode changes, so leaving float
        // mode restores the width the user last had.
        if (_layoutMode == "split" && !_assistantFloating && !_copilotDetached && !_splitDragging)
        {
            _chatWidth = SplitSidebarWidth;
        }

        // CopilotLayoutSettled is raised afterwards only if cancelling the animation removed the
        // AI chat frame.
        bool aiChatFrameWentAway = CancelLayoutAnimation();
        CancelMiddlePaneResize();
        _assistantFloating = floating;
        // A detached copilot keeps its detached layout; only the embedded layout is reapplied
        // here.
        if (!_copilotDetached)
        {
            ApplyEmbeddedLayoutMode();
        }

        RefreshShellNavigationState();
        WebWorkspaceCopilotVisibilityChanged?.Invoke();
        if (aiChatFrameWentAway)
        {
            CopilotLayoutSettled?.Invoke();
        }
    }
    public string LayoutMode => _layoutMode;
    public CopilotPanelSnapshot CopilotSnapshot => new(_copilotDockSide, _copilotDetached, _chatWidth);
    /// <summary>
    /// True only when not floating, the web copilot flag is set, a web workspace page is active,
    /// and the mode is "aiExpanded".
    /// </summary>
    public bool WebWorkspaceCopilotVisible =>
        !_assistantFloating
        && _webWorkspaceCopilotVisible
        && IsWebWorkspacePage
        && _layoutMode == "aiExpanded";

    private bool HasWebDockedFrame =>
        !_copilotDetached && !_aiDialogOpen && WebWorkspaceCopilotVisible;

    /// <summary>
    /// A web workspace page needs no open article and an active page that is neither "home" nor
    /// "feedback" and that AiShellPages treats as a web page.
    /// </summary>
    private bool IsWebWorkspacePage =>
        _activeArticle is null && _activeShellPage is { } page && page is not "home" and not "feedback"
        && AiShellPages.IsWebPage(page);

    private bool CanChangeWebWorkspaceCopilot =>
        !_closed && !_copilotDetached && !_assistantFloating && !_aiDialogOpen && !_startupFailed && !_startupPending
        && _layoutMode == "aiExpanded"
        && IsWebWorkspacePage;

    public event Action<(string Mode, double WidthDip)>? LayoutChanged;
    public event Action? CopilotLayoutSettled;
    public event Action<CopilotDockSide>? DockSideChanged;
    public event Action<CopilotPanelSnapshot>? CopilotPresentationChanged;
    public event Action? CopilotConversationRequested;
    public event Action? WebWorkspaceCopilotVisibilityChanged;

    private double EffectiveMinimumChatWidth => MinimumChatWidth;
    /// <summary>
    /// Docked left puts chat in column 0 and native in column 2; docked right swaps them. Column 1
    /// always holds the splitter.
    /// </summary>
    private int ChatColumn => _copilotDockSide == CopilotDockSide.Left ? 0 : 2;
    private int NativeColumn => 2 - ChatColumn;
    private ColumnDefinition ChatColumnDefinition => _body.ColumnDefinitions[ChatColumn];
    private ColumnDefinition NativeColumnDefinition => _body.ColumnDefinitions[NativeColumn];
    private double MaximumSidebarWidth => EmbeddedUpperLimit();

    private double EmbeddedUpperLimit()
    {
        // Before the body is measured, 640 is the limit. Otherwise the rules' maximum is used when
        // both regions fit; if not, the chat gets at most 360 and no more than what remains after
        // 8 and MinimumNativeWidth are taken from the body width. The result never falls below the
        // minimum chat width.
        double width = _body.Bounds.Width;
        if (width <= 0)
        {
            return 640;
        }
        CopilotEmbeddedWidthRange range = CopilotLayoutRules.GetEmbeddedWidthRange(width);
        double byTwinFloor = range.CanFitBothRegions
            ? range.MaximumDip
            : Math.Min(
                360,
                width
                    - 8
                    - MinimumNativeWidth);
        return Math.Max(EffectiveMinimumChatWidth, byTwinFloor);
    }
    /// <summary>
    /// The floor is 360, lowered to the upper limit when that is smaller, but never below the
    /// minimum chat width. With a limit of 640, a request of 800 gives 640 and 200 gives 360,
    /// provided the minimum chat width is 360 or less.
    /// </summary>
    private double ClampSidebarWidth(double width) => Math.Clamp(
        width,
        Math.Max(EffectiveMinimumChatWidth, Math.Min(360, MaximumSidebarWidth)),
        MaximumSidebarWidth);
    /// <summary>
    /// Allows a user width below 360 only when the reference width is already below it. With a
    /// reference of 300 and a minimum chat width of 280, the floor is 300, so a request of 290 ends
    /// at 300.
    /// </summary>
    private double UserWidthFloor(double referenceWidth) => Math.Max(
        EffectiveMinimumChatWidth,
        Math.Min(Math.Min(360, MaximumSidebarWidth), referenceWidth));
    private double ClampUserSidebarWidth(double width, double referenceWidth) => Math.Clamp(
        width,
        UserWidthFloor(referenceWidth),
        MaximumSidebarWidth);
    private double SplitSidebarWidth
    {
        get
        {
            // A detached copilot reports its stored width unclamped. Otherwise an absolute chat
            // column width, such as one set by a drag, wins over the stored width, and the result
            // is clamped.
            if (_copilotDetached)
            {
                return _chatWidth;
            }

            return ClampSidebarWidth(
                ChatColumnDefinition.Width.IsAbsolute
                    ? ChatColumnDefinition.Width.Value
                    : _chatWidth);
        }
    }

    private void InitializeCopilotLayoutVisuals()
    {
        // The web view and chat outline span both grid rows, and the splitter hit area sits in
        // column 1 with its pointer and key handlers.
        Grid.SetRowSpan(_webView, 2);
        _body.Children.Add(_webView);

        Grid.SetRowSpan(_chatCardOutline, 2);
        _body.Children.Add(_chatCardOutline);

        _splitterLine.SetBackgroundKey("Brush.Transparent");
        _splitterHitArea.Children.Add(_splitterLine);
        _splitterHitArea.SetBackgroundKey("Brush.Transparent");
        Grid.SetColumn(_splitterHitArea, 1);
        Grid.SetRowSpan(_splitterHitArea, 2);
        _splitterHitArea.PointerEntered += OnSplitterPointerEntered;
        _splitterHitArea.PointerExited += OnSplitterPointerExited;
        _splitterHitArea.PointerPressed += OnSplitterPressed;
        _splitterHitArea.PointerMoved += OnSplitterMoved;
        _splitterHitArea.PointerReleased += OnSplitterReleased;
        _splitterHitArea.PointerCaptureLost += OnSplitterCaptureLost;
        _splitterHitArea.KeyDown += OnSplitterKeyDown;
        AutomationProperties.SetName(_splitterHitArea, "调整 Copilot 宽度");
        _body.Children.Add(_splitterHitArea);
        _body.SetBackgroundKey("Brush.Transparent");

        // Starts at 488, which the body's first resize replaces with the rules' default unless a
        // width has been chosen by then.
        _chatWidth = 488;
        ChatColumnDefinition.Width = new GridLength(_chatWidth);
    }

    private void CompleteCopilotLayoutInitialization()
    {
        _body.SizeChanged += (_, _) =>
        {
            if (_closed)
            {
                return;
            }

            ApplyDefaultEmbeddedWidth();
            UpdateSplitConstraints();
            // Notification is skipped while a drag or layout animation is running.
            if (!_splitDragging && _layoutAnimation is null)
            {
                NotifyLayoutChanged();
            }
        };
        UpdateSplitConstraints();
    }

    private void ApplyDefaultEmbeddedWidth()
    {
        // The default is applied only until a width is chosen, never during a drag, and only after
        // the body has a width.
        if (_embeddedWidthChosen || _splitDragging || _body.Bounds.Width <= 0)
        {
            return;
        }

        double defaultWidth = ClampSidebarWidth(
            CopilotLayoutRules.GetDefaultEmbeddedWidth(_body.Bounds.Width));
        if (defaultWidth == _chatWidth)
        {
            return;
        }

        _chatWidth = defaultWidth;
        // The stored width is always updated, but the column changes only while chat is embedded
        // (split or web-docked), attached, and not animating.
        if (ProjectedCopilotLayoutMode == "split" || HasWebDockedFrame)
        {
            if (!_copilotDetached && _layoutAnimation is null)
            {
                ChatColumnDefinition.Width = new GridLength(defaultWidth);
            }
        }
    }

    private void NotifyLayoutChanged()
    {
        if (_closed)
        {
            return;
        }

        (string Mode, double WidthDip) state = (
            _layoutMode,
            _layoutMode == "split" ? SplitSidebarWidth : _chatWidth);
        if (!_layoutChangeGate.TryRecord(state.Mode, state.WidthDip))
        {
            return;
        }

        LayoutChanged?.Invoke(state);
        NotifyCopilotPresentationChanged();
    }

    private void NotifyCopilotPresentationChanged()
    {
        CopilotPanelSnapshot snapshot = CopilotSnapshot;
        // Raised only when the snapshot differs from the last one raised.
        if (_lastCopilotSnapshot == snapshot)
        {
            return;
        }

        _lastCopilotSnapshot = snapshot;
        CopilotPresentationChanged?.Invoke(snapshot);
    }
    public double TrySetSidebarWidth(double widthDip)
    {
        // Non-finite or non-positive widths are rejected by throwing; any other value is clamped
        // instead, e.g. 900 under a 640 limit returns 640.
        if (!double.IsFinite(widthDip) || widthDip <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthDip));
        }

        if (_closed)
        {
            // Disposal may outrace a caller that already passed the controller
            // guard. Return the last retained width instead of mutating UI.
            return _chatWidth;
        }

        if (_layoutMode == "split")
        {
            StopLayoutAnimation();
            CancelMiddlePaneResize();
        }

        // A width set through this method counts as chosen, so later body resizes leave it in
        // place.
        _embeddedWidthChosen = true;
        _chatWidth = ClampSidebarWidth(widthDip);
        UpdateSplitConstraints();
        // The column is written only while chat is embedded beside native content and attached;
        // otherwise just the stored width changes.
        if (_layoutMode == "split" || HasWebDockedFrame)
        {
            if (!_copilotDetached)
            {
                ChatColumnDefinition.Width = new GridLength(_chatWidth);
            }
        }

        NotifyLayoutChanged();
        return _chatWidth;
    }

    private double ApplyUserSidebarWidth(double widthDip, bool chosen = true)
    {
        // User resizes apply only in split mode with the copilot attached, no AI dialog open, and
        // a finite width; otherwise the stored width is returned unchanged.
        if (_closed || _copilotDetached || _layoutMode != "split" || _aiDialogOpen || !double.IsFinite(widthDip))
        {
            return _chatWidth;
        }

        StopLayoutAnimation();
        CancelMiddlePaneResize();
        // The live width is read first so it becomes the reference for UserWidthFloor.
        _chatWidth = SplitSidebarWidth;
        _embeddedWidthChosen = chosen;
        _chatWidth = ClampUserSidebarWidth(widthDip, _chatWidth);
        UpdateSplitConstraints();
        ChatColumnDefinition.Width = new GridLength(_chatWidth);
        NotifyLayoutChanged();
        return _chatWidth;
    }

    public double ResetEmbeddedWidth()
    {
        double measured = _body.Bounds.Width;
        // The negated comparison also catches NaN. With chosen false, later body resizes may still
        // replace the reset width.
        if (!(measured > 0))
        {
            return _chatWidth;
        }
        return ApplyUserSidebarWidth(
            CopilotLayoutRules.GetDefaultEmbeddedWidth(measured),
            chosen: false);
    }

    private double NudgeEmbeddedWidth(int direction, bool shift)
    {
        double step = CopilotLayoutRules.GetKeyboardResizeStep(shift);
        // Right arrow gives +1. When docked left, that grows the chat; when docked right, the sign
        // flips, so Right shrinks it.
        int outwardDirection = _copilotDockSide == CopilotDockSide.Left
            ? direction
            : -direction;
        return ApplyUserSidebarWidth(SplitSidebarWidth + (outwardDirection * step));
    }

    private void OnSplitterKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Left && e.Key != Key.Right)
        {
            return;
        }

        NudgeEmbeddedWidth(
            e.Key == Key.Right ? 1 : -1,
            e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    public void SetCopilotDockSide(CopilotDockSide side)
    {
        // Any value other than Left or Right is rejected by throwing.
        if (side is not (CopilotDockSide.Left or CopilotDockSide.Right))
        {
            throw new ArgumentOutOfRangeException(nameof(side));
        }

        if (_closed || _copilotDockSide == side)
        {
            return;
        }

        StopLayoutAnimation();
        CancelMiddlePaneResize();
        // The split width is captured before the columns swap so it carries over to the new side.
        if (!_copilotDetached && _layoutMode == "split" && !_splitDragging)
        {
            _chatWidth = SplitSidebarWidth;
        }

        _copilotDockSide = side;
        ApplyDockColumns();
        DockSideChanged?.Invoke(side);
        NotifyLayoutChanged();
        NotifyCopilotPresentationChanged();
    }

    private void ApplyDockColumns()
    {
        // Both side columns go back to unconstrained star sizing so limits set for the old side
        // don't carry over; the layout call that follows sets the real widths.
        foreach (int column in new[] { 0, 2 })
        {
            ColumnDefinition definition = _body.ColumnDefinitions[column];
            definition.MinWidth = 0;
            definition.MaxWidth = double.PositiveInfinity;
            definition.Width = new GridLength(1, GridUnitType.Star);
        }

        Grid.SetColumn(_nativeHeader, NativeColumn);
        Grid.SetColumn(_nativeCard, NativeColumn);
        Grid.SetColumn(_nativeCardOutline, NativeColumn);
        PlaceWebView();

        if (_copilotDetached)
        {
            ApplyDetachedLayout();
        }
        else
        {
            ApplyEmbeddedLayoutMode();
        }
    }

    private void PlaceWebView()
    {
        // In the history overlay, the web view is left-aligned at the peek width rather than
        // stretched.
        _webView.HorizontalAlignment = IsNativeHistoryOverlay
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Stretch;
        _webView.Width = IsNativeHistoryOverlay
            ? HistoryPeekWidth
            : double.NaN;
        Grid.SetColumn(_chatCardOutline, ChatColumn);
        RefreshContentCardFrames();
    }

    private void RefreshContentCardFrames()
    {
        // Exactly one of the content card and the native card is framed: the native card when chat
        // is embedded in split or web-docked.
        bool embeddedAiChat = !_copilotDetached
            && !_aiDialogOpen
            && ProjectedCopilotLayoutMode == "split";
        bool webDockedChat = HasWebDockedFrame;
        bool nativeChatFramed = embeddedAiChat || webDockedChat;
        // In overlay cases the web view spans all three columns; otherwise it sits in the chat
        // column only.
        bool overlayFramed = _aiDialogOpen || IsNativeHistoryOverlay || webDockedChat;
        Grid.SetColumn(_webView, overlayFramed ? 0 : ChatColumn);
        Grid.SetColumnSpan(_webView, overlayFramed ? 3 : 1);
        _contentCard.SetFramed(!nativeChatFramed);
        _contentCardOutline.IsVisible = !nativeChatFramed;
        _chatCardOutline.IsVisible = nativeChatFramed;
        _nativeCard.SetFramed(nativeChatFramed);
        _nativeCardOutline.IsVisible = nativeChatFramed;
        _webView.Margin = new Thickness(nativeChatFramed ? 1 : 0);
        // On the home page in "aiExpanded" mode the right padding is 8; everywhere else it is 10.
        double shellRightPadding = _layoutMode == "aiExpanded" && _activeShellPage == "home"
            ? 8
            : 10;
        _contentCard.Margin = new Thickness(0, 0, shellRightPadding,
            8);
        _contentCardOutline.Margin = _contentCard.Margin;
        // Web workspace columns are rewritten only in "aiExpanded" mode, attached and not
        // animating, so a running animation keeps control of the columns.
        if (_layoutMode == "aiExpanded" && !_copilotDetached && _layoutAnimation is null)
        {
            ApplyWebWorkspaceColumns();
        }
    }

    private void ApplyWebWorkspaceColumns()
    {
        bool frame = HasWebDockedFrame;
        // Web-docked chat gets its stored width, an 8-wide splitter and a star native column;
        // otherwise chat takes all the width and native gets none.
        ChatColumnDefinition.Width = frame
            ? new GridLength(_chatWidth)
            : new GridLength(1, GridUnitType.Star);
        _body.ColumnDefinitions[1].Width = new GridLength(frame ? 8 : 0);
        NativeColumnDefinition.Width = frame
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
    }

    public void SetCopilotDetached(bool detached)
    {
        if (_closed || _copilotDetached == detached)
        {
            return;
        }

        _layoutIntentRevision++;
        // Only an attached split layout has a live column width worth capturing before detaching.
        if (!_copilotDetached && _layoutMode == "split" && !_splitDragging)
        {
            _chatWidth = SplitSidebarWidth;
        }

        bool aiChatFrameWentAway = CancelLayoutAnimation();
        CancelMiddlePaneResize();
        _copilotDetached = detached;
        if (detached)
        {
            ApplyDetachedLayout();
        }
        else
        {
            ApplyEmbeddedLayoutMode();
        }

        // CopilotLayoutSettled is raised only when cancelling the animation removed the AI chat
        // frame; the presentation snapshot is always rechecked.
        if (aiChatFrameWentAway)
        {
            CopilotLayoutSettled?.Invoke();
        }

        NotifyCopilotPresentationChanged();
    }
}

/*
 * Drives a dedicated popup from a text input owned by the caller. The caller forwards focus, text
 * and key events, and the controller either shows the popup or pushes the new text into it. The
 * controller owns its own pipeline scoped to historyScopeId. When the caller's handler applies a
 * selection, the item is remembered and the input is cleared. Because clearing raises further text
 * events, a flag swallows the empty-text refresh until non-blank text arrives or a background
 * dispatcher post lifts it.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalvaRia.CompositeControl.KeyboardElf;

internal sealed class SecuritySearchController : ISecuritySearchController, IDisposable
{
    private readonly Guid _historyScopeId;
    private readonly RecentSearchStore _recentSearchStore;
    private readonly KeyboardElfPipeline _pipeline;
    private readonly KeyboardElf _widget;
    private Func<SecuritySearchSelection, bool>? _selectionHandler;
    private Control? _lastPlacementTarget;
    /// <summary>
    /// This flag is set while the controller is blanking the input itself;
    /// ShouldSuppressProgrammaticClearRefresh reads and clears it.
    /// </summary>
    private bool _suppressProgrammaticClearRefresh;

    public SecuritySearchController(
        Guid historyScopeId,
        RecentSearchStore recentSearchStore,
        SecuritySearchPopupPresentation? presentation = null)
    {
        presentation ??= new SecuritySearchPopupPresentation();

        _historyScopeId = historyScopeId;
        _recentSearchStore = recentSearchStore;
        _pipeline = new KeyboardElfPipeline(
            historyScopeId,
            recentSearchStore,
            new FuturesKeyboardElfDataProvider(),
            new ServerKeyboardElfDataProvider());

        _widget = new KeyboardElf();
        _widget.SetDataProvider(_pipeline);
        _widget.SetServerDataProvider(_pipeline);
        _widget.SetUseExternalSearchInput(true);
        _widget.SetMatchPlacementTargetWidth(presentation.MatchPlacementTargetWidth);

        if (presentation.ResultRowHorizontalInset is { } resultRowHorizontalInset)
        {
            _widget.SetResultRowHorizontalInset(resultRowHorizontalInset);
        }

        // Seamless mode requires a positive fixed height. A null or zero FixedHeight throws here,
        // before the item-selected callback is wired.
        if (presentation.SeamlessWithPlacementTarget)
        {
            if (presentation.FixedHeight is not > 0)
            {
                throw new ArgumentOutOfRangeException(nameof(presentation), "无缝面板模式必须提供大于 0 的固定高度。");
            }

            _widget.SetSeamlessPlacementSurface(presentation.FixedHeight.Value);
        }

        _widget.OnItemSelected(HandleItemSelected);
    }

    public bool IsPopupInteractionActive => _widget.IsPopupInteractionActive;

    public void SetFavoriteContext(Control? favoriteContext)
    {
        _widget.SetFavoriteContext(favoriteContext);
    }

    public void SetSelectionHandler(Func<SecuritySearchSelection, bool> selectionHandler)
    {
        _selectionHandler = selectionHandler ?? throw new ArgumentNullException(nameof(selectionHandler));
    }

    public void HandleFocused(Control placementTarget, string searchText)
    {
        _widget.HandleExternalInputFocusChanged(true);
        if (ShouldSuppressProgrammaticClearRefresh(searchText))
        {
            return;
        }

        ShowOrRefresh(placementTarget, searchText);
    }

    /// <summary>
    /// Losing focus also empties the input box, which arms the suppression flag.
    /// </summary>
    public void HandleLostFocus()
    {
        _widget.HandleExternalInputFocusChanged(false);
        ClearExternalInput();
    }

    public void HandleTextChanged(Control placementTarget, string searchText)
    {
        if (ShouldSuppressProgrammaticClearRefresh(searchText))
        {
            return;
        }

        ShowOrRefresh(placementTarget, searchText);
    }

    /// <summary>
    /// Returns false while suppressed, so the caller keeps the key. A navigation key pressed while
    /// the popup is hidden opens it before the widget sees the key.
    /// </summary>
    public bool HandleKeyDown(Control placementTarget, string searchText, KeyEventArgs e)
    {
        if (ShouldSuppressProgrammaticClearRefresh(searchText))
        {
            return false;
        }

        if (!_widget.IsVisible && e.Key is (Key.Down or Key.Up or Key.Tab or Key.Enter))
        {
            ShowOrRefresh(placementTarget, searchText);
        }

        return _widget.HandleKeyDown(e);
    }

    public void Hide()
    {
        _widget.HandleExternalInputFocusChanged(false);
        _widget.Hide();
    }

    /// <summary>
    /// Only the host window is released; the widget is not hidden first.
    /// </summary>
    public void Dispose()
    {
        _widget.ReleaseHostWindow();
    }

    private void ShowOrRefresh(Control placementTarget, string? searchText)
    {
        // The target is remembered so ClearExternalInput knows which text box to blank.
        _lastPlacementTarget = placementTarget;
        if (!_widget.IsVisible)
        {
            _widget.Show(placementTarget, searchText);
            return;
        }

        _widget.UpdateExternalSearch(searchText);
    }

    /// <summary>
    /// Missing items and null or bad securities are rejected before the handler runs. With no
    /// handler set, the result counts as not applied.
    /// </summary>
    private bool HandleItemSelected(KeyboardElfResultArgs args)
    {
        var item = args.SelectedItem;
        var security = item?.Security ?? Security.BadSecurity;
        if (item is null || Security.IsNullOrBad(security))
        {
            return false;
        }

        var selection = new SecuritySearchSelection(
            security,
            item.PrimaryText,
            item.CodeText);

        var applied = _selectionHandler?.Invoke(selection) ?? false;
        if (applied)
        {
            _recentSearchStore.Remember(_historyScopeId, item, 20);
            ClearExternalInput();
        }

        return applied;
    }

    /// <summary>
    /// Blanks the target itself if it is a TextBox. Otherwise it blanks the first TextBox among the
    /// target's visual descendants. It does nothing if no target was recorded or no text box is
    /// found.
    /// </summary>
    private void ClearExternalInput()
    {
        if (_lastPlacementTarget is null)
        {
            return;
        }

        if (_lastPlacementTarget is TextBox textBox)
        {
            SuppressProgrammaticClearRefresh();
            textBox.Text = string.Empty;
            return;
        }

        foreach (var child in _lastPlacementTarget.GetVisualDescendants().OfType<Control>())
        {
            if (child is not TextBox descendantTextBox)
            {
                continue;
            }

            SuppressProgrammaticClearRefresh();
            descendantTextBox.Text = string.Empty;
            return;
        }
    }

    /// <summary>
    /// Example: right after a clear, TextChanged with an empty string returns true and is ignored.
    /// TextChanged with "ab" drops the flag and returns false, so the refresh runs.
    /// </summary>
    private bool ShouldSuppressProgrammaticClearRefresh(string? searchText)
    {
        if (!_suppressProgrammaticClearRefresh)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            _suppressProgrammaticClearRefresh = false;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The Background-priority post also resets the flag. Without it, a clear that raises no text
    /// event would leave the flag set until the next non-blank text.
    /// </summary>
    private void SuppressProgrammaticClearRefresh()
    {
        _suppressProgrammaticClearRefresh = true;
        Dispatcher.UIThread.Post(
            () => { _suppressProgrammaticClearRefresh = false; },
            DispatcherPriority.Background);
    }
}

/*
 * Connects an external text input to a KeyboardElf popup that searches securities and
 * host-supplied actions. The constructor builds a pipeline over a local all-market provider, a
 * server provider and the recent-search store, then configures the widget from the presentation
 * options. The host forwards focus, text and key events, and ShowOrRefresh either shows the popup
 * at the placement target or pushes new text into it. Picks go through HandleItemSelected to the
 * action or selection handler. Accepted picks clear the input, and a flag keeps the resulting
 * blank-text event from reopening the popup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.KeyboardElf;

internal sealed class SecuritySearchController : ISecuritySearchController
{
    private readonly Guid _historyScopeId;
    private readonly RecentSearchStore _recentSearchStore;
    private readonly KeyboardElfPipeline _pipeline;
    private readonly AllMarketKeyboardElfDataProvider _localProvider;
    private readonly KeyboardElf _widget;
    /// <summary>
    /// Stays null until SetSelectionHandler is called, and while null every security pick counts as
    /// rejected.
    /// </summary>
    private Func<SecuritySearchSelection, bool>? _selectionHandler;
    private Func<string, bool>? _actionHandler;
    /// <summary>
    /// Updated by ShowOrRefresh, this is used to skip refreshing when the same target is refocused
    /// and to find the text box to clear.
    /// </summary>
    private Control? _lastPlacementTarget;
    /// <summary>
    /// True from a programmatic clear until the next background dispatcher pass, or until non-blank
    /// text arrives.
    /// </summary>
    private bool _suppressProgrammaticClearRefresh;

    public SecuritySearchController(
        Guid historyScopeId,
        RecentSearchStore recentSearchStore,
        SecuritySearchPopupPresentation? presentation = null,
        KeyboardElfSearchSourceMode sourceMode = default)
    {
        presentation ??= new SecuritySearchPopupPresentation();
        _historyScopeId = historyScopeId;
        _recentSearchStore = recentSearchStore;
        _localProvider = new AllMarketKeyboardElfDataProvider();
        // The same pipeline is given to the widget as both its data provider and its server data
        // provider.
        _pipeline = new KeyboardElfPipeline(historyScopeId, recentSearchStore, _localProvider, new ServerKeyboardElfDataProvider());
        _widget = new KeyboardElf
        {
            UseOwnedWindow = presentation.UseOwnedWindow,
        };
        _widget.SetDataProvider(_pipeline);
        _widget.SetServerDataProvider(_pipeline);
        _widget.SetSearchSourceMode(sourceMode);
        // The widget does not own the text box, so search text only reaches it through Show and
        // UpdateExternalSearch.
        _widget.SetUseExternalSearchInput(true);
        _widget.SetMatchPlacementTargetWidth(presentation.MatchPlacementTargetWidth);
        if (presentation.ResultRowHorizontalInset is { } resultRowHorizontalInset)
        {
            _widget.SetResultRowHorizontalInset(resultRowHorizontalInset);
        }

        if (presentation.SeamlessWithPlacementTarget)
        {
            // The pattern matches null as well as values of 0 or below, so a null, 0 or -5 height
            // throws and the .Value below is only read when it is positive.
            if (presentation.FixedHeight is not > 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(presentation),
                    "无缝面板模式必须提供大于 0 的固定高度。");
            }

            _widget.SetSeamlessPlacementSurface(presentation.FixedHeight.Value);
        }
        _widget.OnItemSelected(HandleItemSelected);
        // The input is cleared whenever the popup hides.
        _widget.OnHidden(ClearExternalInput);
    }

    public bool IsPopupInteractionActive => _widget.IsPopupInteractionActive;

    public void SetFavoriteContext(Control? favoriteContext)
    {
        _widget.SetFavoriteContext(favoriteContext);
    }

    public void SetSelectionHandler(Func<SecuritySearchSelection, bool>? selectionHandler)
    {
        _selectionHandler = selectionHandler
            ?? throw new ArgumentNullException(nameof(selectionHandler));
    }

    public void SetActions(
        IReadOnlyList<SecuritySearchAction> actions,
        Func<string, bool>? actionHandler)
    {
        ArgumentNullException.ThrowIfNull(actions);
        _actionHandler = actionHandler
            ?? throw new ArgumentNullException(nameof(actionHandler));
        // DistinctBy keeps the first action for each Id, and the new array replaces any earlier
        // one.
        _localProvider.Actions = actions
            .DistinctBy(static action => action.Id)
            .Select(static action =>
            {
                var (pinyin, allPinyin) = KeyboardElfPresentation.ResolveNameSpelling(action.Name);
                return new KeyboardElfItem
                {
                    Kind = KeyboardElfCandidateKind.Function,
                    ActionId = action.Id,
                    Name = action.Name,
                    Pinyin = pinyin,
                    AllPinyin = allPinyin,
                };
            })
            .ToArray();
    }

    public void HandleFocused(Control placementTarget, string searchText)
    {
        // Focus is reported before the suppression check, so the widget's focus state is updated
        // even when the refresh is skipped.
        _widget.HandleExternalInputFocusChanged(true);
        if (ShouldSuppressProgrammaticClearRefresh(searchText))
        {
            return;
        }

        // Refocusing the same visible target keeps the current results, while a different target
        // goes on to re-anchor the popup.
        if (_widget.IsVisible && ReferenceEquals(_lastPlacementTarget, placementTarget))
        {
            return;
        }

        ShowOrRefresh(placementTarget, searchText);
    }

    public void HandleLostFocus()
    {
        _widget.HandleExternalInputFocusChanged(false);
        // While the popup is still visible the text is kept; its hide callback clears it later.
        if (!_widget.IsVisible)
        {
            ClearExternalInput();
        }
    }

    public void HandleTextChanged(Control placementTarget, string searchText)
    {
        if (ShouldSuppressProgrammaticClearRefresh(searchText))
        {
            return;
        }

        ShowOrRefresh(placementTarget, searchText);
    }

    public bool HandleKeyDown(Control placementTarget, string searchText, KeyEventArgs e)
    {
        if (ShouldSuppressProgrammaticClearRefresh(searchText))
        {
            return false;
        }

        // Only navigation and confirm keys open a hidden popup so the widget can act on them;
        // typing opens it through HandleTextChanged.
        if (!_widget.IsVisible
            && (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Enter || e.Key == Key.Tab))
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

    public void Dispose()
    {
        // The selection handler is left in place, and only the action handler is dropped.
        _actionHandler = null;
        _widget.ReleaseHostWindow();
        _localProvider.Dispose();
    }

    private void ShowOrRefresh(Control placementTarget, string searchText)
    {
        _lastPlacementTarget = placementTarget;
        if (!_widget.IsVisible)
        {
            _widget.Show(placementTarget, searchText);
        }
        else
        {
            _widget.UpdateExternalSearch(searchText);
        }
    }

    private bool HandleItemSelected(KeyboardElfResultArgs args)
    {
        var item = args.SelectedItem;
        if (item?.Kind == KeyboardElfCandidateKind.Function)
        {
            // With no action handler the pick counts as rejected and the text is kept.
            bool accepted = _actionHandler?.Invoke(item.ActionId) ?? false;
            if (accepted)
            {
                ClearExternalInput();
            }

            return accepted;
        }

        // A missing item or security falls back to BadSecurity and is rejected.
        var security = item?.Security ?? Security.BadSecurity;
        if (item == null || Security.IsNullOrBad(security))
        {
            return false;
        }

        var selection = new SecuritySearchSelection(security, item.Name, item.CodeText);
        bool selected = _selectionHandler?.Invoke(selection) ?? false;
        if (selected)
        {
            // History is recorded only when the handler accepts the pick.
            _recentSearchStore.Remember(_historyScopeId, item);
            ClearExternalInput();
        }

        return selected;
    }

    private void ClearExternalInput()
    {
        if (_lastPlacementTarget is null)
        {
            return;
        }

        // A TextBox target is cleared directly, and otherwise the first TextBox among its visual
        // descendants is cleared.
        if (_lastPlacementTarget is TextBox inputControl)
        {
            // The flag is set before Text changes, so the text-changed event raised by the clear
            // already sees it.
            SuppressProgrammaticClearRefresh();
            inputControl.Text = string.Empty;
            return;
        }

        foreach (var textBox in _lastPlacementTarget
            .GetVisualDescendants()
            .OfType<Control>())
        {
            if (textBox is TextBox inputBox)
            {
                SuppressProgrammaticClearRefresh();
                inputBox.Text = string.Empty;
                break;
            }
        }
    }

    private bool ShouldSuppressProgrammaticClearRefresh(string searchText)
    {
        if (!_suppressProgrammaticClearRefresh)
        {
            return false;
        }

        // Non-blank text means real input arrived, so suppression ends at once and the text is
        // processed normally.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            _suppressProgrammaticClearRefresh = false;
            return false;
        }

        return true;
    }

    private void SuppressProgrammaticClearRefresh()
    {
        _suppressProgrammaticClearRefresh = true;
        // At Background priority this reset runs after pending input work, which covers the events
        // raised by the clear.
        Dispatcher.UIThread.Post(() => _suppressProgrammaticClearRefresh = false,
            DispatcherPriority.Background);
    }
}

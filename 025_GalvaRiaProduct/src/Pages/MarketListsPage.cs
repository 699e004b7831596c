/*
 * Shows one category grid at a time under a category tab bar, with two analysis charts that follow
 * the grid's selected security. Category grids are built on first use, cached per title, and
 * handed to the release callback on dispose. Each switch unbinds the previous grid's selection
 * event and subscribes to the new one. Each handler carries its title, view and generation number,
 * so late events from an old grid or a detached page are dropped. Securities the user picks are
 * remembered per category and win over live or default choices when the category returns, as long
 * as the grid's list still contains them.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Interface;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

internal sealed class MarketListsPage : UserControl, IDisposable, IMarketNavigationPage
{
    private readonly Dictionary<string, Control> _categoryViews = new(StringComparer.Ordinal);
    /// <summary>
    /// Last user-initiated security per category title; TryGetUserSelection deletes an entry once
    /// it is bad or missing from the grid's list.
    /// </summary>
    private readonly Dictionary<string, Security> _userSelections = new(StringComparer.Ordinal);
    private readonly Func<string, Control> _createGrid;
    private readonly Action<Control> _releaseGrid;
    private readonly HushenjingBodyHost _body = new();
    private readonly Control[] _charts;
    /// <summary>
    /// Last security applied to the charts; a chart that attaches later receives this value.
    /// </summary>
    private Security _selectedSecurity = Security.BadSecurity;
    private Control? _view;
    /// <summary>
    /// Removes the active grid's selection handler; set on each category switch and run by
    /// DeactivateTable.
    /// </summary>
    private Action? _unbind;
    private string? _activeCategoryTitle;
    /// <summary>
    /// Bumped on every category switch and on detach; handlers compare their captured value with it
    /// to reject stale events.
    /// </summary>
    private int _selectionGeneration;
    /// <summary>
    /// Turns true on the first attach and stays true, separating the first attach from
    /// reattachments.
    /// </summary>
    private bool _wasAttached;
    private bool _disposed;

    internal FxOverflowTabBar Navigation { get; }
    internal Control? ActiveCategoryView => _view;
    /// <summary>
    /// True only when every chart is visible, which ApplySecurity allows only for a good security.
    /// </summary>
    internal bool HasVisibleAnalysisCharts => _charts.All(static chart => chart.IsVisible);
    internal IReadOnlyList<Control> AnalysisCharts => _charts;

    public MarketListsPage(IReadOnlyList<string> titles, Func<string, Control> createGrid,
        Func<Control> createTrend, Func<Control> createDay, Action<Control> releaseGrid,
        MarketWorkspaceThemeResources? themeResources = null, bool showNavigationBottomDivider = true)
    {
        _createGrid = createGrid;
        _releaseGrid = releaseGrid;
        _charts = [createTrend(), createDay()];
        _body.SetAnalysisVisible(true);
        _body.AnalysisHost.Child = new MarketAnalysisCharts(_charts[0], _charts[1]);

        Navigation = MarketNavigationTabs.Create(titles);
        // Hidden when there is a single category, yet it still holds the selection that drives the
        // view.
        Navigation.IsVisible = titles.Count > 1;

        foreach (Control chart in _charts)
            chart.AttachedToVisualTree += (_, _) => ApplySecurity(chart, _selectedSecurity);

        AttachedToVisualTree += (_, _) => OnAttachedToVisualTree();
        DetachedFromVisualTree += (_, _) => OnDetachedFromVisualTree();

        Navigation.SelectionChanged += OnCategoryChanged;

        var shell = new FxDockPanel();
        if (themeResources is null)
            shell.SetBackgroundKey("Brush.SurfaceSecondary");
        else
            shell.Background = themeResources.CategoryContentBrush;
        Control categories = MarketNavigationTabs.WithBottomDivider(Navigation, showNavigationBottomDivider);
        DockPanel.SetDock(categories, Dock.Top);
        shell.Children.Add(categories);
        shell.Children.Add(_body);
        Content = shell;

        // Builds and shows the first category immediately; titles must not be empty.
        SelectCategory(titles[0]);
    }

    public IReadOnlyList<string> NavigationPath
        => [Navigation.SelectedItem as string ?? string.Empty];

    public bool Navigate(IReadOnlyList<string> path)
    {
        if (path.Count == 0)
            return true;
        // Only a one-element path naming an existing category is accepted; the switch itself
        // happens through OnCategoryChanged.
        if (path.Count != 1 || !Navigation.ItemsSource!.Cast<string>().Contains(path[0]))
            return false;
        Navigation.SelectedItem = path[0];
        return true;
    }

    private void OnCategoryChanged(object? sender, EventArgs e)
    {
        if (!_disposed && Navigation.SelectedItem is string title)
            SelectCategory(title);
    }

    private void SelectCategory(string title)
    {
        // A fresh generation makes every handler bound for an earlier switch stale.
        int generation = ++_selectionGeneration;
        // The previous grid is unbound and removed first, so none of its events reach the charts
        // during the switch.
        DeactivateTable();
        if (!_categoryViews.TryGetValue(title, out Control? categoryView))
            _categoryViews.Add(title, categoryView = _createGrid(title));

        _view = categoryView;
        _activeCategoryTitle = title;
        // A board view wraps its grid, so selection interfaces are looked up on the inner grid
        // control.
        Control grid = _view is MarketBoardView board ? board.GridControl : _view;
        // For a grid that reports one selected security, the order is stored user choice, then the
        // grid's live selection, then the first good security of its full list, else no security,
        // which hides the charts.
        if (grid is ISecuritySelectionObservable observable)
        {
            EventHandler<SecuritySelectionChangedEventArgs> handler = (_, e) =>
            {
                if (IsCurrentCategory(title, categoryView, generation)
                    && Security.IsGood(e.Security))
                    SelectSecurity(e.Security);
            };
            observable.SecuritySelectionChanged += handler;
            _unbind = () => observable.SecuritySelectionChanged -= handler;
            Security liveSecurity = observable.SelectedSecurity;
            if (TryGetUserSelection(title, grid, out Security userSecurity))
                SelectSecurity(userSecurity);
            else if (Security.IsGood(liveSecurity))
                SelectSecurity(liveSecurity);
            else if (TryGetPrimaryListDefaultSecurity(grid, out Security defaultSecurity))
                SelectSecurity(defaultSecurity);
            else
                SelectSecurity(Security.BadSecurity);
        }
        else if (grid is ISecurityGridSelectionInterface selection)
        {
            // First-row auto-selection is off when a user choice will be restored, and limited to
            // once only when nothing is selected yet.
            bool hasUserSelection = TryGetUserSelection(title, grid, out Security userSecurity);
            selection.AutoSelectedFirstSecurity = !hasUserSelection;
            selection.AutoSelectedOnlyOnce = !hasUserSelection && selection.SelectedSecurities.Count == 0;
            EventHandler handler = (_, e) => OnGridSelectionChanged(title, categoryView, grid, selection, generation, e);
            selection.SecuritySelectionChanged += handler;
            _unbind = () => selection.SecuritySelectionChanged -= handler;
            Security liveSecurity = selection.SelectedSecurities.FirstOrDefault() ?? Security.BadSecurity;
            // Unlike the branch above, the list default is preferred over the live selection, and
            // a user choice is also written back into the grid.
            if (hasUserSelection)
                RestoreUserSelection(selection, userSecurity);
            else if (TryGetPrimaryListDefaultSecurity(grid, out Security defaultSecurity))
                SelectSecurity(defaultSecurity);
            else if (Security.IsGood(liveSecurity))
                SelectSecurity(liveSecurity);
            else
                SelectSecurity(Security.BadSecurity);
        }
        else
        {
            // A grid with no selection interface only ever gets its list default.
            if (TryGetPrimaryListDefaultSecurity(grid, out Security defaultSecurity))
                SelectSecurity(defaultSecurity);
            else
                SelectSecurity(Security.BadSecurity);
        }
        // The view goes into the host only after the charts have been set for it.
        _body.TableHost.Content = _view;
    }

    private void OnGridSelectionChanged(string title, Control categoryView, Control grid,
        ISecurityGridSelectionInterface selection, int generation, EventArgs args)
    {
        // Events from a grid that is no longer active, from an older generation, or from a
        // detached page are ignored.
        if (!IsCurrentCategory(title, categoryView, generation))
            return;
        SecuritySelectionSource source = (args as SelectedSecuritiesArgs)?.SelectionSource
            ?? SecuritySelectionSource.Unknown;
        // The event's own non-empty list wins, otherwise the grid's current selection is read; a
        // bad result leaves the charts untouched.
        Security security = (args as SelectedSecuritiesArgs)?.SelectedSecurities is { Count: > 0 } argsSecurities
            ? argsSecurities.FirstOrDefault() ?? Security.BadSecurity
            : selection.SelectedSecurities.FirstOrDefault() ?? Security.BadSecurity;
        if (!Security.IsGood(security))
            return;

        // Direct interaction, external navigation, panel linkage and similarity all count as user
        // choices; these are stored and applied without checking displayed rows.
        if (IsUserInitiated(source))
        {
            _userSelections[title] = security;
            // A user selection makes the current grid authoritative. Without this,
            // a later switch can rebuild the grid and let its first-row default win.
            selection.AutoSelectedFirstSecurity = false;
            selection.AutoSelectedOnlyOnce = false;
            SelectSecurity(security);
            return;
        }

        if (grid is ISecurityGrid displayed)
        {
            // With no displayed rows, fall back to the list default unless a user
            // selection is still valid.
            if (displayed.DisplayedSecurities.Count == 0)
            {
                // With no stored choice, the charts show the list default, or clear if the full
                // list is empty too; a valid stored choice leaves the charts as they are.
                if (!TryGetUserSelection(title, grid, out _)
                    && TryGetPrimaryListDefaultSecurity(grid, out Security displayedDefault))
                    SelectSecurity(displayedDefault);
                else if (!TryGetUserSelection(title, grid, out _))
                    SelectSecurity(Security.BadSecurity);
                return;
            }
            // Ignore a stale selection that is not among the rows currently on screen.
            if (!displayed.DisplayedSecurities.Contains(security))
                return;
        }
        // A valid stored choice overrides an automatic selection and is pushed back into both grid
        // and charts.
        if (TryGetUserSelection(title, grid, out Security userSecurity))
            RestoreUserSelection(selection, userSecurity);
        else
            SelectSecurity(security);
    }

    private void RestoreUserSelection(ISecurityGridSelectionInterface selection, Security security)
    {
        // The grid is written only when the security is not already among its selected ones.
        if (!selection.SelectedSecurities.Contains(security))
            selection.SetSelectedSecurity(security);
        // Also resynchronize the charts, which may not receive a grid selection event.
        SelectSecurity(security);
    }

    private static bool IsUserInitiated(SecuritySelectionSource source)
        => source is SecuritySelectionSource.UserInteraction or SecuritySelectionSource.ExternalNavigation
            or SecuritySelectionSource.PanelLinkageSync or SecuritySelectionSource.Similarity;

    private bool TryGetUserSelection(string title, Control grid, out Security security)
    {
        // True only for a stored good security still in the grid's list; every other case deletes
        // the entry, so a stale choice is dropped for good.
        if (_userSelections.TryGetValue(title, out security)
            && Security.IsGood(security)
            && IsSecurityAvailableInCurrentList(grid, security))
            return true;
        _userSelections.Remove(title);
        security = Security.BadSecurity;
        return false;
    }

    private static bool IsSecurityAvailableInCurrentList(Control grid, Security security)
    {
        // Controls that expose no security lists accept any stored security.
        if (grid is not ISecurityGrid displayedGrid)
            return true;
        // An unknown or empty list does not invalidate the selection.
        IReadOnlyList<Security>? universe = GetCurrentFullSecurityList(displayedGrid);
        return universe is null || universe.Count == 0 || universe.Contains(security);
    }

    private static bool TryGetPrimaryListDefaultSecurity(Control grid, out Security security)
    {
        // The default is the first good security of the full list, not of the displayed rows;
        // non-grid controls have none.
        Security? first = grid is ISecurityGrid displayedGrid
            ? (GetCurrentFullSecurityList(displayedGrid)?.FirstOrDefault(Security.IsGood))
            : null;
        if (first is not null && Security.IsGood(first))
        {
            security = first;
            return true;
        }
        security = Security.BadSecurity;
        return false;
    }

    private static IReadOnlyList<Security>? GetCurrentFullSecurityList(ISecurityGrid grid)
    {
        // Local securities take precedence; an empty cached list is returned as null, so callers
        // treat empty and unknown alike.
        if (grid.LocalSecurities.Count > 0)
            return grid.LocalSecurities;
        var cached = grid.CachedFullSecurityList;
        return cached is { Count: > 0 } ? cached : null;
    }

    private bool IsCurrentCategory(string title, Control categoryView, int generation)
        => !_disposed
            && _selectionGeneration == generation
            && string.Equals(_activeCategoryTitle, title, StringComparison.Ordinal)
            && ReferenceEquals(_view, categoryView)
            // After the first attach, only a page that is attached publishes selections.
            && (!_wasAttached || this.IsAttachedToVisualTree());

    private void OnAttachedToVisualTree()
    {
        // Only a reattachment re-runs the category selection.
        bool readyAfterInitialAttach = _wasAttached;
        _wasAttached = true;
        // The first attach only repairs the charts. Later attaches re-run SelectCategory because
        // detaching bumped the generation, which leaves the old handlers stale until they are
        // rebound.
        if (!readyAfterInitialAttach)
        {
            SyncActiveSecurity();
            return;
        }

        if (_activeCategoryTitle is { } title)
            SelectCategory(title);
        else
            SyncActiveSecurity();
    }

    private void OnDetachedFromVisualTree()
    {
        // Invalidate selection callbacks started before detaching.
        _selectionGeneration++;
        // Stops the off-screen grid from auto-selecting its first row; SelectCategory re-enables
        // it on reattach for selection-list grids.
        SetActiveGridAutoSelection(false);
    }

    // Repair the charts' security from the active grid's current state.
    private void SyncActiveSecurity()
    {
        if (_view is null)
            return;
        Control grid = _view is MarketBoardView boardView ? boardView.GridControl : _view;
        Security liveSecurity = grid is ISecuritySelectionObservable observable
            ? observable.SelectedSecurity
            : grid is ISecurityGridSelectionInterface selection
            ? selection.SelectedSecurities.FirstOrDefault() ?? Security.BadSecurity
            : Security.BadSecurity;
        // A live selection beats the list default only for observable grids; for selection-list
        // grids the default comes first, as in SelectCategory.
        if (TryGetUserSelection(_activeCategoryTitle ?? string.Empty, grid, out Security userSecurity))
            SelectSecurity(userSecurity);
        else if (grid is ISecuritySelectionObservable && Security.IsGood(liveSecurity))
            SelectSecurity(liveSecurity);
        else if (TryGetPrimaryListDefaultSecurity(grid, out Security defaultSecurity))
            SelectSecurity(defaultSecurity);
        else if (Security.IsGood(liveSecurity))
            SelectSecurity(liveSecurity);
        else
            SelectSecurity(Security.BadSecurity);
    }

    private void SelectSecurity(Security security)
    {
        if (_disposed)
            return;
        // Stored even while charts are detached, so their attach handler can apply it later.
        _selectedSecurity = security;
        foreach (Control chart in _charts)
            ApplySecurity(chart, security);
    }

    private static void ApplySecurity(Control chart, Security security)
    {
        bool active = Security.IsGood(security);
        // A bad security hides the charts; the value is pushed only to attached settable charts,
        // and only when it differs.
        chart.IsVisible = active;
        if (chart.IsAttachedToVisualTree() && chart is ISecuritySettable settable
            && settable.security != security)
            settable.security = security;
    }

    private void DeactivateTable()
    {
        // Auto-selection is switched off before unbinding so the outgoing grid stops selecting on
        // its own.
        SetActiveGridAutoSelection(false);
        _unbind?.Invoke();
        _unbind = null;
        _body.TableHost.Content = null;
        _view = null;
    }

    private void SetActiveGridAutoSelection(bool enabled)
    {
        // Only the active category grid auto-selects.
        if ((_view is MarketBoardView boardView ? boardView.GridControl : _view) is ISecurityGridSelectionInterface selection)
            selection.AutoSelectedFirstSecurity = enabled;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // After this flag is set, SelectSecurity and the selection handlers do nothing, and
        // repeated calls return early.
        _disposed = true;
        Navigation.SelectionChanged -= OnCategoryChanged;
        DeactivateTable();
        // Every cached category grid, not only the active one, goes to the release callback.
        foreach (Control categoryView in _categoryViews.Values)
            _releaseGrid(categoryView);
        _categoryViews.Clear();
        _userSelections.Clear();
        _body.Dispose();
        _body.AnalysisHost.Child = null;
    }
}

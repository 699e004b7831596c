/*
 * Provides the small helper objects that the page's tab bars, security grids, concept cards and
 * rotation controls use as event handlers. Each helper holds a reference to the page plus a few
 * controls, reads and writes the page's private fields, and calls back into page methods such as
 * SelectSecurity, ApplyMemberFilter, PersistRotationState and RefreshRotationMembers. Grid and
 * card helpers record the table generation or sector version that was current when they were made.
 * They drop any event that arrives after the page is disposed or after that value has moved on, so
 * handlers from a replaced table or sector list cannot change the current selection.
 */
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
{
    private sealed partial record ConceptCatalog;

    /// <summary>
    /// Bundles the delegates that create and release the page's grids, panorama and charts, plus
    /// the one that supplies the quote core.
    /// </summary>
    internal sealed record Hooks(
        Func<HushenjingTableSpec, string, MarketBoardView> CreateGrid,
        Func<Control> CreatePanorama,
        Func<Control> CreateTrendChart,
        Func<Control> CreateDayChart,
        Func<Control> CreateSectorChart,
        Func<IQuoteDataCore> QuoteCore,
        Action<MarketBoardView> ReleaseGrid,
        Action<Control> ReleasePanorama);

    private static class ConceptPartFilters
    {
        /// <summary>
        /// Gives a filter item that carries only the part's name and member list, with no security
        /// and no block.
        /// </summary>
        internal static HushenjingFilterItem ToFilterItem(ConceptPart part) => new(part.Name, (Security?)null, (Block?)null, part.Members);
    }

    /// <summary>
    /// Holds one tab bar's state; labels and titles are parallel, so a label's index in labels is
    /// the index of its title.
    /// </summary>
    private sealed class BoardTabBarClosure
    {
        public NavLevel level;
        public HushenjingListsPage page;
        public FxOverflowTabBar tabs;
        public string[] labels;
        public IReadOnlyList<string> titles;
        public string selected;
        public Action<string> onSelected;

        internal string BoardTabLabel(string title)
        {
            // The suffix is added only on the third level when the resolved layout is Unavailable,
            // so a label can differ from its title and must be mapped back through labels.
            bool unavailable = level == NavLevel.Third && HushenjingListModel.Resolve(page._sectionId, title, page._sectorKind).Layout == HushenjingListLayout.Unavailable;
            return unavailable ? title + "（暂未支持）": title;
        }

        internal void SelectionChanged(object? _, EventArgs __)
        {
            if (tabs.SelectedItem is not string label)
                return;
            int index = Array.IndexOf(labels, label);
            // A null selected counts as the first title, so with titles ["A","B"] and nothing
            // selected, picking "A" fires nothing while picking "B" calls onSelected("B").
            if (index >= 0 && titles[index] != (selected ?? titles[0]))
                onSelected(titles[index]);
        }
    }

    /// <summary>
    /// Per-grid selection handler; generation is the page's table generation when this grid was
    /// built, and any later rebuild makes this instance stale.
    /// </summary>
    private sealed class BoardGridSelection
    {
        public int generation;
        public ISecurityGrid grid;
        public HushenjingListsPage page;
        public ISecurityGridSelectionInterface selection;
        public EventHandler initialRows;
        public MarketBoardView view;
        public bool sharesIpoChart;
        public Action securityRefresh;

        internal void SecuritySelected(object? _, EventArgs args)
        {
            // Events after disposal or from a grid of an older table build are dropped.
            if (page._disposed || generation != page._tableGeneration)
                return;
            // PageInternalSelection is the source SelectInitialSecurity uses, so its echo is
            // skipped; that method already calls SelectSecurity itself.
            if (args is SelectedSecuritiesArgs selected &&
                selected.SelectionSource is SecuritySelectionSource.PageInternalSelection)
                return;
            // A PointMovie selection does not replace an existing page selection; when the IPO
            // chart is shared, this grid's highlight is cleared instead.
            if (args is SelectedSecuritiesArgs { SelectionSource: SecuritySelectionSource.PointMovie } && !Security.IsNullOrBad(page._selectedSecurity))
            {
                if (sharesIpoChart)
                    selection.ClearSelection();
                return;
            }
            Security security = selection.SelectedSecurities.FirstOrDefault() ?? Security.BadSecurity;
            // With a shared chart, a real selection in one view clears the selection in every
            // other view, so only one grid shows a highlighted row.
            if (sharesIpoChart && !Security.IsNullOrBad(security))
            {
                foreach (MarketBoardView otherView in page._views)
                {
                    if (otherView != view && otherView.GridControl is ISecurityGridSelectionInterface otherSelection)
                        otherSelection.ClearSelection();
                }
            }
            // An empty selection reaches the page as BadSecurity.
            page.SelectSecurity(security, generation);
        }

        internal void GridPointerReleased(object? _, global::Avalonia.Input.PointerReleasedEventArgs e)
        {
            // Click refresh applies only to the "hs.all-a" section and the left mouse button.
            if (page._sectionId != "hs.all-a" || e.InitialPressMouseButton != global::Avalonia.Input.MouseButton.Left)
                return;
            // The delegate is created on first use and then reused; posting reads the selection
            // only after this pointer event has finished.
            Dispatcher.UIThread.Post(securityRefresh ??= RefreshReleasedSecurity);
        }

        private void RefreshReleasedSecurity()
        {
            if (page._disposed || generation != page._tableGeneration)
                return;
            Security security = selection.SelectedSecurities.FirstOrDefault() ?? Security.BadSecurity;
            // Skipped when the grid's selection equals the page's current security, so repeated
            // clicks on one row do not select it again.
            if (!Security.IsNullOrBad(security) && security != page._selectedSecurity)
                page.SelectSecurity(security, generation);
        }

        internal void RowsChanged(object? _, EventArgs __) => SelectInitialRow();

        /// <summary>
        /// Waits until the grid shows rows, then detaches the stored initialRows handler so the
        /// initial pick is scheduled once for this table.
        /// </summary>
        internal void SelectInitialRow()
        {
            if (page._disposed || generation != page._tableGeneration)
                return;
            if (grid.DisplayedSecurities.Count == 0)
                return;
            grid.SecuritiesStateChanged -= initialRows;
            Dispatcher.UIThread.Post(SelectInitialSecurity);
        }

        private void SelectInitialSecurity()
        {
            // Checked again after the post, because the user may have selected a security in the
            // meantime.
            if (page._disposed || generation != page._tableGeneration || !Security.IsNullOrBad(page._selectedSecurity))
                return;
            // An existing grid selection wins; otherwise the first displayed row is used.
            Security security = selection.SelectedSecurities.FirstOrDefault() ?? grid.DisplayedSecurities.FirstOrDefault() ?? Security.BadSecurity;
            if (Security.IsNullOrBad(security))
                return;
            // Marked PageInternalSelection so SecuritySelected ignores the grid's echo, then the
            // page is told directly.
            selection.SetSelectedSecurity(security, -1, SecuritySelectionSource.PageInternalSelection);
            page.SelectSecurity(security, generation);
        }
    }

    /// <summary>
    /// Carries one card's part and button so a click can be forwarded to the builder's Select.
    /// </summary>
    private sealed class ConceptCardClick
    {
        public ConceptPart part;
        public FxButton button;
        public ConceptCardBuilder owner;

        internal void Clicked(object? _, RoutedEventArgs e) => owner.Select(part, button);
    }

    /// <summary>
    /// Builds concept cards into cards and keeps every button in buttons for highlighting; version
    /// ties the cards to one sector load.
    /// </summary>
    private sealed class ConceptCardBuilder
    {
        public HushenjingListsPage page;
        public bool isIndustry;
        public long version;
        public List<FxButton> buttons;
        public FxStackPanel cards;

        internal void Select(ConceptPart part, FxButton selected)
        {
            // Clicks on cards from an older sector load are ignored.
            if (page._disposed || !page._sectorVersion.IsCurrent(version))
                return;
            // A null part stands for the whole parent sector.
            page._selectedConceptPart = part;
            foreach (FxButton button in buttons)
            {
                // Every button is rebound: the chosen one gets the active surface and a
                // transparent border, and the rest get the secondary surface and the Border12
                // border.
                button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension(button == selected ? "Brush.SurfaceActive" : "Brush.SurfaceSecondary"));
                button.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension(button == selected ? "Brush.Transparent" : "Brush.Border12"));
            }
            // The member filter and the rotation members are recomputed for the new part before
            // the title is updated.
            page.ApplyMemberFilter(page._memberFilter);
            page.RefreshRotationMembers();
            if (page._constituentTitle is { })
                page._constituentTitle.Text = part == null
                    ? HushenjingListModel.ConstituentTitle(page._conceptParentName, page._sectorMembers.Count)
                    : HushenjingListModel.ConstituentTitle(part.Name, part.Members.Count);
        }

        /// <summary>
        /// Returns the card's text blocks so the caller can later replace the "--" placeholders
        /// with live values.
        /// </summary>
        internal (FxButton Button, FxTextBlock Label, FxTextBlock LeftTail, FxTextBlock RightTail, FxTextBlock BottomTail) CreateCard(ConceptPart part)
        {
            FxTextBlock leftTail = new() { Text = "--" };
            leftTail.SetForegroundKey("Brush.TextSecondary");
            FxGrid top = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
            };
            FxTextBlock name = new() { Text = part == null ? "--（--）" : $"{part.Name}（{part.Members.Count}）" };
            // For an industry card with a part, the button shows only the name text and none of
            // the tail rows.
            bool industryParent = isIndustry && part != null;
            if (!industryParent)
                top.Children.Add(name);
            FxTextBlock rightTail = new() { Text = "--:--" };
            rightTail.SetForegroundKey("Brush.TextSecondary");
            Grid.SetColumn(rightTail, 1);
            top.Children.Add(rightTail);
            FxGrid bottom = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
            };
            bottom.Children.Add(leftTail);
            FxTextBlock count = new() { Text = "--家涨停" };
            count.SetForegroundKey("Brush.DataRise");
            Grid.SetColumn(count, 1);
            bottom.Children.Add(count);
            FxStackPanel? content = industryParent ? null : new()
            {
                Spacing = 2,
                Children = { top, bottom },
            };
            FxButton button = new()
            {
                Content = industryParent ? name : content,
                Variant = GalvaRiaButtonVariant.Ghost,
                Height = 48,
                MinWidth = 166,
                Padding = new Thickness(8, 4),
                BorderThickness = new Thickness(1),
            };
            // The accessible name is the visible name, such as "Name（12）".
            AutomationProperties.SetName(button, name.Text);
            // The null-part card is created already highlighted, matching the default of no part
            // selected.
            button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension(part == null ? "Brush.SurfaceActive" : "Brush.SurfaceSecondary"));
            button.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension(part == null ? "Brush.Transparent" : "Brush.Border12"));
            button.Click += (_, _) => Select(part, button);
            buttons.Add(button);
            cards!.Children.Add(button);
            return (button, name, leftTail, rightTail, count);
        }
    }

    private sealed class QuoteValueLookup
    {
        public Dictionary<string, double>? quoteValues;

        /// <summary>
        /// Gives null when the dictionary is unset or the key is missing, so a missing quote is
        /// kept apart from a zero value.
        /// </summary>
        internal double? RequiredQuote(string key) => quoteValues != null && quoteValues.TryGetValue(key, out double value) ? value : null;
    }

    private sealed class TradingDayDistance
    {
        public DateTime? previous;

        /// <summary>
        /// Order does not matter: days two apart give 2 × TimeSpan.TicksPerDay either way; previous
        /// must have a value.
        /// </summary>
        internal long PreviousDistance(DateTime day) => Math.Abs((day - previous!.Value).Ticks);
    }

    private sealed class RotationDateControls
    {
        public HushenjingListsPage page;
        public FxComboBox tradingMode;
        public FxButton info;

        /// <summary>
        /// Only dates listed in _rotationSelectableDates can be picked, compared by date with the
        /// time dropped.
        /// </summary>
        internal bool IsDateEnabled(DateTime day) => Array.IndexOf(page._rotationSelectableDates, day.Date) >= 0;

        internal void SelectedValueChanged(object? _, DateTime? selected)
        {
            // Skips programmatic date updates, latest-only mode, a cleared value and dates that
            // cannot be selected.
            if (page._updatingRotationDate || page._rotationOnlyLatest || selected is not DateTime day || Array.IndexOf(page._rotationSelectableDates, day.Date) < 0)
                return;
            // The new date is stored, the notice is hidden, and then the state is persisted, the
            // trading date shown is updated and the members are refreshed, in that order.
            page._rotationSelectedDate = day.Date;
            if (page._rotationDateNotice != null)
                page._rotationDateNotice.IsVisible = false;
            page.PersistRotationState();
            page.UpdateRotationTradingDate();
            page.RefreshRotationMembers();
        }

        /// <summary>
        /// Steps the rotation date back by one; NextClicked steps it forward.
        /// </summary>
        internal void PreviousClicked(object _, RoutedEventArgs unused) => page.MoveRotationTradingDate(-1);

        internal void NextClicked(object _, RoutedEventArgs unused) => page.MoveRotationTradingDate(1);

        internal void TradingModeSelectionChanged(object? _, SelectionChangedEventArgs unused)
        {
            if (tradingMode.SelectedIndex < 0)
                return;
            // Index 0 means latest-only mode; any other index uses the chosen date.
            page._rotationOnlyLatest = tradingMode.SelectedIndex == 0;
            page.PersistRotationState();
            page.UpdateRotationTradingDate();
            page.RefreshRotationMembers();
        }

        /// <summary>
        /// Toggles the info tooltip open and closed on each click.
        /// </summary>
        internal void InfoClicked(object? _, RoutedEventArgs unused) => ToolTip.SetIsOpen(info, !ToolTip.GetIsOpen(info));
    }

    private sealed class RotationHeaderControls
    {
        public HushenjingListsPage page;
        public FxComboBox span;
        public FxComboBox metric;
        public FxButton more;
        public FxContextMenu moreMenu;
        public FxMenuItem showConstituents;
        public FxComboBox side;
        public FxTextBox searchBox;

        internal void SpanSelectionChanged(object? _, SelectionChangedEventArgs unused)
        {
            if (span.SelectedIndex < 0)
                return;
            // The span combo's index maps straight into RotationDayChoices, so its items must
            // follow that order.
            page._rotationDays = HushenjingListModel.RotationDayChoices[span.SelectedIndex];
            page.PersistRotationState();
            // A span change only redraws, while a metric change reloads data through
            // StartRotationLoad.
            page.RenderRotation();
        }

        internal void MetricSelectionChanged(object? _, SelectionChangedEventArgs unused)
        {
            // Picking the metric already in use does nothing, so no needless reload starts.
            if (metric.SelectedIndex < 0 || metric.SelectedIndex == page._rotationMetricIndex)
                return;
            page._rotationMetricIndex = metric.SelectedIndex;
            page.PersistRotationState();
            page.StartRotationLoad();
        }
    }
}

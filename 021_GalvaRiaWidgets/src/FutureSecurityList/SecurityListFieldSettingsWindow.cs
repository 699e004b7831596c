/*
 * Lets the user choose and order the fields a list shows, for each of several field-config
 * providers. Providers are grouped by group title into tabs on the left rail. When a group holds
 * more than one provider, chips above the designer switch between them. The active provider fills
 * two observable collections, each bound to a ListBox: fields not shown and fields shown. A field
 * moves between them by its leading button or by a pointer drag with a ghost and an insert bar.
 * After each edit the freeze-line separator is re-placed, button states and headers are refreshed,
 * and the configurable keys (plus the frozen count for editable providers) go straight to the
 * provider's Save. Order-only providers hide the not-shown panel and put every catalog field in
 * the shown list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.UI;
using GalvaRia.Widgets.FieldSettings;

namespace GalvaRia.Widgets.FutureSecurityList;

/// <summary>
/// A fixed-size window, built around one list of providers given at construction; the provider list
/// cannot be empty.
/// </summary>
internal sealed class SecurityListFieldSettingsWindow : GalvaRiaWindow
{
    /// <summary>
    /// A pressed block turns into a drag only once the pointer moves at least this far on either
    /// axis from the press point. A move of (3,4) stays a pending click, while (5,0) or (0,-6)
    /// starts the drag.
    /// </summary>
    private const double DragStartThreshold = 5;
    private const double TitleBarHeight = 36;
    private const double FieldItemHeight = 32;
    private const double FieldItemVerticalMargin = 1;
    private const double FieldItemInnerGap = 6;
    private const double PanelHeaderBarHeight = 32;
    private const double FooterTopPadding = 8;
    /// <summary>
    /// Frozen-column counts are kept in 0..10 by ClampFrozenColumnCount; the stepper maximum uses
    /// the same upper bound.
    /// </summary>
    private const int FrozenColumnCountMinimum = 0;
    private const int FrozenColumnCountMaximum = 10;
    private const double FrozenColumnCountEditorWidth = 64;
    private const double SecondaryTabChipHeight = 21;
    private const double LeadingActionButtonSize = 20;
    private const double LeadingActionGlyphSize = 12;
    private const double HoverActionButtonSize = 20;
    private const double HoverActionGlyphSize = 16;
    private const double DragGhostOpacity = 0.8;
    private const double FieldPanelMinWidth = 152;
    private const double DialogWidth = 480;
    private const double DialogHeight = 560;
    /// <summary>
    /// A shown field whose display name equals one of these, compared ordinally, is protected.
    /// CanRemoveVisibleField then never lets it leave the shown list, by button or by drop.
    /// </summary>
    private static readonly HashSet<string> ProtectedVisibleFieldDisplayNames =
    new(StringComparer.Ordinal)
    {
        "买价",
        "卖价",
        "买一",
        "卖一",
    };
    /// <summary>
    /// Keys that protect a field by exact match, ignoring case, so "BID" counts as well as "bid".
    /// </summary>
    private static readonly HashSet<string> ProtectedVisibleFieldKeys =
    new(StringComparer.OrdinalIgnoreCase)
    {
        "bid",
        "ask",
    };
    /// <summary>
    /// Key fragments matched as substrings ignoring case, so a key such as "last_bid_price_1" is
    /// also protected.
    /// </summary>
    private static readonly string[] ProtectedVisibleFieldKeyFragments =
    {
        "bid_price",
        "ask_price",
    };
    /// <summary>
    /// Theme metric keys read through ThemeMetricExtension when ResolveFieldListMargin and the
    /// field-block padding binding compute their sizes.
    /// </summary>
    private static readonly string FieldListHorizontalMarginMetricKey = ComponentMetricKeys.MarginSm;
    private static readonly string FieldListVerticalMarginMetricKey = ComponentMetricKeys.MarginMd;
    private static readonly string PanelHeaderToFirstItemGapMetricKey = ComponentMetricKeys.MarginLg;
    private static readonly string PanelHeaderBottomPaddingMetricKey = ComponentMetricKeys.PaddingSm;
    private static readonly string FieldItemHorizontalPaddingMetricKey = ComponentMetricKeys.PaddingLg;
    private static readonly string SecondaryTabHorizontalPaddingMetricKey = ComponentMetricKeys.PaddingMd;
    private static readonly string DesignerSurfaceTopMarginMetricKey = ComponentMetricKeys.MarginMd;
    private static readonly string DesignerSurfaceRightMarginMetricKey = ComponentMetricKeys.MarginSm;
    private static readonly string DragGhostBackgroundBrushKey = "Brush.Menu.Background";
    private static readonly string PanelHeaderFontSizeKey = FontKeys.Smaller;
    private static readonly Cursor DraggableFieldCursor = new(StandardCursorType.Hand);
    /// <summary>
    /// Per-block drag state lives in attached properties on the pressed control, set by
    /// OnFieldPointerPressed and cleared by ClearDragState. It holds the press position in block
    /// coordinates.
    /// </summary>
    private static readonly AttachedProperty<Point?> DragStartPointProperty =
        AvaloniaProperty.RegisterAttached<Control, Point?>("DragStartPoint", typeof(SecurityListFieldSettingsWindow));

    /// <summary>
    /// The press event itself, kept so BeginDragVisual can later read where inside the block the
    /// pointer grabbed it.
    /// </summary>
    private static readonly AttachedProperty<PointerPressedEventArgs?> DragStartEventProperty =
        AvaloniaProperty.RegisterAttached<Control, PointerPressedEventArgs?>("DragStartEvent", typeof(SecurityListFieldSettingsWindow));
    /// <summary>
    /// Becomes true once the move threshold is crossed; CompletePointerDrag only drops when it is
    /// true, so a plain click never moves a field.
    /// </summary>
    private static readonly AttachedProperty<bool> IsDraggingProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsDragging", typeof(SecurityListFieldSettingsWindow));

    /// <summary>
    /// Provider order defines the index space shared by _sectionVisibleKeys,
    /// _sectionFrozenColumnCounts, _activeIndex and each group's ProviderIndexes.
    /// </summary>
    private readonly IReadOnlyList<IFieldConfigProvider> _providers;
    private readonly List<FieldConfigGroup> _groups;
    /// <summary>
    /// Working copy of each section's configurable shown keys, one list per provider index.
    /// Switching sections saves here first, so edits made in one tab survive moving to another.
    /// </summary>
    private readonly List<List<string>> _sectionVisibleKeys;
    /// <summary>
    /// Frozen-column count per provider index, already clamped to 0..10; it stays 0 for providers
    /// that are not editable.
    /// </summary>
    private readonly List<int> _sectionFrozenColumnCounts;
    /// <summary>
    /// Tab visuals kept in the same order as _groups, so UpdatePrimaryTabs can pair them by index.
    /// </summary>
    private readonly List<PrimaryTabVisualState> _primaryTabStates = new();
    private readonly List<SecondaryTabVisualState> _secondaryTabStates = new();
    private readonly StackPanel _sectionTabPanel = new() { Orientation = Orientation.Horizontal };
    private readonly Border _sectionTabHost = new FxBorder();
    private readonly Border _designerSurface = new FxBorder();

    /// <summary>
    /// These two collections only ever hold the active provider's fields and are rebuilt by
    /// ResetCollections. The shown list runs fixed-top fields, configurable fields with at most one
    /// freeze line among them, then fixed-bottom fields.
    /// </summary>
    private readonly ObservableCollection<FieldOption> _availableFields = new();
    private readonly ObservableCollection<FieldOption> _visibleFields = new();
    private readonly ListBox _availableListBox = new FxListBox();
    private readonly ListBox _visibleListBox = new FxListBox();
    /// <summary>
    /// Each list gets its own insert bar and drag overlay; GetInsertIndicator and GetDragOverlay
    /// choose between them by list identity.
    /// </summary>
    private readonly Border _availableInsertIndicator = CreateInsertIndicator();
    private readonly Border _visibleInsertIndicator = CreateInsertIndicator();
    private readonly FxCanvas _availableDragOverlay = CreateDragOverlay();
    private readonly FxCanvas _visibleDragOverlay = CreateDragOverlay();
    private readonly Border _availablePanelHost = new FxBorder();
    private readonly Border _panelDividerHost = new FxBorder();
    private readonly Border _visiblePanelHost = new FxBorder();
    private readonly Border _frozenColumnCountHost = new FxBorder();
    private readonly FxNumericStepper _frozenColumnCountStepper = new();
    private readonly TextBlock _availableHeader = CreatePanelHeader();
    private readonly TextBlock _visibleHeader = CreatePanelHeader();
    /// <summary>
    /// Maps each built field block to its label, buttons and hover/drag flags. It is cleared
    /// whenever the collections are rebuilt, and RefreshVisibleFieldActionStates walks it to
    /// restyle buttons after moves.
    /// </summary>
    private readonly Dictionary<Control, FieldBlockVisualState> _fieldBlockStates = new();

    /// <summary>
    /// Null until BuildRootRow runs; UpdateRestoreDefaultsButtonState returns early before then.
    /// </summary>
    private FxButton? _restoreDefaultsButton;
    private int _activeIndex;
    /// <summary>
    /// Set while the code itself writes the stepper value, so the ValueChanged handler does not
    /// treat that write as a user edit and save it.
    /// </summary>
    private bool _isUpdatingFrozenColumnCountEditor;
    private bool _hasSectionTabs;
    /// <summary>
    /// _draggingField is set on press. _draggingSource and _draggingControl are only set once the
    /// move threshold is crossed, and all three are cleared on release, on capture loss or when the
    /// button is found released.
    /// </summary>
    private FieldOption? _draggingField;
    private ListBox? _draggingSource;
    private Control? _draggingControl;
    private Border? _dragGhost;
    /// <summary>
    /// Where inside the block the pointer grabbed it; subtracting it from the pointer keeps the
    /// ghost under the same grab point.
    /// </summary>
    private Point _dragPointerOffset;

    public SecurityListFieldSettingsWindow(
        IReadOnlyList<IFieldConfigProvider> providers,
        int initialIndex = 0)
        : base(string.Empty, width: DialogWidth, height: DialogHeight, canResize: true)
    {
        // An empty or null provider list is rejected, since every later step indexes
        // _providers[_activeIndex].
        if (providers == null || providers.Count == 0)
        {
            throw new ArgumentException("至少要传入 1 个 IFieldConfigProvider", nameof(providers));
        }
        AutomationProperties.SetName(this, "表头设置");
        // Minimum and maximum are set equal to the dialog size, so the window keeps 480 by 560.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        ShowMinimizeButton = true;
        ShowMaximizeButton = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TitleBarBottomBorderThickness = 0;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        SetWindowShadowMetrics(
            colorKey: "ShadowLgColor",
            offsetYKey: ComponentMetricKeys.ShadowLgOffsetY,
            blurKey: ComponentMetricKeys.ShadowLgBlur
        );

        _providers = providers;
        _groups = BuildGroups(providers);
        // ToList copies each provider's current keys, so edits change only this working copy until
        // PersistActiveSectionState passes them to Save.
        _sectionVisibleKeys = providers.Select(p => p.CurrentKeys.ToList()).ToList();
        _sectionFrozenColumnCounts = providers.Select(GetInitialFrozenColumnCount).ToList();
        // An out-of-range starting index is clamped rather than rejected: with 3 providers, 5
        // becomes 2 and -1 becomes 0.
        _activeIndex = Math.Clamp(initialIndex, 0, providers.Count - 1);
        // The stepper handler is wired before the collections are filled; the stepper writes made
        // during filling run under the update guard. The collections are filled before
        // BuildContent, while the restore button does not exist yet, so its state is set later in
        // BuildRootRow.
        ConfigureFrozenColumnCountEditor();
        ResetCollectionsFromActiveSection();
        WindowContent = BuildContent();
    }

    protected override bool ReuseDetachedModelessWindow => false;

    protected override double GetTitleBarHeight() => TitleBarHeight;

    protected override string GetTitleBarHorizontalPaddingMetricKey() => ComponentMetricKeys.PaddingSm;

    /// <summary>
    /// Returns false only for an index outside the provider list. An index that is already active
    /// still returns true, because SwitchActiveProvider treats it as a no-op.
    /// </summary>
    public bool TrySelectProvider(int providerIndex)
    {
        if (providerIndex < 0 || providerIndex >= _providers.Count)
        {
            return false;
        }

        SwitchActiveProvider(providerIndex);
        return true;
    }

    private Control BuildContent()
    {
        // Columns: a 120-wide tab rail, a 10-wide gap, then the rest for the designer.
        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,10,*"),
            RowDefinitions = new RowDefinitions("*"),
        };

        var tabRail = BuildTabRail();
        mainGrid.AddElement(tabRail, 0, 0);

        // Rows: the section chip bar (auto height, hidden for single-provider groups), the
        // designer filling the middle, and the footer.
        var rightGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        rightGrid.AddElement(BuildSectionTabHost(), 0, 0);
        rightGrid.AddElement(BuildDesignerSurface(), 0, 1);
        rightGrid.AddElement(BuildRootRow(), 0, 2);
        mainGrid.AddElement(rightGrid, 2, 0);

        var content = new Border { Child = mainGrid };
        content.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd
        );
        content.SetBackgroundKey("Brush.SurfaceTertiary");

        // The tab states and headers are refreshed once the controls exist; UpdateSectionTabs also
        // sets _hasSectionTabs, which drives the designer's top margin.
        UpdatePrimaryTabs();
        UpdateSectionTabs();
        UpdateHeaders();
        return content;
    }

    private Control BuildDesignerSurface()
    {
        _designerSurface.ClipToBounds = true;
        _designerSurface.SetBackgroundKey("Brush.SurfaceQuinary");
        _designerSurface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        // The margin is recomputed from the two metric keys through ApplyDesignerSurfaceMargin,
        // which also reads whether chips are shown.
        _designerSurface.BindThemeTokens(
            ApplyDesignerSurfaceMargin,
            DesignerSurfaceTopMarginMetricKey,
            DesignerSurfaceRightMarginMetricKey);
        _designerSurface.Child = BuildFieldDesigner();
        return _designerSurface;
    }

    private Border BuildTabRail()
    {
        var container = new StackPanel { Spacing = 0 };
        _primaryTabStates.Clear();

        // One tab per group, in the order groups first appear among the providers.
        for (var i = 0; i < _groups.Count; i++)
        {
            // The index is copied into a local, so each click handler keeps its own group index
            // instead of sharing the loop variable.
            var idx = i;
            var item = CreateTabItem(_groups[i].Title, _groups[i].ContainsProvider(_activeIndex));
            item.Container.PointerPressed += (_, _) => OnPrimaryTabClicked(idx);
            container.Children.Add(item.Container);
            _primaryTabStates.Add(item);
        }

        var titleText = new TextBlock
        {
            Text = "表头设置",
            LineHeight = Themes.Fonts[LineHeightKeys.Height24]
        };
        titleText.SetFontSizeKey(FontKeys.Big);
        titleText.FontWeight = FontWeight.Medium;
        titleText.SetForegroundKey("Brush.TextPrimary");
        titleText.SetMarginMetrics(
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginMd
        );

        var leftStack = new StackPanel { Orientation = Orientation.Vertical };
        leftStack.Children.Add(titleText);
        leftStack.Children.Add(container);

        var panel = new Border();
        panel.Child = leftStack;
        panel.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm
        );
        panel.SetBackgroundKey("Brush.SurfaceTertiary");
        return panel;
    }

    /// <summary>
    /// Returns the container, icon and label together, so UpdatePrimaryTabs can restyle selection
    /// later without rebuilding the tab.
    /// </summary>
    private PrimaryTabVisualState CreateTabItem(string text, bool isSelected)
    {
        var icon = new GalvaRiaIcon
        {
            IconKey = ResolvePrimaryTabIconKey(text),
            FillColorKey = isSelected ? "Brush.IconActive" : "Brush.IconPrimary",
            Width = HoverActionGlyphSize,
            Height = HoverActionGlyphSize,
            VerticalAlignment = VerticalAlignment.Center
        };

        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.FontWeight = isSelected ? FontWeight.Medium : FontWeight.Normal;
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey(isSelected ? "Brush.TextPrimary" : "Brush.TextSecondary");
        label.SetMarginMetrics(
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone
        );

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("16,*") };
        content.AddElement(icon, 0, 0);
        content.AddElement(label, 1, 0);

        var container = new Border
        {
            Height = 34,
            Child = content,
            BorderThickness = new Thickness(0, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        container.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        container.SetBackgroundKey(isSelected ? "Brush.SurfaceQuaternary" : "Brush.Transparent");
        container.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd
        );

        return new PrimaryTabVisualState(container, icon, label);
    }

    /// <summary>
    /// Chooses an icon by exact tab title; any title not listed gets the generic image icon.
    /// </summary>
    private static string ResolvePrimaryTabIconKey(string text) =>
        text switch
        {
            "期货" => FigmaIconKeys.CommonSpot24,
            "期权" => FigmaIconKeys.CommonOptions24,
            "自选" => FigmaIconKeys.CommonStar24,
            "股票" => FigmaIconKeys.CommonKline24,
            "外汇" => FigmaIconKeys.CommonForex24,
            "左侧列表" => FigmaIconKeys.CommonPanelLeft24,
            "最近浏览" => FigmaIconKeys.CommonViewList24,
            _ => FigmaIconKeys.CommonImage24,
        };

    /// <summary>
    /// Builds one outlined chip for a provider inside the active group; the selected chip gets
    /// active text and a primary-colored border.
    /// </summary>
    private SecondaryTabVisualState CreateSectionTabItem(string text, bool isSelected, Action onClick)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height12],
        };
        label.SetFontSizeKey(FontKeys.Smallest);
        label.FontWeight = isSelected ? FontWeight.Medium : FontWeight.Normal;
        label.SetForegroundKey(isSelected ? "Brush.TextActive" : "Brush.TextSecondary");

        var chip = new Border
        {
            Height = SecondaryTabChipHeight,
            Child = label,
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(0.5),
        };
        chip.SetPaddingMetrics(
            SecondaryTabHorizontalPaddingMetricKey,
            ComponentMetricKeys.PaddingNone,
            SecondaryTabHorizontalPaddingMetricKey,
            ComponentMetricKeys.PaddingNone
        );
        chip.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        chip.SetBackgroundKey("Brush.Transparent");
        chip.SetBorderBrushKey(isSelected ? "Brush.TextPrimary" : "Brush.Border12");
        chip.PointerPressed += (_, _) => onClick();
        return new SecondaryTabVisualState(chip, label);
    }

    private Control BuildSectionTabHost()
    {
        _sectionTabPanel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        _sectionTabHost.Child = _sectionTabPanel;
        _sectionTabHost.Padding = new Thickness(0, 6, 0, 4);
        _sectionTabHost.SetBackgroundKey("Brush.Transparent");
        return _sectionTabHost;
    }

    /// <summary>
    /// Clicking the group that already holds the active provider does nothing. Otherwise the first
    /// provider index of that group becomes active, which is its lowest index because BuildGroups
    /// adds indexes in ascending order.
    /// </summary>
    private void OnPrimaryTabClicked(int groupIndex)
    {
        if (groupIndex < 0 || groupIndex >= _groups.Count)
        {
            return;
        }

        var group = _groups[groupIndex];
        if (group.ContainsProvider(_activeIndex))
        {
            return;
        }

        SwitchActiveProvider(group.ProviderIndexes[0]);
    }

    /// <summary>
    /// Finds the provider in the active group whose title matches the chip's, compared ordinally.
    /// If two providers share a title, the first one in the group wins.
    /// </summary>
    private void OnSectionTabClicked(string selectedTitle)
    {
        var group = GetActiveGroup();
        if (group is null)
        {
            return;
        }

        foreach (var providerIndex in group.ProviderIndexes)
        {
            if (!string.Equals(_providers[providerIndex].Title, selectedTitle, StringComparison.Ordinal))
            {
                continue;
            }

            SwitchActiveProvider(providerIndex);
            break;
        }
    }

    /// <summary>
    /// The order matters. Any half-typed stepper value is committed and the outgoing section is
    /// saved while _activeIndex still points at it. Changing the index first would write the old
    /// section's edits into the new section.
    /// </summary>
    private void SwitchActiveProvider(int newIndex)
    {
        if (newIndex == _activeIndex || newIndex < 0 || newIndex >= _providers.Count)
        {
            return;
        }

        CommitFrozenColumnCountEditorDraft();
        PersistActiveSectionState();
        _activeIndex = newIndex;
        ResetCollectionsFromActiveSection();
        UpdatePrimaryTabs();
        UpdateSectionTabs();
        RefreshDesignerLayout();
    }

    /// <summary>
    /// Restyles every tab in place, pairing _primaryTabStates[i] with _groups[i]; only the group
    /// containing the active provider is highlighted.
    /// </summary>
    private void UpdatePrimaryTabs()
    {
        for (var i = 0; i < _primaryTabStates.Count; i++)
        {
            var isSelected = _groups[i].ContainsProvider(_activeIndex);
            _primaryTabStates[i].Container.SetBackgroundKey(isSelected ? "Brush.SurfaceQuaternary" : "Brush.Transparent");
            _primaryTabStates[i].Label.SetForegroundKey(isSelected ? "Brush.TextPrimary" : "Brush.TextSecondary");
            _primaryTabStates[i].Label.FontWeight = isSelected ? FontWeight.Medium : FontWeight.Normal;
            _primaryTabStates[i].Icon.FillColorKey = isSelected ? "Brush.IconActive" : "Brush.IconPrimary";
        }
    }

    /// <summary>
    /// Rebuilds the chip row from scratch on every switch. _hasSectionTabs must be set before
    /// ApplyDesignerSurfaceMargin, since the margin reads it.
    /// </summary>
    private void UpdateSectionTabs()
    {
        var group = GetActiveGroup();
        var hasTabs = group is not null && group.ProviderIndexes.Count > 1;
        _hasSectionTabs = hasTabs;
        _sectionTabHost.IsVisible = hasTabs;
        ApplyDesignerSurfaceMargin();
        _secondaryTabStates.Clear();
        _sectionTabPanel.Children.Clear();

        if (!hasTabs || group is null)
        {
            return;
        }

        foreach (var providerIndex in group.ProviderIndexes)
        {
            var title = _providers[providerIndex].Title;
            var item = CreateSectionTabItem(
                title,
                providerIndex == _activeIndex,
                () => OnSectionTabClicked(title)
            );
            _secondaryTabStates.Add(item);
            _sectionTabPanel.Children.Add(item.Container);
        }
    }

    /// <summary>
    /// The top margin is added only when the chip row is visible, so the designer sits flush under
    /// the title area otherwise; the right margin always applies.
    /// </summary>
    private void ApplyDesignerSurfaceMargin()
    {
        var top = _hasSectionTabs
            ? Themes.Doubles[DesignerSurfaceTopMarginMetricKey]
            : 0.0;
        var right = Themes.Doubles[DesignerSurfaceRightMarginMetricKey];
        _designerSurface.Margin = new Thickness(0, top, right, 0);
    }

    /// <summary>
    /// BuildGroups puts every provider index in exactly one group, so this finds the single group
    /// holding the active provider.
    /// </summary>
    private FieldConfigGroup? GetActiveGroup()
    {
        return _groups.FirstOrDefault(group => group.ContainsProvider(_activeIndex));
    }

    /// <summary>
    /// Only configurable keys are saved: fixed and freeze-line entries are left out because
    /// ResetCollections rebuilds them from the provider.
    /// </summary>
    private void SaveActiveSectionState()
    {
        _sectionVisibleKeys[_activeIndex] = _visibleFields
            .Where(it => !it.IsFixed && !it.IsFreezeLine)
            .Select(it => it.Key)
            .ToList();
    }

    /// <summary>
    /// Five columns: two equal star panels around a 1-pixel divider column, with zero-width columns
    /// on either side of it. Order-only mode spans the shown panel across all five.
    /// </summary>
    private Control BuildFieldDesigner()
    {
        _availablePanelHost.MinWidth = FieldPanelMinWidth;
        _visiblePanelHost.MinWidth = FieldPanelMinWidth;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.MinHeight = 194;
        _availablePanelHost.Child = BuildAvailablePanel();
        _panelDividerHost.Child = BuildPanelDivider();
        _visiblePanelHost.Child = BuildVisiblePanel();

        grid.AddElement(_availablePanelHost, 0, 0);
        grid.AddElement(_panelDividerHost, 2, 0);
        grid.AddElement(_visiblePanelHost, 4, 0);
        RefreshDesignerLayout();
        return grid;
    }

    /// <summary>
    /// In order-only mode the not-shown panel and the divider are hidden, and the shown panel spans
    /// columns 0..4. Otherwise it goes back to column 4 alone.
    /// </summary>
    private void RefreshDesignerLayout()
    {
        var orderOnly = IsOrderOnlyProvider(_activeIndex);
        _availablePanelHost.IsVisible = !orderOnly;
        _panelDividerHost.IsVisible = !orderOnly;
        Grid.SetColumn(_visiblePanelHost, orderOnly ? 0 : 4);
        Grid.SetColumnSpan(_visiblePanelHost, orderOnly ? 5 : 1);
    }

    private static Border BuildPanelDivider()
    {
        var divider = new Border { Width = 1 };
        divider.SetBackgroundKey("Brush.Divider08");
        return divider;
    }

    private Control BuildAvailablePanel()
    {
        return BuildPanel(_availableHeader, _availableListBox, _availableFields, false);
    }

    private Control BuildVisiblePanel()
    {
        return BuildPanel(_visibleHeader, _visibleListBox, _visibleFields, true);
    }

    /// <summary>
    /// Builds one side of the designer as a header bar over a cell that stacks the list, its drag
    /// overlay and its insert bar. The not-shown and shown panels differ only through
    /// isVisiblePanel and the list they receive.
    /// </summary>
    private Control BuildPanel(
        TextBlock header,
        ListBox listBox,
        ObservableCollection<FieldOption> source,
        bool isVisiblePanel)
    {
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };

        layout.AddElement(BuildPanelHeaderBar(header), 0, 0);

        var contentHost = new Grid
        {
            RowDefinitions = new RowDefinitions("*"),
        };
        contentHost.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone
        );

        // The list, overlay canvas and insert bar share one grid cell, so the ghost and bar are
        // drawn in list coordinates on top of the items.
        var listLayer = new Grid();
        listLayer.BindThemeTokens(
            () => listLayer.Margin = ResolveFieldListMargin(),
            FieldListHorizontalMarginMetricKey,
            FieldListVerticalMarginMetricKey,
            PanelHeaderToFirstItemGapMetricKey,
            PanelHeaderBottomPaddingMetricKey
        );
        listLayer.Children.Add(listBox);
        listLayer.Children.Add(GetDragOverlay(listBox));
        listLayer.Children.Add(GetInsertIndicator(listBox));
        contentHost.AddElement(listLayer, 0, 0);

        ConfigureListBox(listBox, source, isVisiblePanel);

        layout.AddElement(contentHost, 0, 1);
        return layout;
    }

    private static Border BuildPanelHeaderBar(TextBlock header)
    {
        var panel = new Border
        {
            Child = header,
            Height = PanelHeaderBarHeight,
        };
        panel.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            PanelHeaderBottomPaddingMetricKey
        );
        panel.SetBackgroundKey("Brush.Transparent");
        return panel;
    }

    /// <summary>
    /// The top margin only adds whatever the header padding does not already give toward the wanted
    /// header-to-first-item gap, less 1. With a gap of 12 and padding of 4 it is 7; if the padding
    /// covers the gap, it stays 0.
    /// </summary>
    private static Thickness ResolveFieldListMargin()
    {
        var horizontalMargin = ThemeMetricExtension.EvaluateMetricExpression(FieldListHorizontalMarginMetricKey);
        var verticalMargin = ThemeMetricExtension.EvaluateMetricExpression(FieldListVerticalMarginMetricKey);
        var headerGap = ThemeMetricExtension.EvaluateMetricExpression(PanelHeaderToFirstItemGapMetricKey);
        var headerPadding = ThemeMetricExtension.EvaluateMetricExpression(PanelHeaderBottomPaddingMetricKey);
        var topExtra = Math.Max(0.0, headerGap - headerPadding - 1.0);
        return new Thickness(horizontalMargin, topExtra, horizontalMargin, verticalMargin);
    }

    /// <summary>
    /// The template builds a fresh field block per item, passing the owning list and panel side so
    /// each block knows which button and actions to show; a null item renders as an empty Border.
    /// </summary>
    private void ConfigureListBox(
        ListBox listBox,
        ObservableCollection<FieldOption> source,
        bool isVisiblePanel)
    {
        listBox.ItemsSource = source;
        listBox.ItemTemplate = new FuncDataTemplate<FieldOption>((item, _) =>
            item == null ? new Border() : BuildDraggableFieldBlock(item, listBox, isVisiblePanel)
        );

        listBox.SetBackgroundKey("Brush.Transparent");
        listBox.BorderThickness = new Thickness(0);
        listBox.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone
        );
        ConfigureFieldListScrollViewer(listBox);
        ConfigureCompactListBoxItemStyle(listBox);
    }

    /// <summary>
    /// Keeps the vertical scrollbar always shown, with auto-hide off on both the list and its
    /// template ScrollViewer.
    /// </summary>
    private static void ConfigureFieldListScrollViewer(ListBox listBox)
    {
        ScrollViewer.SetVerticalScrollBarVisibility(listBox, ScrollBarVisibility.Visible);
        ScrollViewer.SetAllowAutoHide(listBox, false);
        listBox.Styles.Add(new Style(x => x.OfType<ListBox>().Template().OfType<ScrollViewer>())
        {
            Setters =
            {
                new Setter(FxScrollViewer.ShowScrollBarsOnPointerOverProperty, false),
                new Setter(ScrollViewer.AllowAutoHideProperty, false),
            },
        });
    }

    /// <summary>
    /// Makes every ListBoxItem state (normal, hover, selected, and both together) transparent with
    /// no padding, so the field block's own background is the only hover or drag cue.
    /// </summary>
    private static void ConfigureCompactListBoxItemStyle(ListBox listBox)
    {
        listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, (double)0),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
            }
        });

        listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent")),
            }
        });

        listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent")),
            }
        });

        listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
            }
        });

        listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
            }
        });

        listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
            }
        });

        listBox.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Transparent")),
            }
        });
    }

    /// <summary>
    /// A 2-pixel bar that ShowInsertIndicator moves by its top margin. It is not hit-testable, so
    /// it never blocks pointer events on the items below it.
    /// </summary>
    private static Border CreateInsertIndicator()
    {
        var indicator = new Border
        {
            Height = 2,
            IsHitTestVisible = false,
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 0)
        };
        indicator.SetBackgroundKey("Brush.BrandPrimary");
        return indicator;
    }

    /// <summary>
    /// The overlay sits above the list items (ZIndex 10) and ignores hit testing, so the ghost
    /// drawn on it does not block hit testing on the list.
    /// </summary>
    private static FxCanvas CreateDragOverlay()
    {
        var overlay = new FxCanvas
        {
            IsHitTestVisible = false,
            ZIndex = 10
        };
        return overlay;
    }

    /// <summary>
    /// Fixed fields and the freeze line get no pointer handlers at all, so they can never start a
    /// drag.
    /// </summary>
    private Control BuildDraggableFieldBlock(FieldOption item, ListBox owner, bool isVisiblePanel)
    {
        var block = BuildFieldBlockShell(item, owner, isVisiblePanel);
        // OnFieldPointerPressed reads the item back from DataContext, and
        // RefreshVisibleFieldActionStates compares against it.
        block.DataContext = item;
        AttachHoverVisualState(block, item);

        if (item.IsFixed || item.IsFreezeLine)
        {
            return block;
        }

        block.PointerPressed += OnFieldPointerPressed;
        block.PointerMoved += OnFieldPointerMoved;
        block.PointerReleased += OnFieldPointerReleased;
        block.PointerCaptureLost += OnFieldPointerCaptureLost;
        return block;
    }

    /// <summary>
    /// The freeze line returns a separator without registering any visual state, so
    /// ApplyFieldBlockVisualState ignores it.
    /// </summary>
    private Border BuildFieldBlockShell(FieldOption item, ListBox owner, bool isVisiblePanel)
    {
        if (item.IsFreezeLine)
        {
            return BuildFreezeLineSeparator(item);
        }

        var label = new TextBlock
        {
            Text = item.DisplayName,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0),
            LineHeight = Themes.Fonts[LineHeightKeys.Height18],
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextPrimary");

        StackPanel? hoverActions = null;
        FxButton? promoteButton = null;
        // The leading control is either an add/remove button or, for order-only shown lists, a
        // same-size placeholder, so labels line up either way.
        var moveButtonControl = BuildMoveButton(item, owner);
        var moveButton = moveButtonControl as FxButton;
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
        };
        content.AddElement(moveButtonControl, 0, 0);
        content.AddElement(label, 1, 0);
        // Shown-panel blocks overlay their hover actions in the label's column, right-aligned;
        // they stay invisible until hover or drag.
        if (isVisiblePanel)
        {
            hoverActions = BuildVisibleFieldActions(item, out promoteButton);
            hoverActions.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(hoverActions, 1);
            content.Children.Add(hoverActions);
        }

        // Fixed fields are drawn at 0.45 opacity with no hand cursor.
        var block = new Border
        {
            Child = content,
            Height = FieldItemHeight,
            Margin = new Thickness(0, FieldItemVerticalMargin),
            BorderThickness = new Thickness(1),
            Cursor = item.IsFixed ? null : DraggableFieldCursor,
            Opacity = item.IsFixed ? 0.45 : 1,
            ClipToBounds = true
        };
        // Horizontal padding is the metric inset minus the border width, never below 0, so border
        // plus padding equals the inset. For an inset of 12 and a border of 1 the padding is 11.
        block.BindThemeTokens(() =>
        {
            var inset = ThemeMetricExtension.EvaluateMetricExpression(FieldItemHorizontalPaddingMetricKey);
            var border = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm);
            block.Padding = new Thickness(Math.Max(0, inset - border), 0);
        },
        FieldItemHorizontalPaddingMetricKey,
        ComponentMetricKeys.BorderSm);
        block.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        block.SetBackgroundKey("Brush.SurfaceQuaternary");
        block.SetBorderBrushKey("Brush.Transparent");
        // Keyed by the block; if the template builds another block for the same item, both get
        // their own entry until the next ResetCollections.
        _fieldBlockStates[block] = new FieldBlockVisualState(
            item,
            label,
            "Brush.SurfaceQuaternary",
            hoverActions,
            promoteButton,
            moveButton,
            owner);
        return block;
    }

    /// <summary>
    /// A non-interactive divider showing the freeze label between two hairlines: 24 high with 4
    /// above and 4 below.
    /// </summary>
    private static Border BuildFreezeLineSeparator(FieldOption item)
    {
        var label = new TextBlock
        {
            Text = item.DisplayName,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextTertiary");

        var leftLine = CreateFreezeHintLine();
        var rightLine = CreateFreezeHintLine();
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            ColumnSpacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm),
        };
        content.AddElement(leftLine, 0, 0);
        content.AddElement(label, 1, 0);
        content.AddElement(rightLine, 2, 0);

        var block = new Border
        {
            Child = content,
            Height = FieldItemHeight - 8,
            Margin = new Thickness(0, 4, 0, 4),
            IsHitTestVisible = false
        };
        block.SetBackgroundKey("Brush.Transparent");
        return block;
    }

    private static Border CreateFreezeHintLine()
    {
        var line = new Border
        {
            Height = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        line.SetBackgroundKey("Brush.Divider12");
        return line;
    }

    /// <summary>
    /// Not-shown lists get an add icon and shown lists a minus icon; an order-only shown list
    /// cannot add or remove, so it gets a placeholder.
    /// </summary>
    private Control BuildMoveButton(FieldOption item, ListBox owner)
    {
        var isAvailableList = ReferenceEquals(owner, _availableListBox);
        if (!isAvailableList && IsOrderOnlyProvider(_activeIndex))
        {
            return CreateLeadingActionPlaceholder();
        }

        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            IconKey = isAvailableList ? FigmaIconKeys.FillAddSquare24 : FigmaIconKeys.FillMinusCircle24,
            IconSize = LeadingActionGlyphSize,
            IsIconHighlightEnabled = false,
            Width = LeadingActionButtonSize,
            Height = LeadingActionButtonSize,
            MinWidth = LeadingActionButtonSize,
            MinHeight = LeadingActionButtonSize,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ConfigureFieldActionButton(button, enableHoverBackground: true);
        ApplyMoveButtonState(button, item, owner);
        button.Click += (_, _) => MoveByButton(item, owner);
        return button;
    }

    /// <summary>
    /// Enabled state, icon color, cursor and tooltip all come from CanMoveByButton;
    /// RefreshVisibleFieldActionStates calls this again after each move, since the field counts
    /// change.
    /// </summary>
    private void ApplyMoveButtonState(FxButton button, FieldOption item, ListBox owner)
    {
        var canMoveByButton = CanMoveByButton(item, owner);
        button.IsEnabled = canMoveByButton;
        button.IconFillColorKey = canMoveByButton ? "Brush.IconSecondary" : "Brush.IconDisable";
        button.Cursor = canMoveByButton ? DraggableFieldCursor : null;
        ToolTip.SetTip(
            button,
            ShouldShowMinimumVisibleFieldTip(item, owner, canMoveByButton)
                ? "至少保留一个展示字段"
                : null);
    }

    /// <summary>
    /// The tip explains only the keep-at-least-one rule. It shows for a disabled minus button on a
    /// shown, configurable, unprotected field. A protected field's disabled button shows no tip,
    /// and a not-shown field's button never shows one.
    /// </summary>
    private bool ShouldShowMinimumVisibleFieldTip(
        FieldOption item,
        ListBox owner,
        bool canMoveByButton)
    {
        return !canMoveByButton &&
            !ReferenceEquals(owner, _availableListBox) &&
            !item.IsFixed &&
            !item.IsFreezeLine &&
            !IsProtectedVisibleField(item);
    }

    private static Control CreateLeadingActionPlaceholder()
    {
        return new Border
        {
            Width = LeadingActionButtonSize,
            Height = LeadingActionButtonSize,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// The action row starts transparent and not hit-testable; ApplyFieldBlockVisualState reveals
    /// it on hover or drag. With attachCommands false, the top button has no click handler, as for
    /// the ghost copy.
    /// </summary>
    private StackPanel BuildVisibleFieldActions(
        FieldOption item,
        out FxButton promoteButton,
        bool attachCommands = true)
    {
        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Height = HoverActionButtonSize,
            Opacity = 0,
            IsHitTestVisible = false
        };
        actionPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);

        promoteButton = CreateOrderOnlyMoveButton(
            FigmaIconKeys.CommonTop24,
            "置顶到首个可排序位置",
            CanMoveVisibleFieldToPinnedSlot(item),
            attachCommands ? () => MoveVisibleFieldToPinnedSlot(item) : null);

        actionPanel.Children.Add(promoteButton);
        actionPanel.Children.Add(BuildOrderOnlyDragHandle(item));
        return actionPanel;
    }

    /// <summary>
    /// The grip is only visual and not hit-testable; the drag itself starts from presses on the
    /// whole block.
    /// </summary>
    private Control BuildOrderOnlyDragHandle(FieldOption item)
    {
        var handle = new Border
        {
            Width = HoverActionButtonSize,
            Height = HoverActionButtonSize,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Opacity = item.IsFixed ? 0.4 : 1
        };

        var glyph = new GalvaRiaIcon
        {
            IconKey = FigmaIconKeys.CommonDragHandle24,
            FillColorKey = item.IsFixed ? "Brush.IconDisable" : "Brush.IconSecondary",
            Width = HoverActionGlyphSize,
            Height = HoverActionGlyphSize,
            VerticalAlignment = VerticalAlignment.Center
        };

        handle.Child = glyph;
        return handle;
    }

    /// <summary>
    /// The Action is optional: when null the button keeps its look and tooltip but has no click
    /// handler.
    /// </summary>
    private FxButton CreateOrderOnlyMoveButton(
        string iconKey,
        string toolTip,
        bool isEnabled,
        Action? action)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            IconKey = iconKey,
            IconSize = HoverActionGlyphSize,
            IconFillColorKey = isEnabled ? "Brush.IconSecondary" : "Brush.IconDisable",
            IsIconHighlightEnabled = false,
            Width = HoverActionButtonSize,
            Height = HoverActionButtonSize,
            MinWidth = HoverActionButtonSize,
            MinHeight = HoverActionButtonSize,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = isEnabled
        };

        ConfigureFieldActionButton(button, enableHoverBackground: true);
        ToolTip.SetTip(button, toolTip);
        if (action is not null)
        {
            button.Click += (_, _) => action();
        }

        return button;
    }

    /// <summary>
    /// Brushes are set inside a theme-token binding so they follow theme changes. The cursor is
    /// chosen once from IsEnabled; later state changes reset it explicitly.
    /// </summary>
    private static void ConfigureFieldActionButton(FxButton button, bool enableHoverBackground)
    {
        button.BindThemeTokens(() =>
        {
            var transparent = Themes.Brushes["Brush.Transparent"];
            var hoverBrush = enableHoverBackground
                ? Themes.Brushes["Brush.SurfaceHover"]
                : transparent;
            var pressedBrush = enableHoverBackground
                ? Themes.Brushes["Brush.Interactive.PressedSurface"]
                : transparent;

            button.NormalBackground = transparent;
            button.HoverBackground = hoverBrush;
            button.PressedBackground = pressedBrush;
            button.NormalBorderBrush = transparent;
            button.HoverBorderBrush = transparent;
            button.PressedBorderBrush = transparent;
            button.NormalForeground = Themes.Brushes["Brush.IconSecondary"];
            button.HoverForeground = Themes.Brushes["Brush.IconSecondary"];
        },
        "Brush.Transparent",
        "Brush.SurfaceHover",
        "Brush.Interactive.PressedSurface",
        "Brush.IconSecondary");

        button.Focusable = false;
        button.Cursor = button.IsEnabled ? DraggableFieldCursor : null;
        button.CornerRadius = new CornerRadius(4);
    }

    /// <summary>
    /// The first configurable position in the shown list is FixedTop.Count, and only a field below
    /// it can be moved up there. With 2 fixed-top fields, a field at index 2 returns false and one
    /// at 5 returns true. Indexes count the freeze line, which always sits after at least one
    /// configurable field.
    /// </summary>
    private bool CanMoveVisibleFieldToPinnedSlot(FieldOption item)
    {
        if (item.IsFixed || item.IsFreezeLine)
        {
            return false;
        }

        var index = _visibleFields.IndexOf(item);
        if (index < 0)
        {
            return false;
        }

        var pinnedSlotIndex = _providers[_activeIndex].FixedTop.Count;
        return index > pinnedSlotIndex;
    }

    /// <summary>
    /// Removing the field first does not shift the target slot, since the field came from below it.
    /// The freeze line is then re-placed, because which fields fall inside the frozen count has
    /// changed.
    /// </summary>
    private void MoveVisibleFieldToPinnedSlot(FieldOption item)
    {
        if (!CanMoveVisibleFieldToPinnedSlot(item))
        {
            return;
        }

        var currentIndex = _visibleFields.IndexOf(item);
        var pinnedSlotIndex = _providers[_activeIndex].FixedTop.Count;
        _visibleFields.RemoveAt(currentIndex);
        _visibleFields.Insert(pinnedSlotIndex, item);
        SyncFreezeLinePosition();
        RefreshVisibleFieldActionStates();
        UpdateHeaders();
        PersistActiveSectionState();
        UpdateRestoreDefaultsButtonState();
    }

    /// <summary>
    /// ToArray takes a snapshot of the map. An entry is skipped when its block's DataContext is no
    /// longer the item it was built for, so buttons are never restyled against the wrong field.
    /// </summary>
    private void RefreshVisibleFieldActionStates()
    {
        foreach (var pair in _fieldBlockStates.ToArray())
        {
            var block = pair.Key;
            var state = pair.Value;
            if (!ReferenceEquals(block.DataContext, state.Item))
            {
                continue;
            }

            if (state.MoveButton is not null && state.MoveButtonOwner is not null)
            {
                ApplyMoveButtonState(state.MoveButton, state.Item, state.MoveButtonOwner);
            }

            if (state.PromoteButton is not null)
            {
                var canPinToSlot = CanMoveVisibleFieldToPinnedSlot(state.Item);
                state.PromoteButton.IsEnabled = canPinToSlot;
                state.PromoteButton.IconFillColorKey = canPinToSlot ? "Brush.IconSecondary" : "Brush.IconDisable";
                state.PromoteButton.Cursor = canPinToSlot ? DraggableFieldCursor : null;
            }
        }
    }

    /// <summary>
    /// Fixed and freeze-line blocks get their resting style but no hover handlers.
    /// </summary>
    private void AttachHoverVisualState(Border block, FieldOption item)
    {
        if (item.IsFixed || item.IsFreezeLine)
        {
            ApplyFieldBlockVisualState(block, isHovering: false, isDragging: false);
            return;
        }

        block.PointerEntered += (_, _) => ApplyFieldBlockVisualState(block, isHovering: true);
        block.PointerExited += (_, _) => ApplyFieldBlockVisualState(block, isHovering: false);
        ApplyFieldBlockVisualState(block, isHovering: false, isDragging: false);
    }

    /// <summary>
    /// A null argument leaves that flag as it was, and a control with no registered state is
    /// ignored. The block looks active while hovered or dragged, which shows the hover background
    /// and makes the action row visible and clickable.
    /// </summary>
    private void ApplyFieldBlockVisualState(
        Control control,
        bool? isHovering = null,
        bool? isDragging = null)
    {
        if (!_fieldBlockStates.TryGetValue(control, out var state))
        {
            return;
        }

        if (isHovering.HasValue)
        {
            state.IsHovering = isHovering.Value;
        }

        if (isDragging.HasValue)
        {
            state.IsDragging = isDragging.Value;
        }

        var isActive = state.IsHovering || state.IsDragging;
        if (control is Border border)
        {
            border.SetBackgroundKey(isActive ? "Brush.SurfaceHover" : state.NormalBackgroundKey);
        }
        state.Label.SetForegroundKey("Brush.TextPrimary");

        if (state.ActionsHost is not null)
        {
            state.ActionsHost.Opacity = isActive ? 1 : 0;
            state.ActionsHost.IsHitTestVisible = isActive;
        }
    }

    /// <summary>
    /// The footer places restore-defaults on the left and the frozen-count editor on the right. The
    /// button is created here, so this is the first UpdateRestoreDefaultsButtonState call that
    /// takes effect.
    /// </summary>
    private Control BuildRootRow()
    {
        _frozenColumnCountHost.Child = BuildFrozenColumnCountEditor();
        _frozenColumnCountHost.HorizontalAlignment = HorizontalAlignment.Left;
        _frozenColumnCountHost.VerticalAlignment = VerticalAlignment.Center;
        UpdateFrozenColumnCountEditor();

        _restoreDefaultsButton = CreateFooterButton("恢复默认", primary: false, () => RestoreDefaults());
        _restoreDefaultsButton.HorizontalAlignment = HorizontalAlignment.Left;
        UpdateRestoreDefaultsButtonState();

        var rootGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        rootGrid.AddElement(_restoreDefaultsButton, 0, 0);
        rootGrid.AddElement(_frozenColumnCountHost, 2, 0);

        var content = new Border { Child = rootGrid };
        content.Padding = new Thickness(0, FooterTopPadding, 0, 0);
        return content;
    }

    /// <summary>
    /// The stepper takes whole numbers 0..10 in steps of 1; it is only shown for editable
    /// providers.
    /// </summary>
    private Control BuildFrozenColumnCountEditor()
    {
        var container = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        container.SetSpacingMetric(ComponentMetricKeys.GapSm);

        var label = new TextBlock
        {
            Text = "常驻展示列数:",
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextPrimary");

        _frozenColumnCountStepper.Width = FrozenColumnCountEditorWidth;
        _frozenColumnCountStepper.Height = 32;
        _frozenColumnCountStepper.Variant = FxNumericStepperVariant.Compact;
        _frozenColumnCountStepper.Minimum = 0;
        _frozenColumnCountStepper.Maximum = FrozenColumnCountMaximum;
        _frozenColumnCountStepper.Step = 1;
        _frozenColumnCountStepper.DecimalPlaces = 0;
        _frozenColumnCountStepper.OverlayIconSize = HoverActionGlyphSize;
        _frozenColumnCountStepper.VerticalAlignment = VerticalAlignment.Center;
        container.Children.Add(label);
        container.Children.Add(_frozenColumnCountStepper);
        return container;
    }

    /// <summary>
    /// User changes are truncated to an integer (3.7 becomes 3), clamped to 0..10 and stored for
    /// the active section. The freeze line is then moved, the section saved and the restore button
    /// re-checked. Writes made under the update guard skip all of this.
    /// </summary>
    private void ConfigureFrozenColumnCountEditor()
    {
        _frozenColumnCountStepper.ValueChanged += (_, e) =>
        {
            if (_isUpdatingFrozenColumnCountEditor)
            {
                return;
            }

            _sectionFrozenColumnCounts[_activeIndex] = ClampFrozenColumnCount(decimal.ToInt32(e.NewValue));
            SyncFreezeLinePosition();
            PersistActiveSectionState();
            UpdateRestoreDefaultsButtonState();
        };
    }

    /// <summary>
    /// A value typed but not yet committed is parsed and pushed into the stepper's Value before a
    /// section switch saves state. Text that does not parse is ignored, and a value such as 25 is
    /// clamped to 10 first.
    /// </summary>
    private void CommitFrozenColumnCountEditorDraft()
    {
        if (_providers[_activeIndex] is not IEditableFrozenColumnCountProvider)
        {
            return;
        }

        if (!decimal.TryParse(_frozenColumnCountStepper.Text, out var draftValue))
        {
            return;
        }

        _frozenColumnCountStepper.Value = ClampFrozenColumnCount(decimal.ToInt32(Math.Clamp(draftValue, FrozenColumnCountMinimum, FrozenColumnCountMaximum)));
    }

    /// <summary>
    /// Hides the editor for providers that are not editable. Otherwise it writes the stored count
    /// with the guard raised, so the write is not saved back as an edit.
    /// </summary>
    private void UpdateFrozenColumnCountEditor()
    {
        var editable = _providers[_activeIndex] is IEditableFrozenColumnCountProvider;
        _frozenColumnCountHost.IsVisible = editable;
        if (!editable)
        {
            return;
        }

        _isUpdatingFrozenColumnCountEditor = true;
        _frozenColumnCountStepper.Value = _sectionFrozenColumnCounts[_activeIndex];
        _isUpdatingFrozenColumnCountEditor = false;
    }

    private static TextBlock CreatePanelHeader()
    {
        var header = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height20],
        };
        header.SetFontSizeKey(PanelHeaderFontSizeKey);
        header.FontWeight = FontWeight.Normal;
        header.SetForegroundKey("Brush.TextPrimary");
        return header;
    }

    private void ResetCollectionsFromActiveSection()
    {
        var provider = _providers[_activeIndex];
        ResetCollections(_sectionVisibleKeys[_activeIndex], provider);
    }

    /// <summary>
    /// Builds the shown list as fixed-top fields, then selected keys kept in their given order,
    /// dropping keys not in the catalog and repeats that differ only by case. For catalog [a,b,c,d]
    /// and selected [c,x,a,C], shown gets c,a and not-shown gets b,d in catalog order. Order-only
    /// providers append the rest of the catalog to the shown list instead.
    /// </summary>
    private void ResetCollections(IReadOnlyList<string> selectedKeys, IFieldConfigProvider provider)
    {
        // Old block states are dropped because the lists are about to be re-templated with new
        // blocks.
        _fieldBlockStates.Clear();
        _availableFields.Clear();
        _visibleFields.Clear();

        foreach (var (key, displayName) in provider.FixedTop)
        {
            _visibleFields.Add(new FieldOption(key, displayName, isFixed: true));
        }

        var selectedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Catalog lookup ignores case; a catalog with two keys equal ignoring case makes
        // ToDictionary throw.
        var catalogMap = provider.Catalog.ToDictionary(c => c.key, c => c.displayName, StringComparer.OrdinalIgnoreCase);

        foreach (var key in selectedKeys)
        {
            if (catalogMap.TryGetValue(key, out var displayName) && selectedSet.Add(key))
            {
                _visibleFields.Add(new FieldOption(key, displayName));
            }
        }

        if (IsOrderOnlyProvider(provider))
        {
            foreach (var (key, displayName) in provider.Catalog)
            {
                if (selectedSet.Add(key))
                {
                    _visibleFields.Add(new FieldOption(key, displayName));
                }
            }
        }

        // Fixed-bottom fields always end the shown list, which ClampVisibleInsertIndex and
        // GetVisibleAppendIndex rely on.
        foreach (var (key, displayName) in provider.FixedBottom)
        {
            _visibleFields.Add(new FieldOption(key, displayName, isFixed: true));
        }

        foreach (var (key, displayName) in provider.Catalog)
        {
            if (selectedSet.Contains(key))
            {
                continue;
            }

            if (!IsOrderOnlyProvider(provider))
            {
                _availableFields.Add(new FieldOption(key, displayName));
            }
        }

        // The fixed and configurable fields must all be in place before the freeze line is
        // re-inserted, since its position counts configurable fields.
        SyncFreezeLinePosition();
        UpdateFrozenColumnCountEditor();
        RefreshDesignerLayout();
        UpdateHeaders();
        UpdateRestoreDefaultsButtonState();
    }

    /// <summary>
    /// Does nothing until a press has been recorded. If the left button is already up, the drag is
    /// cancelled. Below the threshold nothing happens; on crossing it, the source list, ghost and
    /// dragging style are set up once. Every move after that updates the preview.
    /// </summary>
    private void OnFieldPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Control control || _draggingField is null)
        {
            return;
        }

        var startPoint = control.GetValue(DragStartPointProperty);
        var startEvent = control.GetValue(DragStartEventProperty);
        if (!startPoint.HasValue || startEvent is null)
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            ClearDragState(control, e.Pointer);
            ResetDragVisualState();
            _draggingField = null;
            _draggingSource = null;
            return;
        }

        var isDragging = control.GetValue(IsDraggingProperty);
        var delta = e.GetPosition(control) - startPoint.Value;
        if (!isDragging && Math.Abs(delta.X) < DragStartThreshold && Math.Abs(delta.Y) < DragStartThreshold)
        {
            return;
        }

        if (!isDragging)
        {
            _draggingSource = control.FindAncestorOfType<ListBox>();
            _draggingControl = control;
            control.Cursor = DraggableFieldCursor;
            BeginDragVisual(control, _draggingField, startEvent);
            ApplyFieldBlockVisualState(control, isDragging: true);
            control.SetValue(IsDraggingProperty, true);
        }

        UpdatePointerDragPreview(e);
    }

    /// <summary>
    /// Only a left press on a movable field records the drag start. Capturing the pointer on the
    /// block makes later moves and the release reach this block even outside it or over the other
    /// list.
    /// </summary>
    private void OnFieldPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not FieldOption item || item.IsFixed)
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _draggingField = item;
        control.SetValue(DragStartPointProperty, e.GetPosition(control));
        control.SetValue(DragStartEventProperty, e);
        e.Pointer.Capture(control);
    }

    /// <summary>
    /// The drop must run before cleanup: CompletePointerDrag needs IsDragging and _draggingControl,
    /// which ClearDragState and ResetDragVisualState reset.
    /// </summary>
    private void OnFieldPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Control control)
        {
            CompletePointerDrag(e);
            ClearDragState(control, e.Pointer);
            ResetDragVisualState();
            _draggingField = null;
            _draggingSource = null;
        }
    }

    /// <summary>
    /// Losing capture cancels without dropping, restoring the block and removing the ghost.
    /// </summary>
    private void OnFieldPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (sender is Control control)
        {
            ClearDragState(control, null);
            ResetDragVisualState();
            _draggingField = null;
            _draggingSource = null;
        }
    }

    /// <summary>
    /// Outside both lists, or over a drop that CanDropField rejects, both insert bars are hidden
    /// and the ghost stays where it was. Otherwise the ghost follows into the target list's overlay
    /// and the bar marks the clamped insert slot.
    /// </summary>
    private void UpdatePointerDragPreview(PointerEventArgs e)
    {
        var targetListBox = ResolvePointerTargetList(e);
        if (targetListBox is null || !CanDropField(_draggingField, _draggingSource, targetListBox))
        {
            _availableInsertIndicator.IsVisible = false;
            _visibleInsertIndicator.IsVisible = false;
            return;
        }

        var raw = e.GetPosition(targetListBox);
        UpdateDragGhost(targetListBox, raw);
        var insertIndex = ClampDropIndex(targetListBox, GetDropIndex(targetListBox, raw));
        ShowInsertIndicator(targetListBox, insertIndex);
    }

    /// <summary>
    /// Runs only for a real drag. The slot is recomputed from the release position and clamped the
    /// same way as the preview, so the field lands where the bar last showed.
    /// </summary>
    private void CompletePointerDrag(PointerEventArgs e)
    {
        if (_draggingControl?.GetValue(IsDraggingProperty) != true || _draggingField is null)
        {
            return;
        }

        var targetListBox = ResolvePointerTargetList(e);
        var sourceCollection = GetCollection(_draggingSource);
        var targetCollection = GetCollection(targetListBox);
        if (targetListBox is null || sourceCollection is null || targetCollection is null)
        {
            return;
        }

        if (!CanDropField(_draggingField, _draggingSource, targetListBox))
        {
            return;
        }

        var insertIndex = GetDropIndex(targetListBox, e.GetPosition(targetListBox));
        insertIndex = ClampDropIndex(targetListBox, insertIndex);
        MoveField(_draggingField, sourceCollection, targetCollection, insertIndex);
    }

    /// <summary>
    /// The not-shown list is tested first; each list is tested in its own coordinate space.
    /// </summary>
    private ListBox? ResolvePointerTargetList(PointerEventArgs e)
    {
        if (IsPointerWithinList(e, _availableListBox))
        {
            return _availableListBox;
        }

        if (IsPointerWithinList(e, _visibleListBox))
        {
            return _visibleListBox;
        }

        return null;
    }

    /// <summary>
    /// A list whose own IsVisible is false is never a target. Otherwise the pointer must fall in
    /// its 0..Width by 0..Height box, edges included.
    /// </summary>
    private static bool IsPointerWithinList(PointerEventArgs e, ListBox candidate)
    {
        if (!candidate.IsVisible)
        {
            return false;
        }

        var position = e.GetPosition(candidate);
        return position.X >= 0 &&
            position.Y >= 0 &&
            position.X <= candidate.Bounds.Width &&
            position.Y <= candidate.Bounds.Height;
    }

    /// <summary>
    /// Fixed and freeze-line items never move, and a field must pass CanRemoveVisibleField to leave
    /// the shown list. In a same-list move downward the target index drops by one after removal: in
    /// [T,a,b,c], dropping a at slot 3 gives [T,b,a,c]. Shown-list targets stay within the
    /// configurable range; the not-shown list is re-sorted into catalog order, so its drop slot
    /// does not stick.
    /// </summary>
    private void MoveField(
        FieldOption item,
        ObservableCollection<FieldOption> source,
        ObservableCollection<FieldOption> target,
        int targetIndex)
    {
        if (item.IsFixed || item.IsFreezeLine)
        {
            return;
        }

        var sourceIndex = source.IndexOf(item);
        if (sourceIndex < 0)
        {
            return;
        }

        if (ReferenceEquals(source, _visibleFields) &&
            ReferenceEquals(target, _availableFields) &&
            !CanRemoveVisibleField(item))
        {
            return;
        }

        source.RemoveAt(sourceIndex);
        if (ReferenceEquals(source, target) && sourceIndex < targetIndex)
        {
            targetIndex--;
        }

        targetIndex = ReferenceEquals(target, _visibleFields)
            ? ClampVisibleInsertIndex(targetIndex)
            : Math.Clamp(targetIndex, 0, target.Count);
        target.Insert(targetIndex, item);
        if (ReferenceEquals(target, _availableFields))
        {
            SortAvailableFields();
        }
        SyncFreezeLinePosition();
        RefreshVisibleFieldActionStates();
        UpdateHeaders();
        PersistActiveSectionState();
        UpdateRestoreDefaultsButtonState();
    }

    /// <summary>
    /// Button moves have no drop slot. An add appends the field just before the fixed-bottom
    /// fields, and a remove sends it to the not-shown list, which is then sorted into catalog
    /// order.
    /// </summary>
    private void MoveByButton(FieldOption item, ListBox owner)
    {
        if (item.IsFixed || item.IsFreezeLine)
        {
            return;
        }

        var source = GetCollection(owner);
        if (source is null)
        {
            return;
        }

        if (ReferenceEquals(owner, _availableListBox))
        {
            MoveField(item, source, _visibleFields, GetVisibleAppendIndex());
        }
        else
        {
            if (!CanRemoveVisibleField(item))
            {
                return;
            }

            MoveField(item, source, _availableFields, _availableFields.Count);
        }
    }

    /// <summary>
    /// Not-shown fields can always be added; shown fields need the same removal check as a drop.
    /// </summary>
    private bool CanMoveByButton(FieldOption item, ListBox owner)
    {
        if (item.IsFixed || item.IsFreezeLine)
        {
            return false;
        }

        return ReferenceEquals(owner, _availableListBox) || CanRemoveVisibleField(item);
    }

    /// <summary>
    /// Protected fields can never be removed. Any other field can be removed only while more than
    /// one configurable field is shown, so 2 allows a removal and 1 blocks it.
    /// </summary>
    private bool CanRemoveVisibleField(FieldOption item)
    {
        if (IsProtectedVisibleField(item))
        {
            return false;
        }

        return CountConfigurableVisibleFields() > 1;
    }

    private int CountConfigurableVisibleFields()
    {
        return _visibleFields.Count(item => !item.IsFixed && !item.IsFreezeLine);
    }

    /// <summary>
    /// Every drop of a movable field is allowed except a shown-to-not-shown move that
    /// CanRemoveVisibleField rejects; reordering a protected field within the shown list stays
    /// allowed.
    /// </summary>
    private bool CanDropField(FieldOption? item, ListBox? sourceListBox, ListBox targetListBox)
    {
        if (item is null || item.IsFixed || item.IsFreezeLine)
        {
            return false;
        }

        var source = GetCollection(sourceListBox);
        var target = GetCollection(targetListBox);
        if (source is null || target is null)
        {
            return false;
        }

        return !ReferenceEquals(source, _visibleFields) ||
            !ReferenceEquals(target, _availableFields) ||
            CanRemoveVisibleField(item);
    }

    /// <summary>
    /// A field is protected by exact display name, by exact key ignoring case, or by a key
    /// containing one of the fragments.
    /// </summary>
    private static bool IsProtectedVisibleField(FieldOption item)
    {
        if (ProtectedVisibleFieldDisplayNames.Contains(item.DisplayName) ||
            ProtectedVisibleFieldKeys.Contains(item.Key))
        {
            return true;
        }

        foreach (var fragment in ProtectedVisibleFieldKeyFragments)
        {
            if (item.Key.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private ObservableCollection<FieldOption>? GetCollection(ListBox? listBox)
    {
        if (ReferenceEquals(listBox, _availableListBox))
        {
            return _availableFields;
        }

        if (ReferenceEquals(listBox, _visibleListBox))
        {
            return _visibleFields;
        }

        return null;
    }

    /// <summary>
    /// Returns the first realized item whose vertical midpoint is below the pointer, or the item
    /// count when the pointer is past all of them. With items 34 high at y 0, 34 and 68, a pointer
    /// at y 40 passes item 0's midpoint (17) but not item 1's (51), so it returns 1. Items without
    /// a container are skipped.
    /// </summary>
    private int GetDropIndex(ListBox targetListBox, Point pointer)
    {
        var count = targetListBox.ItemCount;
        if (count <= 0)
        {
            return 0;
        }

        for (var i = 0; i < count; i++)
        {
            var container = targetListBox.ContainerFromIndex(i);
            if (container is null)
            {
                continue;
            }

            var topLeft = container.TranslatePoint(new Point(0, 0), targetListBox);
            if (topLeft is null)
            {
                continue;
            }

            var middle = topLeft.Value.Y + (container.Bounds.Height * 0.5);
            if (pointer.Y < middle)
            {
                return i;
            }
        }

        return count;
    }

    private int ClampDropIndex(ListBox listBox, int dropIndex)
    {
        if (!ReferenceEquals(listBox, _visibleListBox))
        {
            return Math.Clamp(dropIndex, 0, listBox.ItemCount);
        }

        return ClampVisibleInsertIndex(dropIndex);
    }

    /// <summary>
    /// Keeps shown-list slots between the last fixed-top field and the first fixed-bottom field.
    /// With 1 fixed-top, 2 fixed-bottom and 8 entries, the range is 1..6; the upper bound never
    /// falls below the lower.
    /// </summary>
    private int ClampVisibleInsertIndex(int dropIndex)
    {
        var provider = _providers[_activeIndex];
        var minIndex = provider.FixedTop.Count;
        var maxIndex = Math.Max(minIndex, _visibleFields.Count - provider.FixedBottom.Count);
        return Math.Clamp(dropIndex, minIndex, maxIndex);
    }

    /// <summary>
    /// The slot just before the fixed-bottom fields, and never before the fixed-top ones.
    /// </summary>
    private int GetVisibleAppendIndex()
    {
        return Math.Max(_providers[_activeIndex].FixedTop.Count,
            _visibleFields.Count - _providers[_activeIndex].FixedBottom.Count);
    }

    /// <summary>
    /// Removes every freeze line, scanning from the end so removals do not shift indexes still to
    /// be checked. It then inserts one after the Nth configurable field, where N is the frozen
    /// count minus the fixed-top count. For a count of 4 with 1 fixed-top field the line follows
    /// the third configurable field. No line appears when N is 0 or fewer than N configurable
    /// fields are shown.
    /// </summary>
    private void SyncFreezeLinePosition()
    {
        var provider = _providers[_activeIndex];
        for (var i = _visibleFields.Count - 1; i >= 0; i--)
        {
            if (_visibleFields[i].IsFreezeLine)
            {
                _visibleFields.RemoveAt(i);
            }
        }

        var variableFrozenCount = Math.Max(0, _sectionFrozenColumnCounts[_activeIndex] - provider.FixedTop.Count);
        if (variableFrozenCount <= 0)
        {
            return;
        }

        var filledCount = 0;
        for (var i = 0; i < _visibleFields.Count; i++)
        {
            if (_visibleFields[i].IsFixed)
            {
                continue;
            }

            filledCount++;
            if (filledCount >= variableFrozenCount)
            {
                _visibleFields.Insert(i + 1, FieldOption.CreateFreezeLine(_sectionFrozenColumnCounts[_activeIndex]));
                break;
            }
        }
    }

    /// <summary>
    /// Providers that are not editable start at 0; editable ones start from their own count,
    /// clamped to 0..10.
    /// </summary>
    private static int GetInitialFrozenColumnCount(IFieldConfigProvider provider)
    {
        if (provider is not IEditableFrozenColumnCountProvider editableProvider)
        {
            return FrozenColumnCountMinimum;
        }

        return ClampFrozenColumnCount(editableProvider.FrozenColumnCount);
    }

    private static int ClampFrozenColumnCount(int value)
    {
        return Math.Clamp(value, FrozenColumnCountMinimum, FrozenColumnCountMaximum);
    }

    /// <summary>
    /// The bar's top margin puts it 1 above the boundary, never below 0, so the 2-pixel bar
    /// straddles the line between items. The other list's bar is hidden so only one shows at a
    /// time.
    /// </summary>
    private void ShowInsertIndicator(ListBox listBox, int insertIndex)
    {
        var insertIndicator = GetInsertIndicator(listBox);
        var targetY = GetInsertIndicatorY(listBox, insertIndex);
        insertIndicator.Margin = new Thickness(4, Math.Max(0, targetY - 1), 4, 0);
        insertIndicator.IsVisible = true;
        GetInsertIndicator(ReferenceEquals(listBox, _availableListBox) ? _visibleListBox : _availableListBox).IsVisible = false;
    }

    /// <summary>
    /// The boundary is the top of the item at insertIndex, or the bottom of the last item when
    /// inserting at the end. An empty list, or an item without a container, falls back to 4.
    /// </summary>
    private double GetInsertIndicatorY(ListBox listBox, int insertIndex)
    {
        var count = listBox.ItemCount;
        if (count <= 0)
        {
            return 4;
        }

        var clampedIndex = Math.Clamp(insertIndex, 0, count - 1);
        var container = listBox.ContainerFromIndex(clampedIndex);
        if (container is null)
        {
            return 4;
        }

        var point = container.TranslatePoint(new Point(0, 0), listBox);
        if (point is null)
        {
            return 4;
        }

        return insertIndex < count ? point.Value.Y : point.Value.Y + container.Bounds.Height;
    }

    private Border GetInsertIndicator(ListBox listBox)
    {
        return ReferenceEquals(listBox, _availableListBox) ? _availableInsertIndicator : _visibleInsertIndicator;
    }

    private FxCanvas GetDragOverlay(ListBox listBox)
    {
        return ReferenceEquals(listBox, _availableListBox) ? _availableDragOverlay : _visibleDragOverlay;
    }

    /// <summary>
    /// The ghost is sized like the dragged block and starts at the block's position in its own
    /// list, while the original is dimmed to 0.35. It is attached to the source list's overlay
    /// before it can be positioned.
    /// </summary>
    private void BeginDragVisual(Control sourceControl, FieldOption item, PointerPressedEventArgs startEvent)
    {
        _dragPointerOffset = startEvent.GetPosition(sourceControl);
        // The ghost copies the action row only for order-only shown lists, matching how the block
        // itself looks there.
        var showOrderOnlyActions = IsOrderOnlyProvider(_activeIndex) && ReferenceEquals(_draggingSource, _visibleListBox);
        _dragGhost = BuildDragGhost(item, sourceControl.Bounds.Width, sourceControl.Bounds.Height, showOrderOnlyActions);
        sourceControl.Opacity = 0.35;
        var sourceList = _draggingSource;
        if (sourceList == null)
        {
            return;
        }

        EnsureDragGhostAttached(sourceList);
        var itemTopLeft = sourceControl.TranslatePoint(new Point(0, 0), sourceList);
        if (itemTopLeft != null)
        {
            SetDragGhostPosition(sourceList, itemTopLeft.Value.X, itemTopLeft.Value.Y);
        }
    }

    /// <summary>
    /// A detached look-alike of the block: same label style and size, drawn at 0.8 opacity above
    /// the overlay's other children. With attachCommands false its action buttons do nothing.
    /// </summary>
    private Border BuildDragGhost(
        FieldOption item,
        double width,
        double height,
        bool showOrderOnlyActions)
    {
        var label = new TextBlock
        {
            Text = item.DisplayName,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18],
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextPrimary");

        Control content = label;
        if (showOrderOnlyActions)
        {
            var actions = BuildVisibleFieldActions(item, out _, attachCommands: false);
            actions.Opacity = 1;
            var wrapper = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*")
            };
            wrapper.AddElement(label, 0, 0);
            Grid.SetColumn(actions, 0);
            if (actions is StackPanel panel)
            {
                panel.HorizontalAlignment = HorizontalAlignment.Right;
            }

            wrapper.Children.Add(actions);
            content = wrapper;
        }

        var ghost = new Border
        {
            Width = width,
            Height = height,
            Opacity = DragGhostOpacity,
            IsHitTestVisible = false,
            Child = content,
            ZIndex = 20
        };
        ghost.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingNone
        );
        ghost.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        ghost.SetBackgroundKey(DragGhostBackgroundBrushKey);
        ghost.SetBorderBrushKey("Brush.Border12");
        return ghost;
    }

    /// <summary>
    /// Moves the ghost to the target list's overlay and keeps the grab point under the pointer.
    /// Grabbed at (10,8) with the pointer at (50,100), the ghost goes to (40,92) before clamping.
    /// </summary>
    private void UpdateDragGhost(ListBox listBox, Point pointer)
    {
        if (_dragGhost is null)
        {
            return;
        }

        EnsureDragGhostAttached(listBox);
        SetDragGhostPosition(
            listBox,
            pointer.X - _dragPointerOffset.X,
            pointer.Y - _dragPointerOffset.Y);
    }

    /// <summary>
    /// A control can have only one parent, so the ghost is removed from the other list's overlay
    /// before joining this one.
    /// </summary>
    private void EnsureDragGhostAttached(ListBox listBox)
    {
        if (_dragGhost is null)
        {
            return;
        }

        var overlay = GetDragOverlay(listBox);
        if (_dragGhost.Parent is Panel previousPanel && !ReferenceEquals(previousPanel, overlay))
        {
            previousPanel.Children.Remove(_dragGhost);
        }

        if (!overlay.Children.Contains(_dragGhost))
        {
            overlay.Children.Add(_dragGhost);
        }
    }

    /// <summary>
    /// Keeps the ghost inside the list: with a list 200 wide and a ghost 180 wide, its left edge
    /// stays in 0..20. When a list dimension is not laid out yet (0), only negative positions are
    /// clamped on that axis.
    /// </summary>
    private void SetDragGhostPosition(ListBox listBox, double desiredLeft, double desiredTop)
    {
        if (_dragGhost is null)
        {
            return;
        }

        var ghostWidth = _dragGhost.Width;
        var ghostHeight = _dragGhost.Height;
        var maxLeft = listBox.Bounds.Width > 0
            ? Math.Max(0, listBox.Bounds.Width - ghostWidth)
            : Math.Max(0, desiredLeft);
        var maxTop = listBox.Bounds.Height > 0
            ? Math.Max(0, listBox.Bounds.Height - ghostHeight)
            : Math.Max(0, desiredTop);
        Canvas.SetLeft(_dragGhost, Math.Clamp(desiredLeft, 0, maxLeft));
        Canvas.SetTop(_dragGhost, Math.Clamp(desiredTop, 0, maxTop));
    }

    /// <summary>
    /// Hides both insert bars and removes the ghost. The dragged block gets back full opacity, and
    /// its hover look is restored from whether the pointer is still over it.
    /// </summary>
    private void ResetDragVisualState()
    {
        _availableInsertIndicator.IsVisible = false;
        _visibleInsertIndicator.IsVisible = false;
        if (_dragGhost?.Parent is Panel currentPanel)
        {
            currentPanel.Children.Remove(_dragGhost);
        }

        _dragGhost = null;

        if (_draggingControl is not null)
        {
            _draggingControl.Opacity = 1;
            _draggingControl.Cursor = DraggableFieldCursor;
            ApplyFieldBlockVisualState(_draggingControl, isHovering: _draggingControl.IsPointerOver, isDragging: false);
            _draggingControl = null;
        }
    }

    /// <summary>
    /// OrderBy is stable and sorts by catalog position, so the not-shown list always reads in
    /// catalog order; keys missing from the catalog sort last.
    /// </summary>
    private void SortAvailableFields()
    {
        var ordered = _availableFields
            .OrderBy(item => FindCatalogIndex(item.Key))
            .ToArray();

        _availableFields.Clear();
        foreach (var item in ordered)
        {
            _availableFields.Add(item);
        }
    }

    /// <summary>
    /// Linear, case-insensitive search of the active catalog; a key not found returns int.MaxValue.
    /// </summary>
    private int FindCatalogIndex(string key)
    {
        for (var i = 0; i < _providers[_activeIndex].Catalog.Count; i++)
        {
            if (string.Equals(_providers[_activeIndex].Catalog[i].key, key, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return int.MaxValue;
    }

    /// <summary>
    /// Providers with a group title join the group of that title, and others use their own title,
    /// both compared ordinally. Groups keep first-appearance order and their indexes ascend. For
    /// providers A and B titled X and C ungrouped, this gives X:[0,1] and C:[2].
    /// </summary>
    private static List<FieldConfigGroup> BuildGroups(IReadOnlyList<IFieldConfigProvider> providers)
    {
        var groups = new List<FieldConfigGroup>();
        for (var i = 0; i < providers.Count; i++)
        {
            var groupTitle = providers[i] is IGroupedFieldConfigProvider groupedProvider
                ? groupedProvider.GroupTitle
                : providers[i].Title;

            var group = groups.FirstOrDefault(item => string.Equals(item.Title, groupTitle, StringComparison.Ordinal));
            if (group is null)
            {
                group = new FieldConfigGroup(groupTitle);
                groups.Add(group);
            }

            group.ProviderIndexes.Add(i);
        }

        return groups;
    }

    /// <summary>
    /// Capture is released only if this control still holds it; a null pointer, as on capture loss,
    /// skips release.
    /// </summary>
    private static void ClearDragState(Control control, IPointer? pointer)
    {
        control.SetValue(DragStartPointProperty, null);
        control.SetValue(DragStartEventProperty, null);
        control.SetValue(IsDraggingProperty, false);
        if (pointer?.Captured == control)
        {
            pointer.Capture(null);
        }
    }

    /// <summary>
    /// Order-only providers blank the not-shown header. Otherwise the shown header counts only
    /// configurable fields, leaving out fixed fields and the freeze line.
    /// </summary>
    private void UpdateHeaders()
    {
        if (IsOrderOnlyProvider(_activeIndex))
        {
            _availableHeader.Text = string.Empty;
            _visibleHeader.Text = "拖动排序";
            return;
        }

        _availableHeader.Text = "未展示";
        var visibleCount = _visibleFields.Count(f => !f.IsFixed && !f.IsFreezeLine);
        _visibleHeader.Text = $"已展示（{visibleCount}）";
    }

    /// <summary>
    /// An index outside the provider list counts as not order-only, rather than throwing.
    /// </summary>
    private bool IsOrderOnlyProvider(int providerIndex)
    {
        return providerIndex >= 0 &&
            providerIndex < _providers.Count &&
            IsOrderOnlyProvider(_providers[providerIndex]);
    }

    private static bool IsOrderOnlyProvider(IFieldConfigProvider provider)
    {
        return provider is IOrderOnlyFieldConfigProvider;
    }

    /// <summary>
    /// A primary button is a fixed 58 wide with centered text. Others are left-aligned and sized to
    /// content, with brand-colored text at 0.88, 1.0 and 0.72 strength for normal, hover and
    /// pressed.
    /// </summary>
    private FxButton CreateFooterButton(string text, bool primary, Action action)
    {
        var button = new FxButton
        {
            Content = text,
            Height = 32,
            MinHeight = 32,
            Variant = primary ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Medium,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = primary ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        if (primary)
        {
            button.Width = 58;
            button.MinWidth = 58;
        }

        if (!primary)
        {
            // 恢复默认按钮用浅色次按钮样式，整体更克制
            button.MinWidth = 0;
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingSm
            );
            button.BindThemeTokens(() =>
            {
                var brand = (SolidColorBrush)Themes.Brushes["Brush.TextBrand"];

                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "foreground")] = brand.OfStrength(0.88);
                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "hoverForeground")] = brand.OfStrength(1.0);
                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "pressedForeground")] = brand.OfStrength(0.72);
                button.Resources[FxComponentThemeTokens.BrushKey("button.text.secondary", "hoverBackground")] = Themes.Brushes["Brush.SurfaceHover"];
                button.CornerRadius = new CornerRadius(
                    ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
            },
            "Brush.TextBrand",
            "Brush.SurfaceHover",
            ComponentMetricKeys.RadiusSm);
        }

        button.SetFontSizeKey(FontKeys.Normal);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The default frozen count is set before the rebuild, so the freeze line and stepper rebuilt
    /// by ResetCollections already show it. Default keys pass through the same catalog filtering as
    /// saved keys, and the result is saved at once.
    /// </summary>
    private void RestoreDefaults()
    {
        var provider = _providers[_activeIndex];
        if (provider is IEditableFrozenColumnCountProvider editableProvider)
        {
            _sectionFrozenColumnCounts[_activeIndex] = ClampFrozenColumnCount(editableProvider.DefaultFrozenColumnCount);
        }

        ResetCollections(provider.DefaultKeys, provider);
        PersistActiveSectionState();
        UpdateRestoreDefaultsButtonState();
    }

    /// <summary>
    /// Disabled with an explanatory tip while the section already matches its defaults, enabled
    /// with no tip otherwise.
    /// </summary>
    private void UpdateRestoreDefaultsButtonState()
    {
        if (_restoreDefaultsButton is null)
        {
            return;
        }

        var isDefault = IsActiveSectionAtDefaults();
        _restoreDefaultsButton.IsEnabled = !isDefault;
        ToolTip.SetTip(_restoreDefaultsButton, isDefault ? "当前已恢复默认配置" : null);
    }

    /// <summary>
    /// Matches when the configurable shown keys equal DefaultKeys in the same order, ignoring case.
    /// Editable providers must also have the default frozen count after clamping.
    /// </summary>
    private bool IsActiveSectionAtDefaults()
    {
        var provider = _providers[_activeIndex];
        var visibleKeys = _visibleFields
            .Where(it => !it.IsFixed && !it.IsFreezeLine)
            .Select(it => it.Key)
            .ToList();
        if (!visibleKeys.SequenceEqual(provider.DefaultKeys, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return provider is not IEditableFrozenColumnCountProvider editableProvider ||
            _sectionFrozenColumnCounts[_activeIndex] == ClampFrozenColumnCount(editableProvider.DefaultFrozenColumnCount);
    }

    /// <summary>
    /// Refreshes the working copy first, then passes it to Save: with the frozen count for editable
    /// providers, or keys alone otherwise.
    /// </summary>
    private void PersistActiveSectionState()
    {
        SaveActiveSectionState();
        var provider = _providers[_activeIndex];
        if (provider is IEditableFrozenColumnCountProvider editableProvider)
        {
            editableProvider.Save(_sectionVisibleKeys[_activeIndex], _sectionFrozenColumnCounts[_activeIndex]);
            return;
        }

        provider.Save(_sectionVisibleKeys[_activeIndex]);
    }

    private sealed class PrimaryTabVisualState
    {
        public PrimaryTabVisualState(
            Border container,
            GalvaRiaIcon icon,
            TextBlock label)
        {
            Container = container;
            Icon = icon;
            Label = label;
        }

        public Border Container { get; }

        public GalvaRiaIcon Icon { get; }

        public TextBlock Label { get; }
    }

    private sealed class SecondaryTabVisualState
    {
        public SecondaryTabVisualState(Border container, TextBlock label)
        {
            Container = container;
            Label = label;
        }

        public Border Container { get; }

        public TextBlock Label { get; }
    }

    /// <summary>
    /// Holds the controls captured when a block was built, plus the mutable hover and drag flags
    /// that ApplyFieldBlockVisualState combines. MoveButton is null when the block has a
    /// placeholder instead.
    /// </summary>
    private sealed class FieldBlockVisualState
    {
        public FieldBlockVisualState(
            FieldOption item,
            TextBlock label,
            string normalBackgroundKey,
            StackPanel? actionsHost,
            FxButton? promoteButton,
            FxButton? moveButton,
            ListBox? moveButtonOwner)
        {
            Item = item;
            Label = label;
            NormalBackgroundKey = normalBackgroundKey;
            ActionsHost = actionsHost;
            PromoteButton = promoteButton;
            MoveButton = moveButton;
            MoveButtonOwner = moveButtonOwner;
        }

        public FieldOption Item { get; }

        public TextBlock Label { get; }

        public string NormalBackgroundKey { get; }

        public StackPanel? ActionsHost { get; }

        public FxButton? PromoteButton { get; }

        public FxButton? MoveButton { get; }

        public ListBox? MoveButtonOwner { get; }

        public bool IsHovering { get; set; }

        public bool IsDragging { get; set; }
    }

    /// <summary>
    /// There is no Equals override, so IndexOf, Contains and the ReferenceEquals checks all match
    /// one FieldOption instance, never equal keys.
    /// </summary>
    private sealed class FieldOption
    {
        private const string FreezeLineKey = "__freeze_line__";

        public FieldOption(string key, string displayName, bool isFixed = false)
        {
            Key = key;
            DisplayName = displayName;
            IsFixed = isFixed;
        }

        /// <summary>
        /// The freeze line is also IsFixed, so every guard that excludes fixed fields excludes it
        /// too. Its label shows the full frozen count, including fixed-top fields.
        /// </summary>
        private FieldOption(int frozenCount)
        {
            Key = FreezeLineKey;
            DisplayName = $"前 {frozenCount} 列固定";
            IsFixed = true;
            IsFreezeLine = true;
        }

        public string Key { get; }

        public string DisplayName { get; }

        public bool IsFixed { get; }

        public bool IsFreezeLine { get; }

        public static FieldOption CreateFreezeLine(int frozenCount) => new(frozenCount);
    }

    /// <summary>
    /// A named tab grouping provider indexes, filled in ascending order by BuildGroups.
    /// </summary>
    private sealed class FieldConfigGroup
    {
        public FieldConfigGroup(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public List<int> ProviderIndexes { get; } = new();

        public bool ContainsProvider(int providerIndex)
        {
            return ProviderIndexes.Contains(providerIndex);
        }
    }
}

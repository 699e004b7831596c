/*
 * Builds the basic-components preview area of the component library panel. It has a tab control
 * whose pages are built lazily into per-tab content hosts, and a variant designer that pairs a
 * selector with preview, colour and metric editors. BuildBasicPreview wraps the tabs from
 * BuildGalvaRiaComponentTabs. Choosing a tab fills its host through
 * EnsureBasicComponentTabContent, and RefreshCurrentBasicComponentTab or
 * RefreshCurrentComponentDesigner force a rebuild. The selected tab index, the host map and the
 * per-tab variant choices are kept in fields, so a rebuild restores them. In
 * BuildComponentVariantDesigner, one local SelectVariant callback drives both the editors and the
 * selector highlight, and the selector is either a flat button list or a tree grouped by group,
 * display-name prefix and subgroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    private const int ComboBoxDefaultDropDownPreviewItemCount = 6;
    private const int ComboBoxScrollableDropDownPreviewItemCount = 12;
    private const string TabIndicatorStylePresetCustom = "__custom__";
    private const string TabIndicatorStylePresetFullWidth = "full-width";
    private const string TabIndicatorStylePresetCenteredSmall = "centered-small";
    private const string TabIndicatorStylePresetCenteredMedium = "centered-medium";
    private const string TabIndicatorStylePresetLeading = "leading";
    private const string TabIndicatorStylePresetTrailing = "trailing";

    private string _selectedIconToggleButtonIconKey = "Navigation.Menu";
    private string _selectedTextButtonIconKey = "Navigation.ArrowRight";
    private string _selectedButtonIconKey = "Action.Add";
    private string _selectedButtonLeadingIconKey = "Text.Search";
    private string _selectedButtonTrailingIconKey = "Navigation.ArrowRight";
    private string _selectedButtonLoadingIconKey = "Navigation.Refresh";
    private string _selectedButtonIconFillColorKey = "PrimaryContentBrush";
    private string _selectedGalvaRiaIconKey = "Action.Add";
    private string _selectedGalvaRiaIconFillColorKey = "PrimaryContentBrush";
    private string _selectedGalvaRiaIconHoverFillColorKey = "PrimaryHoverBrush";
    private IconSizePattern _selectedGalvaRiaIconSizePattern = IconSizePattern.Standard;
    private string _selectedComboBoxDisplayMemberPath = "Name";
    private string _selectedComboBoxIconKey = "Navigation.ArrowDown";
    private string _selectedComboBoxIconFillColorKey = "PrimaryContentBrush";
    private string _selectedToggleButtonIconFillColorKey = "PrimaryContentBrush";
    private string _selectedToggleButtonActiveIconFillColorKey = "CautionContentBrush";
    private int _selectedBreadcrumbCurrentIndex;
    private string _selectedBreadcrumbSeparatorIconKey = "Navigation.Chevron";
    private string _selectedOverflowTabBarDisplayMemberPath = "Name";
    private string _selectedOverflowTabBarOverflowText = "⌄";
    private string? _selectedOverflowTabBarIconKey = "Navigation.Menu";
    private bool _selectedOverflowTabBarUsesSelectedText;
    private int _selectedTabOverflowThreshold = 5;
    private int _selectedNumericDecimalPlaces;
    private bool _selectedNumericUseThousandSeparator;
    /// <summary>
    /// Selected variant index per designer tab key, with keys matched ignoring case.
    /// BuildComponentVariantDesigner reads it to restore the last choice and clamps it, and
    /// SelectVariant writes it on every change, so a rebuilt designer reopens on the variant chosen
    /// before.
    /// </summary>
    private readonly Dictionary<string, int> _basicComponentVariantIndices = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ComponentVariantVisualState> _basicComponentColorStateSelections = new(StringComparer.OrdinalIgnoreCase);
    private const string FxListBoxDesignerCommonSubGroup = "通用";
    private const string FxItemConfigDesignerGroup = "通用下拉项（FxItemConfig）";

    private readonly Dictionary<string, FxItemConfig> _liveItemConfigs = new(StringComparer.OrdinalIgnoreCase);
    private const string FxComboBoxDesignerCommonSubGroup = "通用";
    private FxTextBlock? _governanceToolStatus;
    private FxTextBox? _governanceFigmaTokenPathBox;
    private FxCheckBox? _governanceApplyFigmaTokensCheckBox;
    private FxStackPanel? _governanceReportHistoryHost;
    private FxStackPanel? _governanceAcceptanceChecklistHost;
    private FxTextBlock? _governanceAcceptanceProgressText;
    private FxStackPanel? _governanceFigmaPreflightHost;
    private FxTextBlock? _governanceAutoAcceptanceStatus;
    private FxTextBox? _governanceScenarioSearchBox;
    private FxStackPanel? _governanceScenarioSearchResultsHost;
    private FxCheckBox? _decisionInterruptsFlowCheckBox;
    private FxCheckBox? _decisionLongFormCheckBox;
    private FxCheckBox? _decisionInstantFeedbackCheckBox;
    private FxCheckBox? _decisionDataDenseCheckBox;
    private FxTextBlock? _decisionWizardResultText;
    private readonly List<GovernanceReportHistoryItem> _governanceReportHistory = [];
    private readonly List<GovernanceChecklistItem> _governanceChecklist = [];

    private const string CommonComponentsTabKey = "common.components";
    private readonly Dictionary<IconCategory, FxButton> _iconCategoryButtons = [];
    private ComboBox _iconSizeSelector = null!;
    private IconCategory _activeIconCategory;
    private const int IconPreviewColumns = 20;
    private IconSizePattern _activeSizePattern = IconSizePattern.Mini;
    private const double MinFontWeightTokenValue = 1d;
    private const double MaxFontWeightTokenValue = 1000d;
    private const double PreviewStateTileCompactWidth = 94;
    private const double PreviewStateTileStandardWidth = 106;
    private const double PreviewStateTileComfortableWidth = 118;
    private const double PreviewStateTileCompactMinHeight = 58;
    private const double PreviewStateTileMinHeight = 64;
    private const double OrderPreviewEditorWidth = 150;
    private const double ScenarioPreviewSurfaceWidth = 300;
    private const string OrderSummaryColumnDefinitions = "86,*";
    private const int MaxHistoryEntries = 30;
    private const int MaxThemeReleaseRecords = 8;

    private readonly AppearanceSettingsManager _appearanceSettingsManager;
    private readonly ComponentLibraryColorDerivationService _colorDerivationService;
    private readonly Dictionary<string, string> _localColorTokenValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyList<ComponentLibraryTokenDefinition> _boundReferenceTokens;
    private readonly IReadOnlyDictionary<string, string> _boundReferenceTokenDefaults;
    private readonly ContentControl _navigationHost;
    private readonly ContentControl _toolbarHost;
    private readonly ContentControl _contentHost;
    private readonly ContentControl _previewRailHost;
    private readonly ContentControl _iconsPreviewHost;
    private readonly ContentControl _rawEditorTabHost;
    private readonly ContentControl _semanticEditorTabHost;
    private readonly ContentControl _businessEditorTabHost;
    private readonly ContentControl _appearanceEditorTabHost;
    private readonly ContentControl _layoutEditorTabHost;
    private readonly ContentControl _typographyEditorTabHost;
    private readonly ContentControl _basicPreviewHost;
    private readonly ContentControl _commonPreviewHost;
    private readonly ContentControl _governanceWorkbenchHost;
    private readonly DispatcherTimer _previewRefreshTimer;
    private readonly DispatcherTimer _colorPersistTimer;
    /// <summary>
    /// Colour token name to its pending preview (colour value, brush/resource key). Shared by
    /// reference with _previewOverrideRuntime, which queues, saves and restores the entries.
    /// </summary>
    private readonly Dictionary<string, (string Hex, string? RefKey)> _pendingColorOverrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly ComponentLibraryPreviewOverrideRuntime _previewOverrideRuntime;
    private readonly Dictionary<int, List<Action>> _editorTabRefreshers = new();
    private readonly Dictionary<ComponentLibraryTokenDependency, List<Action>> _tokenDependencyRefreshers = new();
    private readonly List<FxBorder> _workspaceNavigationButtons = [];
    private readonly Stack<WorkbenchHistoryEntry> _undoStack = new();
    private readonly Stack<WorkbenchHistoryEntry> _redoStack = new();
    private readonly List<ThemeReleaseRecord> _themeReleaseRecords = new();
    private readonly List<string> _geometryKeys = [];
    private readonly List<string> _drawingKeys = [];
    private readonly EventHandler _tokenChangedHandler;
    private IReadOnlyList<string>? _cachedRawTokenNames;
    private Dictionary<string, (string Value, string Order, string TokenName)>? _cachedDerivedTokenMap;
    /// <summary>
    /// The two lookup caches compare keys differently: this one ignores case, while
    /// _resourceMissCache below uses the default string comparison, which is case-sensitive.
    /// </summary>
    private readonly Dictionary<string, string> _resolveCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _resourceMissCache = [];

    private Popup? _tokenRefPopup;
    private ListBox? _tokenRefListBox;
    private Action<string>? _tokenRefOnSelect;
    private FxTextBox? _workspaceSearchBox;
    private FxStackPanel? _workspaceNavigationItemsHost;
    private string _workspaceSearchText = string.Empty;
    private TextBox? _iconSearchBox;
    private WrapPanel? _iconPanel;
    /// <summary>
    /// Tab control from the latest BuildGalvaRiaComponentTabs call. While it is null,
    /// RefreshCurrentBasicComponentTab rebuilds the whole basic preview instead of a single tab.
    /// </summary>
    private TabControl? _basicComponentTabControl;
    /// <summary>
    /// Content host per tab index, cleared and refilled by each tab build. A host whose Content is
    /// still null has not been built yet.
    /// </summary>
    private readonly Dictionary<int, ContentControl> _basicComponentTabHosts = [];
    /// <summary>
    /// RefreshCurrentComponentDesigner treats the value 3 as the common-components page and any
    /// other value as the basic-component tabs.
    /// </summary>
    private int _contentTabIndex;
    private int _editorTabIndex;
    /// <summary>
    /// Last selected basic tab. It is updated by the tab control's SelectedIndex handler and
    /// clamped before each rebuild reuses it.
    /// </summary>
    private int _basicComponentTabIndex;
    private int _workspaceIndex;
    private int _buildingEditorTabIndex;
    private bool _isRefreshingEditor;
    private bool _isApplyingReferenceCascade;
    private bool _isRestoringHistory;
    private bool _isHistorySuppressed;
    private bool _hideTokenReferenceColumn;
    private WorkbenchDensity _density = WorkbenchDensity.Comfortable;
    private string? _selectedPreviewTokenName;
    private string? _selectedPreviewTokenDescription;
    private int _resolveCallCount;
    private LayoutDiagnosticsSettingsWindow? _layoutDiagnosticsSettingsWindow;

    private Control BuildBasicPreview()
    {
        // Each call creates a new tab control through BuildGalvaRiaComponentTabs, which also
        // resets the host map, so any earlier tab control is no longer tracked.
        var root = new FxStackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        root.Children.Add(CreateBasicSectionHeader(
            "基础组件",
            "Fx 基础组件按类型展示；设计组件优先，Avalonia 原生包装作为覆盖补齐。"));
        root.Children.Add(CreateBasicPreviewCard("Fx 基础组件", BuildGalvaRiaComponentTabs()));
        return root;
    }

    private Control BuildGalvaRiaComponentTabs()
    {
        var tabDefinitions = CreateBasicComponentTabDefinitions();
        // Keeps the stored tab valid when the definition count changes. For example, a saved index
        // of 7 with 5 definitions becomes 4.
        _basicComponentTabIndex = Math.Clamp(_basicComponentTabIndex, 0, tabDefinitions.Length - 1);
        // Hosts from an earlier build belong to the old tab control. Clearing them first means
        // EnsureBasicComponentTabContent only ever fills hosts that this tab control shows.
        _basicComponentTabHosts.Clear();

        var tabs = new FxTabControl
        {
            Background = Brushes.Transparent,
            SelectedIndex = _basicComponentTabIndex,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _basicComponentTabControl = tabs;

        // Every tab gets an empty host at once, but its content is built only when the tab is
        // first shown. Unvisited tabs therefore hold nothing but the empty host.
        for (var index = 0; index < tabDefinitions.Length; index++) 
        {
            var contentHost = new FxContentControl();
            _basicComponentTabHosts[index] = contentHost;
            tabs.Items.Add(CreateBasicTab(tabDefinitions[index].Header, contentHost));
        }

        // SelectedIndex is assigned again now that the items exist. The value in the initializer
        // was set while the control was still empty.
        tabs.SelectedIndex = _basicComponentTabIndex;
        tabs.PropertyChanged += (_, e) =>
        {
            // The handler reacts only to SelectedIndex changes; every other property change
            // returns at once.
            if (e.Property != SelectingItemsControl.SelectedIndexProperty)
            {
                return;
            }

            // A SelectedIndex of -1 means no selection. It is ignored, so the stored index keeps
            // the last real tab.
            if (tabs.SelectedIndex >= 0)
            {
                _basicComponentTabIndex = tabs.SelectedIndex;
                EnsureBasicComponentTabContent(_basicComponentTabIndex, force: false);
            }
        };
        // The handler was attached after the index was set and only fires on later changes, so the
        // first visible tab is filled here.
        EnsureBasicComponentTabContent(_basicComponentTabIndex, force: false);
        return tabs;
    }

    private void EnsureBasicComponentTabContent(int tabIndex, bool force)
    {
        // Tab definitions are re-created on each call. Their order must match the order used when
        // the hosts were indexed in BuildGalvaRiaComponentTabs.
        var tabDefinitions = CreateBasicComponentTabDefinitions();
        // An index outside the current definitions returns without touching any host.
        if (tabIndex < 0 || tabIndex >= tabDefinitions.Length)
        {
            return;
        }

        // No host exists for this index when the tabs have not been built, or when the index
        // belongs to a build with more tabs.
        if (!_basicComponentTabHosts.TryGetValue(tabIndex, out var host))
        {
            return;
        }

        // Without force, a host that already has content is kept, so switching back to a visited
        // tab reuses its controls and any state they hold. Force replaces the content with a new
        // build.
        if (!force && host.Content is not null)
        {
            return;
        }

        host.Content = tabDefinitions[tabIndex].BuildContent();
    }

    private void RefreshCurrentBasicComponentTab()
    {
        // Without a tab control or hosts there is nothing to refresh in place, so the whole
        // preview is rebuilt into _basicPreviewHost. That rebuild creates the tabs and fills the
        // selected one.
        if (_basicComponentTabControl is null || _basicComponentTabHosts.Count == 0)
        {
            _basicPreviewHost.Content = BuildBasicPreview();
            return;
        }

        var tabDefinitions = CreateBasicComponentTabDefinitions();
        // Takes the control's live selection rather than the stored field; -1 clamps to 0.
        _basicComponentTabIndex = Math.Clamp(_basicComponentTabControl.SelectedIndex, 0, tabDefinitions.Length - 1);
        // Only the visible tab is rebuilt. Other tabs keep their earlier content until they are
        // forced or their host is recreated.
        EnsureBasicComponentTabContent(_basicComponentTabIndex, force: true);
    }

    private void RefreshCurrentComponentDesigner()
    {
        // Content tab 3 gets its whole common preview rebuilt. Any other index refreshes only the
        // current basic-component tab.
        if (_contentTabIndex == 3)
        {
            _commonPreviewHost.Content = BuildCommonPreview();
            return;
        }

        RefreshCurrentBasicComponentTab();
    }

    private static TabItem CreateBasicTab(string header, Control content)
    {
        return new FxTabItem
        {
            Header = header,
            Content = content
        };
    }

    private Control BuildComponentVariantDesigner(string tabKey, string tabName, IReadOnlyList<BasicComponentVariantOption> variants)
    {
        // An empty variant list shows a placeholder text and writes no selection into
        // _basicComponentVariantIndices.
        if (variants.Count == 0)
        {
            return CreateThemedTextBlock("暂无可配置控件。");
        }

        // The stored index is clamped to the current list and written back, so the dictionary
        // always holds a valid position. A stored 9 with 4 variants becomes 3, and a missing key
        // starts at 0.
        var selectedIndex = Math.Clamp(_basicComponentVariantIndices.TryGetValue(tabKey, out var existing) ? existing : 0, 0, variants.Count - 1);
        _basicComponentVariantIndices[tabKey] = selectedIndex;
        // The outer grid puts the selector in a fixed 200-wide column. The second column holds a
        // nested grid with the 340-wide preview and the editors filling the remaining width.
        var root = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("200,*"),
            ColumnSpacing = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var previewHost = new FxContentControl();
        var colorHost = new FxContentControl();
        var metricHost = new FxContentControl();
        // Passed to the selector builders so they can register per-entry callbacks. SelectVariant
        // calls each one with the new index.
        var selectorStateRefreshers = new List<Action<int>>();
        Control WrapSelectorSurface(Control selector) => new FxBorder
        {
            Padding = new Thickness(8),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = selector
        };
        var selectorBorder = WrapSelectorSurface(
            BuildVariantSelector(
                variants,
                selectedIndex,
                SelectVariant,
                selectorStateRefreshers,
                forceTreeSelector: !string.Equals(tabKey, "avalonia.text", StringComparison.OrdinalIgnoreCase)));

        root.Children.Add(selectorBorder);

        var rightColumn = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("340,*"),
            ColumnSpacing = 14,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var previewColumn = new FxStackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        previewColumn.Children.Add(CreateSectionHeader($"{tabName}控件", "选择一个控件或语义变体后，右侧只显示它实际使用的属性。"));
        previewColumn.Children.Add(previewHost);
        rightColumn.Children.Add(previewColumn);

        var colorColumn = new FxStackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        colorColumn.Children.Add(colorHost);
        colorColumn.Children.Add(metricHost);
        Grid.SetColumn(colorColumn, 1);
        rightColumn.Children.Add(colorColumn);

        Grid.SetColumn(rightColumn, 1);
        root.Children.Add(rightColumn);

        // A local function, so it can be passed to the selector above before its declaration. It
        // captures the three hosts and the variant list of this designer instance, so each
        // designer updates only its own hosts.
        void SelectVariant(int index)
        {
            _basicComponentVariantIndices[tabKey] = index;
            // Callers pass either the clamped initial index or an index carried by a selector
            // entry, so the list is indexed directly without a range check.
            var variant = variants[index];
            // The preview is replaced on every selection, including when the same variant is
            // chosen again.
            previewHost.Content = BuildVariantPreviewPanel(tabName, variant);
            // A custom panel replaces both the colour and metric editors, and the metric host is
            // left blank. Its refresh callback rebuilds only the preview.
            if (variant.BuildCustomPanel != null)
            {
                // The custom panel receives a callback that rebuilds only the preview for the same
                // variant. It can call it after its own edits without the panel being recreated.
                colorHost.Content = variant.BuildCustomPanel(() => previewHost.Content = BuildVariantPreviewPanel(tabName, variant));
                // An empty border clears metric editors left over from a previously selected
                // non-custom variant.
                metricHost.Content = new FxBorder();
            }
            else
            {
                colorHost.Content = BuildVariantColorPanel(variant);
                metricHost.Content = BuildVariantMetricPanel(variant);
            }

            // Selector visuals follow the selection, so the highlighted entry matches the content
            // shown.
            foreach (var refresher in selectorStateRefreshers)
            {
                refresher(index);
            }
        }

        // Runs after the selector is built, so all selector callbacks are already registered. The
        // hosts and the highlight are therefore filled before the designer is returned.
        SelectVariant(selectedIndex);
        return root;
    }

    private Control BuildVariantSelector(
        IReadOnlyList<BasicComponentVariantOption> variants,
        int selectedIndex,
        Action<int> selectVariant,
        ICollection<Action<int>> selectorStateRefreshers,
        bool forceTreeSelector)
    {
        // A tree is used when forced or when at least one variant declares a GroupName. Otherwise
        // the variants appear as a flat list of buttons.
        if (forceTreeSelector || variants.Any(variant => !string.IsNullOrWhiteSpace(variant.GroupName)))
        {
            return BuildVariantTreeSelector(variants, selectedIndex, selectVariant, selectorStateRefreshers);
        }

        return BuildFlatVariantSelector(variants, selectedIndex, selectVariant, selectorStateRefreshers);
    }

    private Control BuildFlatVariantSelector(
        IReadOnlyList<BasicComponentVariantOption> variants,
        int selectedIndex,
        Action<int> selectVariant,
        ICollection<Action<int>> selectorStateRefreshers)
    {
        var selector = new FxStackPanel
        {
            Spacing = 6
        };

        for (var index = 0; index < variants.Count; index++)
        {
            var variantIndex = index;
            // The button label prefers TreeDisplayName and falls back to DisplayName.
            selector.Children.Add(CreateVariantSelectorButton(
                variants[index].TreeDisplayName ?? variants[index].DisplayName,
                variantIndex,
                selectedIndex,
                selectVariant,
                selectorStateRefreshers,
                new Thickness(10, 0)));
        }

        return selector;
    }

    private Control BuildVariantTreeSelector(
        IReadOnlyList<BasicComponentVariantOption> variants,
        int selectedIndex,
        Action<int> selectVariant,
        ICollection<Action<int>> selectorStateRefreshers)
    {
        var tree = new FxTreeView
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Only nodes whose Tag is an int change the variant. Group and subgroup nodes built in
        // this method carry no Tag, so selecting one leaves the current variant in place.
        tree.SelectionChanged += (_, _) =>
        {
            if (tree.SelectedItem is FxTreeViewItem { Tag: int variantIndex })
            {
                selectVariant(variantIndex);
            }
        };

        // Each option is paired with its original position, so tree entries select the right
        // variant after grouping. GroupBy keeps groups in the order their first member appears.
        foreach (var groupSection in variants
                     .Select((option, index) => new { option, index })
                     .GroupBy(x => GetVariantTreeGroupName(x.option)))
        {
            // The key is blank only when GroupName is blank and DisplayName is blank or
            // whitespace. Such variants go straight to the tree root with no group node.
            if (string.IsNullOrWhiteSpace(groupSection.Key))
            {
                foreach (var item in groupSection)
                {
                    tree.Items.Add(CreateVariantTreeItem(
                        GetVariantTreeItemLabel(item.option),
                        item.index,
                        selectedIndex,
                        selectVariant,
                        selectorStateRefreshers));
                }

                continue;
            }

            var groupItem = new FxTreeViewItem
            {
                Header = new FxTextBlock
                {
                    Text = groupSection.Key,
                    Foreground = new SolidColorBrush(PrimaryTextColor),
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                },
                IsExpanded = true
            };

            // Variants without a subgroup sit directly under the group node, ahead of any subgroup
            // nodes.
            foreach (var item in groupSection.Where(x => string.IsNullOrWhiteSpace(x.option.SubGroupName)))
            {
                groupItem.Items.Add(CreateVariantTreeItem(
                    GetVariantTreeItemLabel(item.option),
                    item.index,
                    selectedIndex,
                    selectVariant,
                    selectorStateRefreshers));
            }

            foreach (var subGroupSection in groupSection
                         .Where(x => !string.IsNullOrWhiteSpace(x.option.SubGroupName))
                         .GroupBy(x => x.option.SubGroupName!))
            {
                var subGroupItem = new FxTreeViewItem
                {
                    Header = new FxTextBlock
                    {
                        Text = subGroupSection.Key,
                        Foreground = new SolidColorBrush(PrimaryTextColor),
                        FontWeight = FontWeight.Normal,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    IsExpanded = false
                };

                foreach (var item in subGroupSection)
                {
                    subGroupItem.Items.Add(CreateVariantTreeItem(
                        GetVariantTreeItemLabel(item.option),
                        item.index,
                        selectedIndex,
                        selectVariant,
                        selectorStateRefreshers));
                }

                groupItem.Items.Add(subGroupItem);
            }

            tree.Items.Add(groupItem);
        }

        return tree;
    }

    /// <summary>
    /// An explicit GroupName wins. Otherwise the text before the first '/' in DisplayName is used.
    /// </summary>
    private static string GetVariantTreeGroupName(BasicComponentVariantOption option)
    {
        if (!string.IsNullOrWhiteSpace(option.GroupName))
        {
            return option.GroupName;
        }

        var separatorIndex = option.DisplayName.IndexOf('/');
        // For example, "Button/Primary" gives "Button" and "Button" gives "Button". "/Primary" has
        // its separator at position 0, so the whole trimmed name "/Primary" becomes the group.
        return separatorIndex <= 0 ? option.DisplayName.Trim() : option.DisplayName[..separatorIndex].Trim();
    }

    /// <summary>
    /// A TreeDisplayName wins; otherwise the label is the text after the first '/' in DisplayName.
    /// </summary>
    private static string GetVariantTreeItemLabel(BasicComponentVariantOption option)
    {
        if (!string.IsNullOrWhiteSpace(option.TreeDisplayName))
        {
            return option.TreeDisplayName;
        }

        var separatorIndex = option.DisplayName.IndexOf('/');
        // "Button/Primary" gives "Primary". "Button" has no separator and "Button/" ends with it,
        // so both fall back to the "默认" label.
        return separatorIndex < 0 || separatorIndex >= option.DisplayName.Length - 1
            ? "默认"
            : option.DisplayName[(separatorIndex + 1)..].Trim();
    }
}

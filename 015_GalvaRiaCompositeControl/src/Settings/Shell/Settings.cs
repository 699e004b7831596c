/*
 * Builds a two-column settings shell: a left sidebar holding one clickable item per section and a
 * right area showing the selected section's tabbed content. Sections pass through SetSections or
 * AddSection, which check for duplicate ids, rebuild the sidebar and select a section. Selection
 * always runs through SelectSection or SelectContentTab. These set the active id, restyle the
 * sidebar items, put the section's cached or newly built tab control into the content host and
 * raise SelectionChanged. Sidebar items call back into SelectSection through a delegate. A stored
 * background key is applied to the existing chrome at once and to content built later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Shell;

/// <summary>
/// 设置主页签 metadata。
/// </summary>
public sealed class SettingsContentTab
{
    /// <summary>
    /// 创建设置主页签。
    /// </summary>
    /// <param name="id">强类型页签 id。</param>
    /// <param name="title">页签标题。</param>
    /// <param name="createContent">页签内容 view 工厂。</param>
    public SettingsContentTab(
        SettingsContentTabId id,
        string title,
        Func<Control> createContent)
    {
        // A title made only of whitespace is rejected the same way as a null or empty one.
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("设置页签标题不能为空。", nameof(title));
        }

        Id = id;
        Title = title;
        // The factory is required up front, so a null one fails when the tab is built rather than
        // when content is first shown.
        CreateContent = createContent ?? throw new ArgumentNullException(nameof(createContent));
    }

    /// <summary>
    /// 获取强类型页签 id。
    /// </summary>
    public SettingsContentTabId Id { get; }

    /// <summary>
    /// 获取页签 key。
    /// </summary>
    public string Key => Id.ToString();

    /// <summary>
    /// 获取页签标题。
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// 获取创建内容 view 的工厂。
    /// </summary>
    public Func<Control> CreateContent { get; }
}

/// <summary>
/// 设置壳内容 view。
/// </summary>
public sealed class SettingsShellContent : UserControl
{
    /// <summary>
    /// This width must match the first entry in SidebarColumnDefinitions; the grid's minimum width
    /// adds it to DefaultMinContentWidth (112 + 328 = 440).
    /// </summary>
    private const double SidebarWidth = 112d;
    /// <summary>
    /// The sidebar column is fixed at 112 and the content column takes the rest ("*").
    /// </summary>
    private const string SidebarColumnDefinitions = "112,*";
    private const double DefaultMinContentWidth = 328d;
    /// <summary>
    /// The bottom padding uses a margin metric key, while the other three sides use padding metrics
    /// in BuildRoot.
    /// </summary>
    private static readonly string ShellBottomPaddingMetricKey = ComponentMetricKeys.MarginLg;
    private const double NavigationItemHeight = 34d;
    private const double ContentSurfaceLeftGap = 16d;
    /// <summary>
    /// Caches one tabbed control per section id, so switching back to a section shows the same
    /// control instance with its state intact. SetSections clears it; AddSection does not.
    /// </summary>
    private readonly Dictionary<SettingsSectionId, SettingsTabbedSectionControl> _contentCache = [];
    private readonly List<SettingsShellNavigationItem> _navigationItems = [];
    private readonly List<SettingsShellSection> _sections = [];
    private readonly FxTextBlock _sidebarTitleBlock;
    private readonly StackPanel _navigationPanel;
    private readonly ContentControl _contentHost;
    /// <summary>
    /// These four fields are assigned by BuildRoot during construction; the null-forgiving
    /// initialisers only keep the compiler quiet until then.
    /// </summary>
    private Border _shellHost = null!;
    private Grid _layout = null!;
    private Border _sidebar = null!;
    private Border _contentSurface = null!;
    /// <summary>
    /// Null means no section is selected, which happens before the first selection and right after
    /// SetSections resets it.
    /// </summary>
    private SettingsSectionId? _activeSectionId;
    /// <summary>
    /// Remembered so that section content created later by ResolveContent gets the same background.
    /// </summary>
    private string? _shellBackgroundKey;

    /// <summary>
    /// 当前选中设置项变化时触发。
    /// </summary>
    public event EventHandler<SettingsShellSelectionChangedEventArgs>? SelectionChanged;

    /// <summary>
    /// 创建仍可被 XAML 使用的空设置壳。
    /// </summary>
    /// <remarks>
    /// 当前正式入口通过构造函数注入 sections；该保留构造函数避免破坏既有模板/设计态加载。
    /// </remarks>
    public SettingsShellContent()
        : this(Array.Empty<SettingsShellSection>())
    {
    }

    /// <summary>
    /// 创建设置壳并注入全部设置项。
    /// </summary>
    /// <param name="sections">设置项集合。</param>
    /// <param name="sidebarTitle">左侧导航标题。</param>
    public SettingsShellContent(
        IEnumerable<SettingsShellSection> sections,
        string sidebarTitle = "设置")
    {
        _sidebarTitleBlock = new FxTextBlock
        {
            Text = sidebarTitle,
            Variant = FxTextBlockVariant.Heading3,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Medium,
            LineHeight = 24,
        };
        // The font size and foreground are set through theme keys, not fixed values.
        _sidebarTitleBlock.SetFontSizeKey(FontKeys.Bigger);
        _sidebarTitleBlock.SetForegroundKey("Brush.TextPrimary");
        _navigationPanel = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
        };
        _navigationPanel.SetSpacingMetric(ComponentMetricKeys.PaddingSm);
        _contentHost = new FxContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The visual tree must exist before SetSections runs, because selecting the first section
        // writes into _contentHost.
        Content = BuildRoot();
        // With no sections, for example through the parameterless constructor, this shows the
        // empty-state panel.
        SetSections(sections);
    }

    /// <summary>
    /// 获取当前选中设置项 id。
    /// </summary>
    public SettingsSectionId? ActiveSectionId => _activeSectionId;

    /// <summary>
    /// 获取当前注入的设置项集合。
    /// </summary>
    public IReadOnlyList<SettingsShellSection> Sections => _sections.AsReadOnly();

    /// <summary>
    /// 设置设置壳底层背景角色。
    /// </summary>
    /// <param name="brushKey">主题背景画刷 key。</param>
    public void SetShellBackgroundKey(string brushKey)
    {
        // Null, empty and whitespace keys all throw before any state changes.
        if (string.IsNullOrWhiteSpace(brushKey))
        {
            throw new ArgumentException("Settings shell background brush key cannot be empty.", nameof(brushKey));
        }

        // The key is stored before it is applied, so content resolved afterwards also receives it.
        _shellBackgroundKey = brushKey;
        this.SetBackgroundKey(brushKey);
        // The null-conditional calls guard against the fields still being unassigned; after
        // construction they are all set. _contentHost is assigned in the constructor, so it needs
        // no guard.
        _shellHost?.SetBackgroundKey(brushKey);
        _layout?.SetBackgroundKey(brushKey);
        _sidebar?.SetBackgroundKey(brushKey);
        _contentSurface?.SetBackgroundKey(brushKey);
        _contentHost.SetBackgroundKey(brushKey);
        // Only the content currently shown is updated here. Cached controls for other sections
        // keep the background they were created with.
        if (_contentHost.Content is Control content)
        {
            content.SetBackgroundKey(brushKey);
        }
    }

    /// <summary>
    /// 替换全部设置项。
    /// </summary>
    /// <param name="sections">设置项集合。</param>
    public void SetSections(IEnumerable<SettingsShellSection> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);

        _sections.Clear();
        // NormalizeSections is a lazy iterator, so its duplicate-id check runs while AddRange
        // enumerates it.
        _sections.AddRange(NormalizeSections(sections));
        // The cache is cleared because cached controls were built from the old section objects.
        _contentCache.Clear();
        // Resetting the active id before selecting makes sure SelectSection does not return early
        // when the first new section has the same id as the old active one.
        _activeSectionId = null;
        RebuildNavigation();

        // The first section in the given order becomes the active one and raises SelectionChanged.
        if (_sections.Count > 0)
        {
            SelectSection(_sections[0].Id);
        }
        else
        {
            _contentHost.Content = BuildEmptyState();
        }
    }

    /// <summary>
    /// 添加设置项；第一个添加项会成为当前选中项。
    /// </summary>
    /// <param name="section">设置项。</param>
    public void AddSection(SettingsShellSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        // Ids must be unique across sections, the same rule NormalizeSections enforces in
        // SetSections.
        if (_sections.Any(item => item.Id == section.Id))
        {
            throw new ArgumentException($"设置项 id 已存在：{section.Id}", nameof(section));
        }

        _sections.Add(section);
        RebuildNavigation();
        // A section is selected here only when none is active, which replaces the empty-state
        // panel that SetSections showed for an empty list.
        if (!_activeSectionId.HasValue)
        {
            SelectSection(section.Id);
        }
    }

    /// <summary>
    /// 按强类型 id 切换当前设置项，并保留该设置项已创建内容 view 的临时状态。
    /// </summary>
    /// <param name="sectionId">强类型设置项 id。</param>
    /// <returns>切换成功时返回 <c>true</c>。</returns>
    public bool SelectSection(SettingsSectionId sectionId)
    {
        // Returns false for an unknown id without changing the selection or raising an event.
        var section = _sections.FirstOrDefault(item => item.Id == sectionId);
        if (section is null)
        {
            return false;
        }

        // Choosing the section that is already active returns true but raises no SelectionChanged
        // event.
        if (_activeSectionId == section.Id)
        {
            return true;
        }

        _activeSectionId = section.Id;
        RefreshNavigationSelection();
        // ResolveContent returns the cached control when one exists, so tab choice and edits in
        // that section survive switching away and back.
        _contentHost.Content = ResolveContent(section);
        SelectionChanged?.Invoke(this, new SettingsShellSelectionChangedEventArgs(section));
        return true;
    }

    /// <summary>
    /// 按设置项 id 与页签 key 选择二级页签。
    /// </summary>
    /// <param name="sectionId">设置项 id。</param>
    /// <param name="tabKey">页签 key。</param>
    /// <returns>选择成功时返回 <c>true</c>。</returns>
    public bool SelectContentTab(SettingsSectionId sectionId, string tabKey)
    {
        // The key is first mapped to an enum value; an unknown key gives false without touching
        // the selection.
        return TryParseTabId(tabKey, out var tabId) && SelectContentTab(sectionId, tabId);
    }

    /// <summary>
    /// 按设置项 id 与强类型页签 id 选择二级页签。需先选择父设置项以创建内容 control。
    /// </summary>
    /// <param name="sectionId">设置项 id。</param>
    /// <param name="tabId">页签 id。</param>
    /// <returns>选择成功时返回 <c>true</c>。</returns>
    public bool SelectContentTab(SettingsSectionId sectionId, SettingsContentTabId tabId)
    {
        // Both the section and the tab must exist. Checking HasTab first avoids building a content
        // control for a tab the section does not have.
        var section = _sections.FirstOrDefault(item => item.Id == sectionId);
        if (section is null || !section.HasTab(tabId))
        {
            return false;
        }

        // This creates and caches the section's control if needed, so the parent section does not
        // have to be selected first.
        var content = ResolveContent(section);
        // If the content control refuses the tab, the method returns false and the active section
        // stays as it was.
        if (!content.SelectTab(tabId, false))
        {
            return false;
        }

        // Unlike SelectSection, this path raises SelectionChanged even when the section was
        // already active, since the inner tab may have changed.
        _activeSectionId = section.Id;
        RefreshNavigationSelection();
        _contentHost.Content = content;
        SelectionChanged?.Invoke(this, new SettingsShellSelectionChangedEventArgs(section));
        return true;
    }

    /// <summary>
    /// 按页签 key 在全部设置项中选择二级页签。
    /// </summary>
    /// <param name="tabKey">页签 key。</param>
    /// <returns>选择成功时返回 <c>true</c>。</returns>
    public bool SelectContentTab(string tabKey)
    {
        // Blank keys are rejected here before parsing is tried.
        if (string.IsNullOrWhiteSpace(tabKey))
        {
            return false;
        }

        return TryParseTabId(tabKey, out var tabId) && SelectContentTab(tabId);
    }

    /// <summary>
    /// 按强类型页签 id 在全部设置项中选择二级页签。
    /// </summary>
    /// <param name="tabId">页签 id。</param>
    /// <returns>选择成功时返回 <c>true</c>。</returns>
    public bool SelectContentTab(SettingsContentTabId tabId)
    {
        // The first section in list order that contains the tab wins; later sections holding the
        // same tab id are never reached this way.
        var section = _sections.FirstOrDefault(item => item.HasTab(tabId));
        return section is not null && SelectContentTab(section.Id, tabId);
    }

    private Control BuildRoot()
    {
        // The outer border aligns left and top, so the shell sizes to its content and does not
        // stretch to fill its parent.
        _shellHost = new FxBorder { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        _shellHost.SetBackgroundKey("Brush.SurfaceTertiary");
        // Padding order is left, top, right, bottom: large sides, medium top and the bottom from
        // ShellBottomPaddingMetricKey.
        _shellHost.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingLg, ShellBottomPaddingMetricKey);

        // The minimum width of 440 keeps the content column at least 328 wide next to the 112
        // sidebar.
        _layout = new FxGrid
        {
            MinWidth = SidebarWidth + DefaultMinContentWidth,
            ColumnDefinitions = new ColumnDefinitions(SidebarColumnDefinitions),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _layout.SetBackgroundKey("Brush.SurfaceTertiary");

        _sidebar = BuildSidebar();
        Grid.SetColumn(_sidebar, 0);
        _layout.Children.Add(_sidebar);

        // The left margin puts a 16-unit gap between the sidebar and the content area.
        _contentSurface = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(ContentSurfaceLeftGap, 0, 0, 0),
            Child = _contentHost,
        };
        _contentSurface.SetBackgroundKey("Brush.SurfaceTertiary");
        Grid.SetColumn(_contentSurface, 1);
        _layout.Children.Add(_contentSurface);

        _shellHost.Child = _layout;
        return _shellHost;
    }

    private Border BuildSidebar()
    {
        var stack = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Children =
            {
                _sidebarTitleBlock,
                _navigationPanel,
            },
        };
        stack.SetSpacingMetric(ComponentMetricKeys.MarginLg);

        var sidebar = new FxBorder
        {
            Child = stack,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        sidebar.SetBackgroundKey("Brush.SurfaceTertiary");
        sidebar.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
        return sidebar;
    }

    /// <summary>
    /// All sidebar items are thrown away and rebuilt from _sections in order, so adding one section
    /// also rebuilds the existing items.
    /// </summary>
    private void RebuildNavigation()
    {
        _navigationPanel.Children.Clear();
        _navigationItems.Clear();

        foreach (var section in _sections)
        {
            // Each item gets a callback into SelectSection, so a click follows the same path as a
            // selection made in code.
            var item = new SettingsShellNavigationItem(section, sectionId => SelectSection(sectionId))
            {
                Height = NavigationItemHeight,
            };
            _navigationItems.Add(item);
            _navigationPanel.Children.Add(item);
        }

        // New items start unselected, so the current selection has to be applied again after a
        // rebuild.
        RefreshNavigationSelection();
    }

    private void RefreshNavigationSelection()
    {
        foreach (var item in _navigationItems)
        {
            // When _activeSectionId is null, no item matches and every item appears unselected.
            item.IsSelected = item.Section.Id == _activeSectionId;
        }
    }

    private SettingsTabbedSectionControl ResolveContent(SettingsShellSection section)
    {
        // A cache miss builds the tabbed control from the section's tabs and layout flags, and
        // later calls for the same id return that instance.
        if (!_contentCache.TryGetValue(section.Id, out var content))
        {
            content = new SettingsTabbedSectionControl(section.Tabs, section.WrapContentInScrollViewer, section.ShowTabBarWhenSingleTab);
            // The stored background key is applied only if one was set through
            // SetShellBackgroundKey.
            if (!string.IsNullOrWhiteSpace(_shellBackgroundKey))
            {
                content.SetBackgroundKey(_shellBackgroundKey);
            }

            _contentCache[section.Id] = content;
        }

        return content;
    }

    private static IEnumerable<SettingsShellSection> NormalizeSections(IEnumerable<SettingsShellSection> sections)
    {
        var ids = new HashSet<SettingsSectionId>();
        foreach (var section in sections)
        {
            // HashSet.Add returns false for an id already seen, so the second section with a given
            // id throws an ArgumentException naming that id.
            if (!ids.Add(section.Id))
            {
                throw new ArgumentException($"设置项 id 重复：{section.Id}", nameof(sections));
            }

            yield return section;
        }
    }

    /// <summary>
    /// Maps dotted keys such as "chart.base" to enum values. Any other text falls back to
    /// Enum.TryParse, ignoring case, so "ChartBase" or "chartbase" also parse. As usual for
    /// Enum.TryParse, numeric strings parse as well.
    /// </summary>
    private static bool TryParseTabId(string tabKey, out SettingsContentTabId tabId)
    {
        switch (tabKey)
        {
            case "chart.base":
                tabId = SettingsContentTabId.ChartBase;
                return true;
            case "chart.trend":
                tabId = SettingsContentTabId.ChartTrend;
                return true;
            case "chart.candle":
                tabId = SettingsContentTabId.ChartCandle;
                return true;
            case "chart.drawing":
                tabId = SettingsContentTabId.ChartDrawing;
                return true;
            case "chart.axis":
                tabId = SettingsContentTabId.ChartAxis;
                return true;
            case "quote.base":
                tabId = SettingsContentTabId.QuoteBase;
                return true;
            case "trade.general":
                tabId = SettingsContentTabId.TradeGeneral;
                return true;
            case "trade.default_price":
                tabId = SettingsContentTabId.TradeDefaultPrice;
                return true;
            case "trade.default_quantity":
                tabId = SettingsContentTabId.TradeDefaultQuantity;
                return true;
            default:
                return Enum.TryParse(tabKey, true, out tabId);
        }
    }

    private static Control BuildEmptyState()
    {
        return new GalvaRiaEmptyStatePanel("暂无设置项");
    }

    /// <summary>
    /// One sidebar entry: it shows an optional icon and the section title, reports left clicks
    /// through the delegate and styles itself from IsSelected and hover.
    /// </summary>
    private sealed class SettingsShellNavigationItem : Border
    {
        private readonly GalvaRiaIcon? _icon;
        private readonly FxTextBlock _titleBlock;
        private readonly Action<SettingsSectionId> _selectSection;
        private bool _isSelected;

        public SettingsShellNavigationItem(SettingsShellSection section, Action<SettingsSectionId> selectSection)
        {
            Section = section;
            _selectSection = selectSection;
            Cursor = new Cursor(StandardCursorType.Hand);
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Center;
            CornerRadius = new CornerRadius(4);
            this.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);

            // With an icon key the grid gets a 16-wide icon column before the title; without one
            // the title has the only column.
            var grid = new Grid
            {
                ColumnDefinitions = string.IsNullOrWhiteSpace(section.IconKey)
                    ? new ColumnDefinitions("*")
                    : new ColumnDefinitions("16,*"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };

            if (!string.IsNullOrWhiteSpace(section.IconKey))
            {
                _icon = new GalvaRiaIcon(section.IconKey, "Brush.IconPrimary", "Brush.IconActive")
                {
                    SizePattern = IconSizePattern.Control,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(_icon, 0);
                grid.Children.Add(_icon);
            }

            _titleBlock = new FxTextBlock
            {
                Text = section.Title,
                Variant = FxTextBlockVariant.Body,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Normal,
            };
            _titleBlock.SetFontSizeKey(FontKeys.Smaller);
            _titleBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
            _titleBlock.SetForegroundKey("Brush.TextPrimary");
            if (!string.IsNullOrWhiteSpace(section.IconKey))
            {
                // The left margin separates the title from the icon and is applied only when an
                // icon is present.
                _titleBlock.SetMarginMetrics(ComponentMetricKeys.MarginMd, "0", "0", "0");
            }

            Grid.SetColumn(_titleBlock, string.IsNullOrWhiteSpace(section.IconKey) ? 0 : 1);
            grid.Children.Add(_titleBlock);

            Child = grid;
            PointerPressed += OnPointerPressed;
            PointerEntered += OnPointerEntered;
            PointerExited += OnPointerExited;
            // Applies the unselected look at once, because _isSelected starts false and the setter
            // skips values that do not change.
            RefreshVisualState();
        }

        public SettingsShellSection Section { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value again does nothing, so hover styling is not reset by a
                // RefreshNavigationSelection call that leaves the state the same.
                if (_isSelected == value) return;
                _isSelected = value;
                RefreshVisualState();
            }
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button selects. The event is marked handled so parent controls do not
            // also act on the press.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                e.Handled = true;
                _selectSection(Section.Id);
            }
        }

        private void OnPointerEntered(object? sender, PointerEventArgs e)
        {
            // Hover highlighting only applies to unselected items; the selected one already uses
            // the same background.
            if (!IsSelected)
            {
                this.SetBackgroundKey("Brush.SurfaceQuaternary");
            }
        }

        private void OnPointerExited(object? sender, PointerEventArgs e)
        {
            // Leaving the item restores the background that matches its selection state, clearing
            // any hover highlight.
            RefreshVisualState();
        }

        private void RefreshVisualState()
        {
            // The title colour is the same in both states; selection shows through the background,
            // a medium font weight and the icon fill.
            this.SetBackgroundKey(IsSelected ? "Brush.SurfaceQuaternary" : "Brush.Transparent");
            _titleBlock.SetForegroundKey("Brush.TextPrimary");
            _titleBlock.FontWeight = IsSelected ? FontWeight.Medium : FontWeight.Normal;
            if (_icon is not null)
            {
                _icon.FillColorKey = IsSelected ? "Brush.IconActive" : "Brush.IconPrimary";
                // The hover fill is the active icon colour whether or not the item is selected.
                _icon.HoverFillResourceKey = "Brush.IconActive";
            }
        }
    }
}

/// <summary>
/// 设置壳一级导航 section metadata。
/// </summary>
public sealed class SettingsShellSection
{
    /// <summary>
    /// 创建一级设置项。
    /// </summary>
    /// <param name="id">强类型设置项 id。</param>
    /// <param name="title">设置项标题。</param>
    /// <param name="tabs">二级设置页。</param>
    /// <param name="iconKey">导航图标 key。</param>
    /// <param name="wrapContentInScrollViewer">是否为每个二级页签内容卡片内部包一层垂直滚动。</param>
    /// <param name="showTabBarWhenSingleTab">内容仅一个卡片时是否仍显示二级页签栏（默认 false）。</param>
    public SettingsShellSection(
        SettingsSectionId id,
        string title,
        IEnumerable<SettingsContentTab> tabs,
        string? iconKey = null,
        bool wrapContentInScrollViewer = true,
        bool showTabBarWhenSingleTab = false)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("设置项标题不能为空。", nameof(title));
        }

        Id = id;
        Title = title;
        IconKey = iconKey;
        // ToArray copies the tabs, so changing the caller's collection later does not change this
        // section.
        Tabs = (tabs ?? throw new ArgumentNullException(nameof(tabs))).ToArray();
        // A section with no tabs is rejected, so every section's content control has at least one
        // tab.
        if (Tabs.Count == 0)
        {
            throw new ArgumentException("设置项至少需要一个二级页签。", nameof(tabs));
        }

        WrapContentInScrollViewer = wrapContentInScrollViewer;
        ShowTabBarWhenSingleTab = showTabBarWhenSingleTab;
    }

    /// <summary>
    /// 获取强类型设置项 id。
    /// </summary>
    public SettingsSectionId Id { get; }

    /// <summary>
    /// 获取设置项标题。
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// 获取设置项图标 key。
    /// </summary>
    public string? IconKey { get; }

    /// <summary>
    /// 获取设置主页签集合。
    /// </summary>
    public IReadOnlyList<SettingsContentTab> Tabs { get; }

    /// <summary>
    /// 获取是否在主页签内容 control 外部包一层滚动容器。
    /// </summary>
    public bool WrapContentInScrollViewer { get; }

    /// <summary>
    /// 获取当主页仅有一个卡片时，是否仍显示二级页签栏。
    /// </summary>
    public bool ShowTabBarWhenSingleTab { get; }

    /// <summary>
    /// 判断当前设置项是否包含指定强类型 id 的二级页签。
    /// </summary>
    public bool HasTab(SettingsContentTabId tabId)
    {
        // Compares only tab ids; titles and factories play no part.
        return Tabs.Any(tab => tab.Id == tabId);
    }
}

/// <summary>
/// 设置壳当前设置项变化事件参数。
/// </summary>
public sealed class SettingsShellSelectionChangedEventArgs : EventArgs
{
    /// <summary>
    /// 创建设置壳选中项变化事件参数。
    /// </summary>
    /// <param name="section">当前选中的设置项。</param>
    public SettingsShellSelectionChangedEventArgs(SettingsShellSection section)
    {
        // The section object given here is the one from the shell's own list, so its Id matches
        // ActiveSectionId at the moment the event is raised.
        Section = section;
    }

    /// <summary>
    /// 获取当前选中的设置项。
    /// </summary>
    public SettingsShellSection Section { get; }
}

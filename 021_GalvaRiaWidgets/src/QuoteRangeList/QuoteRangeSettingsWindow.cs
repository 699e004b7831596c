/*
 * Modal dialog that edits an ordered list of quote ranges: the left column offers catalog entries
 * not yet chosen, and the right column shows the current selection. _selectedRanges holds all
 * selection state; every add, remove or restore edits it and then rebuilds both columns from
 * scratch. The constructor seeds the selection and builds the layout, then BuildCatalogAsync
 * awaits the catalog build. Back on the UI thread it stores the roots, clears the loading flag,
 * redraws the left column and raises DialogStateChanged so the dialog shell can re-read CanConfirm
 * and CanRestoreDefaults. ConfirmAsync copies the selection into Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;

namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// 行情列表设置弹窗：使用通用弹窗骨架，左侧目录分组与右侧已选项使用同一套定制列表行。
/// </summary>
public sealed class QuoteRangeSettingsWindow : GalvaRiaModalDialogWindow, CalreVioModalDialogContent
{
    /// <summary>
    /// The dialog size is fixed, because the constructor sets both min and max to these values.
    /// </summary>
    private const double DialogWidth = 480;
    private const double DialogHeight = 396;
    /// <summary>
    /// Height of the bordered two-column table; the scroll viewers inside absorb longer lists.
    /// </summary>
    private const double ContentSlotHeight = 292;
    /// <summary>
    /// Row height shared by every list item in both columns.
    /// </summary>
    private const double ListItemHeight = 32;
    /// <summary>
    /// Holds the selected ranges in the order they were added, unique by ordinal Id. Seeding, the
    /// remove guard and RestoreDefaults together keep at least one entry here.
    /// </summary>
    private readonly List<QuoteRange> _selectedRanges = [];
    /// <summary>
    /// Its children are rebuilt wholesale by RefreshAvailableGroups.
    /// </summary>
    private readonly FxStackPanel _availableGroupsHost;
    /// <summary>
    /// Its children are rebuilt wholesale by RefreshSelectedItems.
    /// </summary>
    private readonly FxStackPanel _selectedItemsHost;

    /// <summary>
    /// 获取用户是否已确认当前行情列表设置。
    /// </summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>
    /// 获取用户确认后的行情范围集合；确认前为空。
    /// </summary>
    public IReadOnlyList<QuoteRange> Result { get; private set; } = Array.Empty<QuoteRange>();

    /// <summary>
    /// Stays empty until the catalog load finishes, and stays empty if the load fails.
    /// </summary>
    private IReadOnlyList<QuoteRangeCatalog.CatalogNode> _catalogRoots =
        Array.Empty<QuoteRangeCatalog.CatalogNode>();

    /// <summary>
    /// Starts true so confirm and restore stay disabled until BuildCatalogAsync clears it on the UI
    /// thread.
    /// </summary>
    private bool _isCatalogLoading = true;

    /// <summary>
    /// 使用当前已选范围初始化弹窗，并异步构建「可选指数」目录树。
    /// </summary>
    public QuoteRangeSettingsWindow(IReadOnlyList<QuoteRange> initialRanges)
        : base("行情列表设置", null, DialogWidth, DialogHeight)
    {
        // Both hosts must exist before SeedSelection and RefreshSelectedItems run below, because
        // the refresh fills _selectedItemsHost.
        _availableGroupsHost = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        _availableGroupsHost.SetSpacingMetric(ComponentMetricKeys.GapSm);
        _selectedItemsHost = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        _selectedItemsHost.SetSpacingMetric(ComponentMetricKeys.GapXs);
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Seeding runs before the layout is built, so the right column is filled when first shown;
        // the left column stays empty until the catalog arrives.
        SeedSelection(initialRanges);
        RefreshSelectedItems();
        ConfigureStandardDialogContent(
            BuildLayout(),
            GalvaRiaModalDialogFooterConfig.CreateRestoreConfirm("恢复默认", "确定"),
            this);
        // 目录树的构建（指数注册中心同步 + 板块定义查询）耗时较长，放到后台线程，完成后回主线程刷新列表。
        BuildCatalogAsync();
    }

    /// <summary>
    /// 获取当前是否允许确认；目录加载期间或选择为空时不允许确认。
    /// </summary>
    public bool CanConfirm => !_isCatalogLoading && _selectedRanges.Count > 0;

    /// <summary>
    /// 获取当前是否允许恢复默认；目录加载期间不允许。
    /// </summary>
    public bool CanRestoreDefaults => !_isCatalogLoading;

    /// <summary>
    /// 获取保存成功后是否由通用弹窗内核关闭对话框。
    /// </summary>
    public bool CloseOnConfirmSuccess => true;

    /// <summary>
    /// 在确认、恢复默认等按钮状态可能变化时触发。
    /// </summary>
    public event Action? DialogStateChanged;

    /// <summary>
    /// 复制当前已选范围并保留原始加入顺序，确认失败时不会改动调用方传入的列表。
    /// </summary>
    public Task<bool> ConfirmAsync()
    {
        // An empty selection reports failure and leaves Result and IsConfirmed untouched.
        if (_selectedRanges.Count == 0)
        {
            return Task.FromResult(false);
        }
        // ToList takes a copy, so later edits to _selectedRanges do not change Result.
        Result = _selectedRanges.ToList();
        IsConfirmed = true;
        return Task.FromResult(true);
    }

    /// <summary>
    /// 恢复系统默认值，并立即刷新左右列表。
    /// </summary>
    public void RestoreDefaults()
    {
        _selectedRanges.Clear();
        // After the list is cleared, the built-in AllMainContract range is the only entry.
        _selectedRanges.Add(QuoteRangeCatalog.AllMainContract);
        RefreshSelectedItems();
        // The left column is rebuilt as well, so ranges dropped by the reset appear there again as
        // addable.
        RefreshAvailableGroups();
    }

    /// <summary>
    /// 空实现：目录由构造器中异步发起，弹窗确认按钮初始为禁用态直至加载完成。
    /// </summary>
    public void OnDialogOpened()
    {
    }

    /// <summary>
    /// 后台构建目录树并缓存扁平品种清单，完成后回主线程刷新列表。
    /// </summary>
    private async Task BuildCatalogAsync()
    {
        IReadOnlyList<QuoteRangeCatalog.CatalogNode> roots;
        try
        {
            // ConfigureAwait(false) lets the rest of this block run off the UI thread, which is
            // why UI state is touched only inside the dispatcher call below.
            roots = await QuoteRangeCatalog.BuildAsync().ConfigureAwait(false);
            // Kept inside the try so that a failure while caching also falls back to an empty
            // catalog.
            QuoteRangeCatalog.CacheFlatLeaves(roots);
        }
        catch
        {
            // 后端目录不可用时降级为空列表，用户仍可使用「恢复默认」回到内置集合。
            roots = Array.Empty<QuoteRangeCatalog.CatalogNode>();
        }

        // The roots, the loading flag and the controls are changed only on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _catalogRoots = roots;
            // Cleared before the refresh and the state event, so handlers that read CanConfirm and
            // CanRestoreDefaults see loading as finished.
            _isCatalogLoading = false;
            RefreshAvailableGroups();
            DialogStateChanged?.Invoke();
        });
    }

    private void SeedSelection(IReadOnlyList<QuoteRange> initialRanges)
    {
        _selectedRanges.Clear();
        // An empty input list falls back to the single default range.
        if (initialRanges.Count == 0)
        {
            _selectedRanges.Add(QuoteRangeCatalog.AllMainContract);
            return;
        }
        // Tracks the Ids already taken, using ordinal comparison, so duplicates are dropped while
        // the first occurrence keeps its position.
        HashSet<string> added = new(StringComparer.Ordinal);
        foreach (QuoteRange range in initialRanges)
        {
            // Null entries and blank Ids are skipped; for example, [A, null, A, B] seeds [A, B].
            if (range is not null
                && !string.IsNullOrWhiteSpace(range.Id)
                && added.Add(range.Id))
            {
                _selectedRanges.Add(range);
            }
        }
        // If every input was rejected, the default range is used so the selection is never empty.
        if (_selectedRanges.Count == 0)
        {
            _selectedRanges.Add(QuoteRangeCatalog.AllMainContract);
        }
    }

    /// <summary>
    /// 构造左右两个可滚动列表，中间以分隔线隔开。
    /// </summary>
    private Control BuildLayout()
    {
        FxBorder tableBorder = new()
        {
            Height = ContentSlotHeight,
            CornerRadius = new CornerRadius(ComponentMetricKeys.RadiusMd.EvaluateMetricExpression())
        };
        tableBorder.SetBackgroundKey("Brush.SurfaceQuinary");

        // "0.5" without a star is a fixed 0.5-pixel column for the divider; the two star columns
        // split the remaining width equally.
        FxGrid tableGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,0.5,*")
        };
        Control availablePanel = BuildAvailablePanel();
        Control divider = BuildDivider();
        Control selectedPanel = BuildSelectedPanel();
        // availablePanel keeps the default column 0.
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(selectedPanel, 2);
        tableGrid.Children.Add(availablePanel);
        tableGrid.Children.Add(divider);
        tableGrid.Children.Add(selectedPanel);
        tableBorder.Child = tableGrid;

        FxStackPanel content = new()
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        content.SetSpacingMetric(ComponentMetricKeys.PaddingSm);
        content.Children.Add(tableBorder);
        return content;
    }

    private Control BuildAvailablePanel()
    {
        FxGrid panel = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        FxTextBlock title = CreateSectionTitle("可选指数");
        title.Margin = new Thickness(12, 8, 12, 8);
        panel.Children.Add(title);

        // Horizontal scrolling is disabled so the list width follows the panel, and long names are
        // trimmed by the labels instead.
        ScrollViewer scrollViewer = new()
        {
            Content = _availableGroupsHost,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Margin = new Thickness(12, 0, 12, 4)
        };
        Grid.SetRow(scrollViewer, 1);
        panel.Children.Add(scrollViewer);
        return panel;
    }

    private Control BuildSelectedPanel()
    {
        FxGrid panel = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        FxTextBlock title = CreateSectionTitle("当前展示");
        title.Margin = new Thickness(12, 8, 12, 8);
        panel.Children.Add(title);

        ScrollViewer scrollViewer = new()
        {
            Content = _selectedItemsHost,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Margin = new Thickness(12, 0, 12, 4)
        };
        Grid.SetRow(scrollViewer, 1);
        panel.Children.Add(scrollViewer);
        return panel;
    }

    /// <summary>
    /// 按目录树生成分组标题与可添加的品种行。可添加品种行复用已选项的列表项；
    /// 分组行只使用标题文字，避免把结构占位节点误渲染成可操作的列表项。
    /// </summary>
    private void RefreshAvailableGroups()
    {
        // All groups are rebuilt from _catalogRoots and the current selection, so ranges that are
        // already selected drop out on every refresh.
        _availableGroupsHost.Children.Clear();
        // Nothing is shown while the catalog is loading or after a failed load.
        if (_catalogRoots.Count == 0)
        {
            return;
        }
        foreach (QuoteRangeCatalog.CatalogNode root in _catalogRoots)
        {
            // Null means the root has nothing left to add, so it is skipped.
            Control? group = BuildAvailableGroup(root);
            if (group is not null)
            {
                _availableGroupsHost.Children.Add(group);
            }
        }
    }

    /// <summary>
    /// 将顶层目录节点渲染为分组块；当节点自身携带规则且尚未选中时，组标题右侧提供添加按钮。
    /// 既无可添加子项、自身也不可添加的分组不渲染。
    /// </summary>
    private Control? BuildAvailableGroup(QuoteRangeCatalog.CatalogNode root)
    {
        // Each root's children start at indent level 0.
        List<Control> children = [];
        foreach (QuoteRangeCatalog.CatalogNode child in root.Children)
        {
            AppendAvailableNode(children, child, 0);
        }

        // The root can be added only when it carries its own range and that Id is not selected
        // yet.
        bool rootSelectable = root.Range is not null && !ContainsRange(root.Range.Id);
        bool hasChildren = children.Count > 0;
        // A root with no addable descendants and nothing to add itself is dropped entirely.
        if (!rootSelectable && !hasChildren)
        {
            return null;
        }

        FxStackPanel group = new()
        {
            Orientation = Orientation.Vertical
        };
        group.SetSpacingMetric(ComponentMetricKeys.GapXs);
        // A root with a range gets the header row even after it has been selected, as long as
        // children remain; in that case the add button is left out.
        if (root.Range is null)
        {
            group.Children.Add(CreateGroupTitle(root.DisplayName));
        }
        else
        {
            group.Children.Add(BuildSelectableGroupHeader(root.DisplayName, root.Range, rootSelectable));
        }

        foreach (Control child in children)
        {
            group.Children.Add(child);
        }
        return group;
    }

    /// <summary>
    /// 递归展平目录树：无规则的分组节点只产出标题文字，未选中的规则节点产出可添加的列表项；
    /// 规则节点的子节点缩进加一级。
    /// </summary>
    private void AppendAvailableNode(ICollection<Control> items, QuoteRangeCatalog.CatalogNode node, int indentLevel)
    {
        // A node without a range is only a heading, and it is emitted whatever the state of its
        // descendants.
        if (node.Range is null)
        {
            FxTextBlock title = CreateGroupTitle(node.DisplayName);
            title.Margin = new Thickness(0, 4, 0, 0);
            items.Add(title);
        }
        else if (!ContainsRange(node.Range.Id))
        {
            // Range nodes that are already selected are left out, but their children are still
            // walked below.
            items.Add(BuildAvailableItem(node.Range, indentLevel));
        }

        foreach (QuoteRangeCatalog.CatalogNode child in node.Children)
        {
            // Only range nodes deepen the indent. A range node at level 0 gives its children level
            // 1 (a 12-unit inset), while a heading passes its own level through unchanged.
            AppendAvailableNode(items, child, node.Range is null ? indentLevel : indentLevel + 1);
        }
    }

    /// <summary>
    /// 构造可选指数组标题：左侧组名表示归属，当 <paramref name="canAdd"/> 成立时，
    /// 右侧加号把组级范围加入已选列表。
    /// </summary>
    private Control BuildSelectableGroupHeader(string title, QuoteRange range, bool canAdd)
    {
        FxGrid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = 24
        };
        FxTextBlock titleText = CreateGroupTitle(title);
        titleText.Margin = new Thickness(0, 0, 0, 0);
        row.Children.Add(titleText);

        // Without canAdd, the header is just the title in the star column.
        if (canAdd)
        {
            FxButton addButton = new()
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                IconKey = FigmaIconKeys.FillAddSquare24,
                IconSize = 12,
                Width = 20,
                Height = 20,
                MinWidth = 20,
                MinHeight = 20,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            addButton.SetForegroundKey("Brush.IconSecondary");
            ConfigureListActionButton(addButton);
            // The closure holds this header's range, and AddRange ignores it if the range has been
            // selected meanwhile.
            addButton.Click += (_, _) => AddRange(range);
            Grid.SetColumn(addButton, 1);
            row.Children.Add(addButton);
        }
        return row;
    }

    private Control BuildAvailableItem(QuoteRange range, int indentLevel)
    {
        // Zero or negative levels get no inset; level 2 gives 24.
        double leftInset = indentLevel <= 0 ? 0 : indentLevel * 12;
        return BuildListItem(range.Name, FigmaIconKeys.FillAddSquare24, () => AddRange(range), leftInset);
    }

    private void AddRange(QuoteRange range)
    {
        // The Id check turns repeated triggers, such as a row tap followed by a button click, into
        // no-ops.
        if (ContainsRange(range.Id))
        {
            return;
        }
        _selectedRanges.Add(range);
        // Both columns are rebuilt, so the range appears on the right and disappears from the
        // left.
        RefreshSelectedItems();
        RefreshAvailableGroups();
    }

    private void RefreshSelectedItems()
    {
        _selectedItemsHost.Children.Clear();
        foreach (QuoteRange range in _selectedRanges)
        {
            _selectedItemsHost.Children.Add(BuildSelectedItem(range));
        }
        // Raised on every rebuild so the dialog shell can re-evaluate its button state.
        DialogStateChanged?.Invoke();
    }

    private Control BuildSelectedItem(QuoteRange range)
    {
        return BuildListItem(range.Name, FigmaIconKeys.FillMinusCircle24, () =>
        {
            // The last remaining range cannot be removed, which keeps CanConfirm's count check
            // satisfied once loading ends.
            if (_selectedRanges.Count <= 1)
            {
                return;
            }
            // Removal matches by Id with ordinal comparison rather than by reference.
            _selectedRanges.RemoveAll(item => string.Equals(item.Id, range.Id, StringComparison.Ordinal));
            RefreshSelectedItems();
            RefreshAvailableGroups();
        });
    }

    /// <summary>
    /// 构造左右列表共用的单行列表项：图标按钮与整行均可点击，
    /// 外层 FxBorder 负责行背景、圆角和悬停态。
    /// </summary>
    private Control BuildListItem(string text, string iconKey, Action onTapped, double leftInset = 0)
    {
        // The icon button shows the row's add or remove glyph and triggers the same action as the
        // row.
        FxButton icon = new()
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = iconKey,
            IconSize = 12,
            Width = 20,
            Height = 20,
            MinWidth = 20,
            MinHeight = 20
        };
        icon.SetForegroundKey("Brush.IconSecondary");
        ConfigureListActionButton(icon);

        FxTextBlock label = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetForegroundKey("Brush.TextPrimary");
        label.SetFontSizeKey(FontKeys.Smallest);

        FxStackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.SetSpacingMetric(ComponentMetricKeys.GapXs);
        content.Children.Add(icon);
        content.Children.Add(label);

        // The left margin applies the indent from BuildAvailableItem; selected items use the
        // default of 0.
        FxBorder item = new()
        {
            Height = ListItemHeight,
            CornerRadius = new CornerRadius(ComponentMetricKeys.RadiusSm.EvaluateMetricExpression()),
            Padding = new Thickness(4, 6, 4, 6),
            Margin = new Thickness(leftInset, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content
        };
        item.SetBackgroundKey("Brush.SurfaceQuaternary");
        // Hovering swaps the row background between two theme keys.
        item.PointerEntered += (_, _) => item.SetBackgroundKey("Brush.SurfaceHover");
        item.PointerExited += (_, _) => item.SetBackgroundKey("Brush.SurfaceQuaternary");
        item.Tapped += (_, e) =>
        {
            onTapped();
            // Marking the tap as handled keeps it from bubbling up to parent controls.
            e.Handled = true;
        };
        // 图标按钮自身处理点击，行 Border 的 Tapped 不一定收到，故在按钮 Click 中同样触发。
        icon.Click += (_, _) => onTapped();
        return item;
    }

    private static void ConfigureListActionButton(FxButton button)
    {
        // The lambda sets the button's state brushes from Themes.Brushes, and the key array lists
        // the four brush keys it reads.
        button.BindThemeTokens(() =>
        {
            IBrush transparent = Themes.Brushes["Brush.Transparent"];
            button.NormalBackground = transparent;
            button.HoverBackground = Themes.Brushes["Brush.SurfaceHover"];
            button.PressedBackground = Themes.Brushes["Brush.Interactive.PressedSurface"];
            button.NormalBorderBrush = transparent;
            button.HoverBorderBrush = transparent;
            button.PressedBorderBrush = transparent;
            button.NormalForeground = Themes.Brushes["Brush.IconSecondary"];
            button.HoverForeground = Themes.Brushes["Brush.IconSecondary"];
        }, new[] { "Brush.Transparent", "Brush.SurfaceHover",
            "Brush.Interactive.PressedSurface", "Brush.IconSecondary" });
        // The small icon buttons take no keyboard focus; they also get a hand cursor and 4-unit
        // corners.
        button.Focusable = false;
        button.Cursor = new Cursor(StandardCursorType.Hand);
        button.CornerRadius = new CornerRadius(4);
    }

    private bool ContainsRange(string rangeId)
    {
        // A linear scan by ordinal Id; it runs once per range node on every rebuild of the left
        // column.
        return _selectedRanges.Any(item => string.Equals(item.Id, rangeId, StringComparison.Ordinal));
    }

    private static Control BuildDivider()
    {
        // Fills the 0.5-pixel middle column of the table grid.
        FxBorder divider = new();
        divider.SetBackgroundKey("Brush.Divider08");
        return divider;
    }

    private static FxTextBlock CreateSectionTitle(string text)
    {
        FxTextBlock title = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetForegroundKey("Brush.TextPrimary");
        title.SetFontSizeKey(FontKeys.Small);
        return title;
    }

    /// <summary>
    /// Group headings use tertiary text at the smallest size, which sets them apart from section
    /// titles in primary text at the small size.
    /// </summary>
    private static FxTextBlock CreateGroupTitle(string text)
    {
        FxTextBlock title = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetForegroundKey("Brush.TextTertiary");
        title.SetFontSizeKey(FontKeys.Smallest);
        return title;
    }
}

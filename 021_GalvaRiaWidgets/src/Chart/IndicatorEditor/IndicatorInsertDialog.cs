/*
 * Builds a fixed-size dialog where the user browses indicator function definitions by category or
 * by text search, and inserts one. The constructor groups the functions into categories once. The
 * left category list decides which options fill the right-hand list, and the selected option sets
 * the description text and whether the insert button is enabled. Typing a search clears the
 * category selection and lists matches from every category; clearing the search returns to the
 * last category. Three flags stop programmatic changes to one control from re-running another
 * control's handler. Confirming closes the window and then runs the option's insert callback, and
 * closing unhooks every handler.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal sealed class IndicatorInsertDialog : GalvaRiaWindow
{
    /// <summary>
    /// Width and height also become the min and max size in the constructor, so the window cannot
    /// be resized.
    /// </summary>
    private const double DialogWidth = 480D;
    private const double DialogHeight = 552D;
    /// <summary>
    /// Also sets the height of the main grid's first row, so the search box row and the box itself
    /// match.
    /// </summary>
    private const double SearchBoxHeight = 24D;
    private const double CategoryColumnWidth = 120D;
    /// <summary>
    /// This and DescriptionHeight fix the first two rows of the right-hand grid; the remaining star
    /// row holds the action buttons.
    /// </summary>
    private const double OptionListHeight = 272D;
    private const double DescriptionHeight = 136D;
    private const double CategoryItemHeight = 28D;
    private const double OptionItemHeight = 23D;
    private const string FunctionGlyph = "ƒx";
    /// <summary>
    /// Built once in the constructor and never replaced; it always has at least one entry, because
    /// BuildFunctionCategories returns a placeholder category for empty input.
    /// </summary>
    private readonly IReadOnlyList<InsertCategory> _categories;
    private readonly FxTextBox _searchBox;
    private readonly FxListBox _categoryList;
    private readonly FxListBox _optionList;
    private readonly FxTextBlock _descriptionText;
    private readonly FxButton _confirmButton;
    private readonly FxButton _cancelButton;

    /// <summary>
    /// Last category the user was on, kept while a search deselects the category list so that
    /// clearing the search can return to it.
    /// </summary>
    private int _selectedCategoryIndex;

    /// <summary>
    /// True while this class sets _categoryList.SelectedIndex itself, so OnCategorySelectionChanged
    /// ignores that change instead of clearing the search or reloading options.
    /// </summary>
    private bool _isUpdatingCategorySelection;

    /// <summary>
    /// True while ApplyOptions swaps the option items; ApplyOptions then calls UpdateDescription
    /// once itself instead of per selection event.
    /// </summary>
    private bool _isUpdatingOptions;

    /// <summary>
    /// True while the category handler empties the search box, so OnSearchTextChanged does not
    /// restore a category in the middle of that change.
    /// </summary>
    private bool _isUpdatingSearch;

    /// <summary>
    /// Backs the option list item for item in the same order, so an index from
    /// _optionList.SelectedIndex is an index into this list.
    /// </summary>
    private IReadOnlyList<InsertOption> _currentOptions = [];

    public IndicatorInsertDialog(
        IReadOnlyList<IndicatorFunctionDefinition> functions,
        Action<IndicatorFunctionDefinition> insertFunction)
        : base("插入函数", null, DialogWidth, DialogHeight, false, default, true, true, null)
    {
        // Both arguments are checked before any control is built or any handler is attached.
        ArgumentNullException.ThrowIfNull(functions);
        ArgumentNullException.ThrowIfNull(insertFunction);
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");

        // Categories must exist before the category list items are created from them below.
        _categories = BuildFunctionCategories(functions, insertFunction);

        _searchBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.SingleLine,
            PlaceholderText = "请输入代码/名称/简拼",
            Height = SearchBoxHeight,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _searchBox.SetBackgroundKey("Brush.SurfaceQuinary");
        _searchBox.SetBorderBrushKey("Brush.Border04");

        _categoryList = CreateListBox();
        _categoryList.ItemConfig = new FxItemConfig
        {
            SelectedBackgroundKey = "Brush.SurfaceQuaternary2",
            SelectedHoverBackgroundKey = "Brush.SurfaceQuaternary2"
        };

        _optionList = CreateListBox();
        _optionList.ItemConfig = new FxItemConfig
        {
            SelectedBackgroundKey = "Brush.SurfaceActive",
            SelectedHoverBackgroundKey = "Brush.SurfaceActive",
            PaddingXKey = ComponentMetricKeys.PaddingMd,
            PaddingYKey = ComponentMetricKeys.PaddingSm
        };

        _descriptionText = new FxTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        _descriptionText.SetFontSizeKey(FontKeys.Smallest);
        _descriptionText.SetForegroundKey("Brush.TextPrimary");

        _confirmButton = new FxButton
        {
            Content = "插入函数",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 76D,
            Height = 32D,
            IsEnabled = false
        };

        _cancelButton = new FxButton
        {
            Content = "取消",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 58D,
            Height = 32D
        };

        // Items are projected in category order, so a category list index equals an index into
        // _categories.
        _categoryList.ItemsSource = _categories.Select(CreateCategoryListItem).ToArray();
        _searchBox.TextChanged += OnSearchTextChanged;
        _categoryList.SelectionChanged += OnCategorySelectionChanged;
        _optionList.SelectionChanged += OnOptionSelectionChanged;
        // Registered with handledEventsToo so the double-click check still runs when an inner
        // control has already marked the press as handled.
        _optionList.AddHandler(InputElement.PointerPressedEvent, OnOptionPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        _confirmButton.Click += OnConfirmButtonClick;
        _cancelButton.Click += OnCancelButtonClick;
        Closed += OnClosed;
        WindowContent = BuildContent();
        // Selecting index 0 is always valid because _categories is never empty. The explicit
        // ApplyCategorySelection call makes sure the options and description are filled even if
        // the selection event does not load them.
        _categoryList.SelectedIndex = 0;
        ApplyCategorySelection(0);
    }

    /// <summary>
    /// Lays out the search box above a two-column grid: categories on the left, and on the right
    /// the option list, the description and the action buttons. Cancel is added before confirm, so
    /// confirm sits rightmost.
    /// </summary>
    private Control BuildContent()
    {
        var mainGrid = new FxGrid
        {
            RowDefinitions = new RowDefinitions($"{SearchBoxHeight},*"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        mainGrid.SetRowSpacingMetric(ComponentMetricKeys.GapSm);
        mainGrid.Children.Add(_searchBox);

        var contentGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"{CategoryColumnWidth},*"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        contentGrid.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);
        Grid.SetRow(contentGrid, 1);
        mainGrid.Children.Add(contentGrid);

        var leftPane = new FxBorder
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        leftPane.SetBackgroundKey("Brush.Transparent");
        leftPane.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        _categoryList.SetBackgroundKey("Brush.Transparent");
        _categoryList.SetBorderBrushKey("Brush.Transparent");
        // Default thickness is zero on every side, so neither list draws a border.
        _categoryList.BorderThickness = default;
        _categoryList.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone);
        leftPane.Child = _categoryList;
        contentGrid.Children.Add(leftPane);

        var rightGrid = new FxGrid
        {
            RowDefinitions = new RowDefinitions($"{OptionListHeight},{DescriptionHeight},*"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        rightGrid.SetRowSpacingMetric(ComponentMetricKeys.GapSm);
        // The bottom margin is left at none so the action row reaches the bottom padding of the
        // outer panel.
        rightGrid.SetMarginMetrics(
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone);

        _optionList.SetBackgroundKey("Brush.SurfaceQuinary");
        _optionList.SetBorderBrushKey("Brush.Transparent");
        _optionList.BorderThickness = default;
        _optionList.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm);
        rightGrid.Children.Add(_optionList);

        // Horizontal scrolling is disabled so long descriptions wrap inside the fixed width and
        // only scroll vertically.
        var descriptionScroll = new FxScrollViewer
        {
            Content = _descriptionText,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        descriptionScroll.SetBackgroundKey("Brush.Transparent");

        var descriptionBorder = new FxBorder
        {
            Child = descriptionScroll,
            Height = DescriptionHeight,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        descriptionBorder.SetBackgroundKey("Brush.SurfaceQuinary");
        descriptionBorder.SetBorderBrushKey("Brush.Transparent");
        descriptionBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        descriptionBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
        Grid.SetRow(descriptionBorder, 1);
        rightGrid.Children.Add(descriptionBorder);

        var actionsPanel = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        actionsPanel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        actionsPanel.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        actionsPanel.Children.Add(_cancelButton);
        actionsPanel.Children.Add(_confirmButton);
        Grid.SetRow(actionsPanel, 2);
        rightGrid.Children.Add(actionsPanel);

        Grid.SetColumn(rightGrid, 1);
        contentGrid.Children.Add(rightGrid);

        var panel = new FxBorder
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = mainGrid
        };
        panel.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);

        return panel;
    }

    /// <summary>
    /// Single selection means SelectedIndex identifies at most one option, which ConfirmSelection
    /// and UpdateDescription rely on.
    /// </summary>
    private static FxListBox CreateListBox()
    {
        var listBox = new FxListBox
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            SelectionMode = SelectionMode.Single
        };
        return listBox;
    }

    /// <summary>
    /// Runs only for user-driven changes. It ignores a -1 index from a search deselecting the list
    /// and ignores any out-of-range index. If a search is active, the search box is emptied under
    /// _isUpdatingSearch so the search handler does not restore the old category. Example: after
    /// searching, clicking category 2 empties the box and shows category 2's options.
    /// </summary>
    private void OnCategorySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingCategorySelection)
            return;

        var selectedIndex = _categoryList.SelectedIndex;
        if (selectedIndex < 0 || selectedIndex >= _categories.Count)
            return;

        _selectedCategoryIndex = selectedIndex;
        // Only a non-blank search needs clearing; whitespace-only text already behaves as no
        // search.
        if (!string.IsNullOrWhiteSpace(_searchBox.Text))
        {
            _isUpdatingSearch = true;
            try
            {
                _searchBox.Text = string.Empty;
            }
            finally
            {
                _isUpdatingSearch = false;
            }
        }

        ApplyCategorySelection(selectedIndex);
    }

    /// <summary>
    /// A trimmed empty text returns to the remembered category. Otherwise the category list is
    /// deselected and the options become every match across all categories, in category order and
    /// then function order within each category.
    /// </summary>
    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isUpdatingSearch)
            return;

        var searchText = _searchBox.Text?.Trim() ?? string.Empty;
        if (searchText.Length == 0)
        {
            RestoreCategorySelection();
            return;
        }

        // Remembered only when a category is actually selected. On later keystrokes the list is
        // already at -1, so the category from before the search is kept.
        var selectedIndex = _categoryList.SelectedIndex;
        if (selectedIndex >= 0)
            _selectedCategoryIndex = selectedIndex;

        _isUpdatingCategorySelection = true;
        try
        {
            // Deselected under the flag so the category handler does not treat this as a user
            // choice and wipe the search text.
            _categoryList.SelectedIndex = -1;
        }
        finally
        {
            _isUpdatingCategorySelection = false;
        }

        var options = _categories
            .SelectMany(category => category.Options.Where(option => MatchesSearch(option, searchText)))
            .ToArray();
        ApplyOptions(options);
    }

    /// <summary>
    /// Clamp keeps a stored index inside the list; it needs Count - 1 &gt;= 0, which holds because
    /// _categories is never empty.
    /// </summary>
    private void RestoreCategorySelection()
    {
        var selectedIndex = Math.Clamp(_selectedCategoryIndex, 0, _categories.Count - 1);
        _isUpdatingCategorySelection = true;
        try
        {
            // Set under the flag so the category handler does not run; the options are then loaded
            // directly below.
            _categoryList.SelectedIndex = selectedIndex;
        }
        finally
        {
            _isUpdatingCategorySelection = false;
        }

        ApplyCategorySelection(selectedIndex);
    }

    /// <summary>
    /// Case-insensitive ordinal substring test against SearchText, which holds the label plus two
    /// PinYinClass spellings. So typing "ma" matches a label containing "MA".
    /// </summary>
    private static bool MatchesSearch(InsertOption option, string searchText) =>
        option.SearchText.Contains(searchText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Out-of-range indexes are ignored and leave the current options unchanged.
    /// </summary>
    private void ApplyCategorySelection(int index)
    {
        if (index < 0 || index >= _categories.Count)
            return;

        var category = _categories[index];
        ApplyOptions(category.Options);
    }

    /// <summary>
    /// Replaces the visible options and selects the first one, or none when the list is empty. An
    /// empty search result therefore shows the default prompt with the insert button disabled.
    /// </summary>
    private void ApplyOptions(IReadOnlyList<InsertOption> options)
    {
        _currentOptions = options;
        _isUpdatingOptions = true;
        try
        {
            // Must run before ItemsSource is replaced, while Items still holds the old rows whose
            // folder buttons carry the click handler.
            DetachImageDirectoryButtons();
            _optionList.ItemsSource = _currentOptions.Select(CreateOptionListItem).ToArray();
            _optionList.SelectedIndex = _currentOptions.Count > 0 ? 0 : -1;
        }
        finally
        {
            _isUpdatingOptions = false;
        }

        // Runs after the flag is cleared, so the description and the button state reflect the
        // final selection exactly once.
        UpdateDescription(_optionList.SelectedIndex);
    }

    private void OnOptionSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingOptions)
            return;

        UpdateDescription(_optionList.SelectedIndex);
    }

    /// <summary>
    /// With no valid selection the default prompt is shown. The insert button is enabled only when
    /// the option has an Apply callback, which the empty-library placeholder does not have.
    /// </summary>
    private void UpdateDescription(int index)
    {
        var option = index >= 0 && index < _currentOptions.Count ? _currentOptions[index] : null;
        _descriptionText.Text = option?.Description ?? "请选择要插入的内容。";
        _confirmButton.IsEnabled = option?.Apply is not null;
    }

    /// <summary>
    /// A double-click on an option row confirms it. Single clicks, clicks on or inside any button
    /// such as the folder button, and presses outside a list item are ignored.
    /// </summary>
    private void OnOptionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount < 2
            || e.Source is not Visual source
            || source is Button
            || source.FindAncestorOfType<Button>() is not null)
        {
            return;
        }

        if (source is FxListBoxItem || source.FindAncestorOfType<FxListBoxItem>() is not null)
            ConfirmSelection();
    }

    private void OnConfirmButtonClick(object? sender, RoutedEventArgs e) => ConfirmSelection();

    /// <summary>
    /// Re-checks the index and the callback because it is reached from both the button and a
    /// double-click. The window closes before Apply runs, so the insert callback runs after Close
    /// has been called.
    /// </summary>
    private void ConfirmSelection()
    {
        var index = _optionList.SelectedIndex;
        if (index < 0 || index >= _currentOptions.Count)
            return;

        var option = _currentOptions[index];
        if (option.Apply is null)
            return;

        Close();
        option.Apply();
    }

    private void OnCancelButtonClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Detaches the folder-button handlers and every handler the constructor attached, including
    /// this one.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        DetachImageDirectoryButtons();
        Closed -= OnClosed;
        _searchBox.TextChanged -= OnSearchTextChanged;
        _categoryList.SelectionChanged -= OnCategorySelectionChanged;
        _optionList.SelectionChanged -= OnOptionSelectionChanged;
        _optionList.RemoveHandler(InputElement.PointerPressedEvent, OnOptionPointerPressed);
        _confirmButton.Click -= OnConfirmButtonClick;
        _cancelButton.Click -= OnCancelButtonClick;
    }

    /// <summary>
    /// Looks for folder buttons where CreateOptionListItem puts them: as direct FxButton children
    /// of the FxGrid that is each item's content. Items with any other content are skipped.
    /// </summary>
    private void DetachImageDirectoryButtons()
    {
        foreach (var container in _optionList.Items.OfType<FxListBoxItem>())
        {
            if (container.Content is not FxGrid grid)
                continue;

            foreach (var button in grid.Children.OfType<FxButton>())
                button.Click -= OnOpenImageDirectoryClick;
        }
    }

    /// <summary>
    /// Groups functions by Category with ordinal, case-sensitive keys, sending blank categories to
    /// one fallback group. Example: A in "X", B with no category and C in "X" give "X" [A, C] and
    /// the fallback group [B]. Each option's Apply captures its own function for insertFunction.
    /// </summary>
    private static List<InsertCategory> BuildFunctionCategories(
        IReadOnlyList<IndicatorFunctionDefinition> functions,
        Action<IndicatorFunctionDefinition> insertFunction)
    {
        var categories = new Dictionary<string, List<IndicatorFunctionDefinition>>(StringComparer.Ordinal);
        foreach (var function in functions)
        {
            var category = string.IsNullOrWhiteSpace(function.Category)
                ? "其他函数"
                : function.Category!;
            if (!categories.TryGetValue(category, out var values))
            {
                values = [];
                categories.Add(category, values);
            }

            values.Add(function);
        }

        // With no functions at all, a single category with one non-insertable option is returned,
        // so the lists are never empty and the category index clamp stays valid.
        if (categories.Count == 0)
        {
            return
            [
                new InsertCategory(
                    "函数库",
                    [
                        new InsertOption(
                            "函数库暂不可用",
                            "暂未读取到可插入的函数定义。",
                            Apply: null,
                            BuildSearchText("函数库暂不可用"),
                            HasImageDirectory: false)
                    ])
            ];
        }

        return categories
            .Select(pair => new InsertCategory(
                pair.Key,
                [.. pair.Value.Select(function =>
                {
                    var displayName = BuildFunctionDisplayName(function);
                    return new InsertOption(
                        displayName,
                        BuildFunctionDescription(function),
                        Apply: () => insertFunction(function),
                        BuildSearchText(displayName),
                        HasImageDirectory: UsesImageDirectory(function));
                })]))
            .ToList();
    }

    /// <summary>
    /// Joins the label and two PinYinClass spellings with spaces, so one substring test can match
    /// any of the three forms.
    /// </summary>
    private static string BuildSearchText(string text) =>
        $"{text} {PinYinClass.GetFirstSpell(text)} {PinYinClass.GetAllSpell(text)}";

    /// <summary>
    /// Uses Name alone when ShortDefine is blank, otherwise "Name ShortDefine" with one space
    /// between them.
    /// </summary>
    internal static string BuildFunctionDisplayName(IndicatorFunctionDefinition function) =>
        string.IsNullOrWhiteSpace(function.ShortDefine)
            ? function.Name
            : $"{function.Name} {function.ShortDefine}";

    /// <summary>
    /// Starts with the display name line. Each non-blank Instruction, Remark or Example section
    /// follows after a blank line and its heading, and sections that are blank are left out
    /// entirely. TrimEnd removes the newline left by the last AppendLine.
    /// </summary>
    internal static string BuildFunctionDescription(IndicatorFunctionDefinition function)
    {
        var builder = new StringBuilder();
        builder.AppendLine(BuildFunctionDisplayName(function));

        if (!string.IsNullOrWhiteSpace(function.Instruction))
        {
            builder.AppendLine();
            builder.AppendLine("用法：");
            builder.AppendLine(function.Instruction);
        }

        if (!string.IsNullOrWhiteSpace(function.Remark))
        {
            builder.AppendLine();
            builder.AppendLine("备注：");
            builder.AppendLine(function.Remark);
        }

        if (!string.IsNullOrWhiteSpace(function.Example))
        {
            builder.AppendLine();
            builder.AppendLine("示例：");
            builder.Append(function.Example);
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Only these two names, compared case-insensitively, get the folder button next to their
    /// option.
    /// </summary>
    private static bool UsesImageDirectory(IndicatorFunctionDefinition function) =>
        function.Name.Equals("DRAWBMP", StringComparison.OrdinalIgnoreCase) ||
        function.Name.Equals("DRAWBKBMP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The click is marked handled so it does not go on to the row. The button is disabled while
    /// the directory is opened on the thread pool. After the await, an error prompt is shown only
    /// if the window is still visible. Exceptions are logged by type name only, and the button is
    /// re-enabled in every case.
    /// </summary>
    private async void OnOpenImageDirectoryClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FxButton button)
            return;

        button.IsEnabled = false;
        try
        {
            var success = await Task.Run(() => ExplorerHelper.TryOpenDirectory(AppPaths.GetIndicatorImageDir(), out _));
            if (!success && IsVisible)
                GalvaRiaGlobalPromptService.ShowError("无法打开图片目录，请检查目录权限及系统文件管理器。", anchorWindow: this);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[IndicatorImage] 打开目录失败，原因=" + ex.GetType().Name);
            if (IsVisible)
                GalvaRiaGlobalPromptService.ShowError("无法打开图片目录，请检查目录权限。", anchorWindow: this);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a fixed-height text row for a category, trimming long titles with an ellipsis to fit
    /// the narrow left column.
    /// </summary>
    private static FxListBoxItem CreateCategoryListItem(InsertCategory category)
    {
        var content = new FxTextBlock
        {
            Text = category.Title,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        content.SetFontSizeKey(FontKeys.Smaller);
        content.SetForegroundKey("Brush.TextPrimary");

        var container = new FxListBoxItem
        {
            Content = content,
            Height = CategoryItemHeight,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        container.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm);
        return container;
    }

    /// <summary>
    /// Builds the leading function glyph, sized to the middle icon width so labels line up, and
    /// passes it to the row builder.
    /// </summary>
    private FxListBoxItem CreateOptionListItem(InsertOption option)
    {
        var icon = new FxTextBlock
        {
            Text = FunctionGlyph,
            Width = GalvaRiaIcon.SizePatternDictionary[IconSizePattern.Middle],
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.SetFontSizeKey(FontKeys.Smallest);
        icon.SetForegroundKey("Brush.IconSecondary");
        return CreateOptionListItem(icon, option);
    }

    /// <summary>
    /// Builds a three-column row: leading glyph, trimmed label, and an optional folder button in
    /// the last column. When the button is present, the right margin is dropped to leave room for
    /// it. DetachImageDirectoryButtons depends on this grid-and-direct-child structure.
    /// </summary>
    private FxListBoxItem CreateOptionListItem(Control leading, InsertOption option)
    {
        var rowPadding = option.HasImageDirectory
            ? ComponentMetricKeys.MarginNone
            : ComponentMetricKeys.MarginSm;
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.SetMarginMetrics(
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone,
            rowPadding,
            ComponentMetricKeys.MarginNone);
        row.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);
        row.Children.Add(leading);

        var label = new FxTextBlock
        {
            Text = option.Label,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetFontSizeKey(FontKeys.Smallest);
        label.SetForegroundKey("Brush.TextPrimary");
        Grid.SetColumn(label, 1);
        row.Children.Add(label);

        if (option.HasImageDirectory)
        {
            var size = GalvaRiaIcon.SizePatternDictionary[IconSizePattern.Middle];
            var openDirectoryButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Icon,
                IconKey = FigmaIconKeys.CommonFolder24,
                IconSize = size,
                Width = size,
                Height = size,
                Size = GalvaRiaControlSize.Small,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(openDirectoryButton, "打开图片目录");
            ToolTip.SetTip(openDirectoryButton, new FxToolTip
            {
                Content = "打开图片目录"
            });
            openDirectoryButton.Click += OnOpenImageDirectoryClick;
            Grid.SetColumn(openDirectoryButton, 2);
            row.Children.Add(openDirectoryButton);
        }

        var container = new FxListBoxItem
        {
            Content = row,
            Height = OptionItemHeight,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        return container;
    }
    /// <summary>
    /// The option list is never empty for any category this class builds.
    /// </summary>
    private sealed record InsertCategory(string Title, IReadOnlyList<InsertOption> Options);

    /// <summary>
    /// A null Apply marks an entry that is shown but cannot be inserted; HasImageDirectory adds the
    /// folder button to its row.
    /// </summary>
    private sealed record InsertOption(
        string Label,
        string Description,
        Action? Apply,
        string SearchText,
        bool HasImageDirectory = false);
}

/*
 * Builds the indicator editor's shell and its parameter section. BuildShell stacks the document
 * tabs, toolbar, body and status footer in a four-row grid, with the indicator selector laid over
 * the body and an insert menu whose icon and colour panels insert formulas at _insertCaretIndex.
 * SetShellMode shows the toolbar only in editor mode. RecoverCloudDraftAsync offers a document's
 * cloud draft and can turn it into that document's unsaved edit. BuildParameterSection,
 * AddParameterEditorRow, DeleteSelectedParameterEditorRow and SelectParameterEditorRow share
 * _parameterEditors, _selectedParameterEditor and _parameterEditingEnabled, which decide the
 * selected row and whether the add and delete buttons are enabled.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑器窗口的外壳布局：文档页签、工具栏、主体、状态栏，以及参数区与草稿恢复。
/// </summary>
internal sealed partial class IndicatorEditorWindow
{
    /// <summary>
    /// Builds the window layout: document tabs (row 0), toolbar (row 1), body with the indicator
    /// selector over it (row 2) and the status footer (row 3).
    /// </summary>
    private Control BuildShell()
    {
        // The star row gives the body all height the tabs, toolbar and footer leave over.
        _shellRoot = new FxGrid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        _shellRoot.Children.Add(BuildDocumentTabs());

        _viewSourceButton = CreateToolbarButton("指标", OnViewSource);
        _insertButton = CreateToolbarButton("插入", OnInsert);
        _lockButton = CreateToolbarButton("锁定", OnToggleLock);
        // Created without a callback so OnRunIndicatorClicked, which takes the sender and event
        // args, can be attached directly.
        _testButton = CreateToolbarButton("测试", null);
        _testButton.Click += OnRunIndicatorClicked;
        _backtestButton = CreateToolbarButton("回测", OnBacktest);
        _publishButton = CreateToolbarButton("发布", OnPublish);
        _saveButton = CreateToolbarButton("保存", OnSave);
        var toolbar = new FxStackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(8, 4) };
        toolbar.SetSpacingMetric(ComponentMetricKeys.GapSm);
        toolbar.Children.AddRange(new Control[] { _viewSourceButton, _insertButton, _lockButton, _testButton, _backtestButton, _publishButton, _saveButton });
        _toolbarHost = toolbar;
        Grid.SetRow(_toolbarHost, 1);
        _shellRoot.Children.Add(_toolbarHost);

        // Both panels receive CloseInsertMenu as a callback, so choosing an icon or colour closes
        // the whole menu as well as inserting the formula.
        _insertMenu = new FxContextMenuBuilder()
            .AddItem("函数…", OnOpenFunctionDialog)
            .AddSubmenu("图标", menu => menu.AddCustomItem(FxMenuItem.CreatePanelHost(
                new IndicatorIconMenuPanel(formula => InsertFormula(formula, _insertCaretIndex), CloseInsertMenu))))
            .AddSubmenu("颜色", menu => menu.AddCustomItem(FxMenuItem.CreatePanelHost(
                new IndicatorColorMenuPanel(formula => InsertFormula(formula, _insertCaretIndex), CloseInsertMenu))))
            .Build();
        // Opening and closing flip the insert button's trailing arrow between up and down.
        _insertMenu.Opened += OnInsertMenuOpened;
        _insertMenu.Closed += OnInsertMenuClosed;

        Grid.SetRow(_bodyHost, 2);
        _shellRoot.Children.Add(_bodyHost);
        // The selector shares row 2 with the body; ZIndex 10 draws it above the body, and it stays
        // hidden until opened.
        _indicatorSelector = new IndicatorEditorIndicatorSelector { IsVisible = false, ZIndex = 10 };
        _indicatorSelector.IndicatorSelected += OnIndicatorSelected;
        Grid.SetRow(_indicatorSelector, 2);
        _shellRoot.Children.Add(_indicatorSelector);

        // The footer wraps the shared _statusText, which other handlers update or reset.
        _footerHost = new FxBorder { Child = _statusText, Padding = new Avalonia.Thickness(12, 4) };
        Grid.SetRow(_footerHost, 3);
        _shellRoot.Children.Add(_footerHost);
        return _shellRoot;
    }

    private static FxButton CreateToolbarButton(string text, Action? onClick)
    {
        var button = new FxButton { Content = text, VerticalAlignment = VerticalAlignment.Center };
        // A null callback leaves the button unwired, for callers that attach their own Click
        // handler.
        if (onClick is not null)
            button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// The home page has no toolbar; an open indicator (editor mode) shows it.
    /// </summary>
    private void SetShellMode(bool isEditor)
    {
        // The insert menu is closed on every mode change, so it cannot stay open over the home
        // page.
        CloseInsertMenu();
        if (_toolbarHost is not null)
            _toolbarHost.IsVisible = isEditor;
    }

    private Control BuildHomeContent()
    {
        var title = new FxTextBlock { Text = "新建指标，或打开已有指标进行编辑。", HorizontalAlignment = HorizontalAlignment.Center };
        title.SetForegroundKey("Brush.TextSecondary");
        // The home buttons reuse the toolbar factory, so they look and align like toolbar buttons.
        var newButton = CreateToolbarButton("新建指标", CreateNewIndicator);
        var openButton = CreateToolbarButton("打开指标", OpenIndicatorSelectorFromHome);
        var buttons = new FxStackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        buttons.SetSpacingMetric(ComponentMetricKeys.GapSm);
        buttons.Children.AddRange(new Control[] { newButton, openButton });
        var home = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        home.SetSpacingMetric(ComponentMetricKeys.GapSm);
        home.Children.AddRange(new Control[] { title, buttons });
        return home;
    }

    private void OnInsertMenuOpened(object? sender, EventArgs e) => UpdateToolbarDropDownIcon(_insertButton, true);

    private void OnInsertMenuClosed(object? sender, EventArgs e) => UpdateToolbarDropDownIcon(_insertButton, false);

    /// <summary>
    /// Offers the document's cloud draft once; when the user restores it, the draft becomes the
    /// document's unsaved edit over the published model.
    /// </summary>
    private async Task RecoverCloudDraftAsync(IndicatorDocumentTab document)
    {
        // The flag covers the whole dialog and is cleared in finally even if the dialog throws.
        _isDraftRecoveryRunning = true;
        try
        {
            var restore = await new IndicatorDraftRecoveryDialog().ShowDialog<bool>(this);
            // Cleared whatever the answer, so a document offers its draft only once.
            document.NeedsDraftRecovery = false;
            // Nothing is restored when the user declines or the window closed while the dialog was
            // open.
            if (!restore || _isClosed)
                return;

            // The draft's parameter defaults are resolved for the editor's current period key.
            var draft = ResolveEditorParameterDefaults(
                IndicatorConfig.GetCloudDraftIndicator(document.IndicatorId),
                ChartPreferenceService.Shared,
                _editorPeriodKey);
            if (draft is null)
                return;

            // The document keeps its own copy marked dirty; it is re-activated only when it is the
            // open document, and another tab shows the draft when it is next activated.
            document.DraftModel = draft.ShallowCopy();
            document.IsDirty = true;
            if (document == _currentDocument)
                ActivateDocument(document);
        }
        finally
        {
            _isDraftRecoveryRunning = false;
        }
    }

    /// <summary>
    /// A category change made by the code (option refresh) is ignored; a user change only clears
    /// the status, the caller then updates the dirty state.
    /// </summary>
    private Task SwitchDocumentCategoryAsync(bool ignoreSelectionChanged)
    {
        // Only a change made while the selection is being synced in code skips the reset; any
        // other change clears the status.
        if (!(ignoreSelectionChanged && _isSyncingCategorySelection))
            ResetEditorStatus();
        return Task.CompletedTask;
    }

    private Control BuildParameterSection(IndicatorModel? model, bool canEdit)
    {
        // A rebuild drops the old rows, the selection and the editing flag, so nothing points at
        // editors from the previous model.
        _parameterEditors.Clear();
        _selectedParameterEditor = null;
        _parameterEditingEnabled = canEdit;
        var section = new FxStackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Stretch };
        section.SetSpacingMetric(ComponentMetricKeys.GapSm);

        var header = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        header.Children.Add(new FxTextBlock { Text = "参数", VerticalAlignment = VerticalAlignment.Center });
        // The new row is always editable and selected at once; the button itself stays disabled
        // when the model cannot be edited.
        _addParameterButton = CreateToolbarButton("添加", () => SelectParameterEditorRow(AddParameterEditorRow(null, true)));
        _addParameterButton.IsEnabled = canEdit;
        _deleteParameterButton = CreateToolbarButton("删除", DeleteSelectedParameterEditorRow);
        // Delete stays disabled until a row is selected.
        _deleteParameterButton.IsEnabled = false;
        Grid.SetColumn(_addParameterButton, 1);
        Grid.SetColumn(_deleteParameterButton, 2);
        header.Children.Add(_addParameterButton);
        header.Children.Add(_deleteParameterButton);
        section.Children.Add(header);

        var titles = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        var titleTexts = new[] { "参数名", "最小值", "最大值", "缺省值" };
        for (var i = 0; i < titleTexts.Length; i++)
        {
            var text = new FxTextBlock { Text = titleTexts[i] };
            text.SetForegroundKey("Brush.TextTertiary");
            Grid.SetColumn(text, i);
            titles.Children.Add(text);
        }
        section.Children.Add(titles);

        _parameterRowsHost = new FxStackPanel { Orientation = Orientation.Vertical };
        // A null model passes null parameters, and each parsed parameter becomes one row.
        foreach (var parameter in IndicatorParamModel.ParseFromJson(model?.Params))
            AddParameterEditorRow(parameter, canEdit);
        section.Children.Add(_parameterRowsHost);
        return section;
    }

    private ParameterEditorRow AddParameterEditorRow(IndicatorParamModel? parameter, bool canEdit)
    {
        // Invariant culture keeps 1.5 written with a dot in every locale; a missing value shows as
        // an empty box.
        static string Format(double? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        var grid = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        var row = new ParameterEditorRow
        {
            NameEditor = CreatePropertyTextBox(parameter?.ParamName ?? string.Empty, canEdit),
            MinimumEditor = CreatePropertyTextBox(Format(parameter?.LowValue), canEdit),
            MaximumEditor = CreatePropertyTextBox(Format(parameter?.HighValue), canEdit),
            DefaultEditor = CreatePropertyTextBox(Format(parameter?.DefaultValue), canEdit),
            Host = new FxBorder { Child = grid, Padding = new Avalonia.Thickness(0, 2) }
        };
        var editors = new[] { row.NameEditor, row.MinimumEditor, row.MaximumEditor, row.DefaultEditor };
        for (var i = 0; i < editors.Length; i++)
        {
            // Any edit goes through the metadata text handler, and focusing any box of the row
            // selects that row.
            editors[i].TextChanged += OnMetadataTextChanged;
            editors[i].GotFocus += (_, _) => SelectParameterEditorRow(row);
            Grid.SetColumn(editors[i], i);
            grid.Children.Add(editors[i]);
        }

        _parameterEditors.Add(row);
        // The row is tracked even when no row host exists yet.
        _parameterRowsHost?.Children.Add(row.Host);
        return row;
    }

    private void DeleteSelectedParameterEditorRow()
    {
        if (!_parameterEditingEnabled || _selectedParameterEditor is not { } row)
            return;

        var index = _parameterEditors.IndexOf(row);
        _parameterEditors.Remove(row);
        _parameterRowsHost?.Children.Remove(row.Host);
        // Keeps the same position, else the last row: deleting index 2 of 3 gives Math.Min(2, 1) =
        // 1; deleting the only row gives -1, for which ElementAtOrDefault returns null and the
        // selection clears.
        SelectParameterEditorRow(_parameterEditors.ElementAtOrDefault(Math.Min(index, _parameterEditors.Count - 1)));
        UpdateEditorDirtyState();
    }

    /// <summary>
    /// Marks one parameter row as selected (null clears the selection); deleting needs an
    /// editable model and a selected row.
    /// </summary>
    private void SelectParameterEditorRow(ParameterEditorRow? row)
    {
        _selectedParameterEditor = row;
        foreach (var item in _parameterEditors)
        {
            // Reference equality highlights only this row instance; a null row leaves every row
            // unselected.
            item.IsSelected = ReferenceEquals(item, row);
            item.Host.SetBackgroundKey(item.IsSelected ? "Brush.SurfaceButtonBrand10" : "Brush.Transparent");
        }

        if (_deleteParameterButton is not null)
            _deleteParameterButton.IsEnabled = _parameterEditingEnabled && row is not null;
        if (_addParameterButton is not null)
            _addParameterButton.IsEnabled = _parameterEditingEnabled;
    }
}

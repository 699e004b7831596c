using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// The workbench shell of the component library: construction, the workspace navigation on the
/// left, switching the content pane between the ten workspaces, the preview rail, and the theme,
/// preset and "more" controls of the toolbar.
/// </summary>
internal sealed partial class ComponentLibraryPanel
{
    private const int GovernanceWorkspaceIndex = 9;

    /// <summary>
    /// Indices match FindTokenWorkspaceIndex and GetWorkspacePreviewHint: 0 to 5 are the token
    /// editors (same index as the editor tab), 6 icons, 7 basic and 8 common components, 9 the
    /// governance centre.
    /// </summary>
    private static readonly WorkspaceNavigationItem[] WorkspaceNavigationItems =
    [
        new("原始色板", "Raw token，级联到语义色和业务色", FigmaIconKeys.CommonOptions24, 0),
        new("语义色", "Surface / Text / Icon / Border", FigmaIconKeys.CommonSliders24, 1),
        new("业务色", "涨跌、链接、状态和菜单", FigmaIconKeys.CommonBarChart24, 2),
        new("外观", "圆角、描边和阴影", FigmaIconKeys.CommonEditSquare24, 3),
        new("布局", "内边距、间距和密度", FigmaIconKeys.CommonAlignLeft24, 4),
        new("字体排印", "字号、字重和行高", FigmaIconKeys.CommonTableT24, 5),
        new("图标", "图标库与组件小样", FigmaIconKeys.CommonImage24, 6),
        new("基础组件", "属性编辑与状态预览", FigmaIconKeys.CommonGridTrade24, 7),
        new("通用组件", "业务片段中的组合组件", FigmaIconKeys.CommonFolder24, 8),
        new("治理中心", "Playground、回归、债务与 Figma 同步", FigmaIconKeys.CommonReport24, GovernanceWorkspaceIndex),
    ];

    public ComponentLibraryPanel()
    {
        _appearanceSettingsManager = AppearanceSettingsManager.Instance;
        _colorDerivationService = new ComponentLibraryColorDerivationService();
        _boundReferenceTokens = ComponentLibraryBoundReferenceCatalog.Build();
        _boundReferenceTokenDefaults = ComponentLibraryDefinitionCatalog.BuildDefaultTokenMap(_boundReferenceTokens);
        // The runtime shares the pending dictionary, so the counts shown by the panel and the
        // queue it saves or restores are the same entries.
        _previewOverrideRuntime = new ComponentLibraryPreviewOverrideRuntime(
            _pendingColorOverrides,
            overrides => _appearanceSettingsManager.ApplyColorOverridesTransient(
                overrides.Select(item => (item.TokenName, item.ResourceKey, item.ColorValue))),
            overrides => _appearanceSettingsManager.SaveColorOverrides(
                overrides.Select(item => (item.TokenName, item.ResourceKey, item.ColorValue))));

        _navigationHost = new ContentControl();
        _toolbarHost = new ContentControl();
        _contentHost = new ContentControl();
        _previewRailHost = new ContentControl();
        _iconsPreviewHost = new ContentControl();
        _rawEditorTabHost = new ContentControl();
        _semanticEditorTabHost = new ContentControl();
        _businessEditorTabHost = new ContentControl();
        _appearanceEditorTabHost = new ContentControl();
        _layoutEditorTabHost = new ContentControl();
        _typographyEditorTabHost = new ContentControl();
        _basicPreviewHost = new ContentControl();
        _commonPreviewHost = new ContentControl();
        _governanceWorkbenchHost = new ContentControl();

        // Both timers are one-shot: their tick handlers stop them first.
        _previewRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _previewRefreshTimer.Tick += OnPreviewRefreshTimerTick;
        _colorPersistTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _colorPersistTimer.Tick += OnColorPersistTimerTick;
        _tokenChangedHandler = OnPreviewSourceChanged;

        AttachedToVisualTree += OnPanelAttachedToVisualTree;
        DetachedFromVisualTree += OnPanelDetachedFromVisualTree;

        LoadSemanticTokenRefs();
        _toolbarHost.Content = BuildToolbar();
        Child = BuildRoot();
        SelectWorkspace(0);
    }

    /// <summary>
    /// Subscribes again after a detach, which unsubscribed; remove-then-add keeps one subscription.
    /// </summary>
    private void OnPanelAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        ThemeManager.Current.TokenChanged -= _tokenChangedHandler;
        ThemeManager.Current.TokenChanged += _tokenChangedHandler;
    }

    /// <summary>
    /// Out-of-range indices are clamped to the governance centre at the top and raw colours at the
    /// bottom. Token workspaces also select the matching editor tab.
    /// </summary>
    private void SelectWorkspace(int index)
    {
        _workspaceIndex = Math.Clamp(index, 0, GovernanceWorkspaceIndex);
        if (_workspaceIndex <= 5)
        {
            _editorTabIndex = _workspaceIndex;
        }

        UpdateWorkspaceNavigationSelection();
        RefreshCurrentContentTab(false);
    }

    /// <summary>
    /// Puts the host of the current workspace into the content pane. Hosts keep their content
    /// between visits; forceRebuild empties every host first so all content is rebuilt.
    /// </summary>
    private void RefreshWorkspace(bool forceRebuild)
    {
        if (forceRebuild)
        {
            ClearWorkspaceContentCache();
        }

        switch (_workspaceIndex)
        {
            case >= 0 and <= 5:
                _editorTabIndex = _workspaceIndex;
                _contentHost.Content = _workspaceIndex switch
                {
                    0 => _rawEditorTabHost,
                    1 => _semanticEditorTabHost,
                    2 => _businessEditorTabHost,
                    3 => _appearanceEditorTabHost,
                    4 => _layoutEditorTabHost,
                    _ => _typographyEditorTabHost,
                };
                RefreshCurrentEditorTab();
                break;
            case 6:
                _iconsPreviewHost.Content ??= BuildIconsPreview();
                _contentHost.Content = _iconsPreviewHost;
                break;
            case 7:
                _contentTabIndex = 2;
                _basicPreviewHost.Content ??= BuildBasicPreview();
                _contentHost.Content = _basicPreviewHost;
                break;
            case 8:
                // Content tab 3 is the one whose refresh rebuilds the common preview.
                _contentTabIndex = 3;
                _commonPreviewHost.Content ??= BuildCommonPreview();
                _contentHost.Content = _commonPreviewHost;
                break;
            default:
                _governanceWorkbenchHost.Content ??= BuildGovernanceWorkbench();
                _contentHost.Content = _governanceWorkbenchHost;
                break;
        }
    }

    private void RefreshPreviewRail()
    {
        _previewRailHost.Content = BuildPreviewRail();
    }

    /// <summary>
    /// Search box above the workspace entries; typing filters entries by title or description.
    /// </summary>
    private Control BuildWorkspaceNavigation()
    {
        var root = new FxStackPanel
        {
            Spacing = IsCompactDensity ? 6 : 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        _workspaceSearchBox = new FxTextBox
        {
            Text = _workspaceSearchText,
            PlaceholderText = "搜索工作区",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _workspaceSearchBox.TextChanged += (_, _) =>
        {
            _workspaceSearchText = _workspaceSearchBox.Text ?? string.Empty;
            RebuildWorkspaceNavigationItems();
        };
        root.Children.Add(_workspaceSearchBox);

        _workspaceNavigationItemsHost = new FxStackPanel { Spacing = 2 };
        root.Children.Add(_workspaceNavigationItemsHost);
        RebuildWorkspaceNavigationItems();
        return root;
    }

    private void RebuildWorkspaceNavigationItems()
    {
        if (_workspaceNavigationItemsHost is null)
        {
            return;
        }

        _workspaceNavigationItemsHost.Children.Clear();
        _workspaceNavigationButtons.Clear();
        string filter = _workspaceSearchText.Trim();
        foreach (var item in WorkspaceNavigationItems)
        {
            if (filter.Length > 0
                && !item.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !item.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var entry = CreateWorkspaceNavigationEntry(item);
            _workspaceNavigationButtons.Add(entry);
            _workspaceNavigationItemsHost.Children.Add(entry);
        }

        UpdateWorkspaceNavigationSelection();
    }

    private FxBorder CreateWorkspaceNavigationEntry(WorkspaceNavigationItem item)
    {
        var icon = new GalvaRiaIcon
        {
            IconKey = item.IconKey,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        var title = new FxTextBlock { Text = item.Title, FontWeight = Avalonia.Media.FontWeight.Medium };
        title.SetForegroundKey("Brush.TextPrimary");
        title.SetFontSizeKey(FontKeys.Normal);
        var description = new FxTextBlock
        {
            Text = item.Description,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        description.SetForegroundKey("Brush.TextSecondary");
        description.SetFontSizeKey(FontKeys.Smaller);
        var texts = new FxStackPanel { Spacing = 2, Children = { title } };
        if (!IsCompactDensity)
        {
            texts.Children.Add(description);
        }

        var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        Grid.SetColumn(texts, 1);
        row.Children.Add(icon);
        row.Children.Add(texts);

        var entry = new FxBorder
        {
            Tag = item.Index,
            Padding = IsCompactDensity ? new Thickness(8, 4) : new Thickness(10, 6),
            CornerRadius = new CornerRadius(6),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Child = row
        };
        ToolTip.SetTip(entry, item.Description);
        entry.PointerPressed += (_, _) => SelectWorkspace(item.Index);
        return entry;
    }

    /// <summary>
    /// Highlights the entry of the current workspace; entries filtered out by the search are simply
    /// absent.
    /// </summary>
    private void UpdateWorkspaceNavigationSelection()
    {
        foreach (var entry in _workspaceNavigationButtons)
        {
            bool isSelected = entry.Tag is int index && index == _workspaceIndex;
            entry.SetBackgroundKey(isSelected ? "Brush.Interactive.PressedSurface" : "Brush.Transparent");
        }
    }

    /// <summary>
    /// Display name of a registered theme; <paramref name="fallback"/> when the id is unknown.
    /// </summary>
    private static string GetThemeDisplayName(string? themeId, string fallback)
    {
        var definition = ThemeManager.Current.RegisteredThemes
            .FirstOrDefault(theme => string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase));
        return definition?.DisplayName ?? fallback;
    }

    private static Control CreateToolbarLabel(string text)
    {
        var label = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetForegroundKey("Brush.TextSecondary");
        label.SetFontSizeKey(FontKeys.Small);
        return label;
    }

    /// <summary>
    /// Lists the registered themes; picking one saves and applies it and rebuilds the workbench.
    /// </summary>
    private Control BuildThemeSelector()
    {
        var themes = ThemeManager.Current.RegisteredThemes.ToList();
        var selector = new FxComboBox
        {
            ItemsSource = themes.Select(theme => theme.DisplayName).ToList(),
            SelectedIndex = themes.FindIndex(theme => string.Equals(theme.Id, ThemeManager.Current.CurrentThemeId, StringComparison.OrdinalIgnoreCase)),
            MinWidth = 120,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selector, 1);
        selector.SelectionChanged += (_, _) =>
        {
            if (selector.SelectedIndex < 0 || selector.SelectedIndex >= themes.Count)
            {
                return;
            }

            var themeId = themes[selector.SelectedIndex].Id;
            if (string.Equals(themeId, ThemeManager.Current.CurrentThemeId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Posted so the combo box finishes its own selection before the toolbar is rebuilt.
            Dispatcher.UIThread.Post(() =>
            {
                _appearanceSettingsManager.SaveAndApplyTheme(themeId);
                RefreshAll();
            });
        };
        return selector;
    }

    /// <summary>
    /// Density choices, the reference-column switch and the layout diagnostics settings.
    /// </summary>
    private Control BuildMoreToolbarButton()
    {
        var button = new FxButton
        {
            Content = "更多",
            LeadingIconKey = FigmaIconKeys.CommonEllipsis24,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        var menu = new MenuFlyout();
        foreach (var (text, density) in new[] { ("紧凑密度", WorkbenchDensity.Compact), ("标准密度", WorkbenchDensity.Standard), ("宽松密度", WorkbenchDensity.Comfortable) })
        {
            var item = new FxMenuItem { Header = (_density == density ? "✓ " : string.Empty) + text };
            item.Click += (_, _) =>
            {
                if (_density == density)
                {
                    return;
                }

                _density = density;
                _toolbarHost.Content = BuildToolbar();
                RebuildRoot();
                RefreshCurrentContentTab(forceRebuild: true);
            };
            menu.Items.Add(item);
        }

        var referenceColumnItem = new FxMenuItem { Header = _hideTokenReferenceColumn ? "显示引用列" : "隐藏引用列" };
        referenceColumnItem.Click += (_, _) =>
        {
            _hideTokenReferenceColumn = !_hideTokenReferenceColumn;
            _toolbarHost.Content = BuildToolbar();
            RefreshCurrentContentTab(forceRebuild: true);
        };
        menu.Items.Add(referenceColumnItem);

        var diagnosticsItem = new FxMenuItem { Header = "布局诊断设置" };
        diagnosticsItem.Click += (_, _) => OpenLayoutDiagnosticsSettings();
        menu.Items.Add(diagnosticsItem);

        button.Flyout = menu;
        return button;
    }

    /// <summary>
    /// Loads a token preset JSON file chosen by the user and applies it; the result is shown in
    /// the governance status line.
    /// </summary>
    private async Task ImportTokenPresetAsync()
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanOpen: true } storage)
        {
            return;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "导入 Token 预设",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }]
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var historyBefore = CaptureWorkbenchSnapshot();
        if (!_appearanceSettingsManager.LoadTokenPresetFromFile(path, out var preset, out var message)
            || preset is null
            || !_appearanceSettingsManager.ImportTokenPreset(preset, out message))
        {
            SetGovernanceToolStatus("导入失败：" + message, "Brush.StatusError100");
            return;
        }

        LoadSemanticTokenRefs();
        ClearColorResolutionCache();
        CommitWorkbenchHistory("导入预设", historyBefore);
        RefreshAll();
        SetGovernanceToolStatus("已导入 Token 预设：" + path, "Brush.StatusSuccess100");
    }

    /// <summary>
    /// Writes the current token overrides as a preset JSON file at a path chosen by the user.
    /// </summary>
    private async Task ExportTokenPresetAsync()
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanSave: true } storage)
        {
            return;
        }

        string name = GetThemeDisplayName(ThemeManager.Current.CurrentThemeId, ThemeManager.Current.CurrentThemeId);
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "导出 Token 预设",
            SuggestedFileName = name + "-tokens.json",
            DefaultExtension = "json",
            FileTypeChoices = [new FilePickerFileType("JSON") { Patterns = ["*.json"] }]
        });
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Pending preview colours are saved first, so the preset holds what the user sees.
        FlushPendingColorOverrides();
        var preset = _appearanceSettingsManager.ExportTokenPreset(name);
        if (_appearanceSettingsManager.SaveTokenPresetToFile(preset, path, out var message))
        {
            SetGovernanceToolStatus("已导出 Token 预设：" + path, "Brush.StatusSuccess100");
        }
        else
        {
            SetGovernanceToolStatus("导出失败：" + message, "Brush.StatusError100");
        }
    }
}

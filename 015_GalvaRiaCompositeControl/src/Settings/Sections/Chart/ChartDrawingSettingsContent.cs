/*
 * Builds the chart settings panel for cross-period drawings. It has a delete-confirmation switch,
 * a segmented choice between custom and fixed range, and below that either a fixed-range combo box
 * or expandable groups of period toggles. The constructor reads custom periods from a JSON file,
 * merges them into the built-in groups by unit, may prune saved visible keys that match no period,
 * builds the controls, then loads their state from ChartDisplaySettings.Instance. The shared
 * _isLoading flag makes the handlers that write settings skip their work while the code itself
 * changes controls, so loading does not save back. User edits go through ApplySettings or
 * SelectRangeMode, which write to the shared settings instance and save it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Logging;
using ContentControlExtension = GalvaRia.UI.ContentControlExtension;
using BorderExtension = GalvaRia.UI.BorderExtension;
using ControlExtension = GalvaRia.UI.ControlExtension;
using FxStackPanel = GalvaRia.UI.FxStackPanel;
using FxBorder = GalvaRia.UI.FxBorder;
using FxCheckBox = GalvaRia.UI.FxCheckBox;
using FxComboBox = GalvaRia.UI.FxComboBox;
using FxContentControl = GalvaRia.UI.FxContentControl;
using FxGrid = GalvaRia.UI.FxGrid;
using FxOverflowTabBar = GalvaRia.UI.FxOverflowTabBar;
using FxOverflowTabBarVariant = GalvaRia.UI.FxOverflowTabBarVariant;
using FxSwitch = GalvaRia.UI.FxSwitch;
using FxTextBlock = GalvaRia.UI.FxTextBlock;
using FxToggleButton = GalvaRia.UI.FxToggleButton;
using FxToggleButtonVariant = GalvaRia.UI.FxToggleButtonVariant;
using TextBlockExtension = GalvaRia.UI.TextBlockExtension;
using ThemeMetricExtension = GalvaRia.UI.ThemeMetricExtension;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Settings.Sections.Chart;

internal sealed class ChartDrawingSettingsContent : UserControl
{
    /// <summary>
    /// The string enum converter lets the period file give each custom period's Unit as a
    /// PeriodTypes name rather than only as a number.
    /// </summary>
    private static readonly JsonSerializerOptions PeriodSettingsJsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// RefreshRangeModeVisuals picks the entry matching a mode with First, so every range mode the
    /// settings can hold must have an entry here, or that call throws.
    /// </summary>
    private static readonly RangeModeOption[] RangeModeOptions =
    {
        new("自定义范围", DrawingCrossPeriodRangeMode.Custom),
        new("固定范围", DrawingCrossPeriodRangeMode.Fixed)
    };
    /// <summary>
    /// Group order here is the display order. Each group's Unit is the key that MergePeriodGroups
    /// uses to attach custom periods of the same unit.
    /// </summary>
    private static readonly PeriodGroup[] BuiltInPeriodGroups =
    {
        new("秒级", PeriodTypes.Second, new PeriodOption[]
        {
            new("S5", "5秒"), new("S10", "10秒"), new("S15", "15秒"), new("S30", "30秒")
        }),
        new("分钟级", PeriodTypes.Minute, new PeriodOption[]
        {
            new("M1", "1分"), new("M3", "3分"), new("M5", "5分"), new("M10", "10分"),
            new("M15", "15分"), new("M30", "30分"), new("M60", "60分")
        }),
        new("日级", PeriodTypes.Day, new PeriodOption[] { new("DAY", "日线") }),
        new("周级", PeriodTypes.Week, new PeriodOption[] { new("WEEK", "周线") }),
        new("月级", PeriodTypes.Month, new PeriodOption[] { new("MONTH", "月线") }),
        new("季级", PeriodTypes.Season, new PeriodOption[] { new("SEAS", "季线") }),
        new("年级", PeriodTypes.Year, new PeriodOption[] { new("YEAR", "年线") })
    };
    private const double SettingRowHeight = 24;
    private const double GroupHeaderHeight = 19;
    private const double GroupExpandButtonSize = 16;
    private const double PeriodOptionHeight = 22;
    private const double PeriodOptionBaseWidth = 40;
    private const double PeriodOptionExtraCharacterWidth = 8;
    private const double SwitchWidth = 26;
    private const double SwitchHeight = 16;
    private const double RangeModeSelectorWidth = 160;
    private const double FixedRangeComboWidth = 112;
    private readonly FxSwitch _deleteConfirmSwitch = new();
    private readonly FxOverflowTabBar _rangeModeTabBar = new();
    private readonly FxContentControl _rangeContent = new();
    private readonly FxComboBox _fixedRangeCombo;
    /// <summary>
    /// Keyed case-insensitively so that saved keys differing only in case still match a toggle. It
    /// stays empty until the custom range content is first built, and LoadCustomRangeSelections and
    /// ApplySettings check that.
    /// </summary>
    private readonly Dictionary<string, FxToggleButton> _periodCheckBoxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<PeriodGroup, FxCheckBox> _groupCheckBoxes = new();
    private readonly IReadOnlyList<PeriodGroup> _periodGroups;
    /// <summary>
    /// This is the width of the widest period label, computed once so that every period toggle in
    /// every group has the same width.
    /// </summary>
    private readonly double _periodOptionWidth;
    private Control? _customRangeContent;
    private Control? _fixedRangeContent;
    /// <summary>
    /// Set while the code itself changes controls, so that change handlers neither cascade nor
    /// save. Nested users save and restore it rather than clearing it.
    /// </summary>
    private bool _isLoading;

    public ChartDrawingSettingsContent()
        : this(null)
    {
    }

    internal ChartDrawingSettingsContent(string? customPeriodSettingsPath)
    {
        var customPeriods = ReadCustomPeriods(customPeriodSettingsPath);
        _periodGroups = MergePeriodGroups(customPeriods.Periods);
        // Max cannot see an empty sequence, because every built-in group has at least one period.
        _periodOptionWidth = _periodGroups
            .SelectMany(group => group.Periods)
            .Max(period => GetPeriodOptionWidth(period.Label));
        // The item order matters: ApplySettings maps index 1 and 2 to the smaller and larger fixed
        // ranges and anything else to All. LoadFromSettings casts the stored enum straight to an
        // index.
        _fixedRangeCombo = SettingsControlFactory.CreatePrimaryComboBox(
            ["全部周期", "向小周期显示", "向大周期显示"],
            null,
            136);
        _fixedRangeCombo.Width = FixedRangeComboWidth;
        _fixedRangeCombo.MinWidth = FixedRangeComboWidth;
        _fixedRangeCombo.MaxWidth = FixedRangeComboWidth;
        // Pruning runs only when the period file was missing or read successfully. After a read
        // failure, saved custom keys are left alone, because their toggles could not be built.
        if (customPeriods.CanPruneDrawingSettings)
        {
            PruneUnavailableDrawingPeriodKeys(_periodGroups);
        }

        // Handlers are attached before LoadFromSettings sets the initial values. They stay silent
        // only because LoadFromSettings holds _isLoading.
        ConfigureControls();
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Content = BuildBody();
        LoadFromSettings();
    }

    private void ConfigureControls()
    {
        _deleteConfirmSwitch.Width = SwitchWidth;
        _deleteConfirmSwitch.Height = SwitchHeight;
        _deleteConfirmSwitch.MinWidth = 0;
        _deleteConfirmSwitch.IsCheckedChanged += (_, _) => ApplySettings();

        _rangeModeTabBar.Width = RangeModeSelectorWidth;
        _rangeModeTabBar.Height = SettingRowHeight;
        _rangeModeTabBar.MinWidth = 0;
        _rangeModeTabBar.Variant = FxOverflowTabBarVariant.Segmented;
        _rangeModeTabBar.ItemsSource = RangeModeOptions;
        _rangeModeTabBar.DisplayMemberPath = nameof(RangeModeOption.Label);
        _rangeModeTabBar.IsOverflowEnabled = false;
        // During loading, RefreshRangeModeVisuals sets SelectedItem itself, so the _isLoading
        // check stops that from re-entering SelectRangeMode.
        _rangeModeTabBar.SelectionChanged += (_, _) =>
        {
            if (!_isLoading && _rangeModeTabBar.SelectedItem is RangeModeOption option)
            {
                SelectRangeMode(option.Mode);
            }
        };

        _fixedRangeCombo.SelectionChanged += (_, _) => ApplySettings();
        ContentControlExtension.SetBackgroundKey(_rangeContent, "Brush.SurfaceQuinary");
        ThemeMetricExtension.SetPaddingMetrics(_rangeContent, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
    }

    private Control BuildBody()
    {
        var panel = new FxStackPanel();
        ThemeMetricExtension.SetSpacingMetric(panel, ComponentMetricKeys.MarginLg);
        panel.Children.Add(CreateSettingRow("跨周期画线删除确认", _deleteConfirmSwitch));
        panel.Children.Add(CreateDivider());
        panel.Children.Add(CreateRangeModeRow());
        panel.Children.Add(_rangeContent);

        var border = new FxBorder
        {
            Child = panel,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        BorderExtension.SetBackgroundKey(border, "Brush.SurfaceQuinary");
        ThemeMetricExtension.SetCornerRadiusMetric(border, ComponentMetricKeys.RadiusMd);
        ThemeMetricExtension.SetPaddingMetrics(border, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingLg);
        return border;
    }

    private Control CreateRangeModeRow()
    {
        return CreateSettingRow("跨周期范围", _rangeModeTabBar);
    }

    /// <summary>
    /// Building the groups here fills _periodCheckBoxes and _groupCheckBoxes, so both stay empty
    /// until custom mode is first shown.
    /// </summary>
    private Control BuildCustomRangeContent()
    {
        var panel = new FxStackPanel();
        ThemeMetricExtension.SetSpacingMetric(panel, ComponentMetricKeys.GapSm);
        foreach (var group in _periodGroups)
        {
            panel.Children.Add(CreatePeriodGroup(group));
        }

        return panel;
    }

    private Control CreatePeriodGroup(PeriodGroup group)
    {
        var checkBox = CreateGroupCheckBox(group);
        var periodOptions = CreatePeriodOptions(group);
        var expandButton = CreateExpandButton(periodOptions);
        // Three columns: the group check box is in the first, the star column pushes the expand
        // button to the right edge in the third.
        var header = new FxGrid
        {
            Height = GroupHeaderHeight,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        header.Children.Add(checkBox);
        Grid.SetColumn(expandButton, 2);
        header.Children.Add(expandButton);

        var panel = new FxStackPanel();
        panel.Children.Add(header);
        panel.Children.Add(periodOptions);
        ThemeMetricExtension.SetSpacingMetric(panel, ComponentMetricKeys.GapXs);
        return panel;
    }

    private FxCheckBox CreateGroupCheckBox(PeriodGroup group)
    {
        var checkBox = new FxCheckBox
        {
            Content = group.Label,
            Height = GroupHeaderHeight,
            IsThreeState = false,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // RefreshGroupCheckState looks up the header check box here. Groups that have not been
        // built yet are skipped there.
        _groupCheckBoxes[group] = checkBox;
        // Checking or unchecking the header sets every period in the group to the same state.
        // _isLoading is held meanwhile so each period handler returns early instead of refreshing
        // and saving once per toggle, and a single ApplySettings runs at the end.
        checkBox.IsCheckedChanged += (_, _) =>
        {
            if (_isLoading)
            {
                return;
            }

            _isLoading = true;
            try
            {
                var checkedValue = checkBox.IsChecked == true;
                foreach (var period in group.Periods)
                {
                    _periodCheckBoxes[period.Key].IsChecked = checkedValue;
                }
            }
            finally
            {
                _isLoading = false;
            }

            ApplySettings();
        };
        return checkBox;
    }

    private WrapPanel CreatePeriodOptions(PeriodGroup group)
    {
        // Options start hidden, and only the group's expand button shows them.
        var wrapPanel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm),
            LineSpacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm),
            IsVisible = false
        };
        ThemeMetricExtension.SetMarginMetrics(wrapPanel, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginSm, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginSm);
        foreach (var period in group.Periods)
        {
            var checkBox = CreatePeriodOption(period, _periodOptionWidth);
            // A user toggle first updates the group header, so the header reflects whether any
            // member is checked, then saves all settings.
            checkBox.IsCheckedChanged += (_, _) =>
            {
                if (_isLoading)
                {
                    return;
                }

                RefreshGroupCheckState(group);
                ApplySettings();
            };
            _periodCheckBoxes[period.Key] = checkBox;
            wrapPanel.Children.Add(checkBox);
        }

        return wrapPanel;
    }

    private static FxToggleButton CreatePeriodOption(PeriodOption period, double optionWidth)
    {
        var checkBox = new FxToggleButton
        {
            Content = period.Label,
            Tag = period.Key,
            Variant = FxToggleButtonVariant.Toggle,
            Width = optionWidth,
            Height = PeriodOptionHeight,
            MinWidth = 0,
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ControlExtension.SetFontSizeKey(checkBox, FontKeys.Smallest);
        // Bound as a dynamic resource, so the active foreground follows theme changes instead of
        // being fixed at creation.
        checkBox.Bind(FxToggleButton.ActiveForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
        return checkBox;
    }

    private static FxToggleButton CreateExpandButton(Control periodOptions)
    {
        var expandButton = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Icon,
            IconKey = FigmaIconKeys.CommonArrowDown12,
            ActiveIconKey = FigmaIconKeys.CommonArrowUp12,
            Width = GroupExpandButtonSize,
            Height = GroupExpandButtonSize,
            MinWidth = 0,
            MinHeight = 0,
            IsChecked = false
        };
        // Not gated by _isLoading, because showing or hiding the options writes no settings.
        expandButton.IsCheckedChanged += (_, _) => periodOptions.IsVisible = expandButton.IsChecked == true;
        return expandButton;
    }

    private Control BuildFixedRangeContent()
    {
        return CreateSettingRow("范围", _fixedRangeCombo);
    }

    /// <summary>
    /// Returns early when the mode is unchanged and content is already shown. The content check
    /// lets the first call still build and show the content.
    /// </summary>
    private void SelectRangeMode(DrawingCrossPeriodRangeMode mode)
    {
        var settings = ChartDisplaySettings.Instance;
        if (settings.CrossPeriodDrawingRangeMode == mode
            && _rangeContent.Content is not null)
        {
            return;
        }

        // The mode is stored before RefreshRangeModeVisuals sets SelectedItem. If that raises
        // SelectionChanged again, the nested call hits the early return instead of repeating the
        // work.
        settings.CrossPeriodDrawingRangeMode = mode;
        RefreshRangeModeVisuals(mode);
        // Custom content may have just been built with every toggle unchecked, so its selections
        // are loaded from the saved keys before it is shown.
        if (mode == DrawingCrossPeriodRangeMode.Custom)
        {
            LoadCustomRangeSelections(settings.CrossPeriodDrawingVisiblePeriodKeys);
        }

        // Saves only for a user change. During loading the values come from the settings and do
        // not need writing back.
        if (!_isLoading)
        {
            settings.Save();
        }
    }

    private void RefreshRangeModeVisuals(DrawingCrossPeriodRangeMode mode)
    {
        _rangeModeTabBar.SelectedItem = RangeModeOptions.First(option => option.Mode == mode);
        // Each range content is built on first use and kept. Switching modes swaps the same two
        // controls, so toggle state and handlers persist.
        _rangeContent.Content = mode == DrawingCrossPeriodRangeMode.Custom
            ? _customRangeContent ??= BuildCustomRangeContent()
            : _fixedRangeContent ??= BuildFixedRangeContent();
    }

    private void LoadFromSettings()
    {
        _isLoading = true;
        try
        {
            var settings = ChartDisplaySettings.Instance;
            _deleteConfirmSwitch.IsChecked = settings.ConfirmCrossPeriodDrawingDeletion;
            // The index equals the numeric value of the stored fixed-range enum, so enum values
            // must stay in the combo's item order.
            _fixedRangeCombo.SelectedIndex = (int)settings.CrossPeriodDrawingFixedRange;
            RefreshRangeModeVisuals(settings.CrossPeriodDrawingRangeMode);
            // In fixed mode the custom toggles do not exist yet, so this returns at once.
            // SelectRangeMode loads the selections when custom mode is first chosen.
            LoadCustomRangeSelections(settings.CrossPeriodDrawingVisiblePeriodKeys);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Sets each toggle from the given keys and then recomputes every group header. Keys that match
    /// no toggle are ignored.
    /// </summary>
    private void LoadCustomRangeSelections(IEnumerable<string> visiblePeriodKeys)
    {
        if (_periodCheckBoxes.Count == 0)
        {
            return;
        }

        // The previous flag value is restored rather than cleared, so a call made inside
        // LoadFromSettings leaves that outer load still suppressing handlers.
        var wasLoading = _isLoading;
        _isLoading = true;
        try
        {
            // Matching is case-insensitive, so a saved "m5" checks the "M5" toggle.
            var selectedKeys = new HashSet<string>(visiblePeriodKeys, StringComparer.OrdinalIgnoreCase);
            foreach (var (key, checkBox) in _periodCheckBoxes)
            {
                checkBox.IsChecked = selectedKeys.Contains(key);
            }

            foreach (var group in _periodGroups)
            {
                RefreshGroupCheckState(group);
            }
        }
        finally
        {
            _isLoading = wasLoading;
        }
    }

    private void RefreshGroupCheckState(PeriodGroup group)
    {
        if (!_groupCheckBoxes.TryGetValue(group, out var checkBox))
        {
            return;
        }

        // The header shows checked when any member is checked, not only when all are. For example,
        // with only M5 checked, the minute header is checked, and clicking it then unchecks the
        // whole group.
        var hasChecked = group.Periods.Any(period => _periodCheckBoxes[period.Key].IsChecked == true);
        var wasLoading = _isLoading;
        // The flag is raised so that setting the header does not trigger its own handler, which
        // would force the group's state onto every member.
        _isLoading = true;
        checkBox.IsChecked = hasChecked;
        _isLoading = wasLoading;
    }

    private void ApplySettings()
    {
        if (_isLoading)
        {
            return;
        }

        var settings = ChartDisplaySettings.Instance;
        settings.ConfirmCrossPeriodDrawingDeletion = _deleteConfirmSwitch.IsChecked == true;
        // Index 1 maps to smaller periods, 2 to larger, and anything else, including -1 for no
        // selection, maps to All.
        settings.CrossPeriodDrawingFixedRange = _fixedRangeCombo.SelectedIndex switch
        {
            1 => DrawingCrossPeriodFixedRange.SmallerPeriods,
            2 => DrawingCrossPeriodFixedRange.LargerPeriods,
            _ => DrawingCrossPeriodFixedRange.All
        };
        // Skipped until custom toggles exist, so saving from fixed mode leaves the visible keys
        // untouched. The new list is made of saved keys that have no toggle, followed by the keys
        // of checked toggles.
        if (_periodCheckBoxes.Count > 0)
        {
            // Saved keys with no toggle here (such as custom periods that could not be read) are kept.
            settings.CrossPeriodDrawingVisiblePeriodKeys = settings.CrossPeriodDrawingVisiblePeriodKeys
                .Where(key => !_periodCheckBoxes.ContainsKey(key))
                .Concat(_periodCheckBoxes
                    .Where(pair => pair.Value.IsChecked == true)
                    .Select(pair => pair.Key))
                .ToList();
        }
        settings.Save();
    }

    /// <summary>
    /// Returns the custom periods along with a flag for whether pruning saved keys is allowed. A
    /// missing file counts as success with no custom periods. An unreadable file is logged and
    /// disallows pruning.
    /// </summary>
    private static CustomPeriodReadResult ReadCustomPeriods(string? customPeriodSettingsPath)
    {
        // An explicit path from the constructor takes priority. Otherwise the path comes from the
        // current user's storage identity.
        var path = customPeriodSettingsPath
                   ?? AppPaths.GetChartPeriodSettingsPath(CurrentUserStorageIdentity.Require(nameof(ChartDrawingSettingsContent)));
        if (!File.Exists(path))
        {
            return new CustomPeriodReadResult(true, Array.Empty<CustomPeriodOption>());
        }

        if (!JsonHelper.TryReadJsonFileData<ChartPeriodSettingsFileProjection>(path, out var data, PeriodSettingsJsonOptions))
        {
            LogHelper.Quote.LogError("[ChartDrawingSettingsContent] Failed to read chart-period-settings.json.");
            return new CustomPeriodReadResult(false, Array.Empty<CustomPeriodOption>());
        }

        // Keeps only entries PeriodCodec accepts, builds each one's key and label, and drops later
        // entries whose key repeats an earlier one, ignoring case. A missing Settings object
        // yields an empty list.
        var customPeriods = data?.Settings?.CustomPeriods
            .Where(item => PeriodCodec.IsValidCustomPeriod(item.Unit, item.Count))
            .Select(item => new CustomPeriodOption(
                item.Unit,
                new PeriodOption(
                    PeriodCodec.CreateCustomKey(item.Unit, item.Count),
                    PeriodCodec.FormatCustomName(item.Unit, item.Count))))
            .GroupBy(item => item.Option.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray()
            ?? Array.Empty<CustomPeriodOption>();
        return new CustomPeriodReadResult(true, customPeriods);
    }

    /// <summary>
    /// Each built-in group gets the custom periods of its unit appended after its own. When a
    /// custom key equals an existing key, ignoring case, the first one is kept, so built-ins win.
    /// Custom periods whose unit has no built-in group are dropped.
    /// </summary>
    private static IReadOnlyList<PeriodGroup> MergePeriodGroups(IReadOnlyList<CustomPeriodOption> customPeriods)
    {
        return BuiltInPeriodGroups
            .Select(group => new PeriodGroup(
                group.Label,
                group.Unit,
                group.Periods
                    .Concat(customPeriods
                        .Where(custom => custom.Unit == group.Unit)
                        .Select(custom => custom.Option))
                    .GroupBy(period => period.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(periods => periods.First())
                    .ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Removes saved visible keys that match no period and removes case-insensitive duplicates,
    /// keeping the first. For example, ["M5", "m5", "X"] with X unavailable becomes ["M5"]. It
    /// saves only when the list actually changed.
    /// </summary>
    private static void PruneUnavailableDrawingPeriodKeys(IReadOnlyList<PeriodGroup> periodGroups)
    {
        var availableKeys = periodGroups
            .SelectMany(group => group.Periods)
            .Select(period => period.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var settings = ChartDisplaySettings.Instance;
        var original = settings.CrossPeriodDrawingVisiblePeriodKeys;
        var pruned = original
            .Where(availableKeys.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Compared case-insensitively and in order, so a list that is already clean causes no
        // save.
        if (original.SequenceEqual(pruned, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        settings.CrossPeriodDrawingVisiblePeriodKeys = pruned;
        settings.Save();
    }

    /// <summary>
    /// The first two characters fit in the base width, and each further character adds 8. "5秒"
    /// gives 40, "10秒" gives 40 + 1 × 8 = 48, and an empty label also gives 40.
    /// </summary>
    private static double GetPeriodOptionWidth(string label)
    {
        var extraCharacters = Math.Max(0, label.Length - 2);
        return PeriodOptionBaseWidth + extraCharacters * PeriodOptionExtraCharacterWidth;
    }

    /// <summary>
    /// The title fills the star column on the left, and the option control is right-aligned in the
    /// auto column. The option's alignment and column are overwritten here.
    /// </summary>
    private static Control CreateSettingRow(string title, Control option)
    {
        var row = new FxGrid
        {
            Height = SettingRowHeight,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var label = new FxTextBlock
        {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(label, FontKeys.Smallest);
        TextBlockExtension.SetForegroundKey(label, "Brush.TextPrimary");
        row.Children.Add(label);
        option.HorizontalAlignment = HorizontalAlignment.Right;
        option.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(option, 1);
        row.Children.Add(option);
        return row;
    }

    /// <summary>
    /// A full-width line one unit high, filled with the border brush.
    /// </summary>
    private static Control CreateDivider()
    {
        var border = new FxBorder
        {
            Height = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        BorderExtension.SetBackgroundKey(border, "Brush.Border04");
        return border;
    }

    /// <summary>
    /// Items of the range-mode tab bar. Label is bound through DisplayMemberPath.
    /// </summary>
    private sealed record RangeModeOption(string Label, DrawingCrossPeriodRangeMode Mode);

    private sealed record PeriodOption(string Key, string Label);

    /// <summary>
    /// Periods holds the built-ins followed by any merged custom periods, with case-insensitively
    /// unique keys.
    /// </summary>
    private sealed record PeriodGroup(string Label, PeriodTypes Unit, IReadOnlyList<PeriodOption> Periods);

    private sealed record CustomPeriodOption(PeriodTypes Unit, PeriodOption Option);

    /// <summary>
    /// CanPruneDrawingSettings is true only when the file was missing or was parsed successfully.
    /// </summary>
    private sealed record CustomPeriodReadResult(
        bool CanPruneDrawingSettings,
        IReadOnlyList<CustomPeriodOption> Periods);

    /// <summary>
    /// A partial view of the period settings file, holding only Settings.CustomPeriods with each
    /// entry's Unit and Count. Other content in the file is ignored.
    /// </summary>
    private sealed class ChartPeriodSettingsFileProjection
    {
        public ChartPeriodSettingsProjection? Settings { get; set; }
    }

    private sealed class ChartPeriodSettingsProjection
    {
        public List<ChartCustomPeriodProjection> CustomPeriods { get; set; } = [];
    }

    private sealed class ChartCustomPeriodProjection
    {
        public PeriodTypes Unit { get; set; }
        public int Count { get; set; }
    }
}

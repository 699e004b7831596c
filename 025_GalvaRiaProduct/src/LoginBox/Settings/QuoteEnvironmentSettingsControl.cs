/*
 * Builds the login settings editor for the quote workspace configuration. It has a production/test
 * radio pair, a checkbox that opens the packet capture tool at startup, and, for QuoteV2 and
 * QuoteV3, an overwrite switch above a list of host/port/tags rows. The constructor builds the
 * widgets, then LoadFromConfig copies the saved config into them while _isApplyingState mutes the
 * change handlers. ApplyRowsEnabledState then works out what is visible and editable from the
 * environment choice and each switch. Save turns the rows into endpoint configs, writes the config
 * and the capture setting, asks the quote core to reload, and raises RequestClose(true); cancel
 * raises RequestClose(false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox.Settings;

/// <summary>
/// Hosts both the editor body (Content) and a footer row of buttons, and reports the outcome
/// through RequestClose.
/// </summary>
public sealed class QuoteEnvironmentSettingsControl : UserControl {
    private const string QuoteEnvironmentRadioGroupName = "login-quote-environment";
    /// <summary>
    /// Upper bound used by BuildEndpointConfigs, which accepts ports from 1 through 65535.
    /// </summary>
    private const int MaxTcpPort = 65535;
    /// <summary>
    /// These widths are shared by the header table grid and every EndpointEditorRow.Root so that
    /// the column labels line up with the inputs, so change them in both places together.
    /// </summary>
    private const double HostColumnWidth = 156;
    private const double PortColumnWidth = 55;
    private const double ActionColumnWidth = 36;
    private readonly IQuoteDataCore _quoteDataCore;
    private readonly FxRadioButton _productionEnvironmentRadio;
    private readonly FxRadioButton _testEnvironmentRadio;
    private readonly FxTextBlock _messageText;
    private readonly FxStackPanel _quoteV2RowsPanel;
    private readonly FxStackPanel _quoteV3RowsPanel;
    private readonly FxStackPanel _testEnvironmentContentPanel;
    private readonly FxSwitch _quoteV2OverwriteSwitch;
    private readonly FxSwitch _quoteV3OverwriteSwitch;
    private readonly FxCheckBox _autoOpenQuotePacketCaptureCheckBox;
    private readonly FxButton _addQuoteV2Button;
    private readonly FxButton _addQuoteV3Button;
    private readonly FxButton _restoreDefaultButton;
    private readonly Control _footer;
    /// <summary>
    /// Each list mirrors the children of its rows panel in the same order; AddEndpointRow and the
    /// remove callback always change both together, and BuildEndpointConfigs reads only the lists.
    /// </summary>
    private readonly List<EndpointEditorRow> _quoteV2Rows = new();
    private readonly List<EndpointEditorRow> _quoteV3Rows = new();

    /// <summary>
    /// True while LoadFromConfig assigns switches and radios, so that their IsCheckedChanged
    /// handlers return early instead of recomputing from half-updated state; LoadFromConfig
    /// recomputes once afterwards.
    /// </summary>
    private bool _isApplyingState;

    public QuoteEnvironmentSettingsControl() {
        VerticalAlignment = VerticalAlignment.Stretch;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        // Resolved once here and used after save and after restore-default to make the quote core
        // reread the workspace config.
        _quoteDataCore = ServiceBase.Infrastructure.ServiceLocator.GetService<IQuoteDataCore>();
        _productionEnvironmentRadio = CreateEnvironmentRadio("正式环境", true);
        _testEnvironmentRadio = CreateEnvironmentRadio("测试环境", false);

        _messageText = new FxTextBlock {
            Text = string.Empty,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };
        _messageText.SetFontSizeKey(FontKeys.Smaller);

        _quoteV2RowsPanel = CreateRowsPanel();
        _quoteV3RowsPanel = CreateRowsPanel();
        _quoteV2OverwriteSwitch = CreateOverwriteSwitch();
        _quoteV3OverwriteSwitch = CreateOverwriteSwitch();
        _autoOpenQuotePacketCaptureCheckBox = CreateAutoOpenQuotePacketCaptureCheckBox();
        _testEnvironmentContentPanel = new FxStackPanel {
            Orientation = Orientation.Vertical
        };
        _testEnvironmentContentPanel.SetSpacingMetric(ComponentMetricKeys.GapMd);

        // Each add button appends a row built from a fresh QuoteEndpointConfig to its own
        // section's panel and list.
        _addQuoteV2Button = CreateAddButton(() => AddEndpointRow(_quoteV2RowsPanel, _quoteV2Rows, new QuoteEndpointConfig()));
        _addQuoteV3Button = CreateAddButton(() => AddEndpointRow(_quoteV3RowsPanel, _quoteV3Rows, new QuoteEndpointConfig()));
        _restoreDefaultButton = CreateFooterButton("恢复默认", GalvaRiaButtonVariant.Ghost);

        // The footer must exist before BuildContent, which places it inside the scrolled panel.
        _footer = BuildFooter();
        Content = BuildContent();
        // Runs last because it fills the rows and calls ApplyRowsEnabledState, which touches the
        // panels, switches, add buttons and restore button created above.
        LoadFromConfig();
    }

    public Control Footer => _footer;
    /// <summary>
    /// Raised with true after a successful save and with false on cancel; restore-default does not
    /// raise it.
    /// </summary>
    public event Action<bool>? RequestClose;

    private Control BuildContent() {
        var scrollViewer = new FxScrollViewer {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ShowScrollBarsOnPointerOver = false
        };
        scrollViewer.SetBackgroundKey("Brush.Transparent");

        var panel = new FxStackPanel {
            Orientation = Orientation.Vertical
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        var environmentRadioPanel = new FxStackPanel {
            Orientation = Orientation.Horizontal
        };
        environmentRadioPanel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        environmentRadioPanel.Children.Add(_productionEnvironmentRadio);
        environmentRadioPanel.Children.Add(_testEnvironmentRadio);

        panel.Children.Add(environmentRadioPanel);
        panel.Children.Add(_autoOpenQuotePacketCaptureCheckBox);
        // Both endpoint sections sit inside one panel, so hiding that panel in production mode
        // hides all endpoint editing at once.
        _testEnvironmentContentPanel.Children.Add(BuildSessionSection("QuoteV2", _quoteV2RowsPanel, _quoteV2OverwriteSwitch, _addQuoteV2Button));
        _testEnvironmentContentPanel.Children.Add(BuildSessionSection("QuoteV3", _quoteV3RowsPanel, _quoteV3OverwriteSwitch, _addQuoteV3Button));
        panel.Children.Add(_testEnvironmentContentPanel);
        panel.Children.Add(_footer);
        // The message text comes after the footer, so errors appear below the buttons.
        panel.Children.Add(_messageText);
        scrollViewer.Content = panel;
        return scrollViewer;
    }

    private Control BuildFooter() {
        var footerRow = new FxStackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12
        };

        var saveButton = CreateFooterButton("保存");
        var cancelButton = CreateFooterButton("取消", GalvaRiaButtonVariant.Ghost);
        // The restore button is a field, not a local like save and cancel, because
        // ApplyRowsEnabledState shows it only in test mode.
        _restoreDefaultButton.Click += OnRestoreDefaultClicked;
        saveButton.Click += OnSaveClicked;
        cancelButton.Click += (_, _) => RequestClose?.Invoke(false);
        footerRow.Children.Add(_restoreDefaultButton);
        footerRow.Children.Add(saveButton);
        footerRow.Children.Add(cancelButton);
        return footerRow;
    }

    private Control BuildSessionSection(string title, Panel rowsPanel, FxSwitch overwriteSwitch, FxButton addButton) {
        var section = new FxStackPanel {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0, 8, 0, 0)
        };
        section.SetSpacingMetric(ComponentMetricKeys.GapSm);

        var headerGrid = new FxGrid();
        // Four columns: the title stretches, the overwrite label and switch size to content, a 12
        // px gap follows, and the add button sits in column 3.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
        var titleText = new FxTextBlock {
            Text = title,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleText.SetFontSizeKey(FontKeys.Small);
        titleText.SetForegroundKey("Brush.TextPrimary");
        var overwriteLabelText = new FxTextBlock {
            Text = "本地覆写",
            VerticalAlignment = VerticalAlignment.Center
        };
        overwriteLabelText.SetFontSizeKey(FontKeys.Smaller);
        overwriteLabelText.SetForegroundKey("Brush.TextSecondary");
        var overwritePanel = new FxStackPanel {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        overwritePanel.Children.Add(overwriteLabelText);
        overwritePanel.Children.Add(overwriteSwitch);
        headerGrid.AddElement(titleText, 0, 0);
        headerGrid.AddElement(overwritePanel, 1, 0);
        headerGrid.AddElement(addButton, 3, 0);

        // Uses the same seven columns as EndpointEditorRow.Root (host, gap, port, gap, tags, gap,
        // action); the labels fill columns 0, 2 and 4, and the action column has no header.
        var tableGrid = new FxGrid();
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition(HostColumnWidth, GridUnitType.Pixel));
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition(PortColumnWidth, GridUnitType.Pixel));
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
        tableGrid.ColumnDefinitions.Add(new ColumnDefinition(ActionColumnWidth, GridUnitType.Pixel));
        tableGrid.AddElement(CreateColumnLabel("IP 地址"), 0, 0);
        tableGrid.AddElement(CreateColumnLabel("端口"), 2, 0);
        tableGrid.AddElement(CreateColumnLabel("Tags"), 4, 0);

        section.Children.Add(headerGrid);
        section.Children.Add(tableGrid);
        section.Children.Add(rowsPanel);
        return section;
    }

    private static FxTextBlock CreateColumnLabel(string text) {
        var label = new FxTextBlock {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextTertiary");
        return label;
    }

    private static FxStackPanel CreateRowsPanel() {
        var panel = new FxStackPanel {
            Orientation = Orientation.Vertical
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapSm);
        return panel;
    }

    private static FxButton CreateAddButton(Action onAddClicked) {
        var button = new FxButton {
            Content = "+",
            Variant = GalvaRiaButtonVariant.Ghost,
            Width = 28,
            Height = 28
        };
        button.Click += (_, _) => onAddClicked();
        return button;
    }

    private FxSwitch CreateOverwriteSwitch() {
        var overwriteSwitch = new FxSwitch {
            Size = GalvaRiaControlSize.Small,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Toggling a switch recomputes editability from the radio state as it is now; this is
        // skipped while LoadFromConfig is applying state.
        overwriteSwitch.IsCheckedChanged += (_, _) => {
            if (_isApplyingState) {
                return;
            }

            ApplyRowsEnabledState(_productionEnvironmentRadio.IsChecked == true);
        };

        return overwriteSwitch;
    }

    private static FxButton CreateFooterButton(string text, GalvaRiaButtonVariant variant = GalvaRiaButtonVariant.Primary) {
        return new FxButton {
            Content = text,
            Variant = variant,
            Size = GalvaRiaControlSize.Medium,
            Width = 80,
            Height = 32
        };
    }

    private FxRadioButton CreateEnvironmentRadio(string text, bool isProductionEnvironment) {
        var radio = new FxRadioButton {
            Content = text,
            GroupName = QuoteEnvironmentRadioGroupName,
            Size = GalvaRiaControlSize.Small,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        radio.SetForegroundKey("Brush.TextPrimary");
        radio.SetFontSizeKey(FontKeys.Small);
        radio.IsCheckedChanged += (_, _) => {
            // Both radios in the group fire when the choice changes; only the one becoming checked
            // acts, so the recompute runs once per change.
            if (_isApplyingState || radio.IsChecked != true) {
                return;
            }

            ApplyRowsEnabledState(isProductionEnvironment);
        };
        return radio;
    }

    private static FxCheckBox CreateAutoOpenQuotePacketCaptureCheckBox() {
        var checkBox = new FxCheckBox {
            Content = "启动时打开行情抓包工具",
            Size = GalvaRiaControlSize.Small,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        checkBox.SetForegroundKey("Brush.TextPrimary");
        checkBox.SetFontSizeKey(FontKeys.Small);
        return checkBox;
    }

    private void LoadFromConfig() {
        var workspaceConfig = DataCenterWorkspaceConfig.LoadQuoteWorkspaceConfig();
        _quoteV2Rows.Clear();
        _quoteV3Rows.Clear();
        _quoteV2RowsPanel.Children.Clear();
        _quoteV3RowsPanel.Children.Clear();
        _messageText.Text = string.Empty;
        _messageText.IsVisible = false;

        // DefaultIfEmpty keeps at least one row per section: a config with no QuoteV2 endpoints
        // still shows one blank QuoteV2 row.
        foreach (var endpoint in workspaceConfig.QuoteV2Endpoints.DefaultIfEmpty(new QuoteEndpointConfig())) {
            // Each AddEndpointRow call recomputes enabled state from the radios, which still hold
            // the previous values here; the call at the end of this method settles the final
            // state.
            AddEndpointRow(_quoteV2RowsPanel, _quoteV2Rows, endpoint);
        }

        foreach (var endpoint in workspaceConfig.QuoteV3Endpoints.DefaultIfEmpty(new QuoteEndpointConfig())) {
            AddEndpointRow(_quoteV3RowsPanel, _quoteV3Rows, endpoint);
        }

        // The try/finally clears the flag even if a setter throws, so the handlers are not left
        // muted.
        _isApplyingState = true;
        try {
            _quoteV2OverwriteSwitch.IsChecked = workspaceConfig.IsQuoteV2Overwritten;
            _quoteV3OverwriteSwitch.IsChecked = workspaceConfig.IsQuoteV3Overwritten;
            _productionEnvironmentRadio.IsChecked = workspaceConfig.IsProductionEnvironment;
            // Both radios are set explicitly, so the pair reflects the config whichever value it
            // holds.
            _testEnvironmentRadio.IsChecked = !workspaceConfig.IsProductionEnvironment;
            _autoOpenQuotePacketCaptureCheckBox.IsChecked = LogManager.AutoOpenQuotePacketCaptureOnLogin;
        } finally {
            _isApplyingState = false;
        }

        ApplyRowsEnabledState(workspaceConfig.IsProductionEnvironment);
    }

    private void AddEndpointRow(Panel panel, List<EndpointEditorRow> rows, QuoteEndpointConfig endpoint) {
        // With only one row left, removing it clears its three boxes instead, so a section never
        // has zero rows. For example, with two rows, one click removes a row from the list and the
        // panel, and the next click on the remaining row just blanks it.
        var row = new EndpointEditorRow(endpoint, targetRow => {
            if (rows.Count == 1) {
                targetRow.HostBox.Text = string.Empty;
                targetRow.PortBox.Text = string.Empty;
                targetRow.TagsBox.Text = string.Empty;
                return;
            }

            rows.Remove(targetRow);
            panel.Children.Remove(targetRow.Root);
        });
        rows.Add(row);
        panel.Children.Add(row.Root);
        // Brings the new row into line with the current mode and switch; otherwise it would keep
        // the default enabled state even where editing is off.
        ApplyRowsEnabledState(_productionEnvironmentRadio.IsChecked == true);
    }

    private void ApplyRowsEnabledState(bool isProductionEnvironment) {
        // The test environment is the custom mode; the endpoint sections and the restore button
        // are visible only then.
        var isCustomMode = !isProductionEnvironment;
        _testEnvironmentContentPanel.IsVisible = isCustomMode;
        _restoreDefaultButton.IsVisible = isCustomMode;
        ApplySessionRowsEnabledState(_quoteV2OverwriteSwitch, _addQuoteV2Button, _quoteV2Rows, isCustomMode);
        ApplySessionRowsEnabledState(_quoteV3OverwriteSwitch, _addQuoteV3Button, _quoteV3Rows, isCustomMode);
    }

    private static void ApplySessionRowsEnabledState(FxSwitch overwriteSwitch, FxButton addButton, IEnumerable<EndpointEditorRow> rows, bool isCustomMode) {
        overwriteSwitch.IsEnabled = isCustomMode;
        // Rows and the add button are editable only in custom mode with the switch on. In
        // production, the switch and rows are disabled; in test mode with the switch off, only the
        // switch is enabled; in test mode with the switch on, everything is enabled.
        var isEditable = isCustomMode && overwriteSwitch.IsChecked == true;
        addButton.IsEnabled = isEditable;
        foreach (var row in rows) {
            row.SetIsEnabled(isEditable);
        }
    }

    private void OnSaveClicked(object? sender, RoutedEventArgs e) {
        try {
            var isProductionEnvironment = _productionEnvironmentRadio.IsChecked == true;
            // In production, both overwrite flags are saved as false whatever the switches show.
            var isQuoteV2Overwritten = !isProductionEnvironment && _quoteV2OverwriteSwitch.IsChecked == true;
            var isQuoteV3Overwritten = !isProductionEnvironment && _quoteV3OverwriteSwitch.IsChecked == true;
            // Rows are converted for both sections even when they will not be used, so any
            // non-blank malformed row aborts the save through the catch below.
            var quoteV2Endpoints = BuildEndpointConfigs(_quoteV2Rows);
            var quoteV3Endpoints = BuildEndpointConfigs(_quoteV3Rows);
            // Counts only rows left after blank ones are skipped, so a section of all-blank rows
            // with overwrite on is rejected here.
            if (isQuoteV2Overwritten && quoteV2Endpoints.Count == 0) {
                ShowMessage("QuoteV2 已启用本地覆写，至少需要填写一组站点。", true);
                return;
            }

            if (isQuoteV3Overwritten && quoteV3Endpoints.Count == 0) {
                ShowMessage("QuoteV3 已启用本地覆写，至少需要填写一组站点。", true);
                return;
            }

            DataCenterWorkspaceConfig.SaveQuoteWorkspaceConfig(new QuoteWorkspaceConfig {
                IsQuoteV2Overwritten = isQuoteV2Overwritten,
                IsQuoteV3Overwritten = isQuoteV3Overwritten,
                QuoteV2Endpoints = quoteV2Endpoints,
                QuoteV3Endpoints = quoteV3Endpoints
            });
            // The capture setting is stored through LogManager after the workspace config has been
            // written, so a failure here leaves the new config saved but the dialog open.
            LogManager.SetAutoOpenQuotePacketCaptureOnLogin(_autoOpenQuotePacketCaptureCheckBox.IsChecked == true);
            // Reloads before closing so the quote core uses the saved endpoints.
            _quoteDataCore.ReloadWorkspaceConfig();

            RequestClose?.Invoke(true);
        } catch (Exception ex) {
            // The message text shows a fixed string; the exception text, including the validation
            // messages from BuildEndpointConfigs, goes only to the log.
            LogHelper.Quote.LogError($"[QuoteEnvironmentSettingsControl] Save quote workspace config failed: {ex}");
            ShowMessage("保存行情配置失败，请检查输入内容。", true);
        }
    }

    private void OnRestoreDefaultClicked(object? sender, RoutedEventArgs e) {
        try {
            // Writes the factory default config, reloads the core, then refreshes the editor from
            // it; the control stays open afterwards.
            DataCenterWorkspaceConfig.RestoreFactoryDefaultProductionConfig();
            _quoteDataCore.ReloadWorkspaceConfig();
            LoadFromConfig();
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[QuoteEnvironmentSettingsControl] Restore default quote workspace config failed: {ex}");
            ShowMessage("恢复默认行情配置失败。", true);
        }
    }

    private static List<QuoteEndpointConfig> BuildEndpointConfigs(IEnumerable<EndpointEditorRow> rows) {
        var endpoints = new List<QuoteEndpointConfig>();
        foreach (var row in rows) {
            // A null Text is treated as an empty string, so the whitespace checks below never see
            // null.
            var host = row.HostBox.Text?.Trim() ?? string.Empty;
            var portText = row.PortBox.Text?.Trim() ?? string.Empty;
            var tags = row.TagsBox.Text?.Trim() ?? string.Empty;
            var hasAnyValue = !string.IsNullOrWhiteSpace(host)
                              || !string.IsNullOrWhiteSpace(portText)
                              || !string.IsNullOrWhiteSpace(tags);
            if (!hasAnyValue) {
                continue;
            }

            if (string.IsNullOrWhiteSpace(host)) {
                throw new InvalidOperationException("行情站点 IP/域名不能为空。");
            }

            if (!int.TryParse(portText, out var port) || port <= 0 || port > MaxTcpPort) {
                throw new InvalidOperationException("行情站点端口无效。");
            }

            endpoints.Add(new QuoteEndpointConfig {
                HostOrIp = host,
                Port = port,
                Tags = tags
            });
        }

        return endpoints;
    }

    private void ShowMessage(string text, bool isError) {
        _messageText.Text = text;
        // The colour key follows isError; every call in this class passes true.
        _messageText.SetForegroundKey(isError ? "Brush.StatusError100" : "Brush.StatusSuccess100");
        _messageText.IsVisible = true;
    }

    /// <summary>
    /// One editable endpoint line: it owns its three text boxes and its remove button, and leaves
    /// removal to a callback from AddEndpointRow, which knows the owning list and panel.
    /// </summary>
    private sealed class EndpointEditorRow {
        private readonly Action<EndpointEditorRow> _removeAction;
        private readonly FxButton _removeButton;

        public EndpointEditorRow(QuoteEndpointConfig endpoint, Action<EndpointEditorRow> removeAction) {
            _removeAction = removeAction;
            HostBox = LoginSettingsPageBase.CreateInputBox("IP");
            HostBox.Text = endpoint.HostOrIp;
            PortBox = LoginSettingsPageBase.CreateInputBox("端口");
            // A port of zero or less is shown as an empty box, so a row built from a fresh config
            // shows no number.
            PortBox.Text = endpoint.Port > 0 ? endpoint.Port.ToString() : string.Empty;
            PortBox.Width = PortColumnWidth;
            TagsBox = LoginSettingsPageBase.CreateInputBox("Tags");
            TagsBox.Text = endpoint.Tags;
            _removeButton = new FxButton {
                Content = "-",
                Variant = GalvaRiaButtonVariant.Ghost,
                Width = 28,
                Height = 28
            };
            // Passes itself so the callback can find and remove this row from the owning list and
            // panel.
            _removeButton.Click += (_, _) => _removeAction(this);
            Root = new FxGrid();
            Root.ColumnDefinitions.Add(new ColumnDefinition(HostColumnWidth, GridUnitType.Pixel));
            Root.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
            Root.ColumnDefinitions.Add(new ColumnDefinition(PortColumnWidth, GridUnitType.Pixel));
            Root.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
            Root.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            Root.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
            Root.ColumnDefinitions.Add(new ColumnDefinition(ActionColumnWidth, GridUnitType.Pixel));
            Root.AddElement(HostBox, 0, 0);
            Root.AddElement(PortBox, 2, 0);
            Root.AddElement(TagsBox, 4, 0);
            Root.AddElement(_removeButton, 6, 0);
        }

        public Grid Root { get; }
        public FxTextBox HostBox { get; }
        public FxTextBox PortBox { get; }
        public FxTextBox TagsBox { get; }

        /// <summary>
        /// Enables or disables all four controls together; ApplySessionRowsEnabledState calls it
        /// for each row.
        /// </summary>
        public void SetIsEnabled(bool isEnabled) {
            HostBox.IsEnabled = isEnabled;
            PortBox.IsEnabled = isEnabled;
            TagsBox.IsEnabled = isEnabled;
            _removeButton.IsEnabled = isEnabled;
        }
    }
}

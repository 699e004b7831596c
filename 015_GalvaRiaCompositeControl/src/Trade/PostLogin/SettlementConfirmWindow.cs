/*
 * Shows a modal window with read-only statement text that the user must confirm. It has two modes:
 * a resizable settlement statement with an account header, and a fixed-size disclosure with no
 * header. The nested content class builds the layout and runs the confirm step. The footer's
 * primary button calls its ConfirmAsync, which calls the window's handler; the handler awaits
 * ConfirmRequestedAsync and shows an error status on false or on an exception. In settlement mode,
 * closing is cancelled unless _allowClose is set. SettlementExitConfirmWindow is shown instead,
 * and if the user confirms it, UnConfirmRequested fires and the window closes itself.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Trade.PostLogin;

public sealed class SettlementConfirmWindow : GalvaRiaModalDialogWindow
{
    private const double DialogWidth = 800;
    private const double DialogHeight = 620;
    private const double RiskDisclosureDialogWidth = 600;
    private const double RiskDisclosureDialogHeight = 560;
    private const string RiskDisclosureBodyBackgroundKey = "Brush.SurfaceQuinary";
    private const string StatementTextBoxClass = "settlement-statement-text";

    /// <summary>
    /// Built by both constructors; the handlers write status messages into it, and the footer label
    /// callback reads it.
    /// </summary>
    private readonly SettlementConfirmDialogContent _content;
    private readonly bool _redirectCloseToExitConfirmation;
    /// <summary>
    /// Once true, OnWindowClosing lets every close through. It is set by a successful confirm or by
    /// a confirmed exit prompt.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Stops a second exit prompt from opening, and lets close attempts pass uncancelled while the
    /// prompt is up.
    /// </summary>
    private bool _isExitConfirmationVisible;

    /// <summary>
    /// With no subscriber, confirmation counts as successful. With several subscribers, delegate
    /// invocation returns only the last one's task.
    /// </summary>
    public event Func<Task<bool>>? ConfirmRequestedAsync;
    /// <summary>
    /// Raised only after the user accepts the exit prompt, just before the window closes.
    /// </summary>
    public event Action? UnConfirmRequested;

    public SettlementConfirmWindow(string settlementText, BrokerAccount account)
        : base("确认结算单", null, width: DialogWidth, height: DialogHeight)
    {
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        // Only this mode redirects closing, and only this constructor subscribes to Closing.
        _redirectCloseToExitConfirmation = true;

        MinWidth = 720;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        InstallStatementTextBoxStyles("Brush.SurfaceSecondary");

        // For example, company "X" and account "8001" give the header "X 8001". The lambda is the
        // content's markAllowClose callback.
        _content = new SettlementConfirmDialogContent(
            settlementText,
            BuildHeader(account),
            HandleConfirmAsync,
            () => _allowClose = true,
            "确认结算单");
        // The label callback reads ConfirmButtonText, so the button can show the in-progress text
        // while a confirm is running.
        ConfigureStandardDialogContent(
            _content,
            GalvaRiaModalDialogFooterConfig.CreatePrimaryOnly(
                "确认结算单",
                _ => _content.ConfirmButtonText,
                buttonSize: GalvaRiaControlSize.Small,
                buttonMinWidth: 132),
            _content);

        Closing += OnWindowClosing;
    }

    /// <summary>
    /// Disclosure mode: Min and Max are equal and resizing is off, so the size is locked at 600 by
    /// 560.
    /// </summary>
    public SettlementConfirmWindow(string disclosureText, string title, string confirmButtonText)
        : base(title, null, RiskDisclosureDialogWidth, RiskDisclosureDialogHeight, false, default, null, true)
    {
        _redirectCloseToExitConfirmation = false;
        CanResize = false;
        MinWidth = RiskDisclosureDialogWidth;
        MaxWidth = RiskDisclosureDialogWidth;
        MinHeight = RiskDisclosureDialogHeight;
        MaxHeight = RiskDisclosureDialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        InstallStatementTextBoxStyles(RiskDisclosureBodyBackgroundKey);

        // An empty header hides the header row, because its visibility checks for whitespace-only
        // text.
        _content = new SettlementConfirmDialogContent(
            disclosureText,
            string.Empty,
            HandleDisclosureConfirmAsync,
            () => _allowClose = true,
            confirmButtonText,
            useMonospaceBody: false,
            bodyTextWrapping: TextWrapping.Wrap,
            horizontalScrollBarVisibility: ScrollBarVisibility.Disabled,
            bodyBackgroundKey: RiskDisclosureBodyBackgroundKey,
            useDisclosureLayout: true);
        ConfigureStandardDialogContent(
            _content,
            GalvaRiaModalDialogFooterConfig.CreatePrimaryOnly(
                confirmButtonText,
                _ => _content.ConfirmButtonText,
                buttonSize: GalvaRiaControlSize.Small),
            _content);
    }

    /// <summary>
    /// Same flow as HandleConfirmAsync, with a different error message. A false result means the
    /// subscriber rejected the confirm, so the window stays open.
    /// </summary>
    private async Task<bool> HandleDisclosureConfirmAsync()
    {
        try
        {
            var confirmed = true;
            if (ConfirmRequestedAsync is not null)
            {
                // ConfigureAwait(true) resumes on the captured context, so ShowStatus runs back on
                // the UI thread after the await.
                confirmed = await ConfirmRequestedAsync().ConfigureAwait(true);
            }

            if (!confirmed)
            {
                _content.ShowStatus("请先确认风险提示后再继续。", "Brush.StatusError100");
                return false;
            }

            _allowClose = true;
            return true;
        }
        catch (Exception ex)
        {
            _content.ShowStatus("风险提示确认异常，请稍后重试。", "Brush.StatusError100");
            LogHelper.Trade.LogError($"SettlementConfirmWindow.HandleDisclosureConfirmAsync exception: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Adds six styles: a TextBox style and a template-border style for each of the base,
    /// pointer-over and focus states.
    /// </summary>
    private void InstallStatementTextBoxStyles(string statementBackgroundKey)
    {
        AddStatementTextBoxStateStyle(null);
        AddStatementTextBoxStateStyle(":pointerover");
        AddStatementTextBoxStateStyle(":focus");
        AddStatementTextBoxTemplateBorderStyle(null, statementBackgroundKey);
        AddStatementTextBoxTemplateBorderStyle(":pointerover", statementBackgroundKey);
        AddStatementTextBoxTemplateBorderStyle(":focus", statementBackgroundKey);
    }

    /// <summary>
    /// The selector is TextBox with the statement class, optionally narrowed by a pseudo-class.
    /// Avalonia treats a class name that starts with ':' as a pseudo-class.
    /// </summary>
    private void AddStatementTextBoxStateStyle(string? pseudoClass)
    {
        Styles.Add(new Style(x =>
        {
            var selector = Selectors.Class(Selectors.OfType<TextBox>(x), StatementTextBoxClass);
            return string.IsNullOrEmpty(pseudoClass) ? selector : Selectors.Class(selector, pseudoClass);
        })
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
            }
        });
    }

    /// <summary>
    /// Targets the template part named PART_BorderElement inside matching TextBoxes. In every state
    /// the part takes the given background and shows no border.
    /// </summary>
    private void AddStatementTextBoxTemplateBorderStyle(string? pseudoClass, string statementBackgroundKey)
    {
        Styles.Add(new Style(x =>
        {
            var selector = Selectors.Class(Selectors.OfType<TextBox>(x), StatementTextBoxClass);
            if (!string.IsNullOrEmpty(pseudoClass))
            {
                selector = Selectors.Class(selector, pseudoClass);
            }

            return Selectors.Name(Selectors.OfType<Border>(Selectors.Template(selector)), "PART_BorderElement");
        })
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension(statementBackgroundKey)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Transparent")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0))
            }
        });
    }

    /// <summary>
    /// Null account gives "-- --". If the company lookup finds no name, CompanyID is used.
    /// AccountID "8001" with a failed lookup and blank CompanyID gives "-- 8001".
    /// </summary>
    private static string BuildHeader(BrokerAccount account)
    {
        if (account == null)
        {
            return "-- --";
        }

        var accountId = string.IsNullOrWhiteSpace(account.AccountID) ? "--" : account.AccountID!;
        var companyName = CompanyCollection.GetCompany(account)?.CompanyName;
        if (string.IsNullOrWhiteSpace(companyName))
        {
            companyName = string.IsNullOrWhiteSpace(account.CompanyID) ? "--" : account.CompanyID;
        }

        return companyName + " " + accountId;
    }

    /// <summary>
    /// Returns true only when no subscriber exists or the subscriber's task returns true.
    /// Exceptions are logged and turned into false.
    /// </summary>
    private async Task<bool> HandleConfirmAsync()
    {
        try
        {
            var confirmed = true;
            if (ConfirmRequestedAsync is not null)
            {
                confirmed = await ConfirmRequestedAsync().ConfigureAwait(true);
            }

            if (!confirmed)
            {
                _content.ShowStatus("结算单确认失败，请稍后重试。", "Brush.StatusError100");
                return false;
            }

            _allowClose = true;
            return true;
        }
        catch (Exception ex)
        {
            _content.ShowStatus("结算单确认异常，请稍后重试。", "Brush.StatusError100");
            LogHelper.Trade.LogError($"SettlementConfirmWindow.HandleConfirmAsync exception: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Awaits the exit prompt owned by this window. UnConfirmRequested fires and the window closes
    /// only on acceptance.
    /// </summary>
    private async Task ConfirmExitAndCloseAsync()
    {
        // A second close attempt while the prompt is open returns here rather than stacking
        // prompts.
        if (_isExitConfirmationVisible)
        {
            return;
        }

        try
        {
            _isExitConfirmationVisible = true;
            var confirmed = await SettlementExitConfirmWindow.ShowAsync(this).ConfigureAwait(true);
            if (!confirmed)
            {
                return;
            }

            UnConfirmRequested?.Invoke();
            // Set before CloseByDefault, so that if Closing fires again OnWindowClosing lets it
            // through instead of re-prompting.
            _allowClose = true;
            CloseByDefault();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"SettlementConfirmWindow.ConfirmExitAndCloseAsync exception: {ex}");
        }
        finally
        {
            // Reset in all cases, so a declined or failed prompt lets a later close attempt show
            // it again.
            _isExitConfirmationVisible = false;
        }
    }

    /// <summary>
    /// The close is cancelled only when no close is allowed yet, no prompt is showing, and the
    /// window is in settlement mode.
    /// </summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose || _isExitConfirmationVisible)
        {
            return;
        }

        if (!_redirectCloseToExitConfirmation)
        {
            return;
        }

        e.Cancel = true;
        // Not awaited; ConfirmExitAndCloseAsync catches and logs its own exceptions.
        _ = ConfirmExitAndCloseAsync();
    }

    /// <summary>
    /// Owns the body layout, the status line and the in-progress flag used by the footer.
    /// </summary>
    private sealed class SettlementConfirmDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Func<Task<bool>> _confirmAsync;
        private readonly Action _markAllowClose;
        private readonly FxTextBlock _statusText;
        /// <summary>
        /// True only while ConfirmAsync awaits the callback. It disables the confirm button and
        /// swaps its label.
        /// </summary>
        private bool _isConfirming;
        private readonly string _confirmButtonText;

        public SettlementConfirmDialogContent(
            string settlementText,
            string headerText,
            Func<Task<bool>> confirmAsync,
            Action markAllowClose,
            string confirmButtonText,
            bool useMonospaceBody = true,
            TextWrapping bodyTextWrapping = TextWrapping.NoWrap,
            ScrollBarVisibility horizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            string bodyBackgroundKey = "Brush.SurfaceSecondary",
            bool useDisclosureLayout = false)
        {
            _confirmAsync = confirmAsync;
            _markAllowClose = markAllowClose;
            _confirmButtonText = confirmButtonText;
            _statusText = CreateStatusText();
            Content = BuildContent(
                settlementText,
                headerText,
                useMonospaceBody,
                bodyTextWrapping,
                horizontalScrollBarVisibility,
                bodyBackgroundKey,
                useDisclosureLayout);
        }

        public override bool CanConfirm => !_isConfirming;

        public override bool CloseOnConfirmSuccess => true;

        public string ConfirmButtonText => _isConfirming ? "确认中..." : _confirmButtonText;

        /// <summary>
        /// Returns false if a confirm is already running. It hides any old status and marks the
        /// dialog busy before awaiting the callback. The finally block clears the busy state on
        /// success, failure or exception.
        /// </summary>
        public override async Task<bool> ConfirmAsync()
        {
            if (_isConfirming)
            {
                return false;
            }

            try
            {
                _isConfirming = true;
                _statusText.IsVisible = false;
                // Signals that CanConfirm and ConfirmButtonText have changed after the flag flip.
                NotifyDialogStateChanged();

                // On false the callback has already shown a status message; the dialog stays open.
                if (!await _confirmAsync().ConfigureAwait(true))
                {
                    return false;
                }

                _markAllowClose();
                return true;
            }
            finally
            {
                _isConfirming = false;
                NotifyDialogStateChanged();
            }
        }

        /// <summary>
        /// Replaces the text and colour of the single status line and makes it visible.
        /// </summary>
        public void ShowStatus(string text, string foregroundKey)
        {
            _statusText.Text = text;
            _statusText.SetForegroundKey(foregroundKey);
            _statusText.IsVisible = true;
        }

        private Control BuildContent(
            string settlementText,
            string headerText,
            bool useMonospaceBody,
            TextWrapping bodyTextWrapping,
            ScrollBarVisibility horizontalScrollBarVisibility,
            string bodyBackgroundKey,
            bool useDisclosureLayout)
        {
            var headerTextBlock = new FxTextBlock
            {
                Text = headerText,
                TextWrapping = TextWrapping.Wrap,
                IsVisible = !string.IsNullOrWhiteSpace(headerText)
            }
            .WithForegroundKey("Brush.TextSecondary")
            .WithFontSizeKey(FontKeys.Normal);

            // The status row sits between header and body; the top margin separates it from the
            // header.
            _statusText.Margin = new Thickness(0, 8, 0, 0);

            // A null text becomes empty. Read-only and non-focusable, so the box only displays and
            // scrolls content.
            var statementTextBox = new FxTextBox
            {
                Text = settlementText ?? string.Empty,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = bodyTextWrapping,
                BorderThickness = new Thickness(0),
                Focusable = false,
                IsTabStop = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top
            };

            if (useMonospaceBody)
            {
                // The font list falls back through monospace and CJK families before the generic
                // monospace family.
                statementTextBox.FontFamily = new FontFamily("Consolas, 'Courier New', PingFang SC, Hiragino Sans GB, Arial Unicode MS, Noto Sans CJK SC, monospace");
            }

            // The class makes the window-level styles apply to this box.
            statementTextBox.Classes.Add(StatementTextBoxClass);

            // Disclosure layout uses the smaller font, zero padding and an 18-unit line-height
            // resource; statement layout keeps the default padding.
            statementTextBox.SetFontSizeKey(useDisclosureLayout ? FontKeys.Smaller : FontKeys.Small);
            if (useDisclosureLayout)
            {
                statementTextBox.SetPaddingMetrics(
                    ComponentMetricKeys.PaddingNone,
                    ComponentMetricKeys.PaddingNone,
                    ComponentMetricKeys.PaddingNone,
                    ComponentMetricKeys.PaddingNone);
                statementTextBox.Bind(TextBox.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
            }
            statementTextBox.SetBackgroundKey(bodyBackgroundKey);
            statementTextBox.SetForegroundKey("Brush.TextPrimary");

            // Horizontal scrolling comes from the caller: Auto for unwrapped statement lines,
            // Disabled for wrapped disclosure text.
            var scrollViewer = new FxScrollViewer
            {
                HorizontalScrollBarVisibility = horizontalScrollBarVisibility,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = statementTextBox
            }.WithBackgroundKey(bodyBackgroundKey);

            var bodyBorder = new FxBorder
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = scrollViewer,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            }
            .WithBackgroundKey(bodyBackgroundKey)
            .WithBorderBrushKey("Brush.Border04");

            // Disclosure layout takes radius, border and padding from metric keys, with a larger
            // bottom padding. Statement layout uses a fixed 16 padding.
            if (useDisclosureLayout)
            {
                bodyBorder
                    .WithCornerRadiusMetric(ComponentMetricKeys.RadiusMd)
                    .WithBorderThicknessMetric(ComponentMetricKeys.BorderXs)
                    .WithPaddingMetrics(
                        ComponentMetricKeys.PaddingMd,
                        ComponentMetricKeys.PaddingMd,
                        ComponentMetricKeys.PaddingMd,
                        ComponentMetricKeys.PaddingLg);
            }
            else
            {
                bodyBorder.Padding = new Thickness(16);
            }

            // Rows: header (Auto), status (Auto), body (*). The body fills the remaining height.
            var contentGrid = new FxGrid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*")
            }.WithBackgroundKey("Brush.SurfaceTertiary");

            // Disclosure mode puts the margin on the body border; statement mode puts it on the
            // whole grid.
            if (useDisclosureLayout)
            {
                bodyBorder.SetMarginMetrics(
                    ComponentMetricKeys.MarginSm,
                    ComponentMetricKeys.MarginSm,
                    ComponentMetricKeys.MarginSm,
                    ComponentMetricKeys.MarginSm);
            }
            else
            {
                contentGrid.Margin = new Thickness(24, 12, 24, 20);
            }

            Grid.SetRow(headerTextBlock, 0);
            Grid.SetRow(_statusText, 1);
            Grid.SetRow(bodyBorder, 2);

            contentGrid.Children.Add(headerTextBlock);
            contentGrid.Children.Add(_statusText);
            contentGrid.Children.Add(bodyBorder);

            return contentGrid;
        }

        /// <summary>
        /// Starts hidden until ShowStatus sets its text and colour.
        /// </summary>
        private static FxTextBlock CreateStatusText()
        {
            return new FxTextBlock
            {
                IsVisible = false,
                TextWrapping = TextWrapping.Wrap
            }
            .WithForegroundKey("Brush.StatusError100")
            .WithFontSizeKey(FontKeys.Small);
        }
    }
}

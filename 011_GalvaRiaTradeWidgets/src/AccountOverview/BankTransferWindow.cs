/*
 * Builds and runs a fixed-size window for moving money between the account's contract bank and its
 * futures account, with a history view hosted in an embedded browser. The constructor creates the
 * controls, wires their events and lays them out. The Loaded event then starts
 * LoadInitialDataAsync, which fetches the contract bank and the recent transfer serials for the
 * current account. The direction tabs, balance queries and transfer requests read the password and
 * amount boxes, validate them and call the trade caller service, then report back through field
 * highlights and a modal feedback window. The history entry checks support and the agreement
 * through the account analysis service, synchronizes data with progress, and points the browser at
 * a configured page that pulls its context through a bridge query. Two generation counters let
 * late async results see that they are stale and drop themselves; they are advanced on account
 * switch, on mode change and on close.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.AccountAnalysis;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using CompositeControl = GalvaRia.CompositeControl;
using Model = GalvaRia.Model;
using UiControlSize = GalvaRia.UI.GalvaRiaControlSize;
using UiButtonVariant = GalvaRia.UI.GalvaRiaButtonVariant;

namespace GalvaRia.Trade.Widgets.AccountOverview;

/// <summary>
/// 银期转账 Figma 原型（node 4276-657）的 Avalonia 实现。
/// </summary>
public sealed class BankTransferWindow : GalvaRiaWindow
{
    /// <summary>
    /// Design size of the window. The constructor sets both the minimum and maximum size to these
    /// values and turns off resizing, so the window stays exactly 800 by 507.
    /// </summary>
    private const double WindowDesignWidth = 800;
    private const double WindowDesignHeight = 507;
    private const double TitleBarHeight = 36;
    private const double OuterPadding = 8;
    private const double AccountHeaderHeight = 28;
    private const double FormPanelWidth = 254;
    private const double FormCardWidth = 246;
    private const double FormTabsHeight = 28;
    /// <summary>
    /// Height of the input card. It equals the rows stacked inside it: bank account 36 + amount 78
    /// + bank password 36 + fund password 36 + query row 34 = 220. Changing any of those row
    /// heights needs this value changed too, or the card clips its last row.
    /// </summary>
    private const double FormInputCardHeight = 220;
    private const double FormVerticalSpacing = 0;
    private const double FieldHeight = 36;
    private const double AmountFieldHeight = 78;
    private const double QueryRowHeight = 34;
    private const double TransferButtonHeight = 32;
    /// <summary>
    /// Minimum height of the history entry button that sits under the serial grid.
    /// </summary>
    private const double HistoryEntryHeight = 56;
    private const double HistoryIconTileSize = 24;
    private const double HistoryIconSize = 16;
    private const string TransferWindowTitle = "银期转账";
    private const string HistoryWindowTitle = "历史转账流水查询";
    /// <summary>
    /// The history browser is created on this empty page and only navigates to the configured
    /// history page once synchronization and context creation have both succeeded.
    /// </summary>
    private const string AboutBlankUrl = "about:blank";
    /// <summary>
    /// Limits applied while typing in the amount box: at most 9 digits before the decimal point and
    /// 2 after it, so the largest accepted entry is 999999999.99.
    /// </summary>
    private const int TransferAmountMaxIntegerDigits = 9;
    private const int TransferAmountMaxDecimalDigits = 2;
    /// <summary>
    /// Text placed in both password boxes for simulated accounts. ApplyPasswordFieldMode writes it
    /// in, and clears it later only when the box still holds exactly this text. GetPasswordValue
    /// sends an empty string for simulated accounts, so this text is never sent.
    /// </summary>
    private const string SimulatedPasswordMask = "********";
    /// <summary>
    /// Mask character used by password boxes; '\0' in PasswordChar means the text is shown in
    /// clear.
    /// </summary>
    private const char CenteredPasswordMaskChar = '∗';
    /// <summary>
    /// RefreshTransferSerialsAfterTransferAsync waits this many milliseconds before it reloads the
    /// serial list after a transfer request.
    /// </summary>
    internal const int TransferSerialRefreshDelayMilliseconds = 500;
    /// <summary>
    /// These brushes are looked up once, when the type is first used, and controls assigned them
    /// keep the values read at that moment.
    /// </summary>
    private static readonly IBrush WindowBackground = Themes.Brushes["Brush.SurfaceTertiary"];
    private static readonly IBrush TableBackground = Themes.Brushes["Brush.SurfaceQuinary"];
    private static readonly IBrush TableRowBackground = Themes.Brushes["Brush.SurfaceQuinary"];
    private static readonly IBrush FieldBackground = TableBackground;
    private static readonly IBrush BankFieldBackground = Themes.Brushes["Brush.SurfaceQuaternary"];
    private static readonly IBrush PasswordActiveBackground = Themes.Brushes["Brush.SurfaceHover"];
    private static readonly IBrush FieldActiveBorder = Themes.Brushes["Brush.BorderActive"];
    private static readonly IBrush FieldDivider = Themes.Brushes["Brush.Border04"];
    private static readonly IBrush PrimaryText = Themes.Brushes["Brush.TextPrimary"];
    private static readonly IBrush SecondaryText = Themes.Brushes["Brush.TextSecondary"];
    private static readonly IBrush TertiaryText = Themes.Brushes["Brush.TextTertiary"];
    private static readonly IBrush ErrorBorder = Themes.Brushes["Brush.StatusError100"];
    private static readonly IBrush SuccessText = Themes.Brushes["Brush.StatusSuccess100"];
    private readonly ITrade _trade;
    /// <summary>
    /// Items source of the serial grid. LoadTransferSerialsAsync clears it and refills it with at
    /// most 50 rows.
    /// </summary>
    private readonly ObservableCollection<TransferSerialRow> _transferRows = new();
    /// <summary>
    /// Per-box maps filled by CreateInputRow and CreateAmountInputRow: the wrapping border whose
    /// look shows focus and errors, and the visual kind that decides that look. A box that was
    /// never passed to those methods has no entry and is treated as Normal.
    /// </summary>
    private readonly Dictionary<TextBox, Border> _fieldBorders = new();
    private readonly Dictionary<TextBox, FieldVisualKind> _fieldVisualKinds = new();
    /// <summary>
    /// Eye toggle button of each password box, kept so that ApplyPasswordFieldMode can hide and
    /// disable it for simulated accounts.
    /// </summary>
    private readonly Dictionary<TextBox, FxButton> _passwordToggleButtons = new();
    /// <summary>
    /// Boxes flagged by MarkError with highlighting. ApplyFieldVisualState paints their border with
    /// the error brush. A box leaves the set when it gains focus or when ClearFieldErrors runs.
    /// </summary>
    private readonly HashSet<TextBox> _invalidFields = new();
    private readonly Button _bankToBrokerTab;
    private readonly Button _brokerToBankTab;
    private readonly TextBox _bankAccountBox;
    private readonly TextBox _fundPasswordBox;
    private readonly TextBox _bankPasswordBox;
    private readonly TextBox _amountBox;
    private readonly TextBlock _queryLabelText;
    private readonly TextBlock _queryResultText;
    private readonly TextBlock _messageText;
    private readonly Button _queryButton;
    private readonly Button _transferButton;
    private readonly FxDataGrid _serialGrid;
    private readonly IDisposable _controlActionTracker;
    private readonly IAccountAnalysisService? _accountAnalysisService;
    private readonly FxButton _historyTransferButton;
    private readonly FxButton _historyBackButton;
    private readonly Grid _transferContent;
    private readonly Grid _historyHost;
    private readonly FxTextBlock _historyLoadingText;
    /// <summary>
    /// Page address resolved from the "transfer-history" settings snapshot. When it is blank, the
    /// history load stops with a message instead of navigating.
    /// </summary>
    private readonly string _historyPageSource;
    /// <summary>
    /// Developer tools open automatically only when the snapshot has an override and that override
    /// asks for it.
    /// </summary>
    private readonly bool _historyAutoOpenDevTools;
    /// <summary>
    /// Assigned in CreateAccountHeader while BuildContent runs. The Closed handler still disposes
    /// it through a null-conditional call.
    /// </summary>
    private CompositeControl.TradeLogin.TradeAccountSwitcherControl _accountSwitcher = null!;
    private CompositeControl.GalvaRiaBrowserView? _historyBrowserView;
    private AccountAnalysisWebContext? _historyWebContext;
    /// <summary>
    /// Owns the token of the running history synchronization. StartLoadHistoryAccount replaces it;
    /// CancelHistoryLoad and the Closed handler cancel and dispose it.
    /// </summary>
    private CancellationTokenSource? _historyLoadCancellation;

    /// <summary>
    /// Current account and its trade caller. Both change when the account switcher fires. Async
    /// methods compare their captured copies with these fields after each await to notice a switch.
    /// </summary>
    private BrokerAccount? _account;
    private ITradeCaller? _caller;
    /// <summary>
    /// First contract bank returned for the account, or null when the lookup failed or returned
    /// nothing. Queries and transfers refuse to run without it.
    /// </summary>
    private ContractBank? _selectedBank;
    private TransferType _activeTransferType = TransferType.BankToFuture;
    /// <summary>
    /// Re-entry guard for OnAmountTextChanged. While it is set, the handler ignores the TextChanged
    /// event raised by its own revert.
    /// </summary>
    private bool _suppressAmountTextChange;
    /// <summary>
    /// Most recent amount text that passed IsValidTransferAmountEditingText; an invalid edit is
    /// rolled back to it.
    /// </summary>
    private string _lastValidAmountText = string.Empty;
    /// <summary>
    /// True while the history view is shown. Progress callbacks and history load continuations stop
    /// updating the view once it is false.
    /// </summary>
    private bool _isHistoryMode;
    /// <summary>
    /// Counters for the history load and for the transfer data load. An async method captures the
    /// value at its start and, after each await, drops its result if the counter has moved.
    /// CancelHistoryLoad, LoadHistoryAccountAsync, LoadInitialDataAsync and the Closed handler
    /// advance them with Interlocked.Increment.
    /// </summary>
    private int _historyLoadGeneration;
    private int _transferLoadGeneration;
    /// <summary>
    /// Menu opened by the serial grid's context request. It is closed before a new one opens and
    /// reset to null when it closes.
    /// </summary>
    private FxContextMenu? _contextMenu;
    /// <summary>
    /// Resolved once through ServiceLocator when the window is constructed. Every bank, balance,
    /// asset, serial and transfer request in this window goes through it.
    /// </summary>
    private readonly ITradeCallerService TradeCallerServiceRef =
        ServiceLocator.GetService<ITradeCallerService>();

    public BankTransferWindow(BrokerAccount account)
        : base(TransferWindowTitle, null, WindowDesignWidth, WindowDesignHeight, false, default, true, true, null)
    {
        // A null account is rejected here at once, although a later account switch may set
        // _account to null.
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _controlActionTracker = TradeControlActionTracker.Attach(this, TransferWindowTitle);
        // On close, advancing both generation counters makes every pending load see a mismatch and
        // return without touching controls. The running history sync is then cancelled and its
        // token source disposed, and the action tracker and account switcher are released.
        Closed += (_, _) =>
        {
            Interlocked.Increment(ref _historyLoadGeneration);
            Interlocked.Increment(ref _transferLoadGeneration);
            _historyLoadCancellation?.Cancel();
            _historyLoadCancellation?.Dispose();
            _historyLoadCancellation = null;
            _controlActionTracker.Dispose();
            _accountSwitcher?.Dispose();
        };
        // _caller must be resolved before the controls are built, because
        // CreateHistoryTransferButton reads it to set the history entry's first visibility.
        _trade = ServiceLocator.GetService<ITrade>();
        _caller = _trade?.TradeCallerManagerService?.Get(account);
        _accountAnalysisService = ServiceLocator.TryGetService<IAccountAnalysisService>();

        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinWidth = WindowDesignWidth;
        MinHeight = WindowDesignHeight;
        MaxWidth = WindowDesignWidth;
        MaxHeight = WindowDesignHeight;
        CanResize = false;
        CanResize = false;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        ShowCloseButton = true;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        SetWindowShadowMetrics(
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);

        // Creation order matters here. Tabs, boxes, texts and buttons must exist before
        // BuildContent places them. The loading text must exist before CreateHistoryHost adds it,
        // and the back button before CreateAccountHeader adds it.
        _bankToBrokerTab = CreateTabButton("银行转期货", TransferType.BankToFuture);
        _brokerToBankTab = CreateTabButton("期货转银行", TransferType.FutureToBank);
        _bankAccountBox = CreateInputBox(readOnly: true);
        _fundPasswordBox = CreateInputBox(password: true);
        _bankPasswordBox = CreateInputBox(password: true);
        _amountBox = CreateInputBox();
        _queryLabelText = new FxTextBlock
        {
            Foreground = SecondaryText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 8, 0)
        };
        _queryLabelText.SetFontSizeKey(FontKeys.Smallest);
        _queryResultText = new TextBlock { Foreground = PrimaryText, VerticalAlignment = VerticalAlignment.Center };
        _queryResultText.SetFontSizeKey(FontKeys.Smallest);
        _messageText = new TextBlock { Foreground = ErrorBorder, MinHeight = 0, TextWrapping = TextWrapping.Wrap };
        _messageText.SetFontSizeKey(FontKeys.Smaller);
        _queryButton = CreateBottomButton("查询余额", false);
        _transferButton = CreateBottomButton("转账", true);
        _serialGrid = CreateTransferGrid();
        _historyTransferButton = CreateHistoryTransferButton();
        _historyBackButton = CreateHistoryBackButton();
        _historyLoadingText = CreateHistoryLoadingText();
        _historyHost = CreateHistoryHost();
        _transferContent = CreateTransferContent();
        var historyPageSourceSnapshot = GalvaRiaWebPageSourceSettings.GetSnapshot("transfer-history");
        _historyPageSource = historyPageSourceSnapshot.ResolvedSource;
        _historyAutoOpenDevTools = historyPageSourceSnapshot.HasOverride && historyPageSourceSnapshot.AutoOpenDevTools;
        AttachTransferGridContextMenu();

        // Every change to either password or to the amount recomputes whether the transfer button
        // is enabled. OnAmountTextChanged is subscribed before the amount's refresh handler, so an
        // invalid edit is already rolled back when the outer refresh runs.
        _fundPasswordBox.TextChanged += (_, _) => RefreshTransferButtonState();
        _bankPasswordBox.TextChanged += (_, _) => RefreshTransferButtonState();
        _amountBox.TextChanged += OnAmountTextChanged;
        _amountBox.TextChanged += (_, _) => RefreshTransferButtonState();
        // Click handlers run through RunUiEventAsync, which logs any exception. The returned task
        // is discarded.
        _queryButton.Click += (_, _) => RunUiEventAsync(QueryBalanceAsync, nameof(QueryBalanceAsync));
        _transferButton.Click += (_, _) => RunUiEventAsync(TransferAsync, nameof(TransferAsync));
        _historyTransferButton.Click += (_, _) =>
            RunUiEventAsync(OpenHistoryTransferAsync, nameof(OpenHistoryTransferAsync));
        _historyBackButton.Click += (_, _) => ShowTransferMode();

        // Content is assigned only after every control above exists. SetActiveTab then styles the
        // tabs and fills the direction-specific labels. It does not clear the inputs, because the
        // field already holds BankToFuture.
        WindowContent = BuildContent();
        SetActiveTab(TransferType.BankToFuture);
        ApplyPasswordFieldMode();
        // The bank and serial requests start when the window has loaded, not while it is being
        // constructed.
        Loaded += (_, _) => RunUiEventAsync(LoadInitialDataAsync, nameof(LoadInitialDataAsync));
    }

    /// <summary>
    /// Corner radius comes from the theme's large radius metric, not from a fixed number.
    /// </summary>
    protected override CornerRadius GetWindowCornerRadius()
    {
        return new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusLg]);
    }

    protected override double GetTitleBarHeight()
    {
        return TitleBarHeight;
    }

    protected override string GetTitleBarHorizontalPaddingMetricKey()
    {
        return ComponentMetricKeys.PaddingSm;
    }

    /// <summary>
    /// Root layout: the account header in row 0, a 4-pixel gap, then a body where the transfer
    /// content and the history host share one cell. ShowHistoryMode and ShowTransferMode keep
    /// exactly one of them visible.
    /// </summary>
    private Control BuildContent()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,4,*"),
            Background = WindowBackground,
            Margin = new Thickness(OuterPadding, OuterPadding, OuterPadding, OuterPadding)
        };

        var accountHeader = CreateAccountHeader();
        Grid.SetRow(accountHeader, 0);
        root.Children.Add(accountHeader);

        var body = new FxGrid
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        body.Children.Add(_transferContent);
        body.Children.Add(_historyHost);
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        return root;
    }

    /// <summary>
    /// Two columns separated by a 4-pixel gap. The serial grid and history entry take the remaining
    /// width, and the form panel is fixed at 254 pixels.
    /// </summary>
    private Grid CreateTransferContent()
    {
        var content = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"*,4,{FormPanelWidth}"),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var gridHost = CreateTransferGridHost();
        Grid.SetColumn(gridHost, 0);
        content.Children.Add(gridHost);

        var formPanel = CreateTransferFormPanel();
        Grid.SetColumn(formPanel, 2);
        content.Children.Add(formPanel);

        return content;
    }

    /// <summary>
    /// Starts hidden. It holds only the loading text until EnsureHistoryBrowser inserts the browser
    /// view beneath it.
    /// </summary>
    private Grid CreateHistoryHost()
    {
        var host = new FxGrid
        {
            IsVisible = false,
            ClipToBounds = true
        };
        host.Children.Add(_historyLoadingText);
        return host;
    }

    private static FxTextBlock CreateHistoryLoadingText()
    {
        var text = new FxTextBlock
        {
            Text = "正在准备历史结算数据…",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetForegroundKey("Brush.TextSecondary");
        text.SetFontSizeKey(FontKeys.Normal);
        return text;
    }

    /// <summary>
    /// The serial grid fills the star row, and the history entry button takes the auto row under
    /// it. The border rounds and clips both.
    /// </summary>
    private Border CreateTransferGridHost()
    {
        var contentLayout = new FxGrid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        contentLayout.Children.Add(_serialGrid);
        Grid.SetRow(_historyTransferButton, 1);
        contentLayout.Children.Add(_historyTransferButton);

        var host = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            ClipToBounds = true,
            Child = contentLayout
        };
        host.BindBackgroundBrush("Brush.SurfaceQuinary");
        host.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        return host;
    }

    /// <summary>
    /// Panel rows from top to bottom: tabs 28, gap 8, input card 220, gap 12, transfer button 32,
    /// and the remainder.
    /// </summary>
    private Control CreateTransferFormPanel()
    {
        var panel = new Grid
        {
            Width = FormPanelWidth,
            Background = Brushes.Transparent,
            RowDefinitions = new RowDefinitions($"{FormTabsHeight},8,{FormInputCardHeight},12,{TransferButtonHeight},*"),
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var tabsHost = CreateTitleTabs();
        Grid.SetRow(tabsHost, 0);
        panel.Children.Add(tabsHost);

        var formStack = new StackPanel
        {
            Width = FormCardWidth,
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };

        // Field order inside the card is bank account, amount, bank password, fund password, then
        // the query row. Only the amount row uses the emphasized layout.
        formStack.Children.Add(CreateInputRow("银行账号", _bankAccountBox, null, isBankField: true, height: FieldHeight));
        formStack.Children.Add(CreateInputRow("转账金额 (CNY)", _amountBox, null, height: AmountFieldHeight, emphasizeInput: true));
        formStack.Children.Add(CreateInputRow("银行密码", _bankPasswordBox, null, height: FieldHeight));
        formStack.Children.Add(CreateInputRow("资金密码", _fundPasswordBox, null, height: FieldHeight));
        formStack.Children.Add(CreateQueryRow());

        var inputCard = new Border
        {
            Width = FormCardWidth,
            Height = FormInputCardHeight,
            Background = TableBackground,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = formStack
        };
        Grid.SetRow(inputCard, 2);
        panel.Children.Add(inputCard);

        // The transfer button takes the card's width so that it lines up with the input card above
        // it.
        _transferButton.Width = FormCardWidth;
        _transferButton.Height = TransferButtonHeight;
        _transferButton.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetRow(_transferButton, 4);
        panel.Children.Add(_transferButton);

        return new Border
        {
            Width = FormPanelWidth,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = panel
        };
    }

    /// <summary>
    /// The two direction tabs split the 246-pixel strip into equal halves.
    /// </summary>
    private Control CreateTitleTabs()
    {
        var tabHost = new Grid
        {
            Width = FormCardWidth,
            Height = FormTabsHeight,
            ColumnDefinitions = new ColumnDefinitions("*,*"),
        };
        tabHost.SetBackgroundKey("Brush.SurfaceQuinary");
        tabHost.Children.Add(_bankToBrokerTab);
        Grid.SetColumn(_brokerToBankTab, 1);
        tabHost.Children.Add(_brokerToBankTab);

        var tabs = new Border
        {
            Width = FormCardWidth,
            Height = FormTabsHeight,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = tabHost
        };
        tabs.SetBackgroundKey("Brush.SurfaceQuinary");

        return tabs;
    }

    /// <summary>
    /// Header with the back button in an auto column and the account switcher after it. The back
    /// button shows only in history mode.
    /// </summary>
    private Control CreateAccountHeader()
    {
        var header = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            MinHeight = AccountHeaderHeight
        };
        header.Children.Add(_historyBackButton);
        // The switcher starts on the window's own account. Its AccountSwitched event drives
        // OnAccountSwitched, which reloads everything for the new account.
        _accountSwitcher = new CompositeControl.TradeLogin.TradeAccountSwitcherControl
        {
            IsStandaloneMode = true,
            HeaderBorderThickness = new Thickness(0),
            Height = AccountHeaderHeight,
            Margin = new Thickness(4, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            CurrentAccount = _account
        };
        _accountSwitcher.AccountSwitched += OnAccountSwitched;
        Grid.SetColumn(_accountSwitcher, 1);
        header.Children.Add(_accountSwitcher);
        return header;
    }

    private FxButton CreateHistoryBackButton()
    {
        var button = new FxButton
        {
            Content = "‹ 返回银期转账",
            Variant = UiButtonVariant.Ghost,
            Size = UiControlSize.Small,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        button.BindFontSize(FontKeys.Smallest);
        button.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm);
        // Radius and brushes are assigned inside the callback given to BindThemeTokens, not once
        // at creation.
        button.BindThemeTokens(() =>
        {
            button.CornerRadius = new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusSm]);
            button.NormalBackground = Themes.Brushes["Brush.SurfaceQuaternary"];
            button.HoverBackground = Themes.Brushes["Brush.SurfaceHover"];
            button.PressedBackground = Themes.Brushes["Brush.SurfaceActive"];
            button.NormalForeground = Themes.Brushes["Brush.TextSecondary"];
            button.HoverForeground = Themes.Brushes["Brush.TextPrimary"];
        });
        AutomationProperties.SetName(button, "返回银期转账");
        return button;
    }

    /// <summary>
    /// Replaces the account and caller and drops the cached history context, so the history page
    /// must load again. It then restarts the transfer data load and makes the history entry's
    /// visibility follow the new caller. Outside history mode nothing more happens. In history
    /// mode, an unsupported caller falls back to transfer mode; otherwise SwitchHistoryAccountAsync
    /// checks support and the agreement again for the new caller.
    /// </summary>
    private void OnAccountSwitched(BrokerAccount? account)
    {
        _account = account;
        var caller = _trade?.TradeCallerManagerService?.Get(account);
        _caller = caller;
        _historyWebContext = null;
        RunUiEventAsync(LoadInitialDataAsync, nameof(LoadInitialDataAsync));

        var supportHistoryTransfer = ShouldShowHistoryTransferEntry(caller);
        _historyTransferButton.IsVisible = supportHistoryTransfer;
        if (!_isHistoryMode)
        {
            return;
        }

        if (!supportHistoryTransfer)
        {
            ShowTransferMode();
            return;
        }

        RunUiEventAsync(
            () => SwitchHistoryAccountAsync(caller),
            nameof(SwitchHistoryAccountAsync));
    }

    /// <summary>
    /// Content of the history entry: clock icon tile, title and subtitle, then a "view" hint with
    /// an arrow, in Auto, star and Auto columns.
    /// </summary>
    private FxButton CreateHistoryTransferButton()
    {
        var content = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            IsHitTestVisible = false
        };
        content.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);

        var iconTile = new FxBorder
        {
            Width = HistoryIconTileSize,
            Height = HistoryIconTileSize,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new GalvaRiaIcon(FigmaIconKeys.CommonClock16)
            {
                Width = HistoryIconSize,
                Height = HistoryIconSize,
                FillColorKey = "Brush.BrandPrimary",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        iconTile.BindBackgroundBrush("Brush.SurfaceButtonBrand10");
        iconTile.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        content.Children.Add(iconTile);

        var textStack = new FxStackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        textStack.SetSpacingMetric(ComponentMetricKeys.PaddingXs);
        var title = new FxTextBlock { Text = "查询历史转账" };
        title.BindFontSize(FontKeys.Smaller);
        title.BindForegroundBrush("Brush.TextPrimary");
        var subtitle = new FxTextBlock { Text = "查看过往转账记录与区间资金统计" };
        subtitle.BindFontSize(FontKeys.Smallest);
        subtitle.BindForegroundBrush("Brush.TextTertiary");
        textStack.Children.Add(title);
        textStack.Children.Add(subtitle);
        Grid.SetColumn(textStack, 1);
        content.Children.Add(textStack);

        var viewHint = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        viewHint.SetSpacingMetric(ComponentMetricKeys.PaddingXs);
        var viewText = new FxTextBlock
        {
            Text = "查看",
            VerticalAlignment = VerticalAlignment.Center
        };
        viewText.BindFontSize(FontKeys.Smallest);
        viewText.BindForegroundBrush("Brush.TextBrand");
        viewHint.Children.Add(viewText);
        viewHint.Children.Add(new GalvaRiaIcon(FigmaIconKeys.CommonArrowRight24)
        {
            SizePattern = IconSizePattern.DialogPrompt,
            FillColorKey = "Brush.BrandPrimary",
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(viewHint, 2);
        content.Children.Add(viewHint);

        var button = new FxButton
        {
            Content = content,
            Variant = UiButtonVariant.Ghost,
            MinHeight = HistoryEntryHeight,
            CornerRadius = new CornerRadius(0),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = ShouldShowHistoryTransferEntry(_caller)
        };
        button.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
        button.BindThemeTokens(() =>
        {
            button.NormalBackground = Themes.Brushes["Brush.SurfaceQuaternary"];
            button.HoverBackground = Themes.Brushes["Brush.SurfaceHover"];
            button.PressedBackground = Themes.Brushes["Brush.SurfaceActive"];
        });
        // Once the template is applied, a StackPanel named PART_ContentHost is switched to
        // vertical and stretched, so the three-column content spans the full button width. If the
        // template has no such panel, nothing changes.
        button.TemplateApplied += (_, args) =>
        {
            if (args.NameScope.Find<StackPanel>("PART_ContentHost") is { } contentHost)
            {
                contentHost.Orientation = Orientation.Vertical;
                contentHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        };
        AutomationProperties.SetName(button, "查询历史转账");
        return button;
    }

    /// <summary>
    /// Opens the history view after three gates: the service must exist, it must report support for
    /// the caller, and the agreement must be signed or accepted. The caller is captured first and
    /// compared with _caller after each await, so a switch made while waiting ends this attempt
    /// quietly.
    /// </summary>
    private async Task OpenHistoryTransferAsync()
    {
        var caller = _caller;
        if (!ShouldShowHistoryTransferEntry(caller))
        {
            return;
        }

        // The entry is disabled while the checks run and re-enabled in the finally block,
        // including on every early return.
        _historyTransferButton.IsEnabled = false;
        try
        {
            TradeCbas.ReportAction(TransferWindowTitle, "查询历史转账");
            if (_accountAnalysisService is null)
            {
                await ShowTransferFeedbackDialogAsync("历史转账查询服务暂不可用，请稍后重试", GalvaRiaOverlayTone.Error);
                return;
            }

            // The null-forgiving use of caller holds because ShouldShowHistoryTransferEntry
            // returned true above, which requires a caller with an account.
            var isSupported = await _accountAnalysisService.IsSupportedAsync(caller!);
            if (caller != _caller)
            {
                return;
            }

            if (!isSupported)
            {
                await ShowTransferFeedbackDialogAsync("当前账户或期商暂未开放历史转账查询", GalvaRiaOverlayTone.Error);
                return;
            }

            var hasAgreement = await EnsureHistoryAgreementAsync(caller!);
            if (!hasAgreement || caller != _caller)
            {
                return;
            }

            // The view is switched first, and loading starts only when no context is cached.
            // Returning to history for the same account reuses the page already loaded;
            // OnAccountSwitched clears the cache, which forces a new load.
            ShowHistoryMode();
            if (_historyWebContext is null)
            {
                StartLoadHistoryAccount(caller!);
            }
        }
        finally
        {
            _historyTransferButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns false when there is no caller or account, for a Simulation counter, for accounts
    /// that CompanyCollection.IsMoNi accepts, and for CompanyID "SNqh" compared without case, so
    /// "snqh" is hidden too. Every other account shows the entry.
    /// </summary>
    internal static bool ShouldShowHistoryTransferEntry(ITradeCaller? caller)
    {
        var account = caller?.BrokerAccount;
        if (account is null ||
            caller!.CounterType == CounterType.Simulation ||
            CompanyCollection.IsMoNi(account))
        {
            return false;
        }

        return !string.Equals(account.CompanyID, "SNqh", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs when the account changes while the history view is open. It cancels the previous load
    /// and captures the advanced counter, then hides the browser behind the loading text and
    /// repeats the support and agreement checks for the new caller.
    /// </summary>
    private async Task SwitchHistoryAccountAsync(ITradeCaller caller)
    {
        CancelHistoryLoad();
        var generation = _historyLoadGeneration;
        EnsureHistoryBrowser();
        _historyBrowserView!.IsVisible = false;
        _historyLoadingText.IsVisible = true;
        _historyLoadingText.Text = "正在检查历史转账查询服务…";

        // With no analysis service the caller counts as unsupported, and no request is made.
        var isSupported = _accountAnalysisService is not null &&
                          await _accountAnalysisService.IsSupportedAsync(caller);
        // After the await, the work stops if another load started, the account changed again, or
        // the user left history mode.
        if (generation != _historyLoadGeneration || caller != _caller || !_isHistoryMode)
        {
            return;
        }

        if (!isSupported)
        {
            // Transfer mode is restored before the dialog opens, so the error appears over the
            // transfer view.
            ShowTransferMode();
            await ShowTransferFeedbackDialogAsync("当前账户或期商暂未开放历史转账查询", GalvaRiaOverlayTone.Error);
            return;
        }

        _historyLoadingText.Text = "正在检查账户分析服务协议…";
        var hasAgreement = await EnsureHistoryAgreementAsync(caller);
        if (generation != _historyLoadGeneration || caller != _caller || !_isHistoryMode)
        {
            return;
        }

        if (!hasAgreement)
        {
            ShowTransferMode();
            return;
        }

        // LoadHistoryAccountAsync advances the counter once more when it starts, which makes the
        // value captured above obsolete from here on.
        StartLoadHistoryAccount(caller);
    }

    /// <summary>
    /// Returns true at once when the service reports the agreement as signed. Otherwise it shows
    /// the agreement window modally: declining returns false, and accepting asks the service to
    /// sign, returning true on success.
    /// </summary>
    private async Task<bool> EnsureHistoryAgreementAsync(ITradeCaller caller)
    {
        if (_accountAnalysisService is null)
        {
            return false;
        }

        if (await _accountAnalysisService.IsAgreementSignedAsync(caller))
        {
            return true;
        }

        var agreementWindow = new AccountAnalysisAgreementWindow();
        await agreementWindow.ShowModalDialogAsync(this);
        if (!agreementWindow.Accepted)
        {
            return false;
        }

        var signResult = await _accountAnalysisService.SignAgreementAsync(caller);
        if (signResult.IsSuccess)
        {
            return true;
        }

        // A failed signing stores its message in _messageText and returns false. Callers then
        // stop, and SwitchHistoryAccountAsync also returns to transfer mode.
        _messageText.Text = signResult.Message;
        return false;
    }

    /// <summary>
    /// Sets the mode flag before making the browser exist, so progress callbacks and load
    /// continuations that check _isHistoryMode will accept updates.
    /// </summary>
    private void ShowHistoryMode()
    {
        _isHistoryMode = true;
        Title = HistoryWindowTitle;
        _historyBackButton.IsVisible = true;
        _transferContent.IsVisible = false;
        _historyHost.IsVisible = true;
        EnsureHistoryBrowser();
    }

    /// <summary>
    /// Cancels the history load first, so its continuations and progress reports stop updating the
    /// now-hidden view. The browser view and any page it holds are kept.
    /// </summary>
    private void ShowTransferMode()
    {
        CancelHistoryLoad();
        _isHistoryMode = false;
        Title = TransferWindowTitle;
        _historyBackButton.IsVisible = false;
        _historyHost.IsVisible = false;
        _transferContent.IsVisible = true;
    }

    /// <summary>
    /// 使旧期商、旧账号、旧账户侧分析上下文产生的异步结果失效，避免晚到的响应在快速切换后被展示。
    /// </summary>
    private void CancelHistoryLoad()
    {
        Interlocked.Increment(ref _historyLoadGeneration);
        _historyLoadCancellation?.Cancel();
        _historyLoadCancellation?.Dispose();
        _historyLoadCancellation = null;
    }

    /// <summary>
    /// Creates the browser view once, empty and with a bridge query handler, and reuses it on every
    /// later call.
    /// </summary>
    private void EnsureHistoryBrowser()
    {
        if (_historyBrowserView is not null)
        {
            return;
        }

        _historyBrowserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            Url: AboutBlankUrl,
            Title: HistoryWindowTitle,
            Source: nameof(BankTransferWindow),
            Scenario: "TransferHistory",
            WindowWidth: 0,
            WindowHeight: 0,
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Default,
            DiscoverySkinMode: GalvaRiaDiscoverySkinMode.FollowClientTheme,
            BridgeMode: GalvaRiaWebBridgeMode.Discovery,
            BridgeCallbacks: new GalvaRiaBrowserBridgeCallbacks(
                QueryHandler: OnHistoryBridgeQuery),
            AutoOpenDevTools: _historyAutoOpenDevTools));
        // Inserted at index 0 so the loading text, which was added earlier, ends up after it among
        // the children and draws on top of it.
        _historyHost.Children.Insert(0, _historyBrowserView);
    }

    /// <summary>
    /// Cancels and disposes any previous token source before creating the new one. The token is
    /// captured by value, so a later replacement of the field does not affect the token this run
    /// was given.
    /// </summary>
    private void StartLoadHistoryAccount(ITradeCaller caller)
    {
        _historyLoadCancellation?.Cancel();
        _historyLoadCancellation?.Dispose();
        _historyLoadCancellation = new CancellationTokenSource();
        var cancellationToken = _historyLoadCancellation.Token;
        RunUiEventAsync(
            () => LoadHistoryAccountAsync(caller, cancellationToken),
            nameof(LoadHistoryAccountAsync));
    }

    private async Task LoadHistoryAccountAsync(ITradeCaller caller, CancellationToken cancellationToken)
    {
        if (_accountAnalysisService is null)
        {
            return;
        }

        // Advancing the counter here makes any earlier load stale, including the one whose value
        // SwitchHistoryAccountAsync captured.
        var generation = Interlocked.Increment(ref _historyLoadGeneration);
        // Progress<T> posts each report to the context it captured when it was created, so a
        // report queued before SynchronizeAsync completes can run after it. Clearing this flag
        // after the await and in finally turns such late reports into no-ops.
        var acceptingSyncProgress = true;
        try
        {
            EnsureHistoryBrowser();
            // Clearing the context first makes the bridge query return null while the new
            // account's data is being prepared.
            _historyWebContext = null;
            _historyBrowserView!.IsVisible = false;
            _historyLoadingText.IsVisible = true;
            _historyLoadingText.Text = "正在同步历史结算数据…";
            var progress = new Progress<AccountAnalysisSyncProgress>(value =>
            {
                if (!acceptingSyncProgress || generation != _historyLoadGeneration || !_isHistoryMode)
                {
                    return;
                }

                // With a known total the count is appended: Message "syncing", CompletedDays 12
                // and TotalDays 30 give "syncing（12/30）". A total of 0 shows the message alone.
                _historyLoadingText.Text = value.TotalDays > 0
                    ? $"{value.Message}（{value.CompletedDays}/{value.TotalDays}）"
                    : value.Message;
            });
            var syncResult = await _accountAnalysisService.SynchronizeAsync(caller, progress, cancellationToken);
            acceptingSyncProgress = false;
            if (generation != _historyLoadGeneration || !_isHistoryMode)
            {
                return;
            }

            if (!syncResult.IsSuccess)
            {
                // A failed sync leaves its message in the loading text, and the browser stays
                // hidden.
                _historyLoadingText.Text = syncResult.Message;
                return;
            }

            _historyLoadingText.Text = "正在准备历史流水页面…";
            var webContext = await _accountAnalysisService.CreateWebContextAsync(caller);
            if (generation != _historyLoadGeneration || !_isHistoryMode)
            {
                return;
            }

            _historyWebContext = webContext;
            // The context is assigned after the generation check, so a stale load cannot store
            // its context. The bridge query reads whatever context is current.
            if (_historyWebContext is null)
            {
                _historyLoadingText.Text = "当前账户信息不可用";
                return;
            }

            if (string.IsNullOrWhiteSpace(_historyPageSource))
            {
                _historyLoadingText.Text = "历史转账页面地址未配置";
                return;
            }

            // The loading text is hidden and the browser shown only after every check passes; only
            // then does it navigate to the configured page.
            _historyLoadingText.IsVisible = false;
            _historyBrowserView!.IsVisible = true;
            _historyBrowserView.Navigate(_historyPageSource);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // 账户切换或窗口关闭会主动取消上一轮同步，不能把它记录为页面加载失败。
        }
        catch (Exception ex)
        {
            // Any other exception is logged. It is reported in the view only if this load is still
            // current and the history view is still open.
            LogHelper.Trade.LogError($"[BankTransferWindow] LoadHistoryAccount failed: {ex}");
            if (generation == _historyLoadGeneration && _isHistoryMode)
            {
                _historyLoadingText.IsVisible = true;
                _historyLoadingText.Text = "历史转账页面加载失败，请稍后重试";
            }
        }
        finally
        {
            acceptingSyncProgress = false;
        }
    }

    /// <summary>
    /// Answers only the "TransferHistory.ContextRequested" event, and only once a context is
    /// cached; otherwise it returns null. Values are read from whichever context is current when
    /// the page asks. The account field of the payload and the four other account fields all carry
    /// the same EncryptedAccount.
    /// </summary>
    private object? OnHistoryBridgeQuery(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        if (bridgeEvent.EventName != "TransferHistory.ContextRequested" || _historyWebContext is null)
        {
            return null;
        }

        return new
        {
            Scode = 1,
            Scode_info = "real",
            FlaAgreement = true,
            Data = new
            {
                StrCashAccount = _historyWebContext.EncryptedAccount,
                StrClientId = _historyWebContext.EncryptedUserId,
                StrAccount = _historyWebContext.EncryptedAccount,
                StrFutureCompanyAccount = _historyWebContext.EncryptedAccount,
                StrBankAccount = _historyWebContext.EncryptedAccount,
                StrQsid = _historyWebContext.Qsid,
                StrWtid = _historyWebContext.Wtid,
                StrFincInfo = _historyWebContext.FundKey
            },
            StrUploadDate = _historyWebContext.FirstUploadDate,
            StrEndDate = _historyWebContext.EndDate,
            StrVersion = _historyWebContext.Version,
            StrTerminal = _historyWebContext.Terminal,
            StrBrokerId = "galvaria"
        };
    }

    /// <summary>
    /// Awaits the action and logs any exception under the operation name. Because callers discard
    /// the returned task, this is where failures of fire-and-forget UI work are recorded.
    /// </summary>
    private static async Task RunUiEventAsync(Func<Task> action, string operationName)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] {operationName} event failed: {ex}");
        }
    }

    /// <summary>
    /// Tab button for one direction. A click reports the chosen direction and calls SetActiveTab
    /// with it.
    /// </summary>
    private Button CreateTabButton(string text, TransferType type)
    {
        var button = new FxButton
        {
            Content = text,
            Height = FormTabsHeight,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(3),
            FontWeight = FontWeight.Normal,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.SetFontSizeKey(FontKeys.Smallest);

        button.Click += (_, _) =>
        {
            TradeCbas.ReportStatus(TransferWindowTitle, "转账方向", GetTransferTypeLabel(type));
            SetActiveTab(type);
        };
        return button;
    }

    /// <summary>
    /// Inputs are cleared only when the direction actually changes. Labels, the query button's text
    /// and width (56 for balance, 36 for transferable funds), and the cleared results are applied
    /// every time. ApplyPasswordFieldMode runs again because the reset also emptied the simulated
    /// placeholder from the password boxes.
    /// </summary>
    private void SetActiveTab(TransferType type)
    {
        var isDirectionChanged = _activeTransferType != type;
        _activeTransferType = type;
        if (isDirectionChanged)
        {
            ResetTransferInputs();
        }
        UpdateTabButton(_bankToBrokerTab, type == TransferType.BankToFuture);
        UpdateTabButton(_brokerToBankTab, type == TransferType.FutureToBank);

        var isBankToFutures = type == TransferType.BankToFuture;
        _queryLabelText.Text = isBankToFutures ? "余额" : "可转资金";
        _queryButton.Content = isBankToFutures ? "查询余额" : "查询";
        _queryButton.Width = isBankToFutures ? 56 : 36;
        _queryButton.MinWidth = isBankToFutures ? 56 : 36;
        _queryButton.Height = 24;
        _messageText.Foreground = ErrorBorder;
        _queryResultText.Text = string.Empty;
        _messageText.Text = string.Empty;
        ApplyPasswordFieldMode();
        RefreshTransferButtonState();
    }

    /// <summary>
    /// The active tab gets the tertiary surface, primary text and medium weight; the inactive tab
    /// blends into the strip with tertiary text.
    /// </summary>
    private static void UpdateTabButton(Button button, bool active)
    {
        button.SetBackgroundKey(active ? "Brush.SurfaceTertiary2" : "Brush.SurfaceQuinary");
        button.SetForegroundKey(active ? "Brush.TextPrimary" : "Brush.TextTertiary");
        button.FontWeight = active ? FontWeight.Medium : FontWeight.Normal;
    }

    /// <summary>
    /// Read-only boxes can be neither focused nor hit, and have no placeholder. Password boxes
    /// start masked. Read-only and password boxes align right; all other boxes align left.
    /// </summary>
    private TextBox CreateInputBox(bool password = false, bool readOnly = false)
    {
        var box = new FxTextBox
        {
            Background = Brushes.Transparent,
            Foreground = PrimaryText,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(0),
            PasswordChar = password ? CenteredPasswordMaskChar : '\0',
            IsReadOnly = readOnly,
            Focusable = !readOnly,
            IsHitTestVisible = !readOnly,
            PlaceholderText = readOnly ? string.Empty : "未输入",
            TextAlignment = readOnly || password ? TextAlignment.Right : TextAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        box.SetFontSizeKey(FontKeys.Smaller);
        SuppressTextBoxBorderChrome(box);
        // The focused look is applied before the box leaves the error set. A flagged box therefore
        // keeps its error border while focused and shows its normal look from the next blur.
        box.GotFocus += (_, _) =>
        {
            SuppressTextBoxVisualBorder(box);
            if (_fieldBorders.TryGetValue(box, out var border))
            {
                ApplyFieldVisualState(box, border, isFocused: true);
            }

            _invalidFields.Remove(box);
        };
        box.LostFocus += (_, _) =>
        {
            SuppressTextBoxVisualBorder(box);
            if (_fieldBorders.TryGetValue(box, out var border))
            {
                ApplyFieldVisualState(box, border, isFocused: false);
            }
        };

        return box;
    }

    /// <summary>
    /// Combines kind, focus and error state. For example, a focused Password box gets the hover
    /// background, a 1-pixel active border and a radius of 4; a BankAccount box keeps the bank
    /// background with no border. A box in the error set shows the error brush whatever its kind.
    /// </summary>
    private void ApplyFieldVisualState(TextBox box, Border border, bool isFocused)
    {
        var kind = ResolveFieldVisualKind(box);
        border.Background = ResolveFieldBackground(kind, isFocused);
        border.BorderThickness = ResolveFieldBorderThickness(kind, isFocused);
        border.CornerRadius = IsFocusedBorderKind(kind)
            ? new CornerRadius(4)
            : new CornerRadius(0);
        border.BorderBrush = _invalidFields.Contains(box)
            ? Themes.Brushes["Brush.Interactive.ErrorBorder"]
            : ResolveFieldBorderBrush(kind, isFocused);
    }

    private FieldVisualKind ResolveFieldVisualKind(TextBox box)
    {
        return _fieldVisualKinds.TryGetValue(box, out var kind)
            ? kind
            : FieldVisualKind.Normal;
    }

    /// <summary>
    /// The bank account field keeps its own background whatever its focus. A password field
    /// brightens while focused, and the other kinds use the table background.
    /// </summary>
    private static IBrush ResolveFieldBackground(FieldVisualKind kind, bool isFocused)
    {
        if (kind == FieldVisualKind.BankAccount)
        {
            return BankFieldBackground;
        }

        return kind == FieldVisualKind.Password && isFocused
            ? PasswordActiveBackground
            : FieldBackground;
    }

    private static IBrush ResolveFieldBorderBrush(FieldVisualKind kind, bool isFocused)
    {
        return IsFocusedBorderKind(kind) && isFocused
            ? FieldActiveBorder
            : Brushes.Transparent;
    }

    private static Thickness ResolveFieldBorderThickness(FieldVisualKind kind, bool isFocused)
    {
        return IsFocusedBorderKind(kind) && isFocused
            ? new Thickness(1)
            : new Thickness(0);
    }

    /// <summary>
    /// Only the amount and password kinds get a focus border and rounded corners.
    /// </summary>
    private static bool IsFocusedBorderKind(FieldVisualKind kind)
    {
        return kind is FieldVisualKind.Amount or FieldVisualKind.Password;
    }

    /// <summary>
    /// The emphasized variant goes straight to the amount layout. Other rows put the label in
    /// column 0, the box in column 1, and a suffix or eye toggle in column 2. Each row registers
    /// its border and kind so that focus handling and MarkError can find them.
    /// </summary>
    private Control CreateInputRow(
        string label,
        TextBox input,
        string? suffix,
        bool isBankField = false,
        double height = FieldHeight,
        bool emphasizeInput = false)
    {
        if (emphasizeInput)
        {
            return CreateAmountInputRow(label, input, height);
        }

        // A password row is detected from the mask CreateInputBox set, so this must run before
        // anything clears PasswordChar.
        var hasPasswordIcon = input.PasswordChar != '\0';
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("*"),
            ColumnDefinitions = hasPasswordIcon ? new ColumnDefinitions("Auto,*,Auto") : new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (isBankField)
        {
            labelPanel.Children.Add(new GalvaRiaIcon
            {
                IconKey = FigmaIconKeys.CommonBankCard24,
                SizePattern = IconSizePattern.Large,
                FillColorKey = "Brush.IconSecondary",
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        var labelText = new FxTextBlock
        {
            Text = label,
            Foreground = isBankField || hasPasswordIcon ? SecondaryText : PrimaryText,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelText.SetFontSizeKey(FontKeys.Smallest);
        labelPanel.Children.Add(labelText);
        grid.Children.Add(labelPanel);

        Grid.SetColumn(input, 1);
        grid.Children.Add(input);

        if (!string.IsNullOrWhiteSpace(suffix))
        {
            var suffixText = new FxTextBlock
            {
                Text = suffix,
                Foreground = PrimaryText,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            suffixText.SetFontSizeKey(FontKeys.Smaller);
            Grid.SetColumn(suffixText, 2);
            grid.Children.Add(suffixText);
        }

        if (hasPasswordIcon)
        {
            var eyeButton = CreatePasswordToggleIcon(input);
            Grid.SetColumn(eyeButton, 2);
            grid.Children.Add(eyeButton);
        }

        // The bank flag wins over the password check; anything else is Normal.
        var kind = isBankField
            ? FieldVisualKind.BankAccount
            : hasPasswordIcon
                ? FieldVisualKind.Password
                : FieldVisualKind.Normal;
        var wrap = new Border
        {
            Width = FormCardWidth,
            Height = height,
            Background = ResolveFieldBackground(kind, false),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = IsFocusedBorderKind(kind)
                ? new CornerRadius(4)
                : new CornerRadius(0),
            Padding = new Thickness(10, 0),
            Child = grid
        };
        // Without these entries the focus handlers, ClearFieldErrors and MarkError would skip this
        // box's border.
        _fieldVisualKinds[input] = kind;
        _fieldBorders[input] = wrap;
        return wrap;
    }

    /// <summary>
    /// Small eye button for a password box. It is registered so that ApplyPasswordFieldMode can
    /// hide it for simulated accounts.
    /// </summary>
    private FxButton CreatePasswordToggleIcon(TextBox input)
    {
        var eyeButton = new FxButton
        {
            Variant = UiButtonVariant.Icon,
            IconKey = FigmaIconKeys.CommonVisibilityOff24,
            IconSize = 12,
            Width = 12,
            Height = 12,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        eyeButton.SetForegroundKey("Brush.IconSecondary");

        eyeButton.Click += (_, _) =>
        {
            // If the text is currently shown in clear (PasswordChar '\0'), it is masked again and
            // the icon shows "visibility off"; otherwise the mask is removed and the icon shows
            // "visibility on".
            var show = input.PasswordChar == '\0';
            input.PasswordChar = show ? CenteredPasswordMaskChar : '\0';
            eyeButton.IconKey = show ? FigmaIconKeys.CommonVisibilityOff24 : FigmaIconKeys.CommonVisibilityOn24;
        };

        _passwordToggleButtons[input] = eyeButton;
        return eyeButton;
    }

    /// <summary>
    /// Amount layout: the label in a 24-pixel row and a large input below it, with a 1-pixel
    /// divider along the bottom. The row is registered with the Amount kind, so focus adds the
    /// rounded active border.
    /// </summary>
    private Control CreateAmountInputRow(string label, TextBox input, double height)
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("24,*"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var labelText = new FxTextBlock
        {
            Text = label,
            Foreground = SecondaryText,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelText.SetFontSizeKey(FontKeys.Smallest);
        grid.Children.Add(labelText);

        input.TextAlignment = TextAlignment.Left;
        input.SetFontSizeKey(FontKeys.Big);
        Grid.SetRow(input, 1);
        grid.Children.Add(input);

        var wrapGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("*,1")
        };
        wrapGrid.Children.Add(grid);

        var divider = new Border
        {
            Height = 1,
            Background = FieldDivider,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetRow(divider, 1);
        wrapGrid.Children.Add(divider);

        var wrap = new Border
        {
            Width = FormCardWidth,
            Height = height,
            Background = BankFieldBackground,
            BorderBrush = Themes.Brushes["Brush.BorderActive"],
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 6),
            Child = wrapGrid
        };
        _fieldVisualKinds[input] = FieldVisualKind.Amount;
        _fieldBorders[input] = wrap;
        return wrap;
    }

    /// <summary>
    /// Query row: the label in an auto column, the result right-aligned in the star column, and the
    /// query button in the last column.
    /// </summary>
    private Control CreateQueryRow()
    {
        var row = new Grid
        {
            Width = FormCardWidth,
            Height = QueryRowHeight,
            Background = FieldBackground,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        row.Children.Add(_queryLabelText);

        _queryResultText.Margin = new Thickness(0, 0, 8, 0);
        _queryResultText.HorizontalAlignment = HorizontalAlignment.Right;
        _queryResultText.Foreground = SecondaryText;
        Grid.SetColumn(_queryResultText, 1);
        row.Children.Add(_queryResultText);

        Grid.SetColumn(_queryButton, 2);
        row.Children.Add(_queryButton);
        return row;
    }

    /// <summary>
    /// Primary buttons are 246 by 32, medium size and brand-colored; secondary buttons are 76 wide
    /// and small. SetActiveTab later overrides the query button's width and height.
    /// </summary>
    private Button CreateBottomButton(string text, bool isPrimary)
    {
        var button = new FxButton
        {
            Content = text,
            Height = isPrimary ? TransferButtonHeight : double.NaN,
            MinWidth = isPrimary ? FormCardWidth : 76,
            Width = isPrimary ? FormCardWidth : 76,
            HorizontalAlignment = isPrimary ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            Padding = isPrimary ? new Thickness(0) : new Thickness(0),
            FontWeight = FontWeight.SemiBold,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Size = isPrimary ? UiControlSize.Medium : UiControlSize.Small,
            Margin = isPrimary ? new Thickness(0) : new Thickness(0, 0, 8, 0)
        };
        if (isPrimary)
        {
            button.SetFontSizeKey(FontKeys.Normal);
        }
        else
        {
            button.SetFontSizeKey(FontKeys.Smallest);
        }

        if (isPrimary)
        {
            button.SetBackgroundKey("Brush.SurfaceButtonBrand");
            button.SetForegroundKey("Brush.TextOnColor");
            button.CornerRadius = new CornerRadius(4);
            button.BorderThickness = new Thickness(0);
        }
        else
        {
            button.SetBackgroundKey("Brush.SurfaceButtonBase");
            button.SetForegroundKey("Brush.TextPrimary");
            button.BorderThickness = new Thickness(0);
            button.SetBorderBrushKey("Brush.Transparent");
        }

        return button;
    }

    /// <summary>
    /// Read-only grid with sorting, resizing, reordering and horizontal scrolling turned off. Its
    /// six fixed column widths add up to 76 + 84 + 86 + 82 + 72 + 116 = 516 pixels.
    /// </summary>
    private FxDataGrid CreateTransferGrid()
    {
        var grid = new FxDataGrid
        {
            ItemsSource = _transferRows,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = false,
            CanUserReorderColumns = false,
            CanUserSortColumns = false,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Margin = new Thickness(0),
            AreRowDetailsFrozen = true,
            AreRowGroupHeadersFrozen = true
        };

        ApplyTransferGridStyles(grid);
        grid.Columns.Add(TextCol("流水号", row => row.SerialId, 76, 64));
        grid.Columns.Add(TextCol("操作时间", row => row.Time, 84, 72));
        grid.Columns.Add(TextCol("操作类别", row => row.Type, 86, 76));
        grid.Columns.Add(TextCol("金额", row => row.Amount, 82, 70));
        grid.Columns.Add(StatusCol());
        grid.Columns.Add(ResultCol());
        return grid;
    }

    /// <summary>
    /// The default context menu is removed. Right-clicks are served by
    /// OnTransferGridContextRequested instead.
    /// </summary>
    private void AttachTransferGridContextMenu()
    {
        _serialGrid.ContextMenu = null;
        _serialGrid.ContextRequested += OnTransferGridContextRequested;
    }

    /// <summary>
    /// Marks the request handled and closes any menu already open, then opens a menu with a single
    /// refresh item that reloads the serials. The field is cleared when the menu closes, so the
    /// next request starts afresh.
    /// </summary>
    private void OnTransferGridContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        e.Handled = true;
        _contextMenu?.Close();

        var menu = new FxContextMenu
        {
            Variant = FxContextMenuVariant.Transparent
        };
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
            "刷新",
            async () =>
            {
                TradeCbas.ReportAction(TransferWindowTitle, "流水操作", "刷新");
                await LoadTransferSerialsAsync();
            },
            true,
            FxContextMenuVariant.Transparent));
        _contextMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_serialGrid, menu);
        _contextMenu.Closed += (_, _) => _contextMenu = null;
    }

    /// <summary>
    /// Adds one style per state (normal, pointer over, focus) that blanks the background, border
    /// brush and thickness of the template's PART_BorderElement. Only the wrapping border drawn by
    /// the row remains visible.
    /// </summary>
    private static void SuppressTextBoxBorderChrome(TextBox box)
    {
        SuppressTextBoxVisualBorder(box);

        // Avalonia keeps pseudo-classes in Classes with a leading colon, so Class(":focus")
        // matches the focused state.
        foreach (var state in new[] { "", ":pointerover", ":focus" })
        {
            var capturedState = state;
            box.Styles.Add(new Style(selector =>
            {
                var textboxSelector = selector.OfType<TextBox>();
                if (!string.IsNullOrEmpty(capturedState))
                {
                    textboxSelector = textboxSelector.Class(capturedState);
                }

                return textboxSelector.Template().OfType<Border>().Name("PART_BorderElement");
            })
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });
        }
    }

    /// <summary>
    /// Resets the box's own chrome properties. It runs again on every focus change so that nothing
    /// reintroduces a visible box border.
    /// </summary>
    private static void SuppressTextBoxVisualBorder(TextBox box)
    {
        box.Background = Brushes.Transparent;
        box.BorderBrush = Brushes.Transparent;
        box.BorderThickness = new Thickness(0);
        box.CornerRadius = new CornerRadius(0);
    }

    /// <summary>
    /// Scroll viewer and presenter backgrounds are forced to the table color so no other surface
    /// shows through around the rows.
    /// </summary>
    private static void ApplyTransferGridStyles(FxDataGrid grid)
    {
        grid.Styles.Add(new Style(x => x.OfType<ScrollViewer>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, TableBackground)
            }
        });
        grid.Styles.Add(new Style(x => x.OfType<ScrollContentPresenter>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, TableBackground)
            }
        });

        // Header cells render their header value as a single centered line with no padding.
        var headerTemplate = new FuncDataTemplate<object?>((value, _) =>
        {
            var headerText = new FxTextBlock
            {
                Text = value?.ToString() ?? string.Empty,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };
            headerText.SetForegroundKey("Brush.TextSecondary");
            headerText.SetFontSizeKey(FontKeys.Smallest);
            return headerText;
        });

        // Row, alternating, hover and selected backgrounds all use the same brush, so rows look
        // the same whatever their state or position.
        grid.ApplyGalvaRiaDataGridStyle(new FxDataGridStyleOptions
        {
            Background = TableBackground,
            Foreground = PrimaryText,
            ForegroundBrushKey = "Brush.TextPrimary",
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HeaderBackground = TableBackground,
            HeaderForeground = SecondaryText,
            HeaderForegroundBrushKey = "Brush.TextSecondary",
            HeaderBorderBrush = Brushes.Transparent,
            HeaderHoverBackground = TableBackground,
            HeaderBorderThickness = new Thickness(0),
            HeaderPadding = new Thickness(8, 0, 8, 0),
            HeaderTemplate = headerTemplate,
            RowBackground = TableBackground,
            AlternatingRowBackground = TableBackground,
            RowHoverBackground = TableRowBackground,
            SelectedRowBackground = TableRowBackground,
            CellBorderBrush = Brushes.Transparent,
            CellBorderThickness = new Thickness(0),
            CellPadding = new Thickness(8, 0, 8, 0),
            RowHeight = 24,
            HeaderHeight = 32,
            MinColumnWidth = 48,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            UseAlternatingRows = false,
        });
    }

    /// <summary>
    /// Column with a fixed pixel width that shows one string from the row. A null row shows an
    /// empty string instead of calling the selector.
    /// </summary>
    private static DataGridTemplateColumn TextCol(
        string header,
        Func<TransferSerialRow, string> valueSelector,
        double width,
        double minWidth)
    {
        return new DataGridTemplateColumn
        {
            Header = header,
            Width = new DataGridLength(width, DataGridLengthUnitType.Pixel),
            MinWidth = minWidth,
            CellTemplate = new FuncDataTemplate<TransferSerialRow>((row, _) =>
                CreateGridCellText(row is null ? string.Empty : valueSelector(row)))
        };
    }

    /// <summary>
    /// The text is trimmed with an ellipsis, and the tooltip carries the full text. A null
    /// foreground falls back to the primary text brush.
    /// </summary>
    private static FxTextBlock CreateGridCellText(string text, IBrush? foreground = null)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };

        if (foreground is null)
        {
            textBlock.SetForegroundKey("Brush.TextPrimary");
        }
        else
        {
            textBlock.Foreground = foreground;
        }

        textBlock.SetFontSizeKey(FontKeys.Smallest);
        ToolTip.SetTip(textBlock, text);
        return textBlock;
    }

    /// <summary>
    /// Status cell: a 6-pixel dot in an 8-pixel column, then the status text, both colored by the
    /// row's StatusBrush. A null row gets a secondary-colored dot and primary-colored text.
    /// </summary>
    private static DataGridTemplateColumn StatusCol()
    {
        return new DataGridTemplateColumn
        {
            Header = "处理状态",
            Width = new DataGridLength(72, DataGridLengthUnitType.Pixel),
            MinWidth = 60,
            CellTemplate = new FuncDataTemplate<TransferSerialRow>((row, _) =>
            {
                var text = row?.Status ?? string.Empty;
                var cellGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("8,*"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                var dot = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = row?.StatusBrush ?? SecondaryText,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                cellGrid.Children.Add(dot);

                var textBlock = new FxTextBlock
                {
                    Text = text,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                };
                if (row?.StatusBrush is null)
                {
                    textBlock.SetForegroundKey("Brush.TextPrimary");
                }
                else
                {
                    textBlock.Foreground = row.StatusBrush;
                }
                textBlock.SetFontSizeKey(FontKeys.Smallest);
                Grid.SetColumn(textBlock, 1);
                cellGrid.Children.Add(textBlock);

                ToolTip.SetTip(cellGrid, row?.Status ?? string.Empty);
                return cellGrid;
            })
        };
    }

    private static DataGridTemplateColumn ResultCol()
    {
        return TextCol("处理结果", row => row.Result, 116, 96);
    }

    /// <summary>
    /// Resets the form for the current account, then loads the first contract bank and its serials.
    /// Account switches run it as well as the Loaded event.
    /// </summary>
    private async Task LoadInitialDataAsync()
    {
        // Advancing the counter makes any earlier initial load, and any serial load still waiting
        // on its request, drop its result.
        var generation = Interlocked.Increment(ref _transferLoadGeneration);
        var account = _account;
        _selectedBank = null;
        _transferRows.Clear();
        ClearFieldErrors();
        _messageText.Text = string.Empty;
        _queryResultText.Text = string.Empty;
        _bankAccountBox.Text = string.Empty;
        // The reset empties the password boxes; ApplyPasswordFieldMode then sets them up for the
        // possibly new account, refilling the placeholder for simulated accounts.
        ResetTransferInputs();
        ApplyPasswordFieldMode();

        if (account is null)
        {
            return;
        }

        try
        {
            var bankResult = await TradeCallerServiceRef.GetContractBanks(account);
            if (generation != _transferLoadGeneration || account != _account)
            {
                return;
            }
            // Only the first bank is used, and only when ErrorNo is 0. Otherwise the bank stays
            // null and the field shows "--".
            _selectedBank = bankResult.ErrorNo == 0 ? bankResult.Data?.FirstOrDefault() : null;
            _bankAccountBox.Text = FormatBankAccount(_selectedBank);

            // Awaited here, so an exception from the serial request is logged by the catch below.
            await LoadTransferSerialsAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] LoadInitialDataAsync failed: {ex}");
            if (generation == _transferLoadGeneration && account == _account)
            {
                _messageText.Text = "银期转账信息加载失败";
            }
        }
    }

    /// <summary>
    /// Reads the counter without advancing it, so refreshes do not cancel each other; only a new
    /// LoadInitialDataAsync makes them stale. Rows are cleared before the request, so a stale,
    /// failed or empty result leaves the grid empty.
    /// </summary>
    private async Task LoadTransferSerialsAsync()
    {
        var generation = _transferLoadGeneration;
        var account = _account;
        var bank = _selectedBank;
        _transferRows.Clear();
        if (account is null || bank is null)
        {
            return;
        }

        var serialResult = await TradeCallerServiceRef.GetTransferSerial(account, new GetTransferSerialArg
        {
            BankID = bank.BankID
        });

        // The account, bank and counter captured before the await must all still match, and the
        // response must be a success with data, before any rows are added.
        if (generation != _transferLoadGeneration ||
            account != _account ||
            bank != _selectedBank ||
            serialResult.ErrorNo != 0 ||
            serialResult.Data is null)
        {
            return;
        }

        // Hides meaningless entries, puts the newest trade time first and keeps the first 50.
        foreach (var serial in serialResult.Data
                     .Where(IsDisplayableTransferSerial)
                     .OrderByDescending(x => x.TradeTime)
                     .Take(50))
        {
            _transferRows.Add(new TransferSerialRow(serial));
        }
    }

    /// <summary>
    /// A serial is shown when any one field carries a signal. For example, PlateSerialID "0", a
    /// default time, an unlisted type, amount 0, status Success, ErrorNo 0 and message "OK" carry
    /// none, so the entry is hidden. A null serial is hidden too.
    /// </summary>
    internal static bool IsDisplayableTransferSerial(TransferSerial? serial)
    {
        if (serial is null)
        {
            return false;
        }

        var hasMeaningfulSerialId = HasMeaningfulTransferSerialId(serial.PlateSerialID);
        var hasMeaningfulTradeTime = serial.TradeTime != default;
        var hasMeaningfulTransferType = serial.TransferType is
            TransferType.BankToFuture or
            TransferType.FutureToBank or
            TransferType.QueryBalance;
        var hasMeaningfulAmount = Math.Abs(serial.TradeAmount) > double.Epsilon;
        var hasMeaningfulTransferStatus = serial.EntrustStatus is
            EntrustStatus.Failed or
            EntrustStatus.Running;
        var hasNonSuccessErrorNo = serial.ErrorNo != 0;
        var hasMeaningfulMessage = HasMeaningfulTransferSerialMessage(serial.ErrorMsg);
        return hasMeaningfulSerialId ||
               hasMeaningfulTradeTime ||
               hasMeaningfulTransferType ||
               hasMeaningfulAmount ||
               hasMeaningfulTransferStatus ||
               hasNonSuccessErrorNo ||
               hasMeaningfulMessage;
    }

    private static bool HasMeaningfulTransferSerialId(string? serialId)
    {
        if (string.IsNullOrWhiteSpace(serialId))
        {
            return false;
        }

        // "0" after trimming counts as no id, so " 0 " is not meaningful.
        return !string.Equals(serialId.Trim(), "0", StringComparison.Ordinal);
    }

    /// <summary>
    /// Blank text and the success words "OK", "Success" (both ignoring case), "成功" and "交易成功" count
    /// as no message. Any other text, " ok " for example, is trimmed first and then compared, so it
    /// too counts as none.
    /// </summary>
    private static bool HasMeaningfulTransferSerialMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var normalized = message.Trim();
        return !string.Equals(normalized, "OK", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(normalized, "Success", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(normalized, "成功", StringComparison.Ordinal) &&
               !string.Equals(normalized, "交易成功", StringComparison.Ordinal);
    }

    /// <summary>
    /// A null serial counts as Success. Otherwise the status is Failed when the entrust status is
    /// anything but Success, the error number is nonzero, or a meaningful message exists.
    /// </summary>
    internal static EntrustStatus ResolveEffectiveTransferStatus(TransferSerial? serial)
    {
        if (serial is null)
        {
            return EntrustStatus.Success;
        }

        if (HasFailedTransferSerialResult(serial))
        {
            return EntrustStatus.Failed;
        }

        return EntrustStatus.Success;
    }

    private static bool HasFailedTransferSerialResult(TransferSerial serial)
    {
        return serial.EntrustStatus != EntrustStatus.Success ||
               serial.ErrorNo != 0 ||
               HasMeaningfulTransferSerialMessage(serial.ErrorMsg);
    }

    internal static string ResolveTransferSerialStatusText(TransferSerial? serial)
    {
        if (serial is null)
        {
            return "--";
        }

        return FormatTransferStatus(ResolveEffectiveTransferStatus(serial));
    }

    /// <summary>
    /// The trimmed message wins, then the error number, then a success or failure word taken from
    /// the effective status. For example, ErrorNo 1002 with an empty message gives "错误码 1002".
    /// </summary>
    internal static string ResolveTransferSerialResultText(TransferSerial? serial)
    {
        if (serial is null)
        {
            return "--";
        }

        var effectiveStatus = ResolveEffectiveTransferStatus(serial);
        if (HasMeaningfulTransferSerialMessage(serial.ErrorMsg))
        {
            return serial.ErrorMsg!.Trim();
        }

        if (serial.ErrorNo != 0)
        {
            return $"错误码 {serial.ErrorNo}";
        }

        return effectiveStatus == EntrustStatus.Failed
            ? "交易失败"
            : "交易成功";
    }

    /// <summary>
    /// With no bank this shows "--". When the account number is blank it shows the bank name,
    /// falling back to the bank ID; otherwise it shows the masked account number.
    /// </summary>
    private static string FormatBankAccount(ContractBank? bank)
    {
        if (bank is null)
        {
            return "--";
        }

        if (string.IsNullOrWhiteSpace(bank.BankAccount))
        {
            return string.IsNullOrWhiteSpace(bank.BankName) ? bank.BankID : bank.BankName;
        }

        return MaskBankAccount(bank.BankAccount);
    }

    /// <summary>
    /// Eight characters or fewer are shown as they are. Longer values keep the first and last four
    /// characters with eight stars between them: "6222020200112233" gives "6222********2233", and a
    /// 9-character value gives four, eight stars, four.
    /// </summary>
    private static string MaskBankAccount(string bankAccount)
    {
        if (bankAccount.Length <= 8)
        {
            return bankAccount;
        }

        return $"{bankAccount[..4]}{new string('*', 8)}{bankAccount[^4..]}";
    }

    /// <summary>
    /// Clears the field errors and the previous result, then queries either the bank balance or the
    /// funds that can be transferred out, depending on the active tab.
    /// </summary>
    private async Task QueryBalanceAsync()
    {
        ClearFieldErrors();
        _messageText.Foreground = ErrorBorder;
        _messageText.Text = string.Empty;
        _queryResultText.Text = string.Empty;
        TradeCbas.ReportAction(
            TransferWindowTitle,
            "资金操作",
            _activeTransferType == TransferType.BankToFuture ? "查询余额" : "查询可转资金");

        // Without an account or bank the query stops with an error dialog and makes no request.
        if (_account is null || _selectedBank is null)
        {
            var unavailableMessage = "未获取到可用银行账户";
            _messageText.Text = unavailableMessage;
            await ShowTransferFeedbackDialogAsync(unavailableMessage, GalvaRiaOverlayTone.Error);
            return;
        }

        if (!await ValidateQueryBalanceInputsAsync())
        {
            return;
        }

        try
        {
            // For futures-to-bank, Withdraw is shown when it is positive and Available otherwise,
            // followed by " CNY". A failure marks the fund password without highlighting it.
            if (_activeTransferType == TransferType.FutureToBank)
            {
                var asset = await TradeCallerServiceRef.GetAssestInfo(_account);
                if (asset.IsError || asset.Data is null)
                {
                    var assetMessage = ResolveQueryFailureMessage(asset.ErrorMsg, "查询可转资金失败");
                    MarkError(_fundPasswordBox, assetMessage, false);
                    await ShowTransferFeedbackDialogAsync(assetMessage, GalvaRiaOverlayTone.Warning);
                    return;
                }

                var withdraw = asset.Data.Withdraw > 0 ? asset.Data.Withdraw : asset.Data.Available;
                _queryResultText.Text = $"{withdraw:N2} CNY";
                return;
            }

            // For bank-to-futures the balance is clamped to at least 0 and shown with two decimals
            // and no currency suffix. A failure marks the bank password without highlighting it.
            var balance = await QuerySelectedBankBalanceAsync();
            if (balance.ErrorNo == 0)
            {
                _queryResultText.Text = ResolveBankToBrokerTransferableAmount(balance.Data).ToString("N2");
            }
            else
            {
                var balanceMessage = ResolveQueryFailureMessage(balance.ErrorMsg, "查询余额失败");
                MarkError(_bankPasswordBox, balanceMessage, false);
                await ShowTransferFeedbackDialogAsync(balanceMessage, GalvaRiaOverlayTone.Warning);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] QueryBalanceAsync failed: {ex}");
            var failMessage = ResolveQueryFailureMessage(ex.Message, "查询失败，请稍后重试");
            _messageText.Text = failMessage;
            await ShowTransferFeedbackDialogAsync(failMessage, GalvaRiaOverlayTone.Warning);
        }
    }

    /// <summary>
    /// Passwords are required only for real accounts in the bank-to-futures direction. The bank
    /// password is checked first, so with both empty only it is flagged.
    /// </summary>
    private async Task<bool> ValidateQueryBalanceInputsAsync()
    {
        if (IsSimulatedAccount || _activeTransferType != TransferType.BankToFuture)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(_bankPasswordBox.Text))
        {
            await ShowInputValidationErrorAsync(_bankPasswordBox, "银行密码不能为空");
            return false;
        }

        if (string.IsNullOrWhiteSpace(_fundPasswordBox.Text))
        {
            await ShowInputValidationErrorAsync(_fundPasswordBox, "资金密码不能为空");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Validates the bank and the amount, checks the amount against the available limit, sends the
    /// request for the active direction, and then refreshes the serials and any shown query result.
    /// </summary>
    private async Task TransferAsync()
    {
        ClearFieldErrors();
        _messageText.Foreground = ErrorBorder;
        _messageText.Text = string.Empty;
        TradeCbas.ReportAction(
            TransferWindowTitle,
            "资金操作",
            GetTransferTypeLabel(_activeTransferType),
            "提交转账");

        if (_account is null || _selectedBank is null)
        {
            await ShowTransferFeedbackDialogAsync("未获取到可用银行账户", GalvaRiaOverlayTone.Error);
            return;
        }

        // The editing filter already limits input to digits and one ".", so the invariant-culture
        // parse reads "." as the decimal mark in every culture. The check amount <= 0
        // also rejects "0" and "0.00", which the filter lets through.
        if (!double.TryParse(_amountBox.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            MarkError(_amountBox, "转账金额错误", true);
            return;
        }

        // From here until the request completes the button stays disabled. Each exit path after
        // this point calls RefreshTransferButtonState, which sets it again from the inputs.
        _transferButton.IsEnabled = false;
        if (!await ValidateTransferAmountLimitAsync(amount))
        {
            RefreshTransferButtonState();
            return;
        }

        _transferButton.IsEnabled = false;
        try
        {
            // Passwords come through GetPasswordValue, so simulated accounts send empty strings
            // instead of the placeholder mask.
            var arg = new BankBrokerTransferArg
            {
                BankID = _selectedBank.BankID,
                BankAccount = _selectedBank.BankAccount,
                FundPassword = GetPasswordValue(_fundPasswordBox),
                BankPassword = GetPasswordValue(_bankPasswordBox),
                TradeAmount = amount
            };

            var result = _activeTransferType == TransferType.BankToFuture
                ? await TradeCallerServiceRef.ReqBankToBroker(_account, arg)
                : await TradeCallerServiceRef.ReqBrokerToBank(_account, arg);

            // On success the serials reload after the short delay, the query result is refreshed
            // if one is shown, and then the success dialog opens.
            if (result.ErrorNo == 0)
            {
                await RefreshTransferSerialsAfterTransferAsync();
                await RefreshQueryResultAfterTransferAsync();
                await ShowTransferFeedbackDialogAsync("转账请求已提交", GalvaRiaOverlayTone.Success);
            }
            else
            {
                // ResolveErrorField picks the field from the error text, but only the amount box
                // gets a highlighted border. MarkError stores the message in _messageText, which
                // the dialog then reads back.
                var field = ResolveErrorField(result.ErrorMsg);
                var highlightField = field == _amountBox;
                MarkError(field, string.IsNullOrWhiteSpace(result.ErrorMsg) ? "转账失败" : result.ErrorMsg, highlightField);
                await RefreshTransferSerialsAfterTransferAsync();
                await ShowTransferFeedbackDialogAsync(_messageText.Text, GalvaRiaOverlayTone.Warning);
                await RefreshTransferSerialsAfterTransferAsync();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] TransferAsync failed: {ex}");
            await ShowTransferFeedbackDialogAsync("转账失败，请稍后重试", GalvaRiaOverlayTone.Warning);
        }
        finally
        {
            RefreshTransferButtonState();
        }
    }

    /// <summary>
    /// With no account, or a direction other than the two transfer types, there is no check. For
    /// futures-to-bank the amount is compared with the transferable funds. A failed or throwing
    /// asset lookup does not block the transfer.
    /// </summary>
    private async Task<bool> ValidateTransferAmountLimitAsync(double amount)
    {
        if (_account is null)
        {
            return true;
        }

        if (_activeTransferType == TransferType.BankToFuture)
        {
            return await ValidateBankToBrokerAmountLimitAsync(amount);
        }

        if (_activeTransferType != TransferType.FutureToBank)
        {
            return true;
        }

        try
        {
            var asset = await TradeCallerServiceRef.GetAssestInfo(_account);
            if (asset.IsError || asset.Data is null)
            {
                return true;
            }

            var withdraw = ResolveBrokerToBankTransferableAmount(asset.Data);
            if (IsTransferAmountWithinAvailableLimit(amount, withdraw))
            {
                return true;
            }

            await ShowInputValidationErrorAsync(_amountBox, "转账金额不可超过可转金额");
            return false;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] ValidateTransferAmountLimitAsync failed: {ex}");
            return true;
        }
    }

    /// <summary>
    /// Requires the password checks first, then compares the amount with the clamped bank balance.
    /// As a side effect the balance is written into the query row. A failed or throwing balance
    /// query lets the transfer proceed.
    /// </summary>
    private async Task<bool> ValidateBankToBrokerAmountLimitAsync(double amount)
    {
        if (_selectedBank is null)
        {
            return true;
        }

        if (!await ValidateQueryBalanceInputsAsync())
        {
            return false;
        }

        try
        {
            var balance = await QuerySelectedBankBalanceAsync();
            if (balance.ErrorNo != 0)
            {
                return true;
            }

            var transferable = ResolveBankToBrokerTransferableAmount(balance.Data);
            _queryResultText.Text = transferable.ToString("N2");
            if (IsTransferAmountWithinAvailableLimit(amount, transferable))
            {
                return true;
            }

            await ShowInputValidationErrorAsync(_amountBox, "转账金额不可超过银行余额");
            return false;
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] ValidateBankToBrokerAmountLimitAsync failed: {ex}");
            return true;
        }
    }

    /// <summary>
    /// Uses null-forgiving reads of account and bank; every caller checks both before reaching
    /// here.
    /// </summary>
    private Task<ResultInfo<double>> QuerySelectedBankBalanceAsync()
    {
        return TradeCallerServiceRef.GetBankBalance(_account!, new GetBankBalanceArg
        {
            BankID = _selectedBank!.BankID,
            BankAccount = _selectedBank.BankAccount,
            BankPassword = GetPasswordValue(_bankPasswordBox),
            FundPassword = GetPasswordValue(_fundPasswordBox)
        });
    }

    /// <summary>
    /// A negative bank balance counts as 0: -15.5 gives 0, and 1200 gives 1200.
    /// </summary>
    private static double ResolveBankToBrokerTransferableAmount(double bankBalance)
    {
        return Math.Max(0, bankBalance);
    }

    /// <summary>
    /// Withdraw is used when it is positive; otherwise Available, clamped at 0. Withdraw 0 with
    /// Available 500 gives 500, and Withdraw 0 with Available -20 gives 0.
    /// </summary>
    private static double ResolveBrokerToBankTransferableAmount(AssetInfo? asset)
    {
        if (asset is null)
        {
            return 0;
        }

        return asset.Withdraw > 0 ? asset.Withdraw : Math.Max(0, asset.Available);
    }

    /// <summary>
    /// A negative limit counts as 0, so any positive amount fails against it: 100 against -5 is
    /// false, and 100 against 100 is true.
    /// </summary>
    internal static bool IsTransferAmountWithinAvailableLimit(double amount, double availableAmount)
    {
        return amount <= Math.Max(0, availableAmount);
    }

    /// <summary>
    /// Waits 500 ms, then reloads the serial list. Exceptions are logged and not rethrown, so a
    /// failed refresh cannot turn a completed transfer into an error.
    /// </summary>
    private async Task RefreshTransferSerialsAfterTransferAsync()
    {
        if (_account is null)
        {
            return;
        }

        try
        {
            await Task.Delay(TransferSerialRefreshDelayMilliseconds);
            await LoadTransferSerialsAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] RefreshTransferSerialsAfterTransferAsync failed: {ex}");
        }
    }

    /// <summary>
    /// Runs only when a result is already displayed, and keeps that direction's format: " CNY"
    /// suffix for futures-to-bank, plain number for bank balance.
    /// </summary>
    private async Task RefreshQueryResultAfterTransferAsync()
    {
        if (string.IsNullOrWhiteSpace(_queryResultText.Text) || _account is null || _selectedBank is null)
        {
            return;
        }

        try
        {
            if (_activeTransferType == TransferType.FutureToBank)
            {
                var asset = await TradeCallerServiceRef.GetAssestInfo(_account);
                if (!asset.IsError && asset.Data is not null)
                {
                    var withdraw = ResolveBrokerToBankTransferableAmount(asset.Data);
                    _queryResultText.Text = $"{withdraw:N2} CNY";
                }

                return;
            }

            var balance = await QuerySelectedBankBalanceAsync();
            if (balance.ErrorNo == 0)
            {
                _queryResultText.Text = ResolveBankToBrokerTransferableAmount(balance.Data).ToString("N2");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[BankTransferWindow] RefreshQueryResultAfterTransferAsync failed: {ex}");
        }
    }

    private static string GetTransferTypeLabel(TransferType type)
    {
        return type == TransferType.BankToFuture ? "银行转期货" : "期货转银行";
    }

    private static string FormatTransferStatus(EntrustStatus status)
    {
        return status switch
        {
            EntrustStatus.Success => "成功",
            EntrustStatus.Failed => "失败",
            EntrustStatus.Running => "进行中",
            _ => "--"
        };
    }

    /// <summary>
    /// Uses the service's detail text when it has any; otherwise the given fallback.
    /// </summary>
    private static string ResolveQueryFailureMessage(string? detail, string fallbackMessage)
    {
        if (!string.IsNullOrWhiteSpace(detail))
        {
            return detail;
        }

        return fallbackMessage;
    }

    /// <summary>
    /// The fund-password check comes first, so a message mentioning both funds and amount flags the
    /// fund password. A message matching neither, or a null message, falls back to the bank
    /// password box.
    /// </summary>
    private TextBox ResolveErrorField(string? message)
    {
        if (message?.Contains("资金", StringComparison.OrdinalIgnoreCase) == true)
        {
            return _fundPasswordBox;
        }

        if (message?.Contains("金额", StringComparison.OrdinalIgnoreCase) == true)
        {
            return _amountBox;
        }

        return _bankPasswordBox;
    }

    /// <summary>
    /// Opens a modal feedback window and completes only when the user closes it.
    /// </summary>
    private async Task ShowTransferFeedbackDialogAsync(string message, GalvaRiaOverlayTone tone)
    {
        var feedback = new TransferFeedbackWindow(message, tone);
        await feedback.ShowDialog(this);
    }

    /// <summary>
    /// Highlights the field, sets the message text and waits for the user to close the error
    /// dialog.
    /// </summary>
    private async Task ShowInputValidationErrorAsync(TextBox field, string message)
    {
        MarkError(field, message, true);
        await ShowTransferFeedbackDialogAsync(message, GalvaRiaOverlayTone.Error);
    }

    /// <summary>
    /// Highlighting adds the box to the error set and paints its border directly. The message text
    /// is set either way.
    /// </summary>
    private void MarkError(TextBox field, string message, bool highlightField)
    {
        if (highlightField)
        {
            _invalidFields.Add(field);
            if (_fieldBorders.TryGetValue(field, out var border))
            {
                border.BorderBrush = ErrorBorder;
                border.BorderThickness = new Thickness(1);
            }
        }
        _messageText.Foreground = ErrorBorder;
        _messageText.Text = message;
    }

    /// <summary>
    /// Empties the error set, then recomputes every registered box's look from its current focus
    /// state.
    /// </summary>
    private void ClearFieldErrors()
    {
        _invalidFields.Clear();
        foreach (var pair in _fieldBorders)
        {
            ApplyFieldVisualState(pair.Key, pair.Value, pair.Key.IsFocused);
        }
    }

    /// <summary>
    /// Small modal message window (360 by 150) centered on its owner, closed by its single button.
    /// </summary>
    private sealed class TransferFeedbackWindow : GalvaRiaWindow
    {
        private readonly IDisposable _controlActionTracker;

        public TransferFeedbackWindow(string message, GalvaRiaOverlayTone tone)
            : base(string.Empty, null, 360, 150, false, default, false, true, null)
        {
            _controlActionTracker = TradeControlActionTracker.Attach(this, TransferWindowTitle);
            Closed += (_, _) => _controlActionTracker.Dispose();
            ShowMinimizeButton = false;
            ShowMaximizeButton = false;
            ShowCloseButton = true;
            CanResize = false;
            TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetWindowBackgroundKey("Brush.SurfaceTertiary");
            SetWindowShadowMetrics(
                "ShadowLgColor",
                ComponentMetricKeys.ShadowLgOffsetY,
                ComponentMetricKeys.ShadowLgBlur);
            WindowContent = BuildContent(message, tone);
        }

        /// <summary>
        /// Every tone maps to the same brand button brush here; the tone does not change anything
        /// else in the content.
        /// </summary>
        private Control BuildContent(string message, GalvaRiaOverlayTone tone)
        {
            var buttonBrushKey = tone switch
            {
                GalvaRiaOverlayTone.Warning => "Brush.SurfaceButtonBrand",
                GalvaRiaOverlayTone.Success => "Brush.SurfaceButtonBrand",
                GalvaRiaOverlayTone.Error => "Brush.SurfaceButtonBrand",
                _ => "Brush.SurfaceButtonBrand"
            };

            var messageText = new FxTextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300,
                Margin = new Thickness(0, 8, 0, 0)
            };
            messageText.SetForegroundKey("Brush.TextPrimary");
            messageText.SetFontSizeKey(FontKeys.Normal);

            var okButton = new FxButton
            {
                Content = "知道了",
                Width = 72,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, HistoryIconSize, 0, 0)
            };
            okButton.SetBackgroundKey(buttonBrushKey);
            okButton.SetForegroundKey("Brush.TextPrimary");
            okButton.Click += (_, _) => Close();

            return new FxBorder
            {
                Padding = new Thickness(20, 8, 20, 20),
                Child = new FxStackPanel
                {
                    Spacing = 0,
                    Children =
                    {
                        messageText,
                        okButton
                    }
                }
            };
        }

    }

    /// <summary>
    /// Enabled when an amount is present and either the account is simulated or both passwords are
    /// filled. Background and text brushes follow the enabled state.
    /// </summary>
    private void RefreshTransferButtonState()
    {
        var hasPasswordContext = IsSimulatedAccount ||
                                 (!string.IsNullOrWhiteSpace(_fundPasswordBox.Text) &&
                                  !string.IsNullOrWhiteSpace(_bankPasswordBox.Text));
        var enabled = hasPasswordContext && !string.IsNullOrWhiteSpace(_amountBox.Text);
        _transferButton.IsEnabled = enabled;
        _transferButton.SetBackgroundKey(
            enabled ? "Brush.SurfaceButtonBrand" : "Brush.SurfaceHover");
        _transferButton.SetForegroundKey(
            enabled ? "Brush.TextOnColor" : "Brush.TextDisable");
    }

    /// <summary>
    /// Evaluated on every read against the current _account, so it follows account switches without
    /// caching.
    /// </summary>
    private bool IsSimulatedAccount
    {
        get
        {
            var trade = _trade;
            return trade?.TradeCallerManagerService?.GetCounterType(_account!) == CounterType.Simulation;
        }
    }

    /// <summary>
    /// Accepts the new text when it passes the editing check and remembers it. Otherwise the box
    /// goes back to the last accepted text with the caret at its end, under the guard flag so the
    /// nested TextChanged is ignored.
    /// </summary>
    private void OnAmountTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressAmountTextChange)
        {
            return;
        }

        var currentText = _amountBox.Text ?? string.Empty;
        if (IsValidTransferAmountEditingText(currentText))
        {
            _lastValidAmountText = currentText;
            return;
        }

        _suppressAmountTextChange = true;
        _amountBox.Text = _lastValidAmountText;
        _amountBox.CaretIndex = _lastValidAmountText.Length;
        _suppressAmountTextChange = false;
    }

    /// <summary>
    /// Checks partial input while typing. An empty string is allowed. "123.45" and "12." pass. ".5"
    /// fails because a point needs a digit before it; "1.234" fails with three decimals;
    /// "1234567890" fails with ten integer digits.
    /// </summary>
    private static bool IsValidTransferAmountEditingText(string text)
    {
        if (text.Length == 0)
        {
            return true;
        }

        var integerDigits = 0;
        var decimalDigits = 0;
        var hasDecimalPoint = false;
        foreach (var character in text)
        {
            if (char.IsAsciiDigit(character))
            {
                if (hasDecimalPoint)
                {
                    decimalDigits++;
                }
                else
                {
                    integerDigits++;
                }

                continue;
            }

            if (character == '.' && !hasDecimalPoint && integerDigits > 0)
            {
                hasDecimalPoint = true;
                continue;
            }

            return false;
        }

        return integerDigits <= TransferAmountMaxIntegerDigits &&
               decimalDigits <= TransferAmountMaxDecimalDigits;
    }

    /// <summary>
    /// Clears the amount (and its remembered valid text), both passwords, the query result and the
    /// message. It does not touch the bank account box.
    /// </summary>
    private void ResetTransferInputs()
    {
        _amountBox.Text = string.Empty;
        _lastValidAmountText = string.Empty;
        _bankPasswordBox.Text = string.Empty;
        _fundPasswordBox.Text = string.Empty;
        _queryResultText.Text = string.Empty;
        _messageText.Text = string.Empty;
    }

    private void ApplyPasswordFieldMode()
    {
        ApplyPasswordFieldMode(_bankPasswordBox);
        ApplyPasswordFieldMode(_fundPasswordBox);
    }

    /// <summary>
    /// Simulated accounts get a disabled, read-only box filled with the placeholder mask and no eye
    /// toggle. Real accounts get an editable box, and the placeholder mask is removed only if the
    /// box still holds exactly it. Either way the text is masked again.
    /// </summary>
    private void ApplyPasswordFieldMode(TextBox input)
    {
        var isSimulated = IsSimulatedAccount;
        input.IsReadOnly = isSimulated;
        input.IsEnabled = !isSimulated;
        input.PasswordChar = CenteredPasswordMaskChar;
        input.PlaceholderText = isSimulated ? string.Empty : "未输入";

        if (isSimulated)
        {
            input.Text = SimulatedPasswordMask;
        }
        else if (string.Equals(input.Text, SimulatedPasswordMask, StringComparison.Ordinal))
        {
            input.Text = string.Empty;
        }

        if (_passwordToggleButtons.TryGetValue(input, out var toggleButton))
        {
            toggleButton.IsVisible = !isSimulated;
            toggleButton.IsEnabled = !isSimulated;
        }
    }

    /// <summary>
    /// Simulated accounts always send an empty password, whatever the box shows.
    /// </summary>
    private string GetPasswordValue(TextBox input)
    {
        return IsSimulatedAccount ? string.Empty : input.Text ?? string.Empty;
    }

    /// <summary>
    /// Visual role of an input row, which decides its background and whether focus adds a border.
    /// </summary>
    private enum FieldVisualKind
    {
        Normal,
        BankAccount,
        Amount,
        Password
    }

    /// <summary>
    /// Grid row built once from a serial. All shown values are preformatted strings, plus the brush
    /// for the status dot and text.
    /// </summary>
    private sealed class TransferSerialRow
    {
        public TransferSerialRow(TransferSerial serial)
        {
            var effectiveStatus = ResolveEffectiveTransferStatus(serial);
            SerialId = string.IsNullOrWhiteSpace(serial.PlateSerialID) ? "--" : serial.PlateSerialID;
            // Only the time of day is shown; a default timestamp shows "--".
            Time = serial.TradeTime == default ? "--" : serial.TradeTime.ToString("HH:mm:ss");
            Type = FormatType(serial.TransferType);
            Status = ResolveTransferSerialStatusText(serial);
            Amount = serial.TradeAmount.ToString("N2");
            Result = ResolveTransferSerialResultText(serial);
            StatusBrush = ResolveStatusBrush(effectiveStatus);
        }

        public string SerialId { get; }

        public string Time { get; }

        public string Type { get; }

        public string Status { get; }

        public string Amount { get; }

        public string Result { get; }

        public IBrush StatusBrush { get; }

        private static string FormatType(TransferType type)
        {
            return type switch
            {
                TransferType.BankToFuture => "银行转期货",
                TransferType.FutureToBank => "期货转银行",
                TransferType.QueryBalance => "查询余额",
                _ => "--"
            };
        }

        /// <summary>
        /// Success is shown in the success color and Failed in the error color; any other status
        /// uses secondary text.
        /// </summary>
        private static IBrush ResolveStatusBrush(EntrustStatus status)
        {
            return status switch
            {
                EntrustStatus.Success => SuccessText,
                EntrustStatus.Failed => ErrorBorder,
                _ => SecondaryText
            };
        }
    }
}

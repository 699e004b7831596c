/*
 * Lets the user view and edit the notes for one security: it sets a short spare title, appends
 * timestamped note entries, and lists the existing entries newest first. The constructor builds
 * the whole layout in code. Every editor event is routed to UpdateEditorState, which is the one
 * place that recomputes counters, error borders and whether confirm is enabled. Confirm runs
 * through OnConfirmSafeAsync, which raises _isSaving so the editors and button lock while
 * OnConfirmAsync checks for sensitive words, writes through INoteService and reloads. Initial
 * loading, deleting and saving all rebuild the history through RefreshNotesAsync, and their
 * failures are logged rather than rethrown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Model;
using GalvaRia.Model.Note;
using GalvaRia.Interface.Notes;
using GalvaRia.Business.SensitiveWords;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Widgets.Chart.Controls;

/// <summary>
/// 盘口便签窗口。
/// 支持对同一只股票赋多个便签。
/// </summary>
public sealed class NoteWindow : GalvaRiaWindow
{
    /// <summary>
    /// The window size is handed to the base constructor, and the other heights fix each row, so
    /// the layout keeps its size whatever the content.
    /// </summary>
    private const double WindowWidth = 320;
    private const double WindowHeight = 433;
    private const double TitleBarHeight = 36;
    private const double ContentSlotHeight = 337;
    private const double FooterHeight = 40;
    private const double NameInputHeight = 34;
    private const double ContentInputHeight = 88;
    private const double HistoryHeight = 100;
    private const double HistoryItemHeight = 46;
    private const double ActionButtonWidth = 58;
    private const double ActionButtonHeight = 32;
    private const double DeleteButtonSize = 14;
    private const double DeleteIconSize = 12;
    /// <summary>
    /// These limits are not enforced by truncation. UpdateEditorState only flags an error and
    /// blocks confirm. Five characters in the name show "5/4" in the error colour. Length counts
    /// UTF-16 code units.
    /// </summary>
    private const int NoteTitleMaxLength = 4;
    private const int NoteContentMaxLength = 100;

    private readonly Security _security;
    private readonly INoteService _noteService;

    /// <summary>
    /// Holds the last list returned by the service. It is cleared and refilled on every refresh.
    /// </summary>
    private readonly List<NoteDataModel> _notes = [];
    private readonly StackPanel _noteListPanel;
    private readonly ScrollViewer _noteScrollViewer;
    private readonly FxTextBox _tagInput;
    private readonly FxTextBox _contentInput;
    private readonly Border _tagInputShell;
    private readonly Border _contentInputShell;
    private readonly TextBlock _tagCounter;
    private readonly TextBlock _contentCounter;
    private readonly FxButton _confirmButton;
    /// <summary>
    /// The trimmed title as last read from the service. The trimmed name editor text is compared to
    /// it ordinally to detect a title change, and it is re-read after each successful confirm.
    /// </summary>
    private string _initialTag;
    /// <summary>
    /// True only while a confirm is awaited. It blocks a second confirm and disables both editors
    /// and the button.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// 初始化便签窗口。
    /// </summary>
    /// <param name="security">目标证券。</param>
    public NoteWindow(Security security)
        : base($"便签-{ResolveSecurityDisplayName(security)}", width: WindowWidth, height: WindowHeight)
    {
        _security = security;
        // Resolving the service here makes construction fail at once when no INoteService is
        // registered, instead of failing later on first use.
        _noteService = ServiceLocator.GetService<INoteService>()
                       ?? throw new InvalidOperationException("INoteService not registered");
        // The same trimmed value seeds both the baseline and the name editor, so an untouched
        // window starts with no title change and confirm disabled.
        _initialTag = _noteService.GetNoteTitle(_security).Trim();

        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        SetTitleTypography(FontKeys.Small, LineHeightKeys.Height20, FontWeight.Medium);
        TitleBarBottomBorderThickness = 0;
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        SetWindowShadowMetrics(
            "ShadowLgColor",
            ComponentMetricKeys.ShadowLgOffsetY,
            ComponentMetricKeys.ShadowLgBlur);

        // Starts empty and is filled by the UpdateEditorState call at the end of the constructor.
        _tagCounter = CreateBodyText(string.Empty, "Brush.TextTertiary");
        _tagCounter.HorizontalAlignment = HorizontalAlignment.Right;
        _tagCounter.VerticalAlignment = VerticalAlignment.Center;
        // The counters sit in the same Grid cell as their editor, so hit testing is turned off to
        // let clicks on them reach the text box underneath.
        _tagCounter.IsHitTestVisible = false;

        _contentCounter = CreateBodyText("0/100", "Brush.TextTertiary");
        _contentCounter.HorizontalAlignment = HorizontalAlignment.Right;
        _contentCounter.VerticalAlignment = VerticalAlignment.Bottom;
        _contentCounter.IsHitTestVisible = false;

        // Passing acceptsReturn false makes a single-line, non-wrapping, vertically centred
        // editor. The content editor below gets the wrapping, top-aligned form.
        _tagInput = CreateEditor(placeholderText: "最多4个字符", acceptsReturn: false);
        _tagInput.Text = _initialTag;

        _contentInput = CreateEditor(placeholderText: "添加描述", acceptsReturn: true);
        // The shells place _tagInput, _contentInput and both counters into their grids, so they
        // must be built after those fields are assigned.
        _tagInputShell = CreateNameInputShell();
        _contentInputShell = CreateContentInputShell();

        _noteListPanel = new StackPanel();
        _noteScrollViewer = new ScrollViewer
        {
            Content = _noteListPanel,
            Height = HistoryHeight,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        _confirmButton = CreateActionButton("确认", isPrimary: true);
        var cancelButton = CreateActionButton("取消", isPrimary: false);
        cancelButton.Click += (_, _) => Close();
        // The task is discarded because OnConfirmSafeAsync catches and logs its own exceptions.
        _confirmButton.Click += (_, _) => _ = OnConfirmSafeAsync();
        _tagInput.TextChanged += (_, _) => UpdateEditorState();
        _contentInput.TextChanged += (_, _) => UpdateEditorState();
        // Focus changes also refresh state because UpdateInputBorder picks the active border
        // colour from IsKeyboardFocusWithin.
        _tagInput.GotFocus += (_, _) => UpdateEditorState();
        _tagInput.LostFocus += (_, _) => UpdateEditorState();
        _contentInput.GotFocus += (_, _) => UpdateEditorState();
        _contentInput.LostFocus += (_, _) => UpdateEditorState();

        // BuildWindowBody reads the shells, the scroll viewer and _confirmButton, so it must run
        // after all of them exist.
        WindowContent = BuildWindowBody(cancelButton);
        // Sets counters, borders and the confirm button's enabled look before the window is first
        // shown.
        UpdateEditorState();
        // The constructor cannot await, so the notes are loaded once the window is loaded. Errors
        // only reach the log.
        Loaded += (_, _) => _ = RefreshNotesSafeAsync();
    }

    protected override double GetTitleBarHeight()
        => TitleBarHeight;

    protected override CornerRadius GetWindowCornerRadius()
        => new(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusLg));

    /// <summary>
    /// Stacks the fixed-height content slot above the footer, inside a padded, rounded host border.
    /// </summary>
    private Control BuildWindowBody(FxButton cancelButton)
    {
        var bodyStack = new StackPanel();
        ThemeMetricExtension.SetSpacingMetric(bodyStack, ComponentMetricKeys.MarginSm);

        var contentSlot = new Border
        {
            Height = ContentSlotHeight,
            Child = BuildContentSlot()
        };
        ThemeMetricExtension.SetPaddingMetrics(
            contentSlot,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd);

        bodyStack.Children.Add(contentSlot);
        bodyStack.Children.Add(BuildFooter(cancelButton));

        var host = new Border
        {
            Child = bodyStack
        };
        host.SetBackgroundKey("Brush.SurfaceTertiary");
        ThemeMetricExtension.SetCornerRadiusMetric(host, ComponentMetricKeys.RadiusMd);
        ThemeMetricExtension.SetPaddingMetrics(
            host,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);
        return host;
    }

    /// <summary>
    /// Order top to bottom: name field, content field, the "history below" divider, then the
    /// scrolling history list.
    /// </summary>
    private Control BuildContentSlot()
    {
        var stack = new StackPanel();
        ThemeMetricExtension.SetSpacingMetric(stack, ComponentMetricKeys.MarginMd);

        stack.Children.Add(BuildInputField("便签名称", _tagInputShell));
        stack.Children.Add(BuildInputField("便签内容", _contentInputShell));
        stack.Children.Add(BuildHistoryDivider());
        stack.Children.Add(_noteScrollViewer);
        return stack;
    }

    private static Control BuildInputField(string label, Border inputShell)
    {
        var field = new StackPanel();
        ThemeMetricExtension.SetSpacingMetric(field, ComponentMetricKeys.MarginSm);
        field.Children.Add(CreateBodyText(label, "Brush.TextPrimary", FontWeight.Medium));
        field.Children.Add(inputShell);

        var fieldHost = new Border
        {
            Child = field
        };
        ThemeMetricExtension.SetPaddingMetrics(
            fieldHost,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm);
        return fieldHost;
    }

    /// <summary>
    /// The editor and its counter share one Grid cell. The counter is right-aligned and given right
    /// padding so it lines up inside the editor's horizontal padding.
    /// </summary>
    private Border CreateNameInputShell()
    {
        var root = new Grid();
        ThemeMetricExtension.SetPaddingMetrics(
            _tagInput,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone);
        root.Children.Add(_tagInput);

        var counterHost = new Border
        {
            Child = _tagCounter,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        ThemeMetricExtension.SetPaddingMetrics(
            counterHost,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone);
        root.Children.Add(counterHost);

        return CreateInputShell(root, NameInputHeight);
    }

    private Border CreateContentInputShell()
    {
        var root = new Grid();

        // The 22-pixel bottom padding keeps typed text above the counter, which is bottom-aligned
        // in the same cell.
        _contentInput.Padding = new Thickness(8, 8, 8, 22);

        root.Children.Add(_contentInput);

        var counterHost = new Border
        {
            Child = _contentCounter,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        ThemeMetricExtension.SetPaddingMetrics(
            counterHost,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm);
        root.Children.Add(counterHost);

        return CreateInputShell(root, ContentInputHeight);
    }

    /// <summary>
    /// ClipToBounds keeps any overflow from the editor or counter inside the fixed height.
    /// </summary>
    private static Border CreateInputShell(Control child, double height)
    {
        return new Border
        {
            Height = height,
            ClipToBounds = true,
            Child = child
        };
    }

    private static Control BuildHistoryDivider()
    {
        // The outer star columns stretch the two lines, and the middle Auto column sizes to the
        // label between them.
        var host = new Grid
        {
            Height = 15,
            ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
        };

        var leftLine = CreateDividerLine();
        host.Children.Add(leftLine);
        Grid.SetColumn(leftLine, 0);

        var label = CreateCaptionText("以下为历史记录", "Brush.TextTertiary");
        ThemeMetricExtension.SetMarginMetrics(
            label,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone);
        host.Children.Add(label);
        Grid.SetColumn(label, 1);

        var rightLine = CreateDividerLine();
        host.Children.Add(rightLine);
        Grid.SetColumn(rightLine, 2);
        return host;
    }

    private static Border CreateDividerLine()
    {
        var line = new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        line.SetBackgroundKey("Brush.Divider08");
        return line;
    }

    private Control BuildFooter(FxButton cancelButton)
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        ThemeMetricExtension.SetSpacingMetric(actions, ComponentMetricKeys.MarginMd);
        actions.Children.Add(cancelButton);
        actions.Children.Add(_confirmButton);

        var footer = new Border
        {
            Height = FooterHeight,
            Child = actions
        };
        ThemeMetricExtension.SetPaddingMetrics(
            footer,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        return footer;
    }

    /// <summary>
    /// Multi-line editors wrap and align text to the top, and single-line ones stay on one line and
    /// centred. Colours come from resource keys, so they follow the theme.
    /// </summary>
    private static FxTextBox CreateEditor(string placeholderText, bool acceptsReturn)
    {
        var editor = new FxTextBox
        {
            PlaceholderText = placeholderText,
            AcceptsReturn = acceptsReturn,
            TextWrapping = acceptsReturn ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalContentAlignment = acceptsReturn ? VerticalAlignment.Top : VerticalAlignment.Center,
            Variant = FxTextBoxVariant.Default
        };
        editor.SetBackgroundKey("Brush.SurfaceQuaternary");
        editor.SetBorderBrushKey("Brush.Border04");
        editor.SetForegroundKey("Brush.TextPrimary");
        editor.SetFontSizeKey(FontKeys.Smaller);
        editor.Bind(TextBox.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
        editor.Bind(TextBox.PlaceholderForegroundProperty, new DynamicResourceExtension("Brush.TextTertiary"));
        editor.Bind(TextBox.CaretBrushProperty, new DynamicResourceExtension("Brush.TextActive"));
        // Border thickness and radius are applied once now, and the same callback is registered
        // with BindThemeTokens for the two metric keys it reads.
        ApplyEditorChromeMetrics(editor);
        editor.BindThemeTokens(() =>
        {
            ApplyEditorChromeMetrics(editor);
        },
        ComponentMetricKeys.BorderSm,
        ComponentMetricKeys.RadiusSm);
        return editor;
    }

    private static void ApplyEditorChromeMetrics(FxTextBox editor)
    {
        editor.BorderThickness = new Thickness(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm));
        editor.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
    }

    private static FxButton CreateActionButton(string text, bool isPrimary)
    {
        var button = new FxButton
        {
            Content = text,
            Width = ActionButtonWidth,
            Height = ActionButtonHeight,
            MinWidth = ActionButtonWidth,
            MinHeight = ActionButtonHeight,
            Variant = isPrimary ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Secondary,
            FontWeight = FontWeight.Medium,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        button.SetFontSizeKey(FontKeys.Small);
        button.BindThemeTokens(() =>
        {
            button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
        }, ComponentMetricKeys.RadiusSm);

        // Only the secondary button gets manual hover handling. On exit it restores the base look,
        // whose text colour depends on IsEnabled at that moment.
        if (!isPrimary)
        {
            ApplyBaseButtonAppearance(button);
            button.PointerEntered += (_, _) => button.SetBackgroundKey("Brush.SurfaceHover");
            button.PointerExited += (_, _) => ApplyBaseButtonAppearance(button);
        }

        return button;
    }

    private static void ApplyBaseButtonAppearance(FxButton button)
    {
        button.SetBackgroundKey("Brush.SurfaceButtonBase");
        button.SetForegroundKey(button.IsEnabled ? "Brush.TextPrimary" : "Brush.TextDisable");
    }

    /// <summary>
    /// Recomputes all editor-dependent visuals from the current text, _initialTag and _isSaving.
    /// Nothing else changes these controls except the confirm path.
    /// </summary>
    private void UpdateEditorState()
    {
        var tag = _tagInput.Text ?? string.Empty;
        var content = _contentInput.Text ?? string.Empty;

        // Errors use the raw, untrimmed length, so trailing spaces count toward the limit.
        bool isTagError = tag.Length > NoteTitleMaxLength;
        bool isContentError = content.Length > NoteContentMaxLength;

        _tagInput.IsError = isTagError;
        _contentInput.IsError = isContentError;

        _tagCounter.Text = $"{tag.Length}/{NoteTitleMaxLength}";
        // The name counter is hidden while the name is empty, and the content counter is always
        // shown.
        _tagCounter.IsVisible = tag.Length > 0;
        _contentCounter.Text = $"{content.Length}/{NoteContentMaxLength}";

        _tagCounter.SetForegroundKey(isTagError ? "Brush.StatusError100" : "Brush.TextTertiary");
        _contentCounter.SetForegroundKey(isContentError ? "Brush.StatusError100" : "Brush.TextTertiary");

        UpdateInputBorder(_tagInput, isTagError);
        UpdateInputBorder(_contentInput, isContentError);

        // Both sides are trimmed, so typing only spaces around the stored title does not count as
        // a change.
        var hasTagChange = !string.Equals(tag.Trim(), _initialTag, StringComparison.Ordinal);
        var hasContent = !string.IsNullOrWhiteSpace(content);
        // Example: the stored title is "AB", the name is "AB " and the content is blank. The name
        // is unchanged and there is no content, so confirm stays off. With "ABCDE" as the name,
        // confirm is off whatever the content.
        var canConfirm = !_isSaving && !isTagError && !isContentError && (hasTagChange || hasContent);

        // Editors are locked during a save so the text being written cannot change under it.
        _tagInput.IsEnabled = !_isSaving;
        _contentInput.IsEnabled = !_isSaving;
        _confirmButton.IsEnabled = canConfirm;
        _confirmButton.Variant = canConfirm ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Secondary;
        _confirmButton.SetBackgroundKey(canConfirm
            ? "Brush.SurfaceButtonBrand"
            : "Brush.SurfaceButtonBase");
        _confirmButton.SetForegroundKey(canConfirm
            ? "Brush.TextPrimary"
            : "Brush.TextDisable");
    }

    /// <summary>
    /// Priority is error colour first, then the active colour while focus is inside the editor,
    /// then the default border.
    /// </summary>
    private static void UpdateInputBorder(FxTextBox editor, bool isError)
    {
        var borderKey = isError
            ? "Brush.StatusError100"
            : editor.IsKeyboardFocusWithin
                ? "Brush.BorderActive"
                : "Brush.Border04";
        editor.SetBorderBrushKey(borderKey);
    }

    private async Task OnConfirmSafeAsync()
    {
        // _isSaving is set before the first await, so a second click that arrives while a save is
        // pending returns here.
        if (!_confirmButton.IsEnabled || _isSaving) return;

        _isSaving = true;
        // Locks the editors and button before awaiting anything.
        UpdateEditorState();
        try
        {
            await OnConfirmAsync();
        }
        catch (Exception ex)
        {
            // The user gets no message on failure. The finally block still unlocks the window.
            LogHelper.Quote.LogError($"[NoteWindow] Confirm failed: {ex}");
        }
        finally
        {
            _isSaving = false;
            UpdateEditorState();
        }
    }

    private async Task RefreshNotesSafeAsync()
    {
        try
        {
            await RefreshNotesAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[NoteWindow] Refresh failed: {ex}");
        }
    }

    /// <summary>
    /// Deletes by NoteId, then reloads the whole list. It does not check _isSaving, and failures
    /// are only logged.
    /// </summary>
    private async Task DeleteNoteSafeAsync(NoteDataModel note)
    {
        try
        {
            await _noteService.DeleteNoteAsync(note.NoteId);
            await RefreshNotesAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[NoteWindow] Delete failed: {ex}");
        }
    }

    private async Task OnConfirmAsync()
    {
        // Both values are trimmed before saving, so surrounding whitespace never reaches the
        // service.
        var content = _contentInput.Text?.Trim() ?? string.Empty;
        var tag = _tagInput.Text?.Trim() ?? string.Empty;
        var tagChanged = !string.Equals(tag, _initialTag, StringComparison.Ordinal);

        // 敏感词校验
        var warn = await SensitiveWordCheckClient.CheckAsync(SensitiveWordCheckAppId.TrendNoteEditing, tag + content);
        // The window may have been closed while the check was awaited. If it is no longer visible,
        // nothing is saved.
        if (!IsVisible) return;
        // Any non-empty warning is shown as a three-second toast and saving stops. The editors
        // keep their text so the user can revise it.
        if (!string.IsNullOrEmpty(warn))
        {
            ToastService.ShowWarning(warn, FigmaIconKeys.CommonWarning24, 3000);
            return;
        }

        // The title is written only when it differs from the baseline. Clearing a stored "AB"
        // sends an empty string, and changing it to "ABC" sends "ABC".
        if (tagChanged)
        {
            await _noteService.SetSpareTitleAsync(_security, tag);
        }

        // A note is added only when the trimmed content is non-empty, so a title-only edit saves
        // no entry.
        if (!string.IsNullOrEmpty(content))
        {
            // New entries carry an empty Title with IsSpareTitle set. Both timestamps are the same
            // local time.
            var newNote = new NoteDataModel
            {
                Security = _security,
                SecurityName = ResolveSecurityDisplayName(_security),
                Title = string.Empty,
                IsSpareTitle = true,
                Content = content,
                CreatedTime = DateTime.Now,
                UpdatedTime = DateTime.Now
            };
            await _noteService.AddNoteAsync(newNote);
        }

        // The baseline is re-read from the service rather than copied from the input, so the
        // editor shows what the service reports. Setting the text fires TextChanged, which
        // refreshes the state.
        _initialTag = _noteService.GetNoteTitle(_security).Trim();
        _tagInput.Text = _initialTag;
        _contentInput.Text = string.Empty;

        await RefreshNotesAsync();
    }

    /// <summary>
    /// Replaces _notes with the service result, then rebuilds the panel from scratch. If the fetch
    /// throws, _notes is already cleared but the panel still shows the old items.
    /// </summary>
    private async Task RefreshNotesAsync()
    {
        _notes.Clear();
        _notes.AddRange(await _noteService.GetNotesAsync(_security));
        _noteListPanel.Children.Clear();

        // CreatedTime descending puts the newest entry at the top.
        foreach (var note in _notes.OrderByDescending(note => note.CreatedTime))
        {
            _noteListPanel.Children.Add(CreateNoteItem(note));
        }
    }

    /// <summary>
    /// Three rows of 18, 2 and 18: the time and delete button on top, a 2-pixel gap, then the
    /// content line. Each delete button captures its own note.
    /// </summary>
    private Control CreateNoteItem(NoteDataModel note)
    {
        var itemHost = new Grid
        {
            RowDefinitions = new RowDefinitions("18,2,18")
        };

        var topBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        // The time is shown to the minute on a 24-hour clock, using the local culture's date
        // separators.
        var timeLabel = CreateBodyText(note.CreatedTime.ToString("yyyy/MM/dd HH:mm"), "Brush.TextTertiary");
        topBar.Children.Add(timeLabel);

        var deleteButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            IconKey = FigmaIconKeys.CommonDelete24,
            IconSize = DeleteIconSize,
            Width = DeleteButtonSize,
            Height = DeleteButtonSize,
            MinWidth = DeleteButtonSize,
            MinHeight = DeleteButtonSize,
            Padding = new Thickness(1),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(deleteButton, "删除便签记录");
        deleteButton.Click += (_, _) => _ = DeleteNoteSafeAsync(note);
        topBar.Children.Add(deleteButton);
        Grid.SetColumn(deleteButton, 1);

        itemHost.Children.Add(topBar);
        Grid.SetRow(topBar, 0);

        // A null Content shows as empty. Long text stays on one line and ends with an ellipsis.
        var contentLabel = CreateBodyText(note.Content ?? string.Empty, "Brush.TextPrimary");
        contentLabel.MaxLines = 1;
        contentLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        contentLabel.TextWrapping = TextWrapping.NoWrap;
        itemHost.Children.Add(contentLabel);
        Grid.SetRow(contentLabel, 2);

        var item = new Border
        {
            Height = HistoryItemHeight,
            Child = itemHost
        };
        ThemeMetricExtension.SetPaddingMetrics(
            item,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm);
        return item;
    }

    /// <summary>
    /// Shared body style: the Smaller font size with an 18 line height and vertical centring. It is
    /// used for labels, counters and history rows.
    /// </summary>
    private static TextBlock CreateBodyText(
        string text,
        string foregroundKey,
        FontWeight fontWeight = FontWeight.Normal)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            FontWeight = fontWeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetForegroundKey(foregroundKey);
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        textBlock.Bind(
            TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height18));
        return textBlock;
    }

    /// <summary>
    /// The same as body text but with the Smallest font size and a 15 line height, sized for the
    /// 15-pixel divider row.
    /// </summary>
    private static TextBlock CreateCaptionText(string text, string foregroundKey)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetForegroundKey(foregroundKey);
        textBlock.SetFontSizeKey(FontKeys.Smallest);
        textBlock.Bind(
            TextBlock.LineHeightProperty,
            new DynamicResourceExtension(LineHeightKeys.Height15));
        return textBlock;
    }

    /// <summary>
    /// Static because the base constructor argument calls it before the instance exists. It returns
    /// the looked-up name when that is not blank, otherwise the code's string form.
    /// </summary>
    private static string ResolveSecurityDisplayName(Security security)
    {
        var securityName = ServiceBase.Instruments.CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
        if (!string.IsNullOrWhiteSpace(securityName))
            return securityName;

        return security.Code.ToString();
    }
}

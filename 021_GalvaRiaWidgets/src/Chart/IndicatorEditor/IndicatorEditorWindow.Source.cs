/*
 * Builds the indicator editor's source pane and drives its code completion. The pane is a header
 * strip above a text editor, with three overlay popups added beside the editor: a completion list,
 * a description panel and a parameter hint. Key and text input handlers on the editor see input
 * before the TextBox handles it, so they can move, commit or dismiss completion or block edits.
 * Completion refreshes are posted to the dispatcher under a version counter, so only the latest
 * request runs. Each refresh reads the token before the caret, filters the function definitions by
 * it, and opens the list just below the caret rectangle.
 */
namespace GalvaRia.Widgets.Chart.IndicatorEditor;

using System.Text.Json;

using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;

partial class IndicatorEditorWindow
{
    /// <summary>
    /// 构建指标源码编辑区。
    /// </summary>
    /// <param name="model">指标模型。</param>
    /// <param name="canEdit">是否允许编辑。</param>
    /// <returns>源码编辑区。</returns>
    private Control BuildSourcePane(IndicatorModel model, bool canEdit)
    {
        // This runs while _sourceEditor still refers to any previous editor, before the new editor
        // is assigned to the field below.
        DetachSourceEditorEvents();

        // The rows give a 34-pixel header tab, a 2-pixel row that holds no child and acts as a
        // gap, and the remaining height for the code area.
        FxGrid root = new()
        {
            RowDefinitions = new RowDefinitions("34,2,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        FxBorder editorTab = new()
        {
            Child = CreateMetadataLabel("源码编辑"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        BorderExtension.SetBackgroundKey(editorTab, DocumentTabAddNormalBackgroundBrushKey);
        editorTab.Padding = new Thickness(14, 8, 14, 8);
        Grid.SetRow(editorTab, 0);
        root.Children.Add(editorTab);

        FxGrid codeHost = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ClipToBounds = true
        };
        // Read-only state and undo both come from CanModifyIndicator(canEdit, _isLocked). A locked
        // or non-editable indicator therefore gets a read-only editor that keeps no undo history.
        _sourceEditor = new IndicatorSourceEditor
        {
            Text = IndicatorSourceCodeResolver.DisplayText(model),
            PlaceholderText = DefaultSource,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            IsReadOnly = !CanModifyIndicator(canEdit, _isLocked),
            IsUndoEnabled = CanModifyIndicator(canEdit, _isLocked),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            LineHeight = SourceCodeLineHeight
        };
        ControlExtension.SetFontSizeKey(_sourceEditor, FontKeys.Small);
        // The numeric size behind FontKeys.Small is cached next to the key binding, so the current
        // editor font size can be read without resolving the resource again.
        _sourceEditorFontSize = Themes.Fonts[FontKeys.Small];
        TextBoxExtension.SetForegroundKey(_sourceEditor, "Brush.TextPrimary");
        // These brushes are bound as dynamic resources, so the selection, caret and placeholder
        // colours follow theme changes at run time.
        _sourceEditor.Bind(TextBox.SelectionBrushProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
        _sourceEditor.Bind(TextBox.SelectionForegroundBrushProperty, new DynamicResourceExtension("Brush.TextOnColor"));
        _sourceEditor.Bind(TextBox.CaretBrushProperty, new DynamicResourceExtension("Brush.TextActive"));
        _sourceEditor.Bind(TextBox.PlaceholderForegroundProperty, new DynamicResourceExtension("Brush.TextTertiary"));
        TextBoxExtension.SetBackgroundKey(_sourceEditor, "Brush.Transparent");
        ControlExtension.SetBorderBrushKey(_sourceEditor, "Brush.Transparent");
        _sourceEditor.BorderThickness = new Thickness(0);
        _sourceEditor.CornerRadius = new CornerRadius(0);
        _sourceEditor.Padding = new Thickness(0, 14, 0, 0);
        _sourceEditor.TextChanged += OnSourceTextChanged;
        _sourceEditor.PointerWheelChanged += OnSourceEditorPointerWheelChanged;
        // Tunnel routing lets these handlers run before the TextBox's own handling. That way
        // Enter, Tab and the arrow keys can be taken over while completion is open. Passing true
        // also delivers events that are already marked handled.
        _sourceEditor.AddHandler(InputElement.KeyDownEvent, OnSourceEditorKeyDown, RoutingStrategies.Tunnel, true);
        _sourceEditor.AddHandler(InputElement.TextInputEvent, OnSourceEditorTextInput, RoutingStrategies.Tunnel, true);
        _sourceEditor.AddHandler(InputElement.PointerMovedEvent, OnSourceEditorPointerMoved, RoutingStrategies.Tunnel, true);
        // PointerExited is a direct routed event, so it is registered with Direct routing and not
        // with Tunnel routing.
        _sourceEditor.AddHandler(InputElement.PointerExitedEvent, OnSourceEditorPointerExited, RoutingStrategies.Direct, true);
        _sourceEditor.TemplateApplied += OnSourceEditorTemplateApplied;
        codeHost.Children.Add(_sourceEditor);
        // The popups are added to the same codeHost grid as the editor, so they share its lifetime
        // in the visual tree.
        BuildSourceCompletionPopup(codeHost);
        Grid.SetRow(codeHost, 2);
        root.Children.Add(codeHost);

        // The hover index is built from the text just loaded into the editor, so it matches the
        // initial content.
        _sourceHoverIndex = IndicatorSourceSyntaxHighlighter.BuildHoverIndex(_sourceEditor.Text);
        FxBorder paneBorder = new()
        {
            Child = root,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ClipToBounds = true,
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(8)
        };
        BorderExtension.SetBorderBrushKey(paneBorder, "Brush.Border04");
        BorderExtension.SetBackgroundKey(paneBorder, "Brush.SurfaceSecondary");
        return paneBorder;
    }

    /// <summary>
    /// 构建源码补全弹层。
    /// </summary>
    /// <param name="codeHost">代码区域外层容器。</param>
    private void BuildSourceCompletionPopup(Panel codeHost)
    {
        // Every popup built here uses the editor either as its placement target or for the events
        // it serves, so nothing is built without one.
        if (_sourceEditor is null)
        {
            return;
        }

        // The list uses single selection, because keyboard navigation and commit always act on one
        // selected candidate.
        _sourceCompletionList = new FxListBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(0),
            SelectionMode = SelectionMode.Single,
            ItemConfig = new FxItemConfig
            {
                SelectedBackgroundKey = DocumentTabActiveBackgroundBrushKey,
                SelectedHoverBackgroundKey = DocumentTabActiveBackgroundBrushKey,
                HeightKey = LineHeightKeys.Height24,
                PaddingXKey = ComponentMetricKeys.PaddingXs,
                PaddingYKey = ComponentMetricKeys.PaddingNone
            },
            ItemTemplate = new FuncDataTemplate<IndicatorSourceCompletionCandidate>((candidate, _) => candidate is null ? new FxBorder() : CreateSourceCompletionItem(candidate))
        };
        ListBoxExtension.SetBackgroundKey(_sourceCompletionList, "Brush.Transparent");
        ControlExtension.SetBorderBrushKey(_sourceCompletionList, "Brush.Transparent");
        _sourceCompletionList.BorderThickness = new Thickness(0);
        ThemeMetricExtension.SetPaddingMetrics(_sourceCompletionList, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
        _sourceCompletionList.AddHandler(InputElement.PointerReleasedEvent, OnSourceCompletionPointerReleased, RoutingStrategies.Bubble, true);
        _sourceCompletionList.AddHandler(InputElement.PointerMovedEvent, OnSourceCompletionPointerMoved, RoutingStrategies.Bubble, true);
        _sourceCompletionList.SelectionChanged += OnSourceCompletionSelectionChanged;
        FxBorder listHost = new()
        {
            Child = _sourceCompletionList,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        ThemeMetricExtension.SetPaddingMetrics(listHost, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.RadiusMd, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.RadiusMd);
        _sourceCompletionSurface = new FxBorder
        {
            Width = SourceCompletionPopupWidth,
            MaxHeight = SourceCompletionPopupMaxHeight,
            ClipToBounds = true,
            Child = listHost
        };
        BorderExtension.SetBackgroundKey(_sourceCompletionSurface, "Brush.SurfaceTertiary");
        BorderExtension.SetBorderBrushKey(_sourceCompletionSurface, "Brush.Border04");
        ThemeMetricExtension.SetBorderThicknessMetric(_sourceCompletionSurface, ComponentMetricKeys.BorderXs);
        ThemeMetricExtension.SetCornerRadiusMetric(_sourceCompletionSurface, ComponentMetricKeys.RadiusMd);
        _sourceCompletionDescriptionSurface = CreateSourceCompletionDescriptionSurface();
        // The description popup is anchored to the window and not to the editor. It opens beside
        // the window's right edge, and FlipX moves it to the left side when there is no room.
        _sourceCompletionDescriptionPopup = new FxPopup
        {
            Child = _sourceCompletionDescriptionSurface,
            PlacementTarget = this,
            Placement = PlacementMode.RightEdgeAlignedTop,
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideY
                                             | PopupPositionerConstraintAdjustment.SlideX
                                             | PopupPositionerConstraintAdjustment.FlipX
                                             | PopupPositionerConstraintAdjustment.ResizeY,
            ShouldUseOverlayLayer = true
        };
        // The parameter hint sits just below the editor, 2 pixels down. FlipY moves it above when
        // space runs out.
        _sourceParameterHintPopup = new FxPopup
        {
            PlacementTarget = _sourceEditor,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.FlipY
                                             | PopupPositionerConstraintAdjustment.SlideX
                                             | PopupPositionerConstraintAdjustment.SlideY
                                             | PopupPositionerConstraintAdjustment.ResizeY,
            ShouldUseOverlayLayer = true,
            VerticalOffset = 2
        };
        // PlacementRect is set to the caret rectangle at refresh time. With a BottomLeft anchor
        // and BottomRight gravity, the list opens under the caret and grows to the right, and
        // FlipY puts it above the caret near the bottom edge. Light dismiss closes it on a click
        // outside.
        _sourceCompletionPopup = new FxPopup
        {
            Child = _sourceCompletionSurface,
            PlacementTarget = _sourceEditor,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementAnchor = PopupAnchor.BottomLeft,
            PlacementGravity = PopupGravity.BottomRight,
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.FlipY
                                             | PopupPositionerConstraintAdjustment.SlideX
                                             | PopupPositionerConstraintAdjustment.ResizeY,
            IsLightDismissEnabled = true,
            ShouldUseOverlayLayer = true,
            VerticalOffset = 2
        };
        _sourceCompletionPopup.Opened += OnSourceCompletionPopupOpened;
        _sourceCompletionPopup.Closed += OnSourceCompletionPopupClosed;
        codeHost.Children.Add(_sourceCompletionPopup);
        codeHost.Children.Add(_sourceCompletionDescriptionPopup);
        codeHost.Children.Add(_sourceParameterHintPopup);
    }

    /// <summary>
    /// 安排源码补全刷新。
    /// </summary>
    private void ScheduleSourceCompletionRefresh()
    {
        // Each call takes a new version number. For example, three quick keystrokes post callbacks
        // for versions 5, 6 and 7. Only the callback holding 7 still matches the field, so only
        // that one refreshes.
        int version = ++_sourceCompletionRefreshVersion;
        // Input priority makes the refresh run after the pending text change has been applied to
        // the editor.
        Dispatcher.UIThread.Post(() =>
        {
            if (version == _sourceCompletionRefreshVersion)
            {
                RefreshSourceCompletion();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// 刷新源码补全列表。
    /// </summary>
    private void RefreshSourceCompletion()
    {
        // Completion is hidden whenever a condition fails. The editor must be focused and
        // editable, the model modifiable, and the selection empty. No completion is being applied
        // and the editor is not being restored, which stops the text changes those cause from
        // reopening the list. There must also be a token before the caret.
        if (_sourceEditor is null || _sourceCompletionPopup is null || _sourceCompletionList is null || _isApplyingSourceCompletion || _isRestoringEditor || _sourceEditor.IsReadOnly || !_sourceEditor.IsKeyboardFocusWithin || _sourceEditor.SelectionStart != _sourceEditor.SelectionEnd || !CanModifyCurrentModel() || !IndicatorSourceCompletion.TryGetTokenBeforeCaret(_sourceEditor.Text, _sourceEditor.CaretIndex, out IndicatorSourceCompletionToken token))
        {
            HideSourceCompletion();
            return;
        }

        // Candidates come from every known function definition, filtered by the text of the token
        // before the caret.
        IReadOnlyList<IndicatorSourceCompletionCandidate> candidates = IndicatorSourceCompletion.BuildCandidates(_functionDefinitionMap.Values, token.Text);
        // If the caret rectangle cannot be measured, the popup has no position, so it stays hidden
        // even when candidates exist.
        if (candidates.Count == 0 || !TryGetSourceCaretRect(out Rect caretRect))
        {
            HideSourceCompletion();
            return;
        }

        // The token and candidate list are stored so a later commit knows which text range to
        // replace and which items were offered.
        _sourceCompletionToken = token;
        _sourceCompletionCandidates = candidates;
        // The parameter hint is closed first so the two popups never overlap below the caret.
        HideSourceParameterHint();
        _sourceCompletionList.ItemsSource = candidates;
        // The first candidate is preselected, so Enter or Tab can commit it without any arrow key.
        _sourceCompletionList.SelectedIndex = 0;
        // The rectangle is in editor coordinates, which matches the popup's PlacementTarget.
        _sourceCompletionPopup.PlacementRect = caretRect;
        _sourceCompletionPopup.IsOpen = true;
        // The description is updated after the popup opens, so it describes the candidate selected
        // just above.
        UpdateSourceCompletionDescription();
    }

    /// <summary>
    /// 创建源码补全条目。
    /// </summary>
    /// <param name="candidate">补全候选。</param>
    /// <returns>条目控件。</returns>
    private static Control CreateSourceCompletionItem(IndicatorSourceCompletionCandidate candidate)
    {
        IndicatorFunctionDefinition definition = candidate.Definition;
        // The three columns hold the icon and name, the short definition in the stretching middle
        // column, and the category tag at the right edge.
        FxGrid root = new()
        {
            Height = SourceCompletionItemHeight,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        ThemeMetricExtension.SetColumnSpacingMetric(root, ComponentMetricKeys.GapSm);

        // Fixed widths of 20 and 84 keep names aligned across rows. Names that are too long are
        // cut with an ellipsis by CreateSourceCompletionText.
        FxGrid leftGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("20,84"),
            VerticalAlignment = VerticalAlignment.Center
        };
        ThemeMetricExtension.SetColumnSpacingMetric(leftGrid, ComponentMetricKeys.GapXs);
        FxTextBlock icon = new()
        {
            Text = string.Equals(definition.Category, SourceCompletionColorCategory, StringComparison.Ordinal) ? "●" : "ƒx",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(icon, FontKeys.Smallest);
        TextBlockExtension.SetForegroundKey(icon, DocumentTabActionIconBrushKey);
        leftGrid.Children.Add(icon);

        FxTextBlock name = CreateSourceCompletionText(definition.Name, "Brush.TextPrimary");
        Grid.SetColumn(name, 1);
        leftGrid.Children.Add(name);
        root.Children.Add(leftGrid);

        // The short definition goes into the stretching middle column of root, not into leftGrid,
        // so it takes whatever width the name block and tag leave.
        FxTextBlock define = CreateSourceCompletionText(definition.ShortDefine, "Brush.TextTertiary");
        Grid.SetColumn(define, 1);
        root.Children.Add(define);

        FxTag category = CreateSourceCompletionCategoryTag(definition.Category);
        Grid.SetColumn(category, 2);
        root.Children.Add(category);
        return root;
    }

    /// <summary>
    /// 创建源码补全分类标签。
    /// </summary>
    /// <param name="category">函数分类。</param>
    /// <returns>分类标签。</returns>
    private static FxTag CreateSourceCompletionCategoryTag(string category)
    {
        FxTag tag = new()
        {
            Variant = FxTagVariant.Label14,
            Content = string.IsNullOrWhiteSpace(category) ? "其他函数" : category,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            IsTabStop = false
        };
        ContentControlExtension.SetForegroundKey(tag, "Brush.Primary1");
        ContentControlExtension.SetBackgroundKey(tag, "Brush.Primary10");
        ContentControlExtension.SetBorderBrushKey(tag, "Brush.Transparent");
        return tag;
    }

    /// <summary>
    /// 创建源码补全文本。
    /// </summary>
    /// <param name="text">文本。</param>
    /// <param name="foregroundKey">颜色键。</param>
    /// <returns>文本控件。</returns>
    private static FxTextBlock CreateSourceCompletionText(string text, string foregroundKey)
    {
        FxTextBlock textBlock = new()
        {
            Text = text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smallest);
        TextBlockExtension.SetForegroundKey(textBlock, foregroundKey);
        return textBlock;
    }

    /// <summary>
    /// 获取源码编辑器插入符相对包裹控件的位置。
    /// </summary>
    /// <param name="caretRect">插入符矩形。</param>
    /// <returns>是否成功获取。</returns>
    private bool TryGetSourceCaretRect(out Rect caretRect)
    {
        // The out value is set to the default rectangle first, so every false return leaves it
        // defined.
        caretRect = default;
        // The text presenter's layout supplies the caret geometry, so without a presenter or
        // layout no rectangle can be computed.
        if (_sourceEditor is null || _sourceEditorTextPresenter?.TextLayout is null)
        {
            return false;
        }

        // Null text counts as length zero. The caret is clamped to the range 0 to the text length,
        // so a caret index of 12 on 10 characters measures position 10.
        int textLength = _sourceEditor.Text?.Length ?? 0;
        int caretIndex = Math.Clamp(_sourceEditor.CaretIndex, 0, textLength);
        // HitTestTextPosition returns a rectangle in presenter coordinates. Only its position is
        // translated into editor coordinates, because the popup is placed relative to the editor.
        Rect textLayoutRect = _sourceEditorTextPresenter.TextLayout.HitTestTextPosition(caretIndex);
        Point? offset = _sourceEditorTextPresenter.TranslatePoint(textLayoutRect.Position, _sourceEditor);
        if (offset is null)
        {
            return false;
        }

        // The width is raised to at least 1 because a caret position can measure zero wide, and a
        // zero-width placement rectangle is avoided.
        caretRect = new Rect(offset.Value, new Size(Math.Max(1, textLayoutRect.Width), textLayoutRect.Height));
        return true;
    }

    /// <summary>
    /// 处理源码编辑器按键。
    /// </summary>
    /// <param name="sender">事件源。</param>
    /// <param name="e">事件参数。</param>
    private void OnSourceEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // In a read-only editor, keys that would change text are marked handled so the TextBox
        // ignores them. Any open completion is closed.
        if (_sourceEditor?.IsReadOnly == true
            && IndicatorSourceEditor.IsReadOnlyMutationKey(e.Key, e.KeyModifiers))
        {
            HideSourceCompletion();
            e.Handled = true;
            return;
        }

        // With no completion open, only Escape is acted on here, and it closes the parameter hint.
        // All other keys reach the TextBox unchanged.
        if (_sourceCompletionPopup?.IsOpen != true || _sourceCompletionList is null)
        {
            if (e.Key == Key.Escape)
            {
                HideSourceParameterHint();
            }
            return;
        }

        switch (e.Key)
        {
            // Navigation and commit keys are marked handled. Otherwise the TextBox would also move
            // the caret or insert a newline or tab.
            case Key.Down:
                MoveSourceCompletionSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveSourceCompletionSelection(-1);
                e.Handled = true;
                break;
            case Key.Tab:
            case Key.Enter:
                // Null is passed because a key commit carries no typed character to append after
                // the inserted name.
                ApplySelectedSourceCompletion(null);
                e.Handled = true;
                break;
            case Key.Escape:
                HideSourceCompletion();
                e.Handled = true;
                break;
            // Caret movement keys close the list but are left unhandled, so the caret still moves.
            case Key.Left:
            case Key.Right:
            case Key.Home:
            case Key.End:
                HideSourceCompletion();
                break;
        }
    }

    /// <summary>
    /// 处理源码编辑器输入，选择器打开时优先应用当前补全。
    /// </summary>
    /// <param name="sender">事件源。</param>
    /// <param name="e">事件参数。</param>
    private void OnSourceEditorTextInput(object? sender, TextInputEventArgs e)
    {
        // An empty input string is ignored, leaving the event to the TextBox's normal handling.
        if (_sourceEditor is null || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // Input is consumed without effect when the editor is read-only or the model cannot be
        // modified, so no text reaches the TextBox.
        if (_sourceEditor.IsReadOnly || !CanModifyCurrentModel())
        {
            e.Handled = true;
            return;
        }

        // Typing cancels any pending or visible function tooltip, so it does not stay over text
        // being edited.
        CancelPendingSourceFunctionToolTip();
        HideSourceFunctionToolTip();
        // A commit character is handed to ApplySelectedSourceCompletion, and the event is marked
        // handled so the TextBox does not insert it a second time. If the commit fails, input
        // falls through to the checks below.
        if (_sourceCompletionPopup?.IsOpen == true
            && IndicatorSourceCompletion.ShouldCommitOnTextInput(e.Text)
            && ApplySelectedSourceCompletion(e.Text))
        {
            e.Handled = true;
            return;
        }

        // A dismiss character closes the list but is still inserted by the TextBox, because the
        // event stays unhandled.
        if (_sourceCompletionPopup?.IsOpen == true
            && IndicatorSourceCompletion.ShouldDismissOnTextInput(e.Text))
        {
            HideSourceCompletion();
        }

        // When the helper inserts the parenthesis pair itself, the event is marked handled so the
        // TextBox does not add another "(".
        if (string.Equals(e.Text, "(", StringComparison.Ordinal) && TryInsertAutoClosingParenthesis())
        {
            e.Handled = true;
        }
    }
}

/*
 * Builds and maintains the property side panel of the indicator editor window: category combo
 * boxes, editing-state styling of metadata editors, and a scrollable list of warning (notice)
 * entries. Clicking an entry moves the source editor to the entry's line. Category options are
 * assembled from a default entry, the catalog's custom group names and the current selection,
 * deduplicated after trimming. Warning entries share their selection, hover, attachment and
 * scroll-viewer state through local variables captured by closures in BuildWarningProperties.
 * RefreshWarningProperties swaps a rebuilt panel into the host and keeps its visibility.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor
{
    /// <summary>独立指标源码编辑窗口。</summary>
    internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
    {
        /// <summary>
        /// Creates the combo box for one property row. When canEdit is false the control is
        /// disabled and starts with the disabled text brush. Height, MinHeight and MaxHeight are
        /// all pinned to 30 so the row height cannot change with content, while Width is NaN so the
        /// stretch alignment decides the width.
        /// </summary>
        private static FxComboBox CreatePropertyComboBox(
            string value,
            IReadOnlyList<string> options,
            bool canEdit)
        {
            var comboBox = new FxComboBox
            {
                ItemsSource = options,
                SelectedItem = value,
                IsEnabled = canEdit,
                Variant = FxComboBoxVariant.TextMedium,
                ItemVariant = FxItemVariant.Default,
                Size = GalvaRiaControlSize.Medium,
                Width = double.NaN,
                Height = 30,
                MinHeight = 30,
                MaxHeight = 30,
                DropDownVerticalOffset = 2,
                DropDownUsesOverlayLayer = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            // 下拉菜单面板（背景/描边/厚度/圆角/阴影）
            comboBox.SetDropDownBackgroundKey("Brush.Menu.Background");
            comboBox.SetDropDownBorderBrushKey("Brush.Border12");
            comboBox.SetDropDownBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            comboBox.SetDropDownCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            comboBox.SetDropDownBoxShadowKey("Shadow.Lg.BoxShadow");
            // 属性编辑控件背景/边框/内边距/圆角的绑定
            comboBox.SetBackgroundKey(DocumentTabAddNormalBackgroundBrushKey);
            // The foreground is chosen once here; ApplyPropertyComboBoxEditingState sets it again
            // whenever the editable state changes later.
            comboBox.SetForegroundKey(canEdit ? "Brush.TextPrimary" : "Brush.TextDisable");
            comboBox.SetBorderBrushKey("Brush.Border04");
            comboBox.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            comboBox.SetPaddingMetrics(
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingLg,
                ComponentMetricKeys.PaddingNone);
            // The drop-down width is capped at 199 independently of the width the box itself
            // receives from layout.
            comboBox.MaxDropDownWidth = 199;
            comboBox.AlignWiderDropDownToLeftEdge = true;
            comboBox.BindThemeTokens(
                () => comboBox.CornerRadius = new CornerRadius(
                    ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)),
                ComponentMetricKeys.RadiusSm);
            return comboBox;
        }

        /// <summary>
        /// Builds the category list for the combo box. A non-editable model gets a one-item list
        /// holding only its normalized category. Otherwise the list starts with DefaultCategory,
        /// then adds each catalog group name after trimming, skipping ordinal duplicates, and
        /// finally appends the selected category if it is not already present. Example: groups ["
        /// A", "A", ""] with selection "B" give [DefaultCategory, "A", "B"], because "" normalizes
        /// to DefaultCategory and is dropped as a duplicate.
        /// </summary>
        private IReadOnlyList<string> GetIndicatorCategoryOptions(
            IndicatorModel? model,
            bool canEdit,
            string? selectedCategory = null)
        {
            // An explicit selectedCategory takes priority over the model's stored category; if
            // both are null or blank, the result is DefaultCategory.
            var selected = NormalizeIndicatorCategory(selectedCategory ?? model?.Category);
            if (!canEdit)
            {
                return new[] { selected };
            }

            var categories = new List<string> { DefaultCategory };
            var exists = new HashSet<string>(StringComparer.Ordinal)
            {
                DefaultCategory
            };
            // Without a catalog service, only the default category and the selected category are
            // offered.
            if (_catalogService != null)
            {
                foreach (var categoryName in _catalogService.GetCustomIndicatorGroupLayout().GroupNames)
                {
                    var normalized = NormalizeIndicatorCategory(categoryName);
                    // HashSet.Add returns false for a name already seen, so the first occurrence
                    // keeps its position and catalog order is preserved.
                    if (!exists.Add(normalized))
                    {
                        continue;
                    }

                    categories.Add(normalized);
                }
            }

            // Appending the selection last keeps a category that is not among the catalog groups
            // selectable instead of leaving the combo with no matching item.
            if (exists.Add(selected))
            {
                categories.Add(selected);
            }

            return categories;
        }

        /// <summary>
        /// Maps null, empty or whitespace-only input to DefaultCategory and otherwise trims
        /// surrounding whitespace, so "  Trend " and "Trend" compare as the same category.
        /// </summary>
        private static string NormalizeIndicatorCategory(string? category)
        {
            return string.IsNullOrWhiteSpace(category)
                ? DefaultCategory
                : category.Trim();
        }

        /// <summary>
        /// Reloads the category items while keeping the current choice. It returns early when there
        /// is no editor or model, or when the model cannot be edited, so read-only models keep
        /// their one-item list.
        /// </summary>
        private void RefreshIndicatorCategoryOptions()
        {
            if (_categoryEditor == null || _currentModel == null || !CanEditCurrentModel())
            {
                return;
            }

            // The combo's current selection wins over the model's saved category, so an unsaved
            // category change survives the refresh.
            var selectedCategory = NormalizeIndicatorCategory(
                _categoryEditor.SelectedItem as string ?? _currentModel.Category);
            var options = GetIndicatorCategoryOptions(
                _currentModel,
                canEdit: true,
                selectedCategory: selectedCategory);
            // The flag marks the following ItemsSource and SelectedItem assignments as a
            // programmatic sync. The finally block clears it even if an assignment throws.
            _isSyncingCategorySelection = true;
            try
            {
                _categoryEditor.ItemsSource = options;
                _categoryEditor.SelectedItem = selectedCategory;
            }
            finally
            {
                _isSyncingCategorySelection = false;
            }
        }

        /// <summary>
        /// Builds the scrollable list of warning conditions for a model. With no notices, it
        /// returns a scroll viewer holding a single hint label. Otherwise each notice becomes a
        /// button showing its name and source line. Clicking the button highlights it, scrolls the
        /// list so the button's top reaches the top of the viewport, and moves the source editor to
        /// the notice's line.
        /// </summary>
        private Control BuildWarningProperties(IndicatorModel model)
        {
            var content = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            content.SetSpacingMetric(ComponentMetricKeys.GapSm);
            // The margin comes from metrics: PaddingLg on the left, right and bottom, and
            // PaddingMd on top.
            content.BindThemeTokens(() => content.Margin = new Thickness(
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingLg),
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingMd),
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingLg),
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingLg)),
                ComponentMetricKeys.PaddingLg);
            // A null model or a null notice list is treated as an empty list.
            var notices = model?.NoticeFunctions ?? new List<IndicatorNoticeModel>();
            if (notices.Count == 0)
            {
                var empty = CreateMetadataLabel("暂无预警信息");
                empty.TextWrapping = TextWrapping.Wrap;
                empty.SetForegroundKey("Brush.TextSecondary");
                content.Children.Add(empty);

                // The empty case returns before any attach handlers or per-entry state are
                // created.
                var emptyScroll = new FxScrollViewer
                {
                    Content = content,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                return emptyScroll;
            }

            // The editor instance and its text are captured at build time. A later click compares
            // against both to detect a replaced editor or edited source.
            var sourceEditor = _sourceEditor;
            var sourceAtBuild = sourceEditor?.Text;
            FxButton? selectedButton = null;
            FxButton? hoveredButton = null;
            var isAttached = false;
            FxScrollViewer? scroll = null;

            void CenterSelectedButton()
            {
                // There is nothing to scroll until an entry has been selected and the scroll
                // viewer has been assigned.
                if (selectedButton is not Control control || scroll == null) return;
                // Positions are only meaningful once the panel is in the visual tree and both
                // controls have a valid arrange. Otherwise the call does nothing, and a later
                // attach or a Bounds or Extent change calls it again.
                if (!isAttached || !control.IsArrangeValid || !scroll.IsArrangeValid) return;

                try
                {
                    var bounds = control.Bounds;
                    // A button with zero width or height has not been laid out yet.
                    if (bounds.Width <= 0 || bounds.Height <= 0) return;

                    // TranslatePoint gives the button's top-left corner in the panel's
                    // coordinates, and the panel is the scroll content; if it returns null, the
                    // button's own Bounds position is used. Example: a button at Y=240 in the
                    // panel sets the offset to (0, 240), which puts its top edge at the top of the
                    // viewport.
                    var topLeft = control.TranslatePoint(new Point(0, 0), content) ?? bounds.TopLeft;
                    var targetOffset = new Vector(0, topLeft.Y); // 精准垂直滚动，不影响水平滚动条
                    scroll.Offset = targetOffset;
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 滚动指标条件至中间的定位逻辑异常: error={ex.Message}");
                }
            }

            // On attach, the scroll is posted at Loaded priority so it runs after layout has
            // produced valid bounds for any entry that is still selected.
            EventHandler<VisualTreeAttachmentEventArgs> contentAttachedHandler = (s, e) =>
            {
                isAttached = true;
                Dispatcher.UIThread.Post(CenterSelectedButton, DispatcherPriority.Loaded);
            };
            // Detaching clears the flag, so posted or size-triggered scroll calls do nothing while
            // the panel is out of the tree.
            EventHandler<VisualTreeAttachmentEventArgs> contentDetachedHandler = (s, e) => isAttached = false;

            content.AttachedToVisualTree += contentAttachedHandler;
            content.DetachedFromVisualTree += contentDetachedHandler;

            // Entry numbers shown in labels and automation names are 1-based, so the first notice
            // is labeled 1.
            for (var i = 0; i < notices.Count; i++)
            {
                var notice = notices[i];
                var entryContent = new FxStackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                entryContent.SetSpacingMetric(ComponentMetricKeys.GapXs);
                // Blank names, and blank formulas below, fall back to fixed placeholder text so
                // every entry has visible content.
                var noticeName = string.IsNullOrWhiteSpace(notice.Name) ? "预警条件" : notice.Name;
                var titleLabel = CreateMetadataLabel($"名称 {i + 1}  {noticeName}");
                titleLabel.TextWrapping = TextWrapping.Wrap;
                titleLabel.FontWeight = FontWeight.Medium;
                titleLabel.SetFontSizeKey(FontKeys.Normal);
                titleLabel.BindThemeTokens(
                    () => titleLabel.LineHeight = Themes.Fonts[LineHeightKeys.Height18],
                    FontKeys.Normal);
                titleLabel.SetForegroundKey("Brush.TextPrimary");
                entryContent.Children.Add(titleLabel);

                var noticeSource = string.IsNullOrWhiteSpace(notice.Formula) ? "暂无预警源码" : notice.Formula;
                // A line number of zero or less is shown as unknown.
                var lineText = notice.LineNumber > 0 ? $"第 {notice.LineNumber} 行" : "行号未知";
                var formulaLabel = CreateMetadataLabel($"源码 {lineText}  {noticeSource}");
                formulaLabel.TextWrapping = TextWrapping.Wrap;
                formulaLabel.SetFontSizeKey(FontKeys.Smaller);
                formulaLabel.BindThemeTokens(
                    () => formulaLabel.LineHeight = Themes.Fonts[LineHeightKeys.Height18],
                    FontKeys.Smaller);
                formulaLabel.SetForegroundKey("Brush.TextSecondary");
                entryContent.Children.Add(formulaLabel);

                // Entries without a positive line number are disabled, because a click would have
                // no line to move to. The custom template renders only a content presenter that
                // carries the button's background, border, corner radius and padding.
                var noticeButton = new FxButton
                {
                    Content = entryContent,
                    Variant = GalvaRiaButtonVariant.TextPrimary,
                    Template = new FuncControlTemplate<Button>(BuildWarningEntryTemplate),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    MinHeight = 0,
                    IsEnabled = notice.LineNumber > 0,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                noticeButton.SetPaddingMetrics(
                    ComponentMetricKeys.PaddingMd,
                    ComponentMetricKeys.PaddingMd,
                    ComponentMetricKeys.PaddingMd,
                    ComponentMetricKeys.PaddingMd);
                noticeButton.BindThemeTokens(
                    () => noticeButton.CornerRadius = new CornerRadius(
                        ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)),
                    ComponentMetricKeys.RadiusSm);
                noticeButton.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
                // The normal and hover borders use the same brush, so only the background changes
                // between states.
                noticeButton.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension("Brush.Border04"));
                noticeButton.Bind(FxButton.HoverBorderBrushProperty, new DynamicResourceExtension("Brush.Border04"));
                // Every entry starts unselected.
                ApplyWarningEntrySelection(noticeButton, isSelected: false);
                AutomationProperties.SetName(noticeButton, $"定位预警 {i + 1}：{noticeName}，{lineText}");
                // Hover handlers record the hovered button and re-apply the unselected look to any
                // entry that is not the current selection, so the selected entry keeps its
                // highlight.
                noticeButton.PointerEntered += (_, _) =>
                {
                    hoveredButton = noticeButton;
                    if (!ReferenceEquals(selectedButton, noticeButton))
                    {
                        ApplyWarningEntrySelection(noticeButton, isSelected: false);
                    }
                };
                noticeButton.PointerExited += (_, _) =>
                {
                    if (ReferenceEquals(hoveredButton, noticeButton))
                    {
                        hoveredButton = null;
                    }
                    if (!ReferenceEquals(selectedButton, noticeButton))
                    {
                        ApplyWarningEntrySelection(noticeButton, isSelected: false);
                    }
                };
                noticeButton.Click += (_, _) =>
                {
                    // 切换选中状态前，先将上一个按钮恢复为未选中状态
                    if (selectedButton is FxButton previousButton)
                    {
                        ApplyWarningEntrySelection(previousButton, isSelected: false);
                    }

                    // The captured selectedButton is shared by all entries of this panel, so at
                    // most one entry is highlighted at a time.
                    selectedButton = noticeButton;
                    ApplyWarningEntrySelection(noticeButton, isSelected: true);

                    // The list scroll is posted at Loaded priority so it runs after the highlight
                    // change has gone through layout; it is posted even when the source jump below
                    // is abandoned.
                    Dispatcher.UIThread.Post(CenterSelectedButton, DispatcherPriority.Loaded);

                    try
                    {
                        // If the window's source editor has been replaced since this panel was
                        // built, the panel is stale and the jump is abandoned with a warning.
                        if (sourceEditor == null || sourceEditor != _sourceEditor)
                        {
                            LogHelper.Quote.LogWarn("[IndicatorEditorWindow] 指标条件跳转丢弃登记: reason=编辑器实例已变化。");
                            return;
                        }

                        if (notice.LineNumber <= 0)
                        {
                            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 指标条件没有源码行号，跳转终止: notice={notice.Name}");
                            return;
                        }

                        // Stored line numbers are used directly only when the text equals the text
                        // at build time and the editor reports no unsaved edits. Otherwise lines
                        // may have moved, so the formula text is passed to
                        // ScrollToFirstMatchingLine together with the stored line.
                        var isTextUnchanged = string.Equals(sourceEditor.Text, sourceAtBuild, StringComparison.Ordinal)
                                           && !sourceEditor.IsDirty;
                        if (isTextUnchanged)
                        {
                            sourceEditor.ScrollToLine(notice.LineNumber);
                        }
                        else
                        {
                            sourceEditor.ScrollToFirstMatchingLine(notice.Formula, notice.LineNumber);
                        }

                        LogHelper.Quote.LogInfo($"[IndicatorEditorWindow] 指标源码单击平滑跳转完成: name={notice.Name}, line={notice.LineNumber}");
                    }
                    catch (Exception ex)
                    {
                        // Errors while moving the editor are logged here, so the exception does
                        // not leave the click handler.
                        LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 指标源码平滑跳转异常: error={ex.Message}");
                    }
                };
                content.Children.Add(noticeButton);
            }

            // scroll is assigned only after all entries exist. Until then, CenterSelectedButton
            // reads the captured null and returns early.
            scroll = new FxScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            // Any change to size or extent re-applies the scroll to the selected entry, so it
            // stays in place while the list resizes or reflows; offset changes are the user's own
            // scrolling and are left alone.
            scroll.PropertyChanged += (sender, e) =>
            {
                // 监听 Bounds（布局矩形）或 Extent 的任何变更
                if (e.Property == Visual.BoundsProperty
                    || e.Property == ScrollViewer.ExtentProperty)
                {
                    // The selected button's arrange is checked here before the call;
                    // CenterSelectedButton repeats its own attachment and size checks.
                    if (selectedButton is Control ctrl && ctrl.IsArrangeValid)
                    {
                        CenterSelectedButton();
                    }
                }
            };
            return scroll;
        }

        /// <summary>
        /// Binds the normal, pressed and hover backgrounds as dynamic resources so they follow
        /// resource changes. A selected entry uses the active-tab brush in all three states. An
        /// unselected entry is transparent when normal or pressed and uses the action-hover brush
        /// on hover.
        /// </summary>
        private static void ApplyWarningEntrySelection(FxButton button, bool isSelected)
        {
            // 选中时保持高亮，未选中时恢复为透明
            var highlightKey = isSelected ? DocumentTabActiveBackgroundBrushKey : "Brush.Transparent";

            button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension(highlightKey));
            button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension(highlightKey));
            button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension(isSelected
                ? DocumentTabActiveBackgroundBrushKey
                : DocumentTabActionHoverBackgroundBrushKey));
        }

        /// <summary>
        /// Template for warning entry buttons: a single ContentPresenter named
        /// PART_ContentPresenter. Its template bindings carry the owning button's content, content
        /// template, alignments, background, border brush and thickness, corner radius and padding.
        /// </summary>
        private static Control BuildWarningEntryTemplate(Button owner, INameScope scope)
        {
            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            // Registering the presenter in the name scope makes it findable under
            // PART_ContentPresenter in the applied template.
            scope.Register(presenter.Name, presenter);
            presenter.Bind(
                ContentPresenter.ContentProperty,
                new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(
                ContentPresenter.ContentTemplateProperty,
                new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(
                ContentPresenter.HorizontalContentAlignmentProperty,
                new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(
                ContentPresenter.VerticalContentAlignmentProperty,
                new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            presenter.Bind(
                ContentPresenter.BackgroundProperty,
                new TemplateBinding(TemplatedControl.BackgroundProperty));
            presenter.Bind(
                ContentPresenter.BorderBrushProperty,
                new TemplateBinding(TemplatedControl.BorderBrushProperty));
            presenter.Bind(
                ContentPresenter.BorderThicknessProperty,
                new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            presenter.Bind(
                ContentPresenter.CornerRadiusProperty,
                new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            presenter.Bind(
                ContentPresenter.PaddingProperty,
                new TemplateBinding(TemplatedControl.PaddingProperty));
            return presenter;
        }

        /// <summary>
        /// Switches the property area to the indicator tab and hides the warning panel. Each
        /// control is touched only if it exists, so the call is harmless before the pane is built
        /// or after its references are reset.
        /// </summary>
        private void ShowIndicatorPropertiesPane()
        {
            if (_propertyTabs is not null)
            {
                _propertyTabs.SelectedItem = "指标属性";
            }
            if (_indicatorPropertiesContent != null)
            {
                _indicatorPropertiesContent.IsVisible = true;
            }
            if (_warningPropertiesContent != null)
            {
                _warningPropertiesContent.IsVisible = false;
            }
        }

        /// <summary>
        /// Drops the references to the property pane controls. After this, the refresh and show
        /// methods return early or skip these controls until new ones are assigned.
        /// </summary>
        private void ResetEditorPropertiesReferences()
        {
            _propertiesContentHost = null;
            _indicatorPropertiesContent = null;
            _warningPropertiesContent = null;
            _propertyTabs = null;
        }

        /// <summary>
        /// Base style for metadata text: vertically centered, secondary foreground, smaller font,
        /// and a line height read once from the Height18 key. Callers override the wrapping,
        /// weight, size or foreground they need.
        /// </summary>
        private static FxTextBlock CreateMetadataLabel(string text)
        {
            var label = new FxTextBlock { Text = text };
            label.VerticalAlignment = VerticalAlignment.Center;
            label.LineHeight = GalvaRia.UI.Themes.Fonts[LineHeightKeys.Height18];
            label.SetFontSizeKey(FontKeys.Smaller);
            label.SetForegroundKey("Brush.TextSecondary");
            return label;
        }

        /// <summary>
        /// Maps the effective attached type to its display text: 0 and 1 give the two main-chart
        /// texts, while any other value, and a null model, give SubIndicatorType.
        /// </summary>
        private static string GetIndicatorTypeText(IndicatorModel? model)
        {
            return model?.EffectiveAttachedType switch
            {
                0 => MainOverlayType,
                1 => MainAttachedType,
                _ => SubIndicatorType
            };
        }

        /// <summary>
        /// Inverse of GetIndicatorTypeText: the two main-chart texts map back to 0 and 1, and
        /// anything else, including null, maps to 2. Types 0, 1 and 2 round-trip, while any other
        /// attached type comes back as 2.
        /// </summary>
        private static int ResolveAttachedType(string? value)
        {
            return value switch
            {
                MainOverlayType => 0,
                MainAttachedType => 1,
                _ => 2
            };
        }

        /// <summary>
        /// Enables or locks a text box; a locked editor is also read-only and uses the disabled
        /// brush. The focus visual stays only when the editor is both editable and focused, so
        /// locking a focused box removes its highlight.
        /// </summary>
        private static void ApplyPropertyTextBoxEditingState(
            FxTextBox? editor,
            bool canModify,
            string enabledForegroundKey)
        {
            if (editor == null)
            {
                return;
            }

            editor.IsEnabled = canModify;
            editor.IsReadOnly = !canModify;
            editor.SetForegroundKey(canModify
                ? enabledForegroundKey
                : "Brush.TextDisable");
            SetPropertyTextBoxFocusVisual(
                editor,
                canModify && editor.IsFocused);
        }

        /// <summary>
        /// Combo-box counterpart of the text box method; only IsEnabled and the foreground change.
        /// </summary>
        private static void ApplyPropertyComboBoxEditingState(FxComboBox? editor, bool canModify)
        {
            if (editor == null)
            {
                return;
            }

            editor.IsEnabled = canModify;
            editor.SetForegroundKey(canModify
                ? "Brush.TextPrimary"
                : "Brush.TextDisable");
        }

        /// <summary>
        /// Ignored when no model is shown. Only the name editor revalidates the name and refreshes
        /// the document title. Every editor clears the status, hides the preview and recomputes the
        /// dirty state.
        /// </summary>
        private void OnMetadataTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_currentModel == null)
            {
                return;
            }
            if (sender == _nameEditor)
            {
                UpdateIndicatorNameValidationState();
                UpdateCurrentDocumentTitle();
            }
            ResetEditorStatus();
            HideIndicatorPreview();
            UpdateEditorDirtyState();
        }

        private void UpdateIndicatorNameValidationState()
        {
            if (_nameEditor == null)
            {
                return;
            }

            ApplyIndicatorNameValidationState(_nameEditor);
        }

        /// <summary>
        /// The validation message is passed only when the editor is enabled and the name fails
        /// validation. A disabled editor or a valid name receives an empty string.
        /// </summary>
        private static void ApplyIndicatorNameValidationState(FxTextBox editor)
        {
            var isValid = IndicatorNameValidation.TryValidate(
                editor.Text,
                out _,
                out var errorMessage);
            ApplyInputValidationState(
                editor,
                editor.IsEnabled && !isValid ? errorMessage : string.Empty);
        }

        /// <summary>
        /// Any combo box other than the category editor only resets the status and recomputes the
        /// dirty state. For the category combo, the document category is switched first, and the
        /// dirty state is recomputed after the awaited switch completes.
        /// </summary>
        private async void OnPropertySelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is not FxComboBox comboBox)
            {
                return;
            }

            if (!ReferenceEquals(comboBox, _categoryEditor))
            {
                ResetEditorStatus();
                UpdateEditorDirtyState();
                return;
            }

            await SwitchDocumentCategoryAsync(ignoreSelectionChanged: true);
            UpdateEditorDirtyState();
        }

        /// <summary>
        /// Turns the current system indicator into a new, editable local draft and shows it. The
        /// handler returns without effect when no model is shown, the model cannot be copied, or
        /// another operation is running.
        /// </summary>
        private void OnCopySystemIndicatorButtonClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentModel == null || !CanCopySystemIndicator(_currentModel) || _isOperationRunning) return;
                var copyModel = _currentModel.ShallowCopy();
                // A fresh GUID in 32-digit "N" form behind a fixed prefix serves as both
                // IndicatorId and IndicatorKey, and ParentId records the source indicator's id.
                var newId = "custom-local-" + Guid.NewGuid().ToString("N");
                copyModel.IndicatorId = newId;
                copyModel.IndicatorKey = newId;
                copyModel.ParentId = _currentModel.IndicatorId;
                copyModel.Name = GetNextNewIndicatorName();
                // The copy becomes a custom, writable draft in the default category, with version
                // 0 and visible source.
                copyModel.Category = DefaultCategory;
                copyModel.IndicatorType = "CUSTOM";
                copyModel.IsReadonly = false;
                copyModel.IsDraft = true;
                copyModel.IsCloudSync = 1;
                copyModel.IsRuntimeReady = true;
                copyModel.Version = 0;
                copyModel.IsSourceCodeHidden = false;
                copyModel.IsLocalCompatibilityMapping = false;
                // ToList gives the copy its own list, so adding or removing notices on the copy
                // leaves the source model's list unchanged; the notice objects themselves are the
                // same instances.
                copyModel.NoticeFunctions = _currentModel.NoticeFunctions.ToList();
                ShowIndicatorModel(copyModel);
                ShowStatus("已复制为自编指标，修改源码后点击保存。", "Brush.TextSecondary");
            }
            catch (Exception ex)
            {
                // Failures are logged and reported in the status line rather than propagating out
                // of the click handler.
                LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 复制系统指标失败: error={ex.Message}");
                ShowStatus("复制指标失败，请稍后重试。", "Brush.StatusWarning100");
            }
        }

        /// <summary>
        /// Rebuilds the warning panel for a model and swaps it into the host, or does nothing if
        /// the pane has not been built. The old panel's visibility is carried over so a refresh
        /// does not change the shown tab. The new panel is appended at the end of the host's
        /// children, and the field is updated so ShowIndicatorPropertiesPane acts on the new panel.
        /// </summary>
        private void RefreshWarningProperties(IndicatorModel model)
        {
            if (_propertiesContentHost == null || _warningPropertiesContent == null)
            {
                return;
            }

            var wasVisible = _warningPropertiesContent.IsVisible;
            _propertiesContentHost.Children.Remove(_warningPropertiesContent);
            var newContent = BuildWarningProperties(model);
            newContent.IsVisible = wasVisible;
            _warningPropertiesContent = newContent;
            _propertiesContentHost.Children.Add(newContent);
        }
    }
}

/*
 * Builds the governance and guidance sections of the component library panel and wires their
 * buttons to panel-wide actions. A decision wizard reads four checkboxes and maps them to one
 * recommended component and a workspace index. Card builders show guide items,
 * interaction-behaviour suggestions and copyable code samples. Action buttons switch workspaces,
 * run toolbench commands, pick a token JSON file, or generate tokens after confirmation. Most
 * handlers call SelectWorkspace and report through SetGovernanceToolStatus. The wizard's checkbox
 * and result fields are set by CreateComponentDecisionWizard and only read by
 * RefreshComponentDecisionWizardResult, so the wizard must be built before its button can do more
 * than fall back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Interface;
using GalvaRia.Model;
using GalvaRia.UI;
using FigmaIconKeys = GalvaRia.UI.FigmaIconKeys;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
        private Control CreateComponentDecisionWizard()
        {
            // The checkboxes are kept in fields so the refresh method can read their state later.
            // Building the wizard again replaces the fields, and the refresh then reads only the
            // newest set.
            _decisionInterruptsFlowCheckBox = new FxCheckBox { Content = "需要打断流程 / 强确认" };
            _decisionLongFormCheckBox = new FxCheckBox { Content = "需要保留上下文编辑 / 长表单" };
            _decisionInstantFeedbackCheckBox = new FxCheckBox { Content = "只是瞬时反馈" };
            _decisionDataDenseCheckBox = new FxCheckBox { Content = "数据密集 / 多列比较" };
            // This is the prompt shown before any recommendation. The refresh overwrites this text
            // and switches it to the info brush.
            _decisionWizardResultText = new FxTextBlock { Text = "勾选场景后点击推荐组件。", TextWrapping = TextWrapping.Wrap }.WithForegroundKey("Brush.TextSecondary");

            var recommendButton = new FxButton
            {
                Content = "推荐组件",
                LeadingIconKey = FigmaIconKeys.CommonSearch24,
                Size = GalvaRiaControlSize.Medium,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The result is recomputed only when this button is clicked. Ticking a checkbox by
            // itself leaves the result text and the workspace unchanged.
            recommendButton.Click += (_, _) => RefreshComponentDecisionWizardResult();

            var panel = new FxStackPanel { Spacing = 6 };
            panel.Children.Add(CreatePreviewSubsectionLabel("组件选择向导"));
            panel.Children.Add(CreateGovernanceSecondaryText("从任务特征出发推荐组件，适合不熟悉控件名的设计 / 交互同学快速选型。"));
            panel.Children.Add(_decisionInterruptsFlowCheckBox);
            panel.Children.Add(_decisionLongFormCheckBox);
            panel.Children.Add(_decisionInstantFeedbackCheckBox);
            panel.Children.Add(_decisionDataDenseCheckBox);
            panel.Children.Add(recommendButton);
            panel.Children.Add(_decisionWizardResultText);
            return CreateChrome(panel, 8);
        }

        /// <summary>
        /// The branches are checked in a fixed priority order, so one flag can hide the others.
        /// Instant feedback beats everything, then data density, then interrupt plus long form,
        /// then each of those alone. For example, if all four boxes are ticked, the result is the
        /// Toast line with index 8. If only interrupt and long form are ticked, the result is the
        /// Drawer line. Only the case with nothing relevant ticked selects workspace 7.
        /// </summary>
        private void RefreshComponentDecisionWizardResult()
        {
            // Comparing with true makes a missing checkbox field, and a null (indeterminate)
            // IsChecked, both count as unchecked.
            var interruptsFlow = _decisionInterruptsFlowCheckBox?.IsChecked == true;
            var needsContext = _decisionLongFormCheckBox?.IsChecked == true;
            var instantFeedback = _decisionInstantFeedbackCheckBox?.IsChecked == true;
            var dataDense = _decisionDataDenseCheckBox?.IsChecked == true;
            string recommendation;
            int workspaceIndex;
            if (instantFeedback)
            {
                recommendation = "GalvaRiaToast：用于保存成功、复制成功、后台任务完成，不打断当前流程。";
                workspaceIndex = 8;
            }
            else if (dataDense)
            {
                recommendation = "FxDataGrid：用于行情、持仓、成交等多列数据扫描和比较。";
                workspaceIndex = 8;
            }
            else if (interruptsFlow && needsContext)
            {
                recommendation = "FxDrawer + 底部确认区：保留上下文完成复杂编辑，提交前再做风险确认。";
                workspaceIndex = 8;
            }
            else if (interruptsFlow)
            {
                recommendation = "GalvaRiaDialogWindow：用于撤单、删除、覆盖配置等必须明确确认的动作。";
                workspaceIndex = 8;
            }
            else if (needsContext)
            {
                recommendation = "FxDrawer / GalvaRiaFormField：用于字段管理、筛选和长表单。";
                workspaceIndex = 8;
            }
            else
            {
                recommendation = "FxPopover 或 FxButton：用于轻量说明、局部设置或明确命令。";
                workspaceIndex = 7;
            }

            // The result text is updated only if the wizard has been built. The workspace switch
            // and the status message below still run without it.
            if (_decisionWizardResultText != null)
            {
                _decisionWizardResultText.Text = recommendation;
                // The brush stays on the info colour after the first recommendation. Nothing here
                // sets it back to the secondary brush.
                _decisionWizardResultText.WithForegroundKey("Brush.StatusInfo100");
            }
            SelectWorkspace(workspaceIndex);
            SetGovernanceToolStatus($"组件选择向导推荐：{recommendation}", "Brush.StatusInfo100");
        }

        private Control CreateComponentDecisionGuideCard(ComponentDecisionGuideItem item)
        {
            var goButton = new FxButton
            {
                Content = item.ComponentName,
                LeadingIconKey = item.IconKey,
                Size = GalvaRiaControlSize.Medium,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The ordinal, case-sensitive match sends any name containing "Button" to workspace 7
            // and every other name to 8. For example, "FxButton" goes to 7 and
            // "GalvaRiaDialogWindow" goes to 8. A lowercase "button" would go to 8.
            goButton.Click += (_, _) => SelectWorkspace(item.ComponentName.Contains("Button", StringComparison.Ordinal) ? 7 : 8);
            // The width is fixed from IsCompactDensity when the card is built. A later change in
            // density does not resize an existing card.
            var card = new FxBorder
            {
                Width = IsCompactDensity ? 250 : 286,
                MinHeight = 174,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(10),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            }.WithBackgroundKey("Brush.SurfaceSecondary")
                .WithBorderBrushKey("Brush.Border04")
                .WithChild(new FxStackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new FxTextBlock { Text = item.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                        CreatePreviewSubsectionLabel("适合"),
                        CreateGovernanceSecondaryText(item.UseWhen),
                        CreatePreviewSubsectionLabel("避免"),
                        CreateGovernanceSecondaryText(item.AvoidWhen),
                        goButton
                    }
                });
            return card;
        }

        private Control BuildInteractionBehaviorTokenPanel()
        {
            var panel = new FxStackPanel { Spacing = 8 };
            // These tags are static labels for the kinds of component the token cards below cover.
            panel.Children.Add(CreatePreviewTagWrap(["Dialog", "Toast", "Popover", "Drawer", "DataGrid", "Form"], string.Empty));
            panel.Children.Add(CreateGovernanceSecondaryText("交互行为 token 化用于把“弹窗多宽、Toast 停多久、表格行高多密、危险操作确认多强”变成设计师可配置的策略，而不是散落在业务代码里。"));
            // One card is added per item, in the order the array lists them.
            foreach (var item in BuildInteractionBehaviorTokenItems())
            {
                panel.Children.Add(CreateInteractionBehaviorTokenCard(item));
            }
            return CreatePreviewCard("交互行为 Token 化", panel);
        }

        /// <summary>
        /// Each call returns a new array. Every item targets workspace 8, and the risk column holds
        /// the exact strings that the card builder compares against.
        /// </summary>
        private static InteractionBehaviorTokenItem[] BuildInteractionBehaviorTokenItems()
        {
            return
            [
                new InteractionBehaviorTokenItem("危险确认强度", "Dialog / Modal", "破坏性动作必须二次确认，按钮区主次明确。", "interaction.dialog.danger-confirm-level", "高", 8, FigmaIconKeys.CommonWarning24),
                new InteractionBehaviorTokenItem("Toast 停留与堆叠", "Toast", "成功轻提示短停留，风险提示需要更长可读时间。", "interaction.toast.duration / interaction.toast.max-stack", "中", 8, FigmaIconKeys.CommonBell24),
                new InteractionBehaviorTokenItem("Popover 关闭策略", "Popover / Dropdown", "轻量说明可 light dismiss，编辑型浮层需要 Escape 和焦点恢复。", "interaction.popover.close-policy", "中", 8, FigmaIconKeys.CommonInfo24),
                new InteractionBehaviorTokenItem("Drawer 宽度策略", "Drawer / 设置面板", "字段管理和长表单应按内容复杂度切换宽度。", "interaction.drawer.width-tier", "中", 8, FigmaIconKeys.CommonMenu24),
                new InteractionBehaviorTokenItem("表格密度策略", "DataGrid", "行情 / 持仓高频扫读优先紧凑行高，配置表格优先舒适行高。", "interaction.datagrid.row-density", "高", 8, FigmaIconKeys.CommonGridTrade24),
                new InteractionBehaviorTokenItem("表单错误提示", "FormField", "交易输入错误应就近呈现，不应只依赖 Toast。", "interaction.form.validation-mode", "高", 8, FigmaIconKeys.CommonEdit24)
            ];
        }

        private Control CreateInteractionBehaviorTokenCard(InteractionBehaviorTokenItem item)
        {
            var goButton = new FxButton
            {
                Content = "打开对应场景",
                LeadingIconKey = item.IconKey,
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Medium,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            goButton.Click += (_, _) =>
            {
                // The workspace is switched first, and then the status bar shows the suggested
                // token key for this item.
                SelectWorkspace(item.WorkspaceIndex);
                SetGovernanceToolStatus($"交互行为建议：{item.TokenSuggestion}。先在组件库场景确认，再下沉为正式 token。", "Brush.StatusInfo100");
            };

            var card = new FxBorder
            {
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            }.WithBackgroundKey("Brush.SurfaceSecondary")
                .WithBorderBrushKey(item.Risk == "高" ? "Brush.StatusWarning100" : "Brush.Border04")
                .WithChild(new FxStackPanel
                {
                    Spacing = 5,
                    Children =
                    {
                        new FxTextBlock { Text = item.Title + " · " + item.Scope, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap },
                        CreateGovernanceSecondaryText(item.CurrentRule),
                        CreatePreviewTagWrap([$"建议 token {item.TokenSuggestion}", $"风险 {item.Risk}"], string.Empty),
                        goButton
                    }
                });
            return card;
        }

        private Control BuildGovernanceIconCenter()
        {
            var panel = new FxStackPanel { Spacing = 8 };
            // The geometry and drawing key counts are read once, at build time. If the key
            // collections change later, these tags stay stale until the panel is rebuilt.
            panel.Children.Add(CreatePreviewTagWrap([$"Geometry {_geometryKeys.Count}", $"Drawing {_drawingKeys.Count}", "支持搜索", "支持 key 复制", "建议后续增加未使用扫描"], string.Empty));
            panel.Children.Add(CreateGovernanceJumpButton("打开图标页", 6, FigmaIconKeys.CommonSearch24));
            return CreatePreviewCard("图标治理中心", panel);
        }

        private Control BuildGovernanceOverlayFormPanel()
        {
            var panel = new FxStackPanel { Spacing = 8 };
            panel.Children.Add(CreatePreviewTagWrap(["GalvaRiaDialogWindow", "FxPopover", "GalvaRiaOverlayCard", "GalvaRiaFormField", "GalvaRiaFormErrorSummary", "GalvaRiaToast"], string.Empty));
            // The live dialog and form preview is embedded here, so this card shows the components
            // next to their jump button.
            panel.Children.Add(BuildDialogFormPreview());
            panel.Children.Add(CreateGovernanceJumpButton("打开通用组件页", 8, FigmaIconKeys.CommonSetting24));
            return CreatePreviewCard("弹层与表单系统", panel);
        }

        private Control BuildGovernanceCodeExamplesPanel()
        {
            var panel = new FxStackPanel { Spacing = 8 };
            panel.Children.Add(CreatePreviewTagWrap(["FxButton", "GalvaRiaFormField", "GalvaRiaFormValidator", "GalvaRiaDialogService"], string.Empty));
            // Each yielded tuple is deconstructed into one example card, in the order the examples
            // are yielded.
            foreach (var (title, code) in BuildGovernanceCodeExamples())
            {
                panel.Children.Add(CreateGovernanceCodeExample(title, code));
            }
            return CreatePreviewCard("组件代码示例", panel);
        }

        /// <summary>
        /// The examples are yielded lazily. The code strings are display text only and are never
        /// compiled or run.
        /// </summary>
        private IEnumerable<(string Title, string Code)> BuildGovernanceCodeExamples()
        {
            yield return ("FxButton", "new FxButton { Content = \"确认\", Variant = GalvaRiaButtonVariant.Primary, LeadingIconKey = FigmaIconKeys.CommonCheck24 };");
            yield return ("GalvaRiaFormValidator", "var validator = new GalvaRiaFormValidator().AddRule(priceField, () => string.IsNullOrWhiteSpace(priceBox.Text) ? \"请输入委托价格\" : string.Empty);");
            yield return ("GalvaRiaDialogService", "GalvaRiaDialogResult result = await GalvaRiaDialogService.ShowConfirmAsync(owner, \"撤单确认\", \"确认撤销当前委托吗？\", GalvaRiaOverlayTone.Warning);");
        }

        private Control CreateGovernanceCodeExample(string title, string code)
        {
            var border = new FxBorder
            {
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            }.WithBackgroundKey("Brush.SurfacePrimary")
                .WithBorderBrushKey("Brush.Border04")
                .WithChild(new FxStackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreatePreviewSubsectionLabel(title),
                        new FxTextBlock { Text = code, TextWrapping = TextWrapping.Wrap }
                    }
                });
            // Key copy is attached to the whole border and copies the raw code string, not the
            // title.
            EnableKeyCopy(border, code);
            return border;
        }

    /// <summary>
    /// This is the shared style for the small, wrapped, secondary-coloured explanation text used
    /// across the governance cards.
    /// </summary>
    private static FxTextBlock CreateGovernanceSecondaryText(string text)
    {
        return new FxTextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
            .WithForegroundKey("Brush.TextSecondary")
            .WithFontSizeKey(FontKeys.Smaller);
    }

    /// <summary>
    /// The card has no border and uses a tertiary surface. A thin accent strip on top is coloured
    /// from the metric's own brush key, and the width follows the compact density setting at build
    /// time.
    /// </summary>
    private Control CreateGovernanceMetricCard(GovernanceMetric metric)
    {
        var card = new FxBorder
        {
            Width = IsCompactDensity ? 160 : 188,
            MinHeight = 0,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(12, 14, 12, 12),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8)
        }.WithBackgroundKey("Brush.SurfaceTertiary").WithChild(new FxStackPanel
        {
            Spacing = 6,
            Children =
            {
                CreateGovernanceMetricAccent(metric.AccentKey),
                new FxTextBlock { Text = metric.Title, FontWeight = FontWeight.Medium }.WithForegroundKey("Brush.TextSecondary"),
                CreateGovernanceMetricValue(metric.Value),
                new FxTextBlock { Text = metric.Detail, TextWrapping = TextWrapping.Wrap }
                    .WithForegroundKey("Brush.TextTertiary")
                    .WithFontSizeKey(FontKeys.Smaller)
            }
        });
        return card;
    }

    private static Control CreateGovernanceMetricAccent(string accentKey)
    {
        // The strip is 3 units tall and stretches across the card width. It carries the metric's
        // colour, so cards can be told apart at a glance.
        return new FxBorder
        {
            Height = 3,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(2)
        }.WithBackgroundKey(accentKey);
    }

    private static FxTextBlock CreateGovernanceMetricValue(string value)
    {
        return new FxTextBlock
        {
            Text = value,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        }.WithFontSizeKey(FontKeys.Bigger).WithForegroundKey("Brush.TextPrimary");
    }

    private FxButton CreateGovernanceJumpButton(string text, int workspaceIndex, string iconKey)
    {
        var button = new FxButton
        {
            Content = text,
            LeadingIconKey = iconKey,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Medium
        };
        // The index is captured when the button is built, so each jump button always targets the
        // same workspace.
        button.Click += (_, _) => SelectWorkspace(workspaceIndex);
        return button;
    }

    private FxButton CreateToolbenchRunButton(string text, string toolbenchArguments, string iconKey)
    {
        var button = new FxButton
        {
            Content = text,
            LeadingIconKey = iconKey,
            Size = GalvaRiaControlSize.Medium,
            Margin = new Thickness(0, 0, 8, 8)
        };
        button.Click += async (_, _) =>
        {
            // The button is disabled for the whole run so a second click cannot start the same
            // toolbench command again. The finally block re-enables it after success or failure.
            button.IsEnabled = false;
            try
            {
                await RunToolbenchAsync(text, toolbenchArguments);
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. They are shown in the status bar with the error
                // brush, prefixed by the button's own label.
                SetGovernanceToolStatus($"{text} 失败：{ex.Message}", "Brush.StatusError100");
            }
            finally
            {
                button.IsEnabled = true;
            }
        };
        return button;
    }

    private FxButton CreatePickFigmaTokenButton()
    {
        var button = new FxButton
        {
            Content = "选择文件",
            Size = GalvaRiaControlSize.Medium,
            LeadingIconKey = FigmaIconKeys.CommonSearch24
        };
        button.Click += async (_, _) =>
        {
            // There is no top level until the panel is attached to a window. In that case, a
            // warning is shown instead of opening the picker.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
            {
                SetGovernanceToolStatus("当前窗口尚未就绪，无法打开文件选择器。", "Brush.StatusWarning100");
                return;
            }
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择 Figma token JSON",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("JSON") { Patterns = ["*.json"] },
                    FilePickerFileTypes.All
                ]
            });
            // If the picker is cancelled, the file list is empty, so selected is null. Nothing
            // below runs and no status is shown.
            var selected = files.FirstOrDefault()?.Path.LocalPath;
            // The path is applied only if the path text box exists. Otherwise the chosen file is
            // dropped without any message.
            if (!string.IsNullOrWhiteSpace(selected) && _governanceFigmaTokenPathBox != null)
            {
                _governanceFigmaTokenPathBox.Text = selected;
                SetGovernanceToolStatus("已选择：" + selected, "Brush.StatusInfo100");
                // The preflight runs right after selection, so its results match the newly chosen
                // path.
                RefreshFigmaTokenPreflight(selected);
            }
        };
        return button;
    }

    private FxButton CreateFigmaTokenGenerateButton()
    {
        var button = new FxButton
        {
            Content = "生成 Token",
            Size = GalvaRiaControlSize.Medium,
            Variant = GalvaRiaButtonVariant.Primary,
            LeadingIconKey = FigmaIconKeys.CommonArrowUp12
        };
        button.Click += async (_, _) =>
        {
            // The preflight is refreshed from the text box's current contents, which may have been
            // typed by hand. If the box field is null, null is passed.
            RefreshFigmaTokenPreflight(_governanceFigmaTokenPathBox?.Text);
            // The arguments are captured before the confirmation dialog. Edits made to the path
            // while the dialog is open do not affect this run.
            var arguments = BuildFigmaTokenArguments();
            var question = "将生成 GalvaRia 源码 token 和索引产物。建议先在 Figma 端保证 $extensions.galvaria.token 标签与变量路径一致。确认运行？";
            var approved = await ConfirmFigmaTokenActionAsync(question);
            if (!approved)
            {
                SetGovernanceToolStatus("已取消生成 Figma token。", "Brush.TextSecondary");
                return;
            }
            // The generation runs on a thread-pool task that is not awaited, so the click handler
            // returns and the UI stays responsive. Exceptions inside are caught here, because the
            // discarded task would otherwise hide them.
            _ = Task.Run(async () =>
            {
                try
                {
                    await RunFigmaTokenToolbenchAsync("生成 Token", arguments);
                }
                catch (Exception ex)
                {
                    // The catch runs off the UI thread, so the status update is marshalled back
                    // through the dispatcher before touching any control.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        SetGovernanceToolStatus("生成 Token 失败：" + ex.Message, "Brush.StatusError100");
                    }, DispatcherPriority.Background);
                }
            });
        };
        return button;
    }
}

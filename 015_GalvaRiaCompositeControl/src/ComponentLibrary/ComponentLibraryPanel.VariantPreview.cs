/*
 * Builds the variant selector entries and the per-variant preview panel for the component library
 * panel. Each selector entry, whether a tree item or a button, adds a refresher delegate to a
 * shared collection. A refresher takes the newly selected index and restyles its own entry, so the
 * matching entry looks selected and the rest look unselected. BuildVariantPreviewPanel tests the
 * option's component key against a chain of checks, builds a fresh preview control for each state
 * card of the first branch that matches, and wraps the cards in a bordered stack. Interactive
 * previews come from a recursive walk through panels, content controls and decorators that turns
 * on hit testing and wires up either button click counters or a per-preview radio group name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 组件库预览面板，用于展示当前已接入的基础组件及其全部变体。
/// </summary>
internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Builds the tree entry for one variant, with its starting look decided by comparing index to
    /// selectedIndex. For example, index 2 with selectedIndex 2 gives IsSelected true and a
    /// semibold label in the primary text color. Any other index gives normal weight and the
    /// secondary color. Tag carries the index of the entry.
    /// </summary>
    private FxTreeViewItem CreateVariantTreeItem(string text, int index, int selectedIndex, Action<int> selectVariant, ICollection<Action<int>> selectorStateRefreshers)
    {
        var treeItem = new FxTreeViewItem
        {
            IsSelected = index == selectedIndex,
            Tag = index
        };

        var label = new FxTextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(index == selectedIndex ? PrimaryTextColor : SecondaryTextColor),
            FontWeight = index == selectedIndex ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };

        treeItem.Header = label;

        // The refresher closes over this entry's index, tree item and label, so calling it later
        // with a new selection index repeats the same comparison without rebuilding the entry.
        // Each call assigns a new brush.
        selectorStateRefreshers.Add(current =>
        {
            var isSelected = current == index;
            treeItem.IsSelected = isSelected;
            label.FontWeight = isSelected ? FontWeight.SemiBold : FontWeight.Normal;
            label.Foreground = new SolidColorBrush(isSelected ? PrimaryTextColor : SecondaryTextColor);
        });

        return treeItem;
    }

    /// <summary>
    /// Button form of a selector entry. It is Primary when its index matches the selected index and
    /// Ghost otherwise, so only one button among the group starts as Primary.
    /// </summary>
    private static FxButton CreateVariantSelectorButton(string text, int index, int selectedIndex, Action<int> selectVariant, ICollection<Action<int>> selectorStateRefreshers, Thickness padding)
    {
        var button = new FxButton
        {
            Content = text,
            Variant = index == selectedIndex ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // A click only reports this button's index through selectVariant. The button's Variant
        // changes only when its refresher in selectorStateRefreshers is run with the new index.
        button.Click += (_, _) => selectVariant(index);
        selectorStateRefreshers.Add(current =>
        {
            button.Variant = current == index ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Ghost;
        });

        return button;
    }

    /// <summary>
    /// The key checks run in order and only the first one that matches adds cards, so a key that
    /// satisfies two checks gets only the earlier branch. The cards appear top to bottom in the
    /// order they are added to the stack.
    /// </summary>
    private Control BuildVariantPreviewPanel(string tabName, BasicComponentVariantOption option)
    {
        var stack = new FxStackPanel
        {
            Spacing = 10
        };

        if (IsButtonComponent(option.ComponentKey))
        {
            // Only the first button card is clickable. The hover, pressed and disabled cards are
            // styled copies made by ApplyButtonStatePreview, and the disabled copy is also built
            // with BuildPreview(true).
            stack.Children.Add(CreateVariantStateCard("正常", CreateInteractiveButtonPreview(option)));
            // Each card calls BuildPreview again instead of reusing one control, because an
            // Avalonia control can have only one visual parent at a time.
            stack.Children.Add(CreateVariantStateCard("Hover", ApplyButtonStatePreview(option.BuildPreview(false), ButtonPreviewState.Hover)));
            stack.Children.Add(CreateVariantStateCard("按下", ApplyButtonStatePreview(option.BuildPreview(false), ButtonPreviewState.Pressed)));
            stack.Children.Add(CreateVariantStateCard("加载中", CreateButtonLoadingPreview(option)));
            stack.Children.Add(CreateVariantStateCard("禁用", ApplyButtonStatePreview(option.BuildPreview(true), ButtonPreviewState.Disabled)));
        }
        else if (IsCheckBoxComponent(option.ComponentKey))
        {
            // Check box cards do not use the option's own preview builder. Each card is built from
            // the same label text with a checked flag and a preview state, and only the selected
            // card passes true.
            stack.Children.Add(CreateVariantStateCard("默认", CreateCheckBoxStatePreview("是否同意某协议", false, CheckBoxPreviewState.Normal)));
            stack.Children.Add(CreateVariantStateCard("选中", CreateCheckBoxStatePreview("是否同意某协议", true, CheckBoxPreviewState.Normal)));
            stack.Children.Add(CreateVariantStateCard("禁用", CreateCheckBoxStatePreview("是否同意某协议", false, CheckBoxPreviewState.Disabled)));
            stack.Children.Add(CreateVariantStateCard("Hover", CreateCheckBoxStatePreview("是否同意某协议", false, CheckBoxPreviewState.Hover)));
            stack.Children.Add(CreateVariantStateCard("激活", CreateCheckBoxStatePreview("是否同意某协议", false, CheckBoxPreviewState.Pressed)));
        }
        else if (IsRadioButtonComponent(option.ComponentKey))
        {
            // Same five cards as the check box branch, built through the radio button preview
            // helper.
            stack.Children.Add(CreateVariantStateCard("默认", CreateRadioButtonStatePreview("是否同意某协议", false, RadioButtonPreviewState.Normal)));
            stack.Children.Add(CreateVariantStateCard("选中", CreateRadioButtonStatePreview("是否同意某协议", true, RadioButtonPreviewState.Normal)));
            stack.Children.Add(CreateVariantStateCard("禁用", CreateRadioButtonStatePreview("是否同意某协议", false, RadioButtonPreviewState.Disabled)));
            stack.Children.Add(CreateVariantStateCard("Hover", CreateRadioButtonStatePreview("是否同意某协议", false, RadioButtonPreviewState.Hover)));
            stack.Children.Add(CreateVariantStateCard("激活", CreateRadioButtonStatePreview("是否同意某协议", false, RadioButtonPreviewState.Pressed)));
        }
        else if (IsSwitchComponent(option.ComponentKey))
        {
            // The first switch card is interactive. The other four cover every combination of the
            // two boolean arguments given to CreateSwitchStatePreview.
            stack.Children.Add(CreateVariantStateCard("正常", CreateInteractiveSelectionPreview(option)));
            stack.Children.Add(CreateVariantStateCard("开", CreateSwitchStatePreview(true, false)));
            stack.Children.Add(CreateVariantStateCard("关", CreateSwitchStatePreview(false, false)));
            stack.Children.Add(CreateVariantStateCard("开禁用", CreateSwitchStatePreview(true, true)));
            stack.Children.Add(CreateVariantStateCard("关禁用", CreateSwitchStatePreview(false, true)));
        }
        else if (IsToggleButtonComponent(option.ComponentKey))
        {
            // The first card is a clickable preview, and the remaining cards are fixed copies
            // styled by ApplyToggleButtonStatePreview. Only the disabled copy is built with
            // BuildPreview(true).
            stack.Children.Add(CreateVariantStateCard("正常", CreateInteractiveSelectionPreview(option)));
            stack.Children.Add(CreateVariantStateCard("默认", ApplyToggleButtonStatePreview(option.BuildPreview(false), ToggleButtonPreviewState.Normal)));
            stack.Children.Add(CreateVariantStateCard("悬停", ApplyToggleButtonStatePreview(option.BuildPreview(false), ToggleButtonPreviewState.Hover)));
            stack.Children.Add(CreateVariantStateCard("切换后", ApplyToggleButtonStatePreview(option.BuildPreview(false), ToggleButtonPreviewState.Checked)));
            stack.Children.Add(CreateVariantStateCard("按下", ApplyToggleButtonStatePreview(option.BuildPreview(false), ToggleButtonPreviewState.Pressed)));
            stack.Children.Add(CreateVariantStateCard("禁用", ApplyToggleButtonStatePreview(option.BuildPreview(true), ToggleButtonPreviewState.Disabled)));
        }
        else if (IsSingleLineTextBoxComponent(option.ComponentKey))
        {
            // Arguments are the sample text (null in the placeholder cards from 124 on), an
            // optional state marker string (null for the plain state), and the disabled flag.
            stack.Children.Add(CreateVariantStateCard("正常", CreateSingleLineTextBoxPreview("ec9999", null, false)));
            stack.Children.Add(CreateVariantStateCard("Hover", CreateSingleLineTextBoxPreview("ec9999", "fx-preview-hover", false)));
            stack.Children.Add(CreateVariantStateCard("Focus", CreateSingleLineTextBoxPreview("ec9999", "fx-preview-focus", false)));
            stack.Children.Add(CreateVariantStateCard("错误", CreateSingleLineTextBoxPreview("ec9999", "fx-preview-error", false)));
            stack.Children.Add(CreateVariantStateCard("禁用", CreateSingleLineTextBoxPreview("ec9999", null, true)));
            stack.Children.Add(CreateVariantStateCard("占位", CreateSingleLineTextBoxPreview(null, null, false)));
            stack.Children.Add(CreateVariantStateCard("占位 Hover", CreateSingleLineTextBoxPreview(null, "fx-preview-hover", false)));
            stack.Children.Add(CreateVariantStateCard("占位 Focus", CreateSingleLineTextBoxPreview(null, "fx-preview-focus", false)));
            stack.Children.Add(CreateVariantStateCard("占位禁用", CreateSingleLineTextBoxPreview(null, null, true)));
        }
        else if (IsSearchTextBoxComponent(option.ComponentKey))
        {
            // Only the last search box card passes text. The first three differ only by the state
            // marker.
            stack.Children.Add(CreateVariantStateCard("正常", CreateSearchTextBoxPreview(null, null)));
            stack.Children.Add(CreateVariantStateCard("Hover", CreateSearchTextBoxPreview(null, "fx-preview-hover")));
            stack.Children.Add(CreateVariantStateCard("Focus", CreateSearchTextBoxPreview(null, "fx-preview-focus")));
            stack.Children.Add(CreateVariantStateCard("输入后 Focus", CreateSearchTextBoxPreview("沪金", "fx-preview-focus")));
        }
        else if (IsBorderedGalvaRiaIconComponent(option.ComponentKey))
        {
            // Bordered icon cards come before the plain icon branch, so a key that passes both
            // checks shows these four states.
            stack.Children.Add(CreateVariantStateCard("正常", CreateBorderedGalvaRiaIconPreview(IconPreviewState.Normal)));
            stack.Children.Add(CreateVariantStateCard("Hover", CreateBorderedGalvaRiaIconPreview(IconPreviewState.Hover)));
            stack.Children.Add(CreateVariantStateCard("选中", CreateBorderedGalvaRiaIconPreview(IconPreviewState.Active)));
            stack.Children.Add(CreateVariantStateCard("禁用", CreateBorderedGalvaRiaIconPreview(IconPreviewState.Disabled)));
        }
        else if (IsGalvaRiaIconComponent(option.ComponentKey))
        {
            // The two flags are passed as (disabled, hover), matching the labels of the three
            // cards. The combination where both are true is never shown.
            stack.Children.Add(CreateVariantStateCard("正常", CreateGalvaRiaIconPreview(false, false)));
            stack.Children.Add(CreateVariantStateCard("Hover", CreateGalvaRiaIconPreview(false, true)));
            stack.Children.Add(CreateVariantStateCard("禁用", CreateGalvaRiaIconPreview(true, false)));
        }
        else if (IsComboBoxComponent(option.ComponentKey))
        {
            // ComboBox cards pass the component key on to the state helpers. Every card gets a
            // fresh BuildPreview result, and the disabled card's result is built with true.
            stack.Children.Add(CreateVariantStateCard("正常", ApplyComboBoxStatePreview(option.BuildPreview(false), ComboBoxPreviewState.Normal, option.ComponentKey)));
            stack.Children.Add(CreateVariantStateCard("Hover", ApplyComboBoxStatePreview(option.BuildPreview(false), ComboBoxPreviewState.Hover, option.ComponentKey)));
            stack.Children.Add(CreateVariantStateCard("展开", ApplyComboBoxStatePreview(option.BuildPreview(false), ComboBoxPreviewState.Open, option.ComponentKey)));
            // The two drop-down cards differ only in the item count passed, which comes from the
            // ComboBoxDefaultDropDownPreviewItemCount and
            // ComboBoxScrollableDropDownPreviewItemCount constants.
            stack.Children.Add(CreateVariantStateCard("6项默认高度", CreateComboBoxDropDownPreview(option.BuildPreview(false), option.ComponentKey, ComboBoxDefaultDropDownPreviewItemCount)));
            stack.Children.Add(CreateVariantStateCard("12项最大高度", CreateComboBoxDropDownPreview(option.BuildPreview(false), option.ComponentKey, ComboBoxScrollableDropDownPreviewItemCount)));
            stack.Children.Add(CreateVariantStateCard("激活", ApplyComboBoxStatePreview(option.BuildPreview(false), ComboBoxPreviewState.Active, option.ComponentKey)));
            stack.Children.Add(CreateVariantStateCard("禁用", ApplyComboBoxStatePreview(option.BuildPreview(true), ComboBoxPreviewState.Disabled, option.ComponentKey)));
        }
        else if (IsOverflowTabBarComponent(option.ComponentKey))
        {
            // The normal and disabled cards show the option's own preview directly. The drop-down
            // cards reuse the ComboBox item count constants with the flag set to false.
            stack.Children.Add(CreateVariantStateCard("正常", option.BuildPreview(false)));
            stack.Children.Add(CreateVariantStateCard("6项下拉", CreateOverflowTabBarDropDownPreview(option.ComponentKey, ComboBoxDefaultDropDownPreviewItemCount, false)));
            stack.Children.Add(CreateVariantStateCard("12项最大高度", CreateOverflowTabBarDropDownPreview(option.ComponentKey, ComboBoxScrollableDropDownPreviewItemCount, false)));
            stack.Children.Add(CreateVariantStateCard("禁用", option.BuildPreview(true)));
        }
        else if (IsFxTextBlockComponent(option.ComponentKey))
        {
            // The two flags are passed as (disabled, bold) to CreateFxTextBlockVariantPreview,
            // which gives three of the four possible combinations.
            stack.Children.Add(CreateVariantStateCard("正常", CreateFxTextBlockVariantPreview(option, false, false)));
            stack.Children.Add(CreateVariantStateCard("加粗", CreateFxTextBlockVariantPreview(option, false, true)));
            stack.Children.Add(CreateVariantStateCard("禁用", CreateFxTextBlockVariantPreview(option, true, false)));
        }
        else if (option.BuildComboBoxPreview != null && option.BuildListBoxPreview != null && option.BuildContextMenuPreview != null)
        {
            // This branch needs all three extra builders to be non-null. If any one is missing,
            // the option falls through to the generic normal and disabled cards.
            stack.Children.Add(CreateVariantStateCard("下拉框 正常", option.BuildComboBoxPreview(false)));
            stack.Children.Add(CreateVariantStateCard("列表 正常", option.BuildListBoxPreview(false)));
            stack.Children.Add(CreateVariantStateCard("菜单 正常", option.BuildContextMenuPreview(false)));
            stack.Children.Add(CreateVariantStateCard("下拉框 禁用", option.BuildComboBoxPreview(true)));
            stack.Children.Add(CreateVariantStateCard("列表 禁用", option.BuildListBoxPreview(true)));
            stack.Children.Add(CreateVariantStateCard("菜单 禁用", option.BuildContextMenuPreview(true)));
        }
        else
        {
            // Fallback branch: a normal card and a disabled card, plus a bold card between them
            // when IsTextComponent matches the key.
            stack.Children.Add(CreateVariantStateCard("正常", option.BuildPreview(false)));
            if (IsTextComponent(option.ComponentKey))
            {
                stack.Children.Add(CreateVariantStateCard("加粗", ApplyBoldPreview(option.BuildPreview(false))));
            }

            stack.Children.Add(CreateVariantStateCard("禁用", option.BuildPreview(true)));
        }

        // Wraps the card stack in a padded, rounded border that takes its fill and outline from
        // the theme brushes looked up by key.
        var panel = new FxBorder
        {
            Padding = new Thickness(12),
            Background = GetThemeBrush("SurfaceBrush"),
            BorderBrush = GetThemeBrush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = stack
        };
        return panel;
    }

    /// <summary>
    /// For the radio button key, compared case-insensitively, the group name embeds a new Guid in
    /// "N" format (32 hex digits, no hyphens). That gives every built preview its own radio group,
    /// apart from other previews on screen. Any other key gets an empty name, which the walk treats
    /// as blank and skips.
    /// </summary>
    private static Control CreateInteractiveSelectionPreview(BasicComponentVariantOption option)
    {
        var control = option.BuildPreview(false);
        var radioGroupName = string.Equals(option.ComponentKey, "avalonia.selection.radioButton", StringComparison.OrdinalIgnoreCase)
            ? $"basic-radio-interactive-{Guid.NewGuid():N}"
            : string.Empty;

        SetSelectionPreviewInteractivity(control, isInteractive: true, radioGroupName);
        return control;
    }

    /// <summary>
    /// Builds an unselected, enabled preview and lets every button inside it count clicks.
    /// </summary>
    private static Control CreateInteractiveButtonPreview(BasicComponentVariantOption option)
    {
        var control = option.BuildPreview(false);
        SetButtonPreviewInteractivity(control);
        return control;
    }

    /// <summary>
    /// IsLoading is set only when the root of the preview is itself an FxButton. Any other control
    /// is returned unchanged.
    /// </summary>
    private static Control CreateButtonLoadingPreview(BasicComponentVariantOption option)
    {
        var control = option.BuildPreview(false);
        if (control is FxButton button)
        {
            button.IsLoading = true;
        }

        return control;
    }

    /// <summary>
    /// Visits the whole preview tree and sets IsHitTestVisible on each visited control, so a
    /// wrapper that blocked hit testing no longer stops clicks from reaching the inner buttons.
    /// </summary>
    private static void SetButtonPreviewInteractivity(Control control)
    {
        control.IsHitTestVisible = true;

        if (control is FxButton button)
        {
            // The content is captured once before any click, so the label becomes the original
            // text plus the latest count. For example, "OK" clicked three times shows "OK 3", not
            // "OK 1 2 3". Null content becomes an empty string, so the first click shows " 1".
            // Non-string content keeps counting but the displayed content never changes.
            var originalContent = button.Content ?? string.Empty;
            var clickCount = 0;
            button.Click += (_, _) =>
            {
                clickCount++;
                if (originalContent is string text)
                {
                    button.Content = $"{text} {clickCount}";
                }
            };
        }

        // A panel recurses into each child control and then returns, so it is not also checked as
        // a content control or decorator.
        if (control is Panel panel)
        {
            foreach (var child in panel.Children.OfType<Control>())
            {
                SetButtonPreviewInteractivity(child);
            }

            return;
        }

        // FxButton is handled here too: if its content is a control, the walk continues into it
        // after the click handler is attached.
        if (control is ContentControl contentControl && contentControl.Content is Control childContent)
        {
            SetButtonPreviewInteractivity(childContent);
            return;
        }

        if (control is Decorator decorator && decorator.Child is Control decoratorChild)
        {
            SetButtonPreviewInteractivity(decoratorChild);
        }
    }

    /// <summary>
    /// Same walk as the button form, but it assigns isInteractive to every visited control and
    /// stamps the group name on radio buttons. Radio buttons are skipped when the name is null,
    /// empty or whitespace.
    /// </summary>
    private static void SetSelectionPreviewInteractivity(Control control, bool isInteractive, string radioGroupName)
    {
        control.IsHitTestVisible = isInteractive;

        if (control is FxRadioButton radioButton && !string.IsNullOrWhiteSpace(radioGroupName))
        {
            radioButton.GroupName = radioGroupName;
        }

        if (control is Panel panel)
        {
            foreach (var child in panel.Children.OfType<Control>())
            {
                SetSelectionPreviewInteractivity(child, isInteractive, radioGroupName);
            }

            return;
        }

        if (control is ContentControl contentControl && contentControl.Content is Control childContent)
        {
            SetSelectionPreviewInteractivity(childContent, isInteractive, radioGroupName);
            return;
        }

        // A decorator's child is the last case checked, and controls of any other kind end the
        // walk at that node.
        if (control is Decorator decorator && decorator.Child is Control decoratorChild)
        {
            SetSelectionPreviewInteractivity(decoratorChild, isInteractive, radioGroupName);
        }
    }
}

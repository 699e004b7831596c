/*
 * Builds the live preview controls for a component library panel. Its main subjects are the popup
 * family: context menus, popover, split view, tooltip, modal and drawer. It also builds a
 * clickable card, an item-config-driven context-menu surface and a row of buttons.
 * CreatePopupVariantOptions pairs each display label and key with a factory that takes a disabled
 * flag, so every preview can be rebuilt in either state. Simple previews are built inline and
 * passed through ApplyPreviewState, while interactive ones come from the static builders below.
 * Those builders wire their click handlers locally, so each call produces a self-contained control
 * whose toggle button opens a modal, drawer or menu created in the same call.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel
{
    /// <summary>
    /// Each entry supplies a label, a key and a factory invoked with the disabled flag. Several
    /// entries share the "avalonia.popup.panel" key while keeping distinct labels. Only the two
    /// context-menu entries pass the trailing true argument to CreateFxVariantOption.
    /// </summary>
    private IReadOnlyList<BasicComponentVariantOption> CreatePopupVariantOptions()
    {
        // The collection expression fixes the options in the order they are listed, from the menus
        // through the split view, tooltip and modals to the drawer.
        return
        [
            CreateFxVariantOption("FxContextMenu / 透明度菜单", "avalonia.popup.contextMenu.transparent", disabled =>
                CreateTransparentContextMenuPreview(disabled), "FxContextMenu", "透明度菜单", true),
            CreateFxVariantOption("FxContextMenu / 二级透明度菜单", "avalonia.popup.contextMenu.transparent.submenu", disabled =>
                CreateTransparentSubmenuPreview(disabled), "FxContextMenu", "二级透明度菜单", true),
            CreateFxVariantOption("FxPopup", "avalonia.popup.popover", disabled =>
                ApplyPreviewState(new FxBorder
                {
                    Padding = new Thickness(10),
                    Background = GetThemeBrush("SurfaceBrush"),
                    BorderBrush = GetThemeBrush("BorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = CreateThemedTextBlock("FxPopup 内容", "TextPrimaryBrush")
                }, "avalonia.popup.popover", disabled)),
            CreateFxVariantOption("FxSplitView", "avalonia.popup.panel", disabled =>
                ApplyPreviewState(new FxSplitView
                {
                    Width = ScenarioPreviewSurfaceWidth,
                    Height = 120,
                    IsPaneOpen = true,
                    DisplayMode = SplitViewDisplayMode.Inline,
                    OpenPaneLength = 96,
                    Pane = new FxTextBlock { Text = "Pane" },
                    Content = new FxTextBlock { Text = "Content" }
                }, "avalonia.popup.panel", disabled)),
            CreateFxVariantOption("FxToolTip", "avalonia.popup.toolTip", disabled =>
                ApplyPreviewState(new FxBorder
                {
                    Padding = new Thickness(10, 6),
                    Background = GetThemeBrush("SurfaceBrush"),
                    Child = CreateThemedTextBlock("提示内容", "TextPrimaryBrush")
                }, "avalonia.popup.toolTip", disabled)),
            CreateFxVariantOption("FxModal / 标准模态框", "avalonia.popup.panel", CreateModalVariantPreview, "FxModal", "标准模态框"),
            CreateFxVariantOption("FxModal / 危险确认", "avalonia.popup.panel", CreateDangerModalVariantPreview, "FxModal", "危险确认"),
            CreateFxVariantOption("FxDrawer / 右侧面板", "avalonia.popup.panel", CreateDrawerVariantPreview, "FxDrawer", "右侧面板")
        ];
    }

    /// <summary>
    /// Unlike the popup builders, this one is an instance method. Disabling sets both IsClickable
    /// and IsEnabled to false, so a disabled card cannot raise Click and its feedback line never
    /// changes.
    /// </summary>
    private Control CreateClickableFxCardPreview(bool disabled)
    {
        // This text block is kept in a local so the Click handler below can rewrite it in place.
        var clickFeedback = CreateThemedTextBlock("点击卡片可触发 Click 事件", "TextSecondaryBrush",
            fontKey: FontKeys.Small);
        var card = new FxCard
        {
            Width = 280,
            IsClickable = !disabled,
            IsEnabled = !disabled,
            Child = new FxStackPanel
            {
                Spacing = 6,
                Children =
                {
                    CreateThemedTextBlock("可点击种目卡片", "TextPrimaryBrush", fontKey: FontKeys.Normal, fontWeight: FontWeight.SemiBold),
                    CreateThemedTextBlock("IsClickable=true 启用手型光标和 :pressed 按压态。", "TextSecondaryBrush", fontKey: FontKeys.Small),
                    clickFeedback
                }
            }
        };

        // The counter is captured by the handler and is created fresh on each call, so every
        // rebuilt preview starts again from zero. The pre-increment makes the first click show
        // "×1" and the third show "×3".
        var clickCount = 0;
        card.Click += (_, _) => clickFeedback.Text = $"Click 事件 ×{++clickCount}";
        return ApplyPreviewState(card, "avalonia.display.card", disabled);
    }

    /// <summary>
    /// The toggle button opens the modal. Cancel and confirm both only close it. Disabled blocks
    /// input by clearing IsHitTestVisible on all three buttons rather than setting IsEnabled, and
    /// the result is not passed through ApplyPreviewState.
    /// </summary>
    private static Control CreateModalVariantPreview(bool disabled)
    {
        var cancelButton = new FxButton { Content = "取消", Variant = GalvaRiaButtonVariant.Secondary, IsHitTestVisible = !disabled };
        var confirmButton = new FxButton { Content = "确认", Variant = GalvaRiaButtonVariant.Primary, IsHitTestVisible = !disabled };

        var modal = new FxModal
        {
            Title = "确认提交",
            ModalWidth = 380,
            CloseOnEscape = true,
            CloseOnScrimClick = true,
            Content = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    new FxTextBlock { Text = "确认提交此委托单？提交后不可修改金额。", Variant = FxTextBlockVariant.Body },
                    new FxTextBlock { Text = "Tip：按 Esc 或点击遮罩可关闭；关闭时有退场动画。", Variant = FxTextBlockVariant.Description }
                }
            },
            FooterContent = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancelButton, confirmButton }
            }
        };

        // Neither footer button does anything beyond closing, so confirm and cancel behave the
        // same in this preview.
        cancelButton.Click += (_, _) => modal.Close();
        confirmButton.Click += (_, _) => modal.Close();

        var toggle = new FxButton
        {
            Content = "打开 FxModal（含动画）",
            Variant = GalvaRiaButtonVariant.Primary,
            IsHitTestVisible = !disabled,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Open is the only way into the modal here. Closing then happens through a footer button
        // or, as configured above, Escape or a scrim click.
        toggle.Click += (_, _) => modal.Open();

        // A Grid with no row or column definitions places the toggle and the modal in the same
        // single cell, so the modal overlays the toggle instead of stacking after it.
        return new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { toggle, modal }
        };
    }

    /// <summary>
    /// This builder matches the standard modal except for four settings. It uses the Danger variant
    /// with a warning icon on both the toggle and confirm buttons, and a wider dialog at 420.
    /// CloseOnScrimClick is false, which leaves Escape or a footer button as the only ways to
    /// close.
    /// </summary>
    private static Control CreateDangerModalVariantPreview(bool disabled)
    {
        var cancelButton = new FxButton { Content = "取消", Variant = GalvaRiaButtonVariant.Secondary, IsHitTestVisible = !disabled };
        var confirmButton = new FxButton
        {
            Content = "确认强平",
            Variant = GalvaRiaButtonVariant.Danger,
            LeadingIconKey = FigmaIconKeys.CommonWarning24,
            IsHitTestVisible = !disabled
        };

        var modal = new FxModal
        {
            Title = "强制平仓确认",
            ModalWidth = 420,
            CloseOnEscape = true,
            CloseOnScrimClick = false,
            Content = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    new FxTextBlock { Text = "确认强制平仓所有持仓？此操作不可逆，账户将立即清仓。", Variant = FxTextBlockVariant.Body },
                    new FxTextBlock { Text = "CloseOnScrimClick=false：点击遮罩不关闭，防止误操作。", Variant = FxTextBlockVariant.Description }
                }
            },
            FooterContent = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancelButton, confirmButton }
            }
        };

        cancelButton.Click += (_, _) => modal.Close();
        confirmButton.Click += (_, _) => modal.Close();

        var toggle = new FxButton
        {
            Content = "打开危险确认 FxModal",
            Variant = GalvaRiaButtonVariant.Danger,
            LeadingIconKey = FigmaIconKeys.CommonWarning24,
            IsHitTestVisible = !disabled,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        toggle.Click += (_, _) => modal.Open();

        return new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { toggle, modal }
        };
    }

    /// <summary>
    /// The drawer has no footer, so its close button lives inside the content stack. Its width
    /// reuses ScenarioPreviewSurfaceWidth, the same constant that sizes the split-view preview.
    /// </summary>
    private static Control CreateDrawerVariantPreview(bool disabled)
    {
        var closeButton = new FxButton { Content = "关闭抽屉", Variant = GalvaRiaButtonVariant.Secondary, IsHitTestVisible = !disabled };

        var drawer = new FxDrawer
        {
            Title = "筛选条件",
            DrawerWidth = ScenarioPreviewSurfaceWidth,
            CloseOnEscape = true,
            Content = new FxStackPanel
            {
                Spacing = 12,
                Children =
                {
                    new FxTextBlock { Text = "FxDrawer 从右侧滑入，适合筛选面板、设置项等不打断主流程的场景。", Variant = FxTextBlockVariant.Body },
                    new FxTextBlock { Text = "支持 Escape 关闭、TabNavigation 焦点循环。", Variant = FxTextBlockVariant.Description },
                    closeButton
                }
            }
        };

        // This button is the drawer's explicit exit. Besides it, only Escape closes the drawer, as
        // set by CloseOnEscape.
        closeButton.Click += (_, _) => drawer.Close();

        var toggle = new FxButton
        {
            Content = "打开 FxDrawer（右侧滑入）",
            Variant = GalvaRiaButtonVariant.Primary,
            IsHitTestVisible = !disabled,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        toggle.Click += (_, _) => drawer.Open();

        return new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children = { toggle, drawer }
        };
    }

    /// <summary>
    /// The menu is attached to the button in two ways. It is set as the button's ContextMenu, so a
    /// context request opens it, and it is also opened on a normal click. When disabled, clearing
    /// IsHitTestVisible stops the button from receiving either pointer input.
    /// </summary>
    private static Control CreateTransparentContextMenuPreview(bool disabled)
    {
        var button = new FxButton
        {
            Content = "打开透明菜单",
            Variant = GalvaRiaButtonVariant.Secondary,
            LeadingIconKey = FigmaIconKeys.CommonEllipsis24,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = !disabled
        };
        // Items in order are two plain entries, a separator, a nested submenu, and a checkbox item
        // that starts checked.
        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };
        menu.Items.Add(CreateContextMenuPreviewItem("交易"));
        menu.Items.Add(CreateContextMenuPreviewItem("画线下单"));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuPreviewSubmenu("图层显示"));
        menu.Items.Add(CreateContextMenuPreviewItem("坐标翻转", MenuItemToggleType.CheckBox, true));

        button.ContextMenu = menu;
        // Open(button) anchors the menu to the button, so a left click shows the same menu that a
        // context request would.
        button.Click += (_, _) => menu.Open(button);

        return ApplyPreviewState(button, "avalonia.popup.contextMenu.transparent", disabled);
    }

    /// <summary>
    /// This menu holds two plain-or-checkbox entries, a separator and a radio entry. Both toggle
    /// items start checked, so the preview shows the checked visual for each toggle type.
    /// </summary>
    private static Control CreateTransparentSubmenuPreview(bool disabled)
    {
        var button = new FxButton
        {
            Content = "打开二级菜单",
            Variant = GalvaRiaButtonVariant.Secondary,
            LeadingIconKey = FigmaIconKeys.CommonEllipsis24,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = !disabled
        };
        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };
        menu.Items.Add(CreateContextMenuPreviewItem("选项1"));
        menu.Items.Add(CreateContextMenuPreviewItem("选项2", MenuItemToggleType.CheckBox, true));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateContextMenuPreviewItem("单选项", MenuItemToggleType.Radio, true));

        button.ContextMenu = menu;
        button.Click += (_, _) => menu.Open(button);

        return ApplyPreviewState(button, "avalonia.popup.contextMenu.transparent.submenu", disabled);
    }

    /// <summary>
    /// The submenu is an ordinary preview item with three child items added to its own Items
    /// collection. Avalonia renders a menu item that has children as a submenu.
    /// </summary>
    private static FxMenuItem CreateContextMenuPreviewSubmenu(string text)
    {
        var item = CreateContextMenuPreviewItem(text);
        item.Items.Add(CreateContextMenuPreviewItem("主图"));
        item.Items.Add(CreateContextMenuPreviewItem("副图1"));
        item.Items.Add(CreateContextMenuPreviewItem("副图2"));
        return item;
    }

    /// <summary>
    /// Every item starts from the same header, toggle type and checked state. Only radio items
    /// receive extra setup.
    /// </summary>
    private static FxMenuItem CreateContextMenuPreviewItem(
        string text,
        MenuItemToggleType toggleType = MenuItemToggleType.None,
        bool isChecked = false)
    {
        var item = new FxMenuItem
        {
            Header = text,
            ToggleType = toggleType,
            IsChecked = isChecked
        };
        // Every radio item built here is given the same fixed group name, regardless of which menu
        // it belongs to.
        if (toggleType == MenuItemToggleType.Radio)
        {
            item.GroupName = "PreviewRadioGroup";
        }

        return item;
    }

    /// <summary>
    /// The menu surface is created directly rather than as a popup, so its items render inline. The
    /// config is passed to every item, and the disabled flag is applied through IsEnabled on each
    /// item rather than on the surface.
    /// </summary>
    private static FxContextMenuSurface CreateItemConfigContextMenuSurfacePreview(FxItemConfig config, bool disabled)
    {
        var surface = new FxContextMenuSurface(FxContextMenuVariant.Transparent);
        // These four labels become items in array order. Only index 1 is marked selected, so "卖开
        // IF2506" shows the selected state.
        string[] symbols = ["买开  IF2506", "卖开  IF2506", "买平  IH2506", "卖平  AU2506"];
        for (var index = 0; index < symbols.Length; index++)
        {
            var item = new FxContextMenuItem(FxContextMenuVariant.Transparent, config)
            {
                Text = symbols[index],
                IsSelected = index == 1,
                IsEnabled = !disabled
            };
            surface.ItemsPanel.Children.Add(item);
        }

        return surface;
    }

    /// <summary>
    /// The button row takes no disabled flag and is not passed through ApplyPreviewState. It shows
    /// default, primary, leading-icon, trailing-icon and loading buttons side by side.
    /// </summary>
    private Control BuildButtonPreview()
    {
        // The GapSm metric expression is evaluated once while the row is built, so the spacing is
        // a fixed number from then on rather than a live binding.
        return new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm),
            Children =
            {
                new FxButton { Content = "默认按钮", Variant = GalvaRiaButtonVariant.Default },
                new FxButton { Content = "主按钮", Variant = GalvaRiaButtonVariant.Primary },
                new FxButton { Content = "带前置图标", Variant = GalvaRiaButtonVariant.Secondary, LeadingIconKey = FigmaIconKeys.CommonSearch24 },
                new FxButton { Content = "带后置图标", Variant = GalvaRiaButtonVariant.Secondary, TrailingIconKey = FigmaIconKeys.CommonArrowRight24 },
                new FxButton { Content = "加载中", Variant = GalvaRiaButtonVariant.Primary, IsLoading = true }
            }
        };
    }
}

/*
 * Builds preview controls for a component library panel, each returned as a ready-made Control for
 * the caller to place. These include a data grid, a clickable card, modal and drawer demos, menu
 * items, a drag-and-dock mock-up and a form section. The modal and drawer builders pair a trigger
 * button with the overlay inside one Grid, so that button clicks can call Open and Close on it.
 * Most builders take a disabled flag and pass it to ApplyPreviewState, or set it as
 * IsHitTestVisible on their buttons. Colours come from token keys through the Border and TextBlock
 * extension helpers or a resource lookup rather than fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Builds a fixed three-row grid with two explicit text columns bound by property name to
    /// PreviewRow. Hit testing is off, so the grid cannot be clicked, sorted or resized even though
    /// column resizing is enabled.
    /// </summary>
    private Control BuildCommonDataGridPreview(bool disabled)
    {
        var grid = new FxDataGrid
        {
            Width = 320,
            Height = 170,
            AutoGenerateColumns = false,
            CanUserResizeColumns = true,
            IsHitTestVisible = false,
            ItemsSource = new[]
            {
                new PreviewRow("指标 A", "12.5%"),
                new PreviewRow("指标 B", "-3.2%"),
                new PreviewRow("指标 C", "0.8%"),
            },
            Columns =
            {
                new DataGridTextColumn { Header = "名称", Binding = new Avalonia.Data.Binding(nameof(PreviewRow.Name)) },
                new DataGridTextColumn { Header = "值", Binding = new Avalonia.Data.Binding(nameof(PreviewRow.Value)) },
            },
        };
        // The same component key and disabled flag go to ApplyPreviewState, which returns the
        // final control in place of the bare grid.
        return ApplyPreviewState(grid, "avalonia.items.dataGrid", disabled);
    }

    /// <summary>
    /// The text variant is resolved from the component key, with fallbackVariant passed as the
    /// fallback. The trailing 1 is forwarded unchanged to CreateFxTextBlockPreview.
    /// </summary>
    private FxTextBlock CreateCommonComponentText(string componentKey, string text, FxTextBlockVariant fallbackVariant, FontWeight? fontWeight = null, TextWrapping textWrapping = TextWrapping.NoWrap)
    {
        var textBlock = CreateFxTextBlockPreview(text, ResolveComponentTextVariant(componentKey, fallbackVariant), fontWeight, textWrapping, 1);
        // Looks up the component's "foreground" token brush first and falls back to the theme's
        // TextPrimaryBrush when that lookup returns null.
        textBlock.Foreground = ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, "foreground")) ?? GetThemeBrush("TextPrimaryBrush");
        return textBlock;
    }

    /// <summary>
    /// Wraps a description-style text in a padded border, with 10 horizontal and 6 vertical
    /// padding, so it reads as a small badge.
    /// </summary>
    private Control CreateCommonLayoutBadge(string componentKey, string text)
    {
        var border = new FxBorder
        {
            Padding = new Thickness(10, 6),
            Child = CreateCommonComponentText(componentKey, text, FxTextBlockVariant.Description)
        };
        return border;
    }

    private Control BuildCommonClickableCardPreview(bool disabled)
    {
        // Disabled turns off both IsClickable and IsEnabled, so a disabled card takes no clicks
        // and also shows the control's disabled state. Both text lines use the card's component
        // key, so they pick up the card's foreground token.
        var card = new FxCard
        {
            Width = ScenarioPreviewSurfaceWidth,
            IsClickable = !disabled,
            IsEnabled = !disabled,
            Child = new FxStackPanel
            {
                Spacing = 6,
                Children =
                {
                    CreateCommonComponentText("avalonia.display.card", "沪深 300 ETF", FxTextBlockVariant.Body, FontWeight.SemiBold),
                    CreateCommonComponentText("avalonia.display.card", "点击选中此标的，感受 :pressed 按压态与 Cursor=Hand。", FxTextBlockVariant.Description, textWrapping: TextWrapping.Wrap),
                },
            },
        };
        return ApplyPreviewState(card, "avalonia.display.card", disabled);
    }

    /// <summary>
    /// The buttons stay in the visual tree when disabled, but setting IsHitTestVisible to false
    /// stops them from receiving pointer input.
    /// </summary>
    private static Control BuildCommonModalPreview(bool disabled)
    {
        var cancelButton = new FxButton
        {
            Content = "取消",
            Variant = GalvaRiaButtonVariant.Ghost,
            IsHitTestVisible = !disabled,
        };
        var confirmButton = new FxButton
        {
            Content = "确认提交",
            Variant = GalvaRiaButtonVariant.Primary,
            IsHitTestVisible = !disabled,
        };
        var footer = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        footer.Children.Add(cancelButton);
        footer.Children.Add(confirmButton);
        var modal = new FxModal
        {
            Title = "确认提交委托",
            ModalWidth = 380,
            CloseOnEscape = true,
            CloseOnScrimClick = true,
            Content = new FxTextBlock { Text = "确认提交此委托单？按 Esc 或点击遮罩可关闭，关闭时有退场动画。", Variant = FxTextBlockVariant.Description },
            FooterContent = footer,
        };
        // Both footer buttons only close the modal; neither does anything else. The lambdas
        // capture the local modal, so they can only be attached once it has been created.
        cancelButton.Click += (_, _) => modal.Close();
        confirmButton.Click += (_, _) => modal.Close();
        var triggerButton = new FxButton
        {
            Content = "打开 FxModal",
            Variant = GalvaRiaButtonVariant.Primary,
            IsHitTestVisible = !disabled,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The trigger is the only way to open the modal. Once it is open, Escape, a scrim click or
        // either footer button closes it, because CloseOnEscape and CloseOnScrimClick are both
        // true.
        triggerButton.Click += (_, _) => modal.Open();
        // The modal shares a Grid cell with the trigger so that it is part of the returned control
        // tree; without it, Open would have no attached overlay to show.
        return new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Children = { triggerButton, modal } };
    }

    /// <summary>
    /// Has the same structure as BuildCommonModalPreview, but it uses Danger buttons with a warning
    /// icon and a 400 modal width.
    /// </summary>
    private static Control BuildCommonDangerModalPreview(bool disabled)
    {
        var cancelButton = new FxButton
        {
            Content = "取消",
            Variant = GalvaRiaButtonVariant.Ghost,
            IsHitTestVisible = !disabled,
        };
        var confirmButton = new FxButton
        {
            Content = "确认强平",
            Variant = GalvaRiaButtonVariant.Danger,
            LeadingIconKey = FigmaIconKeys.CommonWarning24,
            IsHitTestVisible = !disabled,
        };
        var footer = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        footer.Children.Add(cancelButton);
        footer.Children.Add(confirmButton);
        // CloseOnScrimClick is false, so a stray click on the backdrop does not close the modal.
        // Only Escape or one of the two footer buttons will.
        var modal = new FxModal
        {
            Title = "强制平仓确认",
            ModalWidth = 400,
            CloseOnEscape = true,
            CloseOnScrimClick = false,
            Content = new FxTextBlock { Text = "此操作将强制平仓所有持仓，不可撤销。CloseOnScrimClick=false 防止误操作。", Variant = FxTextBlockVariant.Description },
            FooterContent = footer,
        };
        cancelButton.Click += (_, _) => modal.Close();
        confirmButton.Click += (_, _) => modal.Close();
        var triggerButton = new FxButton
        {
            Content = "打开危险确认弹窗",
            Variant = GalvaRiaButtonVariant.Danger,
            LeadingIconKey = FigmaIconKeys.CommonWarning24,
            IsHitTestVisible = !disabled,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        triggerButton.Click += (_, _) => modal.Open();
        return new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Children = { triggerButton, modal } };
    }

    /// <summary>
    /// Unlike the modals, the drawer's close button sits inside its content, and CloseOnScrimClick
    /// is never set, so the drawer uses its own default for it.
    /// </summary>
    private static Control BuildCommonDrawerPreview(bool disabled)
    {
        var closeButton = new FxButton
        {
            Content = "关闭",
            Variant = GalvaRiaButtonVariant.Ghost,
            IsHitTestVisible = !disabled,
        };
        var drawer = new FxDrawer
        {
            Title = "筛选条件",
            DrawerWidth = 280,
            CloseOnEscape = true,
            Content = new FxStackPanel
            {
                Spacing = 12,
                Children =
                {
                    new FxTextBlock { Text = "FxDrawer 从右侧滑入，适合筛选面板、设置项等辅助场景，不打断主操作流程。", Variant = FxTextBlockVariant.Description },
                    closeButton,
                },
            },
        };
        // The handler captures drawer after it is built, because the button is created before the
        // drawer that contains it.
        closeButton.Click += (_, _) => drawer.Close();
        var triggerButton = new FxButton
        {
            Content = "打开筛选抽屉",
            Variant = GalvaRiaButtonVariant.Ghost,
            LeadingIconKey = FigmaIconKeys.CommonMenu24,
            IsHitTestVisible = !disabled,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        triggerButton.Click += (_, _) => drawer.Open();
        // The drawer shares the Grid with its trigger, for the same reason as in the modal
        // previews.
        return new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Children = { triggerButton, drawer } };
    }

    /// <summary>
    /// Returns an FxMenuItem typed as the base MenuItem. Its icon is a 14×14 GalvaRiaIcon filled
    /// with the secondary icon brush key.
    /// </summary>
    private static MenuItem CreateMenuItem(string text, string iconKey)
    {
        var menuItem = new FxMenuItem { Header = text };
        menuItem.Icon = new GalvaRiaIcon
        {
            IconKey = iconKey,
            Width = 14,
            Height = 14,
            FillColorKey = "Brush.IconSecondary",
        };
        return menuItem;
    }

    /// <summary>
    /// Stacks the ghost chip, the dock-zone mock-up and a wrapped hint line. The hint's colour and
    /// size come from token keys, not fixed values.
    /// </summary>
    private Control BuildDragInteractionPreview()
    {
        var panel = new FxStackPanel { Spacing = 12 };
        panel.Children.Add(CreateGhostChipPreview());
        panel.Children.Add(CreateDockZonePreview());
        var hint = new FxTextBlock { Text = "拖拽中间态：按住拾起 → 跟随幽灵卡 → 五分区命中 → 落位。品牌蓝随 Token 实时联动。", TextWrapping = TextWrapping.Wrap };
        TextBlockExtension.SetForegroundKey(hint, "Brush.TextSecondary");
        TextBlockExtension.SetFontSizeKey(hint, FontKeys.Smaller);
        panel.Children.Add(hint);
        return panel;
    }

    /// <summary>
    /// Builds a static picture of a card being dragged: a brand-coloured glyph, a title and a round
    /// "+" badge, inside a bordered chip.
    /// </summary>
    private Control CreateGhostChipPreview()
    {
        var glyph = new FxTextBlock { Text = "成", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        TextBlockExtension.SetFontSizeKey(glyph, FontKeys.Biggest);
        TextBlockExtension.SetForegroundKey(glyph, "Brush.TextBrand");

        var title = new FxTextBlock { Text = "成交明细", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        TextBlockExtension.SetFontSizeKey(title, FontKeys.Small);
        TextBlockExtension.SetForegroundKey(title, "Brush.TextPrimary");

        // The top margin of -1 moves the "+" up one pixel within its 16×16 circle. A CornerRadius
        // of 8, half the size, makes that border a circle.
        var dot = new FxTextBlock { Text = "+", FontWeight = FontWeight.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) };
        TextBlockExtension.SetFontSizeKey(dot, FontKeys.Smaller);
        var dotBorder = new FxBorder { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center, Child = dot };
        BorderExtension.SetBackgroundKey(dotBorder, "Brush.SurfaceBrand");

        var header = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(glyph);
        header.Children.Add(title);
        header.Children.Add(dotBorder);

        var ghost = new FxBorder
        {
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 9),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = header,
        };
        // The -2.5 degree rotation tilts the chip so it looks lifted off the page; it changes only
        // rendering, not layout.
        ghost.RenderTransform = new RotateTransform(-2.5);
        BorderExtension.SetBackgroundKey(ghost, "Brush.SurfaceSecondary");
        BorderExtension.SetBorderBrushKey(ghost, "Brush.SurfaceBrand");
        return ghost;
    }

    /// <summary>
    /// Uses two equal star columns, and every overlay goes into column 1. For example, with a
    /// 400-wide area, the tint, the edge bar and the tag all sit in the right 200.
    /// </summary>
    private Control CreateDockZonePreview()
    {
        var grid = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*") };

        // An opacity of 0.16 turns the brand surface colour into a light tint over the right half.
        var leftArea = new FxBorder { Opacity = 0.16, Margin = new Thickness(0) };
        BorderExtension.SetBackgroundKey(leftArea, "Brush.SurfaceBrand");
        Grid.SetColumn(leftArea, 1);
        grid.Children.Add(leftArea);

        // Because it is left-aligned in column 1, this 2.5-wide bar marks the split between the
        // two halves. Its 10 top and bottom margin keeps it short of the area's edges.
        var edge = new FxBorder
        {
            Width = 2.5,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 10),
            CornerRadius = new CornerRadius(1.5),
        };
        BorderExtension.SetBackgroundKey(edge, "Brush.SurfaceBrand");
        Grid.SetColumn(edge, 1);
        grid.Children.Add(edge);

        var tag = new FxTextBlock { Text = "右侧插入", FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        TextBlockExtension.SetFontSizeKey(tag, FontKeys.Smaller);
        var tagBorder = new FxBorder { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = tag };
        BorderExtension.SetBackgroundKey(tagBorder, "Brush.SurfaceBrand");
        Grid.SetColumn(tagBorder, 1);
        grid.Children.Add(tagBorder);

        // ClipToBounds keeps the tint and bar inside the rounded 4-radius border of the 84-high
        // drop area.
        var dropArea = new FxBorder
        {
            Height = 84,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = grid,
        };
        BorderExtension.SetBackgroundKey(dropArea, "Brush.SurfaceQuaternary");
        BorderExtension.SetBorderBrushKey(dropArea, "Brush.Border04");
        return dropArea;
    }

    /// <summary>
    /// Wraps the field and search previews in separate titled preview cards, stacked with 12
    /// spacing between them.
    /// </summary>
    private Control BuildFormPreview()
    {
        var panel = new FxStackPanel { Spacing = 12 };
        panel.Children.Add(CreatePreviewCard("输入组", BuildFieldPreview()));
        panel.Children.Add(CreatePreviewCard("搜索", BuildSearchPreview()));
        return panel;
    }
}

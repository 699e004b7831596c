/*
 * Supplies the shared look of the settings pages. The brush properties look up theme resource keys
 * in Themes.Brushes on every read, and the static factories build Fx controls with fixed margins,
 * spacing and sizes. Body layout and check-line layout share the padding constants, so changing
 * one of them moves both. The combo box factory also attaches per-instance styles covering the
 * normal, hover and selected states of its dropdown items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings
{
    /// <summary>
    /// 系统全局设置内容共享样式工具。
    /// </summary>
    /// <remarks>
    /// 复用主题资源中的各用途颜色，把设置页右侧基础控件收敛到统一的画笔与常用控件工厂，
    /// 避免实际表单正文、确认弹窗和轻导航正文标题出现各写各的颜色与排版。
    /// </remarks>
    public static class SystemSettingsUi
    {
        /// <summary>
        /// These body margins are in device-independent units. CreateCheckLinePanel also reuses
        /// BodyPaddingTop as its horizontal spacing and BodyPaddingBottom as its top margin.
        /// </summary>
        private const double BodyPaddingLeftRight = 16;
        private const double BodyPaddingTop = 10;
        private const double BodyPaddingBottom = 14;

        /// <summary>
        /// 获取用于设置页区域背景与下拉面板底色的画笔。
        /// </summary>
        public static IBrush SurfaceBackgroundBrush => Themes.Brushes["Brush.SurfacePrimary"];

        /// <summary>
        /// 获取用于分隔线与边框的画笔。
        /// </summary>
        public static IBrush DividerBrush => Themes.Brushes["Brush.Border04"];

        /// <summary>
        /// 获取用于正文文本、标题与按钮文字等核心元素的前景画笔。
        /// </summary>
        public static IBrush PrimaryTextBrush => Themes.Brushes["Brush.TextPrimary"];

        /// <summary>
        /// 获取用于设置项说明、下拉选项列表以及多种层级辅助文本的前景画笔。
        /// </summary>
        public static IBrush SecondaryTextBrush => Themes.Brushes["Brush.TextSecondary"];

        /// <summary>
        /// 获取用于空态提示与已禁用控件文字等三级辅助文本的前景画笔。
        /// </summary>
        public static IBrush TertiaryTextBrush => Themes.Brushes["Brush.TextTertiary"];

        /// <summary>
        /// 获取用于顶部 Tab 选中态的高亮底色画笔。
        /// </summary>
        public static IBrush SelectedTabBrush => Themes.Brushes["Brush.SurfaceHover"];

        /// <summary>
        /// 获取用于系统全局设置下拉列表项悬浮态的底色画笔。
        /// </summary>
        public static IBrush ComboItemHoverBrush => Themes.Brushes["Brush.SurfaceHover"];

        /// <summary>
        /// 获取用于系统全局设置下拉列表项选中态的底色画笔。
        /// </summary>
        public static IBrush ComboItemSelectedBrush => Themes.Brushes["Brush.SurfaceBrand"];

        /// <summary>
        /// 创建系统设置正文使用的垂直布局容器。
        /// </summary>
        /// <remarks>
        /// 统一正文外边距，避免各设置页自行指定布局容器边距导致正文节奏不一致。
        /// </remarks>
        /// <returns>用于承载设置构建区与动作区的布局容器。</returns>
        public static StackPanel CreateBodyPanel()
        {
            FxStackPanel panel = new FxStackPanel();
            // Thickness takes left, top, right and bottom, which gives 16, 10, 16 and 14 around
            // the body.
            panel.Margin = new Thickness(BodyPaddingLeftRight, BodyPaddingTop, BodyPaddingLeftRight, BodyPaddingBottom);
            return panel;
        }

        /// <summary>
        /// 创建系统设置正文组标题文本块。
        /// </summary>
        /// <param name="text">标题的展示文本。</param>
        /// <returns>使用统一主文字画笔的标题文本块。</returns>
        public static TextBlock CreateSectionTitle(string text)
        {
            // Medium weight marks the title. No font size is set here, so the title keeps the
            // inherited size, unlike CreateCheckText.
            FxTextBlock title = new()
            {
                Text = text,
                Foreground = PrimaryTextBrush,
                FontWeight = FontWeight.Medium,
            };
            return title;
        }

        /// <summary>
        /// 创建开关类复选框与说明文本使用的布局容器。
        /// </summary>
        /// <remarks>
        /// 固定容器的水平方向、间距、外边距与垂直居中规则，
        /// 让同组复选行在不同平台上保持一致的节奏，而不需要在每个调用点重复设置数值。
        /// </remarks>
        /// <returns>配置好水平布局与居中对齐的容器。</returns>
        public static StackPanel CreateCheckLinePanel()
        {
            // This puts ten units between the checkbox and its text, taken from BodyPaddingTop.
            FxStackPanel panel = new FxStackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = BodyPaddingTop,
            };
            // There is only a top margin of 14, so each check line is separated from the row above
            // it and the last line adds no space below.
            panel.Margin = new Thickness(0, BodyPaddingBottom, 0, 0);
            panel.VerticalAlignment = VerticalAlignment.Center;
            return panel;
        }

        /// <summary>
        /// 创建复选行说明文本块。
        /// </summary>
        /// <param name="text">说明文本。</param>
        /// <returns>垂直居中并使用统一字号的说明文本块。</returns>
        public static TextBlock CreateCheckText(string text)
        {
            FxTextBlock content = new FxTextBlock()
            {
                Text = text,
                Foreground = PrimaryTextBrush,
            };
            content.VerticalAlignment = VerticalAlignment.Center;
            // The font size comes from the FontKeys.Medium key rather than a fixed number.
            content.SetFontSizeKey(FontKeys.Medium);
            return content;
        }

        /// <summary>
        /// 创建系统设置页底部统一使用的独立操作按钮。
        /// </summary>
        /// <remarks>
        /// 统一页面底部操作按钮的基础尺寸、布局与文本样式属性，
        /// 让主操作（应用、保存）与次级操作（取消）在整体视觉上保持协调一致。
        /// 具体颜色与交互状态由主题样式统一管理。
        /// </remarks>
        /// <param name="text">按钮上展示的文本。</param>
        /// <param name="primary">指定应用主操作样式，否则使用次操作样式。</param>
        /// <param name="onClick">用户单击按钮后执行的回调。</param>
        /// <returns>配置好统一外观与交互属性的按钮实例。</returns>
        public static FxButton CreateFooterButton(string text, bool primary, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick)
        {
            FxButton button = new FxButton();
            button.Content = text;
            // True selects the main-action variant and false the secondary one. The fixed width of
            // 84 keeps footer buttons equal in size whatever the text length.
            button.Variant = primary ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Secondary;
            button.Size = GalvaRiaControlSize.Small;
            button.Width = 84;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            // The handler is attached here and never removed by this class, so the button holds on
            // to the callback.
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// 创建设置页内部使用的轻量动作按钮。
        /// </summary>
        /// <param name="text">按钮上展示的文本。</param>
        /// <returns>配置好尺寸与对齐方式的动作按钮实例。</returns>
        public static FxButton CreateLightActionButton(string text)
        {
            // No click handler or variant is set, so callers attach Click themselves and the
            // default variant applies. MinWidth 72 lets longer text widen the button, unlike the
            // fixed footer width.
            FxButton button = new FxButton();
            button.Content = text;
            button.Size = GalvaRiaControlSize.Small;
            button.MinWidth = 72;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            return button;
        }

        /// <summary>
        /// 创建系统设置页统一使用的下拉选择框。
        /// </summary>
        /// <remarks>
        /// 统一下拉选择框显示区域的背景、前景、边框、内边距与尺寸属性，
        /// 避免在各页面中重复处理下拉选择框的视觉样式。
        /// </remarks>
        /// <param name="items">要绑定到下拉选择框的数据项集合。</param>
        /// <param name="selectedItem">初始选中项。</param>
        /// <returns>配置好统一外观的下拉选择框实例。</returns>
        public static ComboBox CreateComboBox(Array items, object? selectedItem)
        {
            FxComboBox comboBox = new FxComboBox();
            comboBox.ItemsSource = items;
            comboBox.SelectedItem = selectedItem;
            // The fixed size of 172 by 28 with 8 units of horizontal padding keeps every settings
            // dropdown the same size. The border uses the same Brush.Border04 key as DividerBrush.
            comboBox.Width = 172;
            comboBox.Height = 28;
            comboBox.Padding = new Thickness(8, 0, 8, 0);
            comboBox.Background = SurfaceBackgroundBrush;
            comboBox.Foreground = PrimaryTextBrush;
            comboBox.BorderBrush = Themes.Brushes["Brush.Border04"];
            comboBox.BorderThickness = new Thickness(1);
            // The styles are added to this instance only, so they affect this combo box and its
            // items and no other control.
            ApplyComboBoxTheme(comboBox);
            return comboBox;
        }

        /// <summary>
        /// 为系统全局设置页的下拉列表应用统一主题，确保其模板和下拉项底色跟随主题语义化方案。
        /// </summary>
        /// <remarks>
        /// 同时侧重于正常态、悬浮态、选中态三个状态保证视觉一致性，
        /// 避免不同下拉列表之间视觉语调不一致。
        /// </remarks>
        /// <param name="comboBox">需要应用主题的下拉列表。</param>
        private static void ApplyComboBoxTheme(ComboBox comboBox)
        {
            // This targets the Border inside the combo box template so the closed box keeps the
            // surface colour. Each brush is looked up once, when the style is built, not on each
            // state change.
            comboBox.Styles.Add(new Style(x => x.OfType<ComboBox>().Template().OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Themes.Brushes["Brush.SurfacePrimary"]),
                }
            });
            // This is the base item state: surface background, primary text and a transparent
            // border, so items show no outline.
            comboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
            {
                Setters =
                {
                    new Setter(ComboBoxItem.BackgroundProperty, Themes.Brushes["Brush.SurfacePrimary"]),
                    new Setter(ComboBoxItem.ForegroundProperty, PrimaryTextBrush),
                    new Setter(ComboBoxItem.BorderBrushProperty, Brushes.Transparent),
                }
            });
            // Pointer-over is matched as a pseudoclass and only swaps the background, keeping the
            // primary text.
            comboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(ComboBoxItem.BackgroundProperty, ComboItemHoverBrush),
                    new Setter(ComboBoxItem.ForegroundProperty, PrimaryTextBrush),
                }
            });
            // This style is added after the hover style, so an item that is both selected and
            // under the pointer takes this brand background. Its text uses fixed white instead of
            // a theme brush.
            comboBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>().Class(":selected"))
            {
                Setters =
                {
                    new Setter(ComboBoxItem.BackgroundProperty, ComboItemSelectedBrush),
                    new Setter(ComboBoxItem.ForegroundProperty, Brushes.White),
                }
            });
        }
    }
}

/*
 * Builds a text input with a placeholder line drawn over it in the same grid cell, plus local
 * styles that keep the input borderless when hovered or focused. The placeholder is shown or
 * hidden by the focus and text-change handlers: it shows only while the input is empty and
 * unfocused. The constructor sets a base look; ApplyModernLoginStyle later overrides sizes, fonts,
 * padding and colours for the login page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.UI;
using System;

namespace GalvaRia.Product.LoginBox
{
    /// <summary>
    /// 登录页带占位提示的输入框容器。
    /// 输入框边框保持透明，悬停和聚焦时也不显示边框颜色。
    /// </summary>
    public class WaterMarkTextBox : UserControl
    {
        /// <summary>
        /// Marker class added to TxtMain; the local styles match only text boxes that carry it.
        /// </summary>
        private const string LoginInputTextBoxClass = "login-input-textbox";
        private const double LoginInputBaseHorizontalPadding = 12;
        /// <summary>
        /// Comma-separated fallback list; the first installed font in the list is used.
        /// </summary>
        private static readonly FontFamily LoginFontFamily = new FontFamily("PingFang SC, Microsoft YaHei UI, Noto Sans CJK SC, Sans");
        private Grid _root;

        public FxTextBox TxtMain;
        public FxTextBlock TxtAssist;
        // API 兼容：旧代码访问 TextBox.MaxLength / TextBox.Text，委托到内部文本框
        public int MaxLength { get => TxtMain.MaxLength; set => TxtMain.MaxLength = value; }
        /// <summary>
        /// Reads and writes the inner text box directly, so assigning Text raises
        /// TxtMain.TextChanged and updates the placeholder.
        /// </summary>
        public string Text { get => TxtMain.Text; set => TxtMain.Text = value; }
        public WaterMarkTextBox()
        {
            _root = new FxGrid();
            TxtMain = new FxTextBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = 26
            };
            TxtAssist = new FxTextBlock
            {
                Margin = new Thickness(7, 2, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            ThemeMetricAutoBinder.EnableFor(this);
            _root.ColumnDefinitions.Add(new ColumnDefinition());
            _root.RowDefinitions.Add(new RowDefinition());
            _root.AddElement(TxtMain, 0, 0);
            // The placeholder is added after the input into the same cell, so it draws on top.
            // Turning off hit-testing lets clicks pass through to the input underneath.
            _root.AddElement(TxtAssist, 0, 0);
            TxtAssist.IsEnabled = false;
            TxtAssist.IsHitTestVisible = false;
            TxtAssist.SetForegroundKey("Brush.TextTertiary");
            TxtMain.BorderThickness = new Thickness(0);
            TxtMain.TextChanged += OnTbMainTextChanged;
            TxtMain.GotFocus += TxtMain_GotFocus;
            TxtMain.LostFocus += TxtMain_LostFocus;
            // Initial foreground; ApplyModernLoginStyle replaces it with the primary text brush.
            TxtMain.SetForegroundKey("Brush.TextTertiary");
            TxtMain.Classes.Add("borderless");
            TxtMain.Classes.Add(LoginInputTextBoxClass);
            // The styles are added to this control's own Styles, so they reach TxtMain as a
            // descendant without changing other text boxes in the app.
            InstallLoginInputStyles();
            Content = _root;
        }

        /// <summary>
        /// Raises the minimum height to 44px and gives the text 12px side padding. The placeholder
        /// gets the same 12px left margin, so it starts where typed text starts. The caret brush is
        /// a dynamic resource, so it follows theme changes.
        /// </summary>
        public void ApplyModernLoginStyle()
        {
            TxtMain.MinHeight = 44;
            TxtMain.Padding = new Thickness(LoginInputBaseHorizontalPadding, 0, LoginInputBaseHorizontalPadding, 0);
            TxtMain.SetBackgroundKey("Brush.Transparent");
            TxtMain.SetFontSizeKey(FontKeys.Smaller);
            TxtMain.FontFamily = LoginFontFamily;
            TxtMain.FontWeight = FontWeight.Normal;
            TxtMain.SetForegroundKey("LoginBox.FormPrimaryText");
            TxtMain.Bind(TextBox.CaretBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.FocusRing"));
            TxtAssist.Margin = new Thickness(LoginInputBaseHorizontalPadding, 0, 0, 0);
            TxtAssist.SetFontSizeKey(FontKeys.Smaller);
            TxtAssist.FontFamily = LoginFontFamily;
            TxtAssist.FontWeight = FontWeight.Normal;
            TxtAssist.SetForegroundKey("LoginBox.FormMutedText");
        }

        // 登录输入框在 Avalonia 样式层面取消默认边框效果。
        private void InstallLoginInputStyles()
        {
            // Separate styles clear the border brush on hover and on focus, and also clear the
            // background and border of the template's PART_BorderElement.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class(LoginInputTextBoxClass).Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent")),
                },
            });
            // 清除 focus 时的边框颜色，让输入框保持透明
            Styles.Add(new Style(x => x.OfType<TextBox>().Class(LoginInputTextBoxClass).Class(":focus"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent")),
                },
            });
            // 同时清除 TextBox.PART_BorderElement 的背景色和边框以确保透明背景
            Styles.Add(new Style(x => x.OfType<TextBox>().Class(LoginInputTextBoxClass)
                .Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent")),
                    new Setter(Border.BorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                },
            });
        }

        /// <summary>
        /// Shows the placeholder again only if the user leaves an empty field.
        /// </summary>
        private void TxtMain_LostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (TxtMain.Text == null || TxtMain.Text.Length == 0)
            {
                TxtAssist.IsVisible = true;
            }
        }

        private void TxtMain_GotFocus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
        {
            if (TxtMain.IsFocused)
            {
                TxtAssist.IsVisible = false;
            }
        }

        /// <summary>
        /// Also covers text set from code: text set while unfocused hides the placeholder, and
        /// clearing it while unfocused brings it back.
        /// </summary>
        private void OnTbMainTextChanged(object? sender, EventArgs e)
        {
            if (TxtMain.Text == null || TxtMain.Text.Length == 0)
            {
                if (!TxtMain.IsFocused)
                {
                    TxtAssist.IsVisible = true;
                }
                else
                {
                    TxtAssist.IsVisible = false;
                }
            }
            else
            {
                TxtAssist.IsVisible = false;
            }
        }

        /// <summary>
        /// Changes only the placeholder text; its visibility is left to the handlers.
        /// </summary>
        public void SetMarkContent(string value)
        {
            TxtAssist.Text = value;
        }
    }
}

/*
 * Builds the preview and diagnostics pieces of the component library panel. These are small tag,
 * card, tile and diagnostic-row controls, a set of token classification helpers, and a
 * color-contrast check for color tokens. BuildTokenDiagnostics classifies a token snapshot by
 * name, measures the contrast of its color against theme text or surface brushes, and returns
 * items that CreateDiagnosticRow can render. The state-matrix and trading-scenario builders
 * compose the smaller factories into stacked previews. Sizing and spacing in several builders
 * switch on IsCompactDensity, then IsComfortableDensity, so the compact density wins if both are
 * set.
 */
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Xml.Serialization;

namespace GalvaRia.CompositeControl.ComponentLibrary {
    internal sealed partial class ComponentLibraryPanel : Border {
        /// <summary>
        /// Blank entries are dropped, duplicates are removed case-insensitively (the first spelling
        /// seen is kept), and at most 10 tags survive. For example, "A", "a", " " and "B" become
        /// two tags, "A" and "B". If nothing remains, a single secondary-colored text block showing
        /// emptyText is returned instead of an empty wrap panel.
        /// </summary>
        private Control CreatePreviewTagWrap(IEnumerable<string> values, string emptyText = "暂无") {
            List<string> tags = values.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
            if (tags.Count == 0) {
                return new FxTextBlock {
                    Text = emptyText,
                    Foreground = Themes.Brushes["Brush.TextSecondary"]
                };
            }

            FxWrapPanel wrap = new FxWrapPanel();
            foreach (string tag in tags) {
                wrap.Children.Add(CreatePreviewTag(tag));
            }
            return wrap;
        }

        /// <summary>
        /// The text block's foreground is read from Themes.Brushes once, when the tag is built,
        /// while the tag's background and border are assigned by brush key. Long text is cut off
        /// with a character ellipsis.
        /// </summary>
        private Control CreatePreviewTag(string text) {
            FxBorder tag = new FxBorder {
                Padding = new Thickness(6, 2),
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                Child = new FxTextBlock {
                    Text = text,
                    Foreground = Themes.Brushes["Brush.TextPrimary"],
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            tag.SetBackgroundKey("Brush.SurfaceSecondary");
            tag.SetBorderBrushKey("Brush.Border04");
            return tag;
        }

        /// <summary>
        /// Wrapping, secondary-colored, smaller-font text used for descriptive lines under preview
        /// sections.
        /// </summary>
        private static FxTextBlock CreatePreviewDescriptionText(string text) {
            FxTextBlock textBlock = new FxTextBlock {
                Text = text,
                TextWrapping = TextWrapping.Wrap
            };
            textBlock.SetForegroundKey("Brush.TextSecondary");
            textBlock.SetFontSizeKey(FontKeys.Smaller);
            return textBlock;
        }

        /// <summary>
        /// Lays out one diagnostic as a two-column grid: a 3-pixel accent bar in the Auto column
        /// and the title and detail stack in the star column. The bar and the "Level · Title"
        /// heading share item.AccentKey, so a severity is shown by one color in both places.
        /// </summary>
        private Control CreateDiagnosticRow(TokenDiagnosticItem item) {
            FxTextBlock title = new FxTextBlock {
                Text = item.Level + " · " + item.Title,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap
            };
            title.SetForegroundKey(item.AccentKey);

            FxTextBlock detail = new FxTextBlock {
                Text = item.Detail,
                TextWrapping = TextWrapping.Wrap
            };
            detail.SetForegroundKey("Brush.TextTertiary");
            detail.SetFontSizeKey(FontKeys.Smaller);

            FxBorder accent = new FxBorder {
                Width = 3,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 8, 0)
            };
            accent.SetBackgroundKey(item.AccentKey);

            FxGrid grid = new FxGrid {
                Margin = new Thickness(0, 0, 0, 6),
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            grid.Children.Add(accent);

            FxStackPanel text = new FxStackPanel {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Children.Add(title);
            text.Children.Add(detail);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// Returns between one and three items. If the current value cannot be normalized to a
        /// color, only the single informational item is returned. Otherwise there is either one
        /// contrast item per compared brush or one scenario item, followed by an extra
        /// informational item when the token is not overridden.
        /// </summary>
        private IReadOnlyList<TokenDiagnosticItem> BuildTokenDiagnostics(TokenPreviewSnapshot snapshot) {
            if (!TryNormalizeColor(snapshot.CurrentColor, out string normalizedColor)) {
                return new[] {
                    new TokenDiagnosticItem(
                        "信息",
                        "非直接色值",
                        "当前 token 未解析为可检查的色值，主要通过状态矩阵和业务场景验收。",
                        "Brush.Border04")
                };
            }

            // TryNormalizeColor succeeded, so the normalized string is the one parsed here.
            Color color = Color.Parse(normalizedColor);
            List<TokenDiagnosticItem> diagnostics = new List<TokenDiagnosticItem>();

            // Text, icon, price and link tokens are checked as a foreground against both surface
            // brushes. Surface tokens are checked the other way round, as a background under both
            // text brushes. The casts require those theme brushes to be solid-color brushes.
            if (snapshot.TokenName.StartsWith("color.text.", StringComparison.OrdinalIgnoreCase)
                || snapshot.TokenName.StartsWith("color.icon.", StringComparison.OrdinalIgnoreCase)
                || snapshot.TokenName.StartsWith("color.price.", StringComparison.OrdinalIgnoreCase)
                || snapshot.TokenName.Equals("color.link", StringComparison.OrdinalIgnoreCase)) {
                AddContrastDiagnostic(diagnostics, color, ((ISolidColorBrush)Themes.Brushes["Brush.SurfacePrimary"]).Color, "一级背景");
                AddContrastDiagnostic(diagnostics, color, ((ISolidColorBrush)Themes.Brushes["Brush.SurfaceSecondary"]).Color, "二级背景");
            } else if (snapshot.TokenName.StartsWith("color.surface.", StringComparison.OrdinalIgnoreCase)) {
                AddContrastDiagnostic(diagnostics, ((ISolidColorBrush)Themes.Brushes["Brush.TextPrimary"]).Color, color, "一级文本");
                AddContrastDiagnostic(diagnostics, ((ISolidColorBrush)Themes.Brushes["Brush.TextSecondary"]).Color, color, "二级文本");
            } else {
                diagnostics.Add(new TokenDiagnosticItem(
                    "通过",
                    "场景验收",
                    "该 token 未命中文本/背景对比类别，建议以状态矩阵和交易场景作为主检查。",
                    "Brush.StatusSuccess100"));
            }

            // Added after the contrast results, so it always appears last in the list.
            if (!snapshot.IsOverridden) {
                diagnostics.Add(new TokenDiagnosticItem(
                    "信息",
                    "未覆盖",
                    "当前值仍跟随 catalog 默认链路，发布风险较低。",
                    "Brush.Border04"));
            }

            return diagnostics;
        }

        /// <summary>
        /// Adds exactly one item per call, picked by threshold. A ratio below 3.0 is a risk, a
        /// ratio from 3.0 up to but not including 4.5 is a warning, and 4.5 or more passes. These
        /// are the WCAG large-text and normal-text levels. Each message reports the ratio with two
        /// decimals, such as "3.00:1".
        /// </summary>
        private static void AddContrastDiagnostic(
            List<TokenDiagnosticItem> diagnostics,
            Color foreground,
            Color background,
            string backgroundLabel) {
            double ratio = CalculateContrastRatio(foreground, background);
            if (ratio < 3.0) {
                diagnostics.Add(new TokenDiagnosticItem(
                    "风险",
                    backgroundLabel + " 对比度不足",
                    $"对比度 {ratio:0.00}:1，低于金融终端的最低状态辨识线，需调整色值或更换引用。",
                    "Brush.StatusError100"));
                return;
            }
            if (ratio < 4.5) {
                diagnostics.Add(new TokenDiagnosticItem(
                    "警告",
                    backgroundLabel + " 仅达到大字/状态级",
                    $"对比度 {ratio:0.00}:1，可用于大字或状态辅助，不建议承载表格小字主信息。",
                    "Brush.StatusWarning100"));
                return;
            }
            diagnostics.Add(new TokenDiagnosticItem(
                "通过",
                backgroundLabel + " 对比度可用",
                $"对比度 {ratio:0.00}:1，可支撑常规表格和交易操作文本。",
                "Brush.StatusSuccess100"));
        }

        /// <summary>
        /// Uses the WCAG contrast formula, (lighter + 0.05) / (darker + 0.05). Taking the max and
        /// min makes the result the same whichever color is lighter, and keeps it between 1 and 21.
        /// For example, black on white gives (1 + 0.05) / (0 + 0.05) = 21. A white foreground on a
        /// background with luminance 0.3 gives 1.05 / 0.35 = 3.0, which lands in the warning tier.
        /// </summary>
        private static double CalculateContrastRatio(Color foreground, Color background) {
            // A translucent foreground is first flattened onto the background, so its alpha lowers
            // the measured contrast instead of being ignored.
            Color effectiveForeground = BlendAgainstOpaque(foreground, background);
            double foregroundLuminance = CalculateRelativeLuminance(effectiveForeground);
            double backgroundLuminance = CalculateRelativeLuminance(background);
            double lighter = Math.Max(foregroundLuminance, backgroundLuminance);
            double darker = Math.Min(foregroundLuminance, backgroundLuminance);
            return (lighter + 0.05) / (darker + 0.05);
        }

        /// <summary>
        /// Blends each channel linearly by the foreground alpha and returns an opaque color. The
        /// background's own alpha is not used. Example: a foreground with A = 128 and R = 255 over
        /// a background with R = 0 gives alpha ≈ 0.502, so the result is round(128.0) = 128.
        /// </summary>
        private static Color BlendAgainstOpaque(Color foreground, Color background) {
            double alpha = foreground.A / 255.0;
            byte Blend(byte fg, byte bg) => (byte)Math.Round(fg * alpha + bg * (1 - alpha));
            return Color.FromRgb(
                Blend(foreground.R, background.R),
                Blend(foreground.G, background.G),
                Blend(foreground.B, background.B));
        }

        /// <summary>
        /// WCAG relative luminance: each sRGB channel is linearized, with a linear segment at or
        /// below 0.03928 and a 2.4 power curve above it, and then weighted 0.2126, 0.7152 and
        /// 0.0722. Pure white gives 1.0 and pure black gives 0.
        /// </summary>
        private static double CalculateRelativeLuminance(Color color) {
            double Channel(byte value) {
                double normalized = value / 255.0;
                return normalized <= 0.03928
                    ? normalized / 12.92
                    : Math.Pow((normalized + 0.055) / 1.055, 2.4);
            }

            return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
        }

        /// <summary>
        /// A value that cannot be normalized produces a transparent fill. The swatch still shows
        /// its border as a 14-pixel outlined box.
        /// </summary>
        private static Control CreatePreviewSwatch(string colorText) {
            Color color = TryNormalizeColor(colorText, out string normalized)
                ? Color.Parse(normalized)
                : Colors.Transparent;
            FxBorder swatch = new FxBorder {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(color),
                BorderBrush = Themes.Brushes["Brush.Border12"],
                BorderThickness = new Thickness(1)
            };
            return swatch;
        }

        /// <summary>
        /// Tokens starting with "component." count as color tokens here as well, ignoring case.
        /// </summary>
        private static bool IsColorToken(string tokenName) {
            return tokenName.StartsWith("color.", StringComparison.OrdinalIgnoreCase)
                   || tokenName.StartsWith("component.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A value counts as a reference only if it is non-blank, does not start with "#", and does
        /// not normalize to a color. A "#..." string that fails to parse is therefore still not
        /// treated as a reference.
        /// </summary>
        private static bool IsReferenceTokenValue(string value) {
            return !string.IsNullOrWhiteSpace(value)
                   && !value.StartsWith("#", StringComparison.Ordinal)
                   && !TryNormalizeColor(value, out _);
        }

        /// <summary>
        /// The checks run in order and the first match wins. The color check runs first, so
        /// "component." tokens are classed as color before the final fallback. Any name that
        /// matches none of the prefixes falls through to the component kind.
        /// </summary>
        private string GetTokenKindText(string tokenName) {
            if (IsColorToken(tokenName)) {
                return "颜色";
            }
            if (tokenName.StartsWith("Radius.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("Border.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("Padding.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("Margin.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("Gap.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("Shadow.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("duration.", StringComparison.OrdinalIgnoreCase)) {
                return "度量";
            }
            if (tokenName.StartsWith("FontSize.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("font-weight.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("font-size.", StringComparison.OrdinalIgnoreCase)
                || tokenName.StartsWith("line-height.", StringComparison.OrdinalIgnoreCase)
                || tokenName.Equals("FontFamily.Default", StringComparison.OrdinalIgnoreCase)
                || tokenName.Equals("font.scale", StringComparison.OrdinalIgnoreCase)) {
                return "字体";
            }
            return "组件";
        }

        /// <summary>
        /// Card padding is 12, 18 or 16 and content spacing is 10, 14 or 12, for compact,
        /// comfortable and the default density respectively. The header sits above the content in
        /// the same stack.
        /// </summary>
        private Border CreatePreviewCard(string title, Control content) {
            FxTextBlock header = new FxTextBlock {
                Text = title,
                FontWeight = FontWeight.Medium
            };
            header.SetForegroundKey("Brush.TextPrimary");

            FxBorder shell = new FxBorder {
                BorderThickness = new Thickness(1),
                Padding = IsCompactDensity
                    ? new Thickness(12)
                    : IsComfortableDensity ? new Thickness(18) : new Thickness(16),
                CornerRadius = new CornerRadius(8),
                Child = new FxStackPanel {
                    Spacing = IsCompactDensity ? 10 : IsComfortableDensity ? 14 : 12,
                    Children = {
                        header,
                        content
                    }
                }
            };
            shell.SetBackgroundKey("Brush.SurfaceTertiary");
            shell.SetBorderBrushKey("Brush.Border04");
            return shell;
        }

        /// <summary>
        /// Uses the same surface and border keys as CreatePreviewCard, but has no header and takes
        /// an explicit padding instead of one based on density.
        /// </summary>
        private static Border CreateChrome(Control child, double padding) {
            FxBorder shell = new FxBorder {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(padding),
                CornerRadius = new CornerRadius(8),
                Child = child
            };
            shell.SetBackgroundKey("Brush.SurfaceTertiary");
            shell.SetBorderBrushKey("Brush.Border04");
            return shell;
        }

        /// <summary>
        /// Builds the button, form and status sections. Each section is a label followed by a wrap
        /// of labeled state tiles. The form section has two wraps, one for text boxes and one for
        /// toggles. The status chips are added straight to a wrap, without tiles.
        /// </summary>
        private Control BuildCompactStateMatrixPreview() {
            FxStackPanel content = new FxStackPanel {
                Spacing = IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10
            };
            content.Children.Add(CreatePreviewSubsectionLabel("按钮"));
            content.Children.Add(CreatePreviewStateWrap(
                ("Default", new FxButton { Content = "默认", Size = GalvaRiaControlSize.Medium }),
                ("Hover", ApplyButtonStatePreview(
                    new FxButton { Content = "Hover", Size = GalvaRiaControlSize.Medium },
                    ButtonPreviewState.Hover)),
                ("Pressed", ApplyButtonStatePreview(
                    new FxButton { Content = "按下", Size = GalvaRiaControlSize.Medium },
                    ButtonPreviewState.Pressed)),
                ("Focus", CreateFocusedButtonPreview()),
                ("Disabled", new FxButton {
                    Content = "禁用",
                    Size = GalvaRiaControlSize.Medium,
                    IsEnabled = false
                })));

            content.Children.Add(CreatePreviewSubsectionLabel("表单"));
            content.Children.Add(CreatePreviewStateWrap(
                ("Default", new FxTextBox { Width = OrderPreviewEditorWidth, Text = "IF2506" }),
                ("Focus", CreateFocusedInputPreview()),
                ("Error", CreateErrorInputPreview()),
                ("Disabled", new FxTextBox { Width = OrderPreviewEditorWidth, Text = "禁用输入", IsEnabled = false })));
            content.Children.Add(CreatePreviewStateWrap(
                ("Checked", new FxCheckBox { Content = "已选", IsChecked = true }),
                ("Switch", new FxSwitch { IsChecked = true }),
                ("Off", new FxSwitch { IsChecked = false })));

            content.Children.Add(CreatePreviewSubsectionLabel("状态"));
            FxWrapPanel states = new FxWrapPanel();
            states.Children.Add(new GalvaRiaStatusChip { Text = "上涨", AccentColorKey = "Brush.DataRise" });
            states.Children.Add(new GalvaRiaStatusChip { Text = "下跌", AccentColorKey = "Brush.DataFall" });
            states.Children.Add(new GalvaRiaStatusChip { Text = "链接", AccentColorKey = "Brush.Link" });
            content.Children.Add(states);

            return content;
        }

        /// <summary>
        /// Wraps each (state, preview) pair in a tile, keeping the order in which the pairs were
        /// passed.
        /// </summary>
        private Control CreatePreviewStateWrap(params (string State, Control Preview)[] states) {
            FxWrapPanel wrap = new FxWrapPanel();
            foreach ((string state, Control preview) in states) {
                wrap.Children.Add(CreateCompactStateTile(state, preview));
            }
            return wrap;
        }

        /// <summary>
        /// Width and minimum height come from per-density constants. The margin sits only on the
        /// right and bottom, so tiles in the wrap panel are spaced apart without an indent on the
        /// leading edge.
        /// </summary>
        private Control CreateCompactStateTile(string state, Control preview) {
            FxBorder tile = new FxBorder {
                Width = IsCompactDensity ? PreviewStateTileCompactWidth : IsComfortableDensity ? PreviewStateTileComfortableWidth : PreviewStateTileStandardWidth,
                MinHeight = IsCompactDensity ? PreviewStateTileCompactMinHeight : PreviewStateTileMinHeight,
                Margin = new Thickness(0, 0, IsCompactDensity ? 6 : 8, IsCompactDensity ? 6 : 8),
                Padding = IsCompactDensity ? new Thickness(6) : new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = new FxStackPanel {
                    Spacing = 6,
                    Children = {
                        CreatePreviewSubsectionLabel(state),
                        preview
                    }
                }
            };
            tile.SetBackgroundKey("Brush.SurfaceSecondary");
            tile.SetBorderBrushKey("Brush.Border04");
            return tile;
        }

        /// <summary>
        /// Focus is staged by giving the border the focus-ring brush key, not by real keyboard
        /// focus. Hit testing is turned off, so pointer input does not reach the staged preview.
        /// </summary>
        private Control CreateFocusedButtonPreview() {
            FxButton button = new FxButton {
                Content = "Focus",
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Medium,
                IsHitTestVisible = false
            };
            button.SetBorderBrushKey("Brush.Interactive.FocusRing");
            return button;
        }

        /// <summary>
        /// Same staging as the focused button: the focus-ring border key is set and hit testing is
        /// off.
        /// </summary>
        private Control CreateFocusedInputPreview() {
            FxTextBox input = new FxTextBox {
                Width = OrderPreviewEditorWidth,
                Text = "IF2506",
                IsHitTestVisible = false
            };
            input.SetBorderBrushKey("Brush.Interactive.FocusRing");
            return input;
        }

        /// <summary>
        /// Shows the error look through the error-border brush key alone. No validation is run on
        /// the sample text.
        /// </summary>
        private Control CreateErrorInputPreview() {
            FxTextBox input = new FxTextBox {
                Width = OrderPreviewEditorWidth,
                Text = "3862.4",
                IsHitTestVisible = false
            };
            input.SetBorderBrushKey("Brush.Interactive.ErrorBorder");
            return input;
        }

        /// <summary>
        /// Stacks seven scenario previews in a fixed order, from the quote table down to the toast,
        /// with spacing that depends on density.
        /// </summary>
        private Control BuildTradingScenarioPreview() {
            FxStackPanel content = new FxStackPanel {
                Spacing = IsCompactDensity ? 8 : IsComfortableDensity ? 12 : 10
            };
            content.Children.Add(BuildQuoteTablePreview());
            content.Children.Add(BuildQuoteToolbarPreview());
            content.Children.Add(BuildOrderTicketPreview());
            content.Children.Add(BuildOrderPopoverPreview());
            content.Children.Add(BuildContextMenuPreview());
            content.Children.Add(BuildDialogFormPreview());
            content.Children.Add(BuildToastScenarioPreview());
            return content;
        }

    }
}

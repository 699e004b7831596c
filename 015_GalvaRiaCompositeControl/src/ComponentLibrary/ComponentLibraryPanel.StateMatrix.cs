/*
 * Builds the preview content of the component library panel. It makes one row per semantic token
 * that shows the name, an arrow, the referenced key, a swatch and the resolved value. It also
 * makes color-group previews, chosen by the prefix of the group's first token name. Each group
 * preview returns its control together with a refresh action. At build time the preview stores the
 * brushes or borders it created in lists that line up by index with the tokens, and the refresh
 * action writes newly resolved colors into them, so the existing controls repaint without being
 * rebuilt. A static state matrix of buttons, chips and form controls is built the same way but has
 * no refresh path.
 */
using Av = Avalonia;
using AvControls = Avalonia.Controls;
using AvMedia = Avalonia.Media;
using AvShapes = Avalonia.Controls.Shapes;
using FxUI = GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel : AvControls.Border
    {
        /// <summary>
        /// Builds a clickable row that shows how a token resolves. The reference key, the value
        /// text and the swatch are filled by UpdateRow. UpdateRow runs once before the row is
        /// returned and is then registered twice: it runs again on editor tab refreshes and
        /// whenever one of the row's dependency tokens changes.
        /// </summary>
        private Av::Controls.Control CreateSemanticReferenceChainRow(ComponentLibraryTokenDefinition token)
        {
            // Resolved once here so the swatch can be created with a starting color. UpdateRow
            // later resolves the value again and overwrites both the swatch and the value text.
            var currentValue = ResolveCurrentTokenValue(token);
            // CreateColorSwatchVisual also hands back updateSwatch, a callback that recolors this
            // same swatch in place. UpdateRow uses it so that refreshes never rebuild the visual.
            var swatch = CreateColorSwatchVisual(currentValue, out var updateSwatch);
            swatch.Width = 18;
            swatch.Height = 18;

            // The token name is passed through the display formatter and trimmed with an ellipsis,
            // because its star column shrinks with the panel.
            var tokenText = new FxUI.FxTextBlock
            {
                Text = ComponentLibraryDisplayKeyFormatter.Format(token.TokenName),
                TextTrimming = Av::Media.TextTrimming.CharacterEllipsis
            };
            tokenText.VerticalAlignment = Av::Layout.VerticalAlignment.Center;
            FxUI.TextBlockExtension.SetForegroundKey(
                tokenText,
                "Brush.TextPrimary");

            // Shows the key this token currently points at. The text is set here and replaced
            // again by UpdateRow.
            var referenceText = new FxUI.FxTextBlock
            {
                Text = GetCurrentReferenceKey(token),
                TextTrimming = Av::Media.TextTrimming.CharacterEllipsis
            };
            referenceText.VerticalAlignment = Av::Layout.VerticalAlignment.Center;
            FxUI.TextBlockExtension.SetForegroundKey(
                referenceText,
                "Brush.TextSecondary");
            // Shows the raw resolved value in the smallest, tertiary style. It sits in the fixed
            // 112-pixel last column.
            var valueText = new FxUI.FxTextBlock
            {
                Text = currentValue,
                TextTrimming = Av::Media.TextTrimming.CharacterEllipsis
            };
            valueText.VerticalAlignment = Av::Layout.VerticalAlignment.Center;
            FxUI.TextBlockExtension.SetForegroundKey(
                valueText,
                "Brush.TextTertiary");
            FxUI.TextBlockExtension.SetFontSizeKey(
                valueText,
                FxUI::FontKeys.Smaller);

            // Columns, in order, are the name (1.1*), the arrow (Auto), the reference (1*), the
            // swatch (Auto) and the value (112 pixels). Star space is split in the ratio 1.1 to 1.
            // For example, 420 pixels left after the auto columns, the fixed column and 4×8
            // spacing gives 220 to the name and 200 to the reference.
            var row = new FxUI.FxGrid
            {
                ColumnDefinitions = new Av::Controls.ColumnDefinitions("1.1*,Auto,1*,Auto,112"),
                ColumnSpacing = 8,
                MinHeight = IsCompactDensity ? 28 : 30,
                Cursor = new Av::Input.Cursor(Av::Input.StandardCursorType.Hand)
            };

            // Re-resolves the token and pushes the result into the three dependent visuals.
            // Because each refresh resolves again rather than reusing currentValue, a changed
            // reference or override shows up here.
            void UpdateRow()
            {
                var value = ResolveCurrentTokenValue(token);
                referenceText.Text = GetCurrentReferenceKey(token);
                valueText.Text = value;
                updateSwatch(value);
            }

            // Runs once immediately so the row already matches the current state when it is first
            // displayed, before any refresher fires.
            UpdateRow();
            // Clicking anywhere on the row, including padding between columns, navigates to the
            // token and selects it, passing its description along.
            row.PointerPressed += (_, _) => NavigateAndSelectToken(token.TokenName, token.Description);
            row.Children.Add(tokenText);

            var arrow = new FxUI.FxTextBlock
            {
                Text = "→"
            };
            arrow.VerticalAlignment = Av::Layout.VerticalAlignment.Center;
            FxUI.TextBlockExtension.SetForegroundKey(arrow, "Brush.TextTertiary");

            Av::Controls.Grid.SetColumn(arrow, 1);
            row.Children.Add(arrow);

            Av::Controls.Grid.SetColumn(referenceText, 2);
            row.Children.Add(referenceText);
            Av::Controls.Grid.SetColumn(swatch, 3);
            row.Children.Add(swatch);

            Av::Controls.Grid.SetColumn(valueText, 4);
            row.Children.Add(valueText);

            // Editor tab refreshes repaint this row even when no dependency change is reported.
            RegisterEditorTabRefresher(UpdateRow);
            // The dependency set is built from the token name, its default value and the reference
            // key read at this moment. A reference that changes later does not alter the set
            // registered here.
            RegisterTokenDependencyRefresher(
                ComponentLibraryTokenDependencySet.FromTokens(token.TokenName, token.DefaultValue, GetCurrentReferenceKey(token)),
                UpdateRow);
            return row;
        }

        /// <summary>
        /// Picks a preview builder from the first token's name prefix, compared case-insensitively.
        /// The whole group is assumed to share that prefix. For example, a first token named
        /// "Color.Border.Subtle" matches "color.border." and gets the surface preview.
        /// </summary>
        private (AvControls.Control Content, Action RefreshAction) BuildSemanticPreviewWithRefresh(
            ComponentLibraryDirectTokenGroupDefinition group)
        {
            // An empty group yields an empty string. It matches no prefix and falls through to the
            // placeholder.
            var firstToken = group.Tokens.FirstOrDefault()?.TokenName ?? string.Empty;
            if (firstToken.StartsWith("color.text.", StringComparison.OrdinalIgnoreCase))
                return BuildSemanticTextPreviewWithRefresh(group);
            if (firstToken.StartsWith("color.icon.", StringComparison.OrdinalIgnoreCase))
                return BuildSemanticIconPreviewWithRefresh(group);
            if (firstToken.StartsWith("color.surface.", StringComparison.OrdinalIgnoreCase) ||
                firstToken.StartsWith("color.border.", StringComparison.OrdinalIgnoreCase) ||
                firstToken.StartsWith("color.divider.", StringComparison.OrdinalIgnoreCase) ||
                firstToken.StartsWith("color.status.", StringComparison.OrdinalIgnoreCase))
            {
                // Surface, border, divider and status tokens share one builder, which shows each
                // color as a filled bar.
                return BuildSemanticSurfacePreviewWithRefresh(group);
            }
            if (firstToken.StartsWith("color.mask.", StringComparison.OrdinalIgnoreCase))
                return BuildSemanticMaskPreviewWithRefresh(group);
            if (firstToken.StartsWith("color.shadow.", StringComparison.OrdinalIgnoreCase))
                return BuildSemanticShadowPreviewWithRefresh(group);

            // The fallback is a plain label in the secondary text color, paired with a no-op
            // refresh so that callers can always invoke the action without a null check.
            return (
                new FxUI.FxTextBlock
                {
                    Text = "暂无预览",
                    Foreground = new AvMedia.SolidColorBrush(SecondaryTextColor)
                },
                () => { });
        }

        /// <summary>
        /// Shows each token's description as sample text drawn in that token's color. If a value
        /// cannot be resolved, the color falls back to PrimaryTextColor so the text stays readable.
        /// </summary>
        private (AvControls.Control Content, Action RefreshAction) BuildSemanticTextPreviewWithRefresh(
            ComponentLibraryDirectTokenGroupDefinition group)
        {
            var panel = new FxUI.FxStackPanel { Spacing = 10 };
            // The brushes are kept so that refresh can change their Color in place. Every text
            // block keeps its own brush, so that update repaints it directly.
            var brushes = new List<AvMedia.SolidColorBrush>();
            foreach (var token in group.Tokens)
            {
                var brush = new AvMedia.SolidColorBrush(ResolvePreviewColor(
                    ResolveCurrentTokenValue(token),
                    PrimaryTextColor));
                brushes.Add(brush);
                panel.Children.Add(new FxUI.FxBorder
                {
                    Padding = new Av::Thickness(8, 4),
                    Background = GetThemeBrush("SurfaceBrush"),
                    BorderBrush = GetThemeBrush("BorderBrush"),
                    BorderThickness = new Av::Thickness(1),
                    CornerRadius = new Av::CornerRadius(4),
                    Child = new FxUI.FxTextBlock
                    {
                        Text = token.Description,
                        Foreground = brush
                    }
                });
            }

            // Refresh indexes group.Tokens and brushes in parallel. This relies on the group's
            // token count matching the count when the brushes were built, one brush per token.
            return (panel, () =>
            {
                for (var i = 0; i < group.Tokens.Count; i++)
                    brushes[i].Color = ResolvePreviewColor(ResolveCurrentTokenValue(group.Tokens[i]), PrimaryTextColor);
            });
        }

        /// <summary>
        /// Fills up to three fixed path shapes, one per token, with the token color. Any tokens
        /// after the third are not previewed. Unresolvable values fall back to Transparent, which
        /// hides that shape.
        /// </summary>
        private (AvControls.Control Content, Action RefreshAction) BuildSemanticIconPreviewWithRefresh(
            ComponentLibraryDirectTokenGroupDefinition group)
        {
            var geometry = new[]
            {
                "M2,2 L18,2 18,18 2,18 Z",
                "M10,2 A8,8 0 1 1 9.99,2 Z",
                "M10,2 L18,18 2,18 Z"
            };
            var row = new FxUI.FxStackPanel { Orientation = Av::Layout.Orientation.Horizontal, Spacing = 16 };
            var brushes = new List<AvMedia.SolidColorBrush>();
            // The loop stops at whichever is shorter, the tokens or the shapes. With five icon
            // tokens, only i = 0, 1 and 2 produce paths and brushes.
            for (var i = 0; i < group.Tokens.Count && i < geometry.Length; i++)
            {
                var brush = new AvMedia.SolidColorBrush(ResolvePreviewColor(
                    ResolveCurrentTokenValue(group.Tokens[i]),
                    AvMedia.Colors.Transparent));
                brushes.Add(brush);
                row.Children.Add(new AvShapes.Path
                {
                    Width = 20,
                    Height = 20,
                    Data = AvMedia.Geometry.Parse(geometry[i]),
                    Fill = brush,
                    Stretch = AvMedia.Stretch.Uniform
                });
            }

            var tokens = group.Tokens;
            // Refresh iterates over brushes.Count rather than the token count, so it touches only
            // the shapes that were actually built.
            return (row, () =>
            {
                for (var i = 0; i < brushes.Count; i++)
                    brushes[i].Color = ResolvePreviewColor(ResolveCurrentTokenValue(tokens[i]), AvMedia.Colors.Transparent);
            });
        }

        /// <summary>
        /// Shows up to four tokens as 40-pixel filled bars labeled with their descriptions. The
        /// label always uses the theme's primary text brush, whatever the bar color is.
        /// </summary>
        private (AvControls.Control Content, Action RefreshAction) BuildSemanticSurfacePreviewWithRefresh(
            ComponentLibraryDirectTokenGroupDefinition group)
        {
            var panel = new FxUI.FxStackPanel { Spacing = 10 };
            var brushes = new List<AvMedia.SolidColorBrush>();
            foreach (var token in group.Tokens.Take(4))
            {
                var colorValue = ResolveCurrentTokenValue(token);
                // Unlike the other previews, this converts the value through TryNormalizeColor and
                // Color.Parse directly. Any value that does not normalize becomes Transparent,
                // which leaves only the border outline visible.
                var brush = new AvMedia.SolidColorBrush(TryNormalizeColor(colorValue, out var hex)
                    ? AvMedia.Color.Parse(hex)
                    : AvMedia.Colors.Transparent);
                brushes.Add(brush);
                panel.Children.Add(new FxUI.FxBorder
                {
                    Height = 40,
                    CornerRadius = new Av::CornerRadius(
                        FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.RadiusMd)),
                    Background = brush,
                    BorderBrush = GetThemeBrush("BorderBrush"),
                    BorderThickness = new Av::Thickness(1),
                    Child = new FxUI.FxTextBlock
                    {
                        Text = token.Description,
                        Margin = new Av::Thickness(10, 10, 0, 0),
                        Foreground = GetThemeBrush("TextPrimaryBrush")
                    }
                });
            }

            // This is a snapshot of the same first four tokens, taken so that refresh index i
            // addresses exactly the token whose brush was built at index i.
            var tokens = group.Tokens.Take(4).ToList();
            return (panel, () =>
            {
                for (var i = 0; i < brushes.Count; i++)
                {
                    var colorValue = ResolveCurrentTokenValue(tokens[i]);
                    brushes[i].Color = TryNormalizeColor(colorValue, out var hex)
                        ? AvMedia.Color.Parse(hex)
                        : AvMedia.Colors.Transparent;
                }
            });
        }

        /// <summary>
        /// Shows each mask token as a 70×50 outlined tile filled with the mask color. The color is
        /// usually translucent, so the surface behind it shows through. Unresolvable values fall
        /// back to Transparent.
        /// </summary>
        private (AvControls.Control Content, Action RefreshAction) BuildSemanticMaskPreviewWithRefresh(
            ComponentLibraryDirectTokenGroupDefinition group)
        {
            var row = new FxUI.FxStackPanel { Orientation = Av::Layout.Orientation.Horizontal, Spacing = 12 };
            var brushes = new List<AvMedia.SolidColorBrush>();
            foreach (var token in group.Tokens)
            {
                var brush = new AvMedia.SolidColorBrush(ResolvePreviewColor(
                    ResolveCurrentTokenValue(token),
                    AvMedia.Colors.Transparent));
                brushes.Add(brush);
                row.Children.Add(new FxUI.FxBorder
                {
                    Width = 70,
                    Height = 50,
                    Background = brush,
                    CornerRadius = new Av::CornerRadius(
                        FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.RadiusSm)),
                    BorderBrush = GetThemeBrush("BorderBrush"),
                    BorderThickness = new Av::Thickness(1)
                });
            }

            // Refresh reads group.Tokens[i] for each stored brush, so its indices follow the build
            // order of the foreach above.
            return (row, () =>
            {
                for (var i = 0; i < brushes.Count; i++)
                    brushes[i].Color = ResolvePreviewColor(ResolveCurrentTokenValue(group.Tokens[i]), AvMedia.Colors.Transparent);
            });
        }

        /// <summary>
        /// Renders each shadow token as the drop shadow of a surface-colored card, drawn 6 pixels
        /// down with a blur of 16. It keeps the borders instead of brushes because the shadow color
        /// lives inside a BoxShadow value rather than a brush.
        /// </summary>
        private (AvControls.Control Content, Action RefreshAction) BuildSemanticShadowPreviewWithRefresh(
            ComponentLibraryDirectTokenGroupDefinition group)
        {
            var row = new FxUI.FxStackPanel { Orientation = Av::Layout.Orientation.Horizontal, Spacing = 16 };
            var borders = new List<AvControls.Border>();
            foreach (var token in group.Tokens)
            {
                var color = ResolvePreviewColor(ResolveCurrentTokenValue(token), AvMedia.Colors.Transparent);
                var border = new FxUI.FxBorder
                {
                    Width = 72,
                    Height = 48,
                    Background = GetThemeBrush("SurfaceBrush"),
                    CornerRadius = new Av::CornerRadius(FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.RadiusMd)),
                    BoxShadow = new AvMedia.BoxShadows(new AvMedia.BoxShadow
                    {
                        OffsetY = 6,
                        Blur = 16,
                        Color = color
                    })
                };
                borders.Add(border);
                row.Children.Add(border);
            }

            // BoxShadows is a value type and holds a plain color, so refresh builds and assigns a
            // whole new shadow. The offset and blur repeated here have to match the ones used at
            // build time, or a refresh would change the shadow's shape.
            return (row, () =>
            {
                for (var i = 0; i < borders.Count; i++)
                {
                    var color = ResolvePreviewColor(
                        ResolveCurrentTokenValue(group.Tokens[i]),
                        AvMedia.Colors.Transparent);
                    borders[i].BoxShadow = new AvMedia.BoxShadows(new AvMedia.BoxShadow
                    {
                        OffsetY = 6,
                        Blur = 16,
                        Color = color
                    });
                }
            });
        }

        /// <summary>
        /// Stacks three preview cards for buttons, chips and form controls. This content is built
        /// once and registers no refresher. Apart from what the controls take from theme resources
        /// themselves, token edits are seen only when it is rebuilt.
        /// </summary>
        private AvControls.Control BuildStateMatrixPreview()
        {
            var panel = new FxUI.FxStackPanel
            {
                Spacing = 12
            };
            panel.Children.Add(CreatePreviewCard("按钮状态", BuildButtonStateMatrix()));
            panel.Children.Add(CreatePreviewCard("标签状态", BuildChipStateMatrix()));
            panel.Children.Add(CreatePreviewCard("表单状态", BuildFormStateMatrix()));
            return panel;
        }

        /// <summary>
        /// One horizontal row covers the button variants (Default, Primary, Secondary), a leading
        /// icon, the loading state and the disabled state, spaced by the theme's small gap metric.
        /// </summary>
        private AvControls.Control BuildButtonStateMatrix()
        {
            var row = new FxUI.FxStackPanel
            {
                Orientation = Av::Layout.Orientation.Horizontal,
                Spacing = FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.GapSm)
            };
            row.Children.Add(new FxUI.FxButton { Content = "默认", Variant = FxUI::GalvaRiaButtonVariant.Default });
            row.Children.Add(new FxUI.FxButton { Content = "主要", Variant = FxUI::GalvaRiaButtonVariant.Primary });
            row.Children.Add(new FxUI.FxButton { Content = "次级", Variant = FxUI::GalvaRiaButtonVariant.Secondary });
            row.Children.Add(new FxUI.FxButton
            {
                Content = "图标",
                Variant = FxUI::GalvaRiaButtonVariant.Secondary,
                LeadingIconKey = FxUI::FigmaIconKeys.CommonSearch24
            });
            row.Children.Add(new FxUI.FxButton { Content = "加载中", Variant = FxUI::GalvaRiaButtonVariant.Primary, IsLoading = true });
            row.Children.Add(new FxUI.FxButton { Content = "禁用", Variant = FxUI::GalvaRiaButtonVariant.Secondary, IsEnabled = false });
            return row;
        }

        /// <summary>
        /// The two price chips override their foreground with colors read once here. Color.Parse
        /// requires the returned value to be in a form it accepts.
        /// </summary>
        private AvControls.Control BuildChipStateMatrix()
        {
            var row = new FxUI.FxStackPanel
            {
                Orientation = Av::Layout.Orientation.Horizontal,
                Spacing = FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.GapSm)
            };
            row.Children.Add(CreateToggleChip("成功", isChecked: true));
            var upChip = CreateToggleChip("上涨", isChecked: true);
            // GetCurrentColorValue gets the override key first and the theme brush key second.
            upChip.Foreground = new AvMedia.SolidColorBrush(
                Av::Media.Color.Parse(
                    GetCurrentColorValue("ComponentLibrary.Override.PriceUp.DataRise", "Brush.DataRise")));
            row.Children.Add(upChip);
            // The down chip starts unchecked, so the matrix shows the unchecked chip style
            // alongside the two checked ones.
            var downChip = CreateToggleChip("下跌", isChecked: false);
            downChip.Foreground = new AvMedia.SolidColorBrush(
                Av::Media.Color.Parse(
                    GetCurrentColorValue("ComponentLibrary.Override.PriceDown.DataFall", "Brush.DataFall")));
            row.Children.Add(downChip);
            return row;
        }

        /// <summary>
        /// Three rows of form controls, each shown enabled and disabled: text boxes, check boxes
        /// with radio buttons, and switches.
        /// </summary>
        private AvControls.Control BuildFormStateMatrix()
        {
            var panel = new FxUI.FxStackPanel
            {
                Spacing = FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.GapSm)
            };

            var textBoxRow = new FxUI.FxStackPanel
            {
                Orientation = Av::Layout.Orientation.Horizontal,
                Spacing = FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.GapSm)
            };
            textBoxRow.Children.Add(new FxUI.FxTextBox { Width = 220, Text = "默认输入" });
            var disabledInput = new FxUI.FxTextBox { Width = 220, Text = "禁用输入" };
            // The disabled flag is set after construction. The control keeps its text, so the
            // disabled style can be compared with the default input beside it.
            disabledInput.IsEnabled = false;
            textBoxRow.Children.Add(disabledInput);
            panel.Children.Add(textBoxRow);

            var toggleRow = new FxUI.FxStackPanel
            {
                Orientation = Av::Layout.Orientation.Horizontal,
                Spacing = FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.GapSm)
            };
            toggleRow.Children.Add(new FxUI.FxCheckBox { Content = "复选 / 已选", IsChecked = true });
            var disabledCheck = new FxUI.FxCheckBox { Content = "复选 / 禁用", IsChecked = false };
            disabledCheck.IsEnabled = false;
            toggleRow.Children.Add(disabledCheck);
            // Both radio buttons share the group name "matrix-radio", so selecting B clears A. The
            // name also has to stay distinct from any other radio group on the same page.
            toggleRow.Children.Add(new FxUI.FxRadioButton { Content = "单选 A", GroupName = "matrix-radio", IsChecked = true });
            toggleRow.Children.Add(new FxUI.FxRadioButton { Content = "单选 B", GroupName = "matrix-radio" });
            panel.Children.Add(toggleRow);

            var switchRow = new FxUI.FxStackPanel
            {
                Orientation = Av::Layout.Orientation.Horizontal,
                Spacing = FxUI::ThemeMetricExtension.EvaluateMetricExpression(FxUI::ComponentMetricKeys.GapSm)
            };
            // The switches show off, on, and on while disabled, which covers every state the
            // disabled-checked style needs.
            switchRow.Children.Add(new FxUI.FxSwitch { IsChecked = false });
            switchRow.Children.Add(new FxUI.FxSwitch { IsChecked = true });
            var disabledSwitch = new FxUI.FxSwitch { IsChecked = true };
            disabledSwitch.IsEnabled = false;
            switchRow.Children.Add(disabledSwitch);
            panel.Children.Add(switchRow);
            return panel;
        }
    }
}

/*
 * Builds a picker for DIY page templates: a title, a tab bar with one tab per category, and below
 * it a scrollable wrap of cards, one per template, that invoke the selection callback on a left
 * click. Creating the tab bar also creates one wrap panel and scroller per category in
 * _categoryPanels. RefreshTemplates then fills each panel from the template service and puts the
 * selected category's scroller into the content host. Switching tabs only swaps which prebuilt
 * scroller is shown, while a refresh rebuilds the cards of every category. User templates get a
 * menu whose rename and delete actions run configuration dialogs, update the service and refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using GalvaRia.Logging;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalvaRia.Workspace.DiyPage
{
    public sealed class DiyPageTemplateSelectorView : UserControl
    {
        private const double VerticalPadding = 18;
        /// <summary>
        /// Gap between the tab bar and the scroller of each category.
        /// </summary>
        private const double CategoryContentTopMargin = 12 + 6; // 18;
        private const double CardWidth = 254;
        private const double CardHeight = 204;
        /// <summary>
        /// Fixed height of a card's preview row; the name row below it takes the rest of the card
        /// height.
        /// </summary>
        private const double CardPreviewHeight = 160;
        private const double CardPreviewMargin = 8;
        private static readonly string HorizontalPaddingMetric = ComponentMetricKeys.PaddingXs;
        private static readonly string CardCornerRadiusMetric = ComponentMetricKeys.RadiusLg;
        /// <summary>
        /// Tab order and category order come from this single array, so a tab index maps directly
        /// to an entry here.
        /// </summary>
        private static readonly (string Header, DiyPageTemplateCategory Category)[] CategoryDefinitions =
        {
            ("全部", DiyPageTemplateCategory.All),
            ("系统", DiyPageTemplateCategory.System),
            ("我的", DiyPageTemplateCategory.Mine)
        };

        private readonly DiyPageTemplateService _templateService;
        private readonly WorkspaceConfiguration _configuration;
        private readonly Action<DiyPageTemplateDefinition> _onTemplateSelected;
        private readonly FxOverflowTabBar _categoryTabBar;
        private readonly ContentControl _categoryContentHost;
        /// <summary>
        /// One entry per category, filled once while the tab bar is created. The scroller stays the
        /// object put into the content host, while its content switches between the wrap panel and
        /// an empty-state panel.
        /// </summary>
        private readonly Dictionary<DiyPageTemplateCategory, (WrapPanel CardsPanel, ScrollViewer Scroller)> _categoryPanels = new();

        internal DiyPageTemplateSelectorView(
            DiyPageTemplateService templateService,
            WorkspaceConfiguration configuration,
            Action<DiyPageTemplateDefinition> onTemplateSelected)
        {
            _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _onTemplateSelected = onTemplateSelected ?? throw new ArgumentNullException(nameof(onTemplateSelected));
            // Must run before RefreshTemplates, because creating the tab bar is what fills
            // _categoryPanels; with no entries a refresh would populate nothing.
            _categoryTabBar = CreateCategoryTabBar();
            _categoryContentHost = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // BuildContent places _categoryTabBar and _categoryContentHost in the layout, so both
            // must already be assigned here.
            Content = BuildContent();
            RefreshTemplates();
        }

        /// <summary>
        /// Rebuilds the cards of every category from the service, not just the visible one, then
        /// re-shows the category the tab bar currently selects. Old cards leave the visual tree
        /// here, which releases their thumbnail bitmaps.
        /// </summary>
        public void RefreshTemplates()
        {
            foreach (var group in _categoryPanels)
            {
                PopulateCategoryPanel(group.Value.CardsPanel, group.Value.Scroller, _templateService.GetTemplates(group.Key));
            }

            ShowCategoryContent(ResolveSelectedCategory());
        }

        private Control BuildContent()
        {
            var titleText = new FxTextBlock
            {
                Text = "选择模板",
                Margin = new Thickness(8, 8, 0,21- 3),
                MinHeight = 24,
                LineHeight = 20
            };
            titleText.SetFontSizeKey(FontKeys.Big);
            titleText.SetForegroundKey("Brush.TextPrimary");

            // Left and right padding come from a theme metric resolved once here; top and bottom
            // use the fixed VerticalPadding.
            var root = new FxStackPanel
            {
                Margin = new Thickness(
                    ThemeMetricExtension.EvaluateMetricExpression(HorizontalPaddingMetric),
                    VerticalPadding,
                    ThemeMetricExtension.EvaluateMetricExpression(HorizontalPaddingMetric),
                    VerticalPadding),
                Children =
                {
                    titleText,
                    _categoryTabBar,
                    _categoryContentHost
                }
            };

            return root;
        }

        private FxOverflowTabBar CreateCategoryTabBar()
        {
            var tabBar = new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.Navigation,
                ItemsSource = CategoryDefinitions.Select(definition => definition.Header).ToArray(),
                SelectedIndex = 0,
                IsOverflowEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            foreach (var definition in CategoryDefinitions)
            {
                // Panels are created here rather than in the constructor, so _categoryPanels is
                // complete by the time the tab bar is returned.
                AddCategoryPanel(definition.Category);
            }

            // Subscribed only after the initializer has set SelectedIndex. The handler reads
            // _categoryTabBar, which is assigned only once this method returns.
            tabBar.SelectionChanged += (_, _) => ShowCategoryContent(ResolveSelectedCategory());
            return tabBar;
        }

        private void AddCategoryPanel(DiyPageTemplateCategory category)
        {
            var cardsPanel = new FxWrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // A left margin from the theme metric, with no margin on the other sides.
            cardsPanel.SetMarginMetrics(
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);

            var scroller = new ScrollViewer
            {
                Margin = new Thickness(0, CategoryContentTopMargin, 0, 0),
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Top,
                Content = cardsPanel
            };

            // Indexer assignment, so a category listed twice would keep only its last panel.
            _categoryPanels[category] = (cardsPanel, scroller);
        }

        private DiyPageTemplateCategory ResolveSelectedCategory()
        {
            // Clamping guards against an index out of range, such as -1 when nothing is selected.
            // For example, -1 becomes 0 (All) and 5 becomes 2 (Mine).
            int selectedIndex = Math.Clamp(_categoryTabBar.SelectedIndex, 0, CategoryDefinitions.Length - 1);
            return CategoryDefinitions[selectedIndex].Category;
        }

        private void ShowCategoryContent(DiyPageTemplateCategory category)
        {
            // A category with no panel leaves the host showing whatever it showed before.
            if (_categoryPanels.TryGetValue(category, out var content))
            {
                _categoryContentHost.Content = content.Scroller;
            }
        }

        private void PopulateCategoryPanel(
            WrapPanel cardsPanel,
            ScrollViewer scroller,
            IReadOnlyList<DiyPageTemplateDefinition> templates)
        {
            // For an empty list the wrap panel is detached and replaced by a fresh empty-state
            // panel. Its old cards are not cleared because it is no longer shown.
            if (templates.Count == 0)
            {
                scroller.Content = BuildEmptyState();
                return;
            }

            // Restores the wrap panel in case an earlier refresh left the empty state in its
            // place.
            scroller.Content = cardsPanel;
            cardsPanel.Children.Clear();
            foreach (var template in templates)
            {
                cardsPanel.Children.Add(BuildTemplateCard(template));
            }
        }

        private Control BuildTemplateCard(DiyPageTemplateDefinition template)
        {
            // Only user-saved templates get the rename and delete menu; system templates have
            // none.
            var hasMenu = template.Source == DiyPageTemplateSource.User;
            var menuButton = hasMenu ? CreateTemplateMenuButton(template) : null;
            
            var preview = new FxBorder
            {
                Height = CardPreviewHeight,
                Child = BuildTemplatePreview(template)
               
            };

            preview.SetBackgroundKey("Brush.SurfaceQuaternary");
            preview.SetBorderBrushKey("Brush.Border04");
            preview.BorderThickness = new Thickness(1);

            // Blank templates show a fixed label instead of their name.
            var nameText = new FxTextBlock
            {
                Text = template.IsBlank ? "建立空白布局" : template.Name,
                Margin = hasMenu ? new Thickness(12, 10, 44, 12) : new Thickness(12, 10, 12, 12),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.SetFontSizeKey(FontKeys.Normal);
            nameText.SetForegroundKey("Brush.TextPrimary");
            // Two auto rows: the fixed-height preview on top and the name row, with the optional
            // menu button, beneath it.
            var cardBodyGrid = new FxGrid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            cardBodyGrid.Children.Add(preview);
            nameText.SetValue(Grid.RowProperty, 1);
            cardBodyGrid.Children.Add(nameText);
            if (menuButton is not null)
            {
                menuButton.SetValue(Grid.RowProperty, 1);
                cardBodyGrid.Children.Add(menuButton);
            }

            // The overlay never takes hits, so pointer events pass through it to the card and to
            // the menu button under it.
            var hoverOverlay = new FxBorder
            {
                IsVisible = false,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            hoverOverlay.SetCornerRadiusMetric(CardCornerRadiusMetric);
            hoverOverlay.SetBackgroundKey("Brush.Interactive.HoverSurface");

            // Both children sit in the single cell of this grid, so the overlay covers the whole
            // card body.
            var cardContentGrid = new FxGrid
            {
                ClipToBounds = true,
                Children =
                {
                    cardBodyGrid,
                    hoverOverlay
                }
            };
            hoverOverlay.ZIndex = 1;   // 把 overlay 放在更高层

            var card = new FxBorder
            {
                Width = CardWidth,
                Height = CardHeight,
                Cursor = new Cursor(StandardCursorType.Hand),
                ClipToBounds = true,
                Child = cardContentGrid
            };
            // Right and bottom gaps only, which space the cards apart in both directions as they
            // wrap.
            card.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.GapXs,
                ComponentMetricKeys.GapXs);

            card.SetBackgroundKey("Brush.SurfaceSecondary");
            card.SetBorderBrushKey("Brush.Border04");
            card.BorderThickness = new Thickness(1);
            card.SetCornerRadiusMetric(CardCornerRadiusMetric);
            // Hover feedback just toggles the overlay's visibility and creates no other state.
            card.PointerEntered += (_, _) => hoverOverlay.IsVisible = true;
            card.PointerExited += (_, _) => hoverOverlay.IsVisible = false;
            card.PointerPressed += (_, e) =>
            {
                // Ignores presses other than a left press, and presses that start inside the menu
                // button. Without the second check, opening the menu would also select the
                // template.
                if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed
                    || IsSourceWithinControl(e.Source, menuButton))
                {
                    return;
                }

                // The callback gets the definition captured for this card when the cards were last
                // rebuilt.
                _onTemplateSelected(template);
            };

            return card;
        }

        /// <summary>
        /// Preview precedence: the blank prompt, then a user template's thumbnail, then a miniature
        /// of the layout tree. A user template whose thumbnail is missing or fails to decode falls
        /// back to the layout miniature.
        /// </summary>
        private static Control BuildTemplatePreview(DiyPageTemplateDefinition template)
        {
            if (template.IsBlank)
            {
                return BuildBlankPreview();
            }

            if (template.Source == DiyPageTemplateSource.User)
            {
                var thumbnailImage = TryBuildThumbnailImage(template.ThumbnailDataBase64);
                if (thumbnailImage is not null)
                {
                    return thumbnailImage;
                }
            }

            return BuildLayoutPreview(template.Root);
        }

        /// <summary>
        /// Returns null for a null or whitespace string, and for any exception while decoding the
        /// data or the image, such as invalid base64. The caller then falls back to a layout
        /// preview.
        /// </summary>
        private static Control? TryBuildThumbnailImage(string? thumbnailDataBase64)
        {
            if (string.IsNullOrWhiteSpace(thumbnailDataBase64))
            {
                return null;
            }

            try
            {
                // The decoded bytes are kept in the closure so the bitmap can be rebuilt later
                // when the image is attached again.
                var bytes = Convert.FromBase64String(thumbnailDataBase64);
                // The stream is only needed while the bitmap is constructed from it, so it is
                // disposed when this try block exits.
                using var stream = new MemoryStream(bytes);
                var bitmap = new Bitmap(stream);
                var image = new FxImage
                {
                    Source = bitmap,
                    Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsHitTestVisible = false
                };
                // The image owns the bitmap. It is released when the card leaves the visual tree,
                // for example on refresh, a tab switch or when the whole view closes. If the card
                // is shown again, the bitmap is decoded again from the same bytes.
                image.DetachedFromVisualTree += OnImageDetached;
                // The attach handler also runs on the first attach, but the bitmap made above is
                // already set as the source, so it is not decoded a second time then.
                image.AttachedToVisualTree += OnImageAttached;
                return image;

                void OnImageDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
                {
                    // A null source means the bitmap was already released, which keeps a second
                    // detach from disposing it twice.
                    if (image.Source is null)
                    {
                        return;
                    }

                    image.Source = null;
                    // Clears the source before disposing so the image never refers to a disposed
                    // bitmap.
                    bitmap.Dispose();
                }

                void OnImageAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
                {
                    if (image.Source is not null)
                    {
                        return;
                    }

                    using var reloadStream = new MemoryStream(bytes);
                    // Reassigns the captured bitmap variable, so the next detach disposes this new
                    // instance and not the one it replaced.
                    bitmap = new Bitmap(reloadStream);
                    image.Source = bitmap;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The click handler gets the button itself, which becomes the menu's placement target so
        /// the menu opens under the button.
        /// </summary>
        private FxButton CreateTemplateMenuButton(DiyPageTemplateDefinition template)
        {
            var button = PanelHeaderActionButtonFactory.CreateIconButton(
                FigmaIconKeys.CommonEllipsis24,
                16,
                isVisible: true,
                isActive: true,
                opacity: 1.0,
                toolTip: "模板操作",
                onClick: btn => OpenTemplateMenu(template, btn));
            button.HorizontalAlignment = HorizontalAlignment.Right;
            button.VerticalAlignment = VerticalAlignment.Center;
            // Right and bottom margins of 8 inset the button from the card edge within the name
            // row.
            button.Margin = new Thickness(0,0, 8,8);
            return button;
        }

        private void OpenTemplateMenu(DiyPageTemplateDefinition template, Control placementTarget)
        {
            // A new menu is built on each click, so its items always refer to the template this
            // card was built for.
            var menu = new FxContextMenu
            {
                Variant = FxContextMenuVariant.Default,
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                PlacementTarget = placementTarget
            };
            menu.Items.Add(CreateTemplateMenuItem(
                "重命名",
                FigmaIconKeys.CommonEdit24,
                () => OpenRenameTemplateDialog(template)));
            menu.Items.Add(CreateTemplateMenuItem(
                "删除模板",
                FigmaIconKeys.CommonDelete24,
                () => OpenDeleteTemplateDialog(template)));
            menu.Open(placementTarget);
        }

        private static FxMenuItem CreateTemplateMenuItem(
            string header,
            string iconKey,
            Action onClick)
        {
            var item = new FxMenuItem
            {
                Header = header,
                Icon = new GalvaRiaIcon
                {
                    IconKey = iconKey,
                    FillColorKey = "Brush.IconSecondary",
                    Width = 14,
                    Height = 14
                }
            };
            item.Click += (_, _) => onClick();
            return item;
        }

        /// <summary>
        /// async void, so every exception is caught and logged here; none can reach a caller. It
        /// needs a Window as dialog owner and silently does nothing when the view is not hosted in
        /// one.
        /// </summary>
        private async void OpenRenameTemplateDialog(DiyPageTemplateDefinition template)
        {
            try
            {
                if (TopLevel.GetTopLevel(this) is not Window owner)
                {
                    return;
                }

                // Passes the current name and a predicate that asks the service whether a
                // candidate name is already used.
                var newName = await _configuration.RenameAsync(
                    owner,
                    template.Name,
                    candidateName => _templateService.HasTemplateName(candidateName));
                // A null or blank result is treated as a cancelled dialog.
                if (string.IsNullOrWhiteSpace(newName))
                {
                    return;
                }

                // Templates are addressed by name: the old name identifies the template and the
                // new name is trimmed first. A refresh follows so every category shows the change.
                _templateService.RenameUserTemplate(template.Name, newName.Trim());
                RefreshTemplates();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError("[DiyPageTemplateSelectorView] Open rename-template dialog failed: " + exception);
            }
        }

        /// <summary>
        /// Same structure as the rename handler: it needs a Window owner and catches and logs all
        /// exceptions.
        /// </summary>
        private async void OpenDeleteTemplateDialog(DiyPageTemplateDefinition template)
        {
            try
            {
                if (TopLevel.GetTopLevel(this) is not Window owner)
                {
                    return;
                }

                var confirmed = await _configuration.ConfirmDeleteTemplateAsync(owner);
                // Only an explicit true proceeds; false or any other result leaves the template in
                // place.
                if (confirmed != true)
                {
                    return;
                }

                // Deletes by name, then rebuilds every category.
                _templateService.DeleteUserTemplate(template.Name);
                RefreshTemplates();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError("[DiyPageTemplateSelectorView] Open delete-template dialog failed: " + exception);
            }
        }

        /// <summary>
        /// Walks up the visual parents from the event source and reports whether it meets target.
        /// It returns false for a null target, which is the case on cards without a menu, and for a
        /// source that is not a Visual.
        /// </summary>
        private static bool IsSourceWithinControl(object? source, Control? target)
        {
            if (source is not Visual sourceVisual || target is null)
            {
                return false;
            }

            Visual? current = sourceVisual;
            while (current is not null)
            {
                if (ReferenceEquals(current, target))
                {
                    return true;
                }

                current = current.GetVisualParent();
            }

            return false;
        }

        private static Control BuildBlankPreview()
        {
            var icon = new GalvaRiaIcon(FigmaIconKeys.CommonAdd24, "Brush.IconSecondary", "Brush.IconSecondary")
            {
                SizePattern = IconSizePattern.DialogPrompt,
                Width = 24,
                Height = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var text = new FxTextBlock
            {
                Text = "自定义添加组件",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            text.SetFontSizeKey(FontKeys.Smaller);
            text.SetForegroundKey("Brush.TextTertiary");

            var stack = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.SetSpacingMetric(ComponentMetricKeys.GapSm);
            stack.Children.Add(icon);
            stack.Children.Add(text);
            return stack;
        }

        /// <summary>
        /// The 8-unit margin insets the miniature inside the 160-high preview area.
        /// </summary>
        private static Control BuildLayoutPreview(DiyLayoutNode root)
        {
            var border = new FxBorder
            {
                Margin = new Thickness(CardPreviewMargin),
                Child = BuildPreviewNode(root, depth: 0)
               
            };
            border.SetBackgroundKey("Brush.SurfacePrimary");
            border.SetBorderBrushKey("Brush.Border12");
            border.BorderThickness = new Thickness(1);
            return border;
        }

        /// <summary>
        /// Recursively maps a layout tree to nested grids. A split node becomes a two-cell grid and
        /// anything else becomes a labelled leaf box.
        /// </summary>
        private static Control BuildPreviewNode(DiyLayoutNode node, int depth)
        {
            // A split missing either child does not count as a split; it is drawn as a leaf from
            // its tabs.
            if (node.Type == DiyLayoutNode.NodeType.Split && node.FirstChild is not null && node.SecondChild is not null)
            {
                var split = new FxGrid();
                // Horizontal places the two children side by side in columns; any other direction
                // stacks them in rows.
                if (node.Direction == DiyLayoutNode.SplitDirection.Horizontal)
                {
                    // The ratio and its complement are used as star weights. For example, a ratio
                    // of 0.3 gives 0.3* and 0.7*, so the first child gets 30% of the width.
                    split.ColumnDefinitions.Add(new ColumnDefinition(node.SplitRatio, GridUnitType.Star));
                    split.ColumnDefinitions.Add(new ColumnDefinition(1 - node.SplitRatio, GridUnitType.Star));

                    var first = BuildPreviewNode(node.FirstChild, depth + 1);
                    var second = BuildPreviewNode(node.SecondChild, depth + 1);
                    second.SetValue(Grid.ColumnProperty, 1);
                    split.Children.Add(first);
                    split.Children.Add(second);
                }
                else
                {
                    split.RowDefinitions.Add(new RowDefinition(node.SplitRatio, GridUnitType.Star));
                    split.RowDefinitions.Add(new RowDefinition(1 - node.SplitRatio, GridUnitType.Star));

                    var first = BuildPreviewNode(node.FirstChild, depth + 1);
                    var second = BuildPreviewNode(node.SecondChild, depth + 1);
                    second.SetValue(Grid.RowProperty, 1);
                    split.Children.Add(first);
                    split.Children.Add(second);
                }

                return split;
            }

            // More than one tab shows a tab count. One tab shows its title. No tabs, or a null
            // title, shows the fallback label.
            var title = node.Tabs.Count > 1
                ? $"{node.Tabs.Count} 个组件"
                : node.Tabs.FirstOrDefault()?.Title ?? "空白页";

            var leafText = new FxTextBlock
            {
                Text = title,
                Margin = new Thickness(4),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Bottom
                
            };
            leafText.SetFontSizeKey(FontKeys.Smallest);
            leafText.SetForegroundKey("Brush.TextSecondary");

            var leafBorder = new FxBorder
            {
                Margin = new Thickness(2),
                Child = leafText,
              
            };
            leafBorder.SetBackgroundKey("Brush.SurfaceQuaternary");
            leafBorder.SetBorderBrushKey("Brush.Border12");
            leafBorder.BorderThickness = new Thickness(1);
            return leafBorder;
        }

        /// <summary>
        /// A new panel is returned on each call, so every empty category gets its own instance.
        /// </summary>
        private static Control BuildEmptyState()
        {
            return new GalvaRiaEmptyStatePanel("暂无已保存模板");
        }
    }
}

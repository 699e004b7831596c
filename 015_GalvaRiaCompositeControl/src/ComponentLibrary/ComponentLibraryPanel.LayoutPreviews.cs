/*
 * Builds the preview controls for a component gallery panel: a sample list box, lists of advanced
 * and layout variant options, and two composite previews, one for layout containers and one for
 * popup and pane controls. Each variant option pairs a control name and a key string with a
 * factory lambda. The lambda takes a disabled flag, builds a new control and passes it to
 * ApplyPreviewState with the same key. The composite builders stack their sections in a StackPanel
 * spaced by the GapSm metric and mostly get their colours through GetThemeBrush keys. The methods
 * share no state, and every call builds new controls.
 */
using System.Collections.Generic;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using PopupControl = GalvaRia.UI.FxPopup;
using SplitViewControl = GalvaRia.UI.FxSplitView;
using NativeControlHostControl = GalvaRia.UI.FxNativeControlHost;
using FxTextBlock = GalvaRia.UI.FxTextBlock;
using AvaloniaButtonControl = GalvaRia.UI.FxButton;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Button = GalvaRia.UI.FxButton;
using Panel = Avalonia.Controls.Panel;
using StackPanel = GalvaRia.UI.FxStackPanel;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using Orientation = Avalonia.Layout.Orientation;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
    /// 基础组件中心
    /// </summary>
    internal sealed partial class ComponentLibraryPanel : Border
    {
        /// <summary>
        /// Builds a 200 by 144 list box with four sample rows and applies the given config as
        /// ItemConfig, so the same rows can be shown in different item styles. The disabled flag is
        /// inverted into IsEnabled, so disabled = true gives IsEnabled = false. The method is
        /// static and so cannot use the instance theme helpers.
        /// </summary>
        private static FxListBox BuildItemConfigListBoxPreview(FxItemConfig config, bool disabled)
        {
            var control = new FxListBox
            {
                Width = 200,
                Height = 144,
                ItemConfig = config,
                IsEnabled = !disabled
            };

            // The rows must be added before the selection below is set, because with fewer than
            // two items index 1 would point at nothing.
            control.Items.Add("买开  IF2506");
            control.Items.Add("卖开  IF2506");
            control.Items.Add("买平  IH2506");
            control.Items.Add("卖平  AU2506");
            // Index 1 refers to the second of the four items added above.
            control.SelectedIndex = 1;
            return control;
        }

        /// <summary>
        /// Each option repeats its key string inside the factory when it calls ApplyPreviewState,
        /// so a renamed key must be changed in both places. A new control is built each time the
        /// lambda is invoked.
        /// </summary>
        private IReadOnlyList<BasicComponentVariantOption> CreateAdvancedVariantOptions()
        {
            return
            [
                CreateFxVariantOption(
                    "FxAutoCompleteBox",
                    "avalonia.advanced.autoComplete",
                    disabled =>
                    {
                        // With MinimumPrefixLength = 1, suggestions can appear after one typed
                        // character. Under a prefix filter, typing "IF" narrows the three entries
                        // to the two that begin with IF.
                        var control = new FxAutoCompleteBox
                        {
                            Width = 280,
                            PlaceholderText = "输入 IF、IC、IH",
                            MinimumPrefixLength = 1,
                            ItemsSource = new[] { "IF2506", "IF2509", "IH2506" }
                        };
                        return ApplyPreviewState(control, "avalonia.advanced.autoComplete", disabled);
                    }),
                CreateFxVariantOption(
                    "FxTreeView",
                    "avalonia.advanced.tree",
                    disabled =>
                    {
                        // The first top-level node starts expanded so its single child is visible.
                        // The second node has no children.
                        var control = new FxTreeView
                        {
                            Width = 280,
                            Height = 160,
                            ItemsSource = new object[]
                            {
                                new FxTreeViewItem { Header = "行情", IsExpanded = true, ItemsSource = new object[] { new FxTreeViewItem { Header = "自选分组" } } },
                                new FxTreeViewItem { Header = "交易" }
                            }
                        };
                        return ApplyPreviewState(control, "avalonia.advanced.tree", disabled);
                    })
            ];
        }

        /// <summary>
        /// Stacks layout container samples, most of them 420 wide, in the order they are added to
        /// root: a framed grid, a uniform grid, a wrap panel, a dock panel, a canvas, a grid with a
        /// splitter, and then small labelled samples.
        /// </summary>
        private Control BuildLayoutContainerPreview()
        {
            var root = new StackPanel { Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };

            // The two star columns split the width equally. Only the second badge needs
            // Grid.SetColumn, because an unset column defaults to 0.
            var gridPreview = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };

            var firstCell = CreateLayoutBadge("FxGrid A");
            var secondCell = CreateLayoutBadge("FxGrid B");
            // The attached column value is stored on the child itself, so it can be set before the
            // child is added to the grid.
            Grid.SetColumn(secondCell, 1);
            gridPreview.Children.Add(firstCell);
            gridPreview.Children.Add(secondCell);

            // Wraps a caption and the grid in one bordered card. Its background and border brushes
            // are looked up by theme key.
            root.Children.Add(new FxBorder
            {
                Width = 420,
                Padding = new Thickness(10),
                Background = GetThemeBrush("SurfaceBrush"),
                BorderBrush = GetThemeBrush("BorderBrush"),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        CreateThemedTextBlock("FxBorder + FxStackPanel", "TextPrimaryBrush", FontKeys.Normal),
                        gridPreview
                    }
                }
            });

            // One row and three columns split the 420 width evenly, so each badge gets 420 / 3 =
            // 140.
            root.Children.Add(new FxUniformGrid
            {
                Width = 420,
                Rows = 1,
                Columns = 3,
                Children =
                {
                    CreateLayoutBadge("FxUniformGrid 1"),
                    CreateLayoutBadge("FxUniformGrid 2"),
                    CreateLayoutBadge("FxUniformGrid 3")
                }
            });

            // Each item is sized 96 by 36. At width 420, floor(420 / 96) = 4 items fit in a row,
            // so "Wrap 5" moves to a second row.
            root.Children.Add(new FxWrapPanel
            {
                Width = 420,
                Orientation = Orientation.Horizontal,
                ItemWidth = 96,
                ItemHeight = 36,
                Children =
                {
                    CreateLayoutBadge("Wrap 1"),
                    CreateLayoutBadge("Wrap 2"),
                    CreateLayoutBadge("Wrap 3"),
                    CreateLayoutBadge("Wrap 4"),
                    CreateLayoutBadge("Wrap 5")
                }
            });

            // The order of the docked children matters. Left and Right each take 72, leaving 420 −
            // 144 = 276. Top is docked across that remaining width, and because LastChildFill is
            // true, the final border fills whatever space is left.
            root.Children.Add(new FxDockPanel
            {
                Width = 420,
                LastChildFill = true,
                Children =
                {
                    CreateDockItem("Left", Dock.Left, 72),
                    CreateDockItem("Right", Dock.Right, 72),
                    CreateDockItem("Top", Dock.Top, double.NaN),
                    new FxBorder
                    {
                        MinHeight = 44,
                        Padding = new Thickness(10),
                        Background = GetThemeBrush("SurfaceBrush"),
                        BorderBrush = GetThemeBrush("BorderBrush"),
                        BorderThickness = new Thickness(1),
                        Child = new FxTextBlock
                        {
                            Text = "FxDockPanel / Fill",
                            Foreground = GetThemeBrush("TextPrimaryBrush")
                        }
                    }
                }
            });

            // Canvas children are placed by their attached Left and Top values: A at (12, 16) and
            // B at (156, 52).
            var canvasItemA = CreateCanvasItem("Canvas A");
            Canvas.SetLeft(canvasItemA, 12);
            Canvas.SetTop(canvasItemA, 16);
            var canvasItemB = CreateCanvasItem("Canvas B");
            Canvas.SetLeft(canvasItemB, 156);
            Canvas.SetTop(canvasItemB, 52);

            // The canvas is given a fixed height of 120 so both positioned items are in view, with
            // B's top edge at 52.
            root.Children.Add(new FxCanvas
            {
                Width = 420,
                Height = 120,
                Background = GetThemeBrush("SurfaceBrush"),
                Children =
                {
                    canvasItemA,
                    canvasItemB
                }
            });

            // The splitter sits in the Auto column 1, so its Width of 6 sets that column's width.
            // PreviousAndNext makes a drag resize columns 0 and 2, the two star columns on either
            // side.
            var splitter = new FxGridSplitter
            {
                Width = 6,
                Background = GetThemeBrush("BorderBrush"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ResizeDirection = GridResizeDirection.Columns,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext
            };
            Grid.SetColumn(splitter, 1);
            var rightPane = CreateSplitPane("Grid 右侧");
            Grid.SetColumn(rightPane, 2);

            // The left pane is not given a column and so stays in column 0.
            root.Children.Add(new FxGrid
            {
                Width = 420,
                Height = 72,
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                Children =
                {
                    CreateSplitPane("Grid 左侧"),
                    splitter,
                    rightPane
                }
            });

            // The following controls get no sample content of their own. Each is wrapped by
            // CreateLabeledPreviewItem with its name as the label, and several are simply 24 by 24
            // boxes.
            root.Children.Add(CreateLabeledPreviewItem(new FxPanel
            {
                Width = 24,
                Height = 24,
                Background = GetThemeBrush("SurfaceBrush")
            }, "FxPanel"));
            root.Children.Add(CreateLabeledPreviewItem(new FxDecorator
            {
                Child = CreateLayoutBadge("FxDecorator")
            }, "FxDecorator"));
            root.Children.Add(CreateLabeledPreviewItem(new FxVirtualizingStackPanel
            {
                Width = 24,
                Height = 24
            }, "FxVirtualizingStackPanel"));
            root.Children.Add(CreateLabeledPreviewItem(new FxRelativePanel
            {
                Width = 24,
                Height = 24,
                Background = GetThemeBrush("SurfaceBrush")
            }, "FxRelativePanel"));
            // ReverseOrder is set so the two badges, added as 1 then 2, are displayed in reversed
            // order.
            root.Children.Add(CreateLabeledPreviewItem(new FxReversibleStackPanel
            {
                ReverseOrder = true,
                Children =
                {
                    CreateLayoutBadge("1"),
                    CreateLayoutBadge("2")
                }
            }, "FxReversibleStackPanel"));
            root.Children.Add(CreateLabeledPreviewItem(new FxLayoutTransformControl
            {
                Child = CreateLayoutBadge("FxLayoutTransformControl")
            }, "FxLayoutTransformControl"));

            // The theme variant scope sample comes from a separate helper and is labelled like the
            // others.
            root.Children.Add(CreateLabeledPreviewItem(CreateThemeVariantScopePreview(), "FxThemeVariantScope"));

            return root;
        }

        /// <summary>
        /// Stacks a button that toggles a popup, an inline split view with its pane open, and a
        /// labelled native host box.
        /// </summary>
        private Control BuildPopupAndPanePreview()
        {
            var root = new StackPanel { Spacing = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.GapSm) };

            var popupButton = new AvaloniaButtonControl
            {
                Content = "打开 FxPopup",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The popup is anchored below the button. Its card uses fixed colour fields wrapped in
            // SolidColorBrush rather than GetThemeBrush keys, so its colours are set apart from
            // the theme-key lookups used elsewhere.
            var popup = new PopupControl
            {
                PlacementTarget = popupButton,
                Placement = PlacementMode.Bottom,
                Child = new FxBorder
                {
                    Padding = new Thickness(10),
                    Background = new SolidColorBrush(CardBackgroundColor),
                    BorderBrush = new SolidColorBrush(DividerColor),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = new FxTextBlock
                    {
                        Text = "FxPopup / 基础弹层",
                        Foreground = new SolidColorBrush(PrimaryTextColor)
                    }
                }
            };
            // Each click flips IsOpen, so a second click closes a popup opened by the first. The
            // lambda captures the popup instance built above.
            popupButton.Click += (_, _) => popup.IsOpen = !popup.IsOpen;

            root.Children.Add(popupButton);
            // The popup is added to the panel next to its button, which attaches it to the same
            // tree as its placement target.
            root.Children.Add(popup);

            // In Inline mode with the pane open, the pane takes 120 of the 420 width and the
            // content area keeps the other 300. CompactPaneLength 48 matters only in compact
            // display modes.
            root.Children.Add(new FxSplitView
            {
                Width = 420,
                Height = 160,
                IsPaneOpen = true,
                DisplayMode = SplitViewDisplayMode.Inline,
                OpenPaneLength = 120,
                CompactPaneLength = 48,
                Pane = new StackPanel
                {
                    Margin = new Thickness(8),
                    Spacing = 6,
                    Children =
                    {
                        new FxTextBlock { Text = "Pane" },
                        new AvaloniaButtonControl { Content = "概览" },
                        new AvaloniaButtonControl { Content = "监控" }
                    }
                },
                Content = new FxBorder
                {
                    Padding = new Thickness(12),
                    Background = GetThemeBrush("SurfaceBrush"),
                    Child = new FxTextBlock
                    {
                        Text = "FxSplitView / 内容区域",
                        Foreground = GetThemeBrush("TextPrimaryBrush")
                    }
                }
            });

            root.Children.Add(CreateLabeledPreviewItem(new FxNativeControlHost
            {
                Width = 24,
                Height = 24
            }, "FxNativeControlHost"));

            return root;
        }

        /// <summary>
        /// Returns four layout variant options. As with the advanced list, each factory repeats its
        /// own key in the ApplyPreviewState call.
        /// </summary>
        private IReadOnlyList<BasicComponentVariantOption> CreateLayoutVariantOptions()
        {
            return
            [
                CreateFxVariantOption(
                    "FxBorder",
                    "avalonia.layout.border",
                    disabled =>
                    {
                        var control = new FxBorder
                        {
                            Width = 280,
                            Padding = new Thickness(10),
                            BorderThickness = new Thickness(1),
                            Child = CreateThemedTextBlock("FxBorder", "TextPrimaryBrush", FontKeys.Normal)
                        };
                        return ApplyPreviewState(control, "avalonia.layout.border", disabled);
                    }),
                CreateFxVariantOption(
                    "FxStackPanel",
                    "avalonia.layout.stackPanel",
                    disabled =>
                    {
                        // Unlike the other factories, this one sets no Width, so the stack panel
                        // takes its size from its two badges.
                        var control = new FxStackPanel
                        {
                            Children =
                            {
                                CreateLayoutBadge("Item 1"),
                                CreateLayoutBadge("Item 2")
                            }
                        };
                        return ApplyPreviewState(control, "avalonia.layout.stackPanel", disabled);
                    }),
                CreateFxVariantOption(
                    "FxGrid",
                    "avalonia.layout.grid",
                    disabled =>
                    {
                        // Uses the same two equal star columns as the composite grid preview. Only
                        // the second badge is moved to column 1.
                        var control = new FxGrid
                        {
                            Width = 280,
                            ColumnDefinitions = new ColumnDefinitions("*,*")
                        };
                        control.Children.Add(CreateLayoutBadge("Grid A"));
                        var gridB = CreateLayoutBadge("Grid B");
                        Grid.SetColumn(gridB, 1);
                        control.Children.Add(gridB);
                        return ApplyPreviewState(control, "avalonia.layout.grid", disabled);
                    }),
                CreateFxVariantOption(
                    "FxPanel",
                    "avalonia.layout.panel",
                    disabled =>
                    {
                        var control = new FxPanel
                        {
                            Width = 48,
                            Height = 32,
                            Background = GetThemeBrush("SurfaceBrush")
                        };
                        return ApplyPreviewState(control, "avalonia.layout.panel", disabled);
                    })
            ];
        }
    }

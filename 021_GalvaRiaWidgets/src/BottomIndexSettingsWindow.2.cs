/*
 * Shows a fixed-size modal dialog where the user picks which market indices appear in a bottom
 * bar, from preset categories. The selection state lives in a view model, and the window only
 * draws it. Every add, remove or restore rebuilds both columns from the view model's
 * SelectedItems. The left column shows the collapsible preset groups and hides securities that are
 * already selected. The right column lists the current selection with remove buttons and a count
 * in its title. Confirm hands the view model's snapshot to the caller's save callback, and
 * DialogStateChanged lets the hosting footer re-read CanConfirm after each change.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Widgets;

/// <summary>
/// Serves both as the window and as its own dialog content: the constructor passes `this` to
/// ConfigureStandardDialogContent, so the footer buttons call back into ConfirmAsync and
/// RestoreDefaults here.
/// </summary>
internal sealed class BottomIndexSettingsWindow : GalvaRiaModalDialogWindow, CalreVioModalDialogContent
{
	/// <summary>
	/// Passed to the view model as its selection cap; this class never compares the count against
	/// it, so any limit is applied inside the view model's Add.
	/// </summary>
	private const int MaxSelectedCount = 5;
	private const double DialogWidth = 480D;
	private const double DialogHeight = 396D;
	/// <summary>
	/// Fixed height of the two-column area inside the 396-high dialog; the rest holds the title and
	/// the footer, whose sizes are set in the constructor.
	/// </summary>
	private const double ContentSlotHeight = 292D;
	private const double ListItemHeight = 32D;

	/// <summary>
	/// Handed to the view model as its default selection, which RestoreDefaults brings back through
	/// ResetToDefault; these entries also appear in PresetCategories, so they are hidden from the
	/// left column while selected.
	/// </summary>
	private static readonly IReadOnlyList<BottomIndexSelectionItem> DefaultItems =
	[
		new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850001"), "同花顺商品"),
		new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850002"), "期货通商品"),
		new BottomIndexSelectionItem(new Security(Markets.ShanghaiIndex, "1A0001"), "沪指"),
		new BottomIndexSelectionItem(new Security(Markets.UsaIndex, "IXIC"), "纳斯达克指数"),
	];

	/// <summary>
	/// Static preset catalogue that drives the left column; each security appears in exactly one
	/// category, and entries are matched against the selection by Security equality, not by display
	/// name.
	/// </summary>
	private static readonly IReadOnlyList<BottomIndexPresetCategory> PresetCategories =
	[
		new BottomIndexPresetCategory(
			"国内期货指数",
			[
				new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850002"), "期货通商品"),
				new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850100"), "工业品"),
				new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850101"), "能源"),
				new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850102"), "化工"),
				new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850103"), "有色金属"),
				new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850104"), "黑色产业"),
				new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850105"), "煤炭"),
			]),
		new BottomIndexPresetCategory(
			"沪深A股指数",
			[
				new BottomIndexSelectionItem(new Security(Markets.ShanghaiIndex, "1A0001"), "沪指"),
				new BottomIndexSelectionItem(new Security(Markets.ShenzhenIndex, "399001"), "深指"),
				new BottomIndexSelectionItem(new Security(Markets.ShenzhenIndex, "399006"), "创业板"),
				new BottomIndexSelectionItem(new Security(Markets.ShenzhenIndex, "399300"), "沪深300"),
				new BottomIndexSelectionItem(new Security(Markets.ShanghaiIndex, "1B0016"), "上证50"),
				new BottomIndexSelectionItem(new Security(Markets.ShanghaiIndex, "1B0905"), "中证500"),
			]),
		new BottomIndexPresetCategory(
			"港股及亚洲指数",
			[
				new BottomIndexSelectionItem(new Security(Markets.HongkongIndex, "HSI"), "恒生指数"),
				new BottomIndexSelectionItem(new Security(Markets.HongkongIndex, "HSCEI"), "国企指数"),
				new BottomIndexSelectionItem(new Security(Markets.UsaIndex, "N225"), "日经225"),
				new BottomIndexSelectionItem(new Security(Markets.UsaIndex, "TWII"), "台湾加权"),
			]),
		new BottomIndexPresetCategory(
			"全球市场指数",
			[
				new BottomIndexSelectionItem(new Security(Markets.UsaIndex, "DJI"), "道琼斯"),
				new BottomIndexSelectionItem(new Security(Markets.UsaIndex, "IXIC"), "纳斯达克指数"),
				new BottomIndexSelectionItem(new Security(Markets.UsaIndex, "SPX"), "标普500"),
				new BottomIndexSelectionItem(new Security(Markets.UsaIndex, "FTSE"), "富时100"),
			]),
	];

	private readonly Action<IReadOnlyList<BottomIndexSelectionItem>> _saveAction;
	private readonly BottomIndexSettingsViewModel _viewModel;
	private readonly FxStackPanel _availableGroupsHost;
	private readonly FxStackPanel _selectedItemsHost;
	/// <summary>
	/// Stays null until BuildSelectedPanel runs inside BuildLayout; RefreshSelectedItems checks for
	/// null before writing the count text.
	/// </summary>
	private FxTextBlock _selectedTitle;

	public BottomIndexSettingsWindow(
		IReadOnlyList<BottomIndexSelectionItem> currentItems,
		Action<IReadOnlyList<BottomIndexSelectionItem>> saveAction)
		: base("底部指数显示设置", null, DialogWidth, DialogHeight)
	{
		_saveAction = saveAction;
		// Created before the layout because BuildLayout and both refresh methods read its
		// SelectedItems.
		_viewModel = new BottomIndexSettingsViewModel(currentItems, DefaultItems, MaxSelectedCount);
		_availableGroupsHost = new FxStackPanel
		{
			Orientation = Orientation.Vertical,
		};
		ThemeMetricExtension.SetSpacingMetric(_availableGroupsHost, ComponentMetricKeys.GapXs);
		_selectedItemsHost = new FxStackPanel
		{
			Orientation = Orientation.Vertical,
		};
		ThemeMetricExtension.SetSpacingMetric(_selectedItemsHost, ComponentMetricKeys.GapXs);

		// Min and max are pinned to the same values so the window cannot be resized.
		MinWidth = DialogWidth;
		MaxWidth = DialogWidth;
		MinHeight = DialogHeight;
		MaxHeight = DialogHeight;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		// Removed again in OnClosed, so the view model does not keep a handler pointing at a
		// closed window.
		_viewModel.PropertyChanged += OnViewModelPropertyChanged;
		ConfigureStandardDialogContent(
			BuildLayout(),
			GalvaRiaModalDialogFooterConfig.CreateRestoreConfirm(
				"恢复默认",
				"保存",
				40D,
				ListItemHeight),
			this);

		// The two host panels start empty; they are filled only after BuildLayout has run, so
		// _selectedTitle exists and gets its count text on the first refresh.
		RefreshAvailableGroups();
		RefreshSelectedItems();
	}

	public event Action? DialogStateChanged;

	/// <summary>
	/// The footer reads this again each time DialogStateChanged fires, so confirming is disabled
	/// while nothing is selected.
	/// </summary>
	public bool CanConfirm => _viewModel.SelectedItems.Count > 0;

	public bool CanRestoreDefaults => true;

	public bool CloseOnConfirmSuccess => true;

	public Task<bool> ConfirmAsync()
	{
		// If the view model refuses, the method returns false and the save callback is not called.
		if (!_viewModel.CanSave())
		{
			return Task.FromResult(false);
		}

		// The callback gets the result of SnapshotSelectedItems rather than the SelectedItems
		// collection that the window keeps editing.
		_saveAction(_viewModel.SnapshotSelectedItems());
		return Task.FromResult(true);
	}

	public void RestoreDefaults()
	{
		// The view model resets first, then both columns are rebuilt, because each refresh reads
		// the new SelectedItems.
		_viewModel.ResetToDefault();
		_selectedItemsHost.Children.Clear();
		RefreshSelectedItems();
		RefreshAvailableGroups();
	}

	/// <summary>
	/// Empty body required by the dialog content contract; nothing needs to happen when the dialog
	/// opens.
	/// </summary>
	public void OnDialogOpened()
	{
	}

	protected override CornerRadius GetWindowCornerRadius()
	{
		return new CornerRadius(
			ThemeMetricExtension.EvaluateMetricExpression(
				ComponentMetricKeys.RadiusLg));
	}

	protected override void OnClosed(EventArgs e)
	{
		_viewModel.PropertyChanged -= OnViewModelPropertyChanged;
		base.OnClosed(e);
	}

	/// <summary>
	/// Builds a rounded panel with three columns (available list, divider, selected list), wrapped
	/// in a border that adds only left and right padding.
	/// </summary>
	private Control BuildLayout()
	{
		FxBorder columnsBorder = new()
		{
			Height = ContentSlotHeight,
			HorizontalAlignment = HorizontalAlignment.Stretch,
		};
		ThemeMetricExtension.SetCornerRadiusMetric(columnsBorder, ComponentMetricKeys.RadiusMd);
		BorderExtension.SetBackgroundKey(columnsBorder, "Brush.SurfaceQuinary");

		// The star columns split whatever width the 0.5-wide divider column leaves into two equal
		// halves.
		FxGrid columns = new()
		{
			ColumnDefinitions = new ColumnDefinitions("*,0.5,*"),
		};

		// The available column is never given a column index, so it stays in column 0.
		Control availableColumn = BuildAvailablePanel();
		Control dividerColumn = BuildDivider();
		Control selectedColumn = BuildSelectedPanel();

		Grid.SetColumn(dividerColumn, 1);
		Grid.SetColumn(selectedColumn, 2);
		columns.Children.Add(availableColumn);
		columns.Children.Add(dividerColumn);
		columns.Children.Add(selectedColumn);
		columnsBorder.Child = columns;

		FxBorder paddedColumnsBorder = new()
		{
			Child = columnsBorder,
			HorizontalAlignment = HorizontalAlignment.Stretch,
		};
		ThemeMetricExtension.SetPaddingMetrics(
			paddedColumnsBorder,
			ComponentMetricKeys.PaddingSm,
			ComponentMetricKeys.PaddingNone,
			ComponentMetricKeys.PaddingSm,
			ComponentMetricKeys.PaddingNone);

		FxStackPanel root = new()
		{
			Orientation = Orientation.Vertical,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Stretch,
		};
		ThemeMetricExtension.SetSpacingMetric(root, ComponentMetricKeys.PaddingSm);

		root.Children.Add(paddedColumnsBorder);
		return root;
	}

	private Control BuildAvailablePanel()
	{
		FxGrid content = new()
		{
			RowDefinitions = new RowDefinitions("Auto,*"),
		};

		FxTextBlock title = CreateSectionTitle("可选指数");
		title.Margin = new Thickness(12D, 8D, 12D, 8D);
		content.Children.Add(title);

		ScrollViewer scrollViewer = new()
		{
			Content = _availableGroupsHost,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Margin = new Thickness(12D, 0D, 12D, 4D),
		};
		Grid.SetRow(scrollViewer, 1);
		content.Children.Add(scrollViewer);
		return content;
	}

	private Control BuildSelectedPanel()
	{
		FxGrid content = new()
		{
			RowDefinitions = new RowDefinitions("Auto,*"),
		};

		// Kept in a field because RefreshSelectedItems rewrites its text with the current count
		// after every change.
		_selectedTitle = CreateSectionTitle("当前展示");
		_selectedTitle.Margin = new Thickness(12D, 8D, 12D, 8D);
		content.Children.Add(_selectedTitle);

		ScrollViewer scrollViewer = new()
		{
			Content = _selectedItemsHost,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Margin = new Thickness(12D, 0D, 12D, 4D),
		};
		Grid.SetRow(scrollViewer, 1);
		content.Children.Add(scrollViewer);
		return content;
	}

	/// <summary>
	/// Discards and recreates every category group, so each group's expanded state is reset to open
	/// after every add, remove or restore.
	/// </summary>
	private void RefreshAvailableGroups()
	{
		_availableGroupsHost.Children.Clear();
		foreach (BottomIndexPresetCategory category in PresetCategories)
		{
			_availableGroupsHost.Children.Add(BuildCategoryGroup(category));
		}
	}

	private Control BuildCategoryGroup(BottomIndexPresetCategory category)
	{
		FxStackPanel itemsPanel = new FxStackPanel
		{
			Orientation = Orientation.Vertical,
		};
		ThemeMetricExtension.SetSpacingMetric(itemsPanel, ComponentMetricKeys.GapXs);
		// Local state captured by the closures below; each group built by this call has its own
		// flag.
		bool isExpanded = true;

		foreach (BottomIndexSelectionItem item in category.Items)
		{
			// Hides presets that are already selected. A category whose items are all selected
			// still shows its header, with an empty items panel.
			if (_viewModel.SelectedItems.Any(selected => selected.Security == item.Security))
			{
				continue;
			}

			itemsPanel.Children.Add(BuildAddableItem(item));
		}

		FxButton toggleButton = new()
		{
			Variant = GalvaRiaButtonVariant.Ghost,
			IconKey = FigmaIconKeys.CommonArrowDown12,
			IconSize = 12D,
			Width = 12D,
			Height = 12D,
			MinWidth = 12D,
			MinHeight = 12D,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0D),
			Padding = new Thickness(0D),
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
		};
		ContentControlExtension.SetForegroundKey(toggleButton, "Brush.TextTertiary");

		// Keeps the panel visibility and the arrow icon in step; it is also called once before
		// returning, which turns the initial down arrow into an up arrow because groups start
		// expanded.
		void UpdateGroupVisibility()
		{
			itemsPanel.IsVisible = isExpanded;
			toggleButton.IconKey = isExpanded
				? FigmaIconKeys.CommonArrowUp12
				: FigmaIconKeys.CommonArrowDown12;
		}

		FxGrid header = new()
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Height = 24D,
		};
		FxTextBlock title = new()
		{
			Text = category.Name,
			VerticalAlignment = VerticalAlignment.Center,
		};
		TextBlockExtension.SetForegroundKey(title, "Brush.TextTertiary");
		ApplyTextMetrics(title, FontKeys.Micro, LineHeightKeys.Height16);
		header.Children.Add(title);
		Grid.SetColumn(toggleButton, 1);
		header.Children.Add(toggleButton);
		FxBorder headerBorder = new()
		{
			Child = header,
			Cursor = new Cursor(StandardCursorType.Hand),
		};
		// Tapping anywhere on the header row toggles the group.
		headerBorder.Tapped += (_, _) =>
		{
			isExpanded = !isExpanded;
			UpdateGroupVisibility();
		};
		toggleButton.Click += (_, _) =>
		{
			isExpanded = !isExpanded;
			UpdateGroupVisibility();
		};
		// Marks the button's Tapped as handled so it does not bubble to the header border and
		// toggle a second time, which would undo the button's own Click toggle.
		toggleButton.Tapped += (_, e) => e.Handled = true;
		FxStackPanel group = new()
		{
			Orientation = Orientation.Vertical,
		};
		ThemeMetricExtension.SetSpacingMetric(group, ComponentMetricKeys.GapXs);
		group.Children.Add(headerBorder);
		group.Children.Add(itemsPanel);
		UpdateGroupVisibility();
		return group;
	}

	private Control BuildAddableItem(BottomIndexSelectionItem item)
	{
		return BuildListItem(
			item.Name,
			FigmaIconKeys.FillAddSquare24,
			"Brush.IconSecondary",
			() =>
			{
				// When the view model rejects the add, nothing is rebuilt and the lists stay as
				// they were.
				if (!_viewModel.Add(item))
				{
					return;
				}

				// The left list is rebuilt so the added preset disappears from it, and the right
				// list is rebuilt to show it.
				RefreshAvailableGroups();
				RefreshSelectedItems();
			});
	}

	private Control BuildSelectedItem(BottomIndexSelectionItem item)
	{
		return BuildListItem(
			item.Name,
			FigmaIconKeys.FillMinusCircle24,
			"Brush.IconSecondary",
			() =>
			{
				// A removed item reappears in the left column after the rebuild, because that list
				// is filtered against the updated selection.
				if (!_viewModel.Remove(item))
				{
					return;
				}

				RefreshAvailableGroups();
				RefreshSelectedItems();
			});
	}

	/// <summary>
	/// Shared row builder for both columns. It holds an icon button and a trimmed label on a
	/// hover-highlighted border, and both the row tap and the button click run the same action.
	/// </summary>
	private Control BuildListItem(string text, string iconKey, string iconBrushKey, Action onTapped)
	{
		FxButton actionButton = new()
		{
			Variant = GalvaRiaButtonVariant.Ghost,
			IconKey = iconKey,
			IconSize = 12D,
			Width = 20D,
			Height = 20D,
			MinWidth = 20D,
			MinHeight = 20D,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0D),
			Padding = new Thickness(4D),
		};
		ContentControlExtension.SetForegroundKey(actionButton, iconBrushKey);
		ConfigureListActionButton(actionButton);

		FxTextBlock label = new()
		{
			Text = text,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
		};
		TextBlockExtension.SetForegroundKey(label, "Brush.TextPrimary");
		ApplyTextMetrics(label, FontKeys.Smallest, LineHeightKeys.Height15);

		FxStackPanel content = new()
		{
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Stretch,
		};
		ThemeMetricExtension.SetSpacingMetric(content, ComponentMetricKeys.GapXs);
		content.Children.Add(actionButton);
		content.Children.Add(label);

		FxBorder item = new()
		{
			Height = ListItemHeight,
			CornerRadius = new CornerRadius(
				ThemeMetricExtension.EvaluateMetricExpression(
					ComponentMetricKeys.RadiusSm)),
			Padding = new Thickness(4D, 6D, 4D, 6D),
			Cursor = new Cursor(StandardCursorType.Hand),
			Child = content,
		};
		BorderExtension.SetBackgroundKey(item, "Brush.SurfaceQuaternary");
		item.PointerEntered += (_, _) => BorderExtension.SetBackgroundKey(item, "Brush.SurfaceHover");
		item.PointerExited += (_, _) => BorderExtension.SetBackgroundKey(item, "Brush.SurfaceQuaternary");
		// The tap is marked handled after the action so it does not bubble further up the tree.
		item.Tapped += (_, e) =>
		{
			onTapped();
			e.Handled = true;
		};
		actionButton.Click += (_, _) => onTapped();
		return item;
	}

	/// <summary>
	/// Gives list buttons transparent normal, hover and pressed borders and a hover and pressed
	/// surface. The key list names exactly the four tokens the callback reads, so any new brush
	/// lookup here needs its key added as well.
	/// </summary>
	private static void ConfigureListActionButton(FxButton button)
	{
		ThemeMetricExtension.BindThemeTokens(
			button,
			() =>
			{
				IBrush transparent = Themes.Brushes["Brush.Transparent"];
				button.NormalBackground = transparent;
				button.HoverBackground = Themes.Brushes["Brush.SurfaceHover"];
				button.PressedBackground = Themes.Brushes["Brush.Interactive.PressedSurface"];
				button.NormalBorderBrush = transparent;
				button.HoverBorderBrush = transparent;
				button.PressedBorderBrush = transparent;
				button.NormalForeground = Themes.Brushes["Brush.IconSecondary"];
				button.HoverForeground = Themes.Brushes["Brush.IconSecondary"];
			},
			[
				"Brush.Transparent",
				"Brush.SurfaceHover",
				"Brush.Interactive.PressedSurface",
				"Brush.IconSecondary",
			]);
		// Not focusable, so clicking an add or remove button does not move keyboard focus away
		// from where it was.
		button.Focusable = false;
		button.Cursor = new Cursor(StandardCursorType.Hand);
		button.CornerRadius = new CornerRadius(4D);
	}

	/// <summary>
	/// Rebuilds the right column in selection order, updates the title with the view model's
	/// CountText, and then raises DialogStateChanged so the footer can re-check CanConfirm.
	/// </summary>
	private void RefreshSelectedItems()
	{
		_selectedItemsHost.Children.Clear();
		foreach (BottomIndexSelectionItem item in _viewModel.SelectedItems)
		{
			_selectedItemsHost.Children.Add(BuildSelectedItem(item));
		}

		if (_selectedTitle is not null)
		{
			_selectedTitle.Text = $"当前展示（{_viewModel.CountText}）";
		}

		NotifyDialogStateChanged();
	}

	/// <summary>
	/// Carries no size of its own; its width comes from the 0.5 grid column, and it stretches to
	/// the row height.
	/// </summary>
	private static Control BuildDivider()
	{
		FxBorder divider = new();
		BorderExtension.SetBackgroundKey(divider, "Brush.Divider08");
		return divider;
	}

	private static FxTextBlock CreateSectionTitle(string text)
	{
		FxTextBlock title = new()
		{
			Text = text,
			VerticalAlignment = VerticalAlignment.Center,
		};
		TextBlockExtension.SetForegroundKey(title, "Brush.TextPrimary");
		ApplyTextMetrics(title, FontKeys.Smaller, LineHeightKeys.Height18);
		return title;
	}

	/// <summary>
	/// Font size is set by theme key, while line height is bound as a dynamic resource so it
	/// follows resource changes instead of being read once.
	/// </summary>
	private static void ApplyTextMetrics(FxTextBlock textBlock, string fontSizeKey, string lineHeightKey)
	{
		TextBlockExtension.SetFontSizeKey(textBlock, fontSizeKey);
		textBlock.Bind(
			TextBlock.LineHeightProperty,
			new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(lineHeightKey));
	}

	/// <summary>
	/// Only changes to error state or to the selection are forwarded to the footer; any other
	/// property change is ignored.
	/// </summary>
	private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (string.Equals(e.PropertyName, nameof(BottomIndexSettingsViewModel.ErrorMessage), StringComparison.Ordinal)
			|| string.Equals(e.PropertyName, nameof(BottomIndexSettingsViewModel.HasError), StringComparison.Ordinal)
			|| string.Equals(e.PropertyName, nameof(BottomIndexSettingsViewModel.SelectedItems), StringComparison.Ordinal))
		{
			NotifyDialogStateChanged();
		}
	}

	private void NotifyDialogStateChanged()
	{
		// Safe to call before any handler is attached, since the null-conditional invoke simply
		// does nothing.
		DialogStateChanged?.Invoke();
	}
}

/*
 * Builds a dialog that edits the layout diagnostics options read from DiyLayoutDiagnostics.Current
 * and writes them back through DiyLayoutDiagnostics.Apply. The public constructor creates a
 * FormControls set seeded from those options. The private constructor passes that same set to
 * BuildContent for layout and keeps its editors in fields. Cancel just closes the window. The
 * apply button first validates the box limit, then builds a new options record from the check
 * boxes, the selected filter option and the parsed number. Nothing is applied unless validation
 * passes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed class LayoutDiagnosticsSettingsWindow : SettingsToolWindowBase
{
	private readonly FxCheckBox _enableDiyPageCheckBox;
	private readonly FxCheckBox _enableModalDialogCheckBox;
	private readonly FxCheckBox _enableWindowCheckBox;
	private readonly FxComboBox _componentFilterComboBox;
	private readonly FxTextBox _maxBoxesBox;
	private readonly FxTextBlock _validationText;

	/// <summary>
	/// Chaining through a private constructor lets one FormControls instance serve both the static
	/// BuildContent call in the base initializer and the field assignments, since instance members
	/// cannot be used before the base constructor runs.
	/// </summary>
	public LayoutDiagnosticsSettingsWindow()
		: this(new FormControls(DiyLayoutDiagnostics.Current))
	{
	}

	private LayoutDiagnosticsSettingsWindow(FormControls controls)
		: base("布局诊断", BuildContent(controls), 560, 480)
	{
		CanResize = false;
		_enableDiyPageCheckBox = controls.EnableDiyPageCheckBox;
		_enableModalDialogCheckBox = controls.EnableModalDialogCheckBox;
		_enableWindowCheckBox = controls.EnableWindowCheckBox;
		_componentFilterComboBox = controls.ComponentFilterComboBox;
		_maxBoxesBox = controls.MaxBoxesBox;
		_validationText = controls.ValidationText;
		controls.CancelButton.Click += (_, _) => Close();
		controls.ApplyButton.Click += (_, _) => ApplyAndClose();
	}

	/// <summary>
	/// Stacks the intro text, three labelled fields, the initially hidden validation text and a
	/// right-aligned cancel/apply row; the order of Add calls is the visual order.
	/// </summary>
	private static Control BuildContent(FormControls controls)
	{
		var root = new FxStackPanel { Spacing = 14, Margin = new Thickness(20) };
		root.Children.Add(new FxTextBlock
		{
			Text = "为已打开及后续创建的 DiyPage、普通窗口和模态弹窗绘制控件边界。关闭对应开关后会即时移除诊断层。",
			TextWrapping = TextWrapping.Wrap,
		});

		root.Children.Add(CreateField("诊断目标", "按宿主类型独立开启。DiyPage 保留 WidgetKey/组件名匹配；窗口与 modal 使用控件类型名、Name 或文本匹配。", new FxStackPanel
		{
			Spacing = 8,
			Children =
			{
				controls.EnableDiyPageCheckBox,
				controls.EnableModalDialogCheckBox,
				controls.EnableWindowCheckBox,
			},
		}));
		root.Children.Add(CreateField("组件选择", "候选项仍优先提供 DiyPage 常见组件；窗口与 modal 场景下也可输入控件类型名、Name 或文本进行模糊匹配。", controls.ComponentFilterComboBox));
		root.Children.Add(CreateField("最大框体数量", "限制单个诊断宿主每帧绘制的边界数量，范围 1-50000。", controls.MaxBoxesBox));
		root.Children.Add(controls.ValidationText);

		var actions = new FxStackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = 8,
		};
		actions.Children.Add(controls.CancelButton);
		actions.Children.Add(controls.ApplyButton);
		root.Children.Add(actions);
		return root;
	}

	/// <summary>
	/// Wraps an editor in a vertical panel, with a title and a wrapping description above it.
	/// </summary>
	private static Control CreateField(string title, string description, Control editor)
	{
		var panel = new FxStackPanel { Spacing = 5 };
		panel.Children.Add(new FxTextBlock { Text = title });
		panel.Children.Add(new FxTextBlock { Text = description, TextWrapping = TextWrapping.Wrap });
		panel.Children.Add(editor);
		return panel;
	}

	/// <summary>
	/// The window closes only after a successful Apply; on invalid input it stays open with the
	/// message visible.
	/// </summary>
	private void ApplyAndClose()
	{
		// Rejects text that is not an integer, including empty text and values beyond the int
		// range, and any number outside 1 to 50000; for example "0" or "abc" fails and "5000"
		// passes.
		if (!int.TryParse(_maxBoxesBox.Text, out var maxBoxes) || maxBoxes is < 1 or > 50_000)
		{
			_validationText.Text = "最大框体数量必须是 1-50000 之间的整数。";
			_validationText.IsVisible = true;
			return;
		}

		// IsChecked is nullable, so comparing with true maps both unchecked and indeterminate to
		// false; with no selection the filter is null, the same value the all-components entry
		// carries.
		DiyLayoutDiagnostics.Apply(new DiyLayoutDiagnosticsOptions(
			_enableDiyPageCheckBox.IsChecked == true,
			_enableModalDialogCheckBox.IsChecked == true,
			_enableWindowCheckBox.IsChecked == true,
			(_componentFilterComboBox.SelectedItem as ComponentFilterOption)?.FilterValue,
			maxBoxes));
		Close();
	}
	/// <summary>
	/// Creates every editor up front from the given options, so the window can lay them out and
	/// also keep references to them.
	/// </summary>
	private sealed class FormControls
	{
		public FormControls(DiyLayoutDiagnosticsOptions options)
		{
			EnableDiyPageCheckBox = new FxCheckBox { Content = "启用 DiyPage 控件边界诊断", IsChecked = options.EnableDiyPageComponents };
			EnableModalDialogCheckBox = new FxCheckBox { Content = "启用 Modal 控件边界诊断", IsChecked = options.EnableModalDialogs };
			EnableWindowCheckBox = new FxCheckBox { Content = "启用普通窗口控件边界诊断", IsChecked = options.EnableWindows };
			var componentOptions = BuildComponentFilterOptions(options.ComponentFilter);
			// BuildComponentFilterOptions always marks at least one entry as selected, so First
			// cannot throw; if several match, the earliest one wins.
			var selectedComponentOption = componentOptions.First(option => option.IsSelected);
			ComponentFilterComboBox = new FxComboBox
			{
				ItemsSource = componentOptions,
				SelectedItem = selectedComponentOption,
				DisplayMemberPath = nameof(ComponentFilterOption.Label),
				Variant = FxComboBoxVariant.FilledMedium,
				Size = GalvaRiaControlSize.Medium,
				MinWidth = 280,
			};
			// Shows the current limit; the placeholder appears only when the text is cleared, and
			// empty text fails validation on apply.
			MaxBoxesBox = new FxTextBox { Text = options.MaxBoxes.ToString(), PlaceholderText = "5000" };
			ValidationText = new FxTextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };
			ValidationText.SetForegroundKey("Brush.StatusError100");
			CancelButton = new FxButton { Content = "取消", Variant = GalvaRiaButtonVariant.Default, Size = GalvaRiaControlSize.Small };
			ApplyButton = new FxButton { Content = "确认并应用", Variant = GalvaRiaButtonVariant.Primary, Size = GalvaRiaControlSize.Small };
		}

		public FxCheckBox EnableDiyPageCheckBox { get; }

		public FxCheckBox EnableModalDialogCheckBox { get; }

		public FxCheckBox EnableWindowCheckBox { get; }

		public FxComboBox ComponentFilterComboBox { get; }

		public FxTextBox MaxBoxesBox { get; }

		public FxTextBlock ValidationText { get; }

		public FxButton CancelButton { get; }

		public FxButton ApplyButton { get; }

		/// <summary>
		/// Orders the list as the all-components entry (null filter), then the suggested
		/// components, then possibly one extra entry for the current filter.
		/// </summary>
		private static List<ComponentFilterOption> BuildComponentFilterOptions(string? currentFilter)
		{
			var options = new List<ComponentFilterOption>
			{
				new("全部组件", null),
			};
			options.AddRange(GetSuggestedComponents().Select(component => new ComponentFilterOption(component.Name, component.Key)));

			// string.Equals treats two nulls as equal, so a null current filter matches the
			// all-components entry here.
			var selected = options.FirstOrDefault(option => string.Equals(option.FilterValue, currentFilter, StringComparison.OrdinalIgnoreCase));
			// A filter such as "myGrid" that matches no entry gets its own entry, so reopening the
			// dialog keeps it; a blank or whitespace-only filter adds nothing and later selects
			// the all-components entry.
			if (!string.IsNullOrWhiteSpace(currentFilter) && selected is null)
			{
				options.Add(new ComponentFilterOption($"当前值：{currentFilter}", currentFilter));
			}

			// Records are immutable, so each entry is replaced with a copy whose IsSelected is
			// set: a blank filter selects the null-valued entry, otherwise any entry equal to the
			// filter ignoring case is selected.
			var selectedFilter = currentFilter;
			for (var i = 0; i < options.Count; i++)
			{
				var option = options[i];
				options[i] = option with
				{
					IsSelected = string.IsNullOrWhiteSpace(selectedFilter)
						? option.FilterValue is null
						: string.Equals(option.FilterValue, selectedFilter, StringComparison.OrdinalIgnoreCase),
				};
			}

			return options;
		}

		/// <summary>
		/// Display labels paired with widget keys from WidgetKeys and TradeWidgetKeys; these keys
		/// become the filter values stored in the options.
		/// </summary>
		private static IReadOnlyList<(string Name, string Key)> GetSuggestedComponents()
		{
			return
			[
				("图表（ComboChart）", WidgetKeys.ComboChart),
				("分时图（TrendChart）", WidgetKeys.TrendChart),
				("K线图（CandleChart）", WidgetKeys.CandleChart),
				("标的图表", WidgetKeys.OptionTargetTrendChart),
				("买入收益图", WidgetKeys.OptionBuyProfitChart),
				("卖出收益图", WidgetKeys.OptionSellProfitChart),
				("自选列表", WidgetKeys.FutureSecurityList),
				("自选行情", WidgetKeys.SecurityPaintGridAgent),
				("行情列表", WidgetKeys.QuoteRangeList),
				("买卖盘", WidgetKeys.FuturesBidAskBoard),
				("盘口", WidgetKeys.SecurityHeader),
				("成交明细", WidgetKeys.TradingHistory),
				("大单", WidgetKeys.BigOrderWindow),
				("价量分布", WidgetKeys.PriceVolumeDistribution),
				("价量统计", WidgetKeys.PriceVolumeStatistics),
				("相关合约", WidgetKeys.RelatedContractGrid),
				("外盘合约", WidgetKeys.OverseasContractGrid),
				("关联品种", WidgetKeys.FuturesProductChains),
				("资讯", WidgetKeys.News),
				("社区", WidgetKeys.Community),
				("基差", WidgetKeys.Basis),
				("F10", WidgetKeys.FuturesF10),
				("期权 T 型报价", WidgetKeys.OptionTQuote),
				("交易下单", WidgetKeys.FuturesMainInvest),
				("账户总览", TradeWidgetKeys.AccountOverview),
				("资金", TradeWidgetKeys.AssetControl),
				("合约信息", TradeWidgetKeys.ContractControl),
				("持仓", WidgetKeys.FuturePosition),
				("委托", WidgetKeys.FuturesOrderList),
				("成交", WidgetKeys.FuturesTransaction),
			];
		}
	}

	/// <summary>
	/// IsSelected only seeds the combo box's initial SelectedItem and is not read again after
	/// construction.
	/// </summary>
	private sealed record ComponentFilterOption(
		string Label,
		string? FilterValue,
		bool IsSelected = false)
	{
		/// <summary>
		/// Returns Label, so anything that formats the item as text shows the same label as
		/// DisplayMemberPath.
		/// </summary>
		public override string ToString() => Label;
	}
}

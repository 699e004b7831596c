/*
 * Builds a trading-login account box: a themed border holding an optional label, a text box with
 * an overlaid placeholder, and a dropdown button that opens a popup listing past accounts. Every
 * edit passes through NormalizeAccountText, which strips characters in three ideograph code-unit
 * ranges and cuts the value to 24 characters while keeping the caret in place. SetHistoryAccounts
 * fills the popup list and shows or hides the dropdown button. Picking a row writes the account
 * into the box and raises HistoryAccountSelected only when the text actually changed. Error and
 * focus state share the border brush, and any edit clears the error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.TradeLogin;

/// <summary>
/// 交易登录页账号输入栏（账号 + 历史下拉）。
/// </summary>
public class TradeAccountInputField : UserControl
{
	/// <summary>
	/// Enforced twice: by the TextBox MaxLength and by NormalizeAccountValue, which also trims text
	/// set through Account or pasted in.
	/// </summary>
	private const int AccountMaxLength = 24;

	private Avalonia.Controls.TextBox _box = null!;
	private Avalonia.Controls.Border _border = null!;
	private Avalonia.Controls.TextBlock _placeholder = null!;
	private FxButton _dropdownButton = null!;
	private GalvaRiaIcon _dropdownIcon = null!;
	private Popup _historyPopup = null!;
	private StackPanel _historyListPanel = null!;

	private IReadOnlyList<string> _historyAccounts = Array.Empty<string>();
	private bool _hasError;
	/// <summary>
	/// Re-entrancy flag, because writing _box.Text inside NormalizeAccountText raises TextChanged
	/// again.
	/// </summary>
	private bool _isNormalizingAccountText;
	private readonly string _labelText;
	private readonly string _placeholderText;
	private readonly double _inputHeight;
	private readonly bool _showHistoryDropdownButton;

	/// <summary>
	/// Setting this runs the value through NormalizeAccountValue, then the box's TextChanged
	/// handler runs, which clears any error and raises TextChanged. Null is treated as empty.
	/// </summary>
	public string Account
	{
		get => _box?.Text ?? "";
		set
		{
			if (_box != null)
			{
				_box.Text = NormalizeAccountValue(value ?? "");
			}
		}
	}

	public event Action? TextChanged;
	public event Action<string>? HistoryAccountSelected;

	public TradeAccountInputField(
		string labelText = "资金账户",
		string placeholderText = "输入资金账号",
		double inputHeight = 36,
		bool showHistoryDropdownButton = true)
	{
		_labelText = labelText;
		// Whitespace-only placeholders fall back to the default text, while a blank label hides
		// the label column entirely in BuildField.
		_placeholderText = string.IsNullOrWhiteSpace(placeholderText) ? "输入资金账号" : placeholderText;
		_inputHeight = inputHeight;
		_showHistoryDropdownButton = showHistoryDropdownButton;

		ThemeMetricAutoBinder.EnableFor(this);
		// These local styles remove the TextBox theme's own background, border and minimum height,
		// so only the outer _border draws the frame.
		Styles.Add(new Style(x => x.OfType<TextBox>())
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2, 0, 2)),
				new Setter(Layoutable.MinHeightProperty, 0d)
			}
		});
		Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<TextBlock>().Name("PART_Watermark"))
		{
			Setters =
			{
				new Setter(TextBlock.ForegroundProperty, Themes.Brushes["Brush.TextTertiary"]),
				new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension(FontKeys.Smaller))
			}
		});
		// One style per visual state, because the theme sets PART_BorderElement brushes separately
		// for hover, focus and selection, and each must be overridden to stay transparent.
		foreach (var pseudo in new[] { "", ":pointerover", ":focus", ":focus-visible", ":focus-within", ":selected" })
		{
			var selectorPseudo = pseudo;
			Styles.Add(new Style(x => string.IsNullOrEmpty(selectorPseudo)
				? x.OfType<TextBox>().Template().OfType<Border>().Name("PART_BorderElement")
				: x.OfType<TextBox>().Class(selectorPseudo).Template().OfType<Border>().Name("PART_BorderElement"))
			{
				Setters =
				{
					new Setter(Border.BackgroundProperty, Brushes.Transparent),
					new Setter(Border.BorderBrushProperty, Brushes.Transparent),
					new Setter(Border.BorderThicknessProperty, new Thickness(0))
				}
			});
		}
		Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<Border>())
		{
			Setters =
			{
				new Setter(Border.BorderBrushProperty, Brushes.Transparent),
				new Setter(Border.BorderThicknessProperty, new Thickness(0))
			}
		});
		Content = BuildField();
	}

	/// <summary>
	/// Sets the resting border brush even while the box has focus. The focus handlers in BuildField
	/// choose the error brush whenever _hasError is set.
	/// </summary>
	public void SetError(bool hasError)
	{
		_hasError = hasError;
		_border.BorderBrush = hasError
			? Themes.Brushes["Brush.StatusError100"]
			: Themes.Brushes["Brush.Border04"];
	}

	/// <summary>
	/// Only visibility changes here. A later RefreshHistoryPopup recomputes visibility from the
	/// history count alone.
	/// </summary>
	public void SetReadOnly(bool readOnly)
	{
		if (_box != null)
			_box.IsReadOnly = readOnly;
		if (_dropdownButton != null)
			_dropdownButton.IsVisible = _showHistoryDropdownButton && !readOnly && _historyAccounts.Count > 0;
	}

	public void Focus()
	{
		_box?.Focus();
	}

	/// <summary>
	/// Null input gives an empty list. Blank entries are dropped, and the rest are trimmed and
	/// de-duplicated by ordinal comparison, so [" a", "a", "", "b"] becomes two accounts, "a" and
	/// "b".
	/// </summary>
	public void SetHistoryAccounts(IEnumerable<string> accounts)
	{
		_historyAccounts = accounts?
			.Where(x => !string.IsNullOrWhiteSpace(x))
			.Select(x => x.Trim())
			.Distinct(StringComparer.Ordinal)
			.ToArray() ?? Array.Empty<string>();
		RefreshHistoryPopup();
	}

	public void CloseHistoryPopup()
	{
		if (_historyPopup != null)
			_historyPopup.IsOpen = false;
	}

	/// <summary>
	/// _border must be created before BuildHistoryPopup, which uses it as the popup's
	/// PlacementTarget.
	/// </summary>
	private Control BuildField()
	{
		_border = new FxBorder
		{
			Height = _inputHeight,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		_border.SetBackgroundKey("Brush.SurfaceQuaternary");
		_border.SetBorderBrushKey("Brush.Border04");
		_border.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
		_border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
		_border.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);

		var row = new FxGrid
		{
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		var showFieldLabel = !string.IsNullOrWhiteSpace(_labelText);
		if (showFieldLabel)
			row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

		// Without a label the grid has only two columns, so the value and dropdown move left by
		// one: 0 and 1 instead of 1 and 2.
		var valueColumn = showFieldLabel ? 1 : 0;
		var dropdownColumn = showFieldLabel ? 2 : 1;

		if (showFieldLabel)
		{
			var label = new FxTextBlock
			{
				Text = _labelText,
				Width = 48,
				VerticalAlignment = VerticalAlignment.Center,
				LineHeight = Themes.Fonts[LineHeightKeys.Height18]
			};
			label.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
			label.SetForegroundKey("Brush.TextSecondary");
			label.SetFontSizeKey(FontKeys.Smaller);
			Grid.SetColumn(label, 0);
			row.Children.Add(label);
		}

		var valuePanel = new FxPanel();

		_box = new Avalonia.Controls.TextBox
		{
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Center,
			MaxLength = AccountMaxLength
		};
		_box.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
		_box.SetForegroundKey("Brush.TextPrimary");
		_box.Bind(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(FontKeys.Smaller));
		_box.Bind(Avalonia.Controls.TextBox.CaretBrushProperty, new DynamicResourceExtension("PrimaryBrush"));
		// Turning off the input method stops IME composition, which fits with the filter that
		// strips ideographs from the text.
		InputMethod.SetIsInputMethodEnabled(_box, false);

		// Drawn over the box in the same panel. Hit testing is off so clicks pass through to the
		// TextBox underneath.
		_placeholder = new FxTextBlock
		{
			Text = _placeholderText,
			VerticalAlignment = VerticalAlignment.Center,
			LineHeight = Themes.Fonts[LineHeightKeys.Height18],
			IsHitTestVisible = false
		};
		_placeholder.Foreground = Themes.Brushes["Brush.TextTertiary"];
		_placeholder.SetFontSizeKey(FontKeys.Smaller);

		// Normalization runs first so the placeholder check and subscribers see the cleaned text.
		// The nested TextChanged raised by the normalizing write also reaches this handler, so
		// subscribers may be notified twice for one edit.
		_box.TextChanged += (_, _) =>
		{
			NormalizeAccountText();
			_placeholder.IsVisible = string.IsNullOrEmpty(_box.Text);
			if (_hasError) SetError(false);
			TextChanged?.Invoke();
		};
		_box.GotFocus += (_, _) => _border.BorderBrush = _hasError ? Themes.Brushes["Brush.StatusError100"] : Themes.Brushes["PrimaryBrush"];
		_box.LostFocus += (_, _) => _border.BorderBrush = _hasError ? Themes.Brushes["Brush.StatusError100"] : Themes.Brushes["Brush.Border04"];

		valuePanel.Children.Add(_box);
		valuePanel.Children.Add(_placeholder);
		Grid.SetColumn(valuePanel, valueColumn);

		// Starts hidden and disabled. RefreshHistoryPopup turns it on once there is history.
		_dropdownButton = new FxButton
		{
			Size = GalvaRiaControlSize.Small,
			Width = 14,
			Height = 14,
			Cursor = new Cursor(StandardCursorType.Hand),
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Content = BuildDropdownIcon(),
			IsVisible = false,
			IsEnabled = false
		};
		_dropdownButton.Click += (_, e) =>
		{
			// Marks the click handled so it does not bubble up to parent controls.
			e.Handled = true;
			ToggleHistoryPopup();
		};
		Grid.SetColumn(_dropdownButton, dropdownColumn);

		row.Children.Add(valuePanel);
		row.Children.Add(_dropdownButton);

		_border.Child = row;
		BuildHistoryPopup();

		var wrapper = new FxPanel();
		wrapper.Children.Add(_border);
		// The popup is placed in the wrapper so that it belongs to this control's tree, while it
		// is positioned against _border.
		wrapper.Children.Add(_historyPopup);
		return wrapper;
	}

	/// <summary>
	/// Example: the text "ab中c" with the caret at 3, just after 中, normalizes to "abc". The prefix
	/// "ab中" normalizes to "ab", so the caret goes back to 2 and sits before "c".
	/// </summary>
	private void NormalizeAccountText()
	{
		if (_box == null || _isNormalizingAccountText)
			return;
		var value = _box.Text ?? string.Empty;
		var normalized = NormalizeAccountValue(value);
		if (string.Equals(value, normalized, StringComparison.Ordinal))
			return;
		var caret = _box.CaretIndex;
		// The caret is clamped to the text length before taking the prefix, so Substring cannot go
		// out of range.
		var safeCaret = NormalizeAccountValue(value.Substring(0, Math.Min(caret, value.Length))).Length;
		_isNormalizingAccountText = true;
		try
		{
			_box.Text = normalized;
			_box.CaretIndex = Math.Max(0, Math.Min(normalized.Length, safeCaret));
		}
		finally
		{
			_isNormalizingAccountText = false;
		}
	}

	/// <summary>
	/// Filtering happens before truncation, so removed characters do not use up any of the 24
	/// allowed characters.
	/// </summary>
	private static string NormalizeAccountValue(string value)
	{
		var sanitized = RemoveChineseCharacters(value);
		return sanitized.Length <= AccountMaxLength
			? sanitized
			: sanitized.Substring(0, AccountMaxLength);
	}

	private static string RemoveChineseCharacters(string value)
	{
		return string.IsNullOrEmpty(value)
			? string.Empty
			: string.Concat(value.Where(c => !IsChineseCharacter(c)));
	}

	/// <summary>
	/// Tests single UTF-16 code units, so characters stored as surrogate pairs are never matched.
	/// </summary>
	private static bool IsChineseCharacter(char value)
	{
		return (value >= 0x3400 && value <= 0x4DBF)
			|| (value >= 0x4E00 && value <= 0x9FFF)
			|| (value >= 0xF900 && value <= 0xFAFF);
	}

	private void BuildHistoryPopup()
	{
		_historyListPanel = new FxStackPanel { Orientation = Orientation.Vertical };
		var scroll = new FxScrollViewer
		{
			MaxHeight = 160,
			VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
			Content = _historyListPanel
		};
		var card = new FxBorder { MinWidth = 296, Child = scroll };
		card.SetBackgroundKey("Brush.SurfaceSecondary");
		card.SetBorderBrushKey("Brush.Border04");
		card.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
		card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);

		// With light dismiss on, a click outside closes the popup, and the Closed handler then
		// resets the arrow icon.
		_historyPopup = new FxPopup
		{
			PlacementTarget = _border,
			Placement = PlacementMode.Bottom,
			VerticalOffset = 4,
			IsLightDismissEnabled = true,
			Child = card
		};
		_historyPopup.Closed += (_, _) => UpdateDropdownIcon(false);
	}

	/// <summary>
	/// Rebuilds every row from the current list. When the list is empty it also closes a popup that
	/// may already be open.
	/// </summary>
	private void RefreshHistoryPopup()
	{
		if (_historyListPanel == null) return;
		_historyListPanel.Children.Clear();
		foreach (var account in _historyAccounts)
			_historyListPanel.Children.Add(BuildHistoryRow(account));
		var hasHistory = _historyAccounts.Count > 0;
		if (_dropdownButton != null)
		{
			_dropdownButton.IsVisible = _showHistoryDropdownButton && hasHistory;
			_dropdownButton.IsEnabled = _showHistoryDropdownButton && hasHistory;
		}
		if (!hasHistory)
			CloseHistoryPopup();
	}

	/// <summary>
	/// Rows are rebuilt just before opening, so the popup always shows the latest history.
	/// </summary>
	private void ToggleHistoryPopup()
	{
		if (_historyAccounts.Count == 0 || _historyPopup == null)
			return;
		if (_historyPopup.IsOpen)
		{
			_historyPopup.IsOpen = false;
			UpdateDropdownIcon(false);
			return;
		}
		RefreshHistoryPopup();
		_historyPopup.IsOpen = true;
		UpdateDropdownIcon(true);
	}

	private Control BuildHistoryRow(string account)
	{
		var row = new FxBorder
		{
			Height = 28,
			Cursor = new Cursor(StandardCursorType.Hand)
		};
		row.SetPaddingMetrics("Padding.Md+Padding.Xxs", ComponentMetricKeys.PaddingNone, "Padding.Md+Padding.Xxs", ComponentMetricKeys.PaddingNone);
		var label = new FxTextBlock
		{
			Text = account,
			Foreground = Themes.Brushes["Brush.TextPrimary"],
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		row.Child = label;
		if (row.Child is FxTextBlock tb)
			tb.SetFontSizeKey(FontKeys.Smaller);

		row.PointerEntered += (_, _) => row.Background = Themes.Brushes["Brush.SurfaceHover"];
		row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
		// changed is computed before the box is overwritten. The write still goes through the
		// TextChanged path, which normalizes the text and notifies TextChanged subscribers, but
		// HistoryAccountSelected fires only for a different account.
		row.Tapped += (_, _) =>
		{
			var changed = !string.Equals(_box?.Text ?? "", account, StringComparison.Ordinal);
			if (_box != null)
			{
				_box.Text = account;
				_box.CaretIndex = account.Length;
				_box.Focus();
			}
			CloseHistoryPopup();
			if (changed)
				HistoryAccountSelected?.Invoke(account);
		};
		return row;
	}

	private Control BuildDropdownIcon()
	{
		_dropdownIcon = new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, "Brush.IconSecondary", "Brush.IconSecondary")
		{
			Width = 14,
			Height = 14,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		return _dropdownIcon;
	}

	/// <summary>
	/// Called when the popup is toggled or closed, so the arrow points up only while the list is
	/// showing.
	/// </summary>
	private void UpdateDropdownIcon(bool isOpen)
	{
		if (_dropdownIcon != null)
		{
			_dropdownIcon.IconKey = isOpen ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12;
		}
	}
}

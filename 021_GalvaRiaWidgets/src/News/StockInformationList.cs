/*
 * Shows news or research reports for one security as a widget. In research mode the rows sit in a
 * read-only grid with institution, researcher, rating and date columns; otherwise they sit in a
 * list of category, title and time. A NewsController does the fetching, and its StateChanged
 * events flow into Apply, which rebuilds or inserts rows and then updates the footer. More items
 * load from the footer button or by scrolling to the bottom. While the feed runs, a timer reloads
 * every three minutes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using ColumnDefinition = Avalonia.Controls.ColumnDefinition;
using Colors = Avalonia.Media.Colors;
using Setter = Avalonia.Styling.Setter;
using Style = Avalonia.Styling.Style;

namespace GalvaRia.Widgets.News;

internal sealed class StockInformationList : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
	private readonly NewsController _controller;
	private readonly ObservableCollection<StockArticleRow> _rows = new();
	private readonly NewsArticlePresenter _articles = new();
	private readonly FxTextBlock _status = new()
	{
		VerticalAlignment = VerticalAlignment.Center,
		TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
	};
	private readonly FxButton _more = new()
	{
		Content = "加载更多",
		Size = GalvaRiaControlSize.Small,
		Variant = GalvaRiaButtonVariant.Ghost,
		IsVisible = false
	};
	private readonly DispatcherTimer _refresh = new()
	{
		Interval = TimeSpan.FromMinutes(3)
	};
	/// <summary>
	/// Picks the grid layout, turns off pinning ("置顶" first) in sorting, and changes the footer
	/// wording and button rules.
	/// </summary>
	private readonly bool _research;
	/// <summary>
	/// Set by Apply from the controller state. It is false while an error is pending, so scroll
	/// paging stops until a retry succeeds.
	/// </summary>
	private bool _canLoadMore;
	private bool _disposed;
	/// <summary>
	/// Set when the security changes, so the next full rebuild starts at the top instead of keeping
	/// the old scroll offset.
	/// </summary>
	private bool _resetScroll;

	public StockInformationList(InfoType type, bool research)
	{
		_research = research;
		_controller = new NewsController(new NewsService(
			ServiceLocator.GetService<IQuoteDataCore>(),
			type));
		_controller.StateChanged += Apply;
		_status.SetFontSizeKey(FontKeys.Smaller);
		_status.SetForegroundKey("Brush.TextTertiary");

		if (research)
		{
			var table = new FxDataGrid
			{
				IsReadOnly = true,
				AutoGenerateColumns = false,
				ItemsSource = _rows,
				CanUserSortColumns = false
			};
			table.BindThemeTokens(() =>
			{
				table.Styles.Clear();
				table.ApplyGalvaRiaDataGridStyle(new FxDataGridStyleOptions
				{
					RowHeight = 26,
					HeaderHeight = 24,
					ForegroundBrushKey = "Brush.TextPrimary",
					HeaderForegroundBrushKey = "Brush.TextSecondary"
				});
			});
			AddColumn(table, "标题", nameof(StockArticleRow.Title), 3, 180);
			AddColumn(table, "机构", nameof(StockArticleRow.Institution), 1, 84);
			AddColumn(table, "研究员", nameof(StockArticleRow.Researcher), 1, 70);
			AddColumn(table, "评级", nameof(StockArticleRow.Rating), 1, 92);
			AddColumn(table, "日期", nameof(StockArticleRow.Date), 0, 54);
			// Clearing the selection after opening lets the same row be opened again. The
			// SelectionChanged event that the clearing raises arrives with a null item and is
			// ignored.
			table.SelectionChanged += (_, _) => OpenSelected(
				table.SelectedItem as StockArticleRow,
				() => table.SelectedItem = null);
			table.AddHandler(
				ScrollViewer.ScrollChangedEvent,
				OnScrollChanged,
				RoutingStrategies.Direct | RoutingStrategies.Bubble);
			Content = BuildRoot(table);
		}
		else
		{
			var list = new FxListBox
			{
				ItemsSource = _rows,
				BorderThickness = new Thickness(0),
				SelectionMode = SelectionMode.Single
			};
			list.SetBackgroundKey("Brush.Transparent");
			list.ItemTemplate = new FuncDataTemplate<StockArticleRow>((item, _) => CreateNewsRow(item));
			list.Styles.Add(new Style(selector => selector.OfType<ListBoxItem>())
			{
				Setters =
				{
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
					new Setter(Layoutable.MinHeightProperty, 28D),
					new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
					new Setter(TemplatedControl.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"))
				}
			});
			list.SelectionChanged += (_, _) => OpenSelected(
				list.SelectedItem as StockArticleRow,
				() => list.SelectedItem = null);
			list.AddHandler(
				ScrollViewer.ScrollChangedEvent,
				OnScrollChanged,
				RoutingStrategies.Direct | RoutingStrategies.Bubble);
			ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
			Content = BuildRoot(list);
		}

		_more.Click += OnMore;
		_refresh.Tick += OnRefresh;
	}

	public Security security
	{
		get => _controller.Security;
		set
		{
			// Setting the same security again, or any security after disposal, does nothing and
			// does not reload.
			if (_disposed || _controller.Security == value)
			{
				return;
			}
			_resetScroll = true;
			_controller.SetSecurity(value);
		}
	}

	public override void StartDataFeed()
	{
		if (_disposed)
		{
			return;
		}
		_controller.Start();
		_refresh.Start();
	}

	public override void StopDataFeed()
	{
		_refresh.Stop();
		_controller.Stop();
	}

	/// <summary>
	/// Resizing the widget never restarts the feed, so the loaded rows and scroll position survive
	/// a resize.
	/// </summary>
	protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) => false;

	public override void MarketInitial(string market)
	{
		_controller.OnMarketInitial(market);
	}

	/// <summary>
	/// Handlers are removed before the controller is disposed, so no late StateChanged or timer
	/// tick reaches this widget.
	/// </summary>
	public override void Dispose()
	{
		if (_disposed)
		{
			return;
		}
		_disposed = true;
		_refresh.Stop();
		_refresh.Tick -= OnRefresh;
		_more.Click -= OnMore;
		_controller.StateChanged -= Apply;
		_controller.Dispose();
		base.Dispose();
	}

	private Control BuildRoot(Control list)
	{
		var root = new FxGrid
		{
			RowDefinitions = new RowDefinitions("*,Auto")
		};
		root.Children.Add(list);

		var footer = new FxGrid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Margin = new Thickness(8, 0)
		};
		footer.Children.Add(_status);
		footer.AddElement(_more, 1, 0);
		root.AddElement(footer, 0, 1);
		return root;
	}

	private static void AddColumn(
		FxDataGrid table,
		string title,
		string property,
		int stars,
		int minimum)
	{
		table.Columns.Add(new DataGridTemplateColumn
		{
			Header = title,
			MinWidth = minimum,
			Width = stars == 0
				? new DataGridLength(minimum)
				: new DataGridLength(stars, DataGridLengthUnitType.Star),
			CellTemplate = new FuncDataTemplate<StockArticleRow>((row, _) =>
			{
				var cell = new FxTextBlock
				{
					VerticalAlignment = VerticalAlignment.Center,
					TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
				};
				cell.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(property));
				cell.SetForegroundKey("Brush.TextPrimary");
				cell.SetFontSizeKey(FontKeys.Smaller);
				// Researcher cells show "name · honor" when an honor is present; every other cell
				// shows its own text.
				ToolTip.SetTip(cell, row?.Item.Research?.Honor is { Length: > 0 } honor && property == nameof(StockArticleRow.Researcher)
					? $"{row.Researcher} · {honor}"
					: row?.Tooltip(property));
				return cell;
			}),
		});
	}

	private static Control CreateNewsRow(StockArticleRow row)
	{
		if (row == null)
		{
			return new FxBorder();
		}
		var grid = new FxGrid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
			MinHeight = 28,
			Margin = new Thickness(8, 0),
			ColumnSpacing = 6
		};
		var badge = new FxTextBlock
		{
			Text = row.Item.Category,
			VerticalAlignment = VerticalAlignment.Center
		};
		badge.SetForegroundKey(row.Item.Category == "置顶" ? "Brush.StatusError100" : "Brush.TextTertiary");
		badge.SetFontSizeKey(FontKeys.Smaller);
		var title = new FxTextBlock
		{
			Text = row.Title,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
		};
		title.SetFontSizeKey(FontKeys.Smaller);
		title.SetForegroundKey("Brush.TextPrimary");
		ToolTip.SetTip(title, row.Title);
		var date = new FxTextBlock
		{
			Text = row.Time,
			VerticalAlignment = VerticalAlignment.Center
		};
		date.SetFontSizeKey(FontKeys.Smaller);
		date.SetForegroundKey("Brush.TextTertiary");
		grid.Children.Add(badge);
		grid.AddElement(title, 1, 0);
		grid.AddElement(date, 2, 0);
		return grid;
	}

	private void Apply(NewsViewUpdate update)
	{
		if (_disposed)
		{
			return;
		}
		// The scroll offset is captured before the rows are cleared, so a periodic reload keeps
		// the reader's place. A new security gives the default (top) offset instead.
		var scroll = (Content as Control)?.GetVisualDescendants()
			.OfType<ScrollViewer>()
			.FirstOrDefault();
		var offset = _resetScroll ? default : scroll?.Offset ?? default;
		if (update.ReplaceItems)
		{
			_rows.Clear();
			_resetScroll = false;
			// The order here must match Compare: pinned items come first outside research mode,
			// then newest first.
			foreach (var item in update.Items
				.OrderByDescending(item => !_research && item.Category == "置顶")
				.ThenByDescending(item => item.PublishTime))
			{
				_rows.Add(new StockArticleRow(item));
			}
			// The offset is restored through the dispatcher instead of right away, after the
			// collection change has been handled.
			Dispatcher.UIThread.Post(() =>
			{
				if (!_disposed && scroll != null)
				{
					scroll.Offset = offset;
				}
			});
		}
		else
		{
			foreach (var insert in update.InsertedItems)
			{
				var row = new StockArticleRow(insert.Item);
				var index = 0;
				while (index < _rows.Count && Compare(_rows[index].Item, row.Item) <= 0) index++;
				_rows.Insert(index, row);
			}
		}
		var failed = _controller.ErrorMessage != null;
		_canLoadMore = update.State.CanLoadMore && !failed;
		// Rewrites the controller's generic status wording for a security, and in research mode
		// names the items as research reports.
		_status.Text = update.State.StatusMessage
			.Replace("合约", "证券")
			.Replace("资讯", _research ? "研报" : "资讯");
		_status.IsVisible = !string.IsNullOrEmpty(_status.Text);
		_more.Content = failed ? "重试" : "加载更多";
		// The news list pages only by scrolling. The button appears there only as a retry after a
		// failure.
		_more.IsVisible = failed || (_research && _canLoadMore);
	}

	/// <summary>
	/// A negative result means left is shown before right. Pinning outranks time outside research
	/// mode, and later publish times come first.
	/// </summary>
	private int Compare(NewsItem left, NewsItem right)
	{
		if (!_research && (left.Category == "置顶") != (right.Category == "置顶"))
		{
			return left.Category == "置顶" ? -1 : 1;
		}
		return right.PublishTime.CompareTo(left.PublishTime);
	}

	private void OpenSelected(StockArticleRow row, Action clear)
	{
		if (row == null)
		{
			return;
		}
		clear();
		_articles.Open(
			NewsDisplayItem.FromNewsItem(row.Item),
			TopLevel.GetTopLevel(this) as Window,
			true);
	}

	private async void OnMore(object sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
			// While the controller reports an error, the footer button acts as a retry and does
			// not load the next page.
			if (_controller.ErrorMessage != null)
			{
				await _controller.RetryAsync();
				return;
			}
			await _controller.LoadMoreAsync();
		}
		catch (Exception ex)
		{
			// Exceptions are logged here because nothing observes an exception that escapes an
			// async void handler.
			LogHelper.Quote.LogError($"[StockInformationList] 加载失败: {ex}");
		}
	}

	private async void OnRefresh(object sender, EventArgs e)
	{
		try
		{
			await _controller.ReloadAsync();
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[StockInformationList] 刷新失败: {ex}");
		}
	}

	private sealed record StockArticleRow(NewsItem Item)
	{
		public string Title => Item.Title;
		public string Institution => Value(Item.Research?.Institution);
		public string Researcher => Value(Item.Research?.Researcher);
		/// <summary>
		/// When RatingChange has at least two comma-separated fields, the second is added in
		/// full-width parentheses. For example, "x,up" appends "（up）".
		/// </summary>
		public string Rating => string.IsNullOrWhiteSpace(Item.Research?.Rating)
			? "—"
			: Item.Research.Rating
				+ (Item.Research.RatingChange?.Split(',') is { Length: > 1 } parts
					? $"（{parts[1]}）"
					: string.Empty);
		/// <summary>
		/// Publish times before 1971 show as a dash.
		/// </summary>
		public string Date => Item.PublishTime.Year >= 1971
			? Item.PublishTime.ToString("MM-dd")
			: "—";
		/// <summary>
		/// Items published today show the hour and minute; older items fall back to the MM-dd date.
		/// </summary>
		public string Time => Item.PublishTime.Year < 1971
			? "—"
			: Item.PublishTime.Date == DateTime.Today
				? Item.PublishTime.ToString("HH:mm")
				: Date;

		public string Tooltip(string property) => property switch
		{
			nameof(Institution) => Institution,
			nameof(Researcher) => Researcher,
			nameof(Rating) => Rating,
			nameof(Date) => Date,
			_ => Title
		};

		public override string ToString() => $"{Title}，{Time}";

		private static string Value(string text) => string.IsNullOrWhiteSpace(text) ? "—" : text;
	}

	private async void OnScrollChanged(object sender, ScrollChangedEventArgs e)
	{
		try
		{
			// Only downward scrolls page. The Source check skips scroll events raised by other
			// scroll viewers inside the control.
			if (!_canLoadMore || e.Source is not ScrollViewer scroll || e.OffsetDelta.Y <= 0)
			{
				return;
			}
			// A remaining distance of 2 pixels or less counts as the bottom. Example: extent 500,
			// viewport 300 and offset 199 leave 1, which triggers a load.
			if (scroll.Extent.Height - scroll.Offset.Y - scroll.Viewport.Height <= 2)
			{
				await _controller.LoadMoreAsync();
			}
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[StockInformationList] 翻页失败: {ex}");
		}
	}
}

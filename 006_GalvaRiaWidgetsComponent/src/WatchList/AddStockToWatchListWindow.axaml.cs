/*
 * A dialog for searching securities and adding them to a watch list whose kind is derived from the
 * board type given to the constructor. Each text change restarts a debounce timer. When the timer
 * fires, TriggerSearchAsync queries a local provider and, for non-blank keywords, a server
 * provider at the same time; it merges and deduplicates the results by market and code, filters
 * them to the target type, and flags rows already present using keys fetched from the watch-list
 * service. The rows are kept in _rows in the same order as the list box items, so Enter, arrow
 * keys and clicks all resolve to a ResultRow and end in TryAddRowAsync. A flag object per search
 * lets a newer search make older in-flight searches discard their results.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.WatchList;

internal sealed class AddStockToWatchListWindow : GalvaRiaWindow
{
	private const double WindowWidth = 320;
	private const double WindowHeight = 420;
	private const double ResultRowHeight = 40;
	private const double MarketColumnWidth = 36;
	private const double StatusColumnWidth = 64;
	private const double SearchBoxHeight = 32;
	private const int MaxSearchResults = 50;
	/// <summary>
	/// Every keystroke replaces the timer, so a search runs only after 180 ms with no further
	/// edits.
	/// </summary>
	private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(180);

	private readonly WatchListType _targetType;
	private readonly IKeyboardElfDataProvider _provider;
	/// <summary>
	/// Used only for non-blank keywords; see SearchFromServerSafeAsync.
	/// </summary>
	private readonly IServerKeyboardElfDataProvider _serverProvider = new ServerKeyboardElfDataProvider();
	/// <summary>
	/// Later methods still test this for null before calling it.
	/// </summary>
	private readonly IWatchListService _watchListService = ServiceLocator.GetService<IWatchListService>()!;
	private readonly FxTextBox _searchBox;
	private readonly FxListBox _resultListBox;
	private readonly GalvaRiaEmptyStatePanel _emptyHint;
	/// <summary>
	/// Case-insensitive "market:code" keys of securities already in the watch list; rebuilt on
	/// every search and extended after each successful add.
	/// </summary>
	private readonly HashSet<string> _existingWatchListKeys = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Replaced on every search; the previous instance is flagged cancelled so its search drops its
	/// results.
	/// </summary>
	private CancellationTokenSourceLike _searchTokenSource = new();
	private DispatcherTimer? _debounceTimer;

	/// <summary>
	/// Index i here matches item i in _resultListBox; keyboard handling and TryAddRowAsync depend
	/// on that match.
	/// </summary>
	private readonly List<ResultRow> _rows = [];

	public AddStockToWatchListWindow(
		GalvaRia.Business.SecurityGrid.Definitions.board_type boardType,
		string headerHint = "")
		: base(BuildTitle(boardType, headerHint), null, WindowWidth, WindowHeight, false, default, false, true, null)
	{
		_targetType = ResolveWatchListType(boardType);
		// Every type other than Stock, including None, searches through the futures provider.
		_provider = _targetType != WatchListType.Stock
			? new FuturesKeyboardElfDataProvider()
			: new StockKeyboardElfDataProvider();
		TitleAlignment = GalvaRiaWindowTitleAlignment.Start;
		MinWidth = WindowWidth;
		ShowMinimizeButton = false;
		ShowMaximizeButton = false;
		WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
		SetWindowBackgroundKey("Brush.SurfaceTertiary");

		_searchBox = new FxTextBox
		{
			Variant = FxTextBoxVariant.Search,
			PlaceholderText = "输入代码 / 名称 / 拼音",
			Height = SearchBoxHeight,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
			HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
		};
		_searchBox.TextChanged += OnSearchTextChanged;
		_searchBox.KeyDown += OnSearchBoxKeyDown;

		_resultListBox = new FxListBox
		{
			SelectionMode = Avalonia.Controls.SelectionMode.Single,
		};
		_resultListBox.SetMarginMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginLg);
		_resultListBox.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingXs);
		_resultListBox.SetBackgroundKey("Brush.Transparent");
		// handledEventsToo is set so pointer releases that the list box items already handled
		// still reach the add logic.
		_resultListBox.AddHandler(InputElement.PointerReleasedEvent, OnResultRowPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);

		_emptyHint = new GalvaRiaEmptyStatePanel(BuildEmptyHint(_targetType));

		Grid root = new()
		{
			RowDefinitions = new RowDefinitions("Auto,*"),
		};
		root.SetBackgroundKey("Brush.SurfaceTertiary");

		FxBorder searchBoxHost = new()
		{
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
		};
		searchBoxHost.SetMarginMetrics(ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginLg, ComponentMetricKeys.MarginNone);
		searchBoxHost.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingXs);
		searchBoxHost.Child = _searchBox;
		Grid.SetRow(searchBoxHost, 0);
		root.Children.Add(searchBoxHost);

		Grid resultHost = new();
		resultHost.Children.Add(_resultListBox);
		// The hint sits in the same grid cell as the list, over it; RenderRows shows it only when
		// there are no rows.
		resultHost.Children.Add(_emptyHint);
		Grid.SetRow(resultHost, 1);
		root.Children.Add(resultHost);

		WindowContent = root;
		Opened += OnWindowOpened;
	}

	/// <summary>
	/// Static because it runs inside the base constructor call, before the instance exists.
	/// </summary>
	private static string BuildTitle(GalvaRia.Business.SecurityGrid.Definitions.board_type boardType, string headerHint)
	{
		string entityText = GetEntityDisplayName(ResolveWatchListType(boardType));
		if (!string.IsNullOrWhiteSpace(headerHint))
		{
			// A non-blank header hint takes precedence over the board-specific titles below.
			return headerHint + "添加" + entityText;
		}

		return boardType switch
		{
			GalvaRia.Business.SecurityGrid.Definitions.board_type.FuturesLink => "期货通自选添加合约",
			GalvaRia.Business.SecurityGrid.Definitions.board_type.AStockLink => "同花顺自选添加股票",
			_ => "添加" + entityText,
		};
	}

	private static string GetEntityDisplayName(WatchListType targetType)
	{
		return targetType switch
		{
			WatchListType.Futures => "合约",
			WatchListType.Stock => "股票",
			_ => "标的",
		};
	}

	private static string BuildEmptyHint(WatchListType targetType)
	{
		return "输入关键字检索" + GetEntityDisplayName(targetType);
	}

	private static WatchListType ResolveWatchListType(GalvaRia.Business.SecurityGrid.Definitions.board_type boardType)
	{
		// Only the two link board types map to a real type; any other board gives None, which
		// disables adding and the loading of existing keys.
		return boardType switch
		{
			GalvaRia.Business.SecurityGrid.Definitions.board_type.FuturesLink => WatchListType.Futures,
			GalvaRia.Business.SecurityGrid.Definitions.board_type.AStockLink => WatchListType.Stock,
			_ => WatchListType.None,
		};
	}

	private void OnSearchTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
	{
		// The old timer is stopped and dropped, and a fresh one-shot timer is made. Typing three
		// characters 100 ms apart therefore starts one search, 180 ms after the last key.
		_debounceTimer?.Stop();
		_debounceTimer = new DispatcherTimer { Interval = SearchDebounce };
		_debounceTimer.Tick += async (_, _) =>
		{
			try
			{
				_debounceTimer?.Stop();
				_debounceTimer = null;
				// Reads the box text when the timer fires, not when the change happened.
				await TriggerSearchAsync(_searchBox.Text ?? string.Empty);
			}
			catch (Exception ex)
			{
				LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Debounced search failed: {ex}");
			}
		};
		_debounceTimer.Start();
	}

	private async void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
	{
		try
		{
			switch (e.Key)
			{
				case Key.Enter:
					// With no selection, Enter falls back to the first row; with no rows nothing
					// is added, but the key is still marked handled.
					int enterIndex = _resultListBox.SelectedIndex >= 0 ? _resultListBox.SelectedIndex : 0;
					if (enterIndex >= 0 && enterIndex < _rows.Count)
					{
						await TryAddRowAsync(_rows[enterIndex]);
					}

					e.Handled = true;
					break;
				case Key.Down:
					if (_rows.Count > 0)
					{
						// From no selection (-1) Down goes to row 0, and it stops at the last row.
						_resultListBox.SelectedIndex = Math.Min(_resultListBox.SelectedIndex + 1, _rows.Count - 1);
						e.Handled = true;
					}

					break;
				case Key.Up:
					if (_rows.Count > 0)
					{
						_resultListBox.SelectedIndex = Math.Max(_resultListBox.SelectedIndex - 1, 0);
						e.Handled = true;
					}

					break;
				case Key.Escape:
					// Clearing the text raises TextChanged, which schedules a debounced search
					// with an empty keyword.
					_searchBox.Text = string.Empty;
					e.Handled = true;
					break;
			}
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Key handling failed: {ex}");
		}
	}

	private async void OnWindowOpened(object? sender, EventArgs e)
	{
		try
		{
			_searchBox.Focus();
			// An empty keyword fills the list from the local provider alone, because the server
			// search is skipped.
			await TriggerSearchAsync(string.Empty);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Initial search failed: {ex}");
		}
	}

	private async Task TriggerSearchAsync(string keyword)
	{
		// This only sets a flag; earlier provider calls keep running and their results are dropped
		// at the IsCancelled checks after each await.
		_searchTokenSource.Cancel();
		CancellationTokenSourceLike token = new();
		_searchTokenSource = token;

		try
		{
			Task<List<KeyboardElfItem>> localTask = _provider.SearchAsync(keyword, MaxSearchResults);
			Task<List<KeyboardElfItem>> serverTask = SearchFromServerSafeAsync(keyword);
			await Task.WhenAll(localTask, serverTask);

			if (token.IsCancelled)
			{
				return;
			}

			// Local results come first, so when both sources return the same market and code, the
			// local item is kept.
			List<KeyboardElfItem> exactItems = DeduplicateBySecurity([.. localTask.Result, .. serverTask.Result]);
			List<KeyboardElfItem> items = FilterByTargetType(exactItems);
			// For stocks with no keyword and no stock matches, recommendation items are shown
			// without the type filter; rows whose security is not a stock then get canAdd false.
			if (string.IsNullOrWhiteSpace(keyword) && _targetType == WatchListType.Stock && items.Count == 0)
			{
				items = exactItems
					.Where(IsRecommendationCandidate)
					.ToList();
			}
			// Reloading here replaces any keys that TryAddRowAsync added since the last search.
			HashSet<string> existingKeys = await LoadExistingWatchListKeysAsync();

			if (token.IsCancelled)
			{
				return;
			}

			_rows.Clear();
			foreach (KeyboardElfItem item in items)
			{
				bool alreadyAdded = !Security.IsNullOrBad(item.Security)
					&& existingKeys.Contains(BuildSecurityKey(item.Security));
				// Rows are checked against the target type; because IsSameWatchListType never
				// yields None, every row is not addable when the target is None.
				bool canAdd = IsSameWatchListType(item.Security, _targetType);

				_rows.Add(new ResultRow(item, alreadyAdded, canAdd));
			}

			RenderRows();
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Search failed: {ex}");
		}
	}

	private void RenderRows()
	{
		// The list is fully rebuilt, and the selection returns to the first row whenever rows
		// exist.
		_resultListBox.Items.Clear();
		foreach (ResultRow row in _rows)
		{
			_resultListBox.Items.Add(BuildRowItem(row));
		}

		_emptyHint.IsVisible = _rows.Count == 0;

		if (_rows.Count > 0)
		{
			_resultListBox.SelectedIndex = 0;
		}
	}

	private FxListBoxItem BuildRowItem(ResultRow row)
	{
		FxTextBlock codeBlock = new()
		{
			Text = row.Item.CodeText,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		codeBlock.SetFontSizeKey(FontKeys.Smaller);
		codeBlock.SetForegroundKey("Brush.TextPrimary");

		FxTextBlock nameBlock = new()
		{
			Text = row.Item.PrimaryText,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		nameBlock.SetFontSizeKey(FontKeys.Smaller);
		nameBlock.SetForegroundKey("Brush.TextPrimary");

		FxTextBlock marketBlock = new()
		{
			Text = row.Item.TypeTagText,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
		};
		marketBlock.SetFontSizeKey(FontKeys.Smallest);
		marketBlock.SetForegroundKey("Brush.TextSecondary");

		FxTextBlock statusBlock = new()
		{
			Text = row.IsAlreadyAdded ? "已添加" : (row.CanAdd ? "＋ 添加" : "仅推荐"),
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
			TextAlignment = TextAlignment.Right,
		};
		statusBlock.SetFontSizeKey(FontKeys.Smaller);
		statusBlock.SetForegroundKey(row.IsAlreadyAdded || !row.CanAdd
			? "Brush.TextSecondary"
			: "Brush.StatusInfo100");

		Grid content = new()
		{
			ColumnDefinitions = new ColumnDefinitions($"Auto,*,{MarketColumnWidth},{StatusColumnWidth}"),
			Height = ResultRowHeight,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
		};
		content.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginXs, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginXs);
		content.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);

		Grid.SetColumn(codeBlock, 0);
		Grid.SetColumn(nameBlock, 1);
		Grid.SetColumn(marketBlock, 2);
		Grid.SetColumn(statusBlock, 3);

		content.Children.Add(codeBlock);
		content.Children.Add(nameBlock);
		content.Children.Add(marketBlock);
		content.Children.Add(statusBlock);

		Border rowVisual = new()
		{
			Child = content,
		};
		rowVisual.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);

		FxListBoxItem item = new()
		{
			Content = rowVisual,
			Tag = row,
		};
		item.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);

		return item;
	}

	private async void OnResultRowPointerReleased(object? sender, PointerReleasedEventArgs e)
	{
		try
		{
			if (e.InitialPressMouseButton != MouseButton.Left)
			{
				return;
			}

			if (e.Source is not Avalonia.Visual visual)
			{
				return;
			}

			// The event source is usually a text block inside the row, so the handler walks up to
			// the owning ListBoxItem.
			ListBoxItem? listBoxItem = visual.FindAncestorOfType<ListBoxItem>();
			if (listBoxItem?.Tag is not ResultRow row)
			{
				return;
			}

			await TryAddRowAsync(row);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Row click failed: {ex}");
		}
	}

	private async Task TryAddRowAsync(ResultRow row)
	{
		// Nothing is sent for rows that are already added or not addable, when the service is
		// missing, when the target is None, or when the security is bad.
		if (row.IsAlreadyAdded || !row.CanAdd || _watchListService is null || _targetType == WatchListType.None || Security.IsNullOrBad(row.Item.Security))
		{
			return;
		}

		try
		{
			WatchListMutationResult addResult = await _watchListService.AddAsync(row.Item.Security, _targetType, true);

			if (addResult.IsSuccess)
			{
				// The row is updated in place and only its list item is rebuilt, so the status
				// switches to already-added without running a new search.
				row.IsAlreadyAdded = true;
				if (!Security.IsNullOrBad(row.Item.Security))
				{
					_existingWatchListKeys.Add(BuildSecurityKey(row.Item.Security));
				}

				// IndexOf matches by reference; if a newer search has replaced _rows meanwhile,
				// the index is -1 and the visual update is skipped.
				int index = _rows.IndexOf(row);
				if (index >= 0 && index < _resultListBox.Items.Count)
				{
					_resultListBox.Items[index] = BuildRowItem(row);
					_resultListBox.SelectedIndex = index;
				}
			}
			else
			{
				LogHelper.Quote.LogInfo($"[AddStockToWatchListWindow] Add failed: {addResult.ErrorMessage}");
			}
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[AddStockToWatchListWindow] AddAsync failed: {ex}");
		}
	}

	private async Task<HashSet<string>> LoadExistingWatchListKeysAsync()
	{
		if (_watchListService is null || _targetType == WatchListType.None)
		{
			_existingWatchListKeys.Clear();
			return _existingWatchListKeys;
		}

		try
		{
			// Maps the target type to the boolean filter passed to QueryAsync: true for futures,
			// false for stocks.
			bool? filter = _targetType switch
			{
				WatchListType.Futures => true,
				WatchListType.Stock => false,
				_ => null,
			};

			WatchListQueryResult result = await _watchListService.QueryAsync(filter);
			// Cleared only after the query returns; on a failed result or an exception the set
			// stays empty, so no row shows as already added.
			_existingWatchListKeys.Clear();
			if (!result.IsSuccess)
			{
				return _existingWatchListKeys;
			}

			foreach (Security security in result.Securities.Where(Security.IsGood))
			{
				_existingWatchListKeys.Add(BuildSecurityKey(security));
			}

			return _existingWatchListKeys;
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogError($"[AddStockToWatchListWindow] Load existing watch list failed: {ex}");
			_existingWatchListKeys.Clear();
			return _existingWatchListKeys;
		}
	}

	private static string BuildSecurityKey(Security security)
	{
		// For example, market M and code 000001 give "M:000001"; this same form is used for
		// deduplication and for the existing-key lookup.
		return security.Market + ":" + security.Code;
	}

	private async Task<List<KeyboardElfItem>> SearchFromServerSafeAsync(string keyword)
	{
		// A blank keyword returns an empty list without contacting the server.
		if (string.IsNullOrWhiteSpace(keyword))
		{
			return [];
		}

		try
		{
			return await _serverProvider.SearchFromServerAsync(keyword, MaxSearchResults);
		}
		catch (Exception ex)
		{
			// Logged as a warning and turned into an empty list, so a server failure still leaves
			// the local results visible.
			LogHelper.Quote.LogWarn("[AddStockToWatchListWindow] Server search failed: " + ex.Message);
			return [];
		}
	}

	/// <summary>
	/// Drops items whose security is not good; for each market:code key only the first item seen is
	/// kept.
	/// </summary>
	private static List<KeyboardElfItem> DeduplicateBySecurity(IEnumerable<KeyboardElfItem> items)
	{
		Dictionary<string, KeyboardElfItem> bySecurity = new(StringComparer.OrdinalIgnoreCase);
		foreach (KeyboardElfItem item in items)
		{
			if (!Security.IsGood(item.Security))
			{
				continue;
			}

			string key = BuildSecurityKey(item.Security);
			bySecurity.TryAdd(key, item);
		}

		return [.. bySecurity.Values];
	}

	private List<KeyboardElfItem> FilterByTargetType(List<KeyboardElfItem> items)
	{
		// Targets other than Futures and Stock pass the items through unfiltered.
		return _targetType switch
		{
			WatchListType.Futures => [.. items.Where(item => IsSameWatchListType(item.Security, WatchListType.Futures))],
			WatchListType.Stock => [.. items.Where(item => IsSameWatchListType(item.Security, WatchListType.Stock))],
			_ => items,
		};
	}

	private static bool IsSameWatchListType(Security security, WatchListType targetType)
	{
		if (Security.IsNullOrBad(security))
		{
			return false;
		}

		// Any market that is not a futures market counts as stock, so only the Futures and Stock
		// targets can ever match.
		WatchListType securityType = security.Market.IsFuturesSelf() ? WatchListType.Futures : WatchListType.Stock;
		return securityType == targetType;
	}

	private static bool IsRecommendationCandidate(KeyboardElfItem item)
	{
		return Security.IsGood(item.Security) && item.Category == KeyboardElfTabKind.Recommendation;
	}

	/// <summary>
	/// IsAlreadyAdded is the one mutable field; TryAddRowAsync sets it after a successful add.
	/// </summary>
	private sealed class ResultRow
	{
		public ResultRow(KeyboardElfItem item, bool already, bool canAdd)
		{
			Item = item;
			IsAlreadyAdded = already;
			CanAdd = canAdd;
		}

		public KeyboardElfItem Item { get; }
		public bool IsAlreadyAdded { get; set; }
		public bool CanAdd { get; }
	}

	/// <summary>
	/// A plain flag with no link to the provider calls; TriggerSearchAsync reads it after each
	/// await to tell whether a newer search has started.
	/// </summary>
	private sealed class CancellationTokenSourceLike
	{
		public bool IsCancelled { get; private set; }

		public void Cancel()
		{
			IsCancelled = true;
		}
	}
}

/*
 * Stores each signed-in account's choice of quote-header fields and builds presentations for
 * controls from it. GetCurrentAccount keeps a single AccountState and replaces it whenever the
 * resolved account changes, starting a background load of that account's JSON file. Until the load
 * finishes, the empty Fields dictionary makes ResolveFields return the category defaults. A
 * context-menu item opens the settings dialog, whose save callback writes the file before
 * replacing Fields in memory. Load and save both raise Changed, but only if their state is still
 * current, so results for an account that is no longer signed in are dropped.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

/// <summary>当前登录用户的行情控件盘口字段偏好。</summary>
public sealed class QuoteHeaderPreferences : IQuoteHeaderPreferences, IQuoteHeaderPresentationSource
{
	/// <summary>
	/// Set back to null when no account resolves, so the next account always gets a fresh state and
	/// load.
	/// </summary>
	private AccountState? _current;
	public event Action? Changed;

	public void Attach(Control control)
	{
		if (control is IQuoteHeaderPresentationTarget target)
			target.SetPresentationSource(this);
	}

	/// <summary>按当前账户读取该页控件唯一适用的盘口呈现。</summary>
	public QuoteHeaderPresentation GetPresentation(Security security)
	{
		// Securities without a category get a fixed presentation, and preferences are ignored.
		var category = QuoteHeaderFieldCatalog.ResolveCategory(security);
		if (category is null)
			return QuoteHeaderFieldCatalog.ResolveFixed(security);
		var state = GetCurrentAccount();
		var fields = ResolveFields(category, state?.Fields);
		if (category == QuoteHeaderFieldCatalog.Options)
		{
			bool stockOption = MarketEx.IsStockOption(security.Market);
			// For options, the "expiry" field shows the expire day for stock options and the
			// exercise day otherwise; the other day becomes the alternative field.
			fields = [.. fields.Select(field => field.Key == "expiry"
				? field with { Field = stockOption ? QuoteFields.option_expire_day : QuoteFields.option_exercise_day,
					AlternativeField = stockOption ? QuoteFields.option_exercise_day : QuoteFields.option_expire_day }
				: field)];
		}
		// A loader is attached only for A-shares that have at least one field needing a
		// supplement.
		if (category != QuoteHeaderFieldCatalog.Ashares || !fields.Any(QuoteHeaderStockSupplement.NeedsSupplement))
			return new QuoteHeaderPresentation(fields);
		return new QuoteHeaderPresentation(fields, null, QuoteHeaderStockSupplement.LoadAsync);
	}

	public FxMenuItem? CreateMenuItem(Control target)
	{
		// No menu item unless the control is both a presentation target and a security receiver,
		// and its security has a category.
		if (target is not IQuoteHeaderPresentationTarget || target is not ISecuritySettable receiver || QuoteHeaderFieldCatalog.ResolveCategory(receiver.security) is null)
			return null;
		var menuItem = new FxMenuItem {
			Header = "设置盘口字段"
		};
		menuItem.Click += (_, _) => {
			// Registers this object as the target's presentation source before the dialog opens.
			Attach(target);
			// Not awaited; OpenAsync catches and logs its own exceptions.
			_ = OpenAsync(target, receiver.security);
		};
		return menuItem;
	}

	private AccountState? GetCurrentAccount()
	{
		if (!CurrentUserStorageIdentity.TryResolve(out var account))
		{
			_current = null;
			return null;
		}
		// The same account reuses its state and any load still pending.
		if (_current?.Account == account)
			return _current;
		_current = new AccountState { Account = account };
		// _current is assigned before the load starts, so LoadAsync's ReferenceEquals check
		// matches this state.
		_current.Loading = LoadAsync(_current);
		return _current;
	}

	private async Task LoadAsync(AccountState state)
	{
		try
		{
			var fields = await Task.Run(() =>
				JsonHelper.TryReadJsonFileData<Dictionary<string, string[]>>(AppPaths.GetQuoteHeaderSettingsPath(state.Account), out var data) ? data : null);
			if (fields is null || !ReferenceEquals(_current, state))
				return;
			state.Fields = fields;
			Changed?.Invoke();
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogWarn("[QuoteHeaderPreferences] 读取盘口设置失败: " + ex.GetType().Name);
		}
	}

	private async Task OpenAsync(Control target, Security security)
	{
		var category = QuoteHeaderFieldCatalog.ResolveCategory(security);
		var state = GetCurrentAccount();
		// IsEditing stops a second dialog from opening for the same account while one is already
		// open.
		if (category is null || state is null || state.IsEditing || TopLevel.GetTopLevel(target) is not Window owner)
			return;
		state.IsEditing = true;
		try
		{
			if (state.Loading is { } loading)
				await loading;
			// Checked again after waiting for the load: the account may have changed, the owner
			// window closed, or the target moved to another window.
			if (!ReferenceEquals(GetCurrentAccount(), state) || !owner.IsVisible || !ReferenceEquals(TopLevel.GetTopLevel(target), owner))
				return;
			await new QuoteHeaderSettingsWindow(category, state.Fields, fields => SaveAsync(state, fields)).ShowDialog(owner);
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogWarn("[QuoteHeaderPreferences] 打开盘口设置失败: " + ex.GetType().Name);
		}
		finally
		{
			state.IsEditing = false;
		}
	}

	private async Task<bool> SaveAsync(AccountState state, Dictionary<string, string[]> fields)
	{
		// Returns false without writing if the account changed while the dialog was open.
		if (!ReferenceEquals(GetCurrentAccount(), state))
			return false;
		try
		{
			// 写盘先于内存替换：任一环节失败都保留上一份有效配置，避免只保存一半。
			await Task.Run(() => SaveToFileAsync(state.Account, fields));
		}
		catch (Exception ex)
		{
			LogHelper.Quote.LogWarn("[QuoteHeaderPreferences] 保存盘口设置失败: " + ex.GetType().Name);
			return false;
		}
		state.Fields = fields;
		if (ReferenceEquals(GetCurrentAccount(), state))
			Changed?.Invoke();
		return true;
	}

	private static async Task SaveToFileAsync(string account, Dictionary<string, string[]> fields)
	{
		var path = AppPaths.GetQuoteHeaderSettingsPath(account);
		// The unique temporary file sits beside the settings file, so the overwriting Move
		// replaces it in one step.
		var temp = $"{path}.{Guid.NewGuid():N}.tmp";
		var body = JsonHelper.SerializeToUtf8BytesOrThrow(fields);
		try
		{
			await File.WriteAllBytesAsync(temp, body).ConfigureAwait(false);
			File.Move(temp, path, true);
		}
		finally
		{
			// After a successful move the temp file no longer exists, and deleting a missing file
			// does not throw. After a failure, this removes the partial file.
			try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>用户选择会被规范化，只保留该板块仍支持的字段；空数组是合法的全不显示。</summary>
	internal static QuoteHeaderField[] ResolveFields(QuoteHeaderFieldCatalog.Category category, IReadOnlyDictionary<string, string[]>? preferences)
	{
		// With no saved entry for this category, the defaults are used.
		if (preferences is null || !preferences.TryGetValue(category.Key, out var keys) || keys is null)
			return category.Default;
		var catalog = category.Fields.ToDictionary(field => field.Key, StringComparer.Ordinal);
		var seen = new HashSet<string>(StringComparer.Ordinal);
		// Null, unsupported and repeated keys are dropped and the saved order is kept;
		// ["a","x","a"] with "x" unsupported gives [a].
		var fields = keys.Where(key => key is not null && catalog.ContainsKey(key) && seen.Add(key)).Select(key => catalog[key]).ToArray();
		// 旧版只保存了当前不受支持的字段时，恢复当前新增的默认字段，而不是误显示为没有字段。
		return keys.Length == 0 || fields.Length > 0 ? fields : category.Default;
	}

	private sealed class AccountState
	{
		public required string Account { get; init; }
		public Task? Loading { get; set; }
		public bool IsEditing { get; set; }
		/// <summary>
		/// Starts empty, so the defaults apply until LoadAsync fills it.
		/// </summary>
		public Dictionary<string, string[]> Fields { get; set; } = new(StringComparer.Ordinal);
	}
}

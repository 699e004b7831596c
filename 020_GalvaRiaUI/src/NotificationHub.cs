/*
 * Collects change signals (resource refresh, theme, font and token changes) and either raises them
 * at once or, while a deferral scope is open, records them as pending. Scopes nest through a
 * counter. When the last scope closes, each pending signal fires once in the order refresh, theme,
 * font, token, and pending token keys are merged or widened to all keys. Handlers are invoked
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.UI;

internal sealed class NotificationHub
{
	private readonly object _sync = new();
	/// <summary>
	/// Count of open Defer scopes; while it is nonzero, signals are only recorded.
	/// </summary>
	private int _deferCount;
	private bool _refreshPending;
	private bool _themePending;
	private bool _fontPending;
	private bool _tokenPending;
	/// <summary>
	/// Set once a deferred token signal arrives with no usable keys; it overrides any collected
	/// keys so the flush reports all keys.
	/// </summary>
	private bool _tokenPendingAll;
	private HashSet<string>? _tokenPendingKeys;

	public event EventHandler? RefreshRequested;
	public event EventHandler? ThemeChanged;
	public event EventHandler? FontChanged;
	public event EventHandler? TokenChanged;
	public event EventHandler<ThemeTokenChangedEventArgs>? TokenChangedDetailed;

	public IDisposable Defer()
	{
		lock (_sync)
		{
			_deferCount++;
		}

		return new Scope(this);
	}

	public void RequestRefresh()
	{
		lock (_sync)
		{
			if (_deferCount > 0)
			{
				_refreshPending = true;
				return;
			}
		}

		RefreshRequested?.Invoke(this, EventArgs.Empty);
	}

	public void RaiseThemeChanged()
		=> Raise(ref _themePending, ThemeChanged);

	public void RaiseFontChanged()
		=> Raise(ref _fontPending, FontChanged);

	public void RaiseTokenChanged(IEnumerable<string>? resourceKeys = null)
	{
		var normalizedKeys = NormalizeResourceKeys(resourceKeys);
		lock (_sync)
		{
			if (_deferCount > 0)
			{
				_tokenPending = true;
				if (normalizedKeys is null || normalizedKeys.Length == 0)
				{
					_tokenPendingAll = true;
					_tokenPendingKeys = null;
				}
				else if (!_tokenPendingAll)
				{
					// Keys accumulate across calls: deferred calls with [A] and then [b, B] flush
					// as one event with A and b.
					_tokenPendingKeys ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (var key in normalizedKeys)
					{
						_tokenPendingKeys.Add(key);
					}
				}
				return;
			}
		}

		RaiseTokenChangedNow(normalizedKeys);
	}

	/// <summary>
	/// Takes the pending flag by reference so the theme and font events share one path.
	/// </summary>
	private void Raise(ref bool pendingFlag, EventHandler? handler)
	{
		lock (_sync)
		{
			if (_deferCount > 0)
			{
				pendingFlag = true;
				return;
			}
		}

		handler?.Invoke(this, EventArgs.Empty);
	}

	private void End()
	{
		bool refresh, theme, font, token, tokenAll;
		string[]? tokenKeys;
		lock (_sync)
		{
			if (_deferCount <= 0)
			{
				return;
			}

			// Only the outermost scope flushes; inner disposals just decrement.
			if (--_deferCount > 0)
			{
				return;
			}

			refresh = _refreshPending;
			theme = _themePending;
			font = _fontPending;
			token = _tokenPending;
			tokenAll = _tokenPendingAll;
			tokenKeys = _tokenPendingKeys?.ToArray();
			// Flags are reset inside the lock before handlers run, so a handler that signals again
			// starts a new cycle.
			_refreshPending = _themePending = _fontPending = _tokenPending = false;
			_tokenPendingAll = false;
			_tokenPendingKeys = null;
		}

		if (refresh)
		{
			RefreshRequested?.Invoke(this, EventArgs.Empty);
		}

		if (theme)
		{
			ThemeChanged?.Invoke(this, EventArgs.Empty);
		}

		if (font)
		{
			FontChanged?.Invoke(this, EventArgs.Empty);
		}

		if (token)
		{
			RaiseTokenChangedNow(tokenAll ? null : tokenKeys);
		}
	}

	private void RaiseTokenChangedNow(IEnumerable<string>? resourceKeys)
	{
		// The detailed event fires before the plain one.
		var eventArgs = new ThemeTokenChangedEventArgs(resourceKeys);
		TokenChangedDetailed?.Invoke(this, eventArgs);
		TokenChanged?.Invoke(this, EventArgs.Empty);
	}

	private static string[]? NormalizeResourceKeys(IEnumerable<string>? resourceKeys)
	{
		if (resourceKeys is null)
		{
			return null;
		}

		// Drops blank keys, trims the rest and removes duplicates ignoring case: [" A ", "a", ""]
		// becomes ["A"].
		return resourceKeys
			.Where(key => !string.IsNullOrWhiteSpace(key))
			.Select(key => key.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	private sealed class Scope(NotificationHub owner) : IDisposable
	{
		private NotificationHub? _owner = owner;

		public void Dispose()
		{
			_owner?.End();
			// Clearing the owner makes a second Dispose do nothing, so one scope never decrements
			// twice.
			_owner = null;
		}
	}
}

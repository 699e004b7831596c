/*
 * Subscribes to the platform's color-value changes and republishes them as SystemThemeChanged,
 * always posted to the UI thread. If platform settings are not yet available, Start re-posts
 * itself at background priority, up to a fixed number of tries. A successful start also raises one
 * initial notification.
 */
using System;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Threading;

namespace GalvaRia.UI;

/// <summary>
/// 监听系统主题变化（暗黑模式切换、系统强调色等）。
/// </summary>
public sealed class SystemThemeWatcher
{
	private readonly object _sync = new();
	private IPlatformSettings? _platformSettings;
	private bool _isListening;
	private int _pendingStartAttempts;
	private const int MaxPendingStartAttempts = 60;

	public event EventHandler? SystemThemeChanged;

	/// <summary>
	/// Reports false when no platform settings exist, because the fallback variant is Dark.
	/// </summary>
	public bool IsSystemLight => ReadCurrentVariant() == PlatformThemeVariant.Light;

	/// <summary>
	/// 启动监听。桌面 MainWindow 创建之前可能 PlatformSettings 尚未就绪，
	/// 这种情况下会重试一段时间直到成功。
	/// </summary>
	public void Start()
	{
		var shouldNotify = false;
		lock (_sync)
		{
			if (_isListening)
			{
				return;
			}

			var settings = Application.Current?.PlatformSettings;
			if (settings is null)
			{
				SchedulePendingStart();
				return;
			}

			_platformSettings = settings;
			settings.ColorValuesChanged += OnColorValuesChanged;
			_isListening = true;
			// Resetting the counter gives a later Stop and Start cycle its full number of retries.
			_pendingStartAttempts = 0;
			shouldNotify = true;
		}

		if (shouldNotify)
		{
			RaiseOnUiThread();
		}
	}

	public void Stop()
	{
		lock (_sync)
		{
			if (_platformSettings is not null)
			{
				_platformSettings.ColorValuesChanged -= OnColorValuesChanged;
			}

			_platformSettings = null;
			_isListening = false;
			_pendingStartAttempts = 0;
		}
	}

	private void SchedulePendingStart()
	{
		// After 60 posted retries the watcher stops retrying by itself; an explicit Start call
		// still checks the settings again.
		if (_pendingStartAttempts >= MaxPendingStartAttempts)
		{
			return;
		}

		_pendingStartAttempts++;
		Dispatcher.UIThread.Post(Start, DispatcherPriority.Background);
	}

	private PlatformThemeVariant ReadCurrentVariant()
	{
		var settings = _platformSettings ?? Application.Current?.PlatformSettings;
		if (settings is null)
		{
			return PlatformThemeVariant.Dark;
		}

		return settings.GetColorValues().ThemeVariant;
	}

	private void OnColorValuesChanged(object? sender, PlatformColorValues e)
	{
		RaiseOnUiThread();
	}

	private void RaiseOnUiThread()
	{
		// Posted even when already on the UI thread, so handlers run after the current call
		// returns.
		Dispatcher.UIThread.Post(() => SystemThemeChanged?.Invoke(this, EventArgs.Empty));
	}
}

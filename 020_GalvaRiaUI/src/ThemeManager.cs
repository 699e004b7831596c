/*
 * Coordinates the theme, font and token services, which share one notification hub. Each service
 * owns a resource dictionary that is merged into the attached application's resources. Hub events
 * are re-raised from the manager, and a hub refresh request triggers
 * Themes.NotifyResourcesChanged. Initialize must run before those dictionaries take effect. Font
 * changes refresh token defaults only for the affected keys, and theme switches batch their
 * notifications in a deferral scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 主题管理器，统一编排"主题"与"字体(字号)"两维度。
/// </summary>
public sealed class ThemeManager : IThemeManager
{
	public const string DefaultFontFamilyValue = FontService.DefaultFontFamilyValue;
	public const string JALSAVANJinRongTiFontFamilyValue = FontService.JALSAVANJinRongTiFontFamilyValue;

	/// <summary>
	/// 全局单例。Application 启动后会调用 <see cref="Initialize"/> 完成注入。
	/// </summary>
	public static ThemeManager Current { get; } = new();

	private readonly ThemeService _themeService;
	private readonly FontService _fontService;
	private readonly TokenService _tokenService;
	private Avalonia.Application? _application;
	/// <summary>
	/// Field initializers run before the constructor body, so the hub already exists when the
	/// services are built with it.
	/// </summary>
	private readonly NotificationHub _hub = new();

	private ThemeManager()
	{
		_themeService = new ThemeService(_hub);
		_fontService = new FontService(_hub);
		// The token service gets a check of whether Initialize has attached an application,
		// evaluated again on each call.
		_tokenService = new TokenService(_hub, () => _application is not null);
		_hub.RefreshRequested += (_, _) => Themes.NotifyResourcesChanged();
		_hub.ThemeChanged += (_, e) => ThemeChanged?.Invoke(this, e);
		_hub.FontChanged += (_, e) => FontChanged?.Invoke(this, e);
		_hub.TokenChanged += (_, e) => TokenChanged?.Invoke(this, e);
		_hub.TokenChangedDetailed += (_, e) => TokenChangedDetailed?.Invoke(this, e);
	}

	public event EventHandler? ThemeChanged;

	public event EventHandler? FontChanged;

	public event EventHandler? TokenChanged;

	public event EventHandler<ThemeTokenChangedEventArgs>? TokenChangedDetailed;

	public event Action? ComponentResourcesRebuilding;

	public string CurrentThemeId => _themeService.CurrentId;

	public Avalonia.Media.FontFamily CurrentFontFamily => _fontService.CurrentFontFamily;

	public string CurrentFontFamilyValue => _fontService.CurrentFontFamilyValue;

	public Avalonia.Media.FontFamily CurrentJALSAVANJinRongTiFontFamily => _fontService.CurrentJALSAVANJinRongTiFontFamily;

	public string CurrentJALSAVANJinRongTiFontFamilyValue => _fontService.CurrentJALSAVANJinRongTiFontFamilyValue;

	public double FontScale => _fontService.FontScale;

	public IReadOnlyCollection<ThemeDefinition> RegisteredThemes => _themeService.Registered;

	/// <summary>
	/// 延后合并多次主题/字体/Token 通知，用于批量设置场景。
	/// </summary>
	public IDisposable DeferNotifications() => _hub.Defer();

	/// <summary>
	/// 在 Application 构造函数中调用以完成首次初始化。
	/// </summary>
	public void Initialize(Avalonia.Application application, string defaultThemeId = "ThemeDark")
	{
		if (application is null)
		{
			throw new ArgumentNullException(nameof(application));
		}

		// Re-initializing with a different application first removes the hosts from the old one.
		// With the same application, EnsureHostDictionary skips hosts already present.
		if (_application is not null && !ReferenceEquals(_application, application))
		{
			DetachApplicationResources(_application);
		}

		_application = application;
		_themeService.AttachApplication(application);
		EnsureApplicationResources(application);
		_themeService.EnsureBuiltIn();

		// Fills the font dictionary with no refresh or event, because a single
		// NotifyResourcesChanged follows at the end.
		_fontService.Apply(refreshResources: false, notify: false);
		// An unknown default id falls back to ThemeDark; the result of that fallback is not
		// checked.
		if (!_themeService.Set(defaultThemeId, false, false))
		{
			_themeService.Set("ThemeDark", false, false);
		}

		_tokenService.RefreshComponentDefaults(null, false);
		Themes.NotifyResourcesChanged();
	}

	/// <summary>
	/// 注册插件提供的主题。
	/// </summary>
	public bool RegisterTheme(ThemeDefinition definition) => _themeService.Register(definition);

	/// <summary>
	/// 移除指定主题（内置主题不可移除）。
	/// </summary>
	public bool RemoveTheme(string themeId) => _themeService.Remove(themeId);

	/// <summary>
	/// 切换主题资源字典，保留当前字体与字号。
	/// </summary>
	public bool SetTheme(string themeId)
	{
		// Notifications from the theme switch and the token refresh are held until the scope
		// closes, then fire once each, after ComponentResourcesRebuilding. An early false return
		// still closes the scope.
		using (_hub.Defer())
		{
			var applied = _themeService.Set(themeId, true, true);
			if (!applied)
			{
				return false;
			}

			_tokenService.RefreshComponentDefaults(null, false);
			ComponentResourcesRebuilding?.Invoke();
		}

		return true;
	}

	/// <summary>
	/// 用字符串设置字体。
	/// </summary>
	public void SetFontFamily(string fontFamily)
	{
		// The font service applies and notifies on its own; only component defaults tied to the
		// family key are refreshed afterwards.
		_fontService.SetFontFamily(fontFamily);
		_tokenService.RefreshComponentDefaults([FontKeys.Family], false);
	}

	/// <summary>
	/// 用 <see cref="Avalonia.Media.FontFamily"/> 设置字体。
	/// </summary>
	public void SetFontFamily(Avalonia.Media.FontFamily fontFamily)
	{
		_fontService.SetFontFamily(fontFamily);
		_tokenService.RefreshComponentDefaults([FontKeys.Family], false);
	}

	/// <summary>
	/// 设置同花顺风格组件使用的字体，不影响全局基础文本字体。
	/// </summary>
	public void SetJALSAVANJinRongTiFontFamily(string fontFamily)
	{
		_fontService.SetJALSAVANJinRongTiFontFamily(fontFamily);
		_tokenService.RefreshComponentDefaults([FontKeys.JALSAVANJinRongTi], false);
	}

	/// <summary>
	/// 设置同花顺风格组件使用的字体，不影响全局基础文本字体。
	/// </summary>
	public void SetJALSAVANJinRongTiFontFamily(Avalonia.Media.FontFamily fontFamily)
	{
		_fontService.SetJALSAVANJinRongTiFontFamily(fontFamily);
		_tokenService.RefreshComponentDefaults([FontKeys.JALSAVANJinRongTi], false);
	}

	/// <summary>
	/// 设置字号统一缩放比例。
	/// </summary>
	public void SetFontScale(double scale)
	{
		_fontService.SetFontScale(scale);
		// A scale change affects every size, so the fallback metric key of every metric token is
		// refreshed.
		_tokenService.RefreshComponentDefaults(FxComponentThemeTokens.MetricTokens.Select(token => token.FallbackMetricKey), false);
	}

	/// <summary>
	/// 设置单个字体资源的基础字号。
	/// </summary>
	public void SetBaseFontSize(string fontKey, double fontSize)
	{
		_fontService.SetBaseFontSize(fontKey, fontSize);
		// Only defaults that depend on this one key are refreshed.
		_tokenService.RefreshComponentDefaults([fontKey], false);
	}

	/// <summary>
	/// 恢复单个字体资源的默认字号。
	/// </summary>
	public void ResetBaseFontSize(string fontKey)
	{
		_fontService.ResetBaseFontSize(fontKey);
		_tokenService.RefreshComponentDefaults([fontKey], false);
	}

	/// <summary>
	/// 恢复全部基础字号。
	/// </summary>
	public void ResetBaseFontSizes()
	{
		_fontService.ResetBaseFontSizes();
		// Resetting can change any size, so all metric fallback keys are refreshed, as for a scale
		// change.
		_tokenService.RefreshComponentDefaults(FxComponentThemeTokens.MetricTokens.Select(token => token.FallbackMetricKey), false);
	}

	/// <summary>
	/// 设置数字类型的非颜色 Token。
	/// </summary>
	public void SetMetricToken(string resourceKey, double value) => _tokenService.SetMetricToken(resourceKey, value);

	/// <summary>
	/// 设置字体族 Token，不影响全局字体服务。
	/// </summary>
	public void SetFontFamilyToken(string resourceKey, string fontFamily) => _tokenService.SetFontFamilyToken(resourceKey, fontFamily);

	/// <summary>
	/// 设置字符串 Token。
	/// </summary>
	public void SetStringToken(string resourceKey, string value) => _tokenService.SetStringToken(resourceKey, value);

	/// <summary>
	/// 设置颜色 Token，并刷新关联画刷。
	/// </summary>
	public void SetColorToken(string colorResourceKey, Avalonia.Media.Color color, string? brushResourceKey = null)
		=> _tokenService.SetColorToken(colorResourceKey, color, brushResourceKey, refreshResources: true);

	/// <summary>
	/// 设置颜色 Token，可选择是否刷新画刷和通知调用方。
	/// </summary>
	public void SetColorToken(string colorResourceKey, Avalonia.Media.Color color, string? brushResourceKey, bool refreshResources)
		=> _tokenService.SetColorToken(colorResourceKey, color, brushResourceKey, refreshResources);

	/// <summary>
	/// 移除单个 Token 覆盖并恢复当前主题原始资源。
	/// </summary>
	public bool RemoveTokenOverride(string resourceKey) => _tokenService.RemoveOverride(resourceKey);

	/// <summary>
	/// 移除颜色 Token 覆盖，可同时恢复关联画刷。
	/// </summary>
	public bool RemoveColorTokenOverride(string colorResourceKey, string? brushResourceKey = null)
		=> _tokenService.RemoveColorOverride(colorResourceKey, brushResourceKey);

	/// <summary>
	/// 清空全部 Token 覆盖。
	/// </summary>
	public void ClearTokenOverrides() => _tokenService.ClearOverrides();

	/// <summary>
	/// 将 Theme、Font、Token 资源容器重新放回 Application 合并资源顶部。
	/// </summary>
	public void EnsureManagedResourcePriority(Avalonia.Application application)
	{
		if (application is null)
		{
			throw new ArgumentNullException(nameof(application));
		}

		// Silently ignores any application other than the attached one.
		if (!ReferenceEquals(_application, application))
		{
			return;
		}

		// Removing and re-adding moves the three hosts to the end of the merged list, in theme,
		// font, token order, after anything added since Initialize.
		application.Resources ??= new ResourceDictionary();
		var merged = application.Resources.MergedDictionaries;
		merged.Remove(_themeService.Host);
		merged.Remove(_fontService.Host);
		merged.Remove(_tokenService.Host);
		EnsureApplicationResources(application);
		// Component defaults fall back to the metric resources added beside the hosts (the
		// installer's Drawings and Fonts), so they are refreshed now, as a theme switch would.
		_tokenService.RefreshComponentDefaults(null, false);
		Themes.NotifyResourcesChanged();
	}

	private void EnsureApplicationResources(Avalonia.Application application)
	{
		application.Resources ??= new ResourceDictionary();
		var merged = application.Resources.MergedDictionaries;
		EnsureHostDictionary(merged, _themeService.Host);
		EnsureHostDictionary(merged, _fontService.Host);
		EnsureHostDictionary(merged, _tokenService.Host);
	}

	private void DetachApplicationResources(Avalonia.Application application)
	{
		// An application without resources has nothing to detach.
		if (application.Resources is not { } resources)
		{
			return;
		}

		var merged = resources.MergedDictionaries;
		merged.Remove(_themeService.Host);
		merged.Remove(_fontService.Host);
		merged.Remove(_tokenService.Host);
	}

	/// <summary>
	/// Appends only when this instance is absent, so repeated calls never duplicate a host.
	/// </summary>
	private static void EnsureHostDictionary(IList<IResourceProvider> merged, ResourceDictionary resourceDictionary)
	{
		if (!merged.Contains(resourceDictionary))
		{
			merged.Add(resourceDictionary);
		}
	}
}

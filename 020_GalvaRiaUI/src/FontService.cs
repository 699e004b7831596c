/*
 * Keeps the base sizes of named font resources, a global scale factor and two font families, and
 * publishes them as scaled values in one resource dictionary that other code merges into the
 * application. Every setter checks its input, updates state under a shared lock, then calls Apply.
 * Apply copies that state, clears the dictionary and refills it, then asks the shared hub for a
 * resource refresh and a font-changed event. Line heights and weights come from fixed tables: line
 * heights follow the scale, weights do not.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.UI;

internal sealed class FontService
{
	/// <summary>
	/// A comma-separated fallback list; FontFamily receives the whole string, and later names serve
	/// when earlier ones are not found.
	/// </summary>
	public const string DefaultFontFamilyValue = "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif";

	public const string JALSAVANJinRongTiFontFamilyValue =
		"avares://GalvaRia.UI/Assets/Fonts/JALSAVANJinRongTi#JALSAVAN JinRongTi, Microsoft YaHei UI, PingFang SC, Segoe UI, Arial, sans-serif";

	/// <summary>
	/// SetFontScale clamps into this range instead of throwing: 0.5 becomes 0.75 and 3 becomes 2.0.
	/// </summary>
	private const double MinFontScale = 0.75;
	private const double MaxFontScale = 2.0;

	/// <summary>
	/// Keys compare case-insensitively here and in every copy made from this table, so a key
	/// differing only in case replaces an entry rather than adding one.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, double> DefaultFontSizes
		= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
		{
			[FontKeys.Xxs] = 9.0,
			[FontKeys.Smallest] = 10.0,
			[FontKeys.Micro] = 11.0,
			[FontKeys.Smaller] = 12.0,
			[FontKeys.Small] = 13.0,
			[FontKeys.Normal] = 13.0,
			[FontKeys.IndicatorText] = 14.0,
			[FontKeys.Medium] = 15.0,
			[FontKeys.Big] = 16.0,
			[FontKeys.Large] = 17.0,
			[FontKeys.Bigger] = 16.0,
			[FontKeys.Biggest] = 24.0,
		};

	/// <summary>
	/// Not editable; Apply scales every entry, so Height24 at scale 1.25 is published as 30.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, double> DefaultLineHeights
		= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
		{
			[LineHeightKeys.Height9] = 9.0,
			[LineHeightKeys.Height10] = 10.0,
			[LineHeightKeys.Height12] = 12.0,
			[LineHeightKeys.Height14] = 14.0,
			[LineHeightKeys.Height15] = 15.0,
			[LineHeightKeys.Height16] = 16.0,
			[LineHeightKeys.Height18] = 18.0,
			[LineHeightKeys.Height20] = 20.0,
			[LineHeightKeys.Height24] = 24.0,
			[LineHeightKeys.Height36] = 36.0,
		};

	/// <summary>
	/// Published unscaled, as plain numbers, on every Apply.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, double> DefaultFontWeights
		= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
		{
			[FontWeightKeys.Normal] = 400.0,
			[FontWeightKeys.Medium] = 500.0,
			[FontWeightKeys.SemiBold] = 600.0,
			[FontWeightKeys.Bold] = 700.0,
		};

	/// <summary>
	/// Mutable copy of the defaults. Only ResetBaseFontSize removes keys, and only keys absent from
	/// the defaults, so every default key stays present; Apply's alias lookups rely on that.
	/// </summary>
	private readonly Dictionary<string, double> _baseFontSizes;
	private readonly NotificationHub _hub;
	/// <summary>
	/// One instance for the service's lifetime; Apply clears and refills it in place, so a
	/// reference already merged elsewhere stays valid.
	/// </summary>
	private readonly ResourceDictionary _host = new();
	/// <summary>
	/// Guards the family fields, the scale and _baseFontSizes; _host itself is written outside this
	/// lock.
	/// </summary>
	private readonly object _sync = new();
	private string _currentFontFamilyValue = DefaultFontFamilyValue;
	private string _currentJALSAVANJinRongTiFontFamilyValue = JALSAVANJinRongTiFontFamilyValue;

	/// <summary>
	/// Leaves Host empty; someone must call Apply before the dictionary holds any resource.
	/// </summary>
	public FontService(NotificationHub hub)
	{
		_hub = hub;
		_baseFontSizes = new Dictionary<string, double>(DefaultFontSizes, StringComparer.OrdinalIgnoreCase);
		CurrentFontFamily = new FontFamily(_currentFontFamilyValue);
		CurrentJALSAVANJinRongTiFontFamily = new FontFamily(_currentJALSAVANJinRongTiFontFamilyValue);
		FontScale = 1.0;
	}

	public ResourceDictionary Host => _host;

	public FontFamily CurrentFontFamily { get; private set; }

	public string CurrentFontFamilyValue => _currentFontFamilyValue;

	public FontFamily CurrentJALSAVANJinRongTiFontFamily { get; private set; }

	public string CurrentJALSAVANJinRongTiFontFamilyValue => _currentJALSAVANJinRongTiFontFamilyValue;

	public double FontScale { get; private set; }

	public void SetFontFamily(string fontFamily)
	{
		if (string.IsNullOrWhiteSpace(fontFamily))
		{
			throw new ArgumentException("字体不能为空。", nameof(fontFamily));
		}

		lock (_sync)
		{
			_currentFontFamilyValue = fontFamily;
			CurrentFontFamily = new FontFamily(fontFamily);
		}

		Apply(refreshResources: true, notify: true);
	}

	public void SetFontFamily(FontFamily fontFamily)
	{
		if (fontFamily is null)
		{
			throw new ArgumentNullException(nameof(fontFamily));
		}

		lock (_sync)
		{
			CurrentFontFamily = fontFamily;
			// The stored string is FontFamily.ToString() of the given object, not text the caller
			// typed.
			_currentFontFamilyValue = fontFamily.ToString();
		}

		Apply(refreshResources: true, notify: true);
	}

	public void SetJALSAVANJinRongTiFontFamily(string fontFamily)
	{
		if (string.IsNullOrWhiteSpace(fontFamily))
		{
			throw new ArgumentException("同花顺金融体字体不能为空。", nameof(fontFamily));
		}

		lock (_sync)
		{
			_currentJALSAVANJinRongTiFontFamilyValue = fontFamily;
			CurrentJALSAVANJinRongTiFontFamily = new FontFamily(fontFamily);
		}

		Apply(refreshResources: true, notify: true);
	}

	public void SetJALSAVANJinRongTiFontFamily(FontFamily fontFamily)
	{
		if (fontFamily is null)
		{
			throw new ArgumentNullException(nameof(fontFamily));
		}

		lock (_sync)
		{
			CurrentJALSAVANJinRongTiFontFamily = fontFamily;
			_currentJALSAVANJinRongTiFontFamilyValue = fontFamily.ToString();
		}

		Apply(refreshResources: true, notify: true);
	}

	public void SetFontScale(double scale)
	{
		// NaN would slip through both clamping comparisons unchanged, since every comparison with
		// it is false, so invalid numbers are rejected up front.
		if (double.IsNaN(scale) || double.IsInfinity(scale))
		{
			throw new ArgumentOutOfRangeException(nameof(scale), "字号缩放必须是有效数字。");
		}

		if (scale < MinFontScale)
		{
			scale = MinFontScale;
		}
		else if (scale > MaxFontScale)
		{
			scale = MaxFontScale;
		}

		lock (_sync)
		{
			FontScale = scale;
		}

		Apply(refreshResources: true, notify: true);
	}

	public void SetBaseFontSize(string fontKey, double fontSize)
	{
		if (string.IsNullOrWhiteSpace(fontKey))
		{
			throw new ArgumentException("字体资源键不能为空。", nameof(fontKey));
		}

		if (fontSize <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(fontSize), "字体大小必须大于 0。");
		}

		lock (_sync)
		{
			// Any non-blank key is accepted, including keys outside the defaults; Apply publishes
			// those alongside the defaults.
			_baseFontSizes[fontKey] = fontSize;
		}

		Apply(refreshResources: true, notify: true);
	}

	public void ResetBaseFontSize(string fontKey)
	{
		if (string.IsNullOrWhiteSpace(fontKey))
		{
			return;
		}

		lock (_sync)
		{
			// A default key is restored to its default value; a custom key is dropped, so Apply
			// stops publishing it.
			if (DefaultFontSizes.TryGetValue(fontKey, out var defaultSize))
			{
				_baseFontSizes[fontKey] = defaultSize;
			}
			else
			{
				_baseFontSizes.Remove(fontKey);
			}
		}

		Apply(refreshResources: true, notify: true);
	}

	public void ResetBaseFontSizes()
	{
		lock (_sync)
		{
			// Clearing first discards every custom key, leaving exactly the default set.
			_baseFontSizes.Clear();
			foreach (var (key, value) in DefaultFontSizes)
			{
				_baseFontSizes[key] = value;
			}
		}

		Apply(refreshResources: true, notify: true);
	}

	/// <summary>
	/// Passing false for both flags fills the dictionary silently, as ThemeManager does during
	/// first initialization.
	/// </summary>
	public void Apply(bool refreshResources, bool notify)
	{
		double scale;
		FontFamily fontFamily;
		FontFamily jalsaVanJinRongTiFontFamily;
		Dictionary<string, double> fontSizes;
		lock (_sync)
		{
			scale = FontScale;
			fontFamily = CurrentFontFamily;
			jalsaVanJinRongTiFontFamily = CurrentJALSAVANJinRongTiFontFamily;
			// A copy taken under the lock, so the rebuild below works on consistent values without
			// holding the lock.
			fontSizes = new Dictionary<string, double>(_baseFontSizes, StringComparer.OrdinalIgnoreCase);
		}

		// Clearing first removes keys dropped since the last rebuild.
		_host.Clear();
		foreach (var (key, value) in fontSizes)
		{
			_host[key] = Scale(value, scale);
		}

		foreach (var (key, value) in DefaultLineHeights)
		{
			_host[key] = Scale(value, scale);
		}

		foreach (var (key, value) in DefaultFontWeights)
		{
			_host[key] = value;
		}

		// Aliases mirror some named sizes: with Xxs at 9 and scale 1.25, both the Xxs key and
		// font-size.xxs hold 11.25. The indexer would throw on a missing key, which the base-size
		// rule above rules out.
		_host["font-size.xxs"] = Scale(fontSizes[FontKeys.Xxs], scale);
		_host["font-size.xs"] = Scale(fontSizes[FontKeys.Smallest], scale);
		_host["font-size.sm"] = Scale(fontSizes[FontKeys.Smaller], scale);
		_host["font-size.md"] = Scale(fontSizes[FontKeys.Normal], scale);
		_host["font-size.lg"] = Scale(fontSizes[FontKeys.Bigger], scale);
		_host["font-size.display"] = Scale(fontSizes[FontKeys.Biggest], scale);
		_host[FontKeys.Family] = fontFamily;
		_host[FontKeys.JALSAVANJinRongTi] = jalsaVanJinRongTiFontFamily;
		_host[FontKeys.FontWeight] = FontWeight.Normal;
		// The effective scale is itself published as a resource.
		_host["FontSize.Scale"] = scale;

		// The refresh request precedes the font event; while the hub is deferred, both are only
		// recorded.
		if (refreshResources)
		{
			_hub.RequestRefresh();
		}

		if (notify)
		{
			_hub.RaiseFontChanged();
		}
	}

	/// <summary>
	/// Rounds to two decimals with midpoints away from zero: 13 at 1.25 gives 16.25, and 9 at 0.75
	/// gives 6.75.
	/// </summary>
	private static double Scale(double baseSize, double scale)
		=> Math.Round(baseSize * scale, 2, MidpointRounding.AwayFromZero);
}

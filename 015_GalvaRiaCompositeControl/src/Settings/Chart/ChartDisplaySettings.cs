/*
 * Keeps one shared settings instance per resolved account key and reloads it from that account's
 * JSON file whenever the key changes. When no key resolves, it falls back to an unbound in-memory
 * instance. Load reads the JSON with enums as names, restores a missing period list, normalizes
 * candle styles and rewrites the file if normalization changed anything. Save normalizes, writes
 * through a temporary file that then replaces the target, and raises the static Changed event even
 * when the write failed. Clone and CopyFrom deep-copy the period list and the style dictionary, so
 * copies share no mutable collections with the shared instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Models;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Settings.Chart;

/// <summary>
/// Chart display settings persisted under the current logged-in account.
/// </summary>
/// <remarks>The instance follows the current account key and migrates invalid candle style data on load.</remarks>
public sealed class ChartDisplaySettings
{
    /// <summary>
    /// Holds the same text as the LastPriceLineColorKey initializer, which repeats the literal
    /// instead of referring to this constant, so changing one leaves the other as it is.
    /// </summary>
    public const string DefaultLastPriceLineBrushKey = "Brush.Cyan5";

    /// <summary>
    /// Account whose file Persist writes to. When this is empty on a bound instance,
    /// TryGetConfigFilePath resolves the key at save time.
    /// </summary>
    private string _storageAccountKey = string.Empty;

    public bool ShowCrosshair { get; set; } = true;
    public bool HideCrosshairOnChartClick { get; set; }

    public QuoteGridScrollMode QuoteGridScrollMode { get; set; }

    public bool EnableTrendZoomMemory { get; set; } = true; // true = remember zoom in trend chart; false = reset to default on page load
    public bool EnableCandleZoomMemory { get; set; } = true; // true = remember zoom in candle chart; false = reset to default on page load

    // --- Rise/Fall coloring ---
    public RiseFallModeType RiseFallMode { get; set; } // RED_UP_GREEN_DOWN = Taiwan convention (red=up, green=down); GREEN_UP_RED_DOWN = Western convention

    public bool ConfirmCrossPeriodDrawingDeletion { get; set; } = true; // true = show a confirmation dialog before deleting a cross-period drawing
    public DrawingCrossPeriodRangeMode CrossPeriodDrawingRangeMode { get; set; }
    public DrawingCrossPeriodFixedRange CrossPeriodDrawingFixedRange { get; set; }
    /// <summary>
    /// Spread into a new list so each instance owns its own keys and editing them never touches the
    /// static default.
    /// </summary>
    public List<string> CrossPeriodDrawingVisiblePeriodKeys { get; set; } = [.. DefaultCrossPeriodVisiblePeriodKeys];

    /// <summary>
    /// Has no initializer, so a freshly created instance holds null here until it is assigned or
    /// loaded.
    /// </summary>
    public string CrosshairBrushKey { get; set; }
    public DrawingDashStyle CrosshairDashStyle { get; set; } = DrawingDashStyle.Dotted1;
    public double CrosshairLineWidth { get; set; } = 1.0;
    public double CrosshairOpacity { get; set; } = 0.8;
    public bool ShowPreCloseLine { get; set; } // Show the pre-close reference line on candle charts
    public bool ShowLimitUpLine { get; set; } = true;       // Show the taiwan daily high-limit reference line on charts
    public bool ShowLimitDownLine { get; set; } = true;       // Show the taiwan daily low-limit reference line on charts
    public bool ShowAveragePriceLine { get; set; } = true;
    public bool ShowTrendHorizontalGridLines { get; set; } = true;
    public bool ShowTrendVerticalGridLines { get; set; } = true;
    public string? TrendLineColorHex { get; set; }
    public string? TrendAreaColor { get; set; }
    public bool ShowLastPriceLine { get; set; }
    public string LastPriceLineColorKey { get; set; } = "Brush.Cyan5";
    public double LastPriceLineWidth { get; set; } = 1.0;
    public DrawingDashStyle LastPriceLineDashStyle { get; set; } = DrawingDashStyle.Dotted1;
    public double LastPriceLineOpacity { get; set; } = 1.0;
    public bool ShowCandleHorizontalGridLines { get; set; } = true;
    public bool ShowCandleVerticalGridLines { get; set; }
    public bool ShowCandleTradingDayDivider { get; set; } = true;
    public bool ShowCandleCountdown { get; set; } = true;
    public CandleDisplayType CurrentCandleDisplayType { get; set; }
    public TrendCoordType TrendCoordType { get; set; } // Arithmetic = plain difference baseline; Logarithmic = log y-axis
    public YAxisCoordinateType KLineCoordType { get; set; } // Arithmetic = plain OHLC; Logarithmic = y-axis rendered in ln(p), ratio-proportional.
    public AxisPosition KLineAxisPosition { get; set; } = AxisPosition.Right;
    public bool KLineAxisFlipped { get; set; } // Reverses only the K-line price scale.
    public bool SubChartAxisFlipped { get; set; } // Reverses only the sub-chart price scale.
    /// <summary>
    /// Normalization removes any entry whose style becomes empty, so only display types with
    /// remaining overrides stay in the dictionary.
    /// </summary>
    public Dictionary<CandleDisplayType, CandleStyleSetting> CandleStyles { get; set; } = new(); // Per-display-type style.

    /// <summary>Default colour brush keys; resolved when the color is not overridden.</summary>
    public static class CandleStyleDefaults
    {
        public const string RiseBrushKey = "Brush.DataRise";
        public const string FallBrushKey = "Brush.DataFall";
        public const string LineBrushKey = "Brush.DataTrendLine";
        public const string ReferenceBrushKey = "Brush.TextTertiary";
    }

    /// <summary>
    /// Keys are QuoteCycleType member names as strings. They serve as the property default and
    /// replace a null list after loading.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultCrossPeriodVisiblePeriodKeys =
    [
        nameof(QuoteCycleType.S5),
        nameof(QuoteCycleType.S10),
        nameof(QuoteCycleType.S15),
        nameof(QuoteCycleType.S30),
        nameof(QuoteCycleType.M1),
        nameof(QuoteCycleType.M3),
        nameof(QuoteCycleType.M5),
        nameof(QuoteCycleType.M10),
        nameof(QuoteCycleType.M15),
        nameof(QuoteCycleType.M30),
        nameof(QuoteCycleType.M60),
        nameof(QuoteCycleType.DAY),
        nameof(QuoteCycleType.WEEK),
        nameof(QuoteCycleType.MONTH),
        nameof(QuoteCycleType.SEAS),
        nameof(QuoteCycleType.YEAR)
    ];

    /// <summary>
    /// Copies each property by hand, so a new property must also be added here and in CopyFrom or
    /// it resets to its default. The account key and unbound flag are not copied: a clone starts
    /// with an empty key and is bound, so saving it resolves the current account when it is saved.
    /// </summary>
    public ChartDisplaySettings Clone()
    {
        var clone = new ChartDisplaySettings
        {
            HideCrosshairOnChartClick = HideCrosshairOnChartClick,
            ShowCrosshair = ShowCrosshair,
            EnableTrendZoomMemory = EnableTrendZoomMemory,
            EnableCandleZoomMemory = EnableCandleZoomMemory,
            RiseFallMode = RiseFallMode,
            QuoteGridScrollMode = QuoteGridScrollMode,
            ConfirmCrossPeriodDrawingDeletion = ConfirmCrossPeriodDrawingDeletion,
            CrossPeriodDrawingRangeMode = CrossPeriodDrawingRangeMode,
            CrossPeriodDrawingFixedRange = CrossPeriodDrawingFixedRange,
            CrossPeriodDrawingVisiblePeriodKeys = [.. CrossPeriodDrawingVisiblePeriodKeys],
            CrosshairBrushKey = CrosshairBrushKey,
            CrosshairDashStyle = CrosshairDashStyle,
            CrosshairLineWidth = CrosshairLineWidth,
            CrosshairOpacity = CrosshairOpacity,
            ShowPreCloseLine = ShowPreCloseLine,
            ShowLimitUpLine = ShowLimitUpLine,
            ShowLimitDownLine = ShowLimitDownLine,
            ShowAveragePriceLine = ShowAveragePriceLine,
            ShowTrendHorizontalGridLines = ShowTrendHorizontalGridLines,
            ShowTrendVerticalGridLines = ShowTrendVerticalGridLines,
            TrendLineColorHex = TrendLineColorHex,
            TrendAreaColor = TrendAreaColor,
            ShowLastPriceLine = ShowLastPriceLine,
            LastPriceLineColorKey = LastPriceLineColorKey,
            LastPriceLineWidth = LastPriceLineWidth,
            LastPriceLineDashStyle = LastPriceLineDashStyle,
            LastPriceLineOpacity = LastPriceLineOpacity,
            ShowCandleHorizontalGridLines = ShowCandleHorizontalGridLines,
            ShowCandleVerticalGridLines = ShowCandleVerticalGridLines,
            ShowCandleTradingDayDivider = ShowCandleTradingDayDivider,
            ShowCandleCountdown = ShowCandleCountdown,
            CurrentCandleDisplayType = CurrentCandleDisplayType,
            TrendCoordType = TrendCoordType,
            KLineCoordType = KLineCoordType,
            KLineAxisPosition = KLineAxisPosition,
            KLineAxisFlipped = KLineAxisFlipped,
            SubChartAxisFlipped = SubChartAxisFlipped
        };

        // Each style is cloned, so editing the clone's styles leaves the source unchanged.
        foreach (var entry in CandleStyles)
        {
            clone.CandleStyles[entry.Key] = entry.Value.Clone();
        }

        return clone;
    }

    /// <summary>
    /// Overwrites these settings with other's values but keeps this instance's own account key and
    /// unbound flag. It neither saves nor raises Changed.
    /// </summary>
    public void CopyFrom(ChartDisplaySettings other)
    {
        HideCrosshairOnChartClick = other.HideCrosshairOnChartClick;
        ShowCrosshair = other.ShowCrosshair;
        EnableTrendZoomMemory = other.EnableTrendZoomMemory;
        EnableCandleZoomMemory = other.EnableCandleZoomMemory;
        RiseFallMode = other.RiseFallMode;
        QuoteGridScrollMode = other.QuoteGridScrollMode;
        ConfirmCrossPeriodDrawingDeletion = other.ConfirmCrossPeriodDrawingDeletion;
        CrossPeriodDrawingRangeMode = other.CrossPeriodDrawingRangeMode;
        CrossPeriodDrawingFixedRange = other.CrossPeriodDrawingFixedRange;
        CrossPeriodDrawingVisiblePeriodKeys = [.. other.CrossPeriodDrawingVisiblePeriodKeys];
        CrosshairBrushKey = other.CrosshairBrushKey;
        CrosshairDashStyle = other.CrosshairDashStyle;
        CrosshairLineWidth = other.CrosshairLineWidth;
        CrosshairOpacity = other.CrosshairOpacity;
        ShowPreCloseLine = other.ShowPreCloseLine;
        ShowLimitUpLine = other.ShowLimitUpLine;
        ShowLimitDownLine = other.ShowLimitDownLine;
        ShowAveragePriceLine = other.ShowAveragePriceLine;
        ShowTrendHorizontalGridLines = other.ShowTrendHorizontalGridLines;
        ShowTrendVerticalGridLines = other.ShowTrendVerticalGridLines;
        TrendLineColorHex = other.TrendLineColorHex;
        TrendAreaColor = other.TrendAreaColor;
        ShowLastPriceLine = other.ShowLastPriceLine;
        LastPriceLineColorKey = other.LastPriceLineColorKey;
        LastPriceLineWidth = other.LastPriceLineWidth;
        LastPriceLineDashStyle = other.LastPriceLineDashStyle;
        LastPriceLineOpacity = other.LastPriceLineOpacity;
        ShowCandleHorizontalGridLines = other.ShowCandleHorizontalGridLines;
        ShowCandleVerticalGridLines = other.ShowCandleVerticalGridLines;
        ShowCandleTradingDayDivider = other.ShowCandleTradingDayDivider;
        ShowCandleCountdown = other.ShowCandleCountdown;
        CurrentCandleDisplayType = other.CurrentCandleDisplayType;
        TrendCoordType = other.TrendCoordType;
        KLineCoordType = other.KLineCoordType;
        KLineAxisPosition = other.KLineAxisPosition;
        KLineAxisFlipped = other.KLineAxisFlipped;
        SubChartAxisFlipped = other.SubChartAxisFlipped;
        // Cleared first so that display types absent from other are removed rather than kept.
        CandleStyles.Clear();
        foreach (var entry in other.CandleStyles)
        {
            CandleStyles[entry.Key] = entry.Value.Clone();
        }
    }

    /// <summary>
    /// Load and save share these options, so enum values are written and read back as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly object _lock = new();
    private static ChartDisplaySettings? _instance;
    /// <summary>
    /// Key that the current _instance was built for. An empty string means it is the unbound
    /// instance.
    /// </summary>
    private static string _loadedAccountKey = string.Empty;

    // Unbound instances never resolve an account and never write a settings file.
    private bool _isUnbound;

    public static ChartDisplaySettings Instance
    {
        get
        {
            // The key is resolved on every read, so a login, logout or account switch replaces the
            // shared object on the next access. Callers that hold an older reference keep the old
            // object.
            var currentAccountKey = TryGetCurrentAccountKey();
            if (_instance == null || !string.Equals(_loadedAccountKey, currentAccountKey, StringComparison.Ordinal))
            {
                lock (_lock)
                {
                    // Rechecked inside the lock so that threads which all saw a stale key load
                    // only once.
                    if (_instance == null || !string.Equals(_loadedAccountKey, currentAccountKey, StringComparison.Ordinal))
                    {
                        // Example: with no resolved identity the key is "" and an unbound instance
                        // results. After login, the next read sees a non-empty key that differs
                        // from "", loads that account's file and replaces the instance.
                        _instance = currentAccountKey.Length == 0 ? CreateUnbound() : Load(currentAccountKey);
                        _loadedAccountKey = currentAccountKey;
                    }
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Static, so subscribers hear changes raised through any instance, including one that has
    /// since been replaced by an account switch.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Raises the shared chart-display Changed event.
    /// </summary>
    public void NotifyChanged()
    {
        Changed?.Invoke();
    }

    public void Save()
    {
        Persist(broadcastChange: true);
    }

    /// <summary>
    /// Exceptions from normalizing or writing are logged and swallowed. Changed is still raised
    /// when requested, so listeners refresh even if no file was written.
    /// </summary>
    private void Persist(bool broadcastChange)
    {
        try
        {
            // Runs before serializing so that cleared colors and empty styles are never saved.
            NormalizeCandleStylesForCurrentSchema();

            var filePath = TryGetConfigFilePath();
            // A null path means the instance is unbound or no account resolves. Nothing is
            // written, but the event below still fires.
            if (filePath is not null)
            {
                var dir = Path.GetDirectoryName(filePath) ?? "";
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // The full JSON goes to a ".tmp" sibling first, so a failure while writing leaves
                // the previous file in place. Only after that is the old file deleted and the new
                // one moved over it.
                var tempFilePath = filePath + ".tmp";
                var json = JsonHelper.SerializeObjectByModel(this, JsonOpts);
                File.WriteAllText(tempFilePath, json);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                File.Move(tempFilePath, filePath);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ChartDisplaySettings] Save failed: {ex}");
        }

        if (broadcastChange)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Any exception while reading, parsing or rewriting is logged and yields default settings for
    /// the account instead of propagating out of Instance.
    /// </summary>
    private static ChartDisplaySettings Load(string accountKey)
    {
        try
        {
            var filePath = AppPaths.GetChartDisplaySettingsPath(accountKey);
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                var loaded = JsonHelper.DeserializeObjectByString<ChartDisplaySettings>(json, JsonOpts);
                // A null result from deserializing falls back to defaults tied to this account.
                var settings = loaded ?? CreateForAccount(accountKey);
                // Set after deserializing because the key is a private field and is not restored
                // from the JSON.
                settings._storageAccountKey = accountKey;
                // Restores the default period list when the loaded value is null.
                settings.CrossPeriodDrawingVisiblePeriodKeys ??= [.. DefaultCrossPeriodVisiblePeriodKeys];
                // Rewrites the file at once when stored styles needed cleaning, without raising
                // Changed, because this runs inside Instance while the lock is held.
                if (settings.NormalizeCandleStylesForCurrentSchema())
                {
                    settings.Persist(broadcastChange: false);
                }
                return settings;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ChartDisplaySettings] Load failed: {ex}");
        }
        // Reached when the file does not exist or loading threw.
        return CreateForAccount(accountKey);
    }

    private static ChartDisplaySettings CreateForAccount(string accountKey)
    {
        return new ChartDisplaySettings
        {
            _storageAccountKey = accountKey
        };
    }

    private static ChartDisplaySettings CreateUnbound()
    {
        return new ChartDisplaySettings
        {
            _storageAccountKey = string.Empty,
            _isUnbound = true
        };
    }

    /// <summary>
    /// Returns null for an unbound instance. A bound instance with an empty key resolves the
    /// current account here and keeps that key, so later saves keep going to that account's file.
    /// </summary>
    private string? TryGetConfigFilePath()
    {
        if (_isUnbound)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(_storageAccountKey))
        {
            _storageAccountKey = TryGetCurrentAccountKey();
        }

        return string.IsNullOrWhiteSpace(_storageAccountKey)
            ? null
            : AppPaths.GetChartDisplaySettingsPath(_storageAccountKey);
    }

    private static string TryGetCurrentAccountKey()
    {
        return CurrentUserStorageIdentity.TryResolve(out var accountKey)
            ? accountKey
            : string.Empty;
    }

    /// <summary>
    /// Returns true when any color was cleared or any empty style was removed, which tells Load to
    /// rewrite the file. A null dictionary from the JSON is replaced by an empty one first.
    /// </summary>
    private bool NormalizeCandleStylesForCurrentSchema()
    {
        CandleStyles ??= [];
        if (CandleStyles.Count == 0)
        {
            return false;
        }

        var changed = false;
        // Empty entries are collected and removed after the loop because removing from a
        // Dictionary while enumerating it with foreach throws.
        var emptyTypes = new List<CandleDisplayType>();

        foreach (var entry in CandleStyles)
        {
            changed |= NormalizeCandleStyle(entry.Key, entry.Value);
            if (entry.Value.IsEmpty())
            {
                emptyTypes.Add(entry.Key);
            }
        }

        foreach (var emptyType in emptyTypes)
        {
            CandleStyles.Remove(emptyType);
        }

        return changed || emptyTypes.Count > 0;
    }

    /// <summary>
    /// Clears the color overrides that each display type does not keep. Display types not listed in
    /// the switch are left unchanged. Example: for AreaMap the body-up, wick, line, area-fill and
    /// all baseline colors are cleared, which leaves body-down and border colors.
    /// </summary>
    private static bool NormalizeCandleStyle(CandleDisplayType type, CandleStyleSetting style)
    {
        var changed = false;
        switch (type)
        {
            case CandleDisplayType.American:
                changed |= ClearColor(() => style.BodyUpColor, value => style.BodyUpColor = value);
                changed |= ClearColor(() => style.LineColor, value => style.LineColor = value);
                changed |= ClearColor(() => style.AreaFillColor, value => style.AreaFillColor = value);
                changed |= ClearBaseLineColors(style);
                break;
            case CandleDisplayType.CloseLine:
                changed |= ClearColor(() => style.LineColor, value => style.LineColor = value);
                changed |= ClearColor(() => style.AreaFillColor, value => style.AreaFillColor = value);
                changed |= ClearBaseLineColors(style);
                break;
            case CandleDisplayType.AreaMap:
                changed |= ClearColor(() => style.BodyUpColor, value => style.BodyUpColor = value);
                changed |= ClearColor(() => style.WickUpColor, value => style.WickUpColor = value);
                changed |= ClearColor(() => style.WickDownColor, value => style.WickDownColor = value);
                changed |= ClearColor(() => style.LineColor, value => style.LineColor = value);
                changed |= ClearColor(() => style.AreaFillColor, value => style.AreaFillColor = value);
                changed |= ClearBaseLineColors(style);
                break;
            // BaseLine keeps only LineColor and AreaFillColor among these colors; every body,
            // border, wick and baseline color is cleared.
            case CandleDisplayType.BaseLine:
                changed |= ClearBodyBorderWickColors(style);
                changed |= ClearBaseLineColors(style);
                break;
        }

        return changed;
    }

    private static bool ClearBodyBorderWickColors(CandleStyleSetting style)
    {
        var changed = false;
        changed |= ClearColor(() => style.BodyUpColor, value => style.BodyUpColor = value);
        changed |= ClearColor(() => style.BodyDownColor, value => style.BodyDownColor = value);
        changed |= ClearColor(() => style.BorderUpColor, value => style.BorderUpColor = value);
        changed |= ClearColor(() => style.BorderDownColor, value => style.BorderDownColor = value);
        changed |= ClearColor(() => style.WickUpColor, value => style.WickUpColor = value);
        changed |= ClearColor(() => style.WickDownColor, value => style.WickDownColor = value);
        return changed;
    }

    private static bool ClearBaseLineColors(CandleStyleSetting style)
    {
        var changed = false;
        changed |= ClearColor(() => style.BaseLineTopLineColor, value => style.BaseLineTopLineColor = value);
        changed |= ClearColor(() => style.BaseLineBottomLineColor, value => style.BaseLineBottomLineColor = value);
        changed |= ClearColor(() => style.BaseLineTopFillColor, value => style.BaseLineTopFillColor = value);
        changed |= ClearColor(() => style.BaseLineBottomFillColor, value => style.BaseLineBottomFillColor = value);
        changed |= ClearColor(() => style.BaseLineReferenceColor, value => style.BaseLineReferenceColor = value);
        return changed;
    }

    /// <summary>
    /// Always sets the value to null but reports a change only when a non-empty string was held. An
    /// empty string becomes null without counting, so on its own it causes no rewrite unless the
    /// style then turns empty and is removed.
    /// </summary>
    private static bool ClearColor(Func<string?> getter, Action<string?> setter)
    {
        if (string.IsNullOrEmpty(getter()))
        {
            setter(null);
            return false;
        }

        setter(null);
        return true;
    }
}

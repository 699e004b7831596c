/*
 * Holds one line style per TradeLineKind in memory, loads the styles from a JSON settings file on
 * construction and writes the whole map back after each change. Reads and writes go through the
 * _gate lock; Set normalizes the incoming style before storing it, and ResetDefaults swaps in a
 * fresh default map. Changed is raised after the lock is released, so handlers run without holding
 * _gate. A file that is missing or fails validation for any kind is ignored and the defaults are
 * used.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Util;
using GalvaRia.UI;
using GalvaRia.Business.Paths;

namespace GalvaRia.Business.TradeLines;

public sealed class TradeLineStyleService : ITradeLineStyleService
{
    private const string OrderPreviewDefaultColor = "#F5A623";
    private const string PositionCostDefaultColor = "#4A90D9";
    private const string BuyPendingDefaultColor = "#E85D5D";
    private const string SellPendingDefaultColor = "#50B97D";
    private const string ClosePendingDefaultColor = "#8FB6EF";
    private const string TakeProfitDefaultColor = "#E85D5D";
    private const string StopLossDefaultColor = "#50B97D";
    private const string BuyConditionDefaultColor = "#F57C7C";
    private const string SellConditionDefaultColor = "#7CD4A8";
    private const string CloseConditionDefaultColor = "#B088D4";
    private const string ReverseConditionDefaultColor = "#D4A853";

    private readonly string _settingsPath;
    private readonly object _gate = new();
    /// <summary>
    /// ResetDefaults replaces this map wholesale, so every access after construction reads it
    /// inside the lock.
    /// </summary>
    private Dictionary<TradeLineKind, TradeLineStyle> _styles;

    public TradeLineStyleService() : this(AppPaths.GetTradeLineStyleSettingsPath())
    {
    }

    internal TradeLineStyleService(string settingsPath)
    {
        _settingsPath = settingsPath;
        _styles = Load();
    }

    public event Action? Changed;

    public IReadOnlyDictionary<TradeLineKind, TradeLineStyle> GetSnapshot()
    {
        // Copies the map so the returned view does not change with later Set or ResetDefaults
        // calls.
        lock (_gate)
            return new ReadOnlyDictionary<TradeLineKind, TradeLineStyle>(new Dictionary<TradeLineKind, TradeLineStyle>(_styles));
    }

    public TradeLineStyle Get(TradeLineKind kind)
    {
        // The indexer throws KeyNotFoundException for a kind with no entry.
        lock (_gate)
            return _styles[kind];
    }

    public void Set(TradeLineKind kind, TradeLineStyle style)
    {
        var normalized = Normalize(kind, style);
        lock (_gate)
        {
            _styles[kind] = normalized;
            // Saving inside the lock keeps file writes in the same order as the in-memory updates.
            Save();
        }

        Changed?.Invoke();
    }

    public void ResetDefaults()
    {
        lock (_gate)
        {
            _styles = CreateDefaults();
            Save();
        }

        Changed?.Invoke();
    }

    private Dictionary<TradeLineKind, TradeLineStyle> Load()
    {
        var stored = JsonHelper.ReadJsonFileData<Dictionary<TradeLineKind, TradeLineStyle>>(_settingsPath, out var exists);
        // One bad entry discards the whole file; the defaults are not written back until the next
        // Set or ResetDefaults.
        if (!exists || !IsCompleteValidSnapshot(stored))
            return CreateDefaults();

        return new Dictionary<TradeLineKind, TradeLineStyle>(stored!);
    }

    private void Save()
    {
        JsonHelper.SaveJsonFile(_styles, _settingsPath);
    }

    private static TradeLineStyle Normalize(TradeLineKind kind, TradeLineStyle? style)
    {
        // Taken from a fresh default map, so the kind must be one that CreateDefaults lists.
        var fallback = CreateDefaults()[kind];
        if (style is null)
            return fallback;

        // An out-of-range width becomes 2 and an unknown dash becomes Dotted1, not the kind's
        // default; only the colour uses the per-kind default.
        var width = style.Width is 1 or 2 or 3 or 4 ? style.Width : 2;
        var dashStyle = Enum.IsDefined(style.DashStyle) ? style.DashStyle : DrawingDashStyle.Dotted1;
        var color = IsValidColor(style.Color) ? style.Color : fallback.Color;
        // Opacity is clamped, so 1.5 becomes 1 and -0.2 becomes 0; the with expression keeps any
        // other property of style.
        return style with
        {
            Color = color,
            Opacity = Math.Clamp(style.Opacity, 0d, 1d),
            Width = width,
            DashStyle = dashStyle
        };
    }

    private static bool IsCompleteValidSnapshot(Dictionary<TradeLineKind, TradeLineStyle>? stored)
    {
        var expectedKinds = Enum.GetValues<TradeLineKind>();
        // Extra, missing or undefined kinds fail either the count check or the key check.
        if (stored is null || stored.Count != expectedKinds.Length || stored.Keys.Any(kind => !Enum.IsDefined(kind)))
            return false;

        foreach (var kind in expectedKinds)
        {
            if (!stored.TryGetValue(kind, out var style) || style is null)
                return false;
            if (style.Width is not (1 or 2 or 3 or 4))
                return false;
            if (!Enum.IsDefined(style.DashStyle))
                return false;
            if (style.Opacity is < 0 or > 1)
                return false;
            if (!IsValidColor(style.Color))
                return false;
        }

        return true;
    }

    private static bool IsValidColor(string? color)
        => !string.IsNullOrWhiteSpace(color) && (KnownBrushKeys.Contains(color) || Color.TryParse(color, out _));

    /// <summary>
    /// Built once by reflection from the public static string fields of BrushKeys, skipping null or
    /// blank values.
    /// </summary>
    private static readonly HashSet<string> KnownBrushKeys =
        typeof(BrushKeys)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(string))
            .Select(field => field.GetValue(null) as string)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>()
            .ToHashSet(StringComparer.Ordinal);

    private static Dictionary<TradeLineKind, TradeLineStyle> CreateDefaults()
    {
        // Every default shares the same non-colour values and differs only in colour; BuyPending
        // and TakeProfit share a colour, and so do SellPending and StopLoss.
        TradeLineStyle Style(string color) => new(color, 1, 1, DrawingDashStyle.Dotted1, true);

        return new()
        {
            [TradeLineKind.OrderPreview] = Style(OrderPreviewDefaultColor),
            [TradeLineKind.PositionCost] = Style(PositionCostDefaultColor),
            [TradeLineKind.BuyPending] = Style(BuyPendingDefaultColor),
            [TradeLineKind.SellPending] = Style(SellPendingDefaultColor),
            [TradeLineKind.ClosePending] = Style(ClosePendingDefaultColor),
            [TradeLineKind.TakeProfit] = Style(TakeProfitDefaultColor),
            [TradeLineKind.StopLoss] = Style(StopLossDefaultColor),
            [TradeLineKind.BuyCondition] = Style(BuyConditionDefaultColor),
            [TradeLineKind.SellCondition] = Style(SellConditionDefaultColor),
            [TradeLineKind.CloseCondition] = Style(CloseConditionDefaultColor),
            [TradeLineKind.ReverseCondition] = Style(ReverseConditionDefaultColor)
        };
    }
}

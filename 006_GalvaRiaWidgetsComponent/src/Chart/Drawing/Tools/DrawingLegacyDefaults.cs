using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Util;
using GalvaRia.Widgets.Component.Chart.Drawing.Persistence;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Tools;

internal static class DrawingLegacyDefaults
{
    private const string DefaultsFileName = "drawing-defaults.json";
    private const string DefaultOptionsFileName = "drawing-default-options.json";

    private sealed class DrawingDefaultOptions
    {
        public bool ApplyToNewLines { get; set; } = true;
    }

    private const string DefaultLineBrushKey = "Brush.Yellow6";
    private const double DefaultLineOpacity = 1;
    private const double DefaultLineWidth = 1;
    private const double DefaultBackgroundOpacity = 0.15;
    /// <summary>
    /// Number of wave ruler slots, exposed for use outside this class.
    /// </summary>
    internal const int WaveRulerSlotCount = 10;

    private static readonly string[] LegacyMultiLineBrushCycle =
    [
        "Brush.Gold6",
        "Brush.Green6",
        "Brush.Cyan6",
        "Brush.Purple6",
        "Brush.Orange6",
        "Brush.Yellow6",
        "Brush.Blue6",
        "Brush.DarkBlue6",
        "Brush.Red6",
        "Brush.Pink6"
    ];

    /// <summary>
    /// Order matters: built-in defaults reset the item first, then any saved default for this tool
    /// type overwrites them. Swapping the calls would let the built-in values erase the user's
    /// saved look.
    /// </summary>
    public static void ApplyToNewItem(DrawingItem item)
    {
        ApplyBuiltInDefaults(item);
        ApplySavedDefault(item);
    }

    public static void ApplyBuiltInDefaults(DrawingItem item)
    {
        item.Style.LineColor = DefaultLineBrushKey;
        item.Style.LineOpacity = DefaultLineOpacity;
        item.Style.LineWidth = DefaultLineWidth;
        item.Style.DashStyle = DrawingDashStyle.Solid;
        item.Style.BackgroundColor = DefaultLineBrushKey;
        item.Style.BackgroundOpacity = DefaultBackgroundOpacity;
        item.Style.BorderColor = DefaultLineBrushKey;
        item.Style.BorderOpacity = 1;
        item.Style.BorderWidth = 1;
        item.MultiLines = null;
        item.TwoConfig = null;
        // Clearing here makes the built-in pass idempotent: flags from an earlier pass cannot leak
        // into the result.
        item.ExtraAttributes.Clear();

        ApplyTextDefaults(item);
        ApplyShapeDefaults(item);
        ApplyDirectionalDefaults(item);
        ApplyMultiLineDefaults(item);
        ApplyProfitLossDefaults(item);
    }

    public static void SaveDefault(DrawingItem item)
    {
        if (!TryGetDefaultsPath(out var path))
        {
            return;
        }

        // The whole file is read and rewritten, so defaults saved for other tools are kept. An
        // unreadable file loads as empty, and saving then overwrites it with only this entry.
        var defaults = LoadDefaults();
        var cloned = CloneDefaultItem(item);
        // The key is the tool type's numeric value in invariant culture, the same form GetToolKey
        // and ApplySavedDefault use, so saving and loading always agree. A second save for the
        // same tool replaces the earlier entry.
        defaults[((int)item.ToolType).ToString(CultureInfo.InvariantCulture)] = DrawLineLegacyNodeAdapter.ToLineItem(cloned);
        JsonHelper.SaveJsonFile(defaults, path, new JsonSerializerOptions { WriteIndented = true });
    }

    public static bool GetApplyToNewLines(DrawingToolType toolType)
    {
        var options = LoadOptions();
        // A tool with no stored option counts as enabled, matching the property's initial value of
        // true.
        return !options.TryGetValue(GetToolKey(toolType), out var item) || item.ApplyToNewLines;
    }

    public static void SetApplyToNewLines(DrawingToolType toolType, bool applyToNewLines)
    {
        if (!TryGetOptionsPath(out var path))
        {
            return;
        }

        var options = LoadOptions();
        options[GetToolKey(toolType)] = new DrawingDefaultOptions
        {
            ApplyToNewLines = applyToNewLines
        };
        JsonHelper.SaveJsonFile(options, path, new JsonSerializerOptions { WriteIndented = true });
    }

    private static void ApplyTextDefaults(DrawingItem item)
    {
        if (item.ToolType is not (
            DrawingToolType.Text or
            DrawingToolType.ArrowMarkUp or
            DrawingToolType.ArrowMarker or
            DrawingToolType.ArrowMarkDown or
            DrawingToolType.Callout))
        {
            return;
        }

        // Text and the other matched tools not listed here fall back to the default line colour.
        item.Style.TextColor = item.ToolType switch
        {
            DrawingToolType.Callout => "Brush.Red6",
            DrawingToolType.ArrowMarkDown => "Brush.Green6",
            DrawingToolType.ArrowMarkUp => "Brush.Blue6",
            DrawingToolType.ArrowMarker => "Brush.Gray9",
            _ => DefaultLineBrushKey
        };
        item.Style.FontSize = 14;

        switch (item.ToolType)
        {
            case DrawingToolType.Text:
                item.Style.BackgroundColor = "Brush.F1";
                item.Style.BackgroundEnabled = true;
                item.Style.BackgroundOpacity = DefaultBackgroundOpacity;
                break;
            case DrawingToolType.ArrowMarker:
                item.Style.LineColor = "Brush.Blue6";
                item.Style.BackgroundColor = "Brush.Blue6";
                item.Style.BackgroundEnabled = true;
                item.Style.BackgroundOpacity = 1;
                break;
            case DrawingToolType.Callout:
                item.Style.BackgroundColor = "Brush.Red6";
                item.Style.BackgroundEnabled = true;
                item.Style.BackgroundOpacity = 1;
                break;
            case DrawingToolType.ArrowMarkDown:
                item.Style.BackgroundColor = "Brush.Green6";
                item.Style.BackgroundEnabled = true;
                item.Style.BackgroundOpacity = 1;
                break;
            case DrawingToolType.ArrowMarkUp:
                item.Style.BackgroundColor = "Brush.Blue6";
                item.Style.BackgroundEnabled = true;
                item.Style.BackgroundOpacity = 1;
                break;
        }

        // Borders start off for every text tool; the colour and width below only take effect if a
        // user enables them.
        item.Style.BorderEnabled = false;
        if (item.ToolType == DrawingToolType.ArrowMarker)
        {
            item.Style.BorderColor = "Brush.Blue6";
        }
        else if (item.ToolType is DrawingToolType.Callout or DrawingToolType.ArrowMarkDown or DrawingToolType.ArrowMarkUp)
        {
            // This must run after the switch above, which sets BackgroundColor, so the border
            // copies the final background colour.
            item.Style.BorderColor = item.Style.BackgroundColor;
        }
        if (item.ToolType is DrawingToolType.Text or DrawingToolType.ArrowMarker)
        {
            item.Style.BorderWidth = 2;
        }
    }

    private static void ApplyShapeDefaults(DrawingItem item)
    {
        // Filled shapes turn the background on using the same yellow key as the line, at low
        // opacity.
        if (item.ToolType is DrawingToolType.Rectangle or DrawingToolType.Ellipse or DrawingToolType.FlagChannelLine or
            DrawingToolType.TrueCircle or DrawingToolType.ResistanceArchLine or DrawingToolType.NewBoxLine or DrawingToolType.AndrewPichforkLine or
            DrawingToolType.Triangle)
        {
            item.Style.BackgroundEnabled = true;
            item.Style.BackgroundColor = DefaultLineBrushKey;
            item.Style.BackgroundOpacity = DefaultBackgroundOpacity;
        }
    }

    private static void ApplyDirectionalDefaults(DrawingItem item)
    {
        // Each tool returns after its own flags, so at most one group of extension or arrow
        // attributes is set.
        if (item.ToolType == DrawingToolType.HorizonLine)
        {
            item.ExtraAttributes["IsExtendLeftLine"] = "1";
            item.ExtraAttributes["IsExtendRightLine"] = "1";
            return;
        }

        if (item.ToolType == DrawingToolType.VerticalLine)
        {
            item.ExtraAttributes["IsExtendUpLine"] = "1";
            item.ExtraAttributes["IsExtendDownLine"] = "1";
            return;
        }

        if (item.ToolType == DrawingToolType.HalfLine)
        {
            item.ExtraAttributes["IsExtendEnd"] = "1";
            return;
        }

        if (item.ToolType == DrawingToolType.Line)
        {
            item.ExtraAttributes["IsExtendStart"] = "1";
            item.ExtraAttributes["IsExtendEnd"] = "1";
            return;
        }

        if (item.ToolType == DrawingToolType.ArrowLine)
        {
            item.ExtraAttributes["IsArrowEnd"] = "1";
        }
    }

    private static void ApplyMultiLineDefaults(DrawingItem item)
    {
        if (item.ToolType == DrawingToolType.RegressionTrend)
        {
            ApplyRegressionLineDefaults(item);
            return;
        }

        if (item.ToolType == DrawingToolType.FibPeriodLine)
        {
            item.ExtraAttributes["MarkShow"] = "1";
            return;
        }

        // Legacy presets take precedence; the switch below only runs for tools without one, and
        // the regression and wavy tools return earlier still.
        if (TryApplyLegacyMultiLineDefaults(item))
        {
            return;
        }

        double[]? values = item.ToolType switch
        {
            _ => null
        };
        if (values is null)
        {
            return;
        }

        item.MultiLines = BuildLines(values);
        item.ExtraAttributes["MarkShow"] = "1";
    }

    private static bool TryApplyLegacyMultiLineDefaults(DrawingItem item)
    {
        // MultiLines is assigned even when no case matches, leaving it null; the null check below
        // is how this method reports that no preset applied.
        item.MultiLines = item.ToolType switch
        {
            DrawingToolType.GoldenSectionLine =>
                BuildLegacyLines(
                    [0.191, 0.382, 0.5, 0.618, 1.0, 1.191, 1.382, 1.5, 1.618, 2.0, 2.191, 2.382, 2.5, 2.618, 3.0, 3.191, 3.382, 3.5, 3.618, 4.0],
                    visibleCount: 5),
            DrawingToolType.PercentageLine =>
                BuildLegacyLines(
                    [0.382, 0.5, 0.618, 1.0, 1.382, 1.5, 1.618, 2.0, 2.382, 2.5, 2.618, 3.0, 3.0, 3.0, 3.0, 3.0, 3.0, 3.0, 3.0, 3.0],
                    visibleCount: 4),
            DrawingToolType.ResistanceArchLine =>
                BuildLegacyLines(
                    [0.382, 0.5, 0.618, 1.0, .. Fill(1, 16)],
                    visibleCount: 4),
            DrawingToolType.SpeedResistance =>
                BuildLegacyLines(
                    [0.333, 0.667, .. Fill(1, 18)],
                    visibleCount: 2),
            DrawingToolType.TargetMeasureLine =>
                BuildLegacyLines(
                    [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20],
                    visibleCount: 2,
                    ["Brush.Green6", "Brush.Cyan6", "Brush.Purple6", "Brush.Orange6", "Brush.Yellow6", "Brush.Blue6", "Brush.DarkBlue6", "Brush.Red6", "Brush.Pink6", "Brush.Gray6"]),
            DrawingToolType.WaveRuler =>
                BuildLegacyLines(
                    [0.382, 0.618, 1.0, 1.382, 1.618, 2.382, 2.618, 3.382, 3.618, 4.0],
                    visibleCount: 3),
            DrawingToolType.AndrewPichforkLine =>
                BuildLegacyLines(
                    [0.0, 1.0, -1.0, .. Fill(1, 17)],
                    visibleCount: 3),
            DrawingToolType.JiangEnAngleLine =>
                BuildLegacyLines(
                    JiangEnAngleLineTool.DefaultRatios,
                    visibleCount: 5,
                    brushCycle: null,
                    alwaysVisibleValues: [1.0]),
            _ => null
        };
        if (item.MultiLines is null)
        {
            return false;
        }

        item.ExtraAttributes["MarkShow"] = "1";
        return true;
    }

    internal static MultiLineConfig? CreateProtocolMultiLineDefaults(DrawingToolType toolType)
    {
        // A throwaway item is used so only the multi-line rules run. Style, text and saved
        // defaults are never applied here.
        var temp = new DrawingItem { ToolType = toolType };
        ApplyMultiLineDefaults(temp);
        // The preset is cloned before it is returned, so callers cannot change the temporary
        // item's lines.
        return CloneMultiLines(temp.MultiLines);
    }

    private static void ApplyProfitLossDefaults(DrawingItem item)
    {
        if (item.ToolType is not (DrawingToolType.BullProfitLine or DrawingToolType.BearProfitLine))
        {
            return;
        }

        // Profit and loss forecasts swap colours and labels: profit puts red on the first line and
        // green on the second, loss the reverse. Both lines use the value 5.
        item.TwoConfig = new TwoConfig
        {
            IsPercentMode = true,
            ShowText = true,
            ProfitLine = item.ToolType == DrawingToolType.BullProfitLine
                ? BuildLine(1, 5, "Brush.Red6", "止盈", DefaultBackgroundOpacity)
                : BuildLine(1, 5, "Brush.Green6", "止损", DefaultBackgroundOpacity),
            LossLine = item.ToolType == DrawingToolType.BullProfitLine
                ? BuildLine(2, 5, "Brush.Green6", "止损", DefaultBackgroundOpacity)
                : BuildLine(2, 5, "Brush.Red6", "止盈", DefaultBackgroundOpacity)
        };
        item.ExtraAttributes["IsPercentMode"] = "1";
        item.ExtraAttributes["MarkShow"] = "1";
    }

    private static void ApplyRegressionLineDefaults(DrawingItem item)
    {
        item.MultiLines = new MultiLineConfig();
        item.MultiLines.Lines.Add(BuildLine(1, 1, "Brush.Gold6", null));
        item.MultiLines.Lines.Add(BuildLine(2, -1, "Brush.Green6", null));
        // Unlike the other multi-line tools, the regression line turns marks off.
        item.ExtraAttributes["MarkShow"] = "0";
    }

    private static MultiLineConfig BuildLines(IReadOnlyList<double> values)
    {
        var config = new MultiLineConfig();
        for (var i = 0; i < values.Count; i++)
        {
            // Generated lines are fully opaque, while legacy lines use the background opacity.
            config.Lines.Add(BuildLine(i + 1, values[i], DefaultLineBrushKey, null, 1));
        }

        return config;
    }

    private static MultiLineConfig BuildLegacyLines(
        IReadOnlyList<double> values,
        int visibleCount,
        IReadOnlyList<string>? brushCycle = null,
        IReadOnlyList<double>? alwaysVisibleValues = null)
    {
        var config = new MultiLineConfig();
        var colors = brushCycle ?? LegacyMultiLineBrushCycle;
        for (var i = 0; i < values.Count; i++)
        {
            config.Lines.Add(new MultiLineItem
            {
                Index = i + 1,
                Value = values[i],
                IsVisible = i < visibleCount || ContainsValue(alwaysVisibleValues, values[i]),
                BrushKey = colors[i % colors.Count],
                Opacity = DefaultBackgroundOpacity
            });
        }

        return config;
    }

    private static bool ContainsValue(IReadOnlyList<double>? values, double target)
    {
        if (values is null)
        {
            return false;
        }

        foreach (var value in values)
        {
            // Exact equality is used because preset values are literal constants written the same
            // way in both lists.
            if (value == target)
            {
                return true;
            }
        }

        return false;
    }

    private static double[] Fill(double value, int count)
    {
        var values = new double[count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = value;
        }

        return values;
    }

    private static MultiLineItem BuildLine(int index, double value, string brushKey, string? label, double opacity = DefaultBackgroundOpacity)
    {
        return new MultiLineItem
        {
            Index = index,
            Value = value,
            IsVisible = true,
            BrushKey = brushKey,
            Opacity = opacity,
            Label = label
        };
    }

    private static void ApplySavedDefault(DrawingItem item)
    {
        if (!LoadDefaults().TryGetValue(((int)item.ToolType).ToString(CultureInfo.InvariantCulture), out var stored))
        {
            return;
        }

        ApplyStoredDefault(item, stored);
    }

    internal static void ApplyStoredDefault(DrawingItem item, DrawLineItem stored)
    {
        // The stored record is forced to the target item's tool type, so a record saved under one
        // key still converts as the tool it is being applied to.
        stored.ToolType = item.ToolType;
        var defaultItem = DrawLineLegacyNodeAdapter.ToDrawingStyleItem(stored);
        DrawingProtocolAnchorMapper.ClearPending(defaultItem);
        // Style, multi-lines and two-config are cloned so the new item never shares mutable
        // objects with the converted default, and later edits cannot reach back into it.
        item.Style = CloneStyle(defaultItem.Style);
        item.MultiLines = CloneMultiLines(defaultItem.MultiLines);
        item.TwoConfig = CloneTwoConfig(defaultItem.TwoConfig);
        item.ExtendLine = defaultItem.ExtendLine;
        // Saved attributes are merged over the built-in ones rather than replacing them, so keys
        // set by the built-in defaults survive unless the saved record overrides them.
        // Runtime-only keys are skipped here as well as when saving.
        foreach (var pair in defaultItem.ExtraAttributes)
        {
            if (!IsRuntimeOnlyKey(pair.Key))
            {
                item.ExtraAttributes[pair.Key] = pair.Value;
            }
        }
    }

    private static Dictionary<string, DrawLineItem> LoadDefaults()
    {
        if (!TryGetDefaultsPath(out var path))
        {
            return [];
        }

        var defaults = JsonHelper.ReadJsonFileData<Dictionary<string, DrawLineItem>>(path, out var ok);
        // A missing path, a failed read, or null data all give an empty dictionary, so callers
        // never see null.
        return defaults != null && ok ? defaults : [];
    }

    private static Dictionary<string, DrawingDefaultOptions> LoadOptions()
    {
        if (!TryGetOptionsPath(out var path))
        {
            return [];
        }

        var options = JsonHelper.ReadJsonFileData<Dictionary<string, DrawingDefaultOptions>>(path, out var ok);
        return options != null && ok ? options : [];
    }

    private static bool TryGetDefaultsPath(out string path)
    {
        return TryGetUserFilePath(DefaultsFileName, out path);
    }

    private static bool TryGetOptionsPath(out string path)
    {
        return TryGetUserFilePath(DefaultOptionsFileName, out path);
    }

    /// <summary>
    /// Without a resolvable current user there is no file path. Loads then return empty, and saves
    /// silently do nothing.
    /// </summary>
    private static bool TryGetUserFilePath(string fileName, out string path)
    {
        if (!CurrentUserStorageIdentity.TryResolve(out var userName))
        {
            path = string.Empty;
            return false;
        }

        path = System.IO.Path.Combine(AppPaths.GetDrawLineV2DataDir(userName), fileName);
        return true;
    }

    private static string GetToolKey(DrawingToolType toolType)
    {
        return ((int)toolType).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only style-related state is copied. Anchors and runtime-only attributes are left out, so the
    /// saved default describes a look, not a particular drawing.
    /// </summary>
    private static DrawingItem CloneDefaultItem(DrawingItem source)
    {
        var item = new DrawingItem
        {
            ToolType = source.ToolType,
            LineName = source.LineName,
            Style = CloneStyle(source.Style),
            MultiLines = CloneMultiLines(source.MultiLines),
            TwoConfig = CloneTwoConfig(source.TwoConfig),
            IsCrossPeriod = source.IsCrossPeriod,
            ExtendLine = source.ExtendLine
        };
        foreach (var pair in source.ExtraAttributes)
        {
            if (!IsRuntimeOnlyKey(pair.Key))
            {
                item.ExtraAttributes[pair.Key] = pair.Value;
            }
        }

        return item;
    }

    private static bool IsRuntimeOnlyKey(string key)
    {
        // These keys describe a single drawing at runtime and must never be stored as, or copied
        // from, a default.
        return key is "_id" or "_lineType" or "_lineColor" or "_backgroundColor";
    }

    private static DrawingStyle CloneStyle(DrawingStyle source)
    {
        return new DrawingStyle
        {
            LineColor = source.LineColor,
            LineOpacity = source.LineOpacity,
            LineWidth = source.LineWidth,
            DashStyle = source.DashStyle,
            BackgroundEnabled = source.BackgroundEnabled,
            BackgroundColor = source.BackgroundColor,
            BackgroundOpacity = source.BackgroundOpacity,
            TextFontFamilyName = source.TextFontFamilyName,
            TextColor = source.TextColor,
            TextOpacity = source.TextOpacity,
            TextBold = source.TextBold,
            TextUnderline = source.TextUnderline,
            BorderEnabled = source.BorderEnabled,
            BorderColor = source.BorderColor,
            BorderOpacity = source.BorderOpacity,
            BorderWidth = source.BorderWidth,
            BorderDashStyle = source.BorderDashStyle,
            FontSize = source.FontSize,
            ArrowType = source.ArrowType
        };
    }

    private static MultiLineConfig? CloneMultiLines(MultiLineConfig? source)
    {
        return DrawingConfigCloneHelper.CloneMultiLines(source);
    }

    private static TwoConfig? CloneTwoConfig(TwoConfig? source)
    {
        return DrawingConfigCloneHelper.CloneTwoConfig(source);
    }

    private static MultiLineItem CloneMultiLineItem(MultiLineItem source)
    {
        return DrawingConfigCloneHelper.CloneMultiLineItem(source);
    }
}

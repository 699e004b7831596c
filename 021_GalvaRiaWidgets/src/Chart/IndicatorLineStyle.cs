/*
 * Converts indicator line styles between the JSON text stored in the cloud and runtime objects.
 * ParseFromJson accepts either a bare array or an object whose "ALL" member is an array,
 * deserializes it case-insensitively and turns each color key into its runtime form.
 * SerializeToCloudJson goes the other way: it maps color keys back to cloud tokens, writes the
 * resolved opacity and upper-cases line names for MyLanguage. NormalizeJsonForCloud chains the
 * two, and FromCalculatedResult builds styles from a formula result's curve lines before
 * serializing them. When no opacity is set, it falls back to the alpha of an explicit hex color
 * key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Chart;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// JSON 序列化：字段名如 col1UI.colorlineName/、line_name/ 的对应名称
/// </summary>
public class IndicatorLineStyle
{
    /// <summary>
    /// The snake-case JSON names here match the anonymous object keys written by
    /// SerializeToCloudJson, so its output can be read back by ParseFromJson.
    /// </summary>
    [JsonPropertyName("line_name")]
    public string LineName { get; set; } = string.Empty;

    [JsonPropertyName("color_key")]
    public string ColorKey { get; set; } = string.Empty;

    [JsonPropertyName("line_thick")]
    public int LineThick { get; set; } = 1;

    /// <summary>
    /// Stored as an int so it matches the cloud format; IsVisible treats any nonzero value as
    /// visible.
    /// </summary>
    [JsonPropertyName("is_selected")]
    public int IsSelected { get; set; } = 1;

    /// <summary>
    /// 可选线型标识（如 solid/dash）
    /// </summary>
    [JsonPropertyName("line_style")]
    public string LineStyle { get; set; } = string.Empty;

    /// <summary>
    /// 线段透明度，0.0 表示完全透明，1.0 表示完全不透明。
    /// </summary>
    [JsonPropertyName("Opacity")]
    public double? Opacity { get; set; }

    public double GetEffectiveOpacity()
    {
        return ResolveOpacity(ColorKey, Opacity);
    }

    /// <summary>
    /// An explicit Opacity wins: NaN or infinity gives 1, and other values are clamped, so 1.5
    /// gives 1 and -0.2 gives 0. Without one, an explicit hex color key supplies its alpha, so
    /// "#80FF0000" gives 128/255 ≈ 0.502; any other key gives 1.
    /// </summary>
    internal static double ResolveOpacity(string colorKey, double? opacity)
    {
        if (opacity.HasValue)
        {
            return double.IsFinite(opacity.Value)
                ? Math.Clamp(opacity.Value, 0, 1)
                : 1;
        }

        return TryParseExplicitColor(colorKey, out var explicitColor)
            ? explicitColor.A / (double)byte.MaxValue
            : 1;
    }

    [JsonIgnore]
    public bool IsVisible
    {
        get => IsSelected != 0;
        // Writes only 1 or 0, so any other stored value is replaced on assignment.
        set => IsSelected = value ? 1 : 0;
    }

    /// <summary>
    /// 从云端 JSON 字符串解析线段样式
    /// </summary>
    public static List<IndicatorLineStyle> ParseFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }
        try
        {
            // A bare array is tried first; only when that yields null is the text read as an
            // object holding the styles under "ALL".
            var array = JsonHelper.ParseArray(json);
            if (array == null)
            {
                if (JsonHelper.ParseObject(json)?["ALL"] is JsonArray payloadAll)
                {
                    array = payloadAll;
                }
            }
            if (array == null)
            {
                return [];
            }
            // The node is written back to text so the generic deserializer can bind it;
            // case-insensitive matching lets keys with different casing still hit the
            // JsonPropertyName names.
            var arrayJson = array.ToJsonString();
            var style = GalvaRia.Util.JsonHelper.DeserializeObjectByString<List<IndicatorLineStyle>>(
                arrayJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            foreach (var line in style)
            {
                // Cloud color tokens are switched to runtime keys here; ToStorageColorKey reverses
                // this on save.
                line.ColorKey = ChartProtocolBrushKeyConverter.ToRuntime(line.ColorKey);
            }

            return style;
        }
        catch (Exception ex)
        {
            // A parse or conversion failure is logged and yields an empty list, so malformed text
            // gives no styles rather than an exception.
            LogHelper.Quote.LogError($"[IndicatorLineStyle] ParseFromJson failed: {ex.Message}");
            return [];
        }
    }

    internal static string FromCalculatedResult(FormulaResult result, string? sourceCodeLanguage = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Only curve lines get a style entry; widths below 1 are raised to 1, and every line
        // starts visible.
        var styles = result.Lines
            .Where(l => l.DrawType == IndicatorDrawType.Curve)
            .Select(line => new IndicatorLineStyle
            {
                LineName = line.Name,
                ColorKey = line.ColorKey,
                Opacity = line.Opacity,
                LineThick = Math.Max(1, line.LineWidth),
                IsSelected = 1,
            })
            .ToList();

        // A result with no curves gives an empty string rather than an empty JSON array.
        return styles.Count == 0
            ? string.Empty
            : SerializeToCloudJson(styles, sourceCodeLanguage);
    }

    public static string SerializeToCloudJson(
        IReadOnlyList<IndicatorLineStyle> styles,
        string? sourceCodeLanguage = null)
    {
        return GalvaRia.Util.JsonHelper.SerializeObjectByModel(
            styles.Select((line, index) =>
            {
                // The list position is passed with the key to the cloud conversion.
                var colorKey = ToStorageColorKey(line.ColorKey, index);

                // Opacity is written as the resolved value, so a style with no Opacity but a hex
                // color key stores that color's alpha.
                return new
                {
                    line_name = NormalizeLineNameForCloud(line.LineName, sourceCodeLanguage),
                    color_key = colorKey,
                    line_thick = line.LineThick,
                    is_selected = line.IsSelected,
                    Opacity = line.GetEffectiveOpacity(),
                    line_style = line.LineStyle
                };
            }).ToList());
    }

    private static string NormalizeLineNameForCloud(string name, string? sourceCodeLanguage)
    {
        // The name passes through unchanged when it is empty or when a language other than
        // MyLanguage is named; a null or blank language is treated like MyLanguage.
        if (string.IsNullOrEmpty(name) ||
            !string.IsNullOrWhiteSpace(sourceCodeLanguage) &&
            !string.Equals(sourceCodeLanguage.Trim(), IndicatorSourceCodeLanguages.MyLanguage, StringComparison.OrdinalIgnoreCase))
        {
            return name;
        }

        var chars = name.ToCharArray();
        var inString = false;
        // Lowercase ASCII letters outside quotes are shifted by 32 to uppercase, and either quote
        // mark flips the same in-string flag. For example, ma5 becomes MA5, and a'b'c becomes
        // A'b'C.
        for (var index = 0; index < chars.Length; index++)
        {
            var character = chars[index];
            if (character is '"' or '\'')
            {
                inString = !inString;
                continue;
            }

            if (!inString && character is >= 'a' and <= 'z')
            {
                chars[index] = (char)(character - 32);
            }
        }

        return new string(chars);
    }

    private static string ToStorageColorKey(string colorKey, int index)
    {
        var cloudColorKey = ChartProtocolBrushKeyConverter.ToCloud(colorKey, index);
        // Keys already in Brush. form are kept. An explicit hex color is snapped to the nearest
        // palette token, and anything else is stored as converted.
        if (cloudColorKey.StartsWith("Brush.", StringComparison.Ordinal))
        {
            return cloudColorKey;
        }

        return TryParseExplicitColor(cloudColorKey, out var explicitColor)
            ? ChartProtocolPalette.FindNearestToken(explicitColor)
            : cloudColorKey;
    }

    private static bool TryParseExplicitColor(string colorKey, out Avalonia.Media.Color color)
    {
        // A TempBrushKey. prefix is stripped first, and only values beginning with '#' are parsed
        // as colors.
        var value = colorKey.StartsWith("TempBrushKey.", StringComparison.Ordinal)
            ? colorKey["TempBrushKey.".Length..]
            : colorKey;
        color = default;
        return value.StartsWith('#') && Avalonia.Media.Color.TryParse(value, out color);
    }

    /// <summary>
    /// 线条样式本体包含公式/百分比版本时只归一化其中数组/items；退化到字符串或 JsonString 外层时仍按旧格式处理。
    /// </summary>
    public static string NormalizeJsonForCloud(string json, string? sourceCodeLanguage = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        // Only array or ALL-wrapped payloads are rebuilt, and the rebuild comes from the parsed
        // list, so the ALL wrapper is not kept; any other text is returned as is.
        return JsonHelper.ParseArray(json) != null ||
               JsonHelper.ParseObject(json)?["ALL"] is JsonArray
            ? SerializeToCloudJson(ParseFromJson(json), sourceCodeLanguage)
            : json;
    }
}

/*
 * Turns scene JSON text into a validated AcceptanceScene. Parse checks the root object and hands
 * each element of the steps array to ParseStep, and both share the Unknown, Text, OneOf and Int
 * helpers. Every check throws FormatException with a short code rather than substituting a value,
 * so the first bad field aborts the whole parse. Allowed values come from the static theme, layout
 * and page arrays, the AiNavCatalog market item ids and three generated regexes. Defaults apply
 * only to absent optional numbers.
 */
#pragma warning disable
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Scene;

/// <summary>
/// 验收场景脚本：由 harness scene verb 注入 `GALVARIA_SCENE_FILE` 指向的 JSON。每个
/// step 按顺序切主题/窗口/布局/页面与初始化查询词，逐个出图留存。
/// 读取失败或验证不通过时绝不静默回退，以 `FormatException` 失败。
/// </summary>
internal sealed partial record AcceptanceScene(
    string Output,
    int AckTimeoutSeconds,
    IReadOnlyList<AcceptanceSceneStep> Steps)
{
    /// <summary>harness scene verb 注入的绝对路径环境变量名。</summary>
    public const string EnvironmentVariable = "GALVARIA_SCENE_FILE";

    /// <summary>
    /// Matched by OneOf with exact, case-sensitive string equality, so "themedark" is rejected.
    /// </summary>
    internal static readonly string[] Themes = ["ThemeDark", "ThemeClassic", "ThemeBlueBlack", "ThemeNeutralGray", "ThemeLight", "ThemeSkyBlue", "ThemeFresh", "ThemeTradingGreen"];
    internal static readonly string[] Layouts = ["split", "nativeExpanded", "aiExpanded"];
    internal static readonly string[] Pages = ["home", "market", "workbench", "store", "automation", "files", "projects", "trade", "more.backtest"];
    private static readonly Regex StepName = StepNameRegex();
    private static readonly Regex ProbeSegment = ProbeSegmentRegex();
    private static readonly Regex SecurityKeyword = SecurityKeywordRegex();
    /// <summary>
    /// Property-name whitelists checked by Unknown with the default case-sensitive comparer; any
    /// other key, including "Version", fails the parse.
    /// </summary>
    private static readonly HashSet<string> RootFields = ["version", "output", "ackTimeoutSeconds", "steps"];
    private static readonly HashSet<string> StepFields = ["name", "theme", "window", "layout", "panelWidth", "page", "marketItem", "security", "settleMs", "probes"];

    /// <summary>解析并验证场景 JSON 文本；任何不通过都以 `FormatException` 整体失败。</summary>
    public static AcceptanceScene Parse(string json)
    {
        // Declared outside the try so that only JSON syntax errors are rewrapped, and the using
        // block below still owns disposal.
        JsonDocument document;
        try
        {
            document = JsonHelper.ParseDocument(json);
        }
        catch (JsonException exception)
        {
            throw new FormatException("scene_json_invalid: " + exception.Message, exception);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("scene_root_not_object");
            Unknown(root, RootFields, "scene");
            // Int allows only 1 here, so a present 2 already fails as out_of_range; an absent
            // version gives null, and null != 1 is true, so version is effectively required.
            if (Int(root, "version", 1, 1) != 1)
                throw new FormatException("scene_version_unsupported");
            var output = Text(root, "output")
                ?? throw new FormatException("scene_output_required");
            // Needs a fully qualified path: "C:\shots" passes, while "shots" or the drive-relative
            // "C:shots" fails.
            if (!Path.IsPathFullyQualified(output))
                throw new FormatException("scene_output_not_absolute");
            // Absent means 120 seconds; present values must be integers from 1 to 600.
            var ackTimeout = Int(root, "ackTimeoutSeconds", 1, 600) ?? 120;
            if (!root.TryGetProperty("steps", out var stepsElement)
                || stepsElement.ValueKind != JsonValueKind.Array
                || stepsElement.GetArrayLength() == 0)
                throw new FormatException("scene_steps_required");

            var steps = new List<AcceptanceSceneStep>();
            foreach (var element in stepsElement.EnumerateArray())
            {
                // steps.Count equals this element's array index, because every earlier element was
                // either added or already threw.
                var step = ParseStep(element, steps.Count);
                // Step names must be unique by exact comparison; the first repeat aborts the
                // parse.
                if (steps.Any(existing => existing.Name == step.Name))
                    throw new FormatException("scene_step_duplicate:" + step.Name);
                steps.Add(step);
            }

            return new AcceptanceScene(output, ackTimeout, steps);
        }
    }

    private static AcceptanceSceneStep ParseStep(JsonElement step, int index)
    {
        if (step.ValueKind != JsonValueKind.Object)
            throw new FormatException($"scene_step_not_object:{index}");
        // Unknown-field errors use the index, because the name has not been read yet.
        Unknown(step, StepFields, $"step {index}");

        var name = Text(step, "name")
            ?? throw new FormatException($"scene_step_name_required:{index}");
        // Lowercase letters, digits and hyphens, 1 to 64 characters, not starting with a hyphen:
        // "dark-home" passes, "Dark" or "-x" fails.
        if (!StepName.IsMatch(name))
            throw new FormatException("scene_step_name_invalid:" + name);
        var theme = OneOf(step, "theme", Themes, name);
        var layout = OneOf(step, "layout", Layouts, name);
        var page = OneOf(step, "page", Pages, name);
        var marketItem = OneOf(step, "marketItem", AiNavCatalog.MarketItems.Select(i => i.Id).ToArray(), name);
        // A step may name a page or a market item, or neither, but never both.
        if (page is not null && marketItem is not null)
            throw new FormatException("scene_step_page_and_market_item:" + name);
        var security = Text(step, "security");
        // 1 to 32 word characters, dots or hyphens; .NET \w also matches non-ASCII letters.
        if (security is not null && !SecurityKeyword.IsMatch(security))
            throw new FormatException("scene_step_security_invalid:" + name);
        int? windowWidth = null;
        int? windowHeight = null;
        // window is optional, but when present it must hold both width (980 to 4096) and height
        // (680 to 4096).
        if (step.TryGetProperty("window", out var window))
        {
            if (window.ValueKind != JsonValueKind.Object)
                throw new FormatException("scene_step_window_invalid:" + name);
            Unknown(window, ["width", "height"], $"step {name} window");
            windowWidth = Int(window, "width", 980, 4096) ?? throw new FormatException("scene_step_window_width_required:" + name);
            windowHeight = Int(window, "height", 680, 4096) ?? throw new FormatException("scene_step_window_height_required:" + name);
        }
        double? panelWidth = null;
        if (step.TryGetProperty("panelWidth", out var panel))
        {
            // Unlike the integer fields, panelWidth accepts fractions, for example 420.5, within 1
            // to 4096.
            if (panel.ValueKind != JsonValueKind.Number || !panel.TryGetDouble(out var width)
                || width < 1 || width > 4096)
                throw new FormatException("scene_step_panel_width_invalid:" + name);
            panelWidth = width;
        }
        // Absent means 1000 ms; 0 is allowed.
        var settle = Int(step, "settleMs", 0, 60000) ?? 1000;

        var probes = new List<string>();
        if (step.TryGetProperty("probes", out var probesElement))
        {
            if (probesElement.ValueKind != JsonValueKind.Array)
                throw new FormatException("scene_step_probes_invalid:" + name);
            foreach (var element in probesElement.EnumerateArray())
            {
                // Each probe is a string of at most 160 characters whose '>'-separated segments
                // all match ProbeSegment, and it must not start with '*'. "MainWindow>*>text:OK"
                // passes; "*>Button" fails, and "A>>B" fails on its empty segment.
                if (element.ValueKind != JsonValueKind.String || element.GetString() is not { Length: <= 160 } probe
                    || probe.Split('>').Any(segment => !ProbeSegment.IsMatch(segment))
                    || probe.StartsWith('*'))
                    throw new FormatException("scene_step_probe_invalid:" + name);
                // Repeated probes are dropped silently, keeping first-occurrence order.
                if (!probes.Contains(probe))
                    probes.Add(probe);
            }
        }
        return new AcceptanceSceneStep(
            name, theme, windowWidth, windowHeight, layout, panelWidth, page, marketItem, security, settle, probes);
    }

    /// <summary>
    /// Rejects the first property whose name is not in the allowed set; the where text locates it
    /// in the error.
    /// </summary>
    private static void Unknown(JsonElement element, HashSet<string> allowed, string where)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
                throw new FormatException("scene_field_unknown:" + where + "." + property.Name);
        }
    }

    /// <summary>
    /// Absent gives null; a present value must be a non-blank string and is returned untrimmed, so
    /// " a " keeps its spaces.
    /// </summary>
    private static string? Text(JsonElement element, string field)
    {
        if (!element.TryGetProperty(field, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
            throw new FormatException("scene_field_not_text:" + field);
        return value.GetString();
    }

    /// <summary>
    /// Builds on Text, so blank or non-string values fail as scene_field_not_text before the
    /// allowed list is consulted.
    /// </summary>
    private static string? OneOf(JsonElement element, string field, IReadOnlyCollection<string> allowed, string step)
    {
        var value = Text(element, field);
        if (value is not null && !allowed.Contains(value))
            throw new FormatException($"scene_step_{field}_unknown:{step}:{value}");
        return value;
    }

    /// <summary>缺省返回 null；类型或数值区间不对就失败。</summary>
    private static int? Int(JsonElement element, string field, int min, int max)
    {
        // TryGetInt32 fails for 1.5 or values beyond the int range, and those report the same
        // out_of_range code as a bounds miss.
        if (!element.TryGetProperty(field, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number)
            || number < min || number > max)
            throw new FormatException("scene_field_out_of_range:" + field);
        return number;
    }

    /// <summary>
    /// Source-generated regex; \A and \z anchor the whole string, so a trailing newline is not
    /// tolerated.
    /// </summary>
    [GeneratedRegex("\\A[a-z0-9][a-z0-9-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex StepNameRegex();

    /// <summary>probe 分段合法字符：通配符*/控件名/类型名/name:|type:前缀/text:前缀。</summary>
    [GeneratedRegex("\\A(?:\\*|(?:name:|type:)?[A-Za-z_][A-Za-z0-9_]{0,63}|text:[^>]{1,32})\\z", RegexOptions.CultureInvariant)]
    private static partial Regex ProbeSegmentRegex();

    /// <summary>
    /// Backs SecurityKeyword, used only for the optional security field.
    /// </summary>
    [GeneratedRegex("\\A[\\w.\\-]{1,32}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SecurityKeywordRegex();
}

/*
 * Builds one shared registry that maps component keys to renderers, each turning a JSON props
 * string into a complete HTML page. Three key lists get an HTML-payload renderer, which accepts
 * only a non-blank string "html" property and wraps it in a styled main element. One more key gets
 * a research-brief renderer that HTML-encodes its text fields. Tab validation runs the same
 * registry path, and both renderers share one page shell.
 */
using System.Net;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product;

internal static class ProductWebComponents
{
    internal const string PortalAiBriefKey = "anybuddy/portal-ai-brief";
    /// <summary>
    /// Put in front of every exception message thrown by the HTML-payload renderers in all three
    /// lists.
    /// </summary>
    private const string FailurePrefix = "AI 组件 ";
    /// <summary>
    /// The registry is built on the first read of Value. After that, Create and
    /// ValidateWorkbenchComponent both use that one instance.
    /// </summary>
    private static readonly Lazy<DiyWebComponentRegistry> WebComponents = new(BuildRegistry);
    /// <summary>
    /// These entries are registered with the portal shell style, so they get no padding and no
    /// caption.
    /// </summary>
    private static readonly (string ComponentKey, string DisplayName)[] PortalComponents =
    [
        ("anybuddy/portal-cross-business-assets", "跨业务资产"),
        (PortalAiBriefKey, "今日 AI 简报"),
        ("anybuddy/portal-agent-board", "Agent 看板"),
        ("anybuddy/portal-sentinel-alerts", "哨兵预警"),
        ("anybuddy/portal-automation-board", "自动任务")];
    /// <summary>
    /// These entries use the default style, so each renders its display name as a small caption
    /// above the payload.
    /// </summary>
    private static readonly (string ComponentKey, string DisplayName)[] WorkbenchComponents =
    [
        ("anybuddy/kline-chart", "K线图表"),
        ("anybuddy/example", "示例组件")];
    private static readonly (string ComponentKey, string DisplayName)[] PortalShellComponents =
    [
        ("anybuddy/portal-welcome", "门户欢迎"),
        ("anybuddy/portal-market-overview", "市场概览"),
        ("anybuddy/portal-watchlist", "自选关注"),
        ("anybuddy/portal-news-feed", "市场资讯"),
        ("anybuddy/portal-workspace-summary", "任务与自动化")];

    /// <summary>
    /// The built HTML is thrown away. Null means the tab's key and props render, and anything else
    /// is the error TryBuild reported.
    /// </summary>
    internal static string? ValidateWorkbenchComponent(DiyPanelTabEntry tab) =>
        WebComponents.Value.TryBuild(tab.WebComponentKey, tab.WebComponentPropsJson, out _, out var error) ? null : error;

    /// <summary>
    /// Every call returns the same lazily built registry, not a new one.
    /// </summary>
    internal static DiyWebComponentRegistry Create() => WebComponents.Value;

    private static DiyWebComponentRegistry BuildRegistry()
    {
        var registry = new DiyWebComponentRegistry();
        ProductWebComponentTemplates.RegisterHtmlPayloadComponents(registry, PortalComponents, FailurePrefix, portalShellStyle: true);
        ProductWebComponentTemplates.RegisterHtmlPayloadComponents(registry, PortalShellComponents, FailurePrefix, portalShellStyle: true);
        ProductWebComponentTemplates.RegisterHtmlPayloadComponents(registry, WorkbenchComponents, FailurePrefix);
        ProductWebComponentTemplates.RegisterResearchBrief(registry);
        return registry;
    }
}

internal static class ProductWebComponentTemplates
{
    private const string ShellClassName = "galvaria-business-component";

    /// <summary>
    /// The registered lambda ignores the key passed at render time, so whatever key is given, the
    /// output is the same.
    /// </summary>
    public static void RegisterResearchBrief(DiyWebComponentRegistry registry, string componentKey = "galvaria-research-brief")
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(componentKey, (_, propsJson) => BuildResearchBriefHtml(propsJson));
    }
    /// <summary>
    /// Each entry's display name, the prefix and the style flag are captured in its own closure.
    /// The key is taken from the registry call.
    /// </summary>
    public static void RegisterHtmlPayloadComponents(
        DiyWebComponentRegistry registry,
        IEnumerable<(string ComponentKey, string DisplayName)> componentKeys,
        string failurePrefix,
        bool portalShellStyle = false)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(componentKeys);
        foreach (var (componentKey, displayName) in componentKeys)
        {
            registry.Register(componentKey, (key, propsJson) => BuildHtmlPayloadDocument(propsJson, key, displayName, failurePrefix, portalShellStyle));
        }
    }
    private static string BuildHtmlPayloadDocument(string propsJson, string componentKey, string displayName, string failurePrefix, bool portalShellStyle)
    {
        // Malformed JSON throws from Parse here and is not caught.
        using var document = System.Text.Json.JsonDocument.Parse(propsJson);
        // The limit counts UTF-8 bytes, not characters. For example, 49152 ASCII characters pass,
        // but 20000 characters of three bytes each (60000 bytes) are rejected.
        if (!document.RootElement.TryGetProperty("html", out var html) || html.ValueKind != System.Text.Json.JsonValueKind.String
            || string.IsNullOrWhiteSpace(html.GetString()) || System.Text.Encoding.UTF8.GetByteCount(html.GetString()!) > 49152)
        {
            throw new InvalidOperationException(failurePrefix + "业务组件渲染结果无效。");
        }
        // Any property other than "html" is rejected. For example, {"html":"x","title":"y"} throws
        // and names title.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!string.Equals(property.Name, "html", StringComparison.Ordinal) || property.Value.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                throw new InvalidOperationException(failurePrefix + "业务组件 props 字段 " + property.Name + " 不受支持。");
            }
        }
        // The non-shell style adds 12px padding and a :before rule whose CSS content is the
        // display name. The shell style leaves both out.
        var style = portalShellStyle ? ".galvaria-business-component{min-height:100%;box-sizing:border-box}"
            : ".galvaria-business-component{min-height:100%;box-sizing:border-box;padding:12px}.galvaria-business-component:before{content:'" + displayName + "';display:block;color:#7f8790;font-size:10px;margin-bottom:8px}";
        // The payload goes in as raw markup, not encoded, so it renders as HTML.
        return WrapDocument(style, "<main class=\"galvaria-business-component\">" + html.GetString()! + "</main>");
    }

    private static readonly System.Collections.Generic.HashSet<string> ResearchBriefProperties = new(System.StringComparer.Ordinal) { "title", "body", "updatedAt" };

    private static string BuildResearchBriefHtml(string propsJson)
    {
        using var document = System.Text.Json.JsonDocument.Parse(propsJson);
        // No property is required here. For example, {} renders the default title with an empty
        // body and timestamp.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!ResearchBriefProperties.Contains(property.Name) || property.Value.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                throw new InvalidOperationException($"Web Component props 字段 {property.Name} 不受支持。");
            }
        }
        return WrapDocument(
            "galvaria-research-brief{display:block;padding:16px;box-sizing:border-box}",
            $"<galvaria-research-brief><h3>{Text(document, "title", "研究简报")}</h3><div style=\"white-space:pre-wrap\">{Text(document, "body")}</div><small>{Text(document, "updatedAt")}</small></galvaria-research-brief>");
    }

    /// <summary>
    /// The caller's style is appended after the dark base rules, so it can override them.
    /// </summary>
    private static string WrapDocument(string style, string body) =>
        "<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
        + "<style>html,body{margin:0;min-height:100%;background:#111;color:#eee;font-family:-apple-system,BlinkMacSystemFont,sans-serif}" + style + "</style></head><body>" + body + "</body></html>";

    /// <summary>
    /// A missing or empty value gives the fallback. Any other value is HTML-encoded, so "&lt;b&gt;"
    /// becomes "&amp;lt;b&amp;gt;".
    /// </summary>
    private static string Text(System.Text.Json.JsonDocument document, string name, string fallback = "") =>
        document.RootElement.TryGetProperty(name, out var value) && !string.IsNullOrEmpty(value.GetString()) ? WebUtility.HtmlEncode(value.GetString())! : fallback;
}

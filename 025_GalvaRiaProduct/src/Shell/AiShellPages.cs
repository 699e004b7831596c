using System.Text.RegularExpressions;

namespace GalvaRia.Product.Shell;

/// <summary>
/// The page ids of the AI shell. Web pages are the pages the web side hosts (the host-control page
/// list, plus "plugin:" rail plugins); "market", "trade" and "native-custom" are shown by the native
/// workspace, and placeholder pages are native stand-ins drawn by the shell itself.
/// </summary>
public static partial class AiShellPages
{
    private const string PluginPrefix = "plugin:";

    /// <summary>The pages the web side can be asked to show; the same list the host control declares.</summary>
    public static IReadOnlyList<string> WebPages { get; } =
        ["home", "workbench", "store", "automation", "files", "projects", "strategy", "feedback", "settings/general", "market-watch", "news", "file-preview"];

    /// <summary>Every entry needs a case in AiShellWindow.ShowPlaceholderPage.</summary>
    public static IReadOnlySet<string> PlaceholderPages { get; } = new HashSet<string>(StringComparer.Ordinal) { "more.backtest" };

    [GeneratedRegex(@"\Aplugin:[a-z0-9][a-z0-9-]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex PluginId();

    /// <summary>"plugin:" followed by 1 to 32 lower-case letters, digits or dashes, not starting with a dash.</summary>
    public static bool IsPluginPage(string? page) =>
        page is { Length: > 7 and <= 39 } && page.StartsWith(PluginPrefix, StringComparison.Ordinal) && PluginId().IsMatch(page);

    public static bool IsWebPage(string? page) => page is not null && (WebPages.Contains(page) || IsPluginPage(page));

    public static bool IsHomePage(string? page) => page == "home";

    /// <summary>The AI-expanded layout with no web page in front is the Copilot chat filling the window.</summary>
    public static bool IsCopilotFullscreen(string? layoutMode, string? page) => layoutMode == "aiExpanded" && page is null;

    /// <summary>Native and placeholder pages are always enabled; a web page only once the web side has declared it.</summary>
    public static bool IsEnabled(string page, IReadOnlyCollection<string> availableWebPages) =>
        !IsWebPage(page) || availableWebPages.Contains(page);

    /// <summary>The shell page for a workspace page key: the account page is "trade", the discovery page "native-custom", anything else "market".</summary>
    public static string NativePageForKey(string? pageKey) => pageKey switch
    {
        "账户" => "trade",
        "发现" => "native-custom",
        _ => "market"
    };

    /// <summary>
    /// The rail item a native page lights: "trade" or "native-custom", or null when the market button
    /// (with its submenu item) stands for the page.
    /// </summary>
    public static string? ResolveNativeWorkspaceRailItem(string shellPage, string? nativePage)
    {
        var page = nativePage is null ? shellPage : NativePageForKey(nativePage);
        return page is "trade" or "native-custom" ? page : null;
    }

    /// <summary>
    /// AI-expanded shows the web page; the native layouts show the placeholder when one is up and
    /// otherwise the market page (callers refine it from the workspace's current key).
    /// </summary>
    public static string? ActivePageForLayout(string layoutMode, string? webPage, string? placeholderPage) =>
        layoutMode == "aiExpanded" ? webPage : placeholderPage ?? "market";
}

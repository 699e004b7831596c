/*
 * Per-account Copilot preferences (dock side, history sidebar state, startup chat visibility) kept
 * in one JSON document under the user root at ai-shell/copilot.json. Every save reads the whole
 * document, changes one field and writes it back, so saving one setting keeps the others. Reads
 * fall back to defaults (Left, not collapsed, not hidden) when the file is missing or unreadable.
 * The dock-side and sidebar wrappers also turn exceptions into defaults or false.
 */
using System.Text.Json.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell.Copilot;

/// <summary>
/// The JSON names are fixed by the attributes. The dock side is stored as the string "left" or
/// "right", and the sidebar flag is nullable so that a missing value reads as false.
/// </summary>
internal sealed class CopilotPreferenceDocument
{
    [JsonPropertyName("dockSide")]
    public string? DockSide { get; set; }

    [JsonPropertyName("historySidebarCollapsed")]
    public bool? HistorySidebarCollapsed { get; set; }

    [JsonPropertyName("startupChatHidden")]
    public bool StartupChatHidden { get; set; }
}

public static class CopilotPreferencesStore
{
    /// <summary>
    /// Unlike the other wrappers these two have no catch, so a blank account throws from
    /// GetFilePath instead of returning a default.
    /// </summary>
    public static bool LoadStartupChatHidden(string account) => ReadDocument(GetFilePath(account)).StartupChatHidden;

    public static bool SaveStartupChatHidden(string account, bool hidden) => SavePreference(
        GetFilePath(account),
        document => document.StartupChatHidden = hidden);

    public static CopilotDockSide LoadDockSide(string account)
    {
        try { return LoadDockSideFromPath(GetFilePath(account)); }
        catch { return CopilotDockSide.Left; }
    }

    public static bool SaveDockSide(string account, CopilotDockSide dockSide)
    {
        // An undefined enum value returns false before the path is built, so the file is not
        // touched; SaveDockSideToPath repeats the check for direct callers.
        if (dockSide is not (CopilotDockSide.Left or CopilotDockSide.Right))
        {
            return false;
        }

        try { return SaveDockSideToPath(GetFilePath(account), dockSide); }
        catch { return false; }
    }

    public static bool LoadHistorySidebarCollapsed(string account)
    {
        try { return LoadHistorySidebarCollapsedFromPath(GetFilePath(account)); }
        catch { return false; }
    }

    public static bool SaveHistorySidebarCollapsed(string account, bool collapsed)
    {
        try { return SaveHistorySidebarCollapsedToPath(GetFilePath(account), collapsed); }
        catch { return false; }
    }

    internal static string GetFilePath(string account)
    {
        // A null, empty or whitespace account throws here.
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        return Path.Combine(AppPaths.GetUserRootDir(account), "ai-shell", "copilot.json");
    }

    internal static CopilotDockSide LoadDockSideFromPath(string path)
    {
        try
        {
            var document = JsonHelper.ReadJsonFileData<CopilotPreferenceDocument>(path, out var success);
            if (!success)
            {
                return CopilotDockSide.Left;
            }

            // Anything other than exactly "left" or "right" (different case, null, or a missing
            // field) maps to Left.
            return document?.DockSide switch
            {
                "left" => CopilotDockSide.Left,
                "right" => CopilotDockSide.Right,
                _ => CopilotDockSide.Left
            };
        }
        catch
        {
            return CopilotDockSide.Left;
        }
    }

    internal static bool SaveDockSideToPath(string path, CopilotDockSide dockSide)
    {
        if (dockSide is not (CopilotDockSide.Left or CopilotDockSide.Right))
        {
            return false;
        }

        return SavePreference(path, document => document.DockSide = dockSide == CopilotDockSide.Right ? "right" : "left");
    }

    internal static bool LoadHistorySidebarCollapsedFromPath(string path)
    {
        try { return ReadDocument(path).HistorySidebarCollapsed ?? false; }
        catch { return false; }
    }

    internal static bool SaveHistorySidebarCollapsedToPath(string path, bool collapsed)
    {
        return SavePreference(path, document => document.HistorySidebarCollapsed = collapsed);
    }

    /// <summary>
    /// Serialises the read-modify-write within this process, so two saves of different fields
    /// cannot overwrite each other's change.
    /// </summary>
    private static readonly Lock WriteGate = new();

    private static bool SavePreference(string path, Action<CopilotPreferenceDocument> update)
    {
        try
        {
            using var writeScope = WriteGate.EnterScope();
            var document = ReadDocument(path);
            update(document);
            JsonHelper.SaveJsonFile(document, path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static CopilotPreferenceDocument ReadDocument(string path)
    {
        var document = JsonHelper.ReadJsonFileData<CopilotPreferenceDocument>(path, out var success);
        // A missing or unreadable file yields a new document with defaults. A save after such a
        // read therefore writes the updated field plus default values for the rest.
        return success && document is not null ? document : new CopilotPreferenceDocument();
    }
}

/*
 * Validates JSON payloads for the shell.panel host-control request. Validate requires surfaceId
 * "main" and a string action, then dispatches on the action to a rule that names the allowed
 * properties and checks each value, handing arrays to ValidRailPlugins, UnreadSessions and
 * DeclaredPages. Unknown actions and failed checks return false rather than throwing.
 * HostControlEventStream pairs a channel reader with a callback that runs on Dispose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Dispose only invokes the close callback given at construction, so releasing the channel is that
/// callback's job.
/// </summary>
public sealed class HostControlEventStream : IDisposable
{
  private readonly Action closeAction;
  public HostControlEventStream(ChannelReader<HostControlEvent> reader, Action close) { closeAction = close; Reader = reader; }
  public ChannelReader<HostControlEvent> Reader { get; }
  public void Dispose() => closeAction();
}

public sealed class HostControlCapacityException : InvalidOperationException
{
  public HostControlCapacityException() : base("Host control capacity exceeded.") { }
}

public static partial class HostControlShellContract
{
  public const string Request = "shell.panel";
  /// <summary>
  /// Used by set-layout through ordinal Contains, so layout names are case-sensitive.
  /// </summary>
  public static IReadOnlyList<string> Layouts { get; } = ["split", "ai-expanded", "native-expanded"];
  /// <summary>
  /// DeclaredPages uses Count as its array-size cap, and duplicates are rejected there, so each
  /// page can be declared at most once.
  /// </summary>
  public static IReadOnlyList<string> Pages { get; } = ["home", "workbench", "store", "automation", "files", "projects", "strategy", "feedback", "settings/general", "market-watch", "news", "file-preview"];

  [GeneratedRegex(@"\Aplugin:[a-z0-9][a-z0-9-]{0,31}\z", RegexOptions.CultureInvariant)]
  private static partial Regex PluginId();
  /// <summary>
  /// Allows only digits, whitespace, commas, dots, signs and the letters M, L, H, V, C, S, Q, T, A
  /// and Z in either case.
  /// </summary>
  [GeneratedRegex(@"\A[0-9\s,.MmLlHhVvCcSsQqTtAaZz+-]+\z", RegexOptions.CultureInvariant)]
  private static partial Regex PluginPath();

  /// <summary>
  /// The prefix "plugin:" is 7 characters and the regex allows 1 to 32 more, so lengths 8 to 39 are
  /// checked before the regex runs; "plugin:a" is the shortest valid id at length 8.
  /// </summary>
  public static bool IsPluginId(string? id) => id is { Length: >= 8 and <= 39 } && PluginId().IsMatch(id);

  public static bool Validate(JsonElement p)
  {
    // The value must pass HostControlProtocol.Integer and lie between 0 and 2^53 − 1, the largest
    // integer a double holds exactly.
    static bool Revision(JsonElement x) => HostControlProtocol.Integer(x, "expectedRevision", out var value) && value is >= 0 and <= 9_007_199_254_740_991;
    if (!HostControlProtocol.String(p, "surfaceId", out var id) || id != "main" || !HostControlProtocol.String(p, "action", out var action)) return false;
    // Each arm passes its full list of allowed property names to Only before checking values.
    // Booleans must be JSON true or false, and widthDip must be a number in (0, 8192].
    return action switch
    {
      "set-unread-sessions" => HostControlProtocol.Only(p, "surfaceId", "action", "sessionIds") && UnreadSessions(p),
      "get-layout" => HostControlProtocol.Only(p, "surfaceId", "action"),
      "declare-rail-plugins" => HostControlProtocol.Only(p, "surfaceId", "action", "plugins") && ValidRailPlugins(p),
      "dismiss-home-history" => HostControlProtocol.Only(p, "surfaceId", "action", "revealChat", "expectedRevision") && Revision(p) && p.TryGetProperty("revealChat", out var reveal) && reveal.ValueKind is JsonValueKind.True or JsonValueKind.False,
      "declare-pages" => HostControlProtocol.Only(p, "surfaceId", "action", "pages") && DeclaredPages(p),
      "set-layout" => HostControlProtocol.Only(p, "surfaceId", "action", "layout", "expectedRevision") && Revision(p) && HostControlProtocol.String(p, "layout", out var layout) && Layouts.Contains(layout),
      "set-history-sidebar-state" => HostControlProtocol.Only(p, "surfaceId", "action", "isCollapsed", "expectedRevision") && Revision(p) && p.TryGetProperty("isCollapsed", out var isCollapsed) && isCollapsed.ValueKind is JsonValueKind.True or JsonValueKind.False,
      "open-workspace-chat" or "close-workspace-chat" or "reset-workspace-copilot-width" => HostControlProtocol.Only(p, "surfaceId", "action", "expectedRevision") && Revision(p),
      "set-workspace-copilot-width" => HostControlProtocol.Only(p, "surfaceId", "action", "widthDip", "expectedRevision") && Revision(p) && p.TryGetProperty("widthDip", out var width) && width.ValueKind == JsonValueKind.Number && width.TryGetDouble(out var value) && value > 0 && value <= 8192,
      "set-dock-side" => HostControlProtocol.Only(p, "surfaceId", "action", "side", "expectedRevision") && Revision(p) && HostControlProtocol.String(p, "side", out var side) && side is "left" or "right",
      _ => false,
    };
  }

  private static bool ValidRailPlugins(JsonElement p)
  {
    // Allows at most 32 plugins, and ids must be unique under ordinal comparison.
    if (!p.TryGetProperty("plugins", out var plugins) || plugins.ValueKind != JsonValueKind.Array || plugins.GetArrayLength() > 32) return false;
    var ids = new HashSet<string>(StringComparer.Ordinal);
    foreach (var plugin in plugins.EnumerateArray())
    {
      // A label must not be blank, must have no control characters, and must fit within both 32
      // UTF-16 units and 16 runes; 16 emoji stored as surrogate pairs (32 units) pass, but 17
      // fail.
      if (plugin.ValueKind != JsonValueKind.Object || !HostControlProtocol.Only(plugin, "id", "label", "iconPath", "defaultPinned")
        || !HostControlProtocol.String(plugin, "id", out var id) || !IsPluginId(id) || !ids.Add(id)
        || !HostControlProtocol.String(plugin, "label", out var label) || string.IsNullOrWhiteSpace(label) || label.Length > 32
        || label.EnumerateRunes().Count() > 16 || label.Any(char.IsControl)
        || !HostControlProtocol.String(plugin, "iconPath", out var icon)
        || icon.Length is <= 0 or > 4096 || !PluginPath().IsMatch(icon) || !plugin.TryGetProperty("defaultPinned", out var pinned)
        || pinned.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return false;
    }
    return true;
  }

  private static bool UnreadSessions(JsonElement p)
  {
    // Allows up to 4096 ids of 1 to 128 ASCII letters, digits, underscores or hyphens, with no
    // duplicates; an empty array passes.
    if (!p.TryGetProperty("sessionIds", out var ids) || ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() > 4096) return false;
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var item in ids.EnumerateArray())
    {
      // Non-string elements fail here, so the GetString call below always reads a string.
      if (item.ValueKind != JsonValueKind.String) return false;
      var session = item.GetString();
      if (session is not { Length: > 0 and <= 128 } || session.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-') || !seen.Add(session)) return false;
    }
    return true;
  }

  private static bool DeclaredPages(JsonElement p)
  {
    if (!p.TryGetProperty("pages", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > Pages.Count) return false;
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var item in items.EnumerateArray())
    {
      if (item.ValueKind != JsonValueKind.String) return false;
      var page = item.GetString();
      if (page is null || !Pages.Contains(page) || !seen.Add(page)) return false;
    }
    return true;
  }
}

using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// Stable selection result returned by the shared security search popup.
/// </summary>
public sealed class SecuritySearchSelection {
  /// <summary>
  /// Gets the selected leaf security.
  /// </summary>
  public Security Security { get; }

  /// <summary>
  /// Gets the display name selected from the search results.
  /// </summary>
  public string DisplayName { get; }

  /// <summary>
  /// Gets the code text selected from the search results.
  /// </summary>
  public string CodeText { get; }

  /// <summary>
  /// Creates a selection result.
  /// </summary>
  /// <param name="security">The selected security.</param>
  /// <param name="displayName">The selected display name.</param>
  /// <param name="codeText">The selected code text.</param>
  public SecuritySearchSelection(Security security, string displayName, string codeText) {
    // The security is stored unchecked, but null names and codes become empty strings so callers
    // can display or compare them without null checks.
    Security = security;
    DisplayName = displayName ?? string.Empty;
    CodeText = codeText ?? string.Empty;
  }
}

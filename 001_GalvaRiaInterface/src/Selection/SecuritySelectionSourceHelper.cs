namespace GalvaRia.Interface.Selection;

/// <summary>
/// Provides source-based broadcast policy for security selection chains.
/// </summary>
public static class SecuritySelectionSourceHelper {
  /// <summary>
  /// Returns whether the source should still continue down the post-receiver broadcast chain.
  /// </summary>
  /// <param name="selectionSource">The selection source.</param>
  /// <returns><c>true</c> when the source is a user-facing broadcast; otherwise, <c>false</c>.</returns>
  public static bool CanBroadcast(SecuritySelectionSource selectionSource) {
    // Only user interaction, search selection and external navigation continue the broadcast.
    // Every other source value, including any added later, stops after the receiver.
    return selectionSource == SecuritySelectionSource.UserInteraction || selectionSource == SecuritySelectionSource.SearchSelection || selectionSource == SecuritySelectionSource.ExternalNavigation;
  }
}

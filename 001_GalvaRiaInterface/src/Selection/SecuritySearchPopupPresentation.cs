using Avalonia.Controls;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// Describes how a shared 標的查詢 popup should attach and size itself.
/// </summary>
public sealed record SecuritySearchPopupPresentation {
  /// <summary>
  /// Uses an owned window so the popup can receive focus and reliable stacking.
  /// </summary>
  public bool UseOwnedWindow { get; init; }

  /// <summary>
  /// Makes the popup's rendered width match the placement target width.
  /// </summary>
  public bool MatchPlacementTargetWidth { get; init; }

  /// <summary>
  /// Aligns rule-title and result-row horizontal content with the popup's half-gutter row padding.
  /// </summary>
  public bool SeamlessWithPlacementTarget { get; init; }

  /// <summary>
  /// Reserves a fixed popup height up front.
  /// </summary>
  public double? FixedHeight { get; init; }

  /// <summary>
  /// Shared horizontal inset between the results-table sections and their column-header row.
  /// </summary>
  public double? ResultRowHorizontalInset { get; init; }
}

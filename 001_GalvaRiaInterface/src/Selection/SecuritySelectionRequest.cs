using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// Carries a selected security along with optional placement hints and source context.
/// </summary>
public sealed class SecuritySelectionRequest {
  /// <summary>
  /// Gets the selected security.
  /// </summary>
  public required Security Security { get; init; }

  /// <summary>
  /// Gets the current control that raised the interaction, if available.
  /// </summary>
  public Avalonia.Controls.Control SourceControl { get; init; }

  /// <summary>
  /// Gets the preferred target scope for receivers that choose where to apply the selection.
  /// </summary>
  public SecuritySelectionScopeKind PreferredScope { get; init; }

  /// <summary>
  /// Gets the origin of the selection through the chain.
  /// </summary>
  public SecuritySelectionSource SelectionSource { get; init; }

  /// <summary>
  /// Gets the preferred contract-page widget key for receiver routing.
  /// </summary>
  public string PreferredContractPageWidgetKey { get; init; }

  /// <summary>
  /// Gets the preferred contract-page period key for receiver routing.
  /// </summary>
  public string PreferredContractPagePeriodKey { get; init; }

  /// <summary>
  /// Gets the originating list of securities, if any.
  /// </summary>
  public IReadOnlyList<Security> SourceSecurities { get; init; }

  /// <summary>
  /// Gets the title associated with the origin list.
  /// </summary>
  public string SourceTitle { get; init; }

  /// <summary>
  /// Gets the originating list vertical offset, if any.
  /// </summary>
  public double? SourceVerticalOffset { get; init; }

  /// <summary>
  /// Gets the originating block, if any.
  /// </summary>
  public Block SourceBlock { get; init; }

  /// <summary>
  /// Gets the originating sort setting, if any.
  /// </summary>
  public (QuoteField Field, SortOrder Order)? SourceSort { get; init; }
}

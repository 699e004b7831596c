using System;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// Carries the newly selected security from a selection driver to subscribed consumers.
/// </summary>
public sealed class SecuritySelectionChangedEventArgs : EventArgs {
  /// <summary>
  /// Gets the security selected by the driver.
  /// </summary>
  public Security Security { get; }

  /// <summary>
  /// Creates argument data for a driver selection change.
  /// </summary>
  /// <param name="security">The newly selected security.</param>
  public SecuritySelectionChangedEventArgs(Security security) {
    // Stored as given, with no null or validity check, so handlers see exactly what the driver
    // raised.
    Security = security;
  }
}

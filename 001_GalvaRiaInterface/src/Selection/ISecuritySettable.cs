using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// Marks widgets that can receive a security selection by assigning to <see cref="security"/>.
/// </summary>
public interface ISecuritySettable : ISecuritySelectionReceiver {
  /// <summary>
  /// Gets or sets the current security for the receiver.
  /// </summary>
  Security security { get; set; }

  /// <summary>
  /// Default for every settable widget: selections from any source are accepted.
  /// </summary>
  bool ISecuritySelectionReceiver.CanApplySecuritySelection(SecuritySelectionSource selectionSource) {
    return true;
  }

  bool ISecuritySelectionReceiver.TryApplySecuritySelection(Security security, SecuritySelectionSource selectionSource) {
    // Securities flagged by Security.IsNullOrBad are refused and the current security is kept.
    if (Security.IsNullOrBad(security)) {
      return false;
    }

    this.security = security;
    return true;
  }
}

namespace GalvaRia.Interface.Selection;

/// <summary>
/// Carries option T-quote widget-specific configuration for group/radio behavior and row interactions.
/// </summary>
public sealed class OptionTQuoteWidgetConfig {
  /// <summary>
  /// Gets whether a single selection UI role is used for sender/receiver behavior.
  /// </summary>
  public SecuritySelectionRole SelectionRole { get; set; } = SecuritySelectionRole.SenderReceiver;

  /// <summary>
  /// Gets whether the widget should auto-select from a precomputed initial security when applied.
  /// </summary>
  public bool AutoSelectOnLoad { get; set; } = true;

  /// <summary>
  /// Gets or sets the behavior to execute when a grid row is activated.
  /// </summary>
  public GridRowActivateBehavior RowDoubleClickBehavior { get; set; }

  /// <summary>
  /// Gets or sets the text returned when no linked security is available.
  /// </summary>
  public string LinkedSecurityNoOptionText { get; set; }
}

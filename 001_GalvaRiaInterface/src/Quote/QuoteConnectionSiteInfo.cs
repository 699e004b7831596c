namespace GalvaRia.Interface.Quote;

/// <summary>
/// Describes one configured BBGW site row for kernel-owned connection state.
/// </summary>
public sealed class QuoteConnectionSiteInfo {
  /// <summary>
  /// Gets the configured BBGW port (business key within a host+group).
  /// </summary>
  public int Port { get; init; }

  /// <summary>
  /// Gets whether the connection is currently online.
  /// </summary>
  public bool IsOnline { get; init; }

  /// <summary>
  /// Gets whether this connection owns the market-data API surface.
  /// </summary>
  public bool IsCurrent { get; init; }

  /// <summary>
  /// Gets the stable composite session key ((GroupKey,Host,Port)).
  /// </summary>
  public string SessionKey { get; init; } = string.Empty;

  /// <summary>
  /// Gets the stable SessionTag: TCP_{group}:{host}:{port} or WS_{lang}.
  /// </summary>
  public string SessionTag { get; init; } = string.Empty;

  /// <summary>
  /// Gets the group type kind (Core, Exchange, Futures, …).
  /// </summary>
  public string GroupType { get; init; } = string.Empty;

  /// <summary>
  /// Gets the runtime join group key (matches BBGWInfo.LoginSetting.GetKey()).
  /// </summary>
  public string GroupKey { get; init; } = string.Empty;

  /// <summary>
  /// Gets the group display label.
  /// </summary>
  public string GroupDisplayName { get; init; } = string.Empty;

  /// <summary>
  /// Gets the services this session belongs to as text.
  /// </summary>
  public string ServiceTagsText { get; init; } = string.Empty;

  /// <summary>
  /// Gets whether this session belongs to the core login group.
  /// </summary>
  public bool IsCoreLoginGroup { get; init; }

  /// <summary>
  /// Gets the configured host or IP.
  /// </summary>
  public string HostOrIp { get; init; } = string.Empty;

  /// <summary>
  /// Gets the formatted address shown in connection UI.
  /// </summary>
  public string Address { get; init; } = string.Empty;
}

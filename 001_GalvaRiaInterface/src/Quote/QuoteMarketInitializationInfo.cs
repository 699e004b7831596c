using System;

namespace GalvaRia.Interface.Quote;

/// <summary>
/// Endpoint-neutral market initialization payload returned by a BBGW info request.
/// </summary>
public sealed class QuoteMarketInitializationInfo {
  /// <summary>
  /// Creates market initialization information.
  /// </summary>
  /// <param name="market">Single-character market code.</param>
  /// <param name="timeIndexDay">Normalized time index day value, such as <c>yyyyMMdd</c>.</param>
  /// <param name="rawMessage">Original endpoint info text for diagnostics.</param>
  public QuoteMarketInitializationInfo(string market, string timeIndexDay, string rawMessage) {
    // Market and time-index day are required and throw on null, though empty strings pass. The raw
    // text is only diagnostic, so null becomes empty.
    Market = market ?? throw new ArgumentNullException(nameof(market));
    TimeIndexDay = timeIndexDay ?? throw new ArgumentNullException(nameof(timeIndexDay));
    RawMessage = rawMessage ?? string.Empty;
  }

  /// <summary>
  /// Gets the market owned by this payload.
  /// </summary>
  public string Market { get; }

  /// <summary>
  /// Gets the normalized time-index day.
  /// </summary>
  public string TimeIndexDay { get; }

  /// <summary>
  /// Gets the raw response message.
  /// </summary>
  public string RawMessage { get; }
}

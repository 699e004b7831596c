namespace GalvaRia.Interface.Quote;

/// <summary>
/// Reports the result of an operator switch between configured connection sites.
/// </summary>
public sealed class QuoteConnectionSiteSwitchResult {
  /// <summary>
  /// Gets whether the switch succeeded.
  /// </summary>
  public bool IsSuccess { get; init; }

  /// <summary>
  /// Gets the legacy BBGW API error code reported by the switch.
  /// </summary>
  public int ErrorCode { get; init; }

  /// <summary>
  /// Gets the operator-facing failure message when the switch did not succeed.
  /// </summary>
  public string Message { get; init; } = string.Empty;

  /// <summary>
  /// Creates a successful switch result.
  /// </summary>
  public static QuoteConnectionSiteSwitchResult Success() {
    // Success leaves ErrorCode at 0 and Message empty.
    return new QuoteConnectionSiteSwitchResult {
      IsSuccess = true
    };
  }

  /// <summary>
  /// Creates a failed switch result.
  /// </summary>
  /// <param name="errorCode">Legacy BBGW API error code reported by the switch.</param>
  /// <param name="message">Operator-facing failure message.</param>
  public static QuoteConnectionSiteSwitchResult Failure(int errorCode, string message) {
    // IsSuccess stays false here, so the flag signals failure even when errorCode is 0. A null
    // message becomes empty.
    return new QuoteConnectionSiteSwitchResult {
      ErrorCode = errorCode,
      Message = message ?? string.Empty
    };
  }
}

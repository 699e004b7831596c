using System;
using System.Collections.Generic;
using System.Threading;

namespace GalvaRia.Interface.Quote;

/// <summary>
/// Captures the BBGW session selected by a user-initiated request before its API task enters the queue.
/// </summary>
public sealed class QuoteRequestRouteCapture : IDisposable {
  /// <summary>
  /// AsyncLocal makes the capture follow the current execution context, so awaited work of the user
  /// action records into it and unrelated requests do not.
  /// </summary>
  private static readonly AsyncLocal<QuoteRequestRouteCapture> Current =
    new AsyncLocal<QuoteRequestRouteCapture>();
  private readonly HashSet<string> _sessionKeys = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// Field initializers run before the constructor body, so the outer capture is saved before this
  /// one becomes current.
  /// </summary>
  private readonly QuoteRequestRouteCapture _previous = Current.Value;
  private bool _closed;

  private QuoteRequestRouteCapture() {
    Current.Value = this;
  }

  /// <summary>
  /// Starts a capture scope for the synchronous user action on the current task line.
  /// </summary>
  public static QuoteRequestRouteCapture Begin() {
    return new QuoteRequestRouteCapture();
  }

  /// <summary>
  /// Records a selected session while a capture scope is active.
  /// </summary>
  public static void RecordSelection(string sessionKey) {
    QuoteRequestRouteCapture current = Current.Value;
    if (current == null) {
      return;
    }

    // The lock and closed flag stop any key from being added after Dispose, even from another
    // thread.
    lock (current._sessionKeys) {
      if (!current._closed) {
        current._sessionKeys.Add(sessionKey);
      }
    }
  }

  /// <summary>
  /// Gets whether a selected session belongs to this capture scope.
  /// </summary>
  /// <param name="sessionKey">Stable BBGW session key.</param>
  public bool Contains(string sessionKey) {
    lock (_sessionKeys) {
      return _sessionKeys.Contains(sessionKey);
    }
  }

  /// <summary>
  /// Closes this capture scope without closing a later request's scope.
  /// </summary>
  public void Dispose() {
    if (ReferenceEquals(Current.Value, this)) {
      Current.Value = _previous;
    }

    lock (_sessionKeys) {
      _closed = true;
    }
  }
}

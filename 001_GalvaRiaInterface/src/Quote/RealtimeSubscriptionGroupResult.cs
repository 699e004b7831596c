using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using System;

namespace GalvaRia.Interface.Quote;

/// <summary>
/// Represents assignment and subscription of one ordered representative-security batch.
/// </summary>
public sealed class RealtimeSubscriptionGroupResult {
  /// <summary>
  /// Creates one preassigned subscription group result.
  /// </summary>
  /// <param name="representativeSecurity">Representative security used for WS or TCP service routing.</param>
  /// <param name="job">Framework push job for the assigned session.</param>
  public RealtimeSubscriptionGroupResult(
    Security representativeSecurity,
    IPushJob<IRealTimePushData> job) {
    // Each constructor sets only one of Job and Retry: this one leaves Retry null and the other
    // leaves Job null, so a group never carries both.
    RepresentativeSecurity = representativeSecurity;
    Job = job;
  }

  /// <summary>
  /// Creates one TCP subscription group result that registers on the selected fixed worker.
  /// </summary>
  /// <param name="representativeSecurity">Representative security used for the selected TCP session.</param>
  /// <param name="retry">Legacy TCP subscribe worker after the initial bias selection already waited.</param>
  public RealtimeSubscriptionGroupResult(
    Security representativeSecurity,
    Func<IPushJob<IRealTimePushData>> retry) {
    // Job stays null here, so a push job for this group can only come from calling Retry.
    RepresentativeSecurity = representativeSecurity;
    Retry = retry;
  }

  /// <summary>
  /// Gets the representative security for this group.
  /// </summary>
  public Security RepresentativeSecurity { get; }

  /// <summary>
  /// Gets the assigned push job.
  /// </summary>
  public IPushJob<IRealTimePushData> Job { get; }

  /// <summary>
  /// Gets the fixed-line retry used only after a TCP subscribe worker loses its registration.
  /// </summary>
  public Func<IPushJob<IRealTimePushData>> Retry { get; }
}

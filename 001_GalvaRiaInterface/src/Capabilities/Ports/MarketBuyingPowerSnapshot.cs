using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 描述交易端报证券市场可买数量前端需要消费的 UI 快照。
/// </summary>
public sealed record MarketBuyingPowerSnapshot
(
  bool Success,
  string ErrorCode,
  string Message,
  string AccountId,
  double Available,
  string SideDisplayName,
  string HedgeFlagDisplayName,
  IReadOnlyList<MarketBuyingPowerEstimate> Estimates
)
{
  /// <summary>
  /// 构造一个失败快照。
  /// </summary>
  /// <param name="errorCode">失败代码。</param>
  /// <param name="message">失败说明。</param>
  /// <returns>表示失败结果的 UI 快照。</returns>
  public static MarketBuyingPowerSnapshot Fail (string errorCode, string message) =>
    new (
      false,
      errorCode,
      message,
      null,
      0,
      string.Empty,
      string.Empty,
      Array.Empty <MarketBuyingPowerEstimate> ()
    );
}

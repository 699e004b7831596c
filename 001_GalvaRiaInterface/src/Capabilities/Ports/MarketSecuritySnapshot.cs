using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 描述交易端证券搜索前端需要消费的证券点击快照。
/// </summary>
public sealed record MarketSecuritySnapshot
(
  Security Security,
  string Name,
  string MarketCode,
  string DisplayCode,
  string VarietyCode,
  string ProductClass,
  string ProductClassDisplayName,
  bool IsMainContract
);

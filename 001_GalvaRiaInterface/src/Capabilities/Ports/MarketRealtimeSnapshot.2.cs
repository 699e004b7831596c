using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 描述客观行情里最新价前端需要消费的快照。
/// </summary>
public sealed record MarketRealtimeSnapshot
(
  Security Security,
  string Name,
  double Latest,
  double Open,
  double High,
  double Low,
  double? RisePercent,
  double? Volume,
  double? Position,
  string OptionType = null,
  double? ExercisePrice = null,
  string ExpireDate = null,
  double? ImpliedVolatility = null,
  double? Delta = null,
  double? Gamma = null,
  double? Rho = null,
  double? Theta = null,
  double? Vega = null
);

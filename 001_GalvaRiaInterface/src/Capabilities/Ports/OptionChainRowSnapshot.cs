namespace GalvaRia.Interface.Capabilities.Ports;

using GalvaRia.Model;

/// <summary>
/// オプションチェーンの 1 契約分の表示向けスナップショットを表します。
/// </summary>
public sealed record OptionChainRowSnapshot(Security OptionSecurity, Security TargetSecurity, string? Name, string? OptionType, double? Strike, double? Latest, double? ChangePercent, double? Volume, double? Position, string? ExpireDate, double? ImpliedVolatility, double? Delta, double? Gamma, double? Rho, double? Theta, double? Vega);

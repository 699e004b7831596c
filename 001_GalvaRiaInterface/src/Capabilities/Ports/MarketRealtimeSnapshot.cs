/*
 * Holds one realtime market quote for a security as an immutable positional record, compared by
 * value, with option Greeks, price limits and top-of-book fields kept optional.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// The first nine parameters must always be given; every later one defaults to null, so non-option
/// quotes can leave them out.
/// </summary>
public sealed record MarketRealtimeSnapshot(
    GalvaRia.Model.Security Security,
    string Name,
    double Latest,
    double Open,
    double High,
    double Low,
    double? RisePercent,
    double? Volume,
    double? Position,
    string? ChangeReferenceKind = null,
    string? OptionType = null,
    double? ExercisePrice = null,
    string? ExpireDate = null,
    double? ImpliedVolatility = null,
    double? Delta = null,
    double? Gamma = null,
    double? Rho = null,
    double? Theta = null,
    double? Vega = null,
    double? UpperLimit = null,
    double? LowerLimit = null,
    string? PriceLimitStatus = null,
    double? BidPrice = null,
    double? AskPrice = null,
    double? BidVolume = null,
    double? AskVolume = null,
    double? Amount = null,
    DateTimeOffset? EffectiveAt = null);

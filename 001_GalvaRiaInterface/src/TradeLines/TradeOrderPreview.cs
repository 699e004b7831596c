/*
 * Immutable record pairing an owner id with a security and a preview price.
 */
namespace GalvaRia.Interface.TradeLines;

public sealed record TradeOrderPreview(
    string OwnerId,
    string Security,
    double Price);

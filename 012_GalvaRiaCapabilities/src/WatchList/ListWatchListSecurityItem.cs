namespace GalvaRia.Capabilities.WatchList;

/// <summary>
/// One watch-list security row returned by <see cref="ListWatchListSecurities"/>.
/// </summary>
/// <param name="Index">
/// One-based up-pushed order of this row (FSM CmdOrder). Pass back as
/// <c>TargetIndex</c> on a subsequent <c>ReorderWatchList</c> call.
/// </param>
/// <param name="Code">
/// 6-digit security ticker, e.g. "005930". Pass back as <c>Code</c> on a
/// subsequent <c>RemoveWatchList</c> call.
/// </param>
/// <param name="Market">
/// Korea market code echoed by the API: USP (KOSPI), USD (KOSDAQ),
/// NXT (Nextrade). Pass back as <c>Market</c> on a subsequent <c>RemoveWatchList</c>
/// call — the API distinguishes by market even when the code overlaps (e.g. NXT-handled KOSPIs/KOSDAQs).
/// </param>
/// <param name="Security">
/// User-facing security label such as "KRW" or "NKRW". This is the same value
/// supplied when adding the watch-list item; it is display metadata, not
/// tradable inventory and not an order-gate flag.
/// </param>
/// <param name="Name">
/// Korean security name as returned by kispy's <c>[국내주식] 시세 > 관심종목</c>
/// command. May be null when the watch-list endpoint returned it empty. Human label only;
/// do not key any state on it.
/// </param>
public sealed record ListWatchListSecurityItem(
    int Index,
    string Code,
    string Market,
    string Security,
    string? Name,
    double? LastPrice,
    double? ChangeAmount,
    double? ChangePercent,
    double? ChangeReferencePrice,
    string? ChangeReferenceKind,
    string? PriceLimitStatus,
    long? EffectiveAtMs);

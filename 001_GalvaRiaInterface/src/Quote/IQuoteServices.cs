/*
 * Records and enums shared with the quote connection site service.
 */
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;

namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情接入点快照。地址和端口在 Core adapter 边界转为文本，顶层不再依赖 Core 协议类型。
/// </summary>
public sealed record QuoteConnectionSiteInfo
{
    /// <summary>
    /// SessionKey, Address and Port match the arguments that SwitchConnectionSiteAsync takes to
    /// choose a site.
    /// </summary>
    public required string SessionKey { get; init; }
    public required string Address { get; init; }
    public required int Port { get; init; }
    public required bool IsCurrent { get; init; }
    public required int ConnectionCount { get; init; }
    /// <summary>
    /// Required yet nullable, so initializers must set DisplayName explicitly even when there is no
    /// name.
    /// </summary>
    public required string? DisplayName { get; init; }
    public required long ResponseSpeedBytesPerSecond { get; init; }
}

public enum QuoteConnectionSiteSwitchResult
{
    Switched,
    /// <summary>
    /// The only result besides Switched.
    /// </summary>
    NotFound,
}

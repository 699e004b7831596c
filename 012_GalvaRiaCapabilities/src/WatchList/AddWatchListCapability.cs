/*
 * Defines the request for adding a contract to the watch list, named by keyword or by code and
 * market, and the result record returned.
 */
namespace GalvaRia.Capabilities.WatchList;

/// <summary>用户把合约加入自选（AI 入口）。</summary>
public sealed class AddWatchListCapabilityRequest
{
    public string? Keyword { get; set; }
    public string? Code { get; set; }
    public string? Market { get; set; }
    public bool AddToBegin { get; set; } = true;
}

public sealed record AddWatchListCapabilityResult(string Status, string Security, string Code, string Market, int TotalCount);

/*
 * Records for cached account-analysis data, stored as JSON: a state list of per-day entries, an
 * envelope pairing a version number with a string payload, and an agreement flag. Each day's
 * Sections maps a section name to rows, and each row is a dictionary of string fields.
 */
using System;
using GalvaRia.Business.Paths;
using GalvaRia.Util;

namespace GalvaRia.Business.AccountAnalysis;

internal sealed class AccountAnalysisCacheState
{
    public System.Collections.Generic.List<AccountAnalysisCacheDay> Days { get; set; } = [];

    /// <summary>
    /// Removes every entry with the same Date string before appending, so repeated calls keep one
    /// entry per date. The new entry goes to the end of the list, not to the old entry's position.
    /// </summary>
    internal void Upsert(AccountAnalysisCacheDay day)
    {
        Days.RemoveAll(item => item.Date == day.Date);
        Days.Add(day);
    }
}

internal sealed class AccountAnalysisCacheEnvelope
{
    public int Version { get; set; } = 1;

    public string Payload { get; set; } = string.Empty;
}

internal sealed class AccountAnalysisCacheDay
{
    public string Date { get; set; } = string.Empty;

    public string AccountName { get; set; } = string.Empty;

    public string Currency { get; set; } = "人民币";

    public string MarkToMarket { get; set; } = "1";

    public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>> Sections { get; set; } = new(StringComparer.Ordinal);
}

internal sealed class AccountAgreementState
{
    public bool Accepted { get; set; }
}

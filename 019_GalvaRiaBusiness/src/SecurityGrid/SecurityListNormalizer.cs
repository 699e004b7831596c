/*
 * Filters a sequence of securities, skipping those flagged by Security.IsNullOrBad. Later
 * duplicates, matched by case-insensitive ToString text, are dropped while first-seen order is
 * kept. A null input gives an empty list.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Business.SecurityGrid;

/// <summary>Shared security list normalization used by grid workers and helpers.</summary>
internal static class SecurityListNormalizer
{
    internal static List<Security> NormalizeSecurities(IEnumerable<Security> securities)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<Security>();
        foreach (var security in securities ?? [])
        {
            if (Security.IsNullOrBad(security))
                continue;

            var key = security.ToString();
            // When two entries' text differs only in letter case, only the first is kept.
            if (!seen.Add(key))
                continue;

            normalized.Add(security);
        }

        return normalized;
    }
}

/*
 * Adds a security's fields to the per-security map at most once per addedSecurities set: a repeat
 * returns false and changes nothing, otherwise the fields are copied into a new list or appended
 * to an existing one without removing duplicates.
 */
using GalvaRia.Model;

namespace App.QuoteAdapters;

internal static class SecurityFieldMerger
{
    internal static bool TryAddSecurityFields(Dictionary<Security, List<QuoteField>> fieldsBySecurity, HashSet<Security> addedSecurities, Security security, List<QuoteField> fields)
    {
        if (!addedSecurities.Add(security))
            return false;
        if (!fieldsBySecurity.TryGetValue(security, out var list))
            fieldsBySecurity[security] = new List<QuoteField>(fields);
        else
            list.AddRange(fields);
        return true;
    }
}

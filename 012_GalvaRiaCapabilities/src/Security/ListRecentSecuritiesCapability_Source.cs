/*
 * Declares the data for listing recent securities: an empty request, numbered items with code,
 * market and security, and a result with a total count.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Security;

public sealed class ListRecentSecuritiesCapabilityRequest;

public sealed record RecentSecurityItem(
    int Index,
    string Code,
    string Market,
    string Security);

public sealed record ListRecentSecuritiesCapabilityResult(
    IReadOnlyList<RecentSecurityItem> Securities,
    int TotalCount);

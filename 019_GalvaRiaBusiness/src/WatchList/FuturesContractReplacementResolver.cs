/*
 * Decides whether a Chinese futures security may be swapped for another contract of the same kind,
 * and builds that replacement. CanReplaceFuturesSecurity is the gate;
 * ResolveReplacementSecurityAsync derives the kind string from the source code and either looks up
 * the cached main contract or composes a new code from the kind and replaceType. Failures come
 * back as Security.BadSecurity rather than as exceptions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.WatchList;

public static class FuturesContractReplacementResolver
{
    public static bool CanReplaceFuturesSecurity(Security security)
    {
        if (Security.IsNullOrBad(security) || !security.Market.IsOnlyChinaFutures())
        {
            return false;
        }

        var code = security.Code.ToString()!;
        // Any non-index China futures code passes; index futures pass only when the code contains
        // none of LX0 to LX3, matched case-insensitively.
        if (!security.Market.IsIndexFuture())
        {
            return true;
        }

        return !code.Contains("LX0", StringComparison.OrdinalIgnoreCase) &&
               !code.Contains("LX1", StringComparison.OrdinalIgnoreCase) &&
               !code.Contains("LX2", StringComparison.OrdinalIgnoreCase) &&
               !code.Contains("LX3", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSyntheticContractCode(string code, string marker)
    {
        return code.Contains(marker, StringComparison.Ordinal);
    }

    public static async Task<Security> ResolveReplacementSecurityAsync(Security source, string replaceType)
    {
        var kind = FuturesKindTypeClass.GetHomeSecurityTypeStr(source.Code.ToString()!);
        if (string.IsNullOrWhiteSpace(kind))
        {
            return Security.BadSecurity;
        }

        if (replaceType == "main")
        {
            // The first cached main contract whose kind string equals the source's, compared
            // ordinally, is returned; no match gives BadSecurity.
            var mainSecurities = await MainContractClass.Getinstance().GetCacheMainContractSecutiry();
            foreach (var candidate in mainSecurities)
            {
                if (FuturesKindTypeClass.GetHomeSecurityTypeStr(candidate.Code.ToString()!)
                    .Equals(kind, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            return Security.BadSecurity;
        }

        if (MarketEx.IsAvgFutures(source.Market))
        {
            // Strips all trailing 'F' characters, removes every digit and trims; for example
            // "XY12F" becomes "XY", giving "XY" + replaceType + "F".
            var avgCode = Regex.Replace(
                    source.Code.ToString()!.TrimEnd('F'),
                    "[0-9]",
                    string.Empty,
                    RegexOptions.IgnoreCase)
                .Trim();
            return string.IsNullOrWhiteSpace(avgCode)
                ? Security.BadSecurity
                : new Security(source.Market, avgCode + replaceType + "F");
        }

        return new Security(source.Market, kind + replaceType);
    }
}

/*
 * Makes a chain label for a futures-option month. It tries the kind name, then the contract's
 * Chinese name, then its display code, and appends a series marker for serial months.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Options;

public static class OptionChainNameHelper
{
    public static string BuildTargetDisplayName(
        Security target,
        string monthKey,
        bool isSerial,
        string? kindDisplayName = null,
        string? futuresCode = null)
    {
        var targetCode = target.Code.ToString();
        var baseName = string.Empty;

        // The kind name is joined to the target's suffix after the futures code: futuresCode "m",
        // target "m2509" and kind name "K" give "K2509".
        if (!string.IsNullOrWhiteSpace(kindDisplayName) &&
            !string.IsNullOrWhiteSpace(futuresCode) &&
            targetCode.StartsWith(futuresCode, StringComparison.OrdinalIgnoreCase))
        {
            var suffix = targetCode[futuresCode.Length..];
            baseName = string.IsNullOrWhiteSpace(suffix)
                ? kindDisplayName
                : kindDisplayName + suffix;
        }
        else if (!string.IsNullOrWhiteSpace(kindDisplayName))
        {
            baseName = kindDisplayName;
        }

        var codeF = new Code_F(targetCode, target.Market);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = codeF.TargetContract?.GetChineseName() ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = codeF.DisplayCode ?? targetCode;
        }

        // The marker is added only when the name does not already carry it.
        if (isSerial && !baseName.Contains("系列", StringComparison.Ordinal))
        {
            baseName += " 系列";
        }

        // monthKey is the last resort when every source came out blank.
        return string.IsNullOrWhiteSpace(baseName) ? monthKey : baseName;
    }
}

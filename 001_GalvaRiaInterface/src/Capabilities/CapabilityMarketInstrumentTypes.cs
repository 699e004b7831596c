/*
 * Maps internal market codes to instrument-type strings such as security, index, fund, bond,
 * forex, option and future. The lookup is case-insensitive and frozen, and it is built once when
 * the type is first used. TryResolve trims the input and looks it up, and IsFuture and IsIndex are
 * thin checks built on it. Build fills the table group by group through Register. Register assigns
 * by indexer, so a code repeated in a later group would take that later group's type instead of
 * throwing.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities;

public static class CapabilityMarketInstrumentTypes
{
    public const string Future = "future";
    public const string Index = "index";

    /// <summary>
    /// OrdinalIgnoreCase makes "usha" resolve exactly like "USHA"; the frozen dictionary cannot
    /// change after initialization.
    /// </summary>
    private static readonly FrozenDictionary<string, string> MarketTypes =
        Build().ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    public static bool TryResolve(string? market, out string instrumentType)
    {
        // A null input becomes empty and surrounding whitespace is dropped; empty input skips the
        // lookup and yields false with an empty type.
        var normalized = (market ?? string.Empty).Trim();
        if (normalized.Length > 0 && MarketTypes.TryGetValue(normalized, out var mapped))
        {
            instrumentType = mapped;
            return true;
        }

        instrumentType = string.Empty;
        return false;
    }

    /// <summary>
    /// Compares the resolved type with the constant, so for example " uiff " trims, resolves to
    /// "future" and returns true.
    /// </summary>
    public static bool IsFuture(string? market) =>
        TryResolve(market, out var instrumentType) && instrumentType == Future;

    public static bool IsIndex(string? market) =>
        TryResolve(market, out var instrumentType) && instrumentType == Index;

    private static IReadOnlyDictionary<string, string> Build()
    {
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Register(types, "security", "USHA", "USHB", "USHT", "USZA", "USZB", "USZP", "USTM", "UNQQ",
            "UNQS", "UUSA", "UNYN", "UNYC", "UUSD", "UNYA", "UHKM", "UHKG");
        Register(types, Index, "USHI", "USZI", "USTI", "UFII", "UNYI", "UNQI",
            "UHKI", "UCFI", "UCOI", "UCVI", "URFI", "USWS", "UZZI", "URFA", "UEUI",
            "USKI", "UZKI", "UFIA", "UFIH", "UFIK", "UGFI");
        Register(types, "fund", "USHJ", "USZJ", "UHKT");
        Register(types, "bond", "USHD", "USZD");
        Register(types, "forex", "UFXB", "UFXR", "UFXC", "UFXN", "UFXM");
        Register(types, "option", "UCFX", "USOO", "UZOO", "UCFT", "UDLO", "UCFL", "UZCO", "UGFO", "UIFB");
        Register(types, Future,
            "UIFF", "UCFS", "UCFD", "UCFZ", "UDEF", "UGFF", "USGG", "UCMN", "UFIS", "UCMS", "ULMF", "UMEF",
            "UNXF", "UCXF", "UCTF", "UHFI", "UHFF", "UHFS", "UHFR", "UHFZ");
        return types;
    }

    /// <summary>
    /// Plain indexer assignment rather than Add, so a repeated market code overwrites instead of
    /// throwing.
    /// </summary>
    private static void Register(Dictionary<string, string> types, string instrumentType, params string[] markets)
    {
        foreach (var market in markets)
            types[market] = instrumentType;
    }
}

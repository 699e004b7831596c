/*
 * Protocol helpers for decoded values and server lists. ProtocolResponseSemantics maps a V2
 * request's source parameter to a ProtocolFieldSource and recognises the -1 time marker.
 * ProtocolServerGroupDecoder parses comma-separated server entries into ProtocolServerGroup
 * objects. ParseV2 keeps host, port and tags, while ParseV3 also fills AddressList from the host
 * and from an optional list of extra endpoints. Malformed entries are logged and skipped, so the
 * result holds only entries that parsed.
 */
namespace GalvaRia.QuoteCore.Protocols;

using App.Interop;
using App.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

public static class ProtocolResponseSemantics
{
    #region Internal Methods

    /// <summary>
    /// TimeStampConverter.ToTimestamp returns -1 for non-positive input and for dates it cannot
    /// build, so this test matches those outcomes too.
    /// </summary>
    public static bool IsTrendPreviousClosePoint(long decodedTime)
        => decodedTime == -1;

    /// <summary>
    /// Read the optional V2 section-source selector from a typed command.
    /// </summary>
    internal static ProtocolFieldSource? GetFieldSource(DataRequest request)
    {
        // Requests that are not V2, V2 requests without the parameter, and values matching none of
        // the four known strings all give null.
        if (request is not DataRequestV2 v2Request ||
            !v2Request.Parameters.TryGetValue(StringDecoder.GetString40(), out string rawValue))
            return null;

        return rawValue switch
        {
            var _ when rawValue == StringDecoder.GetString243() => ProtocolFieldSource.Basic,
            var _ when rawValue == StringDecoder.GetString244() => ProtocolFieldSource.Financial,
            var _ when rawValue == StringDecoder.GetString245() => ProtocolFieldSource.Calculated,
            var _ when rawValue == StringDecoder.GetString246() => ProtocolFieldSource.PreviousClose,
            _ => null
        };
    }

    #endregion
}

/// <summary>
/// One server group entry.
/// Each entry contains the host, port, and zero or more service tag strings.
/// </summary>
public sealed class ProtocolServerGroup
{
    /// <summary>Host name or IP address of the server.</summary>
    public string HostOrIp { get; init; } = string.Empty;
    /// <summary>TCP port of the server.</summary>
    public int Port { get; init; }
    /// <summary>Group tags that identify what this server group provides.</summary>
    public string[] ServiceTags { get; init; } = Array.Empty<string>();
    /// <summary>Resolved IP endpoints for this group entry.</summary>
public List<IPEndPoint> AddressList { get; } = new();
}

/// <summary>
/// Protocol server group decoder.
/// Payload format: "host:port:tag1;tag2;..,host:port:..."
/// </summary>
public static class ProtocolServerGroupDecoder
{
    /// <summary>
    /// Parse a comma-separated server group string into a list of <see cref="ProtocolServerGroup"/>.
    /// Empty or whitespace entries are skipped.
    /// </summary>
    public static List<ProtocolServerGroup> ParseV2(string rawValue)
    {
        var result = new List<ProtocolServerGroup>();
        // Null, empty and whitespace input return an empty list without logging.
        if (string.IsNullOrWhiteSpace(rawValue))
            return result;

        ProtocolLog.WriteInfo(StringDecoder.GetString247() + rawValue);

        // Entries are split on commas before tags are parsed, so within an entry the tags are in
        // effect separated only by ';'.
        string[] entries = rawValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawEntry in entries)
        {
            string trimmed = rawEntry.Trim();
            if (trimmed.Length == 0)
                continue;

            string[] parts = Split(trimmed);
            if (parts.Length < 3)
            {
                ProtocolLog.WriteWarn(StringDecoder.GetString248() + trimmed);
                continue;
            }

            string host = parts[0];
            if (string.IsNullOrWhiteSpace(host))
            {
                ProtocolLog.WriteWarn(StringDecoder.GetString249() + trimmed);
                continue;
            }

            // Parsing as ushort keeps the port within 0 to 65535 before it is stored in the int
            // Port.
            if (!ushort.TryParse(parts[1], out ushort port))
            {
                ProtocolLog.WriteWarn(StringDecoder.GetString250() + trimmed);
                continue;
            }

            string[] tags = SplitTags(parts[2]);

            var group = new ProtocolServerGroup
            {
                HostOrIp = host,
                Port = port,
                ServiceTags = tags,
            };

            result.Add(group);
            // The logged index is the group's position in result, which counts only accepted
            // entries, not raw ones.
            ProtocolLog.WriteInfo($"{StringDecoder.GetString251()}{result.Count - 1}{StringDecoder.GetString252()}{group.HostOrIp}{StringDecoder.GetString253()}{group.Port}{StringDecoder.GetString254()}{Join(tags)}{StringDecoder.GetString255()}{trimmed}");
        }

        return result;
    }

    /// <summary>
    /// Parse a comma-separated server group string into a list of <see cref="ProtocolServerGroup"/>.
    /// Empty or whitespace entries are skipped.
    /// </summary>
    public static List<ProtocolServerGroup> ParseV3(string rawValue)
    {
        var result = new List<ProtocolServerGroup>();
        if (string.IsNullOrWhiteSpace(rawValue))
            return result;

        ProtocolLog.WriteInfo(StringDecoder.GetString256() + rawValue);

        string[] entries = rawValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawEntry in entries)
        {
            string trimmed = rawEntry.Trim();
            if (trimmed.Length == 0)
                continue;

            string[] parts = Split(trimmed);
            if (parts.Length < 3)
            {
                ProtocolLog.WriteWarn(StringDecoder.GetString257() + trimmed);
                continue;
            }

            string host = parts[0];
            if (string.IsNullOrWhiteSpace(host))
            {
                ProtocolLog.WriteWarn(StringDecoder.GetString258() + trimmed);
                continue;
            }

            if (!ushort.TryParse(parts[1], out ushort port))
            {
                ProtocolLog.WriteWarn(StringDecoder.GetString259() + trimmed);
                continue;
            }

            string[] tags = SplitTags(parts[2]);

            var group = new ProtocolServerGroup
            {
                HostOrIp = host,
                Port = port,
                ServiceTags = tags,
            };

            // A host that is not an IP literal is only logged. The group is still kept, with only
            // the extra endpoints, if any, in AddressList.
            if (IPAddress.TryParse(host, out IPAddress address))
                group.AddressList.Add(new IPEndPoint(address, port));
            else
                ProtocolLog.WriteWarn(StringDecoder.GetString260() + trimmed);

            // V3 optional 4th segment: '#'-separated ip-port pairs appended to this
            // group's AddressList.
            if (parts.Length >= 4)
            {
                string[] pairs = parts[3].Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string rawPair in pairs)
                {
                    string pair = rawPair.Trim();
                    if (pair.Length == 0)
                        continue;

                    string[] kv = SplitPair(pair);
                    // The port is checked before the address, so a pair with a bad port logs the
                    // port message even if its address is also bad.
                    if (kv.Length < 2 || !ushort.TryParse(kv[1], out ushort extraPort))
                    {
                        ProtocolLog.WriteWarn(StringDecoder.GetString261() + pair);
                        continue;
                    }

                    if (!IPAddress.TryParse(kv[0], out IPAddress extraAddress))
                    {
                        ProtocolLog.WriteWarn(StringDecoder.GetString262() + pair);
                        continue;
                    }

                    group.AddressList.Add(new IPEndPoint(extraAddress, extraPort));
                }
            }

            // Groups are added even when AddressList is empty, so callers that need endpoints must
            // check it.
            result.Add(group);
            ProtocolLog.WriteInfo($"{StringDecoder.GetString263()}{result.Count - 1}{StringDecoder.GetString252()}{group.HostOrIp}{StringDecoder.GetString253()}{group.Port}{StringDecoder.GetString254()}{Join(tags)}{StringDecoder.GetString264()}{Join(group.AddressList)}{StringDecoder.GetString255()}{trimmed}");
        }

        return result;
    }

    #region Private Methods

    /// <summary>
    /// Tags are split on ';' or ',', trimmed, and blanks dropped; a null value gives an empty
    /// array.
    /// </summary>
    private static string[] SplitTags(string value)
    {
        return Array.ConvertAll(
            (value ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries),
            static entry => entry.Trim()).Where(static entry => entry.Length > 0).ToArray();
    }

    private static string[] Split(string b)
    {
        // Empty segments are kept so positions stay fixed: "::x" gives an empty host and an empty
        // port instead of moving x forward.
        return Array.ConvertAll(b.Split(':', StringSplitOptions.None), static entry => entry.Trim());
    }

    private static string[] SplitPair(string b)
    {
        // Empty pieces are dropped, so "a--b" still gives two parts; the caller ignores any piece
        // after the second.
        return Array.ConvertAll(b.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries), static entry => entry.Trim());
    }

    /// <summary>Merge a string array into one string with the tag separator.</summary>
    private static string Join(string[] b)
        => string.Join(StringDecoder.GetString69(), b ?? Array.Empty<string>());

    /// <summary>Format up to eight endpoints, noting how many more were left out.</summary>
    private static string Join(IReadOnlyCollection<IPEndPoint> b)
    {
        // Example: with 11 endpoints the first eight are joined and the suffix carries the count
        // 3.
        IEnumerable<string> chunk = b.Take(8).Select(static entry => entry.ToString());
        string suffix;
        if (b.Count <= 8)
            suffix = string.Empty;
        else
            suffix = $"{StringDecoder.GetString265()}{b.Count - 8}{StringDecoder.GetString192()}";

        return string.Join(StringDecoder.GetString69(), chunk) + suffix;
    }

    #endregion
}

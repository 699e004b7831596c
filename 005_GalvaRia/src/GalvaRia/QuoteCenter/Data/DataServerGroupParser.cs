/*
 * Turns server-group descriptions into QuoteServer runtime entries from two sources: protocol
 * strings decoded by ProtocolServerGroupDecoder in V2 or V3 format, and XML endpoint nodes from
 * configuration. Decoded groups are copied field by field, marked Primary and tagged with their
 * format. V3 groups whose service tags match a skip rule are dropped before conversion. Configured
 * endpoints are checked one at a time, invalid ones are logged and skipped, and their tag text is
 * split into a trimmed array.
 */
using GalvaRia.Logging;
using System.Xml.Linq;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Data;

internal static class DataServerGroupParser
{
    internal static List<App.QuoteAdapters.QuoteServer> ParseAuthServerGroupsV2(string rawValue)
        => ProtocolServerGroupDecoder.ParseV2(rawValue)
            .Select(group => ToRuntimeGroup(group, DataServerGroupType.V2))
            .ToList();

    /// <summary>
    /// Unlike V2, V3 input is filtered through ShouldSkipV3ServerGroup before conversion, so the
    /// result can be shorter than the decoded list.
    /// </summary>
    internal static List<App.QuoteAdapters.QuoteServer> ParseAuthServerGroupsV3(string rawValue)
        => ProtocolServerGroupDecoder.ParseV3(rawValue)
            .Where(group => !ShouldSkipV3ServerGroup(group.ServiceTags))
            .Select(group => ToRuntimeGroup(group, DataServerGroupType.V3))
            .ToList();

    private static App.QuoteAdapters.QuoteServer ToRuntimeGroup(ProtocolServerGroup source, DataServerGroupType type)
    {
        var group = new App.QuoteAdapters.QuoteServer
        {
            HostOrIp = source.HostOrIp,
            Port = source.Port,
            ServiceTags = source.ServiceTags,
            Priority = DataServerGroupPriority.Primary,
            GroupType = type
        };
        // AddressList is not set in the initializer; the source addresses are added to the
        // collection the new object already exposes.
        group.AddressList.AddRange(source.AddressList);
        return group;
    }

    internal static List<App.QuoteAdapters.QuoteServer> ParseConfiguredServerGroups(IEnumerable<XElement> endPointNodes, DataServerGroupType groupType)
    {
        var result = new List<App.QuoteAdapters.QuoteServer>();
        foreach (var endPointNode in endPointNodes)
        {
            var hostOrIp = endPointNode.Attribute("IpOrUrl")?.Value.Trim();
            var portText = endPointNode.Attribute("Port")?.Value.Trim();
            var tags = endPointNode.Attribute("Tags")?.Value;
            // An endpoint is skipped with a warning when host or port is missing or blank, or when
            // the port text does not parse as a short, so ports above 32767 are rejected.
            if (string.IsNullOrWhiteSpace(hostOrIp) ||
                string.IsNullOrWhiteSpace(portText) ||
                !short.TryParse(portText, out var port))
            {
                LogHelper.Quote.LogWarn($"Skip invalid configured quote endpoint: {endPointNode}");
                continue;
            }

            // Configured entries set no Priority and add no addresses, unlike decoded groups.
            result.Add(new App.QuoteAdapters.QuoteServer
            {
                HostOrIp = hostOrIp,
                Port = port,
                ServiceTags = SplitServiceTags(tags),
                GroupType = groupType
            });
        }

        return result;
    }

    /// <summary>
    /// Splits on semicolons and commas and drops blank pieces: "a; b,,c" gives ["a","b","c"], and
    /// null gives an empty array.
    /// </summary>
    private static string[] SplitServiceTags(string? value)
        => (value ?? string.Empty)
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(tag => tag.Trim())
            .Where(tag => tag.Length > 0)
            .ToArray();

    /// <summary>
    /// A V3 group is skipped if its tags include udns, if supercalc is its only tag, if it has both
    /// calc and stats, or if it has both wdcs and hxstats; all matches are case-sensitive.
    /// </summary>
    private static bool ShouldSkipV3ServerGroup(string[] serviceTags)
        => serviceTags.Contains("udns", StringComparer.Ordinal) ||
           (serviceTags.Length == 1 && serviceTags.Contains("supercalc", StringComparer.Ordinal)) ||
           (serviceTags.Contains("calc", StringComparer.Ordinal) && serviceTags.Contains("stats", StringComparer.Ordinal)) ||
           (serviceTags.Contains("wdcs", StringComparer.Ordinal) && serviceTags.Contains("hxstats", StringComparer.Ordinal));
}

/*
 * Builds QuoteServer lists from three forms of configuration. V2 and V3 strings hold
 * comma-separated records of colon-separated fields, host:port:tags. V3 records may add a fourth
 * field of '#'-separated "ip-port" secondaries, and can be dropped by a tag policy. Hosts that are
 * literal IPs, and valid secondaries, go into AddressList at parse time. XML elements supply
 * IpOrUrl, Port and Tags attributes. Bad records are logged and skipped, and the output keeps the
 * input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Data;

namespace App.QuoteAdapters;

internal static class ServerConfigParser
{
    internal static List<QuoteServer> ParseV2Servers(string rawValue)
    {
        List<QuoteServer> list = [];
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return list;
        }

        LogHelper.Quote.LogInfo("ParseAuthServerGroupsV2: raw=" + rawValue);
        string[] records = rawValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawRecord in records)
        {
            string record = rawRecord.Trim();
            if (record.Length == 0)
            {
                continue;
            }

            // Fields after the third are ignored for V2.
            string[] fields = SplitFields(record);
            if (fields.Length < 3)
            {
                LogHelper.Quote.LogWarn("Skip invalid V2 quote server record: " + record);
                continue;
            }

            string host = fields[0];
            if (string.IsNullOrWhiteSpace(host))
            {
                LogHelper.Quote.LogWarn("Skip invalid V2 quote server host: " + record);
                continue;
            }

            // A port that is not a number from 0 to 65535 fails to parse and the record is skipped.
            if (!ushort.TryParse(fields[1], out ushort port))
            {
                LogHelper.Quote.LogWarn("Skip invalid V2 quote server port: " + record);
                continue;
            }

            // For example, "16; 32" becomes ["16","32"].
            string[] tags = SplitTags(fields[2]);
            QuoteServer server = new()
            {
                HostOrIp = host,
                Port = port,
                ServiceTags = tags,
                Priority = DataServerGroupPriority.Primary,
                GroupType = DataServerGroupType.V2
            };
            list.Add(server);
            LogHelper.Quote.LogInfo($"ParseAuthServerGroupsV2: index={list.Count - 1}, host={server.HostOrIp}, port={server.Port}, tags={JoinTags(tags)}, record={record}");
        }

        return list;
    }

    internal static List<QuoteServer> ParseV3Servers(string rawValue)
    {
        List<QuoteServer> list = [];
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return list;
        }

        LogHelper.Quote.LogInfo("ParseAuthServerGroupsV3: raw=" + rawValue);
        string[] records = rawValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (string rawRecord in records)
        {
            string record = rawRecord.Trim();
            if (record.Length == 0)
            {
                continue;
            }

            string[] fields = SplitFields(record);
            if (fields.Length < 3)
            {
                LogHelper.Quote.LogWarn("Skip invalid V3 quote server record: " + record);
                continue;
            }

            string host = fields[0];
            if (string.IsNullOrWhiteSpace(host))
            {
                LogHelper.Quote.LogWarn("Skip invalid V3 quote server host: " + record);
                continue;
            }

            if (!ushort.TryParse(fields[1], out ushort port))
            {
                LogHelper.Quote.LogWarn("Skip invalid V3 quote server port: " + record);
                continue;
            }

            string[] tags = SplitTags(fields[2]);
            // The policy check runs before the server is built, so a skipped record produces no
            // server and no endpoints.
            if (IsSkippedByPolicy(tags))
            {
                LogHelper.Quote.LogInfo("ParseAuthServerGroupsV3: skipByPolicy record=" + record + ", tags=" + JoinTags(tags));
                continue;
            }

            QuoteServer server = new()
            {
                HostOrIp = host,
                Port = port,
                ServiceTags = tags,
                Priority = DataServerGroupPriority.Primary,
                GroupType = DataServerGroupType.V3
            };
            // A named host leaves AddressList empty here; only a literal IP gives an initial
            // endpoint.
            if (IPAddress.TryParse(host, out IPAddress? address))
            {
                server.AddressList.Add(new IPEndPoint(address, port));
            }
            else
            {
                LogHelper.Quote.LogWarn("V3 quote server primary endpoint is not IP, fallback to DNS append only: " + record);
            }

            if (fields.Length >= 4)
            {
                string[] secondaries = fields[3].Split('#', StringSplitOptions.RemoveEmptyEntries);
                foreach (string rawSecondary in secondaries)
                {
                    string secondary = rawSecondary.Trim();
                    if (secondary.Length == 0)
                    {
                        continue;
                    }

                    string[] endpointParts = SplitSecondaryEndpoint(secondary);
                    // Secondaries must be literal IPs with a numeric 16-bit port; one bad entry is
                    // skipped without dropping the record.
                    if (endpointParts.Length < 2 || !ushort.TryParse(endpointParts[1], out ushort secondaryPort))
                    {
                        LogHelper.Quote.LogWarn("Skip invalid V3 secondary quote server record: " + secondary);
                    }
                    else if (!IPAddress.TryParse(endpointParts[0], out IPAddress? secondaryAddress))
                    {
                        LogHelper.Quote.LogWarn("Skip invalid V3 secondary quote server ip: " + secondary);
                    }
                    else
                    {
                        server.AddressList.Add(new IPEndPoint(secondaryAddress, secondaryPort));
                    }
                }
            }

            list.Add(server);
            LogHelper.Quote.LogInfo($"ParseAuthServerGroupsV3: index={list.Count - 1}, host={server.HostOrIp}, port={server.Port}, tags={JoinTags(tags)}, initialEndpoints={FormatEndpoints(server.AddressList)}, record={record}");
        }

        return list;
    }

    internal static List<QuoteServer> ParseConfiguredServers(IEnumerable<XElement> items, DataServerGroupType groupType)
    {
        List<QuoteServer> list = [];
        foreach (XElement item in items)
        {
            // A missing attribute gives null, which the check below rejects.
            string? host = item.Attribute("IpOrUrl")?.Value.Trim();
            string? portText = item.Attribute("Port")?.Value.Trim();
            // Left untrimmed because SplitTags trims each tag, and null gives an empty tag array.
            string? tagsText = item.Attribute("Tags")?.Value;
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(portText) ||
                !short.TryParse(portText, out short port))
            {
                LogHelper.Quote.LogWarn($"Skip invalid configured quote endpoint: {item}");
                continue;
            }

            // Priority is left at its default here, unlike the V2 and V3 parsers that set
            // Primary.
            list.Add(new QuoteServer()
            {
                HostOrIp = host,
                Port = port,
                ServiceTags = SplitTags(tagsText),
                GroupType = groupType
            });
        }

        return list;
    }

    private static string[] SplitTags(string? value)
    {
        // Accepts ';' or ',' as separators and drops blanks, so " 16 ; ;32" gives ["16","32"].
        return (value ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim())
            .Where(p => p.Length > 0).ToArray();
    }

    private static string[] SplitFields(string record)
    {
        // Empty fields are kept, so "h::16" has an empty port field that fails to parse and skips
        // the record.
        return record.Split(':').Select(p => p.Trim()).ToArray();
    }

    private static string[] SplitSecondaryEndpoint(string record)
    {
        return record.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
    }

    private static string JoinTags(string[] tags)
    {
        return string.Join(",", tags ?? []);
    }

    private static string FormatEndpoints(IReadOnlyCollection<IPEndPoint> endpoints)
    {
        // Logging shows at most 8 endpoints; with 11, eight are printed and then ",...(+3)"
        // follows them.
        string values = string.Join(",", endpoints.Take(8).Select(p => p.ToString()));
        string suffix = endpoints.Count > 8 ? $",...(+{endpoints.Count - 8})" : string.Empty;
        return values + suffix;
    }

    private static bool IsSkippedByPolicy(string[] tags)
    {
        // '&&' binds tighter than '||', so four cases cause a skip: any "udns"; "supercalc" as the
        // only tag; "calc" together with "stats"; or "wdcs" together with "hxstats". For example,
        // ["supercalc","16"] is kept because it has two tags.
        return tags.Contains("udns", StringComparer.Ordinal) ||
               tags.Length == 1 && tags.Contains("supercalc", StringComparer.Ordinal) ||
               tags.Contains("calc", StringComparer.Ordinal) && tags.Contains("stats", StringComparer.Ordinal) ||
               tags.Contains("wdcs", StringComparer.Ordinal) && tags.Contains("hxstats", StringComparer.Ordinal);
    }
}

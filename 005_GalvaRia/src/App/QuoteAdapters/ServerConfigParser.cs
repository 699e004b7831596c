using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using GalvaRia.Logging;
using GalvaRia.QuoteCenter.Data;

namespace App.QuoteAdapters;

/// <summary>
/// Turns login strings or config elements into QuoteServer records; bad records are logged and
/// skipped, never thrown.
/// </summary>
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
        // Records are comma-separated, each "host:port:tags"; fields are colon-separated, so an
        // IPv6 host splits into extra fields and its port is read wrongly.
        string[] array = rawValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (string text in array)
        {
            string text2 = text.Trim();
            if (text2.Length == 0)
            {
                continue;
            }

            string[] array2 = SplitFields(text2);
            if (array2.Length < 3)
            {
                LogHelper.Quote.LogWarn("Skip invalid V2 quote server record: " + text2);
                continue;
            }

            string text3 = array2[0];
            if (string.IsNullOrWhiteSpace(text3))
            {
                LogHelper.Quote.LogWarn("Skip invalid V2 quote server host: " + text2);
                continue;
            }

            // A port that is not a number from 0 to 65535 fails to parse and the record is skipped.
            if (!ushort.TryParse(array2[1], out ushort result))
            {
                LogHelper.Quote.LogWarn("Skip invalid V2 quote server port: " + text2);
                continue;
            }

            // For example "a.b:8000:16;32" gives tags ["16","32"]; a comma in the tags would
            // already have split the record.
            string[] array3 = SplitTags(array2[2]);
            QuoteServer QuoteGroupData = new()
            {
                HostOrIp = text3,
                Port = result,
                ServiceTags = array3,
                Priority = DataServerGroupPriority.Primary,
                GroupType = DataServerGroupType.V2
            };
            list.Add(QuoteGroupData);
            LogHelper.Quote.LogInfo($"ParseAuthServerGroupsV2: index={list.Count - 1}, host={QuoteGroupData.HostOrIp}, port={QuoteGroupData.Port}, tags={JoinTags(array3)}, record={text2}");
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
        // V3 records may add a fourth field of secondary endpoints, "ip-port" joined by '#'.
        string[] array = rawValue.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (string text in array)
        {
            string text2 = text.Trim();
            if (text2.Length == 0)
            {
                continue;
            }

            string[] array2 = SplitFields(text2);
            if (array2.Length < 3)
            {
                LogHelper.Quote.LogWarn("Skip invalid V3 quote server record: " + text2);
                continue;
            }

            string text3 = array2[0];
            if (string.IsNullOrWhiteSpace(text3))
            {
                LogHelper.Quote.LogWarn("Skip invalid V3 quote server host: " + text2);
                continue;
            }

            if (!ushort.TryParse(array2[1], out ushort result))
            {
                LogHelper.Quote.LogWarn("Skip invalid V3 quote server port: " + text2);
                continue;
            }

            string[] array3 = SplitTags(array2[2]);
            // Records whose tags match IsSkippedByPolicy are dropped before any endpoint is built.
            if (IsSkippedByPolicy(array3))
            {
                LogHelper.Quote.LogInfo("ParseAuthServerGroupsV3: skipByPolicy record=" + text2 + ", tags=" + JoinTags(array3));
                continue;
            }

            QuoteServer QuoteGroupData = new()
            {
                HostOrIp = text3,
                Port = result,
                ServiceTags = array3,
                Priority = DataServerGroupPriority.Primary,
                GroupType = DataServerGroupType.V3
            };
            // Only a literal IP is seeded here; a host name is left for DNS to add addresses
            // later.
            if (IPAddress.TryParse(text3, out IPAddress? address))
            {
                QuoteGroupData.AddressList.Add(new IPEndPoint(address, result));
            }
            else
            {
                LogHelper.Quote.LogWarn("V3 quote server primary endpoint is not IP, fallback to DNS append only: " + text2);
            }

            if (array2.Length >= 4)
            {
                string[] array4 = array2[3].Split('#', StringSplitOptions.RemoveEmptyEntries);
                foreach (string text4 in array4)
                {
                    string text5 = text4.Trim();
                    if (text5.Length == 0)
                    {
                        continue;
                    }

                    string[] array5 = SplitSecondaryEndpoint(text5);
                    // Secondaries must be literal IPs with a numeric 16-bit port; one bad entry is
                    // skipped without dropping the record.
                    if (array5.Length < 2 || !ushort.TryParse(array5[1], out ushort result2))
                    {
                        LogHelper.Quote.LogWarn("Skip invalid V3 secondary quote server record: " + text5);
                    }
                    else if (!IPAddress.TryParse(array5[0], out IPAddress? address2))
                    {
                        LogHelper.Quote.LogWarn("Skip invalid V3 secondary quote server ip: " + text5);
                    }
                    else
                    {
                        QuoteGroupData.AddressList.Add(new IPEndPoint(address2, result2));
                    }
                }
            }

            list.Add(QuoteGroupData);
            LogHelper.Quote.LogInfo($"ParseAuthServerGroupsV3: index={list.Count - 1}, host={QuoteGroupData.HostOrIp}, port={QuoteGroupData.Port}, tags={JoinTags(array3)}, initialEndpoints={FormatEndpoints(QuoteGroupData.AddressList)}, record={text2}");
        }

        return list;
    }

    internal static List<QuoteServer> ParseConfiguredServers(IEnumerable<XElement> items, DataServerGroupType groupType)
    {
        List<QuoteServer> list = [];
        foreach (XElement item in items)
        {
            // Port and host are trimmed but tags are not, as SplitTags trims each tag itself.
            string? value = item.Attribute("IpOrUrl")?.Value.Trim();
            string? value2 = item.Attribute("Port")?.Value.Trim();
            string? value3 = item.Attribute("Tags")?.Value;
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(value2) ||
                !short.TryParse(value2, out short result))
            {
                LogHelper.Quote.LogWarn($"Skip invalid configured quote endpoint: {item}");
                continue;
            }

            // Priority is left at its default here, unlike the V2 and V3 parsers that set
            // Primary.
            list.Add(new QuoteServer()
            {
                HostOrIp = value,
                Port = result,
                ServiceTags = SplitTags(value3),
                GroupType = groupType
            });
        }

        return list;
    }

    private static string[] SplitTags(string? value)
    {
        // Both ';' and ',' separate tags, and empty or blank tags are removed, so "16; ;32" gives
        // ["16","32"].
        return (value ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim())
            .Where(p => p.Length > 0).ToArray();
    }

    private static string[] SplitFields(string record)
    {
        // Empty fields are kept, so "h::16" yields three fields and fails only on the empty port.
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
        // Logging shows at most 8 endpoints; with 11, three are printed and then ",...(+3)"
        // follows the first eight.
        string values = string.Join(",", endpoints.Take(8).Select(p => p.ToString()));
        string suffix = endpoints.Count > 8 ? $",...(+{endpoints.Count - 8})" : string.Empty;
        return values + suffix;
    }

    private static bool IsSkippedByPolicy(string[] tags)
    {
        // A lone "supercalc" tag is skipped, but "supercalc" together with other tags is kept.
        return tags.Contains("udns", StringComparer.Ordinal) ||
               tags.Length == 1 && tags.Contains("supercalc", StringComparer.Ordinal) ||
               tags.Contains("calc", StringComparer.Ordinal) && tags.Contains("stats", StringComparer.Ordinal) ||
               tags.Contains("wdcs", StringComparer.Ordinal) && tags.Contains("hxstats", StringComparer.Ordinal);
    }
}

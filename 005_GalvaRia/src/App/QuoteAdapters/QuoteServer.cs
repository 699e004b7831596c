/*
 * Holds one quote server's host, port, tags, priority and group type, and hands out its endpoints
 * in turn. ResolveEndpointsAsync fills the address list from the resolver and stops resolving once
 * a call returns endpoints. FallbackToSystemDnsAsync can replace that list for V2 hosts given by
 * name, no more than once per 30 seconds. Both endpoint getters use the same RoundRobinPicker, so
 * they share one cursor. The market list comes from the tags through a MarketResolver, which keeps
 * its first non-empty answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Data;
using GalvaRia.QuoteCore.Protocols;

namespace App.QuoteAdapters;

internal sealed class QuoteServer : IProtocolSessionTarget
{
    private readonly DnsResolver resolver = new();
    private readonly RoundRobinPicker picker = new();
    private readonly MarketResolver marketResolver = new();
    /// <summary>
    /// Set only after a resolution returns endpoints, so an empty result leaves it false and the
    /// next call resolves again.
    /// </summary>
    private bool endpointsResolved;
    private List<IPEndPoint> addressList = [];
    /// <summary>
    /// Starts at MinValue so the first eligible fallback call runs at once.
    /// </summary>
    private DateTimeOffset nextSystemDnsRetry = DateTimeOffset.MinValue;
    private string[] serviceTags = [string.Empty];
    private DataServerGroupPriority priority;
    private DataServerGroupType groupType;
    private string hostOrIp = string.Empty;
    private string tagString = string.Empty;
    private int port;

    public string[] ServiceTags
    {
        get => serviceTags;
        set => serviceTags = value;
    }

    public DataServerGroupPriority Priority
    {
        get => priority;
        set => priority = value;
    }

    public DataServerGroupType GroupType
    {
        get => groupType;
        set => groupType = value;
    }

    public int NextLoopIndex => picker.NextLoopIndex;

    public string HostOrIp
    {
        get => hostOrIp;
        set => hostOrIp = value;
    }

    public string TagString
    {
        get => tagString;
        set => tagString = value;
    }

    public int Port
    {
        get => port;
        set => port = value;
    }

    public List<IPEndPoint> AddressList => addressList;

    public int EndpointCount => addressList.Count;

    /// <summary>
    /// Once the resolver has found any markets it returns them for every later call, so changing
    /// ServiceTags afterwards does not change this list.
    /// </summary>
    public List<Market> SupportedMarkets => marketResolver.ResolveMarkets(ServiceTags);

    private const string Tag16 = "16";
    private const string Tag32 = "32";
    private const string Tag64 = "64";

    public bool HasStandardTags()
    {
        // Both "16" and "32" must be present, compared ordinally and so case-sensitively.
        return HasTag(Tag16) && HasTag(Tag32);
    }

    public bool HasTag64()
    {
        return HasTag(Tag64);
    }

    internal bool HasTag(string tag)
    {
        var tags = ServiceTags;
        return tags != null && tags.Contains(tag, StringComparer.Ordinal);
    }

    public async Task ResolveEndpointsAsync()
    {
        if (endpointsResolved)
        {
            return;
        }

        // The current list goes in too; for V3 servers it may already hold endpoints the parser
        // added. An empty result keeps the old list and the flag unchanged.
        var endpoints = await resolver.ResolveByModeAsync(GroupType, HostOrIp, Port, ServiceTags, addressList);
        if (endpoints.Count > 0)
        {
            addressList = endpoints;
            endpointsResolved = true;
        }
    }

    internal async Task FallbackToSystemDnsAsync()
    {
        // The fallback runs only for V2 servers whose host is a name rather than a literal IP,
        // when the resolver allows it and the 30-second wait has passed.
        if (GroupType == DataServerGroupType.V2 &&
            DohDnsIntegration.Enabled &&
            resolver.CanRetryV2WithSystemDns &&
            !IPAddress.TryParse(HostOrIp, out _) &&
            DateTimeOffset.UtcNow >= nextSystemDnsRetry)
        {
            // The wait is set before the lookup, so a failed or empty lookup at time t also blocks
            // retries until t + 30 s.
            nextSystemDnsRetry = DateTimeOffset.UtcNow.AddSeconds(30);
        }
        else
        {
            return;
        }

        try
        {
            var list = await resolver.ResolveEndpointsAsync(HostOrIp, Port, ServiceTags);
            // A null or empty result keeps the old list and picker position.
            if (list is not { Count: > 0 })
            {
                return;
            }

            addressList = list;
            // The new list may differ in length, so reading restarts at its first entry.
            picker.ResetIndex();
            LogHelper.Quote.LogInfo($"V2 SDK system DNS endpoints resolved after failed round: host={HostOrIp}:{Port}, count={list.Count}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"V2 SDK system DNS after failed round failed: host={HostOrIp}:{Port}, error={ex.Message}");
        }
    }

    public IPEndPoint? TakeNextEndpoint()
    {
        // Returns null once at the end of each pass through the list; the next call starts again
        // at the first entry.
        return picker.NextEndpoint(AddressList);
    }

    public IPEndPoint? GetNextEndpoint()
    {
        return PickNextEndpoint();
    }

    public IPEndPoint? PickNextEndpoint()
    {
        // The second attempt turns the end-of-pass null into the first endpoint. Null comes back
        // only for an empty list.
        return picker.PickEndpoint(AddressList);
    }

    public override string ToString()
    {
        return $"Server : {string.Join(",", ServiceTags.Select(p => p))} {HostOrIp} {Priority} ";
    }
}

/*
 * Parses outgoing quote requests and builds push routing keys. ProtocolPushRoute is built by one
 * of three factories and holds either a fixed shared key or a prefix and suffix that CreateKey
 * joins around a normalized market. ProtocolRequest parses its canonical text once in the
 * constructor, as a query string for V2 or as lines for V3, to get the market and operation. It
 * then looks up the operation in the catalog to get the server tag. RequireMatchingVersion checks
 * that a DataRequest type belongs to the same family before the raw text is given out.
 */
using App.Core;
using App.Strings;
using GalvaRia.QuoteCore.Metadata;

namespace GalvaRia.QuoteCore.Protocols;

public sealed class ProtocolPushRoute
{
    private ProtocolPushRoute(
        string? sharedKeyPrefix,
        string? sharedKey,
        string suffix,
        bool suffixRequiresMarket,
        string? market,
        IEnumerable<QuoteDecodedValue>? securities,
        string? remarks)
    {
        SharedKeyPrefix = sharedKeyPrefix;
        SharedKey = sharedKey;
        Suffix = suffix;
        SuffixRequiresMarket = suffixRequiresMarket;
        Market = market;
        Securities = securities ?? Array.Empty<QuoteDecodedValue>();
        Remarks = remarks;
    }

    public string? Market { get; }
    public IEnumerable<QuoteDecodedValue> Securities { get; }

    private string? SharedKeyPrefix { get; }
    private string? SharedKey { get; }
    private string Suffix { get; }
    private bool SuffixRequiresMarket { get; }
    private string? Remarks { get; }

    public DataPushKey CreateKey(string normalizedMarket)
    {
        // With no prefix the fixed key from FromKey is used. Otherwise the parts are joined:
        // FromMarket("QT", null, "_L") gives "QT_SH_L" for market "SH" but a null key for "",
        // because a null market sets SuffixRequiresMarket.
        var sharedKey = SharedKeyPrefix is null
            ? SharedKey
            : SuffixRequiresMarket && string.IsNullOrEmpty(normalizedMarket)
                ? null
                : SharedKeyPrefix + normalizedMarket + Suffix;

        return new DataPushKey
        {
            SharedKey = sharedKey,
            Remarks = Remarks
        };
    }

    internal static ProtocolPushRoute FromKey(string key)
    {
        // The key is also used as the remarks.
        return new ProtocolPushRoute(null, key, string.Empty, false, null, null, key);
    }

    internal static ProtocolPushRoute FromRequestType(
        uint requestType,
        IEnumerable<QuoteDecodedValue>? securities)
    {
        // The shared parameter name and remarks come from the request-type info. Because the
        // suffix is empty and no market is required, an empty market still yields
        // "RQ_{type}_{name}_".
        var info = new RequestTypeV2(requestType).Info;
        return new ProtocolPushRoute(
            $"RQ_{requestType}_{info.SharedParamName}_",
            null,
            string.Empty,
            false,
            null,
            securities,
            info.Remarks);
    }

    internal static ProtocolPushRoute FromMarket(
        string prefix,
        string? market,
        string suffix = "",
        IEnumerable<QuoteDecodedValue>? securities = null)
    {
        // The market given here is only exposed through Market. CreateKey uses the normalized
        // market passed to it instead.
        return new ProtocolPushRoute(prefix + "_", null, suffix, market is null, market, securities, null);
    }
}

/// <summary>
/// Outgoing request with its protocol family, operation, market and server tag parsed out.
/// </summary>
public sealed class ProtocolRequest
{
    internal string RawRequest { get; }

    private ProtocolRequest(string canonical, bool isV2)
    {
        RawRequest = canonical;
        IsV2 = isV2;

        var parameters = isV2
            ? QueryStringCodec.ParseQuery(canonical)
            : LineProtocolCodec.ParseLines(canonical);
        // HasMarket reflects whether the market key is present, and Market falls back to empty
        // when it is absent.
        HasMarket = parameters.TryGetValue(StringDecoder.GetString80(), out var market);
        Market = market ?? string.Empty;
        // V2 and V3 read the operation from different parameter names.
        parameters.TryGetValue(isV2 ? StringDecoder.GetString40() : StringDecoder.GetString51(), out var operation);
        Operation = operation ?? string.Empty;

        // A V2 operation must parse as uint before the lookup. When no lookup matches,
        // IsKnownOperation stays false and ServerTag is left unassigned.
        if (isV2 && uint.TryParse(Operation, out var typeValue) &&
            ProtocolRequestTypeCatalog.RequestTypeV2Dictionary.TryGetValue(new RequestTypeV2(typeValue), out var info))
        {
            IsKnownOperation = true;
            ServerTag = info.ServerTag;
            // Market routing is only ever set for V2 requests.
            UsesMarketRouting = ServerTag == StringDecoder.GetString224();
        }
        else if (!isV2 &&
                 ProtocolRequestTypeCatalog.RequestTypeV3Dictionary.TryGetValue(new RequestTypeV3(Operation), out var v3Info))
        {
            IsKnownOperation = true;
            ServerTag = v3Info.ServerTag;
        }
    }

    internal static ProtocolRequest CreateV2(string canonical) => new(canonical, true);
    internal static ProtocolRequest CreateV3(string canonical) => new(canonical, false);

    public bool IsV2 { get; }
    public string Operation { get; }
    public string Market { get; }
    public string ServerTag { get; }
    public bool HasMarket { get; }
    public bool IsKnownOperation { get; }
    public bool UsesMarketRouting { get; }

    public bool TryValidate(string stage, out string? reason)
        => QuoteRequestGuard.TryValidateOutgoingRequest(RawRequest, stage, out reason);

    internal string RequireMatchingVersion<T>() where T : DataRequest
    {
        // T counts as V2 when it is DataRequestV2 or derives from it. Any mismatch with IsV2
        // throws, and a match returns the raw text.
        if (IsV2 != typeof(DataRequestV2).IsAssignableFrom(typeof(T)))
        {
            throw new ArgumentException("DataRequest API family does not match ProtocolRequest family.");
        }

        return RawRequest;
    }

    public override string ToString() => $"{(IsV2 ? "TypeV2" : "TypeV3")} operation={Operation} market={Market}";
}

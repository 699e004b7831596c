/*
 * Holds request-side protocol types. RequestStatus records a response together with the times
 * taken before and after a send. RequestTypeV2 wraps a numeric request id, looks up its catalog
 * info by that id, and builds shared push keys from a parameter dictionary.
 */
namespace GalvaRia.QuoteCore.Protocols;

using System;
using System.Collections.Generic;
using GalvaRia.QuoteCore.Metadata;
using global::App.Strings;

public class RequestStatus
{
    private DataResponse ? response;
    private DateTime beforeSendDateTime;

    private DateTime afterSendDateTime;

    public DataResponse ? Response
    {
        get
        {
            return response;
        }
        set
        {
            response = value;
        }
    }

    public DateTime BeforeSendDateTime
    {
        get
        {
            return beforeSendDateTime;
        }
        set
        {
            beforeSendDateTime = value;
        }
    }

    public DateTime AfterSendDateTime
    {
        get
        {
            return afterSendDateTime;
        }
        set
        {
            afterSendDateTime = value;
        }
    }
}

public struct RequestTypeV2
{
    public readonly uint RequestID;

    /// <summary>
    /// Looks up the catalog on every access. An id absent from the catalog gives the default
    /// RequestTypeV2Info.
    /// </summary>
    public RequestTypeV2Info Info
    {
        get
        {
            ProtocolRequestTypeCatalog.RequestTypeV2Dictionary.TryGetValue(this, out RequestTypeV2Info value);
            return value;
        }
    }

    public RequestTypeV2(uint request_id)
    {
        RequestID = request_id;
    }

    public override string ToString()
    {
        return StringDecoder.GetString335() + RequestID.ToString();
    }

    /// <summary>
    /// Returns null for non-shared request types. Otherwise the shared key joins the request id
    /// parameter, the shared parameter's name and its value, or an empty value when that parameter
    /// is absent.
    /// </summary>
    public DataPushKey? GeneratePushKey(IDictionary<string, string> param_dict)
    {
        if (!Info.IsSharedPush)
        {
            return null;
        }
        var text = param_dict[StringDecoder.GetString40()];
        var key = Info.SharedParamName;
        var text2 = (param_dict.ContainsKey(Info.SharedParamName) ? param_dict[Info.SharedParamName] : string.Empty);
        var dataPushKey = new DataPushKey();
        dataPushKey.SharedKey = StringDecoder.GetString223() + text + StringDecoder.GetString62() + key + StringDecoder.GetString62() + text2;
        // Each non-empty count parameter is stored as a sorted list, so the same items given in a
        // different order produce the same list.
        foreach (var item in Info.CountParamKeys)
        {
            if (param_dict.TryGetValue(item, out var value) && !string.IsNullOrEmpty(value))
            {
                var list = SplitValues(value);
                list.Sort();
                dataPushKey.CounterDictionary[item] = list;
            }
        }
        return dataPushKey;
    }

    /// <summary>
    /// Drops empty items between commas. Example: "b,,a," gives ["b","a"]: the empty item between
    /// the two commas and the trailing empty item are skipped, and the loop ends when no comma
    /// remains.
    /// </summary>
    private static List<string> SplitValues(string value)
    {
        var list = new List<string>();
        var start = 0;
        while (start <= value.Length)
        {
            var commaIndex = value.IndexOf(',', start);
            var end = ((commaIndex < 0) ? value.Length : commaIndex);
            if (end > start)
            {
                list.Add(value.Substring(start, end - start));
            }
            if (commaIndex < 0)
            {
                break;
            }
            start = commaIndex + 1;
        }
        return list;
    }

    /// <summary>
    /// Equality and hashing use RequestID alone, which lets the catalog dictionary find entries by
    /// id.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return RequestID == ((RequestTypeV2)obj!).RequestID;
    }

    public static bool operator ==(RequestTypeV2 left, RequestTypeV2 right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(RequestTypeV2 left, RequestTypeV2 right)
    {
        return !left.Equals(right);
    }

    public override int GetHashCode()
    {
        return RequestID.GetHashCode();
    }
}

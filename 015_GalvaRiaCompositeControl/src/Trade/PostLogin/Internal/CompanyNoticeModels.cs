/*
 * Data shapes for company notices. CompanyNotice is filled from the JSON response, and its Title
 * and Content are rewritten to plain text before display. BrokerTradeNoticeInfo and
 * BrokerTradeNotice are the XML form of the per-user record of shown ids.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

public sealed class CompanyNotice
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string Datatype { get; set; } = string.Empty;

    public string CTime { get; set; } = string.Empty;
}

[XmlRoot("BrokerTradeNoticeInfo")]
public sealed class BrokerTradeNoticeInfo
{
    [XmlArray("BrokerTradeNoticeList")]
    [XmlArrayItem("BrokerTradeNotice")]
    public List<BrokerTradeNotice> BrokerTradeNoticeList { get; set; } = [];

}

public sealed class BrokerTradeNotice
{
    public string NoticeId { get; set; } = string.Empty;
    /// <summary>
    /// Holds a yyyyMMdd string; the handler treats an unparsable value as expired.
    /// </summary>
    public string ClearDate { get; set; } = string.Empty;
}

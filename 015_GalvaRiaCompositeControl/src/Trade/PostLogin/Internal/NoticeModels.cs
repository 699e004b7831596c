/*
 * XML shapes for the login notice state file that NoticeRepository reads and writes under the root
 * element NoticeInfo. The XmlArray and XmlArrayItem names fix the element names in that file.
 * Changing them makes existing files load those lists as empty, because their initializers then
 * stand.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

[XmlRoot("NoticeInfo")]
public sealed class NoticeInfo
{
    public bool TradeRiskDisclosureAcknowledged { get; set; }

    public string LastClearDate { get; set; } = string.Empty;

    [XmlArray("LastLoginList")]
    [XmlArrayItem("LastLoginInfo")]
    public List<LastLoginInfo> LastLoginList { get; set; } = [];

    [XmlArray("BrokerNoticeList")]
    [XmlArrayItem("BrokerNotice")]
    public List<BrokerNotice> BrokerNoticeList { get; set; } = [];

    public string TradeRiskDisclosureAcknowledgedAt { get; set; } = string.Empty;
}

public sealed class LastLoginInfo
{
    public string LastLoginDate { get; set; } = string.Empty;
    public string LastLoginAccount { get; set; } = string.Empty;

    /// <summary>
    /// XmlSerializer needs this public parameterless constructor to create instances while reading.
    /// </summary>
    public LastLoginInfo()
    {
    }

    public LastLoginInfo(
        string lastLoginDate,
        string lastLoginAccount)
    {
        LastLoginDate = lastLoginDate;
        LastLoginAccount = lastLoginAccount;
    }
}

public sealed class BrokerNotice
{
    public string BrokerName { get; set; } = string.Empty;

    [XmlArray("NoticeList")]
    [XmlArrayItem("Notice")]
    public List<Notice> NoticeList { get; set; } = [];
}

public sealed class Notice
{
    public string NoticeDate { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;
}

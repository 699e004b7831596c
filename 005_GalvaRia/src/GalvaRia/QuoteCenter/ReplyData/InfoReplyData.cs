/*
 * Builds a list of information items (id, time, title, security, url, summary) from one of four
 * reply formats, chosen by constructor: an XML dataset from a binary response, an RSS channel, a
 * paged JSON reply and a JSON result list. The XML path derives each item's url from the info tree
 * node for the dataset's infoid and parses a newline-separated properties string. The paged JSON
 * path also records a continuation Offset. Parsing errors are logged, reported or swallowed
 * depending on the constructor, and items added before a failure stay in data.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Data;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Xml.XPath;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class InfoReplyData : IInfoReplyData
    {
        public List<InfoReplyDataItem> data => _data;
        public string Offset
        {
            get => _offset;
            set => _offset = value;
        }

        private readonly List<InfoReplyDataItem> _data = new List<InfoReplyDataItem>();
        /// <summary>
        /// Stays empty unless the paged JSON reply carries a non-empty offset.
        /// </summary>
        private string _offset = string.Empty;

        public InfoReplyData(DataResponseV2 data_response)
        {
            try
            {
                if (data_response.IsBad)
                    return;

                var str_xml = data_response.AsString();

                if (data_response.IsBad)
                    return;
                // XML 1.0 does not allow the \x01 control character, so XElement.Parse would throw
                // if it stayed in the text.
                var str_xml_resolve = str_xml.Replace("\x01", "");
                if (str_xml_resolve.Contains("sto[…]"))
                {
                    str_xml_resolve = str_xml_resolve.Replace("sto[…]", "stock></data></dataset></infodata>");
                }
                var xdoc = XElement.Parse(str_xml_resolve);
                var dataset_id = Convert.ToInt32(xdoc.XPathSelectElement("/dataset").Attribute("infoid").Value);
                // When no info tree is loaded this is null and the url step below throws. The
                // catch logs the error and keeps the items already added.
                var info_tree_node = DataCenter.CurrentInfoTree?.GetTreeNode(dataset_id);

                foreach (var info_item in xdoc.XPathSelectElements("/dataset/data"))
                {
                    var op_node = info_item.Element("op");
                    // Entries whose op element is "1" are skipped; a missing op element counts as
                    // a normal entry.
                    if (op_node != null && op_node.Value == "1")
                        continue;
                    var time = TimeHelper.FromLegacyUnixSeconds(Convert.ToInt64(info_item.Element("time").Value));
                    var guid = info_item.Element("id").Value;
                    // The tree node's url is a template: "%3" is replaced by the item's date
                    // formatted as yyyyMMdd (eight digits for year, month and day), and "{guid}"
                    // by the item's id.
                    var url = info_tree_node.Url.Replace("%3", time.ToString("yyyyMMdd"));
                    url = url.Replace("{guid}", guid);
                    var code = info_item.Element("code").Value;
                    // code is read as two parts joined by ':': the first is a numeric old market
                    // id passed to MarketEx.ParseFromOldID, and the second is the symbol.
                    var code_splits = code.Split(':');
                    var security = new Security(MarketEx.ParseFromOldID(Convert.ToInt16(code_splits[0])), code_splits[1]);
                    var title = info_item.Element("title").Value;
                    var properties = info_item.Element("properties").Value;
                    var ctime = 0L;
                    var sctime = 0L;
                    var summary = "";
                    // parse properties
                    if (properties.Length > 0)
                    {
                        // properties holds one key=value pair per line. summ, ctime and sctime are
                        // read; other keys are ignored.
                        var prop_splits = properties.Split('\n');
                        foreach (var prop in prop_splits)
                        {
                            var sub_props = prop.Split('=');
                            if (sub_props.Length > 1)
                            {
                                if (sub_props[0] == "summ")
                                {
                                    // A summary that itself contains '=' splits into more than two
                                    // parts, so everything after the five characters of "summ=" is
                                    // taken whole; for example, "summ=a=b" gives "a=b".
                                    if (sub_props.Length > 2)
                                    {
                                        if (prop.Length > 5)
                                        {
                                           var length = prop.Length;
                                           summary = prop.Substring(5, length-5);
                                      }
                                    }
                                    else
                                    {
                                        summary = sub_props[1];
                                    }                                    
                                }
                                // A non-numeric ctime or sctime throws from Convert.ToInt64 and is
                                // caught by the outer handler.
                                if (sub_props[0] == "ctime")
                                    ctime = Convert.ToInt64(sub_props[1]);
                                if (sub_props[0] == "sctime")
                                    sctime = Convert.ToInt64(sub_props[1]);
                            }
                        }
                    }
                    var item = new InfoReplyDataItem
                    {
                        id = guid,
                        time = time,
                        title = title,
                        security = security,
                        url = url,
                        properties = properties,
                        summary = summary,
                        ctime = TimeHelper.FromLegacyUnixSeconds(ctime),
                        sctime = TimeHelper.FromLegacyUnixSeconds(sctime)
                    };
                    // The properties' ctime replaces the element time only when it is at least
                    // 1000 and converts to a year of 1970 or later. With no ctime property, ctime
                    // stays 0 and the element time is kept.
                    if (item.ctime.Year >= 1970 && ctime >= 1000)
                    {
                        item.time = item.ctime;
                    }
                    data.Add(item);
                }
            }
            catch (global::System.Exception ex)
            {
                LogHelper.Quote.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// RSS input: reads each /channel/item's pubDate, title, clientlink and description. A
        /// missing element or an unparsable date stops the loop silently, keeping the items read so
        /// far.
        /// </summary>
        public InfoReplyData(string rss_xml)
        {
            if (string.IsNullOrEmpty(rss_xml))
                return;

            try
            {
                var xdoc = XElement.Parse(rss_xml);
                foreach (var item in xdoc.XPathSelectElements("/channel/item"))
                {
                    var time = DateTime.Parse(item.Element("pubDate").Value);
                    var title = item.Element("title").Value;
                    var url = item.Element("clientlink").Value;
                    var summary = item.Element("description").Value;
                    var data = new InfoReplyDataItem
                    {
                        time = time,
                        title = title,
                        url = url,
                        summary = summary,
                    };
                    this.data.Add(data);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Paged JSON input whose top-level code must be "0". isForeign switches the key spelling
        /// (pageItems, pcUrl, ctime versus page_items, pc_url, create_time), and isCMEMarket reads
        /// the time as milliseconds rather than seconds.
        /// </summary>
        public InfoReplyData(string jsonString, bool isForeign, bool isCMEMarket = false)
        {
            if (string.IsNullOrEmpty(jsonString))
                return;
            try
            {
                var response = JsonHelper.ParseObject(jsonString);
                if (response == null || GetOptionalValue(response, "code") != "0")
                    return;

                if (response["data"] is not JsonObject dataNode)
                    return;

                var pageItemsKey = isForeign ? "pageItems" : "page_items";
                var pageItems = dataNode[pageItemsKey] as JsonArray;
                // offset is read from the top level, not from the data node, and is recorded even
                // when there are no page items.
                var offset = GetOptionalValue(response, "offset");
                if (!string.IsNullOrEmpty(offset))
                {
                    Offset = offset;
                }
                if (pageItems == null)
                    return;
                foreach (var itemNode in pageItems)
                {
                    try
                    {
                        if (itemNode is not JsonObject item)
                            continue;

                        var urlKey = isForeign ? "pcUrl" : "pc_url";
                        var ctimeKey = isForeign ? "ctime" : "create_time";
                        var title = GetOptionalValue(item, "title");
                        var url = GetOptionalValue(item, urlKey);
                        var ctimeStr = GetOptionalValue(item, ctimeKey);
                        var id = GetOptionalValue(item, "seq");
                        // Items lacking any of title, url, time or seq are skipped without a
                        // report.
                        if (string.IsNullOrEmpty(title)
                            || string.IsNullOrEmpty(url)
                            || string.IsNullOrEmpty(ctimeStr)
                            || string.IsNullOrEmpty(id))
                            continue;
                        var ctime = Convert.ToInt64(ctimeStr);
                        var time = !isCMEMarket ? TimeHelper.FromLegacyUnixSeconds(ctime) : TimeHelper.FromLegacyUnixMilliseconds(ctime);
                        // The title is passed through TextHelper.NormalizeInlineText before
                        // storing; the url and id are kept as read.
                        var normalizedTitle = TextHelper.NormalizeInlineText(title);
                        var dataItem = new InfoReplyDataItem
                        {
                            time = time,
                            title = normalizedTitle,
                            url = url,
                            id = id
                        };
                        this.data.Add(dataItem);
                    }
                    catch (global::System.Exception ex)
                    {
                        // Per-item failures are reported and the loop goes on with the next item.
                        APMException.AddQuoteExceptionAndLocal(ex, "_LegacyWrap.InfoReplyData", "");
                    }
                }
            }
            catch (global::System.Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "_LegacyWrap.InfoReplyData", "");
            }
        }

        /// <summary>
        /// JSON result list whose top-level errorcode must be "0". Each entry needs title, url and
        /// ctime, read as seconds. Any failure, per item or overall, is dropped without a report.
        /// </summary>
        public InfoReplyData(string str_json, int json_length)
        {
            if (string.IsNullOrEmpty(str_json))
                return;

            try
            {
                var response = JsonHelper.ParseObject(str_json);
                if (response == null || GetOptionalValue(response, "errorcode") != "0")
                    return;

                if (response["result"] is not JsonArray resultList)
                    return;

                foreach (var itemNode in resultList)
                {
                    try
                    {
                        if (itemNode is not JsonObject item)
                            continue;

                        var title = GetOptionalValue(item, "title");
                        var url = GetOptionalValue(item, "url");
                        var ctimeStr = GetOptionalValue(item, "ctime");
                        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(ctimeStr))
                            continue;
                        var ctime = Convert.ToInt64(ctimeStr);
                        var time = TimeHelper.FromLegacyUnixSeconds(ctime);
                        var dataItem = new InfoReplyDataItem
                        {
                            time = time,
                            title = title,
                            url = url
                        };
                        data.Add(dataItem);
                    }
                    catch (global::System.Exception)
                    {
                    }
                }
            }
            catch (global::System.Exception)
            {
            }
        }

        /// <summary>
        /// Stores the given list itself as data, so later changes through either reference are seen
        /// by both.
        /// </summary>
        public InfoReplyData(List<InfoReplyDataItem> data)
        {
            _data = data;
        }

        /// <summary>
        /// Returns null for a missing key or a JSON null, the raw text for a JSON string, and the
        /// node's JSON text otherwise. This way a numeric 0 and a string "0" both compare equal to
        /// "0".
        /// </summary>
        private static string? GetOptionalValue(JsonObject source, string key)
        {
            if (!source.TryGetPropertyValue(key, out var node) || node is null)
                return null;

            if (node is JsonValue valueNode
                && valueNode.TryGetValue<string>(out var stringValue))
            {
                return stringValue;
            }

            return node.ToString();
        }
    }
}
